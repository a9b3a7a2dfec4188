/*
 * Produces a fixed frame of only the leading literals inside the start and end markers, converted
 * to bytes by Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage
{
    internal class InitPacker
    {
        /// <summary>
        /// Pack InitRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A00";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;
            return Common.AddStxAndLrc(temp);

        }

    }
}
