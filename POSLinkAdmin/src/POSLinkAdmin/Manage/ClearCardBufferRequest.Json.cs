/*
 * Builds a ClearCardBuffer frame with no body: PackJson passes null as the object to
 * Tool.PackFrame, because this request has no fields of its own.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using POSLinkCommon;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("ABED2D33-72CA-4F73-8303-4E6DDAB0BEEE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ClearCardBufferRequest : Request
    {
        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            return tool.PackFrame(null, "ClearCardBuffer");
        }
    }
}
