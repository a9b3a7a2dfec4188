/*
 * Builds a frame with no caller input. After the fixed leading literals come two constant fields,
 * "0" and "90000", so every call assembles the same string before Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage
{
    internal class GetSignaturePacker
    {
        /// <summary>
        /// Pack GetSignatureRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A08";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += "0";
            temp += POSLinkConst.FS;
            temp += "90000";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }
    }
}
