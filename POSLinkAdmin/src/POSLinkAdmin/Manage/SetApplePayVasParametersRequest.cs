namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for SetApplePayVasParameters, all fields are required
    /// </summary>
    public class SetApplePayVasParametersRequest
    {
        /// <summary>
        /// <para>Allows an ECR to add support to Apple Pay VAS features</para>
        /// <para>
        /// 1 = Trial
        /// 2 = Production
        /// 3 = Disable 
        /// </para>
        /// </summary>
        public VasMode VasMode { get; set; }

        /// <summary>
        /// Necessary for Set Apple Pay VAS Data (vCloud backend mode of operation)
        /// </summary>
        public ApplePayVas ApplePayVasData { get; set; }

    }
}
