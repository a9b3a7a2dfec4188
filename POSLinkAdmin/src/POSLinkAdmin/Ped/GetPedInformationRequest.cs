/*
 * Holds the key type and key slot for a GetPedInformation command and packs them into a frame.
 * KeyType is stored as the string from ParseKeyTypeToString, and KeySlot is stored as given. The
 * internal lowercase members are the serialized contract and turn empty strings into null so they
 * are omitted. PackJson frames the object when either member is set, and frames null otherwise.
 */
using POSLinkAdmin.Const;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// GetPedInformation Request
    /// </summary>
    [ComVisible(true)]
    [Guid("F2603254-CE56-4C38-B183-1328FE9EDC5C")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class GetPedInformationRequest : Request
    {

        #region Properties

        /// <summary>
        /// String form of KeyType, shared with the keyType data member. Writing keyType directly
        /// bypasses the enum conversion.
        /// </summary>
        private string _keyType;

        /// <summary>
        /// Key Type
        /// </summary>
        public KeyType KeyType
        {
            get
            {
                return (KeyType)POSLinkCommon.Common.ParseStringToKeyType(_keyType);
            }
            set
            {
                _keyType = POSLinkCommon.Common.ParseKeyTypeToString((KeyType)value);
            }
        }
        #endregion

        [DataMember(Name = "keyType", EmitDefaultValue = false, Order = 1)]
        internal string keyType { get { return (string.IsNullOrEmpty(_keyType)) ? null : _keyType; } set { _keyType = value; } }

        #region Properties

        private string _keySlot;

        /// <summary>
        /// Key Slot
        /// </summary>
        public string KeySlot { get { return _keySlot; } set { _keySlot = value; } }

        #endregion

        [DataMember(Name = "keySlot", EmitDefaultValue = false, Order = 2)]
        internal string keySlot { get { return (string.IsNullOrEmpty(_keySlot)) ? null : _keySlot; } set { _keySlot = value; } }

        internal byte[] PackJson()
        {
            Tool tool = new Tool();

            // Both checks pass the same object, so their order does not matter. With both members
            // empty, the frame carries null under GetPedInformation.
            if (keyType != null) return tool.PackFrame(this, "GetPedInformation");

            if (keySlot != null) return tool.PackFrame(this, "GetPedInformation");

            return tool.PackFrame(null, "GetPedInformation");
        }
    }
}
