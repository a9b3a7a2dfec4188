/*
 * Reads a reply into a GetVariableResponse: after ISO-8859-1 decoding, removal of three leading
 * and two trailing characters and a split on U+001C, items 2 and 3 are response code and message
 * and items 4 to 8 are the five variable values in order.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;
using POSLinkAdmin.Util;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage {
    internal class GetVariableUnpacker {
        internal static GetVariableResponse UnPack(byte[] buffer) {
            GetVariableResponse getVariableRsp = new GetVariableResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 10);
            getVariableRsp.ResponseCode = dataList[2];
            getVariableRsp.ResponseMessage = dataList[3];
            getVariableRsp.VariableValue1 = dataList[4];
            getVariableRsp.VariableValue2 = dataList[5];
            getVariableRsp.VariableValue3 = dataList[6];
            getVariableRsp.VariableValue4 = dataList[7];
            getVariableRsp.VariableValue5 = dataList[8];
            // Item 9 is a nested field parsed by AdditionalInfoRspSplitForAdmin.Unpack; only its
            // MultiMerchant value is kept.
            AdditionalInfoRspSplitForAdmin additionalInfoRspSplitForAdmin = new AdditionalInfoRspSplitForAdmin();
            additionalInfoRspSplitForAdmin.Unpack(dataList[9]);
            getVariableRsp.MultiMerchant = additionalInfoRspSplitForAdmin.MultiMerchant;

            return getVariableRsp;
        }
    }
}
