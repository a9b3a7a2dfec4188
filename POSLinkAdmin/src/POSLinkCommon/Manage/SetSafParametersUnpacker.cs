/*
 * Reads a reply into a SetSafParametersResponse by decoding it as ISO-8859-1, removing three
 * leading and two trailing characters and splitting on U+001C; items 2 and 3 give response code
 * and message.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class SetSafParametersUnpacker {
        internal static SetSafParametersResponse UnPack(byte[] buffer) {
            SetSafParametersResponse setSafParametersRsp = new SetSafParametersResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 4);

            setSafParametersRsp.ResponseCode = dataList[2];
            setSafParametersRsp.ResponseMessage = dataList[3];
            return setSafParametersRsp;
        }
    }
}
