/*
 * Decodes the reply to a show-message request, which carries only the response code and message
 * inherited from Response. UnPackJson extracts the payload with JsonResponseMainModule.GetProperty
 * and deserializes it into a temporary ShowMessageResponse. It then copies those two values onto
 * this instance.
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
    [Guid("909B72ED-C1C5-42A8-85DD-DAE12FE0D0BE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowMessageResponse : Response
    {
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowMessageResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                // A null cast result makes the following copy throw, which the catch turns into
                // false.
                ShowMessageResponse deCls = deseralizer.ReadObject(stream) as ShowMessageResponse;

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
