/*
 * Sends a camera barcode-scan command to the terminal and reads back the scanned data. The request
 * keeps reader and timeout as strings. The enum-typed Reader property converts through Common on
 * every get and set. Lowercase internal twins expose the same fields to DataContract serialization
 * and turn empty strings into null, so those fields are left out of the JSON. PackJson frames the
 * request under the command name "CameraScan". UnPackJson on the response deserializes the reply
 * into a temporary object and copies its fields onto the current one.
 */
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Json;
using POSLinkAdmin.Const;

namespace POSLinkAdmin.Device
{
    /// <summary>
    /// Class CameraScanRequest
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("74410D84-3270-40A2-BDA8-37713462B2E7")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CameraScanRequest : Request
    {
        /// <summary>
        /// Both fields hold wire-form text, and the serialized properties below treat an empty
        /// string the same as null.
        /// </summary>
        private string _reader;
        private string _timeout;

        /// <summary>
        /// Gets or sets ReaderType.
        /// Front or rear camera reader
        /// </summary>
        public ReaderType Reader
        {
            get { return Common.ParseStringToReaderType(_reader); }
            set { _reader = Common.ParseReaderTypeToString(value); }
        }

        /// <summary>
        /// Serialization sees only this internal property, not Reader. Because EmitDefaultValue is
        /// false, returning null for "" drops the "reader" key from the JSON entirely.
        /// </summary>
        [DataMember(Name="reader", EmitDefaultValue= false, Order=1)]
        internal string reader
        {
            get { return string.IsNullOrEmpty(_reader) ? null : _reader; }
            set { _reader = value; }
        }

        /// <summary>
        /// Gets or sets Timeout.
        /// Defaults to 60 seconds if not specified.
        /// </summary>
        public string Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        [DataMember(Name="timeout", EmitDefaultValue= false, Order=2)]
        internal string timeout
        {
            get { return string.IsNullOrEmpty(_timeout) ? null : _timeout; }
            set { _timeout = value; }
        }

        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            // Any one non-null field makes the object itself get framed. When neither is set,
            // PackFrame receives null instead of this object.
            if (reader != null) return tool.PackFrame(this, "CameraScan");
            if (timeout != null) return tool.PackFrame(this, "CameraScan");
            return tool.PackFrame(null, "CameraScan");
        }
    }

    /// <summary>
    /// Class CameraScanResponse
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("3606FD1E-5C3A-49D6-9823-1BAB719740BA")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CameraScanResponse : Response
    {
        private string _barcodeData;
        private string _barcodeType;

        /// <summary>
        /// Gets or sets BarcodeData
        /// </summary>
        public string BarcodeData
        {
            get { return _barcodeData; }
            set { _barcodeData = value; }
        }

        [DataMember(Name="barcodeData", EmitDefaultValue= false, Order=3)]
        internal string barcodeData
        {
            get { return string.IsNullOrEmpty(_barcodeData) ? null : _barcodeData; }
            set { _barcodeData = value; }
        }

        /// <summary>
        /// Gets or sets BarcodeType.
        /// </summary>
        public BarcodeType BarcodeType
        {
            get { return Common.ParseStringToBarcodeType(_barcodeType); }
            set { _barcodeType = Common.ParseBarcodeTypeToString(value); }
        }

        [DataMember(Name="barcodeType", EmitDefaultValue= false, Order=4)]
        internal string barcodeType
        {
            get { return string.IsNullOrEmpty(_barcodeType) ? null : _barcodeType; }
            set { _barcodeType = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(CameraScanResponse), tool.GetJsonSerializerSettings());
                // GetProperty extracts the part of the framed reply that gets deserialized. The
                // deserializer fills the internal DataMember properties, not the public ones.
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));

                // If the cast yields null, the next line throws, and the catch turns that into a
                // false return.
                var res = deserializer.ReadObject(stream) as CameraScanResponse;
                ResponseCode = res.ResponseCode;
                ResponseMessage = res.ResponseMessage;
                BarcodeData = res.BarcodeData;
                // The copy goes through the enum property, converting string to enum and back via
                // Common. The string kept is therefore what Common produces for that enum value,
                // not necessarily the raw received text.
                BarcodeType = res.BarcodeType;
            }
            catch(System.Exception)
            {
                return false;
            }

            return true;
        }
    }
}
