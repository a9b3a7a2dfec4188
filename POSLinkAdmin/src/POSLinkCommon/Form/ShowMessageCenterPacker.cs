using POSLinkAdmin.Form;
using System;

namespace POSLinkCommon.Form
{
    class ShowMessageCenterPacker
    {
        /// <summary>
        /// Pack function to pack ShowMessageCenterRequest into byte[] with STX and LRC
        /// </summary>
        /// <param name="showMessageCenterReq">ShowMessageCenterRequest needs to be sent.</param>
        /// <returns>protocol string which contain request data.</returns>
        internal static byte[] Pack(ShowMessageCenterRequest showMessageCenterReq)
        {
            // Fields go out by position in this order; an empty value still writes its FS so later
            // fields stay aligned.
            String ins = "";
            ins += Common.STX;
            ins += "A24";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += showMessageCenterReq.Title;
            ins += Common.FS;
            ins += showMessageCenterReq.Message1;
            ins += Common.FS;
            ins += showMessageCenterReq.Message2;
            ins += Common.FS;
            ins += showMessageCenterReq.Timeout;
            ins += Common.FS;
            ins += Common.ParsePinpadTypeToString(
                    showMessageCenterReq.PinpadType);
            ins += Common.FS;
            // IconName is the last field, so ETX follows with no trailing FS.
            ins += showMessageCenterReq.IconName;
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }

    }
}
