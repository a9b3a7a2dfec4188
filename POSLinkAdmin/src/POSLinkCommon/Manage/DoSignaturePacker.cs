/*
 * Serialises a DoSignatureRequest into a frame. After the fixed leading literals come six
 * FS-separated fields: upload flag, host reference number, EDC type, timeout, continuous screen
 * and pinpad type. Common.AddStxAndLrc turns the result into bytes.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class DoSignaturePacker
    {
        /// <summary>
        /// Pack DoSignatureRequest
        /// </summary>
        /// <param name="doSignatureReq">Requires all fields to be set</param>
        internal static byte[] Pack(DoSignatureRequest doSignatureReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A20";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseUploadFlagToString(doSignatureReq.UploadFlag);
            temp += POSLinkConst.FS;
            temp += doSignatureReq.HostReferenceNumber;
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(doSignatureReq.EdcType);
            temp += POSLinkConst.FS;
            // Timeout is a string passed through as given, so a value outside the documented range
            // reaches the terminal unchanged.
            temp += doSignatureReq.Timeout;
            temp += POSLinkConst.FS;
            temp += Common.ParseContinuousScreenToString(doSignatureReq.ContinuousScreen);
            temp += POSLinkConst.FS;
            temp += Common.ParsePinpadTypeToString(doSignatureReq.PinpadType);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }

    }
}
