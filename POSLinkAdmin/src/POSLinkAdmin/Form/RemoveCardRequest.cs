/*
 * Builds a RemoveCard request from five optional settings and turns it into bytes for sending.
 * Each setting is kept as a string in a private field that two properties share: a public one for
 * callers and an internal, serialized one emitted in the given Order. The internal getters turn an
 * empty string into null, so with EmitDefaultValue=false an empty setting is left out of the
 * output. ContinuousScreen and PinpadType are held in string form and converted by Common helpers
 * on every get and set. PackJson is called once the settings are filled in.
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
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("75DF37B3-F2C2-4754-966B-01691E58946E")]
    [DataContract]
    public class RemoveCardRequest: Request
    {
        /// <summary>
        /// Each backing field is shared by a public and an internal property, and both null and ""
        /// mean the setting is unset.
        /// </summary>
        private string _message1;
        private string _message2;
        private string _continuousScreen;
        private string _pinpadType;
        private string _icon;
        public string Message1
        {
            get { return _message1; }
            set { _message1 = value; }
        }

        /// <summary>
        /// The setter writes the same field as Message1. Only the getter maps "" to null, so the
        /// serializer skips an empty message.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=1)]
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

        [DataMember(EmitDefaultValue=false, Order=2)]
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

        public ContinuousScreen ContinuousScreen
        {
            // Converted from the stored string on every read, so the value returned for an unset
            // field is whatever Common.ParseStringToContinuousScreen gives for null.
            get { return Common.ParseStringToContinuousScreen(_continuousScreen); }
            set { _continuousScreen = Common.ParseContinuousScreenToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=3)]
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

        [DataMember(EmitDefaultValue=false, Order=4)]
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

        public string Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
        internal string icon
        {
            get {
                if (String.IsNullOrEmpty(_icon)) {
                    return null;
                }
                else {
                    return _icon;
                }
            }
            set { _icon = value; }
        }


        /// <summary>
        /// Checks the five serialized properties in order and packs the whole object under
        /// "RemoveCard" at the first one that is not null. The field that matched does not change
        /// the output. For example, with only Icon set to "x", the first four checks fail and the
        /// fifth packs this.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool tool = new Tool();
            if (message1 != null) {
                return tool.PackFrame(this, "RemoveCard");
            }

            if (message2 != null) {
                return tool.PackFrame(this, "RemoveCard");
            }

            if (continuousScreen != null) {
                return tool.PackFrame(this, "RemoveCard");
            }

            if (pinpadType != null) {
                return tool.PackFrame(this, "RemoveCard");
            }

            if (icon != null) {
                return tool.PackFrame(this, "RemoveCard");
            }

            // Reached only when all five settings are null or empty, so null is passed in place of
            // this object.
            return tool.PackFrame(null, "RemoveCard");
        }
    }
}
