/*
 * Carries a Mifare card command to the terminal and returns the block value it reports. The
 * request holds seven string fields. M1Command and PasswordType are enum views converted through
 * Common, and the others pass through as given. Each field has an internal DataMember twin that
 * returns null for empty text, so unset fields are omitted and the JSON keys follow Order 1 to 7.
 * PackJson frames the object under "MifareCard" once any field is set. The response's UnPackJson
 * deserializes the reply and copies code, message and block value onto the current instance.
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
    /// Class MifareCardRequest
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("E69C2022-0613-4126-922A-3173D20313C6")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MifareCardRequest : Request
    {
        /// <summary>
        /// All fields stay in wire form as strings. Nothing here checks the range or format of the
        /// block numbers, password or value.
        /// </summary>
        private string _m1Command;
        private string _blockNumber;
        private string _password;
        private string _passwordType;
        private string _blockValue;
        private string _updateBlockNumber;
        private string _timeout;

        /// <summary>
        /// Gets or sets M1CommandType.
        /// M1 command
        /// </summary>
        public M1CommandType M1Command
        {
            // Each read re-parses the stored text. A raw string assigned through m1Command is
            // therefore only interpreted when this getter runs.
            get { return Common.ParseStringToM1CommandType(_m1Command); }
            set { _m1Command = Common.ParseM1CommandTypeToString(value); }
        }

        [DataMember(Name="m1Command", EmitDefaultValue= false, Order=1)]
        internal string m1Command
        {
            get { return string.IsNullOrEmpty(_m1Command) ? null : _m1Command; }
            set { _m1Command = value; }
        }

        /// <summary>
        /// Gets or sets BlockNumber.
        /// M1 card block address
        /// 0x00-0x3E 64Bytes
        /// </summary>
        public string BlockNumber
        {
            get { return _blockNumber; }
            set { _blockNumber = value; }
        }

        [DataMember(Name="blockNumber", EmitDefaultValue= false, Order=2)]
        internal string blockNumber
        {
            get { return string.IsNullOrEmpty(_blockNumber) ? null : _blockNumber; }
            set { _blockNumber = value; }
        }

        /// <summary>
        /// Gets or sets Password.
        /// Password
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        [DataMember(Name="password", EmitDefaultValue= false, Order=3)]
        internal string password
        {
            get { return string.IsNullOrEmpty(_password) ? null : _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Gets or sets PasswordType.
        /// Authentication password type
        /// </summary>
        public PasswordType PasswordType
        {
            // Like M1Command, this maps between the PasswordType enum and its stored string
            // through Common in both directions.
            get { return Common.ParseStringToPasswordType(_passwordType); }
            set { _passwordType = Common.ParsePasswordTypeToString(value); }
        }

        [DataMember(Name="passwordType", EmitDefaultValue= false, Order=4)]
        internal string passwordType
        {
            get { return string.IsNullOrEmpty(_passwordType) ? null : _passwordType; }
            set { _passwordType = value; }
        }

        /// <summary>
        /// Gets or sets BlockValue.
        /// block Value
        /// </summary>
        public string BlockValue
        {
            get { return _blockValue; }
            set { _blockValue = value; }
        }

        [DataMember(Name="blockValue", EmitDefaultValue= false, Order=5)]
        internal string blockValue
        {
            get { return string.IsNullOrEmpty(_blockValue) ? null : _blockValue; }
            set { _blockValue = value; }
        }

        /// <summary>
        /// Gets or sets UpdateBlockNumber.
        /// Update data block address
        /// </summary>
        public string UpdateBlockNumber
        {
            get { return _updateBlockNumber; }
            set { _updateBlockNumber = value; }
        }

        [DataMember(Name="updateBlockNumber", EmitDefaultValue= false, Order=6)]
        internal string updateBlockNumber
        {
            get { return string.IsNullOrEmpty(_updateBlockNumber) ? null : _updateBlockNumber; }
            set { _updateBlockNumber = value; }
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

        [DataMember(Name="timeout", EmitDefaultValue= false, Order=7)]
        internal string timeout
        {
            get { return string.IsNullOrEmpty(_timeout) ? null : _timeout; }
            set { _timeout = value; }
        }

        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            // Any single non-null field frames the whole object. For example, a request with only
            // Timeout = "30" still sends this object, with the six empty keys omitted. Only when
            // all seven are null does PackFrame receive null.
            if (m1Command != null) return tool.PackFrame(this, "MifareCard");
            if (blockNumber != null) return tool.PackFrame(this, "MifareCard");
            if (password != null) return tool.PackFrame(this, "MifareCard");
            if (passwordType != null) return tool.PackFrame(this, "MifareCard");
            if (blockValue != null) return tool.PackFrame(this, "MifareCard");
            if (updateBlockNumber != null) return tool.PackFrame(this, "MifareCard");
            if (timeout != null) return tool.PackFrame(this, "MifareCard");
            return tool.PackFrame(null, "MifareCard");
        }
    }

    /// <summary>
    /// Class MifareCardResponse
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("A21A7429-11ED-41DE-9F15-017168E2DD87")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class MifareCardResponse : Response
    {
        private string _blockValue;

        /// <summary>
        /// Gets or sets BlockValue
        /// </summary>
        public string BlockValue
        {
            get { return _blockValue; }
            set { _blockValue = value; }
        }

        [DataMember(Name="blockValue", EmitDefaultValue= false, Order=3)]
        internal string blockValue
        {
            get { return string.IsNullOrEmpty(_blockValue) ? null : _blockValue; }
            set { _blockValue = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(MifareCardResponse), tool.GetJsonSerializerSettings());
                // GetProperty pulls out the part of the framed reply to deserialize. Beyond the
                // base code and message, only blockValue is read from it.
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));

                // A failed cast leaves res null, so the next line throws before any field is
                // copied and the method returns false.
                var res = deserializer.ReadObject(stream) as MifareCardResponse;
                ResponseCode = res.ResponseCode;
                ResponseMessage = res.ResponseMessage;
                // BlockValue is copied as a plain string, with no enum conversion in between.
                BlockValue = res.BlockValue;
            }
            catch(System.Exception)
            {
                // Every exception is swallowed and reported only as false. Callers cannot tell a
                // malformed reply apart from a failed extraction.
                return false;
            }

            return true;
        }
    }
}
