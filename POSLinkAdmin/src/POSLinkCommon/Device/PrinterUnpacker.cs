using System;
using System.Text;
using POSLinkAdmin.Device;

namespace POSLinkCommon.Device
{
    class PrinterUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to PrinterResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>PrinterResponse object which contain response data.</returns>
        internal static PrinterResponse UnPack(byte[] buffer)
        {
            // One char per byte under ISO-8859-1, so the offsets below count bytes.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Removes 3 leading and 2 trailing framing chars; short input returned null above.
            response = response.Substring(3, response.Length - 5);
            PrinterResponse printerRes = new PrinterResponse();
            // Padded to 4 so values[3] is in range on a short reply.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 4);

            printerRes.ResponseCode = values[2];
            printerRes.ResponseMessage = values[3];

            return printerRes;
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
