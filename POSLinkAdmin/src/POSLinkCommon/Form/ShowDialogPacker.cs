/*
 * Builds the dialog request string in a fixed field order and returns the bytes from
 * Common.AddStxAndLrc. The fields are the literals "A06" and "1.65", the title, four button names,
 * the timeout, the continuous-screen value and the pinpad type. They are separated by Common.FS
 * and closed by Common.ETX.
 */
using System;
using POSLinkAdmin.Form;
using POSLinkCommon.Util;

namespace POSLinkCommon.Form
{
    class ShowDialogPacker
    {
        /// <summary>
        /// Pack function to pack ShowDialogRequest into byte[] with STX and LRC
        /// </summary>
        /// <param name="showDialogReq">The presentation layer request.</param>
        /// <returns>protocol string which contain request data.</returns>
        internal static byte[] Pack(ShowDialogRequest showDialogReq)
        {
            String ins = "";
            ins += Common.STX;
            ins += "A06";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;

            ins += showDialogReq.Title;
            ins += Common.FS;

            // A null button still writes an empty field, so the number of FS separators and the
            // positions of later fields never change. For example, setting only Button1 gives
            // Name, FS, FS, FS, FS before Timeout.
            ins += showDialogReq.Button1 == null ? "" : showDialogReq.Button1.Name;
            ins += Common.FS;

            ins += showDialogReq.Button2 == null ? "" : showDialogReq.Button2.Name;
            ins += Common.FS;

            ins += showDialogReq.Button3 == null ? "" : showDialogReq.Button3.Name;
            ins += Common.FS;

            ins += showDialogReq.Button4 == null ? "" : showDialogReq.Button4.Name;
            ins += Common.FS;

            ins += showDialogReq.Timeout;
            ins += Common.FS;

            ins += Common.ParseContinuousScreenToString(showDialogReq.ContinuousScreen);
            ins += Common.FS;

            ins += Common.ParsePinpadTypeToString(showDialogReq.PinpadType);

            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }
    }
}
