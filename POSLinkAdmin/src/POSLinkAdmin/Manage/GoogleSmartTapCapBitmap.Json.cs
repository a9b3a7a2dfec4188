/*
 * Holds twenty-six independent boolean capability flags for Google Smart Tap. Each flag is a bool
 * field behind a public property and a lowercase internal twin. The twins are data members in
 * orders 1 to 26 with EmitDefaultValue off, so only true flags are written, in order. The class
 * has no packing method of its own and is serialized as the capability member of GoogleSmartTap.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GoogleSmartTapCapBitmap
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("33DE8CDD-47FD-487A-9D4C-6325EB3DAFFA")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GoogleSmartTapCapBitmap
    {
        /// <summary>
        /// Every flag starts false, and the class never links one flag to another. Combinations
        /// such as Online and Offline both true are kept and emitted as set.
        /// </summary>
        bool _standAlone;
        bool _semiIntegrated;
        bool _unattended;
        bool _online;
        bool _offline;
        bool _mmp;
        bool _zlibSupport;
        bool _printer;
        bool _printerGraphics;
        bool _display;
        bool _images;
        bool _audio;
        bool _animation;
        bool _video;
        bool _supportPayment;
        bool _supportDigitalReceipt;
        bool _supportServiceIssuance;
        bool _supportOtaPosData;
        bool _onlinePin;
        bool _cdPin;
        bool _signature;
        bool _noCvm;
        bool _deviceGeneratedCode;
        bool _spGeneratedCode;
        bool _idCapture;
        bool _bioMetric;

        /// <summary>
        /// Stand Alone
        /// </summary>
        public bool StandAlone
        {
            // The public property is exposed to COM clients through the AutoDual class interface.
            // The internal twin is not exposed and serves only the data contract.
            get { return this._standAlone; }
            set { this._standAlone = value; }
        }

        /// <summary>
        /// With EmitDefaultValue off, a false flag is omitted, so the serialized object lists only
        /// flags that are true.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal bool standAlone
        {
            get { return _standAlone; }
            set { _standAlone = value; }
        }

        /// <summary>
        /// Semi-Integrated
        /// </summary>
        public bool SemiIntegrated
        {
            get { return this._semiIntegrated; }
            set { this._semiIntegrated = value; }
        }

        /// <summary>
        /// Each twin is internal, so the data contract reaches it only because DataMember marks it.
        /// Dropping the attribute silently removes the flag from the output.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal bool semiIntegrated
        {
            get { return _semiIntegrated; }
            set { _semiIntegrated = value; }
        }

        /// <summary>
        /// Unattended
        /// </summary>
        public bool Unattended
        {
            get { return this._unattended; }
            set { this._unattended = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal bool unattended
        {
            get { return _unattended; }
            set { _unattended = value; }
        }

        /// <summary>
        /// Online
        /// </summary>
        public bool Online
        {
            get { return this._online; }
            set { this._online = value; }
        }

        /// <summary>
        /// Example: setting Online and Printer to true and leaving the rest false gives an object
        /// holding online followed by printer, since Order 4 comes before Order 8.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal bool online
        {
            get { return _online; }
            set { _online = value; }
        }

        /// <summary>
        /// Offline
        /// </summary>
        public bool Offline
        {
            get { return this._offline; }
            set { this._offline = value; }
        }

        /// <summary>
        /// Example: Offline alone set true gives an object holding just offline, at Order 5.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal bool offline
        {
            get { return _offline; }
            set { _offline = value; }
        }

        /// <summary>
        /// Mmp
        /// </summary>
        public bool Mmp
        {
            get { return this._mmp; }
            set { this._mmp = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal bool mmp
        {
            get { return _mmp; }
            set { _mmp = value; }
        }

        /// <summary>
        /// zlib Support
        /// </summary>
        public bool ZlibSupport
        {
            get { return this._zlibSupport; }
            set { this._zlibSupport = value; }
        }

        /// <summary>
        /// Orders are unique, so member sequence in the output follows the Order values alone, not
        /// the alphabetical fallback the serializer uses for equal orders.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal bool zlibSupport
        {
            get { return _zlibSupport; }
            set { _zlibSupport = value; }
        }

        /// <summary>
        /// Printer
        /// </summary>
        public bool Printer
        {
            get { return this._printer; }
            set { this._printer = value; }
        }

        /// <summary>
        /// Printer and PrinterGraphics are stored separately; setting one does not set or clear the
        /// other.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal bool printer
        {
            get { return _printer; }
            set { _printer = value; }
        }

        /// <summary>
        /// Printer Graphics
        /// </summary>
        public bool PrinterGraphics
        {
            get { return this._printerGraphics; }
            set { this._printerGraphics = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal bool printerGraphics
        {
            get { return _printerGraphics; }
            set { _printerGraphics = value; }
        }

        /// <summary>
        /// Display
        /// </summary>
        public bool Display
        {
            get { return this._display; }
            set { this._display = value; }
        }

        /// <summary>
        /// The numbering has no gaps, but unset flags leave gaps in the output. With only Display
        /// and Video true, the object holds display and video and nothing for Orders 11 to 13.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal bool display
        {
            get { return _display; }
            set { _display = value; }
        }

        /// <summary>
        /// Images
        /// </summary>
        public bool Images
        {
            get { return this._images; }
            set { this._images = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal bool images
        {
            get { return _images; }
            set { _images = value; }
        }

        /// <summary>
        /// Audio
        /// </summary>
        public bool Audio
        {
            get { return this._audio; }
            set { this._audio = value; }
        }

        /// <summary>
        /// The getter and setter pass the field through, so a value written by deserialization is
        /// visible at once through the public Audio property.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal bool audio
        {
            get { return _audio; }
            set { _audio = value; }
        }

        /// <summary>
        /// Animation
        /// </summary>
        public bool Animation
        {
            get { return this._animation; }
            set { this._animation = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 13)]
        internal bool animation
        {
            get { return _animation; }
            set { _animation = value; }
        }

        /// <summary>
        /// Video
        /// </summary>
        public bool Video
        {
            get { return this._video; }
            set { this._video = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 14)]
        internal bool video
        {
            get { return _video; }
            set { _video = value; }
        }

        /// <summary>
        /// Support Payment
        /// </summary>
        public bool SupportPayment
        {
            get { return this._supportPayment; }
            set { this._supportPayment = value; }
        }

        /// <summary>
        /// Reading the internal or the public property always gives the same value, because both
        /// use the one field.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 15)]
        internal bool supportPayment
        {
            get { return _supportPayment; }
            set { _supportPayment = value; }
        }

        /// <summary>
        /// Support DigitalReceipt
        /// </summary>
        public bool SupportDigitalReceipt
        {
            get { return this._supportDigitalReceipt; }
            set { this._supportDigitalReceipt = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 16)]
        internal bool supportDigitalReceipt
        {
            get { return _supportDigitalReceipt; }
            set { _supportDigitalReceipt = value; }
        }

        /// <summary>
        /// Support ServiceIssuance
        /// </summary>
        public bool SupportServiceIssuance
        {
            get { return this._supportServiceIssuance; }
            set { this._supportServiceIssuance = value; }
        }

        /// <summary>
        /// No flag here changes how the request is packed. The object is written whole whenever it
        /// is referenced and non-null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 17)]
        internal bool supportServiceIssuance
        {
            get { return _supportServiceIssuance; }
            set { _supportServiceIssuance = value; }
        }

        /// <summary>
        /// Support OtaPosData
        /// </summary>
        public bool SupportOtaPosData
        {
            get { return this._supportOtaPosData; }
            set { this._supportOtaPosData = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 18)]
        internal bool supportOtaPosData
        {
            get { return _supportOtaPosData; }
            set { _supportOtaPosData = value; }
        }

        /// <summary>
        /// Online Pin
        /// </summary>
        public bool OnlinePin
        {
            get { return this._onlinePin; }
            set { this._onlinePin = value; }
        }

        /// <summary>
        /// When the object is deserialized, any flag missing from the input keeps its default of
        /// false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 19)]
        internal bool onlinePin
        {
            get { return _onlinePin; }
            set { _onlinePin = value; }
        }

        /// <summary>
        /// Cdpin
        /// </summary>
        public bool CdPin
        {
            get { return this._cdPin; }
            set { this._cdPin = value; }
        }

        /// <summary>
        /// False and unset look the same in the output, so a receiver gets no explicit false for
        /// any flag from this class.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 20)]
        internal bool cdPin
        {
            get { return _cdPin; }
            set { _cdPin = value; }
        }

        /// <summary>
        /// Signature
        /// </summary>
        public bool Signature
        {
            get { return this._signature; }
            set { this._signature = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 21)]
        internal bool signature
        {
            get { return _signature; }
            set { _signature = value; }
        }

        /// <summary>
        /// No Cvm
        /// </summary>
        public bool NoCvm
        {
            get { return this._noCvm; }
            set { this._noCvm = value; }
        }

        /// <summary>
        /// Example: NoCvm true with Signature false yields a member for noCvm only, and the
        /// serializer does not check that the two agree.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 22)]
        internal bool noCvm
        {
            get { return _noCvm; }
            set { _noCvm = value; }
        }

        /// <summary>
        /// Device Generated Code
        /// </summary>
        public bool DeviceGeneratedCode
        {
            get { return this._deviceGeneratedCode; }
            set { this._deviceGeneratedCode = value; }
        }

        /// <summary>
        /// Inserting a flag with a middle Order shifts the later members in the output, while
        /// numbers above 26 keep the current sequence intact.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 23)]
        internal bool deviceGeneratedCode
        {
            get { return _deviceGeneratedCode; }
            set { _deviceGeneratedCode = value; }
        }

        /// <summary>
        /// Sp Generated Code
        /// </summary>
        public bool SpGeneratedCode
        {
            get { return this._spGeneratedCode; }
            set { this._spGeneratedCode = value; }
        }

        /// <summary>
        /// DeviceGeneratedCode and SpGeneratedCode are separate fields with adjacent Orders 23 and
        /// 24, so when both are true they appear side by side.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 24)]
        internal bool spGeneratedCode
        {
            get { return _spGeneratedCode; }
            set { _spGeneratedCode = value; }
        }

        /// <summary>
        /// ID Capture
        /// </summary>
        public bool IdCapture
        {
            get { return this._idCapture; }
            set { this._idCapture = value; }
        }

        /// <summary>
        /// Example: if OnlinePin, Signature and IdCapture are true, the output holds onlinePin,
        /// signature and idCapture, at Orders 19, 21 and 25.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 25)]
        internal bool idCapture
        {
            get { return _idCapture; }
            set { _idCapture = value; }
        }

        /// <summary>
        /// BioMetric
        /// </summary>
        public bool BioMetric
        {
            get { return this._bioMetric; }
            set { this._bioMetric = value; }
        }

        /// <summary>
        /// Order 26 is the last. With every flag true the object carries all twenty-six members;
        /// with every flag false it carries none but is still emitted when GoogleSmartTap holds a
        /// reference to it.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 26)]
        internal bool bioMetric
        {
            get { return _bioMetric; }
            set { _bioMetric = value; }
        }
    }
}
