namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Each flag becomes one character of a 16-character bitmap, in declaration order as packed.
    /// </summary>
    public class GoogleServiceTypeBitmap
    {
        /// <summary>
        ///Retrieve all Service Data from POS to GoogleBackend. This is a superset of all Services supported.
        /// </summary>
        public bool AllServices { get; set; }
        /// <summary>
        /// Retrieve all Service Data from POS to GoogleBackend except PPSE. This is a superset of all Services supported.
        /// </summary>
        public bool AllServicesExceptPpse { get; set; }

        /// <summary>
        /// Unlike the capability bitmap, these flags are plain bool, so there is no unset state.
        /// </summary>
        public bool Ppse { get; set; }

        public bool Loyalty { get; set; }

        public bool Offer { get; set; }

        public bool GiftCard1 { get; set; }

        public bool PrivateLabelCard { get; set; }

        public bool CloudBasedWallet { get; set; }

        public bool MobileMarketingPlatform { get; set; }

        /// <summary>
        ///Ability to parse payload with Service Type "WalletCustomer"
        /// </summary>
        public bool WalletCustomer { get; set; }
    }
}
