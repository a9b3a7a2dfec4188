/*
 * Holds the optional parts of a message screen and packs them into a "ShowMessage" frame. These
 * parts are display text, tax and total lines, an image, and a line-item action with item indexes.
 * Each public property writes a private field. The string twins turn empty into null, while the
 * index-array twin is passed through and dropped only when null. Enum-typed properties keep the
 * string Common converts them to and parse it back on read. The DataContract serializer writes the
 * twins in Order 1 to 11, and PackJson sends this object as the body once any twin is non-null, or
 * a null body if none is.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using POSLinkCommon;
using POSLinkCore;
using POSLinkAdmin.Util;
using POSLinkAdmin.Const;

namespace POSLinkAdmin.Form
{
    /// <summary>
    /// Message request that mixes display text, line-item totals, an image and item actions in one
    /// command.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("C49FECDE-B4B1-4927-8A76-A97D43DB544B")]
    [DataContract]
    public class ShowMessageRequest: Request
    {
        /// <summary>
        /// The class keeps ten string fields and one string array. The enum-typed properties
        /// TextPushedMode and LineItemAction are also stored as strings.
        /// </summary>
        private string _title;
        private string _displayMessage1;
        private string _displayMessage2;
        private string _textPushedMode;
        private string _taxLine;
        private string _totalLine;
        private string _imageName;
        private string _imageDescription;
        private string _lineItemAction;
        private string _itemIndex;
        private string[] _itemIndices;
        public string Title
        {
            // Returns the raw field. Title = "" reads back as "" here but as null through the
            // twin.
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Returns null for an empty title so EmitDefaultValue=false leaves out the key; each
        /// string twin below follows the same rule.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=1)]
        internal string title
        {
            get {
                if (String.IsNullOrEmpty(_title)) {
                    return null;
                }
                else {
                    return _title;
                }
            }
            set { _title = value; }
        }

        public string DisplayMessage1
        {
            get { return _displayMessage1; }
            set { _displayMessage1 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=2)]
        internal string displayMessage1
        {
            get {
                // Spaces are not empty. DisplayMessage1 = " " is returned as " ", is written, and
                // makes PackJson send a body.
                if (String.IsNullOrEmpty(_displayMessage1)) {
                    return null;
                }
                else {
                    return _displayMessage1;
                }
            }
            set { _displayMessage1 = value; }
        }

        public string DisplayMessage2
        {
            get { return _displayMessage2; }
            set { _displayMessage2 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=3)]
        internal string displayMessage2
        {
            get {
                if (String.IsNullOrEmpty(_displayMessage2)) {
                    return null;
                }
                else {
                    return _displayMessage2;
                }
            }
            set { _displayMessage2 = value; }
        }

        /// <summary>
        /// Stored as its wire string; the getter parses it back on each read.
        /// </summary>
        public TextPushedMode TextPushedMode
        {
            get { return Common.ParseStringToTextPushedMode(_textPushedMode); }
            // Conversion runs once, when the value is set. If it yields null or "", the twin reads
            // null and TextPushedMode is left out.
            set { _textPushedMode = Common.ParseTextPushedModeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=4)]
        internal string textPushedMode
        {
            get {
                if (String.IsNullOrEmpty(_textPushedMode)) {
                    return null;
                }
                else {
                    return _textPushedMode;
                }
            }
            set { _textPushedMode = value; }
        }

        public string TaxLine
        {
            get { return _taxLine; }
            set { _taxLine = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
        internal string taxLine
        {
            get {
                if (String.IsNullOrEmpty(_taxLine)) {
                    return null;
                }
                else {
                    return _taxLine;
                }
            }
            set { _taxLine = value; }
        }

        public string TotalLine
        {
            get { return _totalLine; }
            set { _totalLine = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=6)]
        internal string totalLine
        {
            get {
                if (String.IsNullOrEmpty(_totalLine)) {
                    return null;
                }
                else {
                    return _totalLine;
                }
            }
            set { _totalLine = value; }
        }

        public string ImageName
        {
            // ImageName and ImageDescription are independent, and either one is sent without the
            // other.
            get { return _imageName; }
            set { _imageName = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=7)]
        internal string imageName
        {
            get {
                if (String.IsNullOrEmpty(_imageName)) {
                    return null;
                }
                else {
                    return _imageName;
                }
            }
            set { _imageName = value; }
        }

        public string ImageDescription
        {
            get { return _imageDescription; }
            set { _imageDescription = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=8)]
        internal string imageDescription
        {
            get {
                if (String.IsNullOrEmpty(_imageDescription)) {
                    return null;
                }
                else {
                    return _imageDescription;
                }
            }
            set { _imageDescription = value; }
        }

        public LineItemAction LineItemAction
        {
            // LineItemAction is parsed from its stored string on each read, in the same way as
            // TextPushedMode.
            get { return Common.ParseStringToLineItemAction(_lineItemAction); }
            set { _lineItemAction = Common.ParseLineItemActionToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=9)]
        internal string lineItemAction
        {
            get {
                if (String.IsNullOrEmpty(_lineItemAction)) {
                    return null;
                }
                else {
                    return _lineItemAction;
                }
            }
            // Stores raw text, and the public getter parses whatever was put here.
            set { _lineItemAction = value; }
        }

        /// <summary>
        /// Single index kept alongside ItemIndices; both are written when set.
        /// </summary>
        [Obsolete()]
        public string ItemIndex
        {
            get { return _itemIndex; }
            // The property is marked Obsolete, yet it is still serialized at Order 10 and still
            // checked in PackJson.
            set { _itemIndex = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=10)]
        internal string itemIndex
        {
            get {
                if (String.IsNullOrEmpty(_itemIndex)) {
                    return null;
                }
                else {
                    return _itemIndex;
                }
            }
            set { _itemIndex = value; }
        }

        public string[] ItemIndices
        {
            // Returns the array itself, so changes to its elements after setting appear in the
            // next PackJson.
            get { return _itemIndices; }
            set { _itemIndices = value; }
        }

        /// <summary>
        /// Only null leaves the array out; an empty array is still serialized and counts as a set
        /// field in PackJson.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=11)]
        internal string[] itemIndices
        {
            get { return _itemIndices; }
            set { _itemIndices = value; }
        }


        /// <summary>
        /// Builds the "ShowMessage" frame; the first set field found sends the whole object, so the
        /// order of checks does not change the output.
        /// </summary>
        internal byte[] PackJson()
        {
            // A new Tool is created on each call, and nothing is cached on the object.
            Tool tool = new Tool();
            if (title != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (displayMessage1 != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (displayMessage2 != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (textPushedMode != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (taxLine != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            // Example: with only TotalLine = "5.00" set, the five checks above find null and this
            // one returns the object as the body. The other ten twins are null and are left out.
            if (totalLine != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (imageName != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (imageDescription != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (lineItemAction != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            // The obsolete index still counts as a set field here, so setting it alone is enough
            // for a body.
            if (itemIndex != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            if (itemIndices != null) {
                return tool.PackFrame(this, "ShowMessage");
            }

            // All eleven fields null or empty gives a frame without a body.
            return tool.PackFrame(null, "ShowMessage");
        }
    }
}
