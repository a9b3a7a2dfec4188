namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Using for InputAccount, explicit state fields are required
    /// </summary>
    public class InputAccountRequest
    {
        /// <summary>
        /// Magnetic swipe pinpad enabled flag
        /// </summary>
        public PinpadEnableFlag MagneticSwipePinpadEnableFlag { get; set; }
        /// <summary>
        /// Manual pinpad typw enbaled flag
        /// </summary>
        public EntryFlag ManualPinpadEnableFlag { get; set; }
        /// <summary>
        /// Manual pinpad type flag
        /// </summary>
        public ManualPinpadTypeFlag ManualPinpadTypeFlag { get; set; }
        /// <summary>
        /// Contactless pinpad enbaled flag
        /// </summary>
        public PinpadEnableFlag ContactlessPinpadEnableFlag { get; set;  }
        /// <summary>
        /// Scanner pinpad enabled flag
        /// </summary>
        public PinpadEnableFlag ScannerPinpadEnableFlag { get; set; }
        /// <summary>
        /// <para>EntryFlag.Disabled(default)</para>
        /// <para>EntryFlag.Enabled</para>
        /// <para>EntryFlag.Preset</para>
        /// </summary>
        public ExpiryDatePrompt ExpiryDatePrompt { get; set; }
        /// <summary>
        /// <para>Timeout for input account in milliseconds. Zero is infinite waiting. (default is 90000: wait 90 seconds. Range value is 30000 ms to 120000 ms)</para>
        /// </summary>
        public string Timeout { get; set; }
        /// <summary>
        /// 0 = Disable
        /// 2 = Credit Card PAN Encryption
        /// </summary>
        public EncryptionFlag EncryptionFlag { get; set; }
        /// <summary>
        /// <para>The key slot used to decrypt account data. 60 ~ 65</para>
        /// <para>If EncryptionFlag = EncryptionFlag.Enable</para> 
        /// <para>KeySlot = 60 Default encryption type (TDES)</para>
        /// <para>KeySlot = 61 TDES bug fix</para>
        /// <para>KeySlot = 62 VSP (AES)</para>
        /// <para>KeySlot = 63 IPP/1000 (AES)</para>
        /// <para>KeySlot = 64 RMS (AES) </para>
        /// <para>KeySlot = 65 RB (AES)</para>
        /// </summary>
        public string KeySlot { get; set; }
        /// <summary>
        /// If set, PAN must be at least this length
        /// </summary>
        public string MinAccountLength { get; set; }
        /// <summary>
        /// If set, PAN must not exceed this length
        /// </summary>
        public string MaxAccountLength { get; set; }
        /// <summary>
        /// 1 = Credit
        /// 2 = Debit
        /// </summary>
        public EdcType EdcType { get; set; }
        /// <summary>
        /// Transcation Type
        /// </summary>
        public TransactionType TransactionType { get; set; }
        /// <summary>
        /// <para>Additional information</para>
        /// <para>Number of retries for manual Entry</para>
        /// </summary>
        public string AdditionalInfo { get; set; } = "";
        /// <summary>
        /// <para>Flag to control continuous events for POS REQUEST SCREEN</para> 
        /// <para>
        /// Example: target devices are EMV4205, and emv4205 support <see cref="ContinuousScreen.OnlyEmv4205ContinuousCtlsReaderInput"/>, in order to can continuous request contactless card, <see cref="ContinuousScreen.OnlyEmv4205ContinuousCtlsReaderInput"/> is required. After completing ReadCardAPI encapsulation, it can directly operate contactless devices. 
        /// </para> 
        /// </summary>
        public ContinuousScreen ContinuousScreen { get; set; }

    }

}
