/*
 * Assembles a frame with no request data, just the fixed leading literals inside the start and end
 * markers, which Common.AddStxAndLrc turns into bytes.
 */
namespace POSLinkCommon.Manage
{
    internal class ResetScreenPacker
    {
        /// <summary>
        /// Pack ResetScreenRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A16";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }


    }
}
