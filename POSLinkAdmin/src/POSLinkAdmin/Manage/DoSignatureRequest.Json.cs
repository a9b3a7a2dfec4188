/*
 * Gathers the six optional settings of a DoSignature command and packs them into a request frame.
 * Four of them are enum-typed properties stored as strings through Common's converters, while the
 * reference number and timeout are raw strings kept as given. Each setting has a lowercase
 * internal twin that the data contract serializes, mapping empty to null so unset members are left
 * out. PackJson sends the object itself only if at least one twin is non-null.
 */
using POSLinkAdmin.Const;
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// DoSignature Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("F37396B6-A67C-45F3-A5C8-2A2CC17D7027")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DoSignatureRequest : Request
    {
        /// <summary>
        /// Each public property and its serialized twin share one of these backing strings. An enum
        /// setter stores the converter's string, so reading the enum back goes through the reverse
        /// converter.
        /// </summary>
        string _uploadFlag;
        string _hostReferenceNumber;
        string _edcType;
        string _timeout;
        string _continuousScreen;
        string _pinpadType;

        /// <summary>
        /// Upload Flag
        /// </summary>
        public UploadFlag UploadFlag
        {
            get { return Common.ParseStringToUploadFlag(_uploadFlag); }
            set { this._uploadFlag = Common.ParseUploadFlagToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string uploadFlag
        {
            get
            {
                if (string.IsNullOrEmpty(_uploadFlag))
                    return null;

                return _uploadFlag;
            }
            set { _uploadFlag = value; }
        }

        /// <summary>
        /// Host Reference Number
        /// </summary>
        public string HostReferenceNumber
        {
            get { return this._hostReferenceNumber; }
            set { this._hostReferenceNumber = value; }
        }

        /// <summary>
        /// Order values 1 to 6 fix the member sequence in the serialized output, so renumbering
        /// them changes the layout of the packed request.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string hostReferenceNumber
        {
            get
            {
                if (string.IsNullOrEmpty(_hostReferenceNumber))
                    return null;

                return _hostReferenceNumber;
            }
            set { _hostReferenceNumber = value; }
        }

        /// <summary>
        /// EDC Type
        /// </summary>
        public EdcType EdcType
        {
            get { return Common.ParseStringToEdcType(_edcType); }
            set { this._edcType = Common.ParseEdcTypeToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string edcType
        {
            get
            {
                if (string.IsNullOrEmpty(_edcType))
                    return null;

                return _edcType;
            }
            set { _edcType = value; }
        }

        /// <summary>
        /// Timeout
        /// </summary>
        public string Timeout
        {
            // Timeout is kept exactly as given; nothing here checks that it is numeric or within
            // any range.
            get { return this._timeout; }
            set { this._timeout = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string timeout
        {
            get
            {
                if (string.IsNullOrEmpty(_timeout))
                    return null;

                return _timeout;
            }
            set { _timeout = value; }
        }

        /// <summary>
        /// Continuous Screen
        /// </summary>
        public ContinuousScreen ContinuousScreen
        {
            get { return Common.ParseStringToContinuousScreen(_continuousScreen); }
            set { this._continuousScreen = Common.ParseContinuousScreenToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string continuousScreen
        {
            get
            {
                if (string.IsNullOrEmpty(_continuousScreen))
                    return null;

                return _continuousScreen;
            }
            set { _continuousScreen = value; }
        }

        /// <summary>
        /// Pinpad Type
        /// </summary>
        public PinpadType PinpadType
        {
            get { return Common.ParseStringToPinpadType(_pinpadType); }
            set { this._pinpadType = Common.ParsePinpadTypeToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string pinpadType
        {
            get
            {
                if (string.IsNullOrEmpty(_pinpadType))
                    return null;

                return _pinpadType;
            }
            set { _pinpadType = value; }
        }

        /// <summary>
        /// The chain of checks only asks whether any member would be emitted. Every branch packs
        /// the same object, so the order of the tests does not change the result.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            if (uploadFlag != null)
                return joTool.PackFrame(this, "DoSignature");
            if (hostReferenceNumber != null)
                return joTool.PackFrame(this, "DoSignature");
            if (edcType != null)
                return joTool.PackFrame(this, "DoSignature");
            // Example: with only Timeout set to "30", the first three tests fail, timeout is
            // non-null, and the object is packed with that one member emitted. With Timeout set to
            // "" and nothing else set, every test fails and null is packed.
            if (timeout != null)
                return joTool.PackFrame(this, "DoSignature");
            if (continuousScreen != null)
                return joTool.PackFrame(this, "DoSignature");
            if (pinpadType != null)
                return joTool.PackFrame(this, "DoSignature");
            // Reached only when all six members are null or empty.
            return joTool.PackFrame(null, "DoSignature");
        }
    }
}
