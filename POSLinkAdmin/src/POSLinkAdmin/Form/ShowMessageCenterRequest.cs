/*
 * Holds the optional title, messages, timeout, pinpad type and icon name of a message-center
 * prompt, and packs them into a "ShowMessageCenter" frame. Each public property writes a private
 * string. An internal lower-case twin reads that string, turns empty into null, and is the member
 * the DataContract serializer writes, in Order 1 to 6. PinpadType is the only enum-typed property;
 * it keeps the string that Common gives for its value. PackJson passes this object as the body
 * once any twin is non-null, and null otherwise.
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
    /// Message-center request with a title, two message lines, a timeout, pinpad type and icon
    /// name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("5A792330-A3E4-43B6-8973-BAC1AB703DFC")]
    [DataContract]
    public class ShowMessageCenterRequest: Request
    {
        /// <summary>
        /// Every field starts null, and each twin treats null and "" the same way.
        /// </summary>
        private string _title;
        private string _message1;
        private string _message2;
        private string _timeout;
        private string _pinpadType;
        private string _iconName;
        public string Title
        {
            // Returns exactly what was set, "" included. Only the twin maps empty to null.
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Empty strings become null so the field is left out of the JSON; an empty value cannot be
        /// told apart from an unset one.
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

        public string Message1
        {
            get { return _message1; }
            set { _message1 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=2)]
        internal string message1
        {
            get {
                if (String.IsNullOrEmpty(_message1)) {
                    return null;
                }
                else {
                    return _message1;
                }
            }
            set { _message1 = value; }
        }

        public string Message2
        {
            get { return _message2; }
            set { _message2 = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=3)]
        internal string message2
        {
            get {
                if (String.IsNullOrEmpty(_message2)) {
                    return null;
                }
                else {
                    return _message2;
                }
            }
            set { _message2 = value; }
        }

        /// <summary>
        /// Timeout is sent as the raw string set by the caller, with no parsing.
        /// </summary>
        public string Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=4)]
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

        public PinpadType PinpadType
        {
            // The stored string is parsed on every read, and the enum value itself is not kept.
            get { return Common.ParseStringToPinpadType(_pinpadType); }
            // If Common.ParsePinpadTypeToString returns null or "", the pinpadType twin reads null
            // and the key is dropped.
            set { _pinpadType = Common.ParsePinpadTypeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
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
            // Stores raw text that the public getter later parses.
            set { _pinpadType = value; }
        }

        public string IconName
        {
            get { return _iconName; }
            set { _iconName = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=6)]
        internal string iconName
        {
            get {
                if (String.IsNullOrEmpty(_iconName)) {
                    return null;
                }
                else {
                    return _iconName;
                }
            }
            set { _iconName = value; }
        }


        /// <summary>
        /// Builds the "ShowMessageCenter" frame. The checks all return the same frame, so
        /// reordering them changes nothing.
        /// </summary>
        internal byte[] PackJson()
        {
            // A new Tool is created on each call. PackJson keeps nothing between calls and can be
            // run again after fields change.
            Tool tool = new Tool();
            if (title != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            if (message1 != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            if (message2 != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            if (timeout != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            if (pinpadType != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            // Example: with IconName set to a non-empty name and the other five fields empty, the
            // first five checks find null and this branch returns the object as the body.
            if (iconName != null) {
                return tool.PackFrame(this, "ShowMessageCenter");
            }

            // All six fields null or empty gives a frame without a body.
            return tool.PackFrame(null, "ShowMessageCenter");
        }
    }
}
