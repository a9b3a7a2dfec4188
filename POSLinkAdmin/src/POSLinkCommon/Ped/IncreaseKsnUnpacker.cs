/*
 * Parses the KSN increase reply. After the ISO-8859-1 decode and frame trim, FS fields 2, 3 and 4
 * give the response code, message and new KSN; a reply under five characters gives null.
 */
using POSLinkAdmin.Ped;
using System.Text;

namespace POSLinkCommon.Ped
{
    internal class IncreaseKsnUnpacker
    {
        internal static IncreaseKsnResponse UnPack(byte[] buffer)
        {
            var response = new IncreaseKsnResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = Common.FillStringArray(message.Split('\u001C'), 5);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];
            response.Ksn = parts[4];
            return response;

        }
    }
}
