using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class InputTextUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to InputTextResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>InputTextResponse object which contain response data.</returns>
        internal static InputTextResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 keeps one char per byte, so the fixed offsets below count bytes.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes 3 leading and 2 trailing framing chars; fewer than 5 chars was rejected
            // above.
            response = response.Substring(3, response.Length - 5);
            InputTextResponse InputTextRes = new InputTextResponse();
            // Padding to 5 entries keeps values[4] in range when trailing fields are missing.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            InputTextRes.ResponseCode = values[2];
            InputTextRes.ResponseMessage = values[3];
            InputTextRes.Text = values[4];

            return InputTextRes;
        }
    }
}
