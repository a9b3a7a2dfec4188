using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class RemoveCardUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to RemoveCardResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>RemoveCardResponse object which contain response data.</returns>
        internal static RemoveCardResponse UnPack(byte[] buffer)
        {
            // One char per byte under ISO-8859-1 keeps the framing offsets below exact.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Strips 3 chars at the front and 2 at the end; input under 5 chars never gets here.
            response = response.Substring(3, response.Length - 5);
            RemoveCardResponse removeCardRes = new RemoveCardResponse();
            // Padded to 5 so values[4] can be read even when the reply stops after the message.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            removeCardRes.ResponseCode = values[2];
            removeCardRes.ResponseMessage = values[3];
            removeCardRes.PinpadType = Common.ParseStringToPinpadType(values[4]);

            return removeCardRes;
        }
    }
}
