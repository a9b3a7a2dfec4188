/*
 * Turns a RemoveCardRequest into a command A44 frame: version 1.65, two message lines,
 * continuous-screen and pinpad values mapped by Common helpers, and the icon, each after a U+001C
 * separator, closed by ETX and turned into bytes by Common.AddStxAndLrc.
 */
using POSLinkAdmin.Form;

namespace POSLinkCommon.Form {
    internal class RemoveCardPacker {

        internal static byte[] Pack(RemoveCardRequest removeCardReq) {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A44";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u001C";
            dataStr += removeCardReq.Message1;
            dataStr += "\u001C";
            dataStr += removeCardReq.Message2;
            dataStr += "\u001C";
            dataStr += Common.ParseContinuousScreenToString(removeCardReq.ContinuousScreen);
            dataStr += "\u001C";
            dataStr += Common.ParsePinpadTypeToString(removeCardReq.PinpadType);
            dataStr += "\u001C";
            dataStr += removeCardReq.Icon;
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
