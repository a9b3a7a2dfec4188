/*
 * Asks the terminal whether a card is in the reader and parses the answer. The request has no
 * fields, so PackJson frames it under "CardInsertDetection" with null in place of the object. The
 * response stores the status as text and exposes it as a CardInsertStatus enum converted by
 * Common. UnPackJson deserializes the reply into a temporary instance and copies code, message and
 * status onto this one, returning false on any exception.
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
    /// Class CardInsertDetectionRequest
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("CE866924-C3A7-4E42-BBE5-74BF4607EE85")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CardInsertDetectionRequest : Request
    {
        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            return tool.PackFrame(null, "CardInsertDetection");
        }
    }

    /// <summary>
    /// Class CardInsertDetectionResponse
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("422560FA-537B-4E71-9338-2DAF6285CA26")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CardInsertDetectionResponse : Response
    {
        private string _cardInsertStatus;

        /// <summary>
        /// Gets or sets CardInsertStatus.
        /// Returns the insert card status of card reader
        /// NO_CARD_INSERTED: no card is inserted
        /// CARD_INSERTED: card inserted
        /// EMV_CARD_INSERTED: Chip card inserted
        /// </summary>
        public CardInsertStatus CardInsertStatus
        {
            get { return Common.ParseStringToCardInsertStatus(_cardInsertStatus); }
            set { _cardInsertStatus = Common.ParseCardInsertStatusToString(value); }
        }

        /// <summary>
        /// On read, the raw status string lands here. Because the getter returns null for empty
        /// text and EmitDefaultValue is false, an unset status is left out when this object is
        /// serialized.
        /// </summary>
        [DataMember(Name="cardInsertStatus", EmitDefaultValue= false, Order=3)]
        internal string cardInsertStatus
        {
            get { return string.IsNullOrEmpty(_cardInsertStatus) ? null : _cardInsertStatus; }
            set { _cardInsertStatus = value; }
        }

        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(CardInsertDetectionResponse), tool.GetJsonSerializerSettings());
                MemoryStream stream = new MemoryStream(JsonResponseMainModule.GetProperty(buffer));

                var res = deserializer.ReadObject(stream) as CardInsertDetectionResponse;
                ResponseCode = res.ResponseCode;
                ResponseMessage = res.ResponseMessage;
                // The copy passes through the enum property, so the string kept is re-derived by
                // Common from the parsed value rather than taken from the raw reply text.
                CardInsertStatus = res.CardInsertStatus;
            }
            catch(System.Exception)
            {
                return false;
            }

            return true;
        }
    }
}
