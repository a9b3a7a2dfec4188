/*
 * Holds the terminal's reply to a message-center screen: the base response code and message plus
 * the pinpad hardware type. The pinpad type is stored as a wire string. The public PinpadType
 * converts it through Common's helpers on every access. The internal pinpadType is the member the
 * serializer uses at Order 3. UnPackJson deserializes the payload into a temporary instance and
 * copies the three values onto this one, returning false on any exception.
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
    [Guid("A8701FD6-C854-4534-9C53-2DEBFA43DC52")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowMessageCenterResponse : Response
    {
        /// <summary>
        /// Pinpad hardware type. When selecting the item, must comply with the instruction in [Appendix 5: Pinpad Type]
        /// </summary>
        private string _pinpadType;
        public PinpadType PinpadType
        {
            get
            {
                // Parsed on each read; what a null or unrecognized string becomes is left to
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
            // Null for empty, so an unset pinpad type is omitted when serialized; the setter keeps
            // the raw string from deserialization.
            get { return string.IsNullOrEmpty(this._pinpadType) ? null : this._pinpadType; }
            set { this._pinpadType = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deseralizer = new DataContractJsonSerializer(typeof(ShowMessageCenterResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));
                ShowMessageCenterResponse deCls = deseralizer.ReadObject(stream) as ShowMessageCenterResponse;

                this.ResponseCode = deCls.ResponseCode;
                this.ResponseMessage = deCls.ResponseMessage;
                // Routed through the enum, so the stored string becomes the re-encoded form of the
                // parsed value rather than the exact text received.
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
