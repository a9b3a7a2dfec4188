using POSLinkAdmin.Manage;

namespace POSLinkCommon.Manage
{
    /// <summary>
    /// Builds the reprint frame.
    /// </summary>
    internal class ReprintPacker
    {
        /// <summary>
        /// Pack ReprintRequest
        /// </summary>
        /// <param name="reprintReq">Requires all fields to be set, OriginalReferenceNumber, AuthorizationCode, EcrReferenceNumber are required to fill some of value</param>
        internal static byte[] Pack(ReprintRequest reprintReq)
        {
            string temp = "";
            temp += POSLinkConst.STX_STRING;
            temp += "A58";
            temp += POSLinkConst.FS;
            temp += "1.65";
            temp += POSLinkConst.FS;
            // The enum is appended through its string conversion, not through a Common parse
            // helper as EdcType is.
            temp += reprintReq.PrintLastReceipt;
            temp += POSLinkConst.FS;
            temp += Common.ParseEdcTypeToString(reprintReq.EdcType);
            temp += POSLinkConst.FS;
            // The three reference fields are copied as given and default to empty strings.
            temp += reprintReq.OriginalReferenceNumber;
            temp += POSLinkConst.FS;
            temp += reprintReq.AuthorizationCode;
            temp += POSLinkConst.FS;
            temp += reprintReq.EcrReferenceNumber;
            temp += POSLinkConst.ETX_STRING;

            return Common.AddStxAndLrc(temp);

        }

    }
}
