using POSLinkAdmin.Payload;
using System.Text;

namespace POSLinkCommon.Payload
{
    internal class PayloadUnpacker
    {
        internal static PayloadResponse UnPack(byte[] buffer)
        {
            var response = new PayloadResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = Common.FillStringArray(message.Split('\u001C'), 5);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];
            // Reverses the packer's Base64 step and decodes the bytes as UTF-8.
            // An empty field gives an empty string, not null.
            if (!string.IsNullOrEmpty(parts[4]))
            {
                response.Payload = Encoding.UTF8.GetString(Common.DecodeBase64Data(parts[4]));
            }
            else
            {
                response.Payload = string.Empty;
            }
            return response;

        }
    }
}
