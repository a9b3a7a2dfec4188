/*
 * Holds the parameters of a MacCalculation command and packs them into a frame. Eight values are
 * kept as private strings. MacWorkMode, MacKeyType and KsnFlag convert between their enums and
 * those strings through POSLinkCommon.Common parsers, and the rest store strings as given. Each
 * lowercase data member, ordered 1 to 8, is what serialization writes, and it reports an empty
 * string as null so that key is dropped. PackJson frames the whole object when any member is
 * non-empty, and frames null when none is.
 */
using POSLinkAdmin.Const;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// MacCalculation Request
    /// </summary>
    [ComVisible(true)]
    [Guid("937D72EC-CA4C-4730-8FA9-6FE7B2854B70")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class MacCalculationRequest : Request
    {

        #region Properties

        private string _inputData;

        /// <summary>
        /// Input Data
        /// </summary>
        public string InputData { get { return _inputData; } set { _inputData = value; } }

        #endregion

        /// <summary>
        /// Order 1 makes inputData the first key written. Empty input is treated the same as unset
        /// and is not sent.
        /// </summary>
        [DataMember(Name = "inputData", EmitDefaultValue = false, Order = 1)]
        internal string inputData { get { return (string.IsNullOrEmpty(_inputData)) ? null : _inputData; } set { _inputData = value; } }

        #region Properties

        private string _encryptionBitmap;

        /// <summary>
        /// Encryption Bitmap
        /// </summary>
        public string EncryptionBitmap { get { return _encryptionBitmap; } set { _encryptionBitmap = value; } }

        #endregion

        [DataMember(Name = "encryptionBitmap", EmitDefaultValue = false, Order = 2)]
        internal string encryptionBitmap { get { return (string.IsNullOrEmpty(_encryptionBitmap)) ? null : _encryptionBitmap; } set { _encryptionBitmap = value; } }

        #region Properties

        private string _macKeySlot;

        /// <summary>
        /// Mac Key Slot
        /// </summary>
        public string MacKeySlot { get { return _macKeySlot; } set { _macKeySlot = value; } }

        #endregion

        [DataMember(Name = "macKeySlot", EmitDefaultValue = false, Order = 3)]
        internal string macKeySlot { get { return (string.IsNullOrEmpty(_macKeySlot)) ? null : _macKeySlot; } set { _macKeySlot = value; } }

        #region Properties

        /// <summary>
        /// Holds the string from ParseMacWorkModeToString. MacWorkMode decodes it on each read, so
        /// a value set raw through macWorkMode is decoded by the same parser.
        /// </summary>
        private string _macWorkMode;

        /// <summary>
        /// Mac Work Mode
        /// </summary>
        public MacWorkMode MacWorkMode
        {
            get
            {
                return (MacWorkMode)POSLinkCommon.Common.ParseStringToMacWorkMode(_macWorkMode);
            }
            set
            {
                _macWorkMode = POSLinkCommon.Common.ParseMacWorkModeToString((MacWorkMode)value);
            }
        }
        #endregion

        [DataMember(Name = "macWorkMode", EmitDefaultValue = false, Order = 4)]
        internal string macWorkMode { get { return (string.IsNullOrEmpty(_macWorkMode)) ? null : _macWorkMode; } set { _macWorkMode = value; } }

        #region Properties

        private string _encryptionKeySlot;

        /// <summary>
        /// Encryption Key Slot
        /// </summary>
        public string EncryptionKeySlot { get { return _encryptionKeySlot; } set { _encryptionKeySlot = value; } }

        #endregion

        [DataMember(Name = "encryptionKeySlot", EmitDefaultValue = false, Order = 5)]
        internal string encryptionKeySlot { get { return (string.IsNullOrEmpty(_encryptionKeySlot)) ? null : _encryptionKeySlot; } set { _encryptionKeySlot = value; } }

        #region Properties

        /// <summary>
        /// Sent as the string given, with no length check here. An empty string counts as unset.
        /// </summary>
        private string _paddingChar;

        /// <summary>
        /// Padding Char
        /// </summary>
        public string PaddingChar { get { return _paddingChar; } set { _paddingChar = value; } }

        #endregion

        [DataMember(Name = "paddingChar", EmitDefaultValue = false, Order = 6)]
        internal string paddingChar { get { return (string.IsNullOrEmpty(_paddingChar)) ? null : _paddingChar; } set { _paddingChar = value; } }

        #region Properties

        /// <summary>
        /// String form of MacKeyType from ParseMacCalculationKeyTypeToString, shared with the
        /// macKeyType data member.
        /// </summary>
        private string _macKeyType;

        /// <summary>
        /// Mac Key Type
        /// </summary>
        public MacCalculationKeyType MacKeyType
        {
            get
            {
                return (MacCalculationKeyType)POSLinkCommon.Common.ParseStringToMacCalculationKeyType(_macKeyType);
            }
            set
            {
                _macKeyType = POSLinkCommon.Common.ParseMacCalculationKeyTypeToString((MacCalculationKeyType)value);
            }
        }
        #endregion

        [DataMember(Name = "macKeyType", EmitDefaultValue = false, Order = 7)]
        internal string macKeyType { get { return (string.IsNullOrEmpty(_macKeyType)) ? null : _macKeyType; } set { _macKeyType = value; } }

        #region Properties

        /// <summary>
        /// Holds the string from ParseKsnFlagToString, read back through ParseStringToKsnFlag.
        /// </summary>
        private string _ksnFlag;

        /// <summary>
        /// Ksn Flag
        /// </summary>
        public KsnFlag KsnFlag
        {
            get
            {
                return (KsnFlag)POSLinkCommon.Common.ParseStringToKsnFlag(_ksnFlag);
            }
            set
            {
                _ksnFlag = POSLinkCommon.Common.ParseKsnFlagToString((KsnFlag)value);
            }
        }
        #endregion

        [DataMember(Name = "ksnFlag", EmitDefaultValue = false, Order = 8)]
        internal string ksnFlag { get { return (string.IsNullOrEmpty(_ksnFlag)) ? null : _ksnFlag; } set { _ksnFlag = value; } }

        /// <summary>
        /// Each check passes the same object to PackFrame, so only whether some member is non-null
        /// matters, not which one. Example: with only MacKeySlot set, inputData and
        /// encryptionBitmap are null, the macKeySlot check packs the object, and the seven empty
        /// members are omitted. With nothing set, the final line frames null under MacCalculation.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (inputData != null) return tool.PackFrame(this, "MacCalculation");

            if (encryptionBitmap != null) return tool.PackFrame(this, "MacCalculation");

            if (macKeySlot != null) return tool.PackFrame(this, "MacCalculation");

            if (macWorkMode != null) return tool.PackFrame(this, "MacCalculation");

            if (encryptionKeySlot != null) return tool.PackFrame(this, "MacCalculation");

            if (paddingChar != null) return tool.PackFrame(this, "MacCalculation");

            if (macKeyType != null) return tool.PackFrame(this, "MacCalculation");

            if (ksnFlag != null) return tool.PackFrame(this, "MacCalculation");

            return tool.PackFrame(null, "MacCalculation");
        }
    }
}
