/*
 * Collects the optional parts of a button dialog and packs them into a "ShowDialog" frame. String
 * fields follow a pattern: a public property, a private field, and an internal twin that turns
 * empty into null for the DataContract serializer. The four SdButton fields are returned unchanged
 * by both the public property and its twin, with no empty test. Enum-typed properties keep the
 * string that Common gives for their value. PackJson sends the whole object as the body once any
 * twin is non-null, and a null body otherwise.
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
    /// Dialog request with up to four buttons. Buttons are objects, not strings, so they are
    /// serialized as nested members and skipped only when null.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("26652C64-3E22-429B-A355-67C5AF28EB9E")]
    [DataContract]
    public class ShowDialogRequest: Request
    {
        private string _title;
        /// <summary>
        /// The button slots are independent. Button2 can be set while Button1 is null, and only the
        /// set slots are written, each at its own Order from 2 to 5.
        /// </summary>
        private SdButton _button1;
        private SdButton _button2;
        private SdButton _button3;
        private SdButton _button4;
        private string _timeout;
        private string _continuousScreen;
        private string _pinpadType;
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=1)]
        internal string title
        {
            get {
                // A title of "" reads back as null here. So Title = "" with no other field set
                // produces the frame without a body.
                if (String.IsNullOrEmpty(_title)) {
                    return null;
                }
                else {
                    return _title;
                }
            }
            set { _title = value; }
        }

        public SdButton Button1
        {
            get { return _button1; }
            set { _button1 = value; }
        }

        /// <summary>
        /// No empty-to-null step here: a button that is set is always emitted, whatever its own
        /// fields hold.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=2)]
        internal SdButton button1
        {
            // The public property and this twin read and write one field, so assigning through
            // either replaces the button for both.
            get { return _button1; }
            set { _button1 = value; }
        }

        public SdButton Button2
        {
            get { return _button2; }
            set { _button2 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=3)]
        internal SdButton button2
        {
            get { return _button2; }
            set { _button2 = value; }
        }

        public SdButton Button3
        {
            get { return _button3; }
            set { _button3 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=4)]
        internal SdButton button3
        {
            get { return _button3; }
            set { _button3 = value; }
        }

        public SdButton Button4
        {
            get { return _button4; }
            set { _button4 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
        internal SdButton button4
        {
            get { return _button4; }
            set { _button4 = value; }
        }

        public string Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=6)]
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
            // The enum is turned into its string at set time. The twin below sees only that
            // string, and the public getter parses it back on each read.
            set { _continuousScreen = Common.ParseContinuousScreenToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=7)]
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
            // Stores raw text that the public ContinuousScreen getter later parses.
            set { _continuousScreen = value; }
        }

        public PinpadType PinpadType
        {
            get { return Common.ParseStringToPinpadType(_pinpadType); }
            set { _pinpadType = Common.ParsePinpadTypeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=8)]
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
        /// Builds the "ShowDialog" frame. A single set button or string field is enough for the
        /// whole object to be sent.
        /// </summary>
        internal byte[] PackJson()
        {
            // A new Tool is created on each call, and PackJson keeps no state between calls.
            Tool tool = new Tool();
            if (title != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            // A non-null button counts as set even if all of its own members are empty.
            if (button1 != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            if (button2 != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            if (button3 != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            if (button4 != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            // Example: with Title = "", all four buttons null and Timeout = "10", the first five
            // checks find null, and this branch returns with the object as the body.
            if (timeout != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            if (continuousScreen != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            if (pinpadType != null) {
                return tool.PackFrame(this, "ShowDialog");
            }

            // All fields null or empty gives a frame without a body.
            return tool.PackFrame(null, "ShowDialog");
        }
    }
}
