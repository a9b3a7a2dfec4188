/*
 * Reads a reply into a CheckFileResponse: the bytes are decoded as ISO-8859-1, three leading and
 * two trailing characters are cut off, the rest is split on U+001C, and items 2 to 4 become
 * response code, message and CheckSum.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class CheckFileUnpacker {
        internal static CheckFileResponse UnPack(byte[] buffer) {
            CheckFileResponse checkFileRsp = new CheckFileResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);

            if (rspDataStr.Length < 5) {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 6);

            checkFileRsp.ResponseCode = dataList[2];
            checkFileRsp.ResponseMessage = dataList[3];
            checkFileRsp.CheckSum = dataList[4];

            return checkFileRsp;
        }
    }
}
