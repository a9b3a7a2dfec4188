using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowDialogUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowDialogResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowDialogResponse object which contain response data.</returns>
        internal static ShowDialogResponse UnPack(byte[] buffer)
        {
            // Each byte becomes one char under ISO-8859-1, keeping the framing offsets exact.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Strips 3 leading and 2 trailing chars; replies under 5 chars were rejected.
            response = response.Substring(3, response.Length - 5);
            ShowDialogResponse showDialogRes = new ShowDialogResponse();
            // Padded to 5 so the button field at index 4 is always addressable.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            showDialogRes.ResponseCode = values[2];
            showDialogRes.ResponseMessage = values[3];
            showDialogRes.ButtonNumber = values[4];

            return showDialogRes;
        }

        /// <summary>
        /// Always returns false and does not read the buffer.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            return false;
        }
    }
}
