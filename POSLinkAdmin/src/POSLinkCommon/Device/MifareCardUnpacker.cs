using POSLinkAdmin.Device;
using System;
using System.Text;

namespace POSLinkCommon.Device
{
    class MifareCardUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to MifareCardResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>MifareCardResponse object which contain response data.</returns>
        internal static MifareCardResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 decodes each byte to one char, matching the fixed offsets below.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Strips 3 front and 2 back chars; a reply under 5 chars returned null above.
            response = response.Substring(3, response.Length - 5);
            MifareCardResponse mifareCardRes = new MifareCardResponse();
            // Padded to 5 so values[4] exists even when the block value is missing.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            mifareCardRes.ResponseCode = values[2];
            mifareCardRes.ResponseMessage = values[3];
            mifareCardRes.BlockValue = values[4];

            return mifareCardRes;
        }
    }
}
