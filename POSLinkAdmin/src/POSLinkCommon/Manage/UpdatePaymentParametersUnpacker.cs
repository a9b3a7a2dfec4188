/*
 * Reads a reply into an UpdatePaymentParametersResponse: the bytes are decoded as ISO-8859-1,
 * three leading and two trailing characters are cut, the rest is split on U+001C, and items 2 and
 * 3 become response code and message.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class UpdatePaymentParametersUnpacker {
        internal static UpdatePaymentParametersResponse UnPack(byte[] buffer) {
            UpdatePaymentParametersResponse updatePaymentParametersRsp = new UpdatePaymentParametersResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 4);

            updatePaymentParametersRsp.ResponseCode = dataList[2];
            updatePaymentParametersRsp.ResponseMessage = dataList[3];
            return updatePaymentParametersRsp;
        }
    }
}
