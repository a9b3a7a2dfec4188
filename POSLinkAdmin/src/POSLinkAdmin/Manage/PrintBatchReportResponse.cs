/*
 * Represents the reply to a print batch report request, which carries only the inherited response
 * code and message, filled by UnPackJson from JSON.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Manage
{
    [DataContract]
    [Guid("EBC862BD-3BAA-43FD-B06C-E7FEA8141DEA")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class PrintBatchReportResponse : Response
    {
        /// <summary>
        /// Parses the JSON part of the buffer into a temporary PrintBatchReportResponse and copies
        /// its code and message. Returns false if the result has another type or any step throws.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(PrintBatchReportResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as PrintBatchReportResponse;
                if (null != tempResponse)
                {
                    // Only the inherited code and message are copied, since this class declares no
                    // data members of its own.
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
