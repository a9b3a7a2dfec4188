/*
 * Holds the terminal's reply to a text box screen. It carries the base response code and message,
 * the pressed button number, signature status, signature data and the text the customer typed.
 * Each value is a string field with an internal lower-case DataMember at Orders 3 to 6 for the
 * JSON serializer. SignStatus converts to and from SignatureStatus through Common. UnPackJson
 * deserializes the payload into a temporary instance and copies all six values, returning false if
 * anything throws.
 */
namespace POSLinkAdmin.Form
{
    using POSLinkAdmin.Const;
    using POSLinkCommon;
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    [ComVisible(true)]
    [Guid("41D7FCA9-7C01-4B22-A812-983E281525F7")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowTextBoxResponse : Response
    {
        /// <summary>
        /// 1 stands for BUTTON1, 2 stands for BUTTON2, 3 stands for BUTTON3.
        /// </summary>
        private string _buttonNumber;
        /// <summary>
        /// Returned as the raw string from the reply, such as "2" for the second button, with no
        /// numeric conversion.
        /// </summary>
        public string ButtonNumber
        {
            get
            {
                return this._buttonNumber;
            }
            set
            {
                this._buttonNumber = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string buttonNumber
        {
            get { return string.IsNullOrEmpty(this._buttonNumber) ? null : this._buttonNumber; }
            set { this._buttonNumber = value; }
        }

        private string _signStatus;
        public SignatureStatus SignStatus
        {
            get
            {
                // Parsed from the stored string on each read; how a missing or unknown status maps
                // is up to Common.ParseStringToSignatureStatus.
                return Common.ParseStringToSignatureStatus(this._signStatus);
            }
            set
            {
                this._signStatus = Common.ParseSignatureStatusToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string signStatus
        {
            // Null for empty, so an absent status stays absent when serialized; the setter keeps
            // the raw string the deserializer supplies.
            get { return string.IsNullOrEmpty(this._signStatus) ? null : this._signStatus; }
            set { this._signStatus = value; }
        }

        /// <summary>
        /// Signature Data can only be number and Capital letter.
        /// </summary>
        private string _signatureData;
        public string SignatureData
        {
            get
            {
                return this._signatureData;
            }
            set
            {
                this._signatureData = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string signatureData
        {
            // Empty signature data becomes null and is dropped from serialized output; no
            // character check is made on the string.
            get { return string.IsNullOrEmpty(this._signatureData) ? null : this._signatureData; }
            set { this._signatureData = value; }
        }

        /// <summary>
        /// The string entered by customer in text box.
        /// </summary>
        private string _text;
        public string Text
        {
            get
            {
                return this._text;
            }
            set
            {
                this._text = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string text
        {
            get { return string.IsNullOrEmpty(this._text) ? null : this._text; }
            set { this._text = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowTextBoxResponse), tool.GetJsonSerializerSettings());
                // The serializer reads a stream over the bytes returned by
                // JsonResponseMainModule.GetProperty rather than over buffer itself.
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                ShowTextBoxResponse deCls = deseralizer.ReadObject(stream) as ShowTextBoxResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                this.ButtonNumber = deCls.ButtonNumber;
                // This copy goes through the enum and back, so the stored string is the re-encoded
                // form of the parsed status, not necessarily the exact text received.
                this.SignStatus = deCls.SignStatus;
                this.SignatureData = deCls.SignatureData;
                this.Text = deCls.Text;
            }
            catch (Exception)
            {
                // Returns false on any exception; values copied before the failing step, such as
                // the code, message and button number, remain on this instance.
                return false;
            }

            return true;
        }
    }
}
