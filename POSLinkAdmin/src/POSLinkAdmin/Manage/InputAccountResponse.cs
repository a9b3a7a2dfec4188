using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using POSLinkAdmin.Const;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// Reply to the input-account command: how the card was entered and the card, track, QR or
    /// encrypted data that came back.
    /// </summary>
    [DataContract]
    [Guid("6F5E5758-C293-4DA1-AACD-3F1B6F08B01F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class InputAccountResponse : Response
    {
        /// <summary>
        /// Entry mode
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string entryMode
        {
            get
            {
                // An empty entry mode becomes null on the wire member; the public EntryMode still
                // parses the raw field.
                if (string.IsNullOrEmpty(_entryMode))
                {
                    return null;
                }

                return _entryMode;
            }
            set
            {
                _entryMode = value;
            }
        }
        private string _entryMode;
        /// <summary>
        /// Entry mode
        /// </summary>
        public EntryMode EntryMode
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToEntryMode(_entryMode);
            }
            set
            {
                _entryMode = POSLinkCommon.Common.ParseEntryModeToString(value);
            }
        }

        /// <summary>
        /// Track 1 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string track1Data
        {
            get
            {
                if (string.IsNullOrEmpty(_track1Data))
                {
                    return null;
                }

                return _track1Data;
            }
            set
            {
                _track1Data = value;
            }
        }
        private string _track1Data;
        /// <summary>
        /// Track 1 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string Track1Data
        {
            get
            {
                return _track1Data;
            }
            set
            {
                _track1Data = value;
            }
        }

        /// <summary>
        /// Track 2 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string track2Data
        {
            get
            {
                if (string.IsNullOrEmpty(_track2Data))
                {
                    return null;
                }

                return _track2Data;
            }
            set
            {
                _track2Data = value;
            }
        }
        private string _track2Data;
        /// <summary>
        /// Track 2 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string Track2Data
        {
            get
            {
                return _track2Data;
            }
            set
            {
                _track2Data = value;
            }
        }

        /// <summary>
        /// Track 3 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string track3Data
        {
            get
            {
                if (string.IsNullOrEmpty(_track3Data))
                {
                    return null;
                }

                return _track3Data;
            }
            set
            {
                _track3Data = value;
            }
        }
        private string _track3Data;
        /// <summary>
        /// Track 3 data
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string Track3Data
        {
            get
            {
                return _track3Data;
            }
            set
            {
                _track3Data = value;
            }
        }

        /// <summary>
        /// PAN (Account number)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string pan
        {
            get
            {
                if (string.IsNullOrEmpty(_pan))
                {
                    return null;
                }

                return _pan;
            }
            set
            {
                _pan = value;
            }
        }
        /// <summary>
        /// Holds the account number as returned by the terminal; the object keeps it in memory
        /// until replaced.
        /// </summary>
        private string _pan;
        /// <summary>
        /// PAN (Account number)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string Pan
        {
            get
            {
                return _pan;
            }
            set
            {
                _pan = value;
            }
        }

        /// <summary>
        /// Expiry date
        /// <para>MMYY</para>
        /// <para>Length: NULL or 4</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string expiryDate
        {
            get
            {
                if (string.IsNullOrEmpty(_expiryDate))
                {
                    return null;
                }

                return _expiryDate;
            }
            set
            {
                _expiryDate = value;
            }
        }
        /// <summary>
        /// Expiry is MMYY text, e.g. 0427 for April 2027, or null when absent.
        /// </summary>
        private string _expiryDate;
        /// <summary>
        /// Expiry date
        /// <para>MMYY</para>
        /// <para>Length: NULL or 4</para>
        /// </summary>
        public string ExpiryDate
        {
            get
            {
                return _expiryDate;
            }
            set
            {
                _expiryDate = value;
            }
        }

        /// <summary>
        /// QR code
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string qrCode
        {
            get
            {
                if (string.IsNullOrEmpty(_qrCode))
                {
                    return null;
                }

                return _qrCode;
            }
            set
            {
                _qrCode = value;
            }
        }
        private string _qrCode;
        /// <summary>
        /// QR code
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string QrCode
        {
            get
            {
                return _qrCode;
            }
            set
            {
                _qrCode = value;
            }
        }

        /// <summary>
        /// KSN (for secure device)
        /// <para>Length: NULL or 20</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string ksn
        {
            get
            {
                if (string.IsNullOrEmpty(_ksn))
                {
                    return null;
                }

                return _ksn;
            }
            set
            {
                _ksn = value;
            }
        }
        /// <summary>
        /// The KSN is either absent or 20 characters long; it is stored unchecked.
        /// </summary>
        private string _ksn;
        /// <summary>
        /// KSN (for secure device)
        /// <para>Length: NULL or 20</para>
        /// </summary>
        public string Ksn
        {
            get
            {
                return _ksn;
            }
            set
            {
                _ksn = value;
            }
        }

        /// <summary>
        /// Card holder
        /// <para>Length: NULL or variable length</para>
        /// <para> For non-secured MSR, card holder could be obtained from track 1 or track 2</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal string cardHolder
        {
            get
            {
                if (string.IsNullOrEmpty(_cardHolder))
                {
                    return null;
                }

                return _cardHolder;
            }
            set
            {
                _cardHolder = value;
            }
        }
        /// <summary>
        /// Null when the terminal did not send it; for non-secured MSR the cardholder may instead
        /// be taken from track 1 or track 2.
        /// </summary>
        private string _cardHolder;
        /// <summary>
        /// Card holder
        /// <para>Length: NULL or variable length</para>
        /// <para> For non-secured MSR, card holder could be obtained from track 1 or track 2</para>
        /// </summary>
        public string CardHolder
        {
            get
            {
                return _cardHolder;
            }
            set
            {
                _cardHolder = value;
            }
        }

        /// <summary>
        /// ETB (Extended track blocking. For secure MSR, this data could be processed by the TPS host)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal string etb
        {
            get
            {
                if (string.IsNullOrEmpty(_etb))
                {
                    return null;
                }

                return _etb;
            }
            set
            {
                _etb = value;
            }
        }
        private string _etb;
        /// <summary>
        /// ETB (Extended track blocking. For secure MSR, this data could be processed by the TPS host)
        /// <para>Length: NULL or variable length</para>
        /// </summary>
        public string Etb
        {
            get
            {
                return _etb;
            }
            set
            {
                _etb = value;
            }
        }
        /// <summary>
        /// Copies entry mode, track data, PAN, expiry, QR code, KSN, cardholder and ETB from a
        /// parsed reply and returns true; returns false on any exception or a null cast, with no
        /// field changed.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(InputAccountResponse), tool.GetJsonSerializerSettings());
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as InputAccountResponse;
                if (null!=tempResponse)
                {
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    EntryMode = tempResponse.EntryMode;
                    Track1Data = tempResponse.Track1Data;
                    Track2Data = tempResponse.Track2Data;
                    Track3Data = tempResponse.Track3Data;
                    Pan = tempResponse.Pan;
                    ExpiryDate = tempResponse.ExpiryDate;
                    QrCode = tempResponse.QrCode;
                    Ksn = tempResponse.Ksn;
                    CardHolder = tempResponse.CardHolder;
                    Etb = tempResponse.Etb;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
