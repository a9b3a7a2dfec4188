/*
 * Reads a reply into a ClearCardBufferResponse by decoding it as ISO-8859-1, cutting three leading
 * and two trailing characters and splitting on U+001C; only items 2 and 3, response code and
 * message, are used.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class ClearCardBufferUnpacker {
        internal static ClearCardBufferResponse UnPack(byte[] buffer) {
            ClearCardBufferResponse rsp = new ClearCardBufferResponse();        
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            // For a 12-character reply, Substring(3, 7) keeps characters 3 through 9.
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 4);
            rsp.ResponseCode = dataList[2];
            rsp.ResponseMessage = dataList[3];
            return rsp;
        }
    }
}
