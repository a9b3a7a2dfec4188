/*
 * Parses the terminal's reply to a print command, which carries only the base response code and
 * message. UnPackJson deserializes the extracted reply into a temporary PrinterResponse and copies
 * those two values onto this instance. It returns true on success, or false if extraction, parsing
 * or the copy throws.
 */
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;
using POSLinkAdmin.Const;

namespace POSLinkAdmin.Device
{
    /// <summary>
    /// Class PrinterResponse
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("751DCDC2-84BD-4EB4-9C54-CEE1E01CFD7C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PrinterResponse : Response
    {
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(PrinterResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));

                // A null cast result makes the next line throw, and the catch turns that into
                // false.
                var res = deserializer.ReadObject(stream) as PrinterResponse;
                ResponseCode = res.ResponseCode;
                ResponseMessage = res.ResponseMessage;
            }
            catch(System.Exception)
            {
                return false;
            }

            return true;
        }
    }
}
