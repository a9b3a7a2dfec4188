namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for DoSignature, explicit state fields are required
    /// </summary>
    public class DoSignatureRequest
    {
        /// <summary>
        /// 0 = Use Stored signature data in the terminal for Batch upload
        /// 1 = Query the signature for any hostReferenceNumber
        /// </summary>
        public UploadFlag UploadFlag { get; set; }

        /// <summary>
        /// Host reference no:Format Alphanumeric. Maximum length 12 digits.
        /// Mandatory for IntegratedEMV transactions
        /// </summary>
        public string HostReferenceNumber { get; set; } = "";

        /// <summary>
        /// 1 = Credit
        /// 2 = Debit
        /// </summary>
        public EdcType EdcType { get; set; }

        /// <summary>
        /// Timeout for do signature in milliseconds. Range value is 30000 ms to 60000 ms (range is default)
        /// </summary>
        public string Timeout { get; set; } = "";

        /// <summary>
        /// <para>Flag to control continuous events for POS REQUEST SCREEN</para> 
        /// <para>
        /// Example: target devices are EMV4205, and emv4205 support <see cref="ContinuousScreen.OnlyEmv4205ContinuousCtlsReaderInput"/>, in order to can continuous request contactless card, <see cref="ContinuousScreen.OnlyEmv4205ContinuousCtlsReaderInput"/> is required. After completing ReadCardAPI encapsulation, it can directly operate contactless devices. 
        /// </para> 
        /// </summary>
        public ContinuousScreen ContinuousScreen { get; set; }
        /// <summary>
        /// <para>Pinpad type</para>
        /// </summary>
        public PinpadType PinpadType { get; set; }

    }
}
