/*
 * Reads a reply into an UploadLogRsp: after ISO-8859-1 decoding, removal of three leading and two
 * trailing characters and a split on U+001C, items 2 to 5 give response code, message,
 * SftpParameter and UploadStatus, all kept as text.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class UploadLogUnpacker {
        internal static UploadLogRsp UnPack(byte[] buffer) {
            UploadLogRsp uploadLogRsp = new UploadLogRsp();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }),6);
            uploadLogRsp.ResponseCode = dataList[2];
            uploadLogRsp.ResponseMessage = dataList[3];
            uploadLogRsp.SftpParameter = dataList[4];
            uploadLogRsp.UploadStatus = dataList[5];
            return uploadLogRsp;
        }
    }
}
