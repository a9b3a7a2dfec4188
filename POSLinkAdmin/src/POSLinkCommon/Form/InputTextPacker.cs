/*
 * Turns an InputTextRequest into a command A36 frame: STX, the code, version 1.65, eight request
 * fields each after a U+001C separator, and ETX, with Common.AddStxAndLrc yielding the bytes.
 * Title, input type, continuous-screen and pinpad values go through Common helpers, and the other
 * four are appended as they are.
 */
using POSLinkAdmin.Form;

namespace POSLinkCommon.Form {
    internal class InputTextPacker {
        internal static byte[] Pack(InputTextRequest inputTextReq) {
            string dataStr = "";
            dataStr += "\u0002";
            dataStr += "A36";
            dataStr += "\u001C";
            dataStr += "1.65";
            dataStr += "\u001C";
            dataStr += Common.ParseInputTextPromptToString(inputTextReq.Title);
            dataStr += "\u001C";
            dataStr += Common.ParseInputTypeToString(inputTextReq.InputType);
            dataStr += "\u001C";
            // A null value appends nothing, so its slot stays empty between two separators and
            // later fields keep their places.
            dataStr += inputTextReq.MinLength;
            dataStr += "\u001C";
            dataStr += inputTextReq.MaxLength;
            dataStr += "\u001C";
            dataStr += inputTextReq.DefaultValue;
            dataStr += "\u001C";
            dataStr += inputTextReq.Timeout;
            dataStr += "\u001C";
            dataStr += Common.ParseContinuousScreenToString(inputTextReq.ContinuousScreen);
            dataStr += "\u001C";
            dataStr += Common.ParsePinpadTypeToString(inputTextReq.PinpadType);
            dataStr += "\u0003";
            return Common.AddStxAndLrc(dataStr);
        }
    }
}
