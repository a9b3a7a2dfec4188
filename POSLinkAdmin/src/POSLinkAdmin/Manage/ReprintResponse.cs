/*
 * Represents the reply to a reprint request, which carries only the inherited response code and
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
    [Guid("98AFA612-72DC-446F-B1D0-2B87F27A0DA5")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class ReprintResponse : Response
    {
        /// <summary>
        /// Parses the JSON part of the buffer into a temporary ReprintResponse and copies its code
        /// and message. Returns false on a type mismatch or on any exception.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(ReprintResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as ReprintResponse;
                if (null != tempResponse)
                {
                    // Only the inherited code and message are copied, since the class adds no data
                    // members of its own.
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
