using POSLinkAdmin.Device;
using System;
using System.Text;

namespace POSLinkCommon.Device
{
    class CardInsertDetectionUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to CardInsertDetectionResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>CardInsertDetectionResponse object which contain response data.</returns>
        internal static CardInsertDetectionResponse UnPack(byte[] buffer)
        {
            // One char per byte under ISO-8859-1 keeps the offsets below exact.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes the 3-char head and 2-char tail; input under 5 chars returned null.
            response = response.Substring(3, response.Length - 5);
            CardInsertDetectionResponse cardInsertDetectionRes = new CardInsertDetectionResponse();
            // Padded to 6 entries, though only values up to index 4 are read below.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 6);

            cardInsertDetectionRes.ResponseCode = values[2];
            cardInsertDetectionRes.ResponseMessage = values[3];
            cardInsertDetectionRes.CardInsertStatus = Common.ParseStringToCardInsertStatus(values[4]);

            return cardInsertDetectionRes;
        }
    }
}
