/*
 * Serialises a PrintBatchReportRequest into a frame: the fixed leading literals, BatchNumber
 * copied verbatim and the flag from Common.ParseBatchReportPrintFlagToString. Common.AddStxAndLrc
 * converts it to bytes. BatchNumber is written whatever the flag, and its empty default sends an
 * empty field.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class PrintBatchReportPacker
    {
        /// <summary>
        /// Pack PrintBatchReportRequest
        /// </summary>
        /// <param name="packData">Necessary for Print batch report</param>
        internal static byte[] Pack(PrintBatchReportRequest packData)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A92";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += packData.BatchNumber;
            temp += POSLinkConst.FS;
            temp += Common.ParseBatchReportPrintFlagToString(packData.PrintFlag);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }
    }
}
