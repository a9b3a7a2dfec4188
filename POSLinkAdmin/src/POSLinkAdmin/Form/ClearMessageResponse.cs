/*
 * Decodes a clear-message reply from the terminal, which carries only the response code and
 * message inherited from Response. UnPackJson extracts the payload with
 * JsonResponseMainModule.GetProperty and deserializes it into a temporary ClearMessageResponse
 * using the serializer settings from Tool. It then copies those two values onto this instance.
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
    [Guid("65CE61A8-9B14-4DB2-BAA8-B78A796E2680")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClearMessageResponse : Response
    {
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ClearMessageResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                // The as cast yields null if the deserialized object is not this type; the copy on
                // the next line then throws and is caught below.
                ClearMessageResponse deCls = deseralizer.ReadObject(stream) as ClearMessageResponse;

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
