using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowDialogFormUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowDialogFormResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowDialogFormResponse object which contain response data.</returns>
        internal static ShowDialogFormResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 decodes each byte to exactly one char, so the offsets below count bytes.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes the 3-char head and 2-char tail; anything shorter than 5 returned null
            // above.
            response = response.Substring(3, response.Length - 5);
            ShowDialogFormResponse showDialogFormRes = new ShowDialogFormResponse();
            // Padding to 5 entries lets values[4] be read when the reply has fewer fields.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            showDialogFormRes.ResponseCode = values[2];
            showDialogFormRes.ResponseMessage = values[3];
            showDialogFormRes.LabelSelected = values[4];

            return showDialogFormRes;
        }
    }
}
