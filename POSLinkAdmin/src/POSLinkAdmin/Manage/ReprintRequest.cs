namespace POSLinkAdmin.Manage
{
    /// <summary>
    ///  Using for Reprint, explicit state fields are required
    /// </summary>
    public class ReprintRequest
    {
        /// <summary>
        /// <para>False(default) = Off current Print receipt</para>
        /// <para>True = On current Print receipt</para>
        /// </summary>
        public PrintLastReceipt PrintLastReceipt { get; set; } = PrintLastReceipt.False;

        /// <summary>
        /// 1 = Credit
        /// 2 = Debit
        /// </summary>
        public EdcType EdcType { get; set; }
        /// <summary>
        /// <para>Host Reference Number (longlist) to be reprinted</para>
        /// <para>Range: 0~12 bytes</para>
        /// <para>Use spaces if not provided </para>
        /// </summary>
        public string OriginalReferenceNumber { get; set; } = "";
        /// <summary>
        /// <para>Authorization Code to be reprinted</para> 
        /// <para>Range: 0~6 bytes</para>
        /// </summary>
        public string AuthorizationCode { get; set; } = "";

        /// <summary>
        /// <para>POS Reference Number to be reprinted</para>
        /// <para>Range: 0~12 bytes</para>
        /// <para>If PosReferenceNumber has value, AdminResult will also have value.</para>
        /// </summary>
        public string EcrReferenceNumber { get; set; } = "";


    }
}
