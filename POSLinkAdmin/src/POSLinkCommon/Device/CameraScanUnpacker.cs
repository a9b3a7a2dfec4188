using POSLinkAdmin.Device;
using System;
using System.Text;

namespace POSLinkCommon.Device
{
    class CameraScanUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to CameraScanResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>CameraScanResponse object which contain response data.</returns>
        internal static CameraScanResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 maps one byte to one char, so the offsets below count bytes.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Strips 3 leading and 2 trailing chars; replies under 5 chars were rejected.
            response = response.Substring(3, response.Length - 5);
            CameraScanResponse cameraScanRes = new CameraScanResponse();
            // Padded to 6 so values[5] can be read when barcode fields are missing.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 6);

            cameraScanRes.ResponseCode = values[2];
            cameraScanRes.ResponseMessage = values[3];
            cameraScanRes.BarcodeData = values[4];
            cameraScanRes.BarcodeType = Common.ParseStringToBarcodeType(values[5]);

            return cameraScanRes;
        }
    }
}
