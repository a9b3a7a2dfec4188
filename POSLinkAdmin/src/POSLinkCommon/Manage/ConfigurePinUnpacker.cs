/*
 * Reads a reply into a ConfigurePinResponse: ISO-8859-1 decoding, removal of three leading and two
 * trailing characters and a split on U+001C give items whose indices 2 to 6 hold response code and
 * message, then host response code, host message and host detailed message.
 */
using System;
using System.Text;
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class ConfigurePinUnpacker {
        internal static ConfigurePinResponse UnPack(byte[] buffer) {
            ConfigurePinResponse configurePinRsp = new ConfigurePinResponse();
            string rspDataStr = Encoding.GetEncoding("iso-8859-1").GetString(buffer);
            if (rspDataStr.Length < 5)
            {//Content not enough return null
                return null;
            }
            rspDataStr = rspDataStr.Substring(3, rspDataStr.Length - 5);
            // The count 7 is one past index 6, the last item read.
            string[] dataList = Common.FillStringArray(rspDataStr.Split(new char[] { '\u001C' }),7);
            configurePinRsp.ResponseCode = dataList[2];
            configurePinRsp.ResponseMessage = dataList[3];
            configurePinRsp.HostResponseCode = dataList[4];
            configurePinRsp.HostResponseMessage = dataList[5];
            configurePinRsp.HostDetailedMessage = dataList[6];

            return configurePinRsp;
        }
    }
}
