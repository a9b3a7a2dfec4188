/*
 * Builds a frame of only the fixed leading literals between the start and end markers, returned as
 * bytes from Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage
{
    internal class RebootPacker
    {
        /// <summary>
        /// Pack RebootRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A26";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }


    }
}
