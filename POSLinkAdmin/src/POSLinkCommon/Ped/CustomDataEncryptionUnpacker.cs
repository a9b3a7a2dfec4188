/*
 * Parses the custom data encryption reply. The bytes are read as ISO-8859-1, one character per
 * byte, and the framing is trimmed; FS fields 2, 3 and 4 then become the response code, message
 * and result data.
 */
using POSLinkAdmin.Ped;
using System;
using System.Text;

namespace POSLinkCommon.Ped
{
	internal class CustomDataEncryptionUnpacker
	{
        internal static CustomDataEncryptionResponse UnPack(byte[] buffer)
        {
            CustomDataEncryptionResponse response = new CustomDataEncryptionResponse();

            string message = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            // A reply under five characters gives null, while exactly five passes and leaves an
            // empty string that splits to one empty entry.
            if (message.Length < 5)
            {
                return null;
            }
            message = message.Substring(3, message.Length - 5); /// Remove STX CMD RelVer FS ... ETX xx
            string[] parts = Common.FillStringArray(message.Split('\u001C'), 5);
            response.ResponseCode = parts[2];
            response.ResponseMessage = parts[3];

            response.EncryptionResultData = parts[4];
           
            return response;

        }
    }
}
