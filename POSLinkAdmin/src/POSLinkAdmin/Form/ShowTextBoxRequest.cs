/*
 * Builds the request for a text box screen on the terminal. The screen can have a title, text, up
 * to three buttons, a timeout, hard keys, a signature box, a barcode and an input bar. Each
 * setting is a private string, StbButton or string array with two views. The public property
 * converts enum-like settings through Common's parse helpers. The internal lower-case member is
 * marked DataMember with the Order the JSON serializer uses. The string members return null for
 * empty values, so EmitDefaultValue false leaves them out. PackJson frames this object under the
 * ShowTextBox command when any member is set, and frames null otherwise.
 */
namespace POSLinkAdmin.Form
{
    using POSLinkAdmin.Const;
    using POSLinkAdmin.Util;
    using POSLinkCommon;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    [ComVisible(true)]
    [Guid("0FA4140E-5EEB-4CD6-B4C5-2ABA0E07683A")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ShowTextBoxRequest : Request
    {
        /// <summary>
        /// Specify the title of the screen to be displayed. The maximum length is 50 bytes.
        /// </summary>
        private string _title;
        /// <summary>
        /// The setter stores the value unchanged; the 50-byte limit above is not checked in this
        /// class.
        /// </summary>
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string title
        {
            // Empty becomes null so an unset title is omitted from the JSON and also counts as
            // unset in PackJson.
            get { return string.IsNullOrEmpty(this._title) ? null : this._title; }
            set { this._title = value; }
        }

        /// <summary>
        /// Specify the text to be displayed. The maximum length is 256 bytes. 
        /// If it contains “\n”, it results in line break.
        /// </summary>
        private string _text;
        /// <summary>
        /// Stored as given, with no length check; any line breaks in the string are passed through
        /// to the terminal unchanged.
        /// </summary>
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

        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string text
        {
            // Same empty-to-null rule as title, so "" and null both leave the text out.
            get { return string.IsNullOrEmpty(this._text) ? null : this._text; }
            set { this._text = value; }
        }

        /// <summary>
        /// Specify the type of button 1.
        /// </summary>
        private StbButton _button1;
        public StbButton Button1
        {
            get
            {
                return this._button1;
            }
            set
            {
                this._button1 = value;
            }
        }

        /// <summary>
        /// Passed straight through with no empty-to-null step; with EmitDefaultValue false a null
        /// button is omitted and any non-null button object is serialized.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal StbButton button1
        {
            get { return this._button1; }
            set { this._button1 = value; }
        }

        /// <summary>
        /// Specify the type of button 2.
        /// </summary>
        private StbButton _button2;
        public StbButton Button2
        {
            get
            {
                return this._button2;
            }
            set
            {
                this._button2 = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal StbButton button2
        {
            get { return this._button2; }
            set { this._button2 = value; }
        }

        /// <summary>
        /// Specify the type of button 3.
        /// </summary>
        private StbButton _button3;
        public StbButton Button3
        {
            get
            {
                return this._button3;
            }
            set
            {
                this._button3 = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal StbButton button3
        {
            get { return this._button3; }
            set { this._button3 = value; }
        }

        /// <summary>
        /// Specify the timeout(in second).
        /// </summary>
        private string _timeout;
        /// <summary>
        /// The timeout is a string, so a value such as "30" is sent as text; nothing here checks
        /// that it is numeric.
        /// </summary>
        public string Timeout
        {
            get
            {
                return this._timeout;
            }
            set
            {
                this._timeout = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string timeout
        {
            get { return string.IsNullOrEmpty(this._timeout) ? null : this._timeout; }
            set { this._timeout = value; }
        }

        /// <summary>
        /// Specify the Enable Key type, when selecting the item, must comply with the instruction in [Appendix 1: Hard Key List]
        /// </summary>
        private string _enableKeyType;
        public EnableKeyType EnableKeyType
        {
            get
            {
                // Decoded from the stored string on every read; the setter's
                // Common.ParseEnableKeyTypeToString decides which string goes on the wire for each
                // EnableKeyType value.
                return Common.ParseStringToEnableKeyType(this._enableKeyType);
            }
            set
            {
                this._enableKeyType = Common.ParseEnableKeyTypeToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal string enableKeyType
        {
            get { return string.IsNullOrEmpty(this._enableKeyType) ? null : this._enableKeyType; }
            set { this._enableKeyType = value; }
        }

        /// <summary>
        /// Specify the Hard Keys, when selecting the item, must comply with the instruction in [Appendix 1: Hard Key List]
        /// </summary>
        private string[] _hardKeyList;
        /// <summary>
        /// Common converts the whole array in both directions, and the getter returns a HardKey
        /// array built from the stored strings. Assigning into that array therefore does not change
        /// the request; set the property again instead.
        /// </summary>
        public HardKey[] HardKeyList
        {
            get
            {
                return Common.ParseStringListToHardKeyList(this._hardKeyList);
            }
            set
            {
                this._hardKeyList = Common.ParseHardKeyListToStringList(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal string[] hardKeyList
        {
            // There is no empty check for the array, so an empty but non-null array is serialized
            // and also makes PackJson send the object.
            get { return this._hardKeyList; }
            set { this._hardKeyList = value; }
        }

        /// <summary>
        /// Specify the style of signature box, It is available for the device without the signature function. Empty string indicates that the signature box will not displayed.
        /// </summary>
        private string _signatureBox;
        public SignatureBoxType SignatureBox
        {
            get
            {
                // An empty stored string makes signatureBox null, so the field is left out of the
                // request, which is the no-signature-box case from the summary.
                return Common.ParseStringToSignatureBoxType(this._signatureBox);
            }
            set
            {
                this._signatureBox = Common.ParseSignatureBoxTypeToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal string signatureBox
        {
            get { return string.IsNullOrEmpty(this._signatureBox) ? null : this._signatureBox; }
            set { this._signatureBox = value; }
        }

        /// <summary>
        /// Specify the style of continuous screen, when selecting the item, must comply with the instruction in [Appendix 2: Continuous Screen Types].
        /// </summary>
        private string _continuousScreen;
        public ContinuousScreen ContinuousScreen
        {
            get
            {
                // Like the other enum-backed settings, only the string form is kept, and it is
                // converted back on each read.
                return Common.ParseStringToContinuousScreen(this._continuousScreen);
            }
            set
            {
                this._continuousScreen = Common.ParseContinuousScreenToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal string continuousScreen
        {
            get { return string.IsNullOrEmpty(this._continuousScreen) ? null : this._continuousScreen; }
            set { this._continuousScreen = value; }
        }

        /// <summary>
        /// Specify the barcode name, when selecting the item, must comply with the instruction in [Appendix 3: Barcode Name].
        /// </summary>
        private string _barcodeName;
        public BarcodeName BarcodeName
        {
            get
            {
                // The chosen BarcodeName is held as its string form from
                // Common.ParseBarcodeNameToString and omitted from the JSON when that string is
                // empty.
                return Common.ParseStringToBarcodeName(this._barcodeName);
            }
            set
            {
                this._barcodeName = Common.ParseBarcodeNameToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 11)]
        internal string barcodeName
        {
            get { return string.IsNullOrEmpty(this._barcodeName) ? null : this._barcodeName; }
            set { this._barcodeName = value; }
        }

        /// <summary>
        /// Content of the barcode. This field cannot exceed 256 bytes and can only be number or capital letter.
        /// </summary>
        private string _barcodeData;
        public string BarcodeData
        {
            get
            {
                return this._barcodeData;
            }
            set
            {
                // Stored unchanged; the 256-byte and character rules in the summary are not
                // enforced here.
                this._barcodeData = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 12)]
        internal string barcodeData
        {
            get { return string.IsNullOrEmpty(this._barcodeData) ? null : this._barcodeData; }
            set { this._barcodeData = value; }
        }

        /// <summary>
        /// Specify the text as title of input bar. The maximum length is 25 bytes.
        /// </summary>
        private string _inputTextTitle;
        public string InputTextTitle
        {
            get
            {
                return this._inputTextTitle;
            }
            set
            {
                // Stored unchanged; the 25-byte limit is not checked by this class.
                this._inputTextTitle = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 13)]
        internal string inputTextTitle
        {
            get { return string.IsNullOrEmpty(this._inputTextTitle) ? null : this._inputTextTitle; }
            set { this._inputTextTitle = value; }
        }

        /// <summary>
        /// Specify the contents in the input bar. The maximum length is 25 bytes.
        /// </summary>
        private string _inputText;
        public InputTextType InputText
        {
            get
            {
                // Although the summary speaks of contents, this property is typed InputTextType
                // and round-trips through Common's InputTextType helpers.
                return Common.ParseStringToInputTextType(this._inputText);
            }
            set
            {
                this._inputText = Common.ParseInputTextTypeToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 14)]
        internal string inputText
        {
            get { return string.IsNullOrEmpty(this._inputText) ? null : this._inputText; }
            set { this._inputText = value; }
        }

        /// <summary>
        /// Specify the content type in the input bar, must comply with the instruction in [Appendix 4: Input Type]
        /// </summary>
        private string _inputType;
        public InputType InputType
        {
            get
            {
                return Common.ParseStringToInputType(this._inputType);
            }
            set
            {
                // The InputType value is turned into its string form at once, so later reads
                // return the parsed result of that string.
                this._inputType = Common.ParseInputTypeToString(value);
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 15)]
        internal string inputType
        {
            get { return string.IsNullOrEmpty(this._inputType) ? null : this._inputType; }
            set { this._inputType = value; }
        }

        /// <summary>
        /// Minimum length of input content.
        /// </summary>
        private string _minLength;
        /// <summary>
        /// Kept as a string and sent unchanged when non-empty; nothing here compares it with
        /// MaxLength or the input type.
        /// </summary>
        public string MinLength
        {
            get
            {
                return this._minLength;
            }
            set
            {
                this._minLength = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 16)]
        internal string minLength
        {
            get { return string.IsNullOrEmpty(this._minLength) ? null : this._minLength; }
            set { this._minLength = value; }
        }

        /// <summary>
        /// Maximum length of input content.
        /// </summary>
        private string _maxLength;
        /// <summary>
        /// Like MinLength, a plain string that is omitted from the JSON when empty.
        /// </summary>
        public string MaxLength
        {
            get
            {
                return this._maxLength;
            }
            set
            {
                this._maxLength = value;
            }
        }

        [DataMember(EmitDefaultValue = false, Order = 17)]
        internal string maxLength
        {
            get { return string.IsNullOrEmpty(this._maxLength) ? null : this._maxLength; }
            set { this._maxLength = value; }
        }

        /// <summary>
        /// Checks the serialized members in Order sequence and frames the whole object as soon as
        /// any one is non-null. Every branch passes the same object, so the order only decides
        /// which check ends the scan. Example: with only Timeout set to "30", the checks for title
        /// through button3 see null and timeout is non-null. PackFrame(this, "ShowTextBox") then
        /// serializes the object, and the empty members are omitted.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            // Each check reads the internal member, so an empty string counts as unset, the same
            // way the serializer treats it.
            if (this.title != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.text != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            // Buttons are checked by reference only, so any assigned StbButton counts as set.
            if (this.button1 != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.button2 != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.button3 != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.timeout != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.enableKeyType != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            // hardKeyList is the raw array, so an empty array passes this check and causes the
            // object to be framed.
            if (this.hardKeyList != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.signatureBox != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.continuousScreen != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.barcodeName != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.barcodeData != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.inputTextTitle != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.inputText != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.inputType != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.minLength != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            if (this.maxLength != null)
            {
                return tool.PackFrame(this, "ShowTextBox");
            }

            // Reached only when every member is null or empty; the command is framed with null in
            // place of this object, and what that produces depends on Tool.PackFrame.
            return tool.PackFrame(null, "ShowTextBox");
        }
    }
}
