using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowTextBoxUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowTextBoxResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowTextBoxResponse object which contain response data.</returns>
        internal static ShowTextBoxResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 gives exactly one char per byte for the fixed offsets below.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes 3 leading and 2 trailing chars; a reply under 5 chars returned null above.
            response = response.Substring(3, response.Length - 5);
            ShowTextBoxResponse showTextBoxRes = new ShowTextBoxResponse();
            // Padded to 8 so every field through values[7] can be read when trailing fields are
            // missing.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 8);

            showTextBoxRes.ResponseCode = values[2];
            showTextBoxRes.ResponseMessage = values[3];
            showTextBoxRes.ButtonNumber = values[4];
            showTextBoxRes.SignStatus = Common.ParseStringToSignatureStatus(values[5]);
            showTextBoxRes.SignatureData = values[6];
            showTextBoxRes.Text = values[7];

            return showTextBoxRes;
        }
    }
}
