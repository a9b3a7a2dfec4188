/*
 * Holds the parameters of a CustomDataEncryption command and turns them into a request frame. Each
 * value is kept as a private string. The enum-typed public properties convert to and from that
 * string through the POSLinkCommon.Common parsers, while the string-typed ones store it as given.
 * The lowercase internal properties are the data-contract members that reach JSON. They report an
 * empty string as null, and with EmitDefaultValue false such members are left out. PackJson hands
 * the object to Tool.PackFrame under the command name, or hands null when every member is empty.
 */
using POSLinkAdmin.Const;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// CustomDataEncryption Request
    /// </summary>
    [ComVisible(true)]
    [Guid("62501ACE-2978-4395-A43F-138E26EACBBC")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class CustomDataEncryptionRequest : Request
    {

        #region Properties

        /// <summary>
        /// Stored in wire form, the string produced by ParseCustomDataEncryptionTypeToString.
        /// DataEncryptionType and dataEncryptionType both read and write this one field.
        /// </summary>
        private string _dataEncryptionType;

        /// <summary>
        /// Data Encryption Type
        /// </summary>
        public CustomDataEncryptionType DataEncryptionType
        {
            get
            {
                // Converts the stored string on every read, so a raw string written through
                // dataEncryptionType comes back here through the same parser.
                return (CustomDataEncryptionType)POSLinkCommon.Common.ParseStringToCustomDataEncryptionType(_dataEncryptionType);
            }
            set
            {
                _dataEncryptionType = POSLinkCommon.Common.ParseCustomDataEncryptionTypeToString((CustomDataEncryptionType)value);
            }
        }
        #endregion

        /// <summary>
        /// Order 1 puts this member first in the serialized object. Returning null for an empty
        /// string, together with EmitDefaultValue false, drops the key instead of sending an empty
        /// value.
        /// </summary>
        [DataMember(Name = "dataEncryptionType", EmitDefaultValue = false, Order = 1)]
        internal string dataEncryptionType { get { return (string.IsNullOrEmpty(_dataEncryptionType)) ? null : _dataEncryptionType; } set { _dataEncryptionType = value; } }

        #region Properties

        /// <summary>
        /// Holds the string from ParseCustomDataWorkModeToString and is shared by WorkMode and
        /// workMode.
        /// </summary>
        private string _workMode;

        /// <summary>
        /// Work Mode
        /// </summary>
        public CustomDataWorkMode WorkMode
        {
            get
            {
                return (CustomDataWorkMode)POSLinkCommon.Common.ParseStringToCustomDataWorkMode(_workMode);
            }
            set
            {
                _workMode = POSLinkCommon.Common.ParseCustomDataWorkModeToString((CustomDataWorkMode)value);
            }
        }
        #endregion

        [DataMember(Name = "workMode", EmitDefaultValue = false, Order = 2)]
        internal string workMode { get { return (string.IsNullOrEmpty(_workMode)) ? null : _workMode; } set { _workMode = value; } }

        #region Properties

        private string _keyIndex;

        /// <summary>
        /// Key Index
        /// </summary>
        public string KeyIndex { get { return _keyIndex; } set { _keyIndex = value; } }

        #endregion

        [DataMember(Name = "keyIndex", EmitDefaultValue = false, Order = 3)]
        internal string keyIndex { get { return (string.IsNullOrEmpty(_keyIndex)) ? null : _keyIndex; } set { _keyIndex = value; } }

        #region Properties

        private string _userData;

        /// <summary>
        /// User Data
        /// </summary>
        public string UserData { get { return _userData; } set { _userData = value; } }

        #endregion
        [DataMember(Name = "userData", EmitDefaultValue = false, Order = 4)]
        internal string userData { get { return (string.IsNullOrEmpty(_userData)) ? null : _userData; } set { _userData = value; } }

        #region Properties

        private string _initVector;

        /// <summary>
        /// Init Vector
        /// </summary>
        public string InitVector { get { return _initVector; } set { _initVector = value; } }

        #endregion

        [DataMember(Name = "initVector", EmitDefaultValue = false, Order = 5)]
        internal string initVector { get { return (string.IsNullOrEmpty(_initVector)) ? null : _initVector; } set { _initVector = value; } }

        /// <summary>
        /// Each branch that finds a non-null member passes the whole object, so the order of the
        /// checks does not change the output. Only the all-empty case differs: it frames null, so
        /// the command goes out without a body object. Example: with only UserData set, userData is
        /// non-null, the full object is packed, and the other four members are omitted.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (dataEncryptionType != null) return tool.PackFrame(this, "CustomDataEncryption");

            if (workMode != null) return tool.PackFrame(this, "CustomDataEncryption");

            if (keyIndex != null) return tool.PackFrame(this, "CustomDataEncryption");

            if (userData != null) return tool.PackFrame(this, "CustomDataEncryption");

            if (initVector != null) return tool.PackFrame(this, "CustomDataEncryption");

            return tool.PackFrame(null, "CustomDataEncryption");
        }
    }
}
