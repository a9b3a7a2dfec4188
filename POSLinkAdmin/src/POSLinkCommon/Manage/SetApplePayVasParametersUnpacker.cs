/*
 * Reads a reply into a SetApplePayVasParametersResponse: the bytes are decoded as ISO-8859-1,
 * three leading and two trailing characters are cut, the rest is split on U+001C, and items 2 and
 * 3 become response code and message; items 0 and 1 are ignored.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class SetApplePayVasParametersUnpacker {
        internal static SetApplePayVasParametersResponse UnPack(byte[] buffer) {
            SetApplePayVasParametersResponse setApplePayVasParametersRsp = new SetApplePayVasParametersResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 4);
            setApplePayVasParametersRsp.ResponseCode = dataList[2];
            setApplePayVasParametersRsp.ResponseMessage = dataList[3];

            return setApplePayVasParametersRsp;
        }
    }
}
