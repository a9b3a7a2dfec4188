/*
 * Holds Google Smart Tap capability flags. GoogleSmartTapCapBitmapPacker writes them in
 * declaration order into four groups of eight characters, so moving a flag changes its packed
 * position.
 */
namespace POSLinkAdmin.Manage
{
    public class GoogleSmartTapCapBitmap
    {
        /// <summary>
        /// Group one runs from StandAlone to ZlibSupport: seven flags, then zero padding to eight.
        /// </summary>
        public bool? StandAlone { get; set; }

        public bool? SemiIntegrated { get; set; }

        public bool? Unattended { get; set; }

        public bool? Online { get; set; }

        public bool? Offline { get; set; }

        public bool? Mmp { get; set; }

        public bool? ZlibSupport { get; set; }

        /// <summary>
        /// Group two runs from Printer to Video: seven flags.
        /// </summary>
        public bool? Printer { get; set; }

        public bool? PrinterGraphics { get; set; }

        public bool? Display { get; set; }

        public bool? Images { get; set; }

        public bool? Audio { get; set; }

        public bool? Animation { get; set; }

        public bool? Video { get; set; }

        /// <summary>
        /// Group three has four flags.
        /// </summary>
        public bool? SupportPayment { get; set; }

        public bool? SupportDigitalReceipt { get; set; }

        public bool? SupportServiceIssuance { get; set; }

        public bool? SupportOtaPosData { get; set; }

        /// <summary>
        /// Group four has eight flags, from OnlinePin to BioMetric.
        /// </summary>
        public bool? OnlinePin { get; set; }

        public bool? CdPin { get; set; }

        public bool? Signature { get; set; }

        public bool? NoCvm { get; set; }

        public bool? DeviceGeneratedCode { get; set; }

        public bool? SpGeneratedCode { get; set; }

        public bool? IdCapture { get; set; }

        public bool? BioMetric { get; set; }
    }
}
