/*
 * Builds a frame with no data fields: only the fixed leading literals between the start and end
 * markers, which Common.AddStxAndLrc turns into bytes.
 */
namespace POSLinkCommon.Manage
{
    internal class ClearCardBufferPacker
    {
        /// <summary>
        /// Pack ClearCardBufferRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A32";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }
    }
}
