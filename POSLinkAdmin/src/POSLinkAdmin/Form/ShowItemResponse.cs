/*
 * Decodes the reply to a show-item request, which carries only the response code and message
 * inherited from Response. UnPackJson pulls the payload out with
 * JsonResponseMainModule.GetProperty and deserializes it into a temporary ShowItemResponse. It
 * then copies those two values onto this instance.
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
    [Guid("2B6D1A36-5335-4516-8483-5412C9D39646")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowItemResponse : Response
    {
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowItemResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                // If the deserialized object is not a ShowItemResponse, the cast gives null and
                // the next line throws into the catch below.
                ShowItemResponse deCls = deseralizer.ReadObject(stream) as ShowItemResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
