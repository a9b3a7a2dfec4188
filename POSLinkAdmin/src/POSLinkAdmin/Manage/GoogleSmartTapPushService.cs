namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Packed in the order used by GoogleSmartTapPushServicePacker, with security first.
    /// </summary>
    public class GoogleSmartTapPushService
    {
        /// <summary>
        /// Provisioned by Google based on collector type or device. collector_id starts with an underscore and is immutable for a given use case (example: Transit use case). 
        /// </summary>
        public string CollectId { get; set; }
        /// <summary>
        /// 0 = No Security Enabled 
        /// 1 = WAM & XCBF Role Assertion Token (RAT) 
        /// </summary>
        public Security Security { get; set; }
        public GoogleSmartTapCapBitmap GoogleSmartTapCap { get; set; }

        public EndTap EndTap { get; set; }

        /// <summary>
        /// The three lists may be null or contain null elements. Both are skipped when packing.
        /// </summary>
        public ServiceUsage[] GoogleServiceUsage { get; set; }

        public ServiceUpdate[] GoogleServiceUpdate { get; set; }

        public NewService[] GoogleNewService { get; set; }
    }
}
