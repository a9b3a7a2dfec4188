/*
 * Parses the MAC calculation reply. After the ISO-8859-1 decode and frame trim, the split is
 * padded to six entries and FS fields 2 to 5 give the response code, message, result data and KSN.
 */
using POSLinkAdmin.Ped;
using System.Text;

namespace POSLinkCommon.Ped
{
    internal class MacCalculationUnpacker
    {
        internal static MacCalculationResponse UnPack(byte[] buffer)
        {
            var response = new MacCalculationResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = Common.FillStringArray(message.Split('\u001C'), 6);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];
            response.ResultData = parts[4];
            response.Ksn = parts[5];
            return response;

        }
    }
}
