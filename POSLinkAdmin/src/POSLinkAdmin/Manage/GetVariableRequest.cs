/*
 * Describes a GetVariable command: an optional EDC type, up to five variable names and an optional
 * multi-merchant object, packed into a request frame. Each public property shares a backing field
 * with a lowercase internal member that the data contract serializes in orders 1 to 7. String
 * members turn empty into null so they are omitted, while the multi-merchant member is passed
 * through as the object reference. PackJson sends the object only if some member is present.
 */
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using POSLinkCommon;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GetVariable Request
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("9C3F952B-06DC-4571-8751-147030371774")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GetVariableRequest : Request
    {
        /// <summary>
        /// The EDC type is held as the string that Common's converter produces; the variable names
        /// are kept exactly as set.
        /// </summary>
        string _edcType;
        string _variableName1;
        string _variableName2;
        string _variableName3;
        string _variableName4;
        string _variableName5;
        MultiMerchant _multiMerchant;

        public EdcType EdcType
        {
            get { return Common.ParseStringToEdcType(_edcType); }
            set { this._edcType = Common.ParseEdcTypeToString(value); }
        }

        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal string edcType
        {
            get
            {
                if (string.IsNullOrEmpty(_edcType))
                    return null;

                return _edcType;
            }
            set { _edcType = value; }
        }

        /// <summary>
        /// Variable Name 1
        /// </summary>
        public string VariableName1
        {
            get { return this._variableName1; }
            set { this._variableName1 = value; }
        }

        /// <summary>
        /// Names are independent slots. If only VariableName3 is set, names 1, 2, 4 and 5 are
        /// omitted and the output holds just variableName3; later names are not shifted into
        /// earlier slots.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal string variableName1
        {
            get
            {
                if (string.IsNullOrEmpty(_variableName1))
                    return null;

                return _variableName1;
            }
            set { _variableName1 = value; }
        }

        /// <summary>
        /// Variable Name 2
        /// </summary>
        public string VariableName2
        {
            get { return this._variableName2; }
            set { this._variableName2 = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal string variableName2
        {
            get
            {
                if (string.IsNullOrEmpty(_variableName2))
                    return null;

                return _variableName2;
            }
            set { _variableName2 = value; }
        }

        /// <summary>
        /// Variable Name 3
        /// </summary>
        public string VariableName3
        {
            get { return this._variableName3; }
            set { this._variableName3 = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal string variableName3
        {
            get
            {
                if (string.IsNullOrEmpty(_variableName3))
                    return null;

                return _variableName3;
            }
            set { _variableName3 = value; }
        }

        /// <summary>
        /// Variable Name 4
        /// </summary>
        public string VariableName4
        {
            get { return this._variableName4; }
            set { this._variableName4 = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal string variableName4
        {
            get
            {
                if (string.IsNullOrEmpty(_variableName4))
                    return null;

                return _variableName4;
            }
            set { _variableName4 = value; }
        }

        /// <summary>
        /// Variable Name 5
        /// </summary>
        public string VariableName5
        {
            get { return this._variableName5; }
            set { this._variableName5 = value; }
        }

        /// <summary>
        /// Order 6 is the last name slot, so one request carries at most five names.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal string variableName5
        {
            get
            {
                if (string.IsNullOrEmpty(_variableName5))
                    return null;

                return _variableName5;
            }
            set { _variableName5 = value; }
        }

        /// <summary>
        /// Multi Merchant
        /// </summary>
        public MultiMerchant MultiMerchant
        {
            get { return this._multiMerchant; }
            set { this._multiMerchant = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal MultiMerchant multiMerchant
        {
            // Unlike the string members, no emptiness check is made here; any non-null
            // MultiMerchant is emitted, whatever its own contents.
            get
            {
                return _multiMerchant;
            }
            set { _multiMerchant = value; }
        }

        /// <summary>
        /// Every branch packs the same object, so the tests only decide between sending a body and
        /// sending a null body, and their order does not matter.
        /// </summary>
        internal byte[] PackJson()
        {
            Tool joTool = new Tool();
            if (edcType != null)
                return joTool.PackFrame(this, "GetVariable");
            if (variableName1 != null)
                return joTool.PackFrame(this, "GetVariable");
            if (variableName2 != null)
                return joTool.PackFrame(this, "GetVariable");
            if (variableName3 != null)
                return joTool.PackFrame(this, "GetVariable");
            if (variableName4 != null)
                return joTool.PackFrame(this, "GetVariable");
            if (variableName5 != null)
                return joTool.PackFrame(this, "GetVariable");
            // Example: with only MultiMerchant set, the six string tests fail and this test alone
            // sends the object.
            if (multiMerchant != null)
                return joTool.PackFrame(this, "GetVariable");
            // Reached only when the EDC type and all five names are null or empty and no
            // MultiMerchant is set.
            return joTool.PackFrame(null, "GetVariable");
        }
    }
}
