/*
 * Holds the parameters of a SessionKeyInjection command and packs them into a frame. Seven values
 * are kept as private strings. DestinationKeyType and CheckMode convert between their enums and
 * those strings through POSLinkCommon.Common parsers, while SourceKeyType and the other string
 * properties store their text unchanged. The lowercase data members, ordered 1 to 7, are the
 * serialized contract, and each reports an empty string as null so it is omitted. PackJson frames
 * the object when any member is set, and frames null when all are empty.
 */
using POSLinkAdmin.Const;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// SessionKeyInjection Request
    /// </summary>
    [ComVisible(true)]
    [Guid("880D2608-E094-4AD1-8D16-B1B32E194845")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class SessionKeyInjectionRequest : Request
    {

        #region Properties

        /// <summary>
        /// Unlike DestinationKeyType, this is a plain string with no enum conversion, so its text
        /// is sent as written.
        /// </summary>
        private string _sourceKeyType;

        /// <summary>
        /// Source Key Type
        /// </summary>
        public string SourceKeyType { get { return _sourceKeyType; } set { _sourceKeyType = value; } }

        #endregion

        [DataMember(Name = "sourceKeyType", EmitDefaultValue = false, Order = 1)]
        internal string sourceKeyType { get { return (string.IsNullOrEmpty(_sourceKeyType)) ? null : _sourceKeyType; } set { _sourceKeyType = value; } }

        #region Properties

        private string _sourceKeyIndex;

        /// <summary>
        /// Source Key Index
        /// </summary>
        public string SourceKeyIndex { get { return _sourceKeyIndex; } set { _sourceKeyIndex = value; } }

        #endregion

        [DataMember(Name = "sourceKeyIndex", EmitDefaultValue = false, Order = 2)]
        internal string sourceKeyIndex { get { return (string.IsNullOrEmpty(_sourceKeyIndex)) ? null : _sourceKeyIndex; } set { _sourceKeyIndex = value; } }

        #region Properties

        /// <summary>
        /// Holds the string from ParseDestinationKeyTypeToString and is shared by
        /// DestinationKeyType and destinationKeyType.
        /// </summary>
        private string _destinationKeyType;

        /// <summary>
        /// Destination Key Type
        /// </summary>
        public DestinationKeyType DestinationKeyType
        {
            get
            {
                return (DestinationKeyType)POSLinkCommon.Common.ParseStringToDestinationKeyType(_destinationKeyType);
            }
            set
            {
                _destinationKeyType = POSLinkCommon.Common.ParseDestinationKeyTypeToString((DestinationKeyType)value);
            }
        }
        #endregion

        [DataMember(Name = "destinationKeyType", EmitDefaultValue = false, Order = 3)]
        internal string destinationKeyType { get { return (string.IsNullOrEmpty(_destinationKeyType)) ? null : _destinationKeyType; } set { _destinationKeyType = value; } }

        #region Properties

        private string _destinationKeyIndex;

        /// <summary>
        /// Destination Key Index
        /// </summary>
        public string DestinationKeyIndex { get { return _destinationKeyIndex; } set { _destinationKeyIndex = value; } }

        #endregion

        [DataMember(Name = "destinationKeyIndex", EmitDefaultValue = false, Order = 4)]
        internal string destinationKeyIndex { get { return (string.IsNullOrEmpty(_destinationKeyIndex)) ? null : _destinationKeyIndex; } set { _destinationKeyIndex = value; } }

        #region Properties

        /// <summary>
        /// The key value passes through as given. An empty string is treated as unset and left out
        /// of the JSON.
        /// </summary>
        private string _destinationKeyValue;

        /// <summary>
        /// Destination Key Value
        /// </summary>
        public string DestinationKeyValue { get { return _destinationKeyValue; } set { _destinationKeyValue = value; } }

        #endregion

        [DataMember(Name = "destinationKeyValue", EmitDefaultValue = false, Order = 5)]
        internal string destinationKeyValue { get { return (string.IsNullOrEmpty(_destinationKeyValue)) ? null : _destinationKeyValue; } set { _destinationKeyValue = value; } }

        #region Properties

        /// <summary>
        /// String form of CheckMode from ParseCheckModeToString, decoded by ParseStringToCheckMode
        /// on each read.
        /// </summary>
        private string _checkMode;

        /// <summary>
        /// Check Mode
        /// </summary>
        public CheckMode CheckMode
        {
            get
            {
                return (CheckMode)POSLinkCommon.Common.ParseStringToCheckMode(_checkMode);
            }
            set
            {
                _checkMode = POSLinkCommon.Common.ParseCheckModeToString((CheckMode)value);
            }
        }
        #endregion

        [DataMember(Name = "checkMode", EmitDefaultValue = false, Order = 6)]
        internal string checkMode { get { return (string.IsNullOrEmpty(_checkMode)) ? null : _checkMode; } set { _checkMode = value; } }

        #region Properties

        private string _checkBuffer;

        /// <summary>
        /// Check Buffer
        /// </summary>
        public string CheckBuffer { get { return _checkBuffer; } set { _checkBuffer = value; } }

        #endregion

        /// <summary>
        /// Order 7 makes checkBuffer the last key written. An empty buffer is dropped.
        /// </summary>
        [DataMember(Name = "checkBuffer", EmitDefaultValue = false, Order = 7)]
        internal string checkBuffer { get { return (string.IsNullOrEmpty(_checkBuffer)) ? null : _checkBuffer; } set { _checkBuffer = value; } }

        /// <summary>
        /// All seven checks return the same packed object, so their order does not affect the
        /// result. Example: setting only DestinationKeyIndex and DestinationKeyValue makes the
        /// first three checks fail, and the destinationKeyIndex check packs the object with those
        /// two keys. With no member set, null is framed under SessionKeyInjection.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (sourceKeyType != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (sourceKeyIndex != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (destinationKeyType != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (destinationKeyIndex != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (destinationKeyValue != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (checkMode != null) return tool.PackFrame(this, "SessionKeyInjection");

            if (checkBuffer != null) return tool.PackFrame(this, "SessionKeyInjection");

            return tool.PackFrame(null, "SessionKeyInjection");
        }
    }
}
