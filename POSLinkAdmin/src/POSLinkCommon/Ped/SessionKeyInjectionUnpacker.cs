/*
 * Parses the session key injection reply, which carries only a status. After the ISO-8859-1 decode
 * and frame trim, FS fields 2 and 3 give the response code and message; a reply under five
 * characters gives null.
 */
using POSLinkAdmin.Ped;
using System.Text;

namespace POSLinkCommon.Ped
{
    internal class SessionKeyInjectionUnpacker
    {
        internal static SessionKeyInjectionResponse UnPack(byte[] buffer)
        {
            var response = new SessionKeyInjectionResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = Common.FillStringArray(message.Split('\u001C'), 4);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];

            return response;

        }
    }
}
