namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Packed as unit-separated sub-fields in the order used by GoogleSmartTapPacker.
    /// </summary>
    public class GoogleSmartTap
    {
        /// <summary>
        /// A null bitmap packs to an empty sub-field.
        /// </summary>
        public GoogleSmartTapCapBitmap GoogleSmartTapCap { get; set; }

        public string CollectId { get; set; }
        /// <summary>
        /// 20 digits
        /// </summary>
        public string StoreLocalId { get; set; }

        public string TerminalId { get; set; }

        public string MerchantName { get; set; }

        public string MerchantCategory { get; set; }

        public GoogleServiceTypeBitmap ServiceType { get; set; }
        /// <summary>
        /// 0 = No Security Enabled 
        /// 1 = WAM & XCBF Role Assertion Token (RAT) 
        /// </summary>
        public Security Security { get; set; }

        public EndTap EndTap { get; set; }
        /// <summary>
        /// Send payment credential directly(not encrypted) from PPSE Pause App to PPSE
        /// 0 = Not Supported 
        /// 1 = Supported 
        /// </summary>
        public OseToPpse OseToPpse { get; set; }
    }
}
