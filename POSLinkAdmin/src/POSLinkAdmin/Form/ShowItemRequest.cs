/*
 * Gathers the optional fields of a line-item display and packs them into a "ShowItem" frame.
 * String and enum-string fields go through internal twins that turn empty into null. The
 * ItemDetail and index arrays pass through unchanged and are left out only when null. Enum-typed
 * properties convert to their wire string through Common when set and parse back when read.
 * PackJson sends this object as the body once any twin is non-null, and a null body otherwise.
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
    /// Line-item display request: title, tax and total lines, item details and an action on items
    /// addressed by index.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("AA962DE1-B057-48FE-80CC-B9BB9B6950A5")]
    [DataContract]
    public class ShowItemRequest: Request
    {
        private string _title;
        private string _textPushedMode;
        private string _taxLine;
        private string _totalLine;
        /// <summary>
        /// The arrays are kept exactly as given. The code here never inspects or filters their
        /// elements.
        /// </summary>
        private ItemDetail[] _itemDetails;
        private string _lineItemAction;
        private string _itemIndex;
        private string[] _itemIndices;
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=1)]
        internal string title
        {
            get {
                // A title of "" reads as null here. It neither appears in the JSON nor causes
                // PackJson to send a body.
                if (String.IsNullOrEmpty(_title)) {
                    return null;
                }
                else {
                    return _title;
                }
            }
            set { _title = value; }
        }

        public TextPushedMode TextPushedMode
        {
            // The enum is not kept. The stored string is parsed again on each read.
            get { return Common.ParseStringToTextPushedMode(_textPushedMode); }
            set { _textPushedMode = Common.ParseTextPushedModeToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=2)]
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
            // Stores raw text, so a value written through the twin is what the public getter
            // parses later.
            set { _textPushedMode = value; }
        }

        public string TaxLine
        {
            get { return _taxLine; }
            set { _taxLine = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=3)]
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

        [DataMember(EmitDefaultValue=false, Order=4)]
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

        /// <summary>
        /// The array is handed over by reference, so changes the caller makes to it before packing
        /// appear in the sent JSON.
        /// </summary>
        public ItemDetail[] ItemDetails
        {
            get { return _itemDetails; }
            set { _itemDetails = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=5)]
        internal ItemDetail[] itemDetails
        {
            // This twin returns the same array object as ItemDetails. Assigning through either
            // property replaces the array for both.
            get { return _itemDetails; }
            set { _itemDetails = value; }
        }

        public LineItemAction LineItemAction
        {
            // LineItemAction follows the same pattern: converted to a string when set and parsed
            // back when read.
            get { return Common.ParseStringToLineItemAction(_lineItemAction); }
            set { _lineItemAction = Common.ParseLineItemActionToString(value); }
        }

        [DataMember(EmitDefaultValue=false, Order=6)]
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
            set { _lineItemAction = value; }
        }

        /// <summary>
        /// Single index kept alongside ItemIndices; both are serialized when set, and nothing here
        /// stops a caller from filling both.
        /// </summary>
        [Obsolete()]
        public string ItemIndex
        {
            get { return _itemIndex; }
            set { _itemIndex = value; }
        }

        [DataMember(EmitDefaultValue=false, Order=7)]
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
            // Returns the array itself, so a caller can change its elements after setting it and
            // before PackJson runs.
            get { return _itemIndices; }
            set { _itemIndices = value; }
        }

        /// <summary>
        /// Only null leaves the array out; an empty array is not null, so it is still written and
        /// also makes PackJson send a body.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=8)]
        internal string[] itemIndices
        {
            get { return _itemIndices; }
            set { _itemIndices = value; }
        }


        /// <summary>
        /// Builds the "ShowItem" frame; any set field makes the whole object the body.
        /// </summary>
        internal byte[] PackJson()
        {
            // A new Tool is created on each call, and nothing is cached on the object.
            Tool tool = new Tool();
            if (title != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            if (textPushedMode != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            if (taxLine != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            if (totalLine != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            // Example: with ItemDetails = new ItemDetail[0] and nothing else set, the first four
            // checks find null. This check then sees a non-null array and returns the object as
            // the body.
            if (itemDetails != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            if (lineItemAction != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            // ItemIndex is marked Obsolete, but PackJson still reads its twin and sends a body
            // when it is set.
            if (itemIndex != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            if (itemIndices != null) {
                return tool.PackFrame(this, "ShowItem");
            }

            // All fields null or empty gives a frame without a body.
            return tool.PackFrame(null, "ShowItem");
        }
    }
}
