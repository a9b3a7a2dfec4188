namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for SetGoogleSmartTapParameters, all fields are required
    /// </summary>
    public class SetGoogleSmartTapParametersRequest
    {
        /// <summary>
        /// <para>Allows an ECR to add support to google SmartTap features</para>
        /// <para>
        /// 1 = Trial
        /// 2 = Production
        /// 3 = Disable 
        /// </para>
        /// </summary>
        public VasMode VasMode { get; set; }

        /// <summary>
        /// Necessary for Set google SmartTap Supervisor Data (vCloud backend mode of operation)
        /// </summary>
        public GoogleSmartTap GoogleSmartTapData { get; set; }

    }
}
