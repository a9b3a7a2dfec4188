using System;
using POSLinkAdmin.Device;

namespace POSLinkCommon.Device
{
    /// <summary>
    /// Pack function to pack PrinterRequest into byte[] with STX and LRC
    /// </summary>
    /// <param name="printerReq">PrinterRequest needs to be sent.</param>
    /// <returns>protocol string which contain request data.</returns>
    class PrinterPacker
    {
        internal static byte[] Pack(PrinterRequest printerReq)
        {
            // PrintCopy comes before PrintData, and PrintData is last with no trailing FS.
            String ins = "";
            ins += Common.STX;
            ins += "A60";
            ins += Common.FS;
            ins += "1.65";
            ins += Common.FS;
            ins += printerReq.PrintCopy;
            ins += Common.FS;
            ins += printerReq.PrintData;
            ins += Common.ETX;

            return Common.AddStxAndLrc(ins);
        }
    }
}
