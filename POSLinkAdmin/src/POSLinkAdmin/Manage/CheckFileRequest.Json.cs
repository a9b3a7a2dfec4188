/*
 * Carries the optional file name for a CheckFile request and packs it into a frame with
 * Tool.PackFrame under the command name "CheckFile". The public FileName property and the
 * serialized fileName member read and write one backing field.
 */
using POSLinkCommon;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("A9BDFB02-BBDE-45C4-BD96-A9DD0408F345")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class CheckFileRequest : Request
    {
        private String _fileName = null;


        /// <summary>
        /// File name required when Updated download. Length from 1-256.
        /// </summary>
        public String FileName
        {
            get { return this._fileName; }
            set { this._fileName = value; }
        }

        /// <summary>
        /// 內部使用去除空值欄位 File name required when Updated download. Length from 1-256.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal String fileName
        {
            get { return String.IsNullOrEmpty(this._fileName) ? null : this._fileName; }
            set { this._fileName = value; }
        }

        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            // fileName turns an empty string into null, so an empty or unset name sends the bare
            // command with no body object.
            if (fileName != null)
                return tool.PackFrame(this, "CheckFile");
            else
                return tool.PackFrame(null, "CheckFile");
        }
    }
}
