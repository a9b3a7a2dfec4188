/*
 * Declares form request types that are serialized to JSON through DataContract attributes. Each
 * value is kept as a private string holding its wire form. Public properties let callers read and
 * write it as an enum or a raw string, while internal lower-case properties marked DataMember feed
 * the serializer. Those internal getters turn empty strings into null, so EmitDefaultValue=false
 * leaves unset fields out. PackJson passes the object to Tool.PackFrame with the command name, or
 * passes null instead when no field holds a value.
 */
using POSLinkAdmin.Util;
using POSLinkCommon;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace POSLinkAdmin.Form
{
    // Txn: ClearMessageReq
    [DataContract]
    [Guid("7128462D-FBC6-430A-89C4-78DF89805B74")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ClearMessageRequest : Request
    {
        /// <summary>
        /// ClearMessageRequest declares no data members, so its body argument is always null and
        /// only the command name varies.
        /// </summary>
        internal byte[] PackJson(){    
            Tool tool = new Tool();
            return tool.PackFrame(null, "ClearMessage");
        }
    }

    // Txn: InputTextReq
    [DataContract]
    [Guid("73E55F3C-7A37-4350-BCD7-497B1158DB4E")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InputTextRequest : Request
    {
        /// <summary>
        /// Each backing field holds the string form used on the wire. Enum conversion happens on
        /// every public property access, not when the value is stored.
        /// </summary>
        private string _title;
        private string _inputType;
        private string _minLength;
        private string _maxLength;
        private string _defaultValue;
        private string _timeout;
        private string _continuousScreen;
        private string _pinpadType;
        /// <summary>
        /// The getter parses _title on each read and the setter stores the converted string, so
        /// Title and title always reflect the same backing field.
        /// </summary>
        public POSLinkAdmin.Const.InputTextPrompt Title {
            get {
                return POSLinkCommon.Common.ParseStringToInputTextPrompt(_title);
            }
            set{
                _title = POSLinkCommon.Common.ParseInputTextPromptToString(value);
            }
        }
        /// <summary>
        /// Order 1 puts title first among this class's members. Returning null for an empty value,
        /// together with EmitDefaultValue=false, keeps the key out of the JSON: for example, _title
        /// = "" gives title == null, so no title member is written.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string title {
            get {
                if(string.IsNullOrEmpty(_title))
                    return null;
                return _title;
            }
            set {
                // The serializer's path writes the raw string straight into the field and skips
                // the enum conversion that the public Title setter applies.
                _title = value;
            }
        }
        public POSLinkAdmin.Const.InputType InputType {
            get {
                return POSLinkCommon.Common.ParseStringToInputType(_inputType);
            }
            set{
                _inputType = POSLinkCommon.Common.ParseInputTypeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string inputType {
            get {
                if(string.IsNullOrEmpty(_inputType))
                    return null;
                return _inputType;
            }
            set {
                _inputType = value;
            }
        }
        /// <summary>
        /// MinLength and MaxLength are plain strings with no numeric or range check here. Whatever
        /// the caller sets is sent as is, unless it is empty.
        /// </summary>
        public string MinLength {
            get {
                return _minLength;
            }
            set {
                _minLength = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string minLength {
            get {
                if(string.IsNullOrEmpty(_minLength))
                    return null;
                return _minLength;
            }
            set {
                _minLength = value;
            }
        }
        public string MaxLength {
            get {
                return _maxLength;
            }
            set {
                _maxLength = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string maxLength {
            get {
                if(string.IsNullOrEmpty(_maxLength))
                    return null;
                return _maxLength;
            }
            set {
                _maxLength = value;
            }
        }
        public string DefaultValue {
            get {
                return _defaultValue;
            }
            set {
                _defaultValue = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string defaultValue {
            get {
                if(string.IsNullOrEmpty(_defaultValue))
                    return null;
                return _defaultValue;
            }
            set {
                _defaultValue = value;
            }
        }
        public string Timeout {
            get {
                return _timeout;
            }
            set {
                _timeout = value;
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string timeout {
            get {
                if(string.IsNullOrEmpty(_timeout))
                    return null;
                return _timeout;
            }
            set {
                _timeout = value;
            }
        }
        /// <summary>
        /// ContinuousScreen and PinpadType use the same enum-to-string round trip through
        /// POSLinkCommon.Common as Title and InputType.
        /// </summary>
        public POSLinkAdmin.Const.ContinuousScreen ContinuousScreen{
            get {
                return POSLinkCommon.Common.ParseStringToContinuousScreen(_continuousScreen);
            }
            set{
                _continuousScreen = POSLinkCommon.Common.ParseContinuousScreenToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string continuousScreen {
            get {
                if(string.IsNullOrEmpty(_continuousScreen))
                    return null;
                return _continuousScreen;
            }
            set {
                _continuousScreen = value;
            }
        }
        public POSLinkAdmin.Const.PinpadType PinpadType {
            get {
                return POSLinkCommon.Common.ParseStringToPinpadType(_pinpadType);
            }
            set{
                _pinpadType = POSLinkCommon.Common.ParsePinpadTypeToString(value);
            }
        }
        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string pinpadType {
            get {
                if(string.IsNullOrEmpty(_pinpadType))
                    return null;
                return _pinpadType;
            }
            set {
                _pinpadType = value;
            }
        }

        /// <summary>
        /// The check reads the internal properties, so empty strings count as unset. For example,
        /// if every field is null or "", all eight getters return null and PackFrame receives null
        /// instead of this. Setting only Timeout = "30" is enough to send the object.
        /// </summary>
        internal byte[] PackJson(){    
            Tool tool = new Tool();
            if (title != null || inputType != null || minLength != null || maxLength != null
                || defaultValue != null || timeout != null || continuousScreen != null || pinpadType != null)
                return tool.PackFrame(this, "InputText");
            return tool.PackFrame(null, "InputText");
        }
    }
}
