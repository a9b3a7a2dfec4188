/*
 * Builds a command A96 request holding version 1.65 and one field, the request's Days converted by
 * Common.ParseLogTimeRangeToString, then turned into bytes by Common.AddStxAndLrc.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage {
    internal class UploadLogsPacker {
        internal static byte[] Pack(UploadLogsRequest request) {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A96";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u001C";
            dataStr += Common.ParseLogTimeRangeToString(request.Days);
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
