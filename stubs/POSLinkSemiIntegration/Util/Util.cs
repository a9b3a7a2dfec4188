// Stand-in for the SDK's semi-integration request and response blocks: only the members 002's
// JalreraTerminalClient uses. Amounts and counts are strings of cents, as on the wire.
using POSLinkSemiIntegration.Const;

namespace POSLinkSemiIntegration.Util
{
    public class TraceRequest
    {
        public string EcrReferenceNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public string OriginalReferenceNumber { get; set; }
        public string OriginalEcrReferenceNumber { get; set; }
    }

    public class CashierRequest
    {
        public string ClerkId { get; set; }
    }

    public class TransactionBehaviorRequest
    {
        public StatusReportFlag StatusReportFlag { get; set; }
        public TipRequestFlag TipRequestFlag { get; set; }
        public UserLanguage UserLanguage { get; set; }
    }

    public class AccountRequest
    {
        public EbtCountType EbtType { get; set; }
    }

    public class HostInformationRequest
    {
        public string AuthorizationCode { get; set; }
    }

    public class EwicInformationRequest
    {
        public string EwicDiscountAmount { get; set; }
        public EwicData[] EwicData { get; set; }
    }

    public class EwicData
    {
        public string UpcPluInd { get; set; }
        public string UpcPluData { get; set; }
        public string UpcPrice { get; set; }
        public string UpcQty { get; set; }
    }

    public class AmountResponse
    {
        public string ApprovedAmount { get; set; }
        public string CashBackAmount { get; set; }
        public string TipAmount { get; set; }
        public string ApprovedCashBackAmount { get; set; }
        public string ApprovedTipAmount { get; set; }
        public string Balance1 { get; set; }
        public string Balance2 { get; set; }
        public string Balance3 { get; set; }
    }

    public class TraceResponse
    {
        public string ReferenceNumber { get; set; }
        public string Sn { get; set; }
        public string EcrReferenceNumber { get; set; }
        public string TimeStamp { get; set; }
    }

    public class HostInformationResponse
    {
        public string AuthorizationCode { get; set; }
        public string BatchNumber { get; set; }
        public string HostResponseCode { get; set; }
        public string HostResponseMessage { get; set; }
    }

    public class AccountResponse
    {
        public string Account { get; set; }
        public string CardBin { get; set; }
        public CardType CardType { get; set; }
        public POSLinkAdmin.Const.EntryMode EntryMode { get; set; }
        public EbtCountType EbtType { get; set; }
    }

    public class EwicInformationResponse
    {
        public EwicBalance[] EwicBalance { get; set; }
        public string EarliestBenefitExpiryDate { get; set; }
        public EwicDetail[] EwicDetail { get; set; }
    }

    public class EwicBalance
    {
        public string ProductCode { get; set; }
        public string SubCode { get; set; }
        public string Balance { get; set; }
    }

    public class EwicDetail
    {
        public EwicGroupType UpcPluInd { get; set; }
        public string UpcPluData { get; set; }
        public string OriginalPrice { get; set; }
        public string OriginalQty { get; set; }
        public string UpcPrice { get; set; }
        public string UpcQty { get; set; }
        public string ActionCode { get; set; }
    }
}
