/*
 * Produces a request frame that takes no input: the fixed leading literals inside the start and
 * end markers, converted to bytes by Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage
{
    internal class GetSafParametersPacker
    {
        /// <summary>
        /// Pack GetSafParametersRequest
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A78";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }
    }
}
