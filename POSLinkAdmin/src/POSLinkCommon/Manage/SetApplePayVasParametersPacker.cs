/*
 * Serialises a SetApplePayVasParametersRequest into FS-separated fields: the fixed leading
 * literals, a constant type field, the VAS mode and the Apple Pay data from ApplePayVasPacker.
 * Common.AddStxAndLrc converts the result. SetGoogleSmartTapParametersPacker uses the same leading
 * literal and differs only in the constant field.
 */
using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    internal class SetApplePayVasParametersPacker
    {
        /// <summary>
        /// Pack SetApplePayVasParametersRequest
        /// </summary>
        /// <param name="setApplePayVasParametersReq">Requires all fields to be set</param>
        internal static byte[] Pack(SetApplePayVasParametersRequest setApplePayVasParametersReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A72";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += "1";  // VAS type = Apple pay
            temp += POSLinkConst.FS;
            temp += Common.ParseVasModeToString(setApplePayVasParametersReq.VasMode);
            temp += POSLinkConst.FS;
            temp += MakeApplePayVasData(setApplePayVasParametersReq.ApplePayVasData);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);
        }

        /// <summary>
        /// Returns an empty field for null data. ApplePayVasPacker.Pack makes the same check, so
        /// either guard alone gives the same result.
        /// </summary>
        internal static string MakeApplePayVasData(ApplePayVas applePayVasData)
        {
            string temp = "";
            if(applePayVasData == null)
            {
                return "";
            }
            temp = ApplePayVasPacker.Pack(applePayVasData);
            return temp;
        }
    }
}
