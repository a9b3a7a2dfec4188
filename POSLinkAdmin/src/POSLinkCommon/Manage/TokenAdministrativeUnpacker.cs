/*
 * Reads a reply into a TokenAdministrativeResponse: after ISO-8859-1 decoding, removal of three
 * leading and two trailing characters and a split on U+001C, items 2 to 7 give response code,
 * message, Token, TokenSn, MaskedPan and ExpiryDate, all kept as text; items 0 and 1 are ignored.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class TokenAdministrativeUnpacker {
        internal static TokenAdministrativeResponse UnPack(byte[] buffer) {
            TokenAdministrativeResponse tokenAdministrativeRsp = new TokenAdministrativeResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 8);

            tokenAdministrativeRsp.ResponseCode = dataList[2];
            tokenAdministrativeRsp.ResponseMessage = dataList[3];
            tokenAdministrativeRsp.Token = dataList[4];
            tokenAdministrativeRsp.TokenSn = dataList[5];
            tokenAdministrativeRsp.MaskedPan = dataList[6];
            tokenAdministrativeRsp.ExpiryDate = dataList[7];
            return tokenAdministrativeRsp;
        }
    }
}
