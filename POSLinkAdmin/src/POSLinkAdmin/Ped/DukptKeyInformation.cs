/*
 * Carries one DUKPT key's slot, Ksn and Kcv as a data-contract object, described in its summary as
 * nested within GetPedInformation. Each public property writes a private string, and the matching
 * lowercase member is what serialization uses. That member reports an empty string as null, so the
 * key is left out.
 */
using POSLinkCommon;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Ped
{
    /// <summary>
    /// GetPedInformation nested class
    /// </summary>
    [ComVisible(true)]
    [Guid("D5AB4068-1EEA-4C4F-A9D7-A7B8295A723B")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [DataContract]
    public class DukptKeyInformation
    {

        #region Properties

        private string _keySlot;

        /// <summary>
        /// Key Slot
        /// </summary>
        public string KeySlot { get { return _keySlot; } set { _keySlot = value; } }

        #endregion

        /// <summary>
        /// Orders 1 to 3 fix the written member order as keySlot, ksn, kcv.
        /// </summary>
        [DataMember(Name = "keySlot", EmitDefaultValue = false, Order = 1)]
        internal string keySlot { get { return (string.IsNullOrEmpty(_keySlot)) ? null : _keySlot; } set { _keySlot = value; } }

        #region Properties

        private string _ksn;

        /// <summary>
        /// Ksn
        /// </summary>
        public string Ksn { get { return _ksn; } set { _ksn = value; } }

        #endregion

        [DataMember(Name = "ksn", EmitDefaultValue = false, Order = 2)]
        internal string ksn { get { return (string.IsNullOrEmpty(_ksn)) ? null : _ksn; } set { _ksn = value; } }

        #region Properties

        private string _kcv;

        /// <summary>
        /// Kcv
        /// </summary>
        public string Kcv { get { return _kcv; } set { _kcv = value; } }

        #endregion

        [DataMember(Name = "kcv", EmitDefaultValue = false, Order = 3)]
        internal string kcv { get { return (string.IsNullOrEmpty(_kcv)) ? null : _kcv; } set { _kcv = value; } }

    }
}
