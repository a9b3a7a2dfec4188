// Stand-in for the SDK's semi-integration enums: only the members 002's JalreraTerminalClient uses.
// A field goes on the wire as the member's value minus one; 0 is "not given" and sends nothing.
namespace POSLinkSemiIntegration.Const
{
    public enum EbtCountType
    {
        UNSPECIFIED = 0,
        CASH = 1,
        FOODSTAMP = 2,
        WIC = 3
    }

    public enum StatusReportFlag
    {
        BOTH = 1
    }

    public enum TipRequestFlag
    {
        TIP_SCREEN_ENABLE = 1
    }

    public enum UserLanguage
    {
        EN = 1
    }

    public enum TransactionResultType
    {
        SUMMARY = 1,
        ALL = 2
    }

    public enum LastTransaction
    {
        NONE = 1,
        LAST_RECORD = 2
    }

    public enum EwicGroupType
    {
        UPC = 1,
        PLU = 2
    }

    public enum CardType
    {
        VISA = 1,
        MASTERCARD = 2,
        AMEX = 3,
        DISCOVER = 4,
        EBT = 5,
        OTHER = 6
    }
}
