/*
 * Holds the terminal's reply after a remove-card prompt: the base response code and message plus a
 * pinpad type. The pinpad type is stored as its wire string. The public PinpadType property
 * converts through Common's parse helpers on every get and set. The internal pinpadType member is
 * the one the JSON serializer reads and writes at Order 3. UnPackJson deserializes into a
 * temporary instance and copies the values over.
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
    [Guid("C647D0A4-DB77-408C-B7E7-1B2C5E04CF9C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
	public class RemoveCardResponse:Response
	{
        /// <summary>
        /// Specify the status of card extraction. When selecting the item, must comply with the instruction in [Appendix 5: Pinpad Type]
        /// </summary>
        private string _pinpadType;
        public PinpadType PinpadType
        {
            get
            {
                // Parsed again on every read, so the enum reflects whatever string is stored; the
                // result for a null or unknown string is decided by
                // Common.ParseStringToPinpadType.
                return Common.ParseStringToPinpadType(this._pinpadType);
            }
            set
            {
                this._pinpadType = Common.ParsePinpadTypeToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string pinpadType
        {
            // Empty becomes null so the field is omitted when serialized; the setter stores the
            // raw string the deserializer supplies.
            get { return string.IsNullOrEmpty(this._pinpadType) ? null : this._pinpadType; }
            set { this._pinpadType = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(RemoveCardResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                RemoveCardResponse deCls = deseralizer.ReadObject(stream) as RemoveCardResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                // This copy goes from string to enum and back through Common, so the stored string
                // is the re-encoded form of the parsed value, not necessarily the exact text
                // received.
                this.PinpadType = deCls.PinpadType;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
