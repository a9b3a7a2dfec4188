/*
 * Reads a reply into an InputAccountResponse. After ISO-8859-1 decoding, removal of three leading
 * and two trailing characters and a split on U+001C, items 2 and 3 are response code and message,
 * item 4 the entry mode via Common.ParseStringToEntryMode, and items 5 to 11 the three track data
 * fields, Pan, expiry date, QrCode and Ksn.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage {
    internal class InputAccountUnpacker {
        internal static InputAccountResponse UnPack(byte[] buffer) {
            InputAccountResponse inputAccountRsp = new InputAccountResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 14);

            inputAccountRsp.ResponseCode = dataList[2];
            inputAccountRsp.ResponseMessage = dataList[3];
            inputAccountRsp.EntryMode = Common.ParseStringToEntryMode(dataList[4]);
            inputAccountRsp.Track1Data = dataList[5];
            inputAccountRsp.Track2Data = dataList[6];
            inputAccountRsp.Track3Data = dataList[7];
            inputAccountRsp.Pan = dataList[8];
            inputAccountRsp.ExpiryDate = dataList[9];
            inputAccountRsp.QrCode = dataList[10];
            inputAccountRsp.Ksn = dataList[11];
            // Only CardHolder is taken from the nested field in item 12.
            AdditionalInfoRspSplitForAdmin additionalInfoRspSplitForAdmin = new AdditionalInfoRspSplitForAdmin();
            additionalInfoRspSplitForAdmin.Unpack(dataList[12]);
            inputAccountRsp.CardHolder = additionalInfoRspSplitForAdmin.CardHolder;
            // Etb is read from item 13, after the nested field.
            inputAccountRsp.Etb= dataList[13];

            return inputAccountRsp;
        }
    }
}
