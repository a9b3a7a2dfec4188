/*
 * Represents the reply to a reboot request, which carries only the inherited response code and
 * message, filled by UnPackJson from JSON.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("BB8414D7-5340-49E5-B5F9-522AAC720202")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class RebootResponse : Response
    {
        /// <summary>
        /// Parses the JSON part of the buffer into a temporary RebootResponse and copies its code
        /// and message. Returns false when the result has another type or reading throws.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(RebootResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as RebootResponse;
                if (null != tempResponse)
                {
                    // Only the inherited code and message exist to copy; nothing else is read from
                    // the reply.
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
