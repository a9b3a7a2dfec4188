/*
 * Reads a reply into a GetSignatureResponse from ISO-8859-1 text with three leading and two
 * trailing characters removed and split on U+001C; items 2 and 3 give response code and message.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class GetSignatureUnpacker
    {
        internal static GetSignatureResponse UnPack(byte[] buffer)
        {
            GetSignatureResponse getSignatureRsp = new GetSignatureResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 7);
            getSignatureRsp.ResponseCode = dataList[2];
            getSignatureRsp.ResponseMessage = dataList[3];
            // Items 4 and 5 are skipped; the signature comes from item 6.
            getSignatureRsp.SignatureData = dataList[6];
            return getSignatureRsp;
        }
    }
}
