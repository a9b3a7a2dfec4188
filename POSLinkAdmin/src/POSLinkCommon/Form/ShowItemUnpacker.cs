using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowItemUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowItemResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowItemResponse object which contain response data.</returns>
        internal static ShowItemResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 gives one char per byte, so the offsets below count bytes.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes 3 front and 2 back framing chars; short replies returned null above.
            response = response.Substring(3, response.Length - 5);
            ShowItemResponse showItemRes = new ShowItemResponse();
            // Padded to 4 so values[3] exists even on a short reply.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 4);

            showItemRes.ResponseCode = values[2];
            showItemRes.ResponseMessage = values[3];

            return showItemRes;
        }
    }
}
