/*
 * Holds the reply to a dialog form: response code and message from Response plus the label of the
 * button the user chose. LabelSelected and labelSelected share one field; labelSelected is the
 * serialized member and maps empty to null so it is omitted from output. UnPackJson deserializes
 * the JSON payload into a temporary instance, copies the three values onto this object and returns
 * true, or returns false if anything throws.
 */
namespace POSLinkAdmin.Form
{
    using POSLinkCommon;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    [ComVisible(true)]
    [Guid("361BAAD9-B8DA-4014-95C4-AA0BFDFB164A")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowDialogFormResponse : Response
    {
        /// <summary>
        /// Button that were chosen by the user, Empty means nothing has been selected.
        /// </summary>
        private string _labelSelected;
        public string LabelSelected
        {
            get
            {
                return this._labelSelected;
            }
            set
            {
                this._labelSelected = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string labelSelected
        {
            // Null for empty, so with EmitDefaultValue false an empty label is not written; the
            // public LabelSelected still returns "" if that was set.
            get { return string.IsNullOrEmpty(this._labelSelected) ? null : this._labelSelected; }
            set { this._labelSelected = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowDialogFormResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                // A cast result of null makes the next line throw, which the catch below turns
                // into false.
                ShowDialogFormResponse deCls = deseralizer.ReadObject(stream) as ShowDialogFormResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                // Copied through the public property, so an empty label, which the summary says
                // means no selection, stays empty rather than becoming null.
                this.LabelSelected = deCls.LabelSelected;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
