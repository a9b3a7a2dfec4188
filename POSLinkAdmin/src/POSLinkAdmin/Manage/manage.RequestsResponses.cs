/*
 * Defines request and response data contracts for device administration commands. Each request
 * keeps its values in private string or object fields. Public properties convert enums to and from
 * those strings through POSLinkCommon.Common. Internal lowercase properties carry the DataMember
 * attributes and are what goes on the wire. A request's PackJson hands the request to
 * Tool.PackFrame with the command name, or hands over null when no member has a value. A
 * response's UnPackJson pulls the body out of a raw frame, deserializes a temporary instance and
 * copies its values onto the receiving object.
 */
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace POSLinkAdmin.Manage
{
    #region 请求类

    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("76DF569A-1302-467D-80E4-1C17857FE7BE")]
    public class SetSafParametersRequest : Request
    {

        /// <summary>
        /// Holds the wire string for SafMode. Both the enum property and the serialized safMode
        /// property read and write this one field, so a value set through either view is visible
        /// through the other.
        /// </summary>
        string _safMode;

        /// <summary>
        /// Translates between the enum and the stored string on every access; nothing is cached.
        /// What an unset field reads back as is decided by ParseStringToSafMode.
        /// </summary>
        public SafMode SafMode
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToSafMode(_safMode);
            }
            set
            {

                // Stores the converted string rather than the enum. If the conversion yields an
                // empty string, the serialized property below reports null and the key is left out
                // of the request.
                _safMode = POSLinkCommon.Common.ParseSafModeToString(value);
            }
        }
        /// <summary>
        /// Because this is a DataMember, the JSON key is the member name, safMode, not the public
        /// name. With EmitDefaultValue false, a null value drops the key entirely instead of
        /// writing null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string safMode
        {
            // Folds an empty string into null so that "" and an unset field produce the same JSON,
            // with no key at all. Internal code such as PackJson reads this property, not the
            // field, to decide whether anything is set.
            get { return string.IsNullOrEmpty(_safMode) ? null : _safMode; }
            // The setter stores the raw string without conversion or validation. This is the path
            // a deserializer would take.
            set { _safMode = value; }
        }

        /// <summary>
        /// Plain string passthrough: the public MaxNumber property and maxNumber share this field
        /// with no conversion. Any format or range check is left to the caller or the device.
        /// </summary>
        string _maxNumber;

        public string MaxNumber
        {
            get
            {
                return _maxNumber;
            }
            set
            {
                _maxNumber = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string maxNumber
        {
            get { return string.IsNullOrEmpty(_maxNumber) ? null : _maxNumber; }
            set { _maxNumber = value; }
        }

        /// <summary>
        /// Like MaxNumber, this amount is kept as caller-supplied text and sent as-is. No numeric
        /// parsing happens here.
        /// </summary>
        string _totalCeilingAmount;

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
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string totalCeilingAmount
        {
            get { return string.IsNullOrEmpty(_totalCeilingAmount) ? null : _totalCeilingAmount; }
            set { _totalCeilingAmount = value; }
        }


        /// <summary>
        /// Object-valued members are not normalized the way strings are. A non-null CardAmount with
        /// no values set inside it still counts as present and is serialized as a nested object.
        /// </summary>
        CardAmount _ceilingAmountPerCardType;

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
        /// Returns the field directly with no empty check. Only a null reference omits this key, so
        /// a non-null instance is enough to make PackJson send the full request body.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal CardAmount ceilingAmountPerCardType
        {
            get { return _ceilingAmountPerCardType; }
            set { _ceilingAmountPerCardType = value; }
        }

        /// <summary>
        /// Backing field for HaloPerCardType. It follows the same object rules as
        /// CeilingAmountPerCardType: presence means the reference is non-null.
        /// </summary>
        CardAmount _haloPerCardType;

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
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal CardAmount haloPerCardType
        {
            get { return _haloPerCardType; }
            set { _haloPerCardType = value; }
        }

        /// <summary>
        /// Wire string for UploadMode, converted through the SafUploadMode parse helpers exactly as
        /// SafMode is.
        /// </summary>
        string _uploadMode;

        public SafUploadMode UploadMode
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToSafUploadMode(_uploadMode);
            }
            set
            {

                _uploadMode = POSLinkCommon.Common.ParseSafUploadModeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string uploadMode
        {
            get { return string.IsNullOrEmpty(_uploadMode) ? null : _uploadMode; }
            set { _uploadMode = value; }
        }

        /// <summary>
        /// Interval stays caller-supplied text, so no unit or bounds check is applied before
        /// sending.
        /// </summary>
        string _autoUploadIntervalTime;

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
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string autoUploadIntervalTime
        {
            get { return string.IsNullOrEmpty(_autoUploadIntervalTime) ? null : _autoUploadIntervalTime; }
            set { _autoUploadIntervalTime = value; }
        }

        /// <summary>
        /// Like the other enum members, DeleteSafConfirmation is stored as the string returned by
        /// ParseDeleteSafConfirmationToString.
        /// </summary>
        string _deleteSafConfirmation;

        public DeleteSafConfirmation DeleteSafConfirmation
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToDeleteSafConfirmation(_deleteSafConfirmation);
            }
            set
            {

                _deleteSafConfirmation = POSLinkCommon.Common.ParseDeleteSafConfirmationToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string deleteSafConfirmation
        {
            get { return string.IsNullOrEmpty(_deleteSafConfirmation) ? null : _deleteSafConfirmation; }
            set { _deleteSafConfirmation = value; }
        }

        string _safUploadIndicator;

        public SafUploadIndicator SafUploadIndicator
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToSafUploadIndicator(_safUploadIndicator);
            }
            set
            {

                _safUploadIndicator = POSLinkCommon.Common.ParseSafUploadIndicatorToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string safUploadIndicator
        {
            get { return string.IsNullOrEmpty(_safUploadIndicator) ? null : _safUploadIndicator; }
            set { _safUploadIndicator = value; }
        }

        /// <summary>
        /// Nested request object. The reference is serialized as a child object under the
        /// offlineInformation key, and its inner members follow their own contract.
        /// </summary>
        OfflineInformationRequest _offlineInformation;

        public OfflineInformationRequest OfflineInformation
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
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal OfflineInformationRequest offlineInformation
        {
            get { return _offlineInformation; }
            set { _offlineInformation = value; }
        }

        /// <summary>
        /// Builds the outgoing frame for the SetSafParameters command. It checks the serialized
        /// members in contract order and, at the first non-null one, packs the whole object. All
        /// members are serialized at that point, not just the one that matched. Example: only
        /// MaxNumber = "" set → maxNumber reads null → every check fails → PackFrame(null, ...).
        /// With MaxNumber = "5" → the second check matches → PackFrame(this, ...).
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            // The chain of checks amounts to "is any member set". The order of the checks does not
            // affect which keys are emitted; key order comes from the DataMember Order values. A
            // new DataMember needs its own check here, or a request with only that member set
            // would be sent with no body.
            if (null != safMode)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != maxNumber)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != totalCeilingAmount)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != ceilingAmountPerCardType)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != haloPerCardType)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != uploadMode)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != autoUploadIntervalTime)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != deleteSafConfirmation)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != safUploadIndicator)
                return tool.PackFrame(this, "SetSafParameters");
            if (null != offlineInformation)
                return tool.PackFrame(this, "SetSafParameters");

            // Reached only when every serialized member is null. The command name still goes out,
            // with no object behind it, instead of an object that has no keys.
            return tool.PackFrame(null, "SetSafParameters");

        }
    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("F5089831-092A-4891-A800-5AE8F5234971")]
    public class SetVariableRequest : Request
    {
        /// <summary>
        /// Wire string for EdcType, shared by the enum property and the edcType DataMember.
        /// </summary>
        string _edcType;

        public EdcType EdcType
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToEdcType(_edcType);
            }
            set
            {

                _edcType = POSLinkCommon.Common.ParseEdcTypeToString(value);
            }
        }
        /// <summary>
        /// EdcType takes Order 1. The five name/value pairs follow with Orders 2 to 11, each name
        /// directly before its value, and multiMerchant comes last at 12.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string edcType
        {
            get { return string.IsNullOrEmpty(_edcType) ? null : _edcType; }
            set { _edcType = value; }
        }

        string _variableName1;

        /// <summary>
        /// A name and its value are independent fields. Nothing here requires VariableValue1 when
        /// VariableName1 is set, and either can be sent alone.
        /// </summary>
        public string VariableName1
        {
            get
            {
                return _variableName1;
            }
            set
            {
                _variableName1 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string variableName1
        {
            // Empty names collapse to null and are omitted, so unused slots simply disappear from
            // the JSON.
            get { return string.IsNullOrEmpty(_variableName1) ? null : _variableName1; }
            set { _variableName1 = value; }
        }

        string _variableValue1;

        public string VariableValue1
        {
            get
            {
                return _variableValue1;
            }
            set
            {
                _variableValue1 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string variableValue1
        {
            get { return string.IsNullOrEmpty(_variableValue1) ? null : _variableValue1; }
            set { _variableValue1 = value; }
        }

        string _variableName2;

        public string VariableName2
        {
            get
            {
                return _variableName2;
            }
            set
            {
                _variableName2 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string variableName2
        {
            get { return string.IsNullOrEmpty(_variableName2) ? null : _variableName2; }
            set { _variableName2 = value; }
        }

        string _variableValue2;

        public string VariableValue2
        {
            get
            {
                return _variableValue2;
            }
            set
            {
                _variableValue2 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string variableValue2
        {
            get { return string.IsNullOrEmpty(_variableValue2) ? null : _variableValue2; }
            set { _variableValue2 = value; }
        }

        string _variableName3;

        public string VariableName3
        {
            get
            {
                return _variableName3;
            }
            set
            {
                _variableName3 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string variableName3
        {
            get { return string.IsNullOrEmpty(_variableName3) ? null : _variableName3; }
            set { _variableName3 = value; }
        }

        string _variableValue3;

        public string VariableValue3
        {
            get
            {
                return _variableValue3;
            }
            set
            {
                _variableValue3 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string variableValue3
        {
            get { return string.IsNullOrEmpty(_variableValue3) ? null : _variableValue3; }
            set { _variableValue3 = value; }
        }

        string _variableName4;

        public string VariableName4
        {
            get
            {
                return _variableName4;
            }
            set
            {
                _variableName4 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string variableName4
        {
            get { return string.IsNullOrEmpty(_variableName4) ? null : _variableName4; }
            set { _variableName4 = value; }
        }

        string _variableValue4;

        public string VariableValue4
        {
            get
            {
                return _variableValue4;
            }
            set
            {
                _variableValue4 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string variableValue4
        {
            get { return string.IsNullOrEmpty(_variableValue4) ? null : _variableValue4; }
            set { _variableValue4 = value; }
        }

        string _variableName5;

        public string VariableName5
        {
            get
            {
                return _variableName5;
            }
            set
            {
                _variableName5 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string variableName5
        {
            get { return string.IsNullOrEmpty(_variableName5) ? null : _variableName5; }
            set { _variableName5 = value; }
        }

        string _variableValue5;

        public string VariableValue5
        {
            get
            {
                return _variableValue5;
            }
            set
            {
                _variableValue5 = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal string variableValue5
        {
            get { return string.IsNullOrEmpty(_variableValue5) ? null : _variableValue5; }
            set { _variableValue5 = value; }
        }

        /// <summary>
        /// Nested object with no emptiness check. Any non-null instance is serialized and forces a
        /// full-body frame.
        /// </summary>
        MultiMerchant _multiMerchant;

        public MultiMerchant MultiMerchant
        {
            get
            {
                return _multiMerchant;
            }
            set
            {
                _multiMerchant = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal MultiMerchant multiMerchant
        {
            get { return _multiMerchant; }
            set { _multiMerchant = value; }
        }

        /// <summary>
        /// Same pattern as SetSafParameters: the first non-null member, checked in Order sequence,
        /// sends the whole object under SetVariable. If nothing is set, only the command name is
        /// framed. Example: only VariableValue3 = "1" → eight checks fail, the check for
        /// variableValue3 matches → PackFrame(this, "SetVariable").
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (null != edcType)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableName1)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableValue1)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableName2)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableValue2)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableName3)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableValue3)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableName4)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableValue4)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableName5)
                return tool.PackFrame(this, "SetVariable");
            if (null != variableValue5)
                return tool.PackFrame(this, "SetVariable");
            if (null != multiMerchant)
                return tool.PackFrame(this, "SetVariable");

            // Every serialized member was null, so the frame carries no body.
            return tool.PackFrame(null, "SetVariable");

        }
    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("FD4612DD-B141-4B6F-84BA-16E95A9D92B2")]
    public class TokenAdministrativeRequest : Request
    {

        /// <summary>
        /// Wire string for EdcType, converted through the same helpers SetVariableRequest uses.
        /// </summary>
        string _edcType;

        public EdcType EdcType
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToEdcType(_edcType);
            }
            set
            {

                _edcType = POSLinkCommon.Common.ParseEdcTypeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string edcType
        {
            get { return string.IsNullOrEmpty(_edcType) ? null : _edcType; }
            set { _edcType = value; }
        }

        /// <summary>
        /// The token command enum is stored as its converted string and sent at Order 2, after
        /// edcType.
        /// </summary>
        string _tokenCommand;

        public TokenCommand TokenCommand
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToTokenCommand(_tokenCommand);
            }
            set
            {

                _tokenCommand = POSLinkCommon.Common.ParseTokenCommandToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string tokenCommand
        {
            get { return string.IsNullOrEmpty(_tokenCommand) ? null : _tokenCommand; }
            set { _tokenCommand = value; }
        }

        /// <summary>
        /// Token, serial number and expiry are plain text passed through unchanged. An empty string
        /// is treated the same as unset when the request is serialized.
        /// </summary>
        string _token;

        public string Token
        {
            get
            {
                return _token;
            }
            set
            {
                _token = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string token
        {
            get { return string.IsNullOrEmpty(_token) ? null : _token; }
            set { _token = value; }
        }

        string _tokenSn;

        public string TokenSn
        {
            get
            {
                return _tokenSn;
            }
            set
            {
                _tokenSn = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string tokenSn
        {
            get { return string.IsNullOrEmpty(_tokenSn) ? null : _tokenSn; }
            set { _tokenSn = value; }
        }

        string _expiryDate;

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
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string expiryDate
        {
            get { return string.IsNullOrEmpty(_expiryDate) ? null : _expiryDate; }
            set { _expiryDate = value; }
        }

        /// <summary>
        /// Frames TokenAdministrative with the full object when any of its five members is
        /// non-null, and with null otherwise.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (null != edcType)
                return tool.PackFrame(this, "TokenAdministrative");
            if (null != tokenCommand)
                return tool.PackFrame(this, "TokenAdministrative");
            if (null != token)
                return tool.PackFrame(this, "TokenAdministrative");
            if (null != tokenSn)
                return tool.PackFrame(this, "TokenAdministrative");
            if (null != expiryDate)
                return tool.PackFrame(this, "TokenAdministrative");

            return tool.PackFrame(null, "TokenAdministrative");

        }
    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("001BF727-CCB2-45BC-8298-00C7FD69EF62")]
    public class UpdatePaymentParametersRequest : Request
    {

        /// <summary>
        /// This request declares no data members, so PackJson has nothing to test. Every call
        /// frames UpdatePaymentParameters with a null body.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            return tool.PackFrame(null, "UpdatePaymentParameters");
        }

    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("00C89DF8-5AC7-49A9-BA4D-75862112E0EE")]
    public class UpdateResourceFileRequest : Request
    {
        /// <summary>
        /// URL text is stored and sent unchanged. No parsing or scheme check happens before it
        /// reaches the device.
        /// </summary>
        string _fileUrl;

        public string FileUrl
        {
            get
            {
                return _fileUrl;
            }
            set
            {
                _fileUrl = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string fileUrl
        {
            get { return string.IsNullOrEmpty(_fileUrl) ? null : _fileUrl; }
            set { _fileUrl = value; }
        }

        /// <summary>
        /// Wire string for FileType. TargetDevice below is handled the same way with its own parse
        /// helpers.
        /// </summary>
        string _fileType;

        public FileType FileType
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToFileType(_fileType);
            }
            set
            {

                _fileType = POSLinkCommon.Common.ParseFileTypeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string fileType
        {
            get { return string.IsNullOrEmpty(_fileType) ? null : _fileType; }
            set { _fileType = value; }
        }

        string _targetDevice;

        public TargetDevice TargetDevice
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToTargetDevice(_targetDevice);
            }
            set
            {

                _targetDevice = POSLinkCommon.Common.ParseTargetDeviceToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string targetDevice
        {
            get { return string.IsNullOrEmpty(_targetDevice) ? null : _targetDevice; }
            set { _targetDevice = value; }
        }

        /// <summary>
        /// Sends the object under UpdateResourceFile if fileUrl, fileType or targetDevice is
        /// non-null, otherwise sends the command with no body.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (null != fileUrl)
                return tool.PackFrame(this, "UpdateResourceFile");
            if (null != fileType)
                return tool.PackFrame(this, "UpdateResourceFile");
            if (null != targetDevice)
                return tool.PackFrame(this, "UpdateResourceFile");

            return tool.PackFrame(null, "UpdateResourceFile");

        }
    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("6F2BCAA8-552E-49CE-ADBD-2E4306D5E85F")]
    public class UploadLogsRequest : Request
    {

        /// <summary>
        /// The public property is named Days but is typed as LogTimeRange. It is stored as the
        /// string produced by ParseLogTimeRangeToString and serialized under the key days.
        /// </summary>
        string _days;

        public LogTimeRange Days
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToLogTimeRange(_days);
            }
            set
            {

                _days = POSLinkCommon.Common.ParseLogTimeRangeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string days
        {
            get { return string.IsNullOrEmpty(_days) ? null : _days; }
            set { _days = value; }
        }

        /// <summary>
        /// With a single member, the result depends only on whether days holds a non-empty string.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (null != days)
                return tool.PackFrame(this, "UploadLogs");

            return tool.PackFrame(null, "UploadLogs");

        }
    }


    /// <summary>
    /// PackJson时候，限制key的顺序，否则会出错误。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("55C8B5D7-E6E7-4838-BE69-D5C981252BBA")]
    public class VasPushDataRequest : Request
    {

        /// <summary>
        /// Wire string for VasMode. It is paired with the nested GoogleSmartTapPushService object
        /// at Order 2.
        /// </summary>
        string _vasMode;

        public VasMode VasMode
        {
            get
            {
                return POSLinkCommon.Common.ParseStringToVasMode(_vasMode);
            }
            set
            {

                _vasMode = POSLinkCommon.Common.ParseVasModeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string vasMode
        {
            get { return string.IsNullOrEmpty(_vasMode) ? null : _vasMode; }
            set { _vasMode = value; }
        }

        GoogleSmartTapPushService _googleSmartTapPushService;

        public GoogleSmartTapPushService GoogleSmartTapPushService
        {
            get
            {
                return _googleSmartTapPushService;
            }
            set
            {
                _googleSmartTapPushService = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal GoogleSmartTapPushService googleSmartTapPushService
        {
            get { return _googleSmartTapPushService; }
            set { _googleSmartTapPushService = value; }
        }

        /// <summary>
        /// Packs VasPushData with the object when vasMode is non-empty or the push service
        /// reference is non-null, and with null otherwise.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            if (null != vasMode)
                return tool.PackFrame(this, "VasPushData");
            if (null != googleSmartTapPushService)
                return tool.PackFrame(this, "VasPushData");

            return tool.PackFrame(null, "VasPushData");

        }
    }

    #endregion


    #region 响应类

    /// <summary>
    /// 响应检查文件是否存在。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("429155A0-C853-48DF-96A6-EBDFC6486E6C")]
    public class CheckFileResponse : Response
    {

        /// <summary>
        /// Checksum text from the device, kept as received; the serialized view maps an empty
        /// string to null.
        /// </summary>
        string _checkSum;
        /// <summary>
        /// 文件校验和。
        /// </summary>
        public string CheckSum
        {
            get
            {
                return _checkSum;
            }
            set
            {
                _checkSum = value;
            }
        }
        /// <summary>
        /// Order 3 places this key after lower-ordered members. In a data contract hierarchy,
        /// base-class members such as ResponseCode are serialized ahead of derived-class members.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string checkSum
        {
            get { return string.IsNullOrEmpty(_checkSum) ? null : _checkSum; }
            set { _checkSum = value; }
        }

        


        /// <summary>
        /// Fills this instance from a raw response frame and reports success as a bool instead of
        /// throwing. On false, this object's fields are left as they were, because assignments
        /// start only after parsing has produced a result.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                // The serializer is typed to this class, so ReadObject produces a
                // CheckFileResponse populated through the internal DataMember setters, using the
                // settings supplied by Tool.
                var ser = new DataContractJsonSerializer(typeof(CheckFileResponse), tool.GetJsonSerializerSettings());

                // GetProperty extracts the part of the frame that holds this response's JSON. Only
                // those bytes are parsed, not the whole buffer.
                MemoryStream s = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));

                // A deserialized result that is null makes the assignment below throw
                // NullReferenceException. The catch turns that into a false return.
                var res = ser.ReadObject(s) as CheckFileResponse;

                // ResponseCode and ResponseMessage are inherited members, copied explicitly
                // because the parsed object is a separate instance from this. A new member added
                // to the class must also be copied here, or it will be parsed and then lost.
                this.ResponseCode = res.ResponseCode;//基类的属性赋值。
                this.ResponseMessage = res.ResponseMessage;
                this.CheckSum = res.CheckSum;



            }
            catch (Exception )
            {
                // Every exception type is caught, including malformed JSON and a failure inside
                // GetProperty. The caller sees only false and gets no detail about the cause.
                return false;
            }
            return true;
        }
    }


    /// <summary>
    /// 响应清空卡暂存器。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("1AFBA223-8C6C-42D2-AF0B-BE0360248BAE")]
    public class ClearCardBufferResponse : Response
    {

        /// <summary>
        /// Declares no members of its own, so only the inherited response code and message are
        /// copied from the parsed instance.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                // Serializer typed to ClearCardBufferResponse; any keys in the body beyond the
                // base members are ignored.
                var ser = new DataContractJsonSerializer(typeof(ClearCardBufferResponse), tool.GetJsonSerializerSettings());

                MemoryStream s = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));

                var res = ser.ReadObject(s) as ClearCardBufferResponse;

                this.ResponseCode = res.ResponseCode;//基类的属性赋值。
                this.ResponseMessage = res.ResponseMessage;



            }
            catch (Exception )
            {
                return false;
            }
            return true;
        }
    }


    /// <summary>
    /// 响应配置设置工作密钥。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("BDB141D6-D8FA-4D8A-A12C-515B06CFC8C5")]
    public class ConfigurePinResponse : Response
    {

        /// <summary>
        /// Host response code text is stored as received. The serialized view maps "" to null, so
        /// an empty value is treated as absent.
        /// </summary>
        string _hostResponseCode;
        /// <summary>
        /// 主机响应代码。
        /// </summary>
        public string HostResponseCode
        {
            get
            {
                return _hostResponseCode;
            }
            set
            {
                _hostResponseCode = value;
            }
        }
        /// <summary>
        /// The three host fields take Orders 3 to 5, after the base members.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string hostResponseCode
        {
            get { return string.IsNullOrEmpty(_hostResponseCode) ? null : _hostResponseCode; }
            set { _hostResponseCode = value; }
        }

        string _hostResponseMessage;
        /// <summary>
        /// 主机响应消息。
        /// </summary>
        public string HostResponseMessage
        {
            get
            {
                return _hostResponseMessage;
            }
            set
            {
                _hostResponseMessage = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string hostResponseMessage
        {
            get { return string.IsNullOrEmpty(_hostResponseMessage) ? null : _hostResponseMessage; }
            set { _hostResponseMessage = value; }
        }

        string _hostDetailedMessage;
        /// <summary>
        /// 主机详细消息。
        /// </summary>
        public string HostDetailedMessage
        {
            get
            {
                return _hostDetailedMessage;
            }
            set
            {
                _hostDetailedMessage = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string hostDetailedMessage
        {
            get { return string.IsNullOrEmpty(_hostDetailedMessage) ? null : _hostDetailedMessage; }
            set { _hostDetailedMessage = value; }
        }


        /// <summary>
        /// Same parse-then-copy flow as CheckFileResponse. The copy covers the two inherited
        /// members plus the three host fields.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                var ser = new DataContractJsonSerializer(typeof(ConfigurePinResponse), tool.GetJsonSerializerSettings());

                MemoryStream s = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));

                var res = ser.ReadObject(s) as ConfigurePinResponse;

                this.ResponseCode = res.ResponseCode;//基类的属性赋值。
                this.ResponseMessage = res.ResponseMessage;
                // Host fields are copied through the public properties, which write straight to
                // the backing fields with no conversion.
                this.HostResponseCode = res.HostResponseCode;
                this.HostResponseMessage = res.HostResponseMessage;
                this.HostDetailedMessage = res.HostDetailedMessage;



            }
            catch (Exception )
            {
                // Any failure returns false. If it happens before the copy starts, every field of
                // this instance is left unchanged.
                return false;
            }
            return true;
        }
    }


    /// <summary>
    /// 响应删除图片结果。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("5D5131ED-DB59-4229-AE3A-F1AC10814A62")]
    public class DeleteImageResponse : Response
    {

        /// <summary>
        /// Carries only the inherited result members, so success depends only on parsing the body
        /// and copying the code and message.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                // Typed to DeleteImageResponse so the base members are populated through this
                // class's contract.
                var ser = new DataContractJsonSerializer(typeof(DeleteImageResponse), tool.GetJsonSerializerSettings());

                MemoryStream s = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));

                var res = ser.ReadObject(s) as DeleteImageResponse;

                this.ResponseCode = res.ResponseCode;//基类的属性赋值。
                this.ResponseMessage = res.ResponseMessage;



            }
            catch (Exception )
            {
                return false;
            }
            return true;
        }
    }


    /// <summary>
    /// 响应签名请求。
    /// </summary>
    [DataContract]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [Guid("F6FFBF08-B98D-4171-A68A-0D2F0C4D9A93")]
    public class DoSignatureResponse : Response
    {

        /// <summary>
        /// Same minimal pattern as DeleteImageResponse: parse the extracted body into a temporary
        /// instance, then copy the inherited code and message.
        /// </summary>
        internal bool UnPackJson(byte[] buffer)
        {
            try
            {
                Tool tool = new Tool();
                // The settings from Tool are passed on each call. A new serializer is built every
                // time UnPackJson runs.
                var ser = new DataContractJsonSerializer(typeof(DoSignatureResponse), tool.GetJsonSerializerSettings());

                MemoryStream s = new MemoryStream(POSLinkCommon.JsonResponseMainModule.GetProperty(buffer));

                var res = ser.ReadObject(s) as DoSignatureResponse;

                // An inherited member copied from the parsed instance. A missing key leaves the
                // parsed value at its default, and that default is copied.
                this.ResponseCode = res.ResponseCode;//基类的属性赋值。
                this.ResponseMessage = res.ResponseMessage;



            }
            catch (Exception )
            {
                // Any parse or copy failure ends here. The caller receives false with no exception
                // detail.
                return false;
            }
            return true;
        }
    }

    #endregion

}
