/*
 * Builds a command A74 request: version 1.65, a fixed field 2, the VAS mode via
 * Common.ParseVasModeToString and the text from GoogleSmartTapPushServicePacker, each after
 * U+001C, closed by ETX and turned into bytes by Common.AddStxAndLrc.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class VasPushDataPacker {
        internal static byte[] Pack(VasPushDataRequest vasPushDataReq) {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A74";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u001C";
            dataStr += "2";
            dataStr += "\u001C";
            dataStr += Common.ParseVasModeToString(vasPushDataReq.VasMode);
            dataStr += "\u001C";
            dataStr += GoogleSmartTapPushServicePacker.Pack(vasPushDataReq.GoogleSmartTapPushService);
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
