/*
 * Serialises a SetVariableRequest into FS-separated fields: the fixed leading literals, EDC type,
 * five name/value pairs and an additional-info field. Common.AddStxAndLrc converts the result to
 * bytes. Every pair position is written even when empty, so the field count never changes.
 */
using POSLinkAdmin.Manage;
using POSLinkCommon.Util;

namespace POSLinkCommon.Manage
{
    internal class SetVariablePacker
    {
        /// <summary>
        /// Pack SetVariableRequest
        /// </summary>
        /// <param name="setVariableReq">Requires all fields to be set, VariableName1~5, VariableValue1~5 are required to fill some of value</param>
        internal static byte[] Pack(SetVariableRequest setVariableReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A04";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(setVariableReq.EdcType);
            temp += POSLinkConst.FS;
            // The pairs interleave as name1, value1, name2, value2 and so on, and an unused pair
            // gives two empty fields.
            temp += setVariableReq.VariableName1;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableValue1;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableName2;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableValue2;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableName3;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableValue3;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableName4;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableValue4;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableName5;
            temp += POSLinkConst.FS;
            temp += setVariableReq.VariableValue5;
            temp += POSLinkConst.FS;
            temp += MakeAdditionalInfo(setVariableReq);
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }

        private static string MakeAdditionalInfo(SetVariableRequest setVariableReq)
        {
            string TempString = "";
            if(setVariableReq.MultiMerchant != null)
            {
                TempString += MultiMerchantPacker.Pack(setVariableReq.MultiMerchant);
                TempString += "\u001F";
            }
            string rm = "";
            rm += "\u001F";
            TempString = Common.RemoveUslessSeparator(TempString, rm);
            return TempString;
        }


    }
}
