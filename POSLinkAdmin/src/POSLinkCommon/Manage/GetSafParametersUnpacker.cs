/*
 * Reads a reply into a GetSafParametersResponse. After ISO-8859-1 decoding, removal of three
 * leading and two trailing characters and a split on U+001C, items are taken by position: 2 and 3
 * response code and message, 4 SafMode, 5 to 7 offline start, end and duration, 8 and 9 MaxNumber
 * and TotalCeilingAmount, 10 and 11 per-card-type amounts via CardAmountUnpacker, and 12 to 15
 * upload mode, upload interval, delete confirmation and upload indicator.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;
using POSLinkAdmin.Util;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage {
    internal class GetSafParametersUnpacker {
        internal static GetSafParametersResponse UnPack(byte[] buffer) {
            GetSafParametersResponse getSafParametersRsp = new GetSafParametersResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 16);

            getSafParametersRsp.ResponseCode = dataList[2];
            getSafParametersRsp.ResponseMessage = dataList[3];
            getSafParametersRsp.SafMode = Common.ParseStringToSafMode(dataList[4]);
            // The three offline values are grouped into a new OfflineInformationResponse rather
            // than set on the response itself.
            getSafParametersRsp.OfflineInformation = new OfflineInformationResponse();
            getSafParametersRsp.OfflineInformation.StartOfflineDateTime = dataList[5];
            getSafParametersRsp.OfflineInformation.EndOfflineDateTime = dataList[6];
            getSafParametersRsp.OfflineInformation.DurationOfflineInDays = dataList[7];
            getSafParametersRsp.MaxNumber = dataList[8];
            getSafParametersRsp.TotalCeilingAmount = dataList[9];
            getSafParametersRsp.CeilingAmountPerCardType = CardAmountUnpacker.Unpack(dataList[10]);
            getSafParametersRsp.HaloPerCardType = CardAmountUnpacker.Unpack(dataList[11]);
            getSafParametersRsp.UploadMode = Common.ParseStringToSafUploadMode(dataList[12]);
            getSafParametersRsp.AutoUploadIntervalTime = dataList[13];
            getSafParametersRsp.DeleteSafConfirmation = Common.ParseStringToDeleteSafConfirmation(dataList[14]);
            getSafParametersRsp.SafUploadIndicator = Common.ParseStringToSafUploadIndicator(dataList[15]);
            return getSafParametersRsp;
        }
    }
}
