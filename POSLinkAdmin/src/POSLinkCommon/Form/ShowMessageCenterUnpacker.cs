using POSLinkAdmin.Form;
using System;
using System.Text;

namespace POSLinkCommon.Form
{
    class ShowMessageCenterUnpacker
    {
        /// <summary>
        /// UnPack function to unPack the
        /// response from posDevice to ShowMessageCenterResponse object.
        /// </summary>
        /// <param name="buffer">Responses received from posDevice.</param>
        /// <returns>ShowMessageCenterResponse object which contain response data.</returns>
        internal static ShowMessageCenterResponse UnPack(byte[] buffer)
        {
            // ISO-8859-1 keeps a one-to-one byte-to-char mapping for the fixed offsets below.
            String response = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (response.Length < 5)
            {
                return null;
            }

            // Drops 3 leading and 2 trailing chars; input under 5 chars never reaches this.
            response = response.Substring(3, response.Length - 5);
            ShowMessageCenterResponse showMessageCenterRes = new ShowMessageCenterResponse();
            // Padding to 5 entries makes values[4] readable when the pinpad field is absent.
            string[] values = Common.FillStringArray(response.Split(Common.FS[0]), 5);

            showMessageCenterRes.ResponseCode = values[2];
            showMessageCenterRes.ResponseMessage = values[3];
            showMessageCenterRes.PinpadType = Common.ParseStringToPinpadType(values[4]);

            return showMessageCenterRes;
        }
    }
}
