/*
 * Serialises a CheckFileRequest into a frame: the fixed leading literals, the FS separator, then
 * FileName copied verbatim, which Common.AddStxAndLrc turns into the returned bytes.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class CheckFilePacker
    {
        /// <summary>
        /// Pack CheckFileRequest
        /// </summary>
        /// <param name="checkFileReq">Requires all fields to be set</param>
        internal static byte[] Pack(CheckFileRequest checkFileReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A38";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += checkFileReq.FileName;
            temp += POSLinkConst.ETX_STRING;
            return Common.AddStxAndLrc(temp);

        }


    }
}
