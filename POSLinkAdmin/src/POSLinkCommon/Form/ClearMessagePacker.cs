/*
 * Builds a request of only command code A12 and version 1.65 between STX and ETX, turned into
 * bytes by Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Form {
    internal class ClearMessagePacker {
        internal static byte[] Pack() {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A12";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
