/*
 * Builds a frame that takes no request data, holding only the fixed leading literals between start
 * and end markers and converted to bytes by Common.AddStxAndLrc.
 */
namespace POSLinkCommon.Manage
{
    internal class UpdatePaymentParametersPacker
    {
        /// <summary>
        /// Pack UpdatePaymentParameters
        /// </summary>
        internal static byte[] Pack()
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A94";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }


    }
}
