/*
 * Reads a reply into a SetVariableResponse: after ISO-8859-1 decoding, removal of three leading
 * and two trailing characters and a split on U+001C, items 2 and 3 give response code and message.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage {
    internal class SetVariableUnpacker {

        internal static SetVariableResponse UnPack(byte[] buffer) {
            SetVariableResponse setVariableRsp = new SetVariableResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }),5);
            setVariableRsp.ResponseCode = dataList[2];
            setVariableRsp.ResponseMessage = dataList[3];
            // Item 4 is a nested field parsed by AdditionalInfoRspSplitForAdmin; only its
            // MultiMerchant value is kept.
            AdditionalInfoRspSplitForAdmin additionalInfoRspSplitForAdmin = new AdditionalInfoRspSplitForAdmin();
            additionalInfoRspSplitForAdmin.Unpack(dataList[4]);
            setVariableRsp.MultiMerchant = additionalInfoRspSplitForAdmin.MultiMerchant;
            return setVariableRsp;
        }
    }
}
