using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowMessageUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowMessageResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowMessageResponse object which contain response data.</returns>
        internal static ShowMessageResponse UnPack(byte[] buffer)
        {
            // One char per byte under ISO-8859-1, so the offsets below are byte offsets.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Strips the 3-char head and 2-char tail; replies shorter than 5 returned null.
            response = response.Substring(3, response.Length - 5);
            ShowMessageResponse showMessageRes = new ShowMessageResponse();
            // Padded to 4 so values[3] is in range even on a short reply.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 4);

            showMessageRes.ResponseCode = values[2];
            showMessageRes.ResponseMessage = values[3];

            return showMessageRes;
        }
    }
}
