/*
 * Builds a request of only command code A80 and version 1.65 between STX and ETX, turned into
 * bytes by Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage {
    internal class UploadLogPacker {
        internal static byte[] Pack() {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A80";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
