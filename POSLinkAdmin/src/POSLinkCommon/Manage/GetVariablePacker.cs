/*
 * Serialises a GetVariableRequest into FS-separated fields: the fixed leading literals, EDC type,
 * five variable names and an additional-info field. Common.AddStxAndLrc converts the result to
 * bytes. MakeAdditionalInfo builds the last field from the optional MultiMerchant data.
 */
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage
{
    internal class GetVariablePacker
    {
        /// <summary>
        /// Pack GetVariableRequest
        /// </summary>
        /// <param name="getVariableReq">Requires all fields to be set, VariableName1~5 are required to fill some of value</param>
        internal static byte[] Pack(GetVariableRequest getVariableReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A02";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(getVariableReq.EdcType);
            temp += POSLinkConst.FS;
            // Names are copied verbatim, and null or empty names leave empty fields, so all five
            // positions are always present.
            temp += getVariableReq.VariableName1;
            temp += POSLinkConst.FS;
            temp += getVariableReq.VariableName2;
            temp += POSLinkConst.FS;
            temp += getVariableReq.VariableName3;
            temp += POSLinkConst.FS;
            temp += getVariableReq.VariableName4;
            temp += POSLinkConst.FS;
            temp += getVariableReq.VariableName5;
            temp += POSLinkConst.FS;
            temp += MakeAdditionalInfo(getVariableReq);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }

        private static string MakeAdditionalInfo(GetVariableRequest getVariableReq)
        {
            string TempString = "";
            if(getVariableReq.MultiMerchant != null)
            {
                TempString += MultiMerchantPacker.Pack(getVariableReq.MultiMerchant);
                TempString += "\u001F";
            }
            string rm = "";
            rm += "\u001F";
            TempString = Common.RemoveUslessSeparator(TempString, rm);
            return TempString;
        }


    }
}
