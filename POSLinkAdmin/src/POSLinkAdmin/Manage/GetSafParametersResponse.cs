/*
 * Holds the SAF settings a terminal reports and fills them from a JSON reply. Each setting lives
 * in one private field and is reached by two properties. The internal one is a data member that
 * DataContractJsonSerializer reads and writes. The public one is for callers, and for coded
 * settings it converts between the stored string and a typed value through POSLinkCommon.Common.
 * UnPackJson deserializes the reply into a temporary instance, then copies every public property
 * and the inherited response code and message onto this object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// DataContract makes the serializer consider only members marked DataMember, so the JSON is
    /// shaped by the internal properties, not the public ones. Guid fixes the COM class identity
    /// that COM clients bind to. AutoDual exposes the public members to COM through a generated
    /// dual interface.
    /// </summary>
    [DataContract]
    [Guid("13F8DEF1-9E1A-4994-81DE-7A57B41916EE")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class GetSafParametersResponse : Response
    {
        /// <summary>
        /// Saf Mode
        /// <para>Length: 2 ~ 10</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string safMode
        {
            // Serializer-facing accessor: when JSON is written, the serializer calls this getter;
            // when JSON is read, it calls the setter below with the member's value.
            get
            {
                // An empty string is reported as null so that, with EmitDefaultValue false, the
                // member is left out of written JSON instead of being sent as an empty value.
                if (string.IsNullOrEmpty(_safMode))
                {
                    return null;
                }

                return _safMode;
            }
            set
            {
                _safMode = value;
            }
        }
        /// <summary>
        /// Single store behind both safMode and SafMode, kept in string form, so a change through
        /// either property is seen by the other.
        /// </summary>
        private string _safMode;

        /// <summary>
        /// Saf Mode
        /// <para>Length: 2 ~ 10</para>
        /// </summary>
        public SafMode SafMode
        {
            get
            {
                // The typed value is recomputed from the stored string on every read. If the JSON
                // had no such member, the field is still null and that null is what gets parsed.
                return POSLinkCommon.Common.ParseStringToSafMode(_safMode);
            }
            set
            {
                // Assigning the typed value replaces the stored string with its converted form,
                // which is then what the internal property serializes.
                _safMode = POSLinkCommon.Common.ParseSafModeToString(value);
            }
        }

        /// <summary>
        /// Max number
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string maxNumber
        {
            get
            {
                // Same empty-to-null rule as safMode, so an empty maximum is omitted from written
                // JSON.
                if (string.IsNullOrEmpty(_maxNumber))
                {
                    return null;
                }

                return _maxNumber;
            }
            set
            {
                _maxNumber = value;
            }
        }
        /// <summary>
        /// Kept as raw text: neither property parses it as a number or checks its range.
        /// </summary>
        private string _maxNumber;

        /// <summary>
        /// Max number
        /// </summary>
        public string MaxNumber
        {
            get
            {
                // Unlike the internal getter, this returns an empty string unchanged, so callers
                // can tell an explicit empty value from a missing one (null).
                return _maxNumber;
            }
            set
            {
                _maxNumber = value;
            }
        }

        /// <summary>
        /// Total ceiling amount
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string totalCeilingAmount
        {
            get
            {
                if (string.IsNullOrEmpty(_totalCeilingAmount))
                {
                    return null;
                }

                return _totalCeilingAmount;
            }
            set
            {
                _totalCeilingAmount = value;
            }
        }
        /// <summary>
        /// Raw text store for the total ceiling, shared by both properties; no numeric conversion
        /// happens in this class.
        /// </summary>
        private string _totalCeilingAmount;

        /// <summary>
        /// Total ceiling amount
        /// </summary>
        public string TotalCeilingAmount
        {
            get
            {
                return _totalCeilingAmount;
            }
            set
            {
                _totalCeilingAmount = value;
            }
        }

        /// <summary>
        /// Ceiling amount per card type
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal CardAmount ceilingAmountPerCardType
        {
            get
            {
                // Object-valued member with no empty check, because null alone already makes
                // EmitDefaultValue drop it from written JSON.
                return _ceilingAmountPerCardType;
            }
            set
            {
                _ceilingAmountPerCardType = value;
            }
        }
        /// <summary>
        /// Shared by ceilingAmountPerCardType and CeilingAmountPerCardType, so the serializer and
        /// callers work on the same value.
        /// </summary>
        private  CardAmount _ceilingAmountPerCardType;

        /// <summary>
        /// Ceiling amount per card type
        /// </summary>
        public CardAmount CeilingAmountPerCardType
        {
            get
            {
                return _ceilingAmountPerCardType;
            }
            set
            {
                _ceilingAmountPerCardType = value;
            }
        }

        /// <summary>
        /// Halo amount per card type
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal CardAmount haloPerCardType
        {
            get
            {
                return _haloPerCardType;
            }
            set
            {
                _haloPerCardType = value;
            }
        }
        /// <summary>
        /// Backing value for the per-card-type halo amounts; handled like the ceiling amounts
        /// above.
        /// </summary>
        private CardAmount _haloPerCardType;
        /// <summary>
        /// Halo amount per card type
        /// </summary>
        public CardAmount HaloPerCardType
        {
            get
            {
                return _haloPerCardType;
            }
            set
            {
                _haloPerCardType = value;
            }
        }

        /// <summary>
        /// Upload type
        /// <para>1 – off (Default )</para> 
        /// <para>2 – After each transaction (Synchronous)</para> 
        /// <para>3 – Interval time (Asynchronous)</para> 
        /// <para>4 – Thrashld number</para> 
        /// <para>5 – Threshold amount</para>
        /// <para>Length: 1</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string uploadMode
        {
            get
            {
                // Empty upload mode becomes null and is not written.
                if (string.IsNullOrEmpty(_uploadMode))
                {
                    return null;
                }

                return _uploadMode;
            }
            set
            {
                _uploadMode = value;
            }
        }
        /// <summary>
        /// Holds the one-character code listed in the summary; only the typed UploadMode property
        /// interprets it.
        /// </summary>
        private string _uploadMode;

        /// <summary>
        /// Upload Mode
        /// </summary>
        public SafUploadMode UploadMode
        {
            get
            {
                // Parses the stored code into a SafUploadMode each time it is read.
                return POSLinkCommon.Common.ParseStringToSafUploadMode(_uploadMode);
            }
            set
            {
                _uploadMode = POSLinkCommon.Common.ParseSafUploadModeToString(value);
            }
        }

        /// <summary>
        /// Auto upload interval time (If Upload mode field is ‘3’)
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string autoUploadIntervalTime
        {
            get
            {
                // The summary ties this to upload mode 3, but the code keeps whatever value is set
                // regardless of uploadMode.
                if (string.IsNullOrEmpty(_autoUploadIntervalTime))
                {
                    return null;
                }

                return _autoUploadIntervalTime;
            }
            set
            {
                _autoUploadIntervalTime = value;
            }
        }
        private string _autoUploadIntervalTime;

        /// <summary>
        /// Auto upload interval time (If Upload mode field is ‘3’)
        /// </summary>
        public string AutoUploadIntervalTime
        {
            get
            {
                return _autoUploadIntervalTime;
            }
            set
            {
                _autoUploadIntervalTime = value;
            }
        }

        /// <summary>
        /// Delete SAF confirmation
        /// <para>0 – No</para>
        /// <para>1 – Yes (Default )</para>
        /// <para> Length: 1</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string deleteSafConfirmation
        {
            get
            {
                // Empty confirmation flag becomes null and is not written.
                if (string.IsNullOrEmpty(_deleteSafConfirmation))
                {
                    return null;
                }

                return _deleteSafConfirmation;
            }
            set
            {
                _deleteSafConfirmation = value;
            }
        }
        private string _deleteSafConfirmation;

        /// <summary>
        /// Delete SAF confirmation
        /// <para>0 – No</para>
        /// <para>1 – Yes (Default )</para>
        /// <para> Length: 1</para>
        /// </summary>
        public DeleteSafConfirmation DeleteSafConfirmation
        {
            get
            {
                // Converts the stored code to DeleteSafConfirmation on each read; the field itself
                // stays a string.
                return POSLinkCommon.Common.ParseStringToDeleteSafConfirmation(_deleteSafConfirmation);
            }
            set
            {
                _deleteSafConfirmation = POSLinkCommon.Common.ParseDeleteSafConfirmationToString(value);
            }
        }

        /// <summary>
        /// SAF upload indicator
        /// <para>0 – Upload all SAFs regardless of upload mode</para>
        /// <para>1 – Upload SAFs if stored amount is over ceiling amount regardless of upload mode (Default )</para>
        /// <para>Length: 1</para>
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal string safUploadIndicator
        {
            get
            {
                // Empty indicator becomes null and is not written.
                if (string.IsNullOrEmpty(_safUploadIndicator))
                {
                    return null;
                }

                return _safUploadIndicator;
            }
            set
            {
                _safUploadIndicator = value;
            }
        }
        private string _safUploadIndicator;

        /// <summary>
        /// SAF upload indicator
        /// <para>0 – Upload all SAFs regardless of upload mode</para>
        /// <para>1 – Upload SAFs if stored amount is over ceiling amount regardless of upload mode (Default )</para>
        /// <para>Length: 1</para>
        /// </summary>
        public SafUploadIndicator SafUploadIndicator
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToSafUploadIndicator(_safUploadIndicator);
            }
            set
            {
                // Stores the string form of the given indicator, replacing any earlier raw value.
                _safUploadIndicator = POSLinkCommon.Common.ParseSafUploadIndicatorToString(value);
            }
        }

        /// <summary>
        /// Offline Information
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal OfflineInformationResponse offlineInformation
        {
            get
            {
                return _offlineInformation;
            }
            set
            {
                _offlineInformation = value;
            }
        }
        /// <summary>
        /// Nested offline details, shared by the internal and public properties.
        /// </summary>
        private OfflineInformationResponse _offlineInformation;
        /// <summary>
        /// Offline Information
        /// </summary>
        public OfflineInformationResponse OfflineInformation
        {
            get
            {
                return _offlineInformation;
            }
            set
            {
                _offlineInformation = value;
            }
        }

        /// <summary>
        /// Fills this instance from a JSON reply. Returns true on success, and false when the
        /// result is not a GetSafParametersResponse or when any step throws, so callers must check
        /// the result rather than expect an exception.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                var tool = new Tool();
                // With no Name given on the DataMember attributes, each JSON key must equal the
                // internal property name, for example safMode or maxNumber.
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(typeof(GetSafParametersResponse), tool.GetJsonSerializerSettings());
                // Only the bytes that JsonResponseMainModule.GetProperty returns from the buffer
                // are parsed, not the buffer as given.
                MemoryStream ms = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));
                // ReadObject builds a separate instance; the 'as' cast yields null instead of
                // throwing if the result has another type.
                var tempResponse = oDataContractJsonSerializer.ReadObject(ms) as GetSafParametersResponse;
                if (null != tempResponse)
                {
                    // Copies go through the public properties. For coded settings such as SafMode,
                    // this parses the temporary's string and converts it back, so the string kept
                    // here is the converted form rather than necessarily the exact JSON text.
                    ResponseCode = tempResponse.ResponseCode;
                    ResponseMessage = tempResponse.ResponseMessage;
                    SafMode = tempResponse.SafMode;
                    MaxNumber = tempResponse.MaxNumber;
                    TotalCeilingAmount = tempResponse.TotalCeilingAmount;
                    CeilingAmountPerCardType = tempResponse.CeilingAmountPerCardType;
                    HaloPerCardType = tempResponse.HaloPerCardType;
                    UploadMode = tempResponse.UploadMode;
                    AutoUploadIntervalTime = tempResponse.AutoUploadIntervalTime;
                    DeleteSafConfirmation = tempResponse.DeleteSafConfirmation;
                    SafUploadIndicator = tempResponse.SafUploadIndicator;
                    OfflineInformation = tempResponse.OfflineInformation;
                    // Reached only after every property has been copied.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception, from reading or from a conversion in a setter, becomes false.
                // Properties already copied before the throw keep their new values.
                return false;
            }
        }
    }
}
