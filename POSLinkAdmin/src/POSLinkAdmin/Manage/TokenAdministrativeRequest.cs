namespace POSLinkAdmin.Manage
{
    /// <summary>
    ///  Using for TokenAdministrative, explicit state fields are required
    /// </summary>
    public class TokenAdministrativeRequest
    {
        /// <summary>
        /// Token administrative AUG(Credit / Debit = Both)
        /// </summary>
        public EdcType EdcType { get; set; }


        /// <summary>
        /// Token Administrative
        /// </summary>
        public TokenCommand TokenCommand { get; set; }

        /// <summary>
        /// <para>Token Value</para>
        /// <para>Range: 1~20 bytes</para>
        /// </summary>
        public string Token { get; set; } = "";

        /// <summary>
        /// <para>Token serial number </para>
        /// <para>Range: 1~20 bytes</para>
        /// </summary>
        public string TokenSn { get; set; } = "";

        /// <summary>
        /// <para>Token expiry date YYYYMMDD</para>
        /// </summary>
        public string ExpiryDate { get; set; } = "";


    }
}
