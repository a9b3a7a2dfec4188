/*
 * Reads a reply into an InitResponse. After ISO-8859-1 decoding, removal of three leading and two
 * trailing characters and a split on U+001C, items 2 to 9 are copied as text (response code and
 * message, Sn, model name, OsVersion, MAC address, lines per screen, characters per line), while
 * items 11 to 16 go through Common parsers and dedicated unpackers for touchscreen status,
 * hardware bitmap, activation, license expiry, protocol flag and peripheral devices.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage {
    internal class InitUnpacker {
        internal static InitResponse UnPack(byte[] buffer) {
            InitResponse initRsp = new InitResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }), 17);

            initRsp.ResponseCode = dataList[2];
            initRsp.ResponseMessage = dataList[3];
            initRsp.Sn = dataList[4];
            initRsp.ModelName = dataList[5];
            initRsp.OsVersion = dataList[6];
            initRsp.MacAddress = dataList[7];
            initRsp.LinesPerScreen = dataList[8];
            initRsp.CharsPerLine = dataList[9];
            // Item 10 is a nested field; AdditionalInfoRspSplitForAdmin supplies AppName,
            // AppVersion and WifiMac from it.
            AdditionalInfoRspSplitForAdmin additionalInfoRspSplitForAdmin = new AdditionalInfoRspSplitForAdmin();
            additionalInfoRspSplitForAdmin.Unpack(dataList[10]);
            initRsp.AppName = additionalInfoRspSplitForAdmin.AppName;
            initRsp.AppVersion = additionalInfoRspSplitForAdmin.AppVersion;
            initRsp.WifiMac = additionalInfoRspSplitForAdmin.WifiMac;
            initRsp.Touchscreen = Common.ParseStringToTouchscreenStatus(dataList[11]);
            initRsp.HardwareConfigurationBitmap = HardwareConfigurationBitmapUnpacker.Unpack(dataList[12]);
            initRsp.AppActivated = Common.ParseStringToAppActivated(dataList[13]);
            initRsp.LicenseExpiry = dataList[14];
            initRsp.ProtocolFlag = Common.ParseStringToProtocolFlag(dataList[15]);
            initRsp.PeripheralDeviceInformation = PeripheralDeviceInformationUnpacker.UnpackArray(dataList[16]);
         
            return initRsp;
        }
    }
}
