namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Necessary for Set application payment service(vCloud backend mode of operation)
    /// </summary>
    public class ApplePayVas
    {
        /// <summary>
        /// URL linked to Apple's merchant ID.
        /// </summary>
        public string MerchantId { get; set; }
        /// <summary>
        /// Packed between the URL mode and the key file mappings.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 0 = Classic
        /// 1 = vCloud
        /// </summary>
        public UrlMode UrlMode { get; set; }
        /// <summary>
        /// Key and certificate files mapping information
        /// From vCloud servers
        /// </summary>
        public string[] KeyFileMapping { get; set; }
    }
}
