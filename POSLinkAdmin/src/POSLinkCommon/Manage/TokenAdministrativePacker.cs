using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    /// <summary>
    /// Builds the token administrative frame.
    /// </summary>
    internal class TokenAdministrativePacker
    {
        /// <summary>
        /// Pack TokenAdministrativeRequest
        /// </summary>
        /// <param name="tokenAdministrativeReq">Requires all fields to be set, Token, TokenSn and ExpiryDate can be null string if TokenCommand field is GetToken(1) or GetTokenDetail(3)</param>
        internal static byte[] Pack(TokenAdministrativeRequest tokenAdministrativeReq)
        {
            // Token, serial number and expiry date are always sent, as empty fields when unset.
            // The command alone tells the terminal which of them matter.
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A66";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(tokenAdministrativeReq.EdcType);
            temp += POSLinkConst.FS;
            temp += Common.ParseTokenCommandToString(tokenAdministrativeReq.TokenCommand);
            temp += POSLinkConst.FS;
            // These three fields default to empty strings and are not validated here.
            temp += tokenAdministrativeReq.Token;
            temp += POSLinkConst.FS;
            temp += tokenAdministrativeReq.TokenSn;
            temp += POSLinkConst.FS;
            temp += tokenAdministrativeReq.ExpiryDate;
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }


    }
}
