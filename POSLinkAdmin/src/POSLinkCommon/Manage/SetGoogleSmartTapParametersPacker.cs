/*
 * Serialises a SetGoogleSmartTapParametersRequest into FS-separated fields: the fixed leading
 * literals, a constant type field, the VAS mode and the Smart Tap data from GoogleSmartTapPacker.
 * Common.AddStxAndLrc turns these into bytes. The leading literal is the one
 * SetApplePayVasParametersPacker also writes.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class SetGoogleSmartTapParametersPacker
    {
        /// <summary>
        /// Pack SetGoogleSmartTapParametersRequest
        /// </summary>
        /// <param name="setGoogleSmartTapParametersReq">Requires all fields to be set</param>
        internal static byte[] Pack(SetGoogleSmartTapParametersRequest setGoogleSmartTapParametersReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A72";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += "2";  // VAS type = Google SmartTap
            temp += POSLinkConst.FS;
            temp += Common.ParseVasModeToString(setGoogleSmartTapParametersReq.VasMode);
            temp += POSLinkConst.FS;
            temp += MakeGoogleSmartTapData(setGoogleSmartTapParametersReq.GoogleSmartTapData);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }

        internal static string MakeGoogleSmartTapData(GoogleSmartTap googleSmartTap)
        {
            string temp = "";
            if(googleSmartTap == null)
            {
                return "";
            }
            temp = GoogleSmartTapPacker.Pack(googleSmartTap);
            return temp;
        }
    }
}
