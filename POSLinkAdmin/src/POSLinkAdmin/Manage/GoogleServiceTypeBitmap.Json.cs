/*
 * Holds ten independent service flags for Google Smart Tap as booleans, each with a public
 * property and a lowercase internal twin over one field. The twins are data members with
 * EmitDefaultValue off, so only flags set to true appear in the serialized object, in their Order
 * sequence. The class has no packing method of its own; it is serialized as the service type
 * member of GoogleSmartTap.
 */
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace POSLinkAdmin.Manage
{
    /// <summary>
    /// GoogleServiceTypeBitmap
    /// </summary>
    [DataContract]
    [ComVisible(true)]
    [Guid("85B69CAE-1FD1-41B3-934F-D12B260D1AFF")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GoogleServiceTypeBitmap
    {
        /// <summary>
        /// Each field starts false and stays false unless set. The class enforces no relation
        /// between flags, so AllServices and Ppse may both be true, and both will be emitted.
        /// </summary>
        bool _allServices;
        bool _allServicesExceptPpse;
        bool _ppse;
        bool _loyalty;
        bool _offer;
        bool _giftCard1;
        bool _privateLabelCard;
        bool _cloudBasedWallet;
        bool _mobileMarketingPlatform;
        bool _walletCustomer;

        /// <summary>
        /// All Services
        /// </summary>
        public bool AllServices
        {
            // COM clients see the public property through the AutoDual class interface. The
            // internal twin is hidden from COM and exists for the serializer.
            get { return this._allServices; }
            set { this._allServices = value; }
        }

        /// <summary>
        /// False is the default for bool, so with EmitDefaultValue off a false flag is left out
        /// entirely rather than written as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 1)]
        internal bool allServices
        {
            get { return _allServices; }
            set { _allServices = value; }
        }

        /// <summary>
        /// All Services Except PPSE
        /// </summary>
        public bool AllServicesExceptPpse
        {
            get { return this._allServicesExceptPpse; }
            set { this._allServicesExceptPpse = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 2)]
        internal bool allServicesExceptPpse
        {
            get { return _allServicesExceptPpse; }
            set { _allServicesExceptPpse = value; }
        }

        /// <summary>
        /// PPSE
        /// </summary>
        public bool Ppse
        {
            get { return this._ppse; }
            set { this._ppse = value; }
        }

        /// <summary>
        /// Example: with only Ppse and Loyalty set, the output holds ppse and then loyalty,
        /// following Orders 3 and 4, and nothing else.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)]
        internal bool ppse
        {
            get { return _ppse; }
            set { _ppse = value; }
        }

        /// <summary>
        /// Loyalty
        /// </summary>
        public bool Loyalty
        {
            get { return this._loyalty; }
            set { this._loyalty = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 4)]
        internal bool loyalty
        {
            get { return _loyalty; }
            set { _loyalty = value; }
        }

        /// <summary>
        /// Offer
        /// </summary>
        public bool Offer
        {
            get { return this._offer; }
            set { this._offer = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 5)]
        internal bool offer
        {
            get { return _offer; }
            set { _offer = value; }
        }

        /// <summary>
        /// Gift Card 1
        /// </summary>
        public bool GiftCard1
        {
            get { return this._giftCard1; }
            set { this._giftCard1 = value; }
        }

        /// <summary>
        /// A reader of the output cannot tell an explicit false from an unset flag, because both
        /// produce no member.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 6)]
        internal bool giftCard1
        {
            get { return _giftCard1; }
            set { _giftCard1 = value; }
        }

        /// <summary>
        /// Private Label Card
        /// </summary>
        public bool PrivateLabelCard
        {
            get { return this._privateLabelCard; }
            set { this._privateLabelCard = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 7)]
        internal bool privateLabelCard
        {
            get { return _privateLabelCard; }
            set { _privateLabelCard = value; }
        }

        /// <summary>
        /// Cloud Based Wallet
        /// </summary>
        public bool CloudBasedWallet
        {
            get { return this._cloudBasedWallet; }
            set { this._cloudBasedWallet = value; }
        }

        [DataMember(EmitDefaultValue = false, Order = 8)]
        internal bool cloudBasedWallet
        {
            get { return _cloudBasedWallet; }
            set { _cloudBasedWallet = value; }
        }

        /// <summary>
        /// Mobile Marketing Platform
        /// </summary>
        public bool MobileMarketingPlatform
        {
            get { return this._mobileMarketingPlatform; }
            set { this._mobileMarketingPlatform = value; }
        }

        /// <summary>
        /// When deserializing, a member absent from the input leaves its field false.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 9)]
        internal bool mobileMarketingPlatform
        {
            get { return _mobileMarketingPlatform; }
            set { _mobileMarketingPlatform = value; }
        }

        /// <summary>
        /// Wallet Customer
        /// </summary>
        public bool WalletCustomer
        {
            get { return this._walletCustomer; }
            set { this._walletCustomer = value; }
        }

        /// <summary>
        /// With all ten flags false, the object serializes with no members at all. GoogleSmartTap
        /// still emits it if its reference is set.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 10)]
        internal bool walletCustomer
        {
            get { return _walletCustomer; }
            set { _walletCustomer = value; }
        }
    }
}
