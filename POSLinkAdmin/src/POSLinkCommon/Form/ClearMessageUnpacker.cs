using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ClearMessageUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ClearMessageResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ClearMessageResponse object which contain response data.</returns>
        internal static ClearMessageResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 maps each byte to one char, so string positions match byte positions.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            // Under 5 chars there is not enough for the framing the Substring below removes, so
            // null is returned.
            if (response.Length < 5)
            {
                return null;
            }

            // Drops 3 leading and 2 trailing chars; a 10-char reply leaves chars 3 to 7.
            response = response.Substring(3, response.Length - 5);
            ClearMessageResponse ClearMessageRes = new ClearMessageResponse();
            // Padding to 4 entries lets values[3] be read even when the reply has fewer fields.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 4);

            ClearMessageRes.ResponseCode = values[2];
            ClearMessageRes.ResponseMessage = values[3];

            return ClearMessageRes;
        }
    }
}
