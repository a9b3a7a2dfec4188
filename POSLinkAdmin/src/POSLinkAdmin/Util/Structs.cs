/*
 * Declares COM-visible data-contract classes that carry card amounts, hardware capability flags,
 * merchant and device details, transaction amounts, item lines, offline periods, vas results and a
 * button name. Each value sits in one private field reached through two properties: a public
 * PascalCase one for .NET and COM callers, and an internal camelCase one tagged DataMember, which
 * the DataContract serializer reads and writes. Internal single-string getters turn an empty
 * string into null, so with EmitDefaultValue=false a blank value and an unset value are both left
 * out of the output. Two public properties convert between an enum and the stored string through
 * shared parsing helpers, while the serialized member carries the raw string. No class holds state
 * beyond its own fields, and no call order is needed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Util
{
    /// <summary>
    /// The fixed Guid is the identity COM clients bind to. AutoDual builds a class interface from
    /// the public members in declaration order, so renaming, removing or reordering public
    /// properties changes what existing COM callers see. The internal properties are not part of
    /// that interface. Twenty card slots each hold an optional string, numbered 1 to 20 in the
    /// contract.
    /// </summary>
    [ComVisible(true), Guid("9A1BAE72-BF66-4333-A4C2-548070CD79E8"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class CardAmount
    {
        /// <summary>
        /// Each field starts null, which means not set and keeps the member out of the serialized
        /// output. Amounts are kept as strings, so this class checks no numeric format, sign or
        /// range.
        /// </summary>
        private String _visa = null;
        private String _masterCard = null;
        private String _amex = null;
        private String _diners = null;
        private String _discover = null;
        private String _jcb = null;
        private String _enRoute = null;
        private String _visaFleet = null;
        private String _masterCardFleet = null;
        private String _fleetOne = null;
        private String _fleetwide = null;
        private String _fuelman = null;
        private String _gascard = null;
        private String _voyager = null;
        private String _wrightExpress = null;
        private String _extended = null;
        private String _interac = null;
        private String _cup = null;
        private String _maestro = null;
        private String _sinclair = null;

        /// <summary>
        /// The public accessors store and return the raw value, including an empty string. They
        /// carry no DataMember, so the serializer skips them and uses the internal twin below.
        /// </summary>
        public String Visa
        {
            get
            {
                return _visa;
            }

            set
            {
                _visa = value;
            }
        }

        /// <summary>
        /// The contract member takes this internal property's name, and DataMember lets the
        /// serializer reach it despite its internal access. Order 1 writes it first. Example: Visa
        /// = "" reads as null here, so no visa member is written; Visa = "1000" is written as 1000.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String visa
        {
            get
            {
                // IsNullOrEmpty treats null and "" alike. A whitespace-only value such as " " is
                // not empty, so it is still emitted.
                if (String.IsNullOrEmpty(_visa))
                {
                    return null;
                }
                return _visa;
            }
            // Deserialized text is stored unchanged. An empty value in incoming data therefore
            // reaches the public Visa getter as "", not as null.
            set
            {
                _visa = value;
            }
        }

        /// <summary>
        /// Same pair pattern as Visa. The public getter can return "" while the serialized form
        /// omits the member.
        /// </summary>
        public String MasterCard
        {
            get
            {
                return _masterCard;
            }

            set
            {
                _masterCard = value;
            }
        }

        /// <summary>
        /// Order 2 follows visa. Order values in this class run 1 to 20 with no gaps or repeats, so
        /// a new slot given Order 21 would be written after all existing ones.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String masterCard
        {
            get
            {
                if (String.IsNullOrEmpty(_masterCard))
                {
                    return null;
                }
                return _masterCard;
            }
            set
            {
                _masterCard = value;
            }
        }

        public String Amex
        {
            get
            {
                return _amex;
            }

            set
            {
                _amex = value;
            }
        }

        /// <summary>
        /// Order 3. Like every string member here, a null or empty amex produces no element, and an
        /// absent element leaves the field null after reading.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String amex
        {
            get
            {
                if (String.IsNullOrEmpty(_amex))
                {
                    return null;
                }
                return _amex;
            }
            set
            {
                _amex = value;
            }
        }

        public String Diners
        {
            get
            {
                return _diners;
            }
            set
            {
                _diners = value;
            }
        }

        /// <summary>
        /// Order 4. The getter only maps empty to null; it does not trim or validate the text.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        internal String diners
        {
            get
            {
                if (String.IsNullOrEmpty(_diners))
                {
                    return null;
                }
                return _diners;
            }
            set
            {
                _diners = value;
            }
        }

        public String Discover
        {
            get
            {
                return _discover;
            }

            set
            {
                _discover = value;
            }
        }

        /// <summary>
        /// Order 5, with the same empty-to-null rule, so "" and null serialize identically.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        internal String discover
        {
            get
            {
                if (String.IsNullOrEmpty(_discover))
                {
                    return null;
                }
                return _discover;
            }
            set
            {
                _discover = value;
            }
        }

        public String Jcb
        {
            get
            {
                return _jcb;
            }

            set
            {
                _jcb = value;
            }
        }

        /// <summary>
        /// Order 6. The setter, used by the serializer on read, stores input text as is.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        internal String jcb
        {
            get
            {
                if (String.IsNullOrEmpty(_jcb))
                {
                    return null;
                }
                return _jcb;
            }
            set
            {
                _jcb = value;
            }
        }
        /// <summary>
        /// string and String name the same type, so the mixed spelling in this class changes
        /// nothing.
        /// </summary>
        public string EnRoute
        {
            get
            {
                return _enRoute;
            }
            set
            {
                _enRoute = value;
            }
        }

        /// <summary>
        /// Order 7. Set through either EnRoute or enRoute, the value lands in the same field, so
        /// the two names never disagree.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        internal String enRoute
        {
            get
            {
                if (String.IsNullOrEmpty(_enRoute))
                {
                    return null;
                }
                return _enRoute;
            }
            set
            {
                _enRoute = value;
            }
        }

        public String VisaFleet
        {
            get
            {
                return _visaFleet;
            }
            set
            {
                _visaFleet = value;
            }
        }

        /// <summary>
        /// Order 8, first of the fleet-card slots. An unset slot contributes nothing to the output.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        internal String visaFleet
        {
            get
            {
                if (String.IsNullOrEmpty(_visaFleet))
                {
                    return null;
                }
                return _visaFleet;
            }
            set
            {
                _visaFleet = value;
            }
        }

        public string MasterCardFleet
        {
            get
            {
                return _masterCardFleet;
            }
            set
            {
                _masterCardFleet = value;
            }
        }

        /// <summary>
        /// Order 9. An empty string is dropped here even though the public MasterCardFleet getter
        /// still returns "".
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        internal String masterCardFleet
        {
            get
            {
                if (String.IsNullOrEmpty(_masterCardFleet))
                {
                    return null;
                }
                return _masterCardFleet;
            }
            set
            {
                _masterCardFleet = value;
            }
        }

        public String FleetOne
        {
            get
            {
                return _fleetOne;
            }
            set
            {
                _fleetOne = value;
            }
        }

        /// <summary>
        /// Order 10. Reading a payload without this member leaves the field at its null initializer
        /// value.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        internal String fleetOne
        {
            get
            {
                if (String.IsNullOrEmpty(_fleetOne))
                {
                    return null;
                }
                return _fleetOne;
            }
            set
            {
                _fleetOne = value;
            }
        }

        public String Fleetwide
        {
            get
            {
                return _fleetwide;
            }
            set
            {
                _fleetwide = value;
            }
        }

        /// <summary>
        /// Order 11, with the same empty-to-null mapping as the other string members.
        /// </summary>
        [DataMember(Order = 11, EmitDefaultValue = false)]
        internal String fleetwide
        {
            get
            {
                if (String.IsNullOrEmpty(_fleetwide))
                {
                    return null;
                }
                return _fleetwide;
            }
            set
            {
                _fleetwide = value;
            }
        }

        public String Fuelman
        {
            get
            {
                return _fuelman;
            }
            set
            {
                _fuelman = value;
            }
        }

        /// <summary>
        /// Order 12. Placement is set by Order, not by the order of the source text.
        /// </summary>
        [DataMember(Order = 12, EmitDefaultValue = false)]
        internal String fuelman
        {
            get
            {
                if (String.IsNullOrEmpty(_fuelman))
                {
                    return null;
                }
                return _fuelman;
            }
            set
            {
                _fuelman = value;
            }
        }

        public String Gascard
        {
            get
            {
                return _gascard;
            }
            set
            {
                _gascard = value;
            }
        }

        /// <summary>
        /// Order 13. Values are not parsed, so "12.50" and "1250" are both written exactly as
        /// given.
        /// </summary>
        [DataMember(Order = 13, EmitDefaultValue = false)]
        internal String gascard
        {
            get
            {
                if (String.IsNullOrEmpty(_gascard))
                {
                    return null;
                }
                return _gascard;
            }
            set
            {
                _gascard = value;
            }
        }

        public String Voyager
        {
            get
            {
                return _voyager;
            }

            set
            {
                _voyager = value;
            }
        }

        /// <summary>
        /// Order 14. Null or "" produces no element.
        /// </summary>
        [DataMember(Order = 14, EmitDefaultValue = false)]
        internal String voyager
        {
            get
            {
                if (String.IsNullOrEmpty(_voyager))
                {
                    return null;
                }
                return _voyager;
            }
            set
            {
                _voyager = value;
            }
        }

        public String WrightExpress
        {
            get
            {
                return _wrightExpress;
            }

            set
            {
                _wrightExpress = value;
            }
        }

        /// <summary>
        /// Order 15, with the same pass-through and empty-to-null behavior.
        /// </summary>
        [DataMember(Order = 15, EmitDefaultValue = false)]
        internal String wrightExpress
        {
            get
            {
                if (String.IsNullOrEmpty(_wrightExpress))
                {
                    return null;
                }
                return _wrightExpress;
            }
            set
            {
                _wrightExpress = value;
            }
        }

        public String Extended
        {
            get
            {
                return _extended;
            }

            set
            {
                _extended = value;
            }
        }

        /// <summary>
        /// Order 16. No rule ties this value to the other slots; each amount is serialized
        /// independently.
        /// </summary>
        [DataMember(Order = 16, EmitDefaultValue = false)]
        internal String extended
        {
            get
            {
                if (String.IsNullOrEmpty(_extended))
                {
                    return null;
                }
                return _extended;
            }
            set
            {
                _extended = value;
            }
        }

        public String Interac
        {
            get
            {
                return _interac;
            }

            set
            {
                _interac = value;
            }
        }

        /// <summary>
        /// Order 17. A value set through the public setter appears here unchanged unless it is
        /// empty.
        /// </summary>
        [DataMember(Order = 17, EmitDefaultValue = false)]
        internal String interac
        {
            get
            {
                if (String.IsNullOrEmpty(_interac))
                {
                    return null;
                }
                return _interac;
            }
            set
            {
                _interac = value;
            }
        }

        public String Cup
        {
            get
            {
                return _cup;
            }

            set
            {
                _cup = value;
            }
        }

        /// <summary>
        /// Order 18, with the same empty-to-null mapping.
        /// </summary>
        [DataMember(Order = 18, EmitDefaultValue = false)]
        internal String cup
        {
            get
            {
                if (String.IsNullOrEmpty(_cup))
                {
                    return null;
                }
                return _cup;
            }
            set
            {
                _cup = value;
            }
        }

        public String Maestro
        {
            get
            {
                return _maestro;
            }

            set
            {
                _maestro = value;
            }
        }

        /// <summary>
        /// Order 19. Example: Maestro = " " is not empty, so a single-space member is emitted.
        /// </summary>
        [DataMember(Order = 19, EmitDefaultValue = false)]
        internal String maestro
        {
            get
            {
                if (String.IsNullOrEmpty(_maestro))
                {
                    return null;
                }
                return _maestro;
            }
            set
            {
                _maestro = value;
            }
        }

        public String Sinclair
        {
            get
            {
                return _sinclair;
            }

            set
            {
                _sinclair = value;
            }
        }

        /// <summary>
        /// Order 20 is the last member, so when present this value is written after every other
        /// card amount.
        /// </summary>
        [DataMember(Order = 20, EmitDefaultValue = false)]
        internal String sinclair
        {
            get
            {
                if (String.IsNullOrEmpty(_sinclair))
                {
                    return null;
                }
                return _sinclair;
            }
            set
            {
                _sinclair = value;
            }
        }
    }

    /// <summary>
    /// Eight hardware capability flags stored as bool, so the empty-to-null step used by the string
    /// classes does not apply. Its Guid and AutoDual interface carry the same COM rules as
    /// CardAmount.
    /// </summary>
    [ComVisible(true), Guid("402E3F6C-2C43-46E7-B5F3-F8D6F4091184"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class HardwareConfigurationBitmap
    {
        /// <summary>
        /// The false initializers equal the CLR default for bool, so an instance created without
        /// running them holds the same values.
        /// </summary>
        private bool _magstripe = false;
        private bool _emvChip = false;
        private bool _emvContactless = false;
        private bool _cameraFront = false;
        private bool _laserScanner = false;
        private bool _cameraRear = false;
        private bool _printer = false;
        private bool _touchscreen = false;

        /// <summary>
        /// The public flag accessors read and write the field directly, and their value is the one
        /// the serializer sees.
        /// </summary>
        public bool Magstripe
        {
            get
            {
                return _magstripe;
            }
            set
            {
                _magstripe = value;
            }
        }

        /// <summary>
        /// With EmitDefaultValue=false, a false flag is omitted and only true flags are written. On
        /// read, a missing flag leaves the field false, so false and absent cannot be told apart in
        /// the data. Example: Magstripe = true and Printer = true write only magstripe (Order 1)
        /// and printer (Order 7).
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal bool magstripe
        {
            get
            {
                // The getter returns the field with no mapping because a bool has no empty state.
                return _magstripe;
            }
            set
            {
                _magstripe = value;
            }
        }

        public bool EmvChip
        {
            get
            {
                return _emvChip;
            }
            set
            {
                _emvChip = value;
            }
        }

        /// <summary>
        /// Order 2. A true value is written; a false value is left out.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal bool emvChip
        {
            get
            {
                return _emvChip;
            }
            set
            {
                _emvChip = value;
            }
        }

        public bool EmvContactless
        {
            get
            {
                return _emvContactless;
            }
            set
            {
                _emvContactless = value;
            }
        }

        /// <summary>
        /// Order 3, with the same omit-when-false rule.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal bool emvContactless
        {
            get
            {
                return _emvContactless;
            }
            set
            {
                _emvContactless = value;
            }
        }

        public bool CameraFront
        {
            get
            {
                return _cameraFront;
            }
            set
            {
                _cameraFront = value;
            }
        }

        /// <summary>
        /// Order 4. Reading input that sets this member to false gives the same result as input
        /// that leaves it out.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        internal bool cameraFront
        {
            get
            {
                return _cameraFront;
            }
            set
            {
                _cameraFront = value;
            }
        }

        public bool LaserScanner
        {
            get
            {
                return _laserScanner;
            }
            set
            {
                _laserScanner = value;
            }
        }

        /// <summary>
        /// Order 5, with the same omit-when-false rule.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        internal bool laserScanner
        {
            get
            {
                return _laserScanner;
            }
            set
            {
                _laserScanner = value;
            }
        }

        public bool CameraRear
        {
            get
            {
                return _cameraRear;
            }
            set
            {
                _cameraRear = value;
            }
        }

        /// <summary>
        /// Order 6.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        internal bool cameraRear
        {
            get
            {
                return _cameraRear;
            }
            set
            {
                _cameraRear = value;
            }
        }

        public bool Printer
        {
            get
            {
                return _printer;
            }
            set
            {
                _printer = value;
            }
        }

        /// <summary>
        /// Order 7. Flags are independent, and no combination is checked or required.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        internal bool printer
        {
            get
            {
                return _printer;
            }
            set
            {
                _printer = value;
            }
        }

        public bool Touchscreen
        {
            get
            {
                return _touchscreen;
            }
            set
            {
                _touchscreen = value;
            }
        }

        /// <summary>
        /// Order 8, the last flag. If every flag is false, the serialized object has no members.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        internal bool touchscreen
        {
            get
            {
                return _touchscreen;
            }
            set
            {
                _touchscreen = value;
            }
        }
    }

    /// <summary>
    /// An identifier and display name for one merchant entry. Both follow the empty-to-null rule,
    /// so an entry with both blank serializes with no members.
    /// </summary>
    [ComVisible(true), Guid("911B7968-B4F2-4E4B-BD4C-3BDC6E06B2AD"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class MultiMerchant
    {
        /// <summary>
        /// Fields start null, which means unset and omitted from output.
        /// </summary>
        private String _multiMerchantId = null;
        private String _multiMerchantName = null;

        public String MultiMerchantId
        {
            get
            {
                return _multiMerchantId;
            }
            set
            {
                _multiMerchantId = value;
            }
        }

        /// <summary>
        /// Order 1 writes the id before the name. An empty id is dropped even when the name is
        /// present, and the reverse also holds.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String multiMerchantId
        {
            get
            {
                if (String.IsNullOrEmpty(_multiMerchantId))
                {
                    return null;
                }
                return _multiMerchantId;
            }
            set
            {
                _multiMerchantId = value;
            }
        }

        public String MultiMerchantName
        {
            get
            {
                return _multiMerchantName;
            }
            set
            {
                _multiMerchantName = value;
            }
        }

        /// <summary>
        /// Order 2. The name is passed through unchanged except that "" becomes null.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String multiMerchantName
        {
            get
            {
                if (String.IsNullOrEmpty(_multiMerchantName))
                {
                    return null;
                }
                return _multiMerchantName;
            }
            set
            {
                _multiMerchantName = value;
            }
        }
    }

    /// <summary>
    /// Five descriptive strings for one device. Each is optional and serialized independently under
    /// the empty-to-null rule.
    /// </summary>
    [ComVisible(true), Guid("71F8DC74-B377-42A0-9180-5EB7A46B24EF"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class PeripheralDeviceInformation
    {
        /// <summary>
        /// Null initial values keep an unset member out of the serialized output.
        /// </summary>
        private String _modelName = null;
        private String _appName = null;
        private String _appVersion = null;
        private String _osVersion = null;
        private String _serialNumber = null;

        public String ModelName
        {
            get
            {
                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }

        /// <summary>
        /// Order 1. Model text is not checked or normalized.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String modelName
        {
            get
            {
                if (String.IsNullOrEmpty(_modelName))
                {
                    return null;
                }
                return _modelName;
            }
            set
            {
                _modelName = value;
            }
        }

        public String AppName
        {
            get
            {
                return _appName;
            }
            set
            {
                _appName = value;
            }
        }

        /// <summary>
        /// Order 2, with the same empty-to-null mapping.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String appName
        {
            get
            {
                if (String.IsNullOrEmpty(_appName))
                {
                    return null;
                }
                return _appName;
            }
            set
            {
                _appName = value;
            }
        }

        public String AppVersion
        {
            get
            {
                return _appVersion;
            }
            set
            {
                _appVersion = value;
            }
        }

        /// <summary>
        /// Order 3. Version strings are kept as text, so no version comparison or parsing happens
        /// here.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String appVersion
        {
            get
            {
                if (String.IsNullOrEmpty(_appVersion))
                {
                    return null;
                }
                return _appVersion;
            }
            set
            {
                _appVersion = value;
            }
        }

        public String OsVersion
        {
            get
            {
                return _osVersion;
            }
            set
            {
                _osVersion = value;
            }
        }

        /// <summary>
        /// Order 4, with the same pass-through behavior as appVersion.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        internal String osVersion
        {
            get
            {
                if (String.IsNullOrEmpty(_osVersion))
                {
                    return null;
                }
                return _osVersion;
            }
            set
            {
                _osVersion = value;
            }
        }

        public String SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }

        /// <summary>
        /// Order 5, the last member. An empty serial number is omitted rather than written as an
        /// empty element.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        internal String serialNumber
        {
            get
            {
                if (String.IsNullOrEmpty(_serialNumber))
                {
                    return null;
                }
                return _serialNumber;
            }
            set
            {
                _serialNumber = value;
            }
        }
    }

    /// <summary>
    /// Eight amount strings for one request. Nothing is summed, parsed or compared, so keeping
    /// TransactionAmount consistent with tip, cash back, fees or tax falls to the caller.
    /// </summary>
    [ComVisible(true), Guid("49B67D3A-7D8B-4605-9F91-25943BF78B4A"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class AmountRequest
    {
        /// <summary>
        /// All fields start null. Only amounts set to non-empty text appear in the output.
        /// </summary>
        private String _transactionAmount = null;
        private String _tipAmount = null;
        private String _cashBackAmount = null;
        private String _merchantFee = null;
        private String _taxAmount = null;
        private String _fuelAmount = null;
        private String _serviceFee = null;
        private String _originalAmount = null;

        public String TransactionAmount
        {
            get
            {
                return _transactionAmount;
            }
            set
            {
                _transactionAmount = value;
            }
        }

        /// <summary>
        /// Order 1. Example: TransactionAmount = "1000" and TipAmount = "" write only
        /// transactionAmount, because the tip reads as null and is omitted.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String transactionAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_transactionAmount))
                {
                    return null;
                }
                return _transactionAmount;
            }
            set
            {
                _transactionAmount = value;
            }
        }

        public String TipAmount
        {
            get
            {
                return _tipAmount;
            }
            set
            {
                _tipAmount = value;
            }
        }

        /// <summary>
        /// Order 2. An empty tip and an unset tip give the same output.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String tipAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_tipAmount))
                {
                    return null;
                }
                return _tipAmount;
            }
            set
            {
                _tipAmount = value;
            }
        }

        public String CashBackAmount
        {
            get
            {
                return _cashBackAmount;
            }
            set
            {
                _cashBackAmount = value;
            }
        }

        /// <summary>
        /// Order 3, with the same empty-to-null rule.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String cashBackAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_cashBackAmount))
                {
                    return null;
                }
                return _cashBackAmount;
            }
            set
            {
                _cashBackAmount = value;
            }
        }

        public String MerchantFee
        {
            get
            {
                return _merchantFee;
            }
            set
            {
                _merchantFee = value;
            }
        }

        /// <summary>
        /// Order 4. The text is passed through with no format check.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        internal String merchantFee
        {
            get
            {
                if (String.IsNullOrEmpty(_merchantFee))
                {
                    return null;
                }
                return _merchantFee;
            }
            set
            {
                _merchantFee = value;
            }
        }

        public String TaxAmount
        {
            get
            {
                return _taxAmount;
            }
            set
            {
                _taxAmount = value;
            }
        }

        /// <summary>
        /// Order 5.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        internal String taxAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_taxAmount))
                {
                    return null;
                }
                return _taxAmount;
            }
            set
            {
                _taxAmount = value;
            }
        }

        public String FuelAmount
        {
            get
            {
                return _fuelAmount;
            }
            set
            {
                _fuelAmount = value;
            }
        }

        /// <summary>
        /// Order 6. No rule ties it to transactionAmount.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        internal String fuelAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_fuelAmount))
                {
                    return null;
                }
                return _fuelAmount;
            }
            set
            {
                _fuelAmount = value;
            }
        }

        public String ServiceFee
        {
            get
            {
                return _serviceFee;
            }
            set
            {
                _serviceFee = value;
            }
        }

        /// <summary>
        /// Order 7, with the same empty-to-null rule.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        internal String serviceFee
        {
            get
            {
                if (String.IsNullOrEmpty(_serviceFee))
                {
                    return null;
                }
                return _serviceFee;
            }
            set
            {
                _serviceFee = value;
            }
        }

        public String OriginalAmount
        {
            get
            {
                return _originalAmount;
            }

            set
            {
                _originalAmount = value;
            }
        }

        /// <summary>
        /// Order 8, the last member. An absent originalAmount in input leaves the field null.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        internal String originalAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_originalAmount))
                {
                    return null;
                }
                return _originalAmount;
            }
            set
            {
                _originalAmount = value;
            }
        }
    }

    /// <summary>
    /// Nine strings describe one item line. Unit is the only member whose public property is typed
    /// as an enum rather than a string.
    /// </summary>
    [ComVisible(true), Guid("FD806E6F-3634-468A-A61E-705C5DA097F4"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class ItemDetail
    {
        /// <summary>
        /// Every field is a string, including unit, which holds the text form of the enum value.
        /// </summary>
        private String _productName = null;
        private String _pluCode = null;
        private String _price = null;
        private String _unit = null;
        private String _unitPrice = null;
        private String _tax = null;
        private String _quantity = null;
        private String _productImageName = null;
        private String _productImageDescription = null;

        public String ProductName
        {
            get
            {
                return _productName;
            }

            set
            {
                _productName = value;
            }
        }

        /// <summary>
        /// Order 1. An empty product name is omitted from the output.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String productName
        {
            get
            {
                if (String.IsNullOrEmpty(_productName))
                {
                    return null;
                }
                return _productName;
            }
            set
            {
                _productName = value;
            }
        }

        public String PluCode
        {
            get
            {
                return _pluCode;
            }

            set
            {
                _pluCode = value;
            }
        }

        /// <summary>
        /// Order 2. The code is kept as text, so leading zeros are preserved.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String pluCode
        {
            get
            {
                if (String.IsNullOrEmpty(_pluCode))
                {
                    return null;
                }
                return _pluCode;
            }
            set
            {
                _pluCode = value;
            }
        }

        public String Price
        {
            get
            {
                return _price;
            }

            set
            {
                _price = value;
            }
        }

        /// <summary>
        /// Order 3. Price is not checked against unitPrice, quantity or tax.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String price
        {
            get
            {
                if (String.IsNullOrEmpty(_price))
                {
                    return null;
                }
                return _price;
            }
            set
            {
                _price = value;
            }
        }

        /// <summary>
        /// The getter parses the stored text into Const.ItemDetailUnit on each read, and the setter
        /// stores the helper's string form, so the field keeps text and the serialized value is
        /// whatever the helper produced. Results for null or unrecognized text depend on those
        /// helpers.
        /// </summary>
        public Const.ItemDetailUnit Unit
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToItemDetailUnit(_unit);
            }

            set
            {
                _unit = POSLinkCommon.Common.ParseItemDetailUnitToString(value);
            }
        }

        /// <summary>
        /// This member skips the enum conversion. Text read from input is stored as is and parsed
        /// only when Unit is next read, so nothing here rejects an unknown unit at deserialization
        /// time.
        /// </summary>
        [DataMember(Order = 4, EmitDefaultValue = false)]
        internal String unit
        {
            get
            {
                if (String.IsNullOrEmpty(_unit))
                {
                    return null;
                }
                return _unit;
            }
            set
            {
                _unit = value;
            }
        }

        public String UnitPrice
        {
            get
            {
                return _unitPrice;
            }

            set
            {
                _unitPrice = value;
            }
        }

        /// <summary>
        /// Order 5, with the same empty-to-null rule.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        internal String unitPrice
        {
            get
            {
                if (String.IsNullOrEmpty(_unitPrice))
                {
                    return null;
                }
                return _unitPrice;
            }
            set
            {
                _unitPrice = value;
            }
        }

        public String Tax
        {
            get
            {
                return _tax;
            }

            set
            {
                _tax = value;
            }
        }

        /// <summary>
        /// Order 6. Tax text is passed through unchanged.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        internal String tax
        {
            get
            {
                if (String.IsNullOrEmpty(_tax))
                {
                    return null;
                }
                return _tax;
            }
            set
            {
                _tax = value;
            }
        }

        public String Quantity
        {
            get
            {
                return _quantity;
            }

            set
            {
                _quantity = value;
            }
        }

        /// <summary>
        /// Order 7. Quantity is a string, so fractional or non-numeric text is not rejected here.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        internal String quantity
        {
            get
            {
                if (String.IsNullOrEmpty(_quantity))
                {
                    return null;
                }
                return _quantity;
            }
            set
            {
                _quantity = value;
            }
        }

        public String ProductImageName
        {
            get
            {
                return _productImageName;
            }

            set
            {
                _productImageName = value;
            }
        }

        /// <summary>
        /// Order 8, with the same empty-to-null mapping.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        internal String productImageName
        {
            get
            {
                if (String.IsNullOrEmpty(_productImageName))
                {
                    return null;
                }
                return _productImageName;
            }
            set
            {
                _productImageName = value;
            }
        }

        public String ProductImageDescription
        {
            get
            {
                return _productImageDescription;
            }

            set
            {
                _productImageDescription = value;
            }
        }

        /// <summary>
        /// Order 9, the last member. An empty description is omitted.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        internal String productImageDescription
        {
            get
            {
                if (String.IsNullOrEmpty(_productImageDescription))
                {
                    return null;
                }
                return _productImageDescription;
            }
            set
            {
                _productImageDescription = value;
            }
        }
    }

    /// <summary>
    /// Start, end and duration of an offline period, all kept as uninterpreted strings. No link
    /// between start, end and duration is computed or checked.
    /// </summary>
    [ComVisible(true), Guid("5DEB3CC2-ABB6-41B8-9974-8337BF917E56"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class OfflineInformationRequest
    {
        /// <summary>
        /// Null initial values keep unset members out of the output.
        /// </summary>
        private String _startOfflineDateTime = null;
        private String _endOfflineDateTime = null;
        private String _durationOfflineInDays = null;

        public String StartOfflineDateTime
        {
            get
            {
                return _startOfflineDateTime;
            }
            set
            {
                _startOfflineDateTime = value;
            }
        }

        /// <summary>
        /// Order 1. The date-time text is not parsed, so its format is whatever the caller
        /// supplies.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String startOfflineDateTime
        {
            get
            {
                if (String.IsNullOrEmpty(_startOfflineDateTime))
                {
                    return null;
                }
                return _startOfflineDateTime;
            }
            set
            {
                _startOfflineDateTime = value;
            }
        }
        public String EndOfflineDateTime
        {
            get
            {
                return _endOfflineDateTime;
            }
            set
            {
                _endOfflineDateTime = value;
            }
        }

        /// <summary>
        /// Order 2. The end is not compared with the start.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String endOfflineDateTime
        {
            get
            {
                if (String.IsNullOrEmpty(_endOfflineDateTime))
                {
                    return null;
                }
                return _endOfflineDateTime;
            }
            set
            {
                _endOfflineDateTime = value;
            }
        }

        public String DurationOfflineInDays
        {
            get
            {
                return _durationOfflineInDays;
            }
            set
            {
                _durationOfflineInDays = value;
            }
        }

        /// <summary>
        /// Order 3. The duration is text and is not derived from start and end.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String durationOfflineInDays
        {
            get
            {
                if (String.IsNullOrEmpty(_durationOfflineInDays))
                {
                    return null;
                }
                return _durationOfflineInDays;
            }
            set
            {
                _durationOfflineInDays = value;
            }
        }

    }

    /// <summary>
    /// Same three members, Orders and empty-to-null rule as OfflineInformationRequest, but a
    /// separate type with its own Guid. COM and the serializer treat the two as distinct, so a
    /// change to one does not carry over to the other.
    /// </summary>
    [ComVisible(true), Guid("41D57326-FB47-4790-9F80-5E638524834A"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class OfflineInformationResponse
    {
        private String _startOfflineDateTime = null;
        private String _endOfflineDateTime = null;
        private String _durationOfflineInDays = null;

        public String StartOfflineDateTime
        {
            get
            {
                return _startOfflineDateTime;
            }
            set
            {
                _startOfflineDateTime = value;
            }
        }

        /// <summary>
        /// Order 1. Values read from input are stored unchanged and come back through
        /// StartOfflineDateTime.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String startOfflineDateTime
        {
            get
            {
                if (String.IsNullOrEmpty(_startOfflineDateTime))
                {
                    return null;
                }
                return _startOfflineDateTime;
            }
            set
            {
                _startOfflineDateTime = value;
            }
        }
        public String EndOfflineDateTime
        {
            get
            {
                return _endOfflineDateTime;
            }
            set
            {
                _endOfflineDateTime = value;
            }
        }

        /// <summary>
        /// Order 2, with the same pass-through behavior.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String endOfflineDateTime
        {
            get
            {
                if (String.IsNullOrEmpty(_endOfflineDateTime))
                {
                    return null;
                }
                return _endOfflineDateTime;
            }
            set
            {
                _endOfflineDateTime = value;
            }
        }

        public String DurationOfflineInDays
        {
            get
            {
                return _durationOfflineInDays;
            }
            set
            {
                _durationOfflineInDays = value;
            }
        }

        /// <summary>
        /// Order 3. An empty duration in input is kept as "" in the field but reads as null here.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String durationOfflineInDays
        {
            get
            {
                if (String.IsNullOrEmpty(_durationOfflineInDays))
                {
                    return null;
                }
                return _durationOfflineInDays;
            }
            set
            {
                _durationOfflineInDays = value;
            }
        }
    }

    /// <summary>
    /// Holds a vas code, an array of vas data strings and an ndef string. The code goes through an
    /// enum conversion like ItemDetail.Unit, and the array skips the empty-to-null step.
    /// </summary>
    [ComVisible(true), Guid("EF888A6B-0D20-4017-9407-AD3EB8D64587"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class VasResponse
    {
        private String _vasCode = null;
        private String[] _vasData = null;
        private String _ndefData = null;

        /// <summary>
        /// Each read parses the stored text into Const.VasResponseCode, and each write stores the
        /// helper's string form. Handling of null or unknown text is up to the helpers.
        /// </summary>
        public Const.VasResponseCode VasCode
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToVasResponseCode(_vasCode);
            }

            set
            {
                _vasCode = POSLinkCommon.Common.ParseVasResponseCodeToString(value);
            }
        }

        /// <summary>
        /// The raw code text is serialized, and text read from input is stored without enum
        /// conversion, so an unknown code is only met when VasCode is read.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String vasCode
        {
            get
            {
                if (String.IsNullOrEmpty(_vasCode))
                {
                    return null;
                }
                return _vasCode;
            }
            set
            {
                _vasCode = value;
            }
        }

        /// <summary>
        /// The array goes in and out by reference with no copy here, so changes to its elements
        /// through either property show up in the next serialization.
        /// </summary>
        public String[] VasData
        {
            get
            {
                return _vasData;
            }

            set
            {
                _vasData = value;
            }
        }

        /// <summary>
        /// No empty-to-null step here. A null array is omitted, but an empty array is not the
        /// default value and is written as an empty collection. Elements inside the array are not
        /// filtered.
        /// </summary>
        [DataMember(Order = 2, EmitDefaultValue = false)]
        internal String[] vasData
        {
            get
            {
                return _vasData;
            }
            set
            {
                _vasData = value;
            }
        }

        public string NdefData
        {
            get
            {
                return _ndefData;
            }
            set
            {
                _ndefData = value;
            }
        }

        /// <summary>
        /// Order 3. An empty ndef string is omitted, like the other string members.
        /// </summary>
        [DataMember(Order = 3, EmitDefaultValue = false)]
        internal String ndefData
        {
            get
            {
                if (String.IsNullOrEmpty(_ndefData))
                {
                    return null;
                }
                return _ndefData;
            }
            set
            {
                _ndefData = value;
            }
        }
    }

    /// <summary>
    /// Wraps a single name string. An empty or null name yields an object with no members in the
    /// serialized output.
    /// </summary>
    [ComVisible(true), Guid("8137EEC8-F70D-4E1F-B8B9-C05FB020D82E"), ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class SdButton
    {
        private String _name = null;

        public String Name
        {
            get
            {
                return _name;
            }

            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Order 1. The name is stored as given, and only an empty value is mapped to null.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        internal String name
        {
            get
            {
                if (String.IsNullOrEmpty(_name))
                {
                    return null;
                }
                return _name;
            }
            set
            {
                _name = value;
            }
        }
    }
}
