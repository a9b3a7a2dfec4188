/*
 * Groups the Google Smart Tap settings: a capability bitmap, store and terminal identifiers, a
 * merchant name and category, a service-type bitmap and three enum-valued options. Every public
 * property shares a field with a lowercase internal data member in orders 1 to 10. String members
 * return null when empty so they are dropped from the output, and enum options are stored as
 * strings through Common's converters. The two bitmap objects are passed by reference and emitted
 * whenever they are non-null.
 */
using POSLinkAdmin.Const;
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GoogleSmartTap
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("45E06524-B855-4B05-8FAD-1BA0E49ABBE7")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GoogleSmartTap
    {
        /// <summary>
        /// The two bitmap fields hold references to separate objects, while the enum options and
        /// the identifiers are all kept as strings.
        /// </summary>
        GoogleSmartTapCapBitmap _googleSmartTapCap;
        string _collectId;
        string _storeLocalId;
        string _terminalId;
        string _merchantName;
        string _merchantCategory;
        GoogleServiceTypeBitmap _serviceType;
        string _security;
        string _endTap;
        string _oseToPpse;

        /// <summary>
        /// Google Smart Tap Cap
        /// </summary>
        public GoogleSmartTapCapBitmap GoogleSmartTapCap
        {
            get { return this._googleSmartTapCap; }
            set { this._googleSmartTapCap = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal GoogleSmartTapCapBitmap googleSmartTapCap
        {
            // There is no emptiness test here. A capability bitmap with every flag false is still
            // emitted as an object with no members, while a null reference is left out.
            get { return _googleSmartTapCap; }
            set { _googleSmartTapCap = value; }
        }

        /// <summary>
        /// Collect Id
        /// </summary>
        public string CollectId
        {
            get { return this._collectId; }
            set { this._collectId = value; }
        }

        /// <summary>
        /// Orders 2 to 6 are the plain text identifiers and names, which the public properties pass
        /// through unchanged.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string collectId
        {
            get
            {
                // Example: CollectId "" becomes null and is omitted, while CollectId "12" is
                // emitted as given, with no length or format check here.
                if (string.IsNullOrEmpty(_collectId))
                    return null;

                return _collectId;
            }
            set { _collectId = value; }
        }

        /// <summary>
        /// Store Local Id
        /// </summary>
        public string StoreLocalId
        {
            get { return this._storeLocalId; }
            set { this._storeLocalId = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string storeLocalId
        {
            get
            {
                if (string.IsNullOrEmpty(_storeLocalId))
                    return null;

                return _storeLocalId;
            }
            set { _storeLocalId = value; }
        }

        /// <summary>
        /// Terminal Id
        /// </summary>
        public string TerminalId
        {
            get { return this._terminalId; }
            set { this._terminalId = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string terminalId
        {
            get
            {
                if (string.IsNullOrEmpty(_terminalId))
                    return null;

                return _terminalId;
            }
            set { _terminalId = value; }
        }

        /// <summary>
        /// Merchant Name
        /// </summary>
        public string MerchantName
        {
            get { return this._merchantName; }
            set { this._merchantName = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string merchantName
        {
            get
            {
                if (string.IsNullOrEmpty(_merchantName))
                    return null;

                return _merchantName;
            }
            set { _merchantName = value; }
        }

        /// <summary>
        /// Merchant Category
        /// </summary>
        public string MerchantCategory
        {
            get { return this._merchantCategory; }
            set { this._merchantCategory = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string merchantCategory
        {
            get
            {
                if (string.IsNullOrEmpty(_merchantCategory))
                    return null;

                return _merchantCategory;
            }
            set { _merchantCategory = value; }
        }

        /// <summary>
        /// Service Type
        /// </summary>
        public GoogleServiceTypeBitmap ServiceType
        {
            get { return this._serviceType; }
            set { this._serviceType = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal GoogleServiceTypeBitmap serviceType
        {
            // The same rule as for the capability bitmap holds: set ServiceType to null to omit
            // it, since an all-false GoogleServiceTypeBitmap still produces an empty member.
            get { return _serviceType; }
            set { _serviceType = value; }
        }

        /// <summary>
        /// Security
        /// </summary>
        public Security Security
        {
            // Only the string is stored. The getter converts it on every read through Common's
            // parser, so the value read back is whatever that parser maps the stored string to.
            get { return Common.ParseStringToSecurity(_security); }
            set { this._security = Common.ParseSecurityToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string security
        {
            get
            {
                // Assigning security directly bypasses the converter, so a string set here is
                // emitted as is and read back through the parser.
                if (string.IsNullOrEmpty(_security))
                    return null;

                return _security;
            }
            set { _security = value; }
        }

        /// <summary>
        /// End Tap
        /// </summary>
        public EndTap EndTap
        {
            get { return Common.ParseStringToEndTap(_endTap); }
            // Setting EndTap stores the converter's string. If that string is empty, the member is
            // omitted like any other unset string.
            set { this._endTap = Common.ParseEndTapToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string endTap
        {
            get
            {
                if (string.IsNullOrEmpty(_endTap))
                    return null;

                return _endTap;
            }
            set { _endTap = value; }
        }

        /// <summary>
        /// Ose To Ppse
        /// </summary>
        public OseToPpse OseToPpse
        {
            get { return Common.ParseStringToOseToPpse(_oseToPpse); }
            // OseToPpse follows the same stored-string path as Security and EndTap.
            set { this._oseToPpse = Common.ParseOseToPpseToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string oseToPpse
        {
            get
            {
                if (string.IsNullOrEmpty(_oseToPpse))
                    return null;

                // Order 10 places this member last in the serialized object.
                return _oseToPpse;
            }
            set { _oseToPpse = value; }
        }
    }
}
