/*
 * Holds the optional fields of a dialog-form command and packs them into a "ShowDialogForm" frame.
 * Each public property writes a private string field. Its lower-case internal twin reads the same
 * field, turns empty into null, and is the member the DataContract serializer writes, in Order 1
 * to 13. Enum-typed properties store the string that Common's converters give for the value and
 * parse it again on each read. Fields can be set in any order, because PackJson reads them only
 * when it is called. PackJson checks the twins in turn: it hands this object to Tool.PackFrame as
 * soon as one is non-null, and passes null when none is.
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
    /// Dialog-form request with a title, up to four labels, each with its own display property, a
    /// button type and a timeout. Every field is optional and is held as a string so it can be left
    /// out of the JSON.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("A6158A67-B748-4CE2-B0AC-16BBA672AE1D")]
    [DataContract]
    public class ShowDialogFormRequest: Request
    {
        /// <summary>
        /// All thirteen backing fields are strings, including those behind the enum-typed
        /// properties, so one null-or-empty test in each twin decides whether that member is
        /// written. Each field stays null until a setter runs.
        /// </summary>
        private string _title;
        private string _label1;
        private string _label1Property;
        private string _label2;
        private string _label2Property;
        private string _label3;
        private string _label3Property;
        private string _label4;
        private string _label4Property;
        /// <summary>
        /// This field holds the string form of ButtonType, not the enum. The internal buttonType
        /// setter can also store raw text here, and the public getter then parses that text.
        /// </summary>
        private string _buttonType;
        private string _timeout;
        private string _continuousScreen;
        private string _pinpadType;
        public string Title
        {
            // Returns the raw field. A title set to "" reads back as "" here, even though the
            // serialized twin reports null for it.
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Returns null for an empty title so the key is omitted rather than sent blank; the same
        /// rule holds for every string twin in this class.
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
            // The twin's setter stores the value as given, empty string included. Only the getter
            // applies the empty-to-null rule.
            set { _title = value; }
        }

        public string Label1
        {
            get { return _label1; }
            set { _label1 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=2)]
        internal string label1
        {
            // A label made only of spaces is not empty. For example, Label1 = " " is returned as "
            // ", is written to the JSON, and makes PackJson send a body.
            get {
                if (String.IsNullOrEmpty(_label1)) {
                    return null;
                }
                else {
                    return _label1;
                }
            }
            set { _label1 = value; }
        }

        /// <summary>
        /// Label properties are converted to and from their wire strings through Common, so an enum
        /// value set here is read back after a round trip through the string.
        /// </summary>
        public LabelProperty Label1Property
        {
            // Parsing runs on every read. The result is whatever Common.ParseStringToLabelProperty
            // makes of the stored text, and that includes the case where the field is still null.
            get { return Common.ParseStringToLabelProperty(_label1Property); }
            // Conversion happens once, when the value is set. If ParseLabelPropertyToString
            // returns null or "", label1Property reads null and the key is dropped.
            set { _label1Property = Common.ParseLabelPropertyToString(value); }
        }

        /// <summary>
        /// Order=3 places each label's property directly after its label. The output therefore
        /// alternates label1, label1Property, label2, label2Property, and so on up to Order 9.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=3)]
        internal string label1Property
        {
            get {
                if (String.IsNullOrEmpty(_label1Property)) {
                    return null;
                }
                else {
                    return _label1Property;
                }
            }
            set { _label1Property = value; }
        }

        public string Label2
        {
            get { return _label2; }
            set { _label2 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=4)]
        internal string label2
        {
            get {
                if (String.IsNullOrEmpty(_label2)) {
                    return null;
                }
                else {
                    return _label2;
                }
            }
            set { _label2 = value; }
        }

        public LabelProperty Label2Property
        {
            get { return Common.ParseStringToLabelProperty(_label2Property); }
            set { _label2Property = Common.ParseLabelPropertyToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
        internal string label2Property
        {
            get {
                if (String.IsNullOrEmpty(_label2Property)) {
                    return null;
                }
                else {
                    return _label2Property;
                }
            }
            set { _label2Property = value; }
        }

        public string Label3
        {
            get { return _label3; }
            set { _label3 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=6)]
        internal string label3
        {
            get {
                if (String.IsNullOrEmpty(_label3)) {
                    return null;
                }
                else {
                    return _label3;
                }
            }
            set { _label3 = value; }
        }

        public LabelProperty Label3Property
        {
            get { return Common.ParseStringToLabelProperty(_label3Property); }
            set { _label3Property = Common.ParseLabelPropertyToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=7)]
        internal string label3Property
        {
            get {
                if (String.IsNullOrEmpty(_label3Property)) {
                    return null;
                }
                else {
                    return _label3Property;
                }
            }
            set { _label3Property = value; }
        }

        public string Label4
        {
            get { return _label4; }
            set { _label4 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=8)]
        internal string label4
        {
            get {
                if (String.IsNullOrEmpty(_label4)) {
                    return null;
                }
                else {
                    return _label4;
                }
            }
            set { _label4 = value; }
        }

        public LabelProperty Label4Property
        {
            get { return Common.ParseStringToLabelProperty(_label4Property); }
            set { _label4Property = Common.ParseLabelPropertyToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=9)]
        internal string label4Property
        {
            get {
                if (String.IsNullOrEmpty(_label4Property)) {
                    return null;
                }
                else {
                    return _label4Property;
                }
            }
            set { _label4Property = value; }
        }

        public ButtonType ButtonType
        {
            // ButtonType is parsed back from its stored string on each read, so it reports only
            // what the conversion round trip keeps.
            get { return Common.ParseStringToButtonType(_buttonType); }
            set { _buttonType = Common.ParseButtonTypeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=10)]
        internal string buttonType
        {
            get {
                if (String.IsNullOrEmpty(_buttonType)) {
                    return null;
                }
                else {
                    return _buttonType;
                }
            }
            set { _buttonType = value; }
        }

        /// <summary>
        /// Timeout is passed through as text with no range or number check; whatever is set, unless
        /// empty, goes to the terminal as is.
        /// </summary>
        public string Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=11)]
        internal string timeout
        {
            get {
                if (String.IsNullOrEmpty(_timeout)) {
                    return null;
                }
                else {
                    return _timeout;
                }
            }
            set { _timeout = value; }
        }

        public ContinuousScreen ContinuousScreen
        {
            get { return Common.ParseStringToContinuousScreen(_continuousScreen); }
            set { _continuousScreen = Common.ParseContinuousScreenToString(value); }
        }

        /// <summary>
        /// continuousScreen and pinpadType are written last, at Order 12 and 13, after timeout.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=12)]
        internal string continuousScreen
        {
            get {
                if (String.IsNullOrEmpty(_continuousScreen)) {
                    return null;
                }
                else {
                    return _continuousScreen;
                }
            }
            set { _continuousScreen = value; }
        }

        public PinpadType PinpadType
        {
            get { return Common.ParseStringToPinpadType(_pinpadType); }
            set { _pinpadType = Common.ParsePinpadTypeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=13)]
        internal string pinpadType
        {
            get {
                if (String.IsNullOrEmpty(_pinpadType)) {
                    return null;
                }
                else {
                    return _pinpadType;
                }
            }
            set { _pinpadType = value; }
        }


        /// <summary>
        /// Builds the "ShowDialogForm" frame. Every check returns the same frame with this object
        /// as body, so the chain only decides between a full body and none.
        /// </summary>
        internal byte[] PackJson()
        {
            // A new Tool is created on each call, and nothing from it is kept on the object.
            // PackJson can therefore be called again after fields change.
            Tool tool = new Tool();
            // Example: with only Timeout = "30" set, the ten checks before the timeout check find
            // null, and that branch returns PackFrame(this, ...). The body still carries the whole
            // object, but EmitDefaultValue=false leaves out its null twins.
            if (title != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label1 != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label1Property != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label2 != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label2Property != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label3 != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label3Property != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label4 != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (label4Property != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (buttonType != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (timeout != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (continuousScreen != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            if (pinpadType != null) {
                return tool.PackFrame(this, "ShowDialogForm");
            }

            // Reached only when all thirteen fields are null or empty; the frame is sent without a
            // body.
            return tool.PackFrame(null, "ShowDialogForm");
        }
    }
}
