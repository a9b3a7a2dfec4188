using OblaRo.Connection;
using OblaRo.Core;
using Xunit;

namespace OblaRo.Payments.Tests;

public sealed class CodePayResponseMapperTests
{
    /// <summary>
    /// One terminal setup shared by every case; only the reply and the request arguments vary.
    /// </summary>
    private static readonly CodePayTerminalSettings Settings = new("app-1", "M1", "TCP", "127.0.0.1", 35779, "", "SN1");
    /// <summary>
    /// Thirty-two hex digits, so the same value also parses as the payment's Guid in the approval
    /// check below.
    /// </summary>
    private const string Order = "0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Defaults describe an approved-looking sale of 10.00 plus a 2.00 tip for Order; each case
    /// overrides only the field it tests.
    /// </summary>
    private static CodePayHostReply Reply(string code, string status, string type = "1", string order = Order,
        string amount = "10.00", string tip = "2.00") =>
        new(CodePayDelivery.Received, "SDK response", "ecrhub.pay.order", "r1", code, "msg", order, "",
            "T1", status, type, "USD", amount, tip, "", "M1", "", "REF1", "AUTH1", "1234", "VISA", "CHIP", "2", "SN1");

    [Theory]
    [InlineData("000", "2", "1", JalreraPaymentState.Approved)]
    [InlineData("0", "2", "1", JalreraPaymentState.Approved)]
    // A void is confirmed by status 2 or 3; a sale only by 2.
    [InlineData("000", "3", "2", JalreraPaymentState.Approved)]
    [InlineData("000", "3", "1", JalreraPaymentState.Uncertain)]
    [InlineData("106", "1", "1", JalreraPaymentState.Declined)]
    [InlineData("102", "1", "1", JalreraPaymentState.Cancelled)]
    [InlineData("111", "1", "1", JalreraPaymentState.Cancelled)]
    [InlineData("999", "1", "1", JalreraPaymentState.Uncertain)]
    public void TerminalCodesAndStatusesDecideTheState(string code, string status, string type, JalreraPaymentState expected)
    {
        // The request is 12 with a 2 tip. The reply's 10.00 plus its 2.00 tip gives exactly 12, so
        // only code, status and type decide the state.
        var response = CodePayResponseMapper.Map(Settings, Reply(code, status, type), Order, type, 12m, 2m, false);

        Assert.Equal(expected, response.State);
    }

    [Fact]
    public void ApprovalCarriesTipInclusiveAmountAndTheReplyData()
    {
        // Approved amount is the reply amount plus its tip: 10.00 + 2.00 = 12, matching the
        // requested 12.
        var response = CodePayResponseMapper.Map(Settings, Reply("000", "2"), Order, "1", 12m, 2m, false);

        Assert.Equal(12m, response.ApprovedAmount);
        Assert.Equal(2m, response.Tip);
        Assert.Equal(("REF1", "AUTH1", "1234", "SN1", Order), (response.Reference, response.Authorization, response.LastFour,
            response.TerminalSerial, response.EcrReference));
        Assert.Equal(("T1", "2", "1"), (response.CodePay!.TransactionNo, response.CodePay.TransactionStatus, response.CodePay.TransactionType));
        // The approval then passes Core's own CodePay approval check for the same payment.
        var id = Guid.Parse(Order);
        var operation = new JalreraPaymentOperation(id, Order, TenderKind.Credit, 12m, false, "I", 1,
            new JalreraTerminalSettings("TCP", "", 0, "", 0) { CodePay = Settings }, DateTimeOffset.UtcNow) { Tip = 2m };
        CodePayPayments.ValidateApproval(operation, response);
    }

    [Theory]
    // A partial approval below the request is an approval; one above it, another order, another
    // type or an unreadable amount is held for review.
    [InlineData(Order, "1", "8.00", JalreraPaymentState.Approved)]
    [InlineData(Order, "1", "11.00", JalreraPaymentState.Uncertain)]
    [InlineData("ffffffffffffffffffffffffffffffff", "1", "10.00", JalreraPaymentState.Uncertain)]
    [InlineData(Order, "3", "10.00", JalreraPaymentState.Uncertain)]
    [InlineData(Order, "1", "1,000.00", JalreraPaymentState.Uncertain)]
    public void ApprovalsThatDoNotFitTheRequestAreUncertain(string order, string type, string amount, JalreraPaymentState expected)
    {
        // The request always asks for type "1", Order and 12. An 8.00 reply gives 8 + 2 = 10,
        // below 12 and approved. An 11.00 reply gives 11 + 2 = 13, above 12 and uncertain.
        var response = CodePayResponseMapper.Map(Settings, Reply("000", "2", type, order, amount), Order, "1", 12m, 2m, false);

        Assert.Equal(expected, response.State);
    }

    [Theory]
    [InlineData(CodePayDelivery.NotSent, false, JalreraPaymentState.NotSent)]
    // A recovery query that never left cannot clear the original payment.
    [InlineData(CodePayDelivery.NotSent, true, JalreraPaymentState.Uncertain)]
    [InlineData(CodePayDelivery.Unconfirmed, false, JalreraPaymentState.Uncertain)]
    public void HostDeliveryWithoutAReplyDecidesNotSentOrUncertain(CodePayDelivery delivery, bool recovering, JalreraPaymentState expected)
    {
        // A reply with only a delivery outcome and host text. Nothing from the terminal is
        // present, and the text is kept as the transport code.
        var reply = new CodePayHostReply(delivery, "host said; CancelRequest=unavailable");

        // The last argument marks a recovery query for an earlier payment rather than a new sale.
        var response = CodePayResponseMapper.Map(Settings, reply, Order, "1", 12m, 0m, recovering);

        Assert.Equal(expected, response.State);
        Assert.Equal("host said; CancelRequest=unavailable", response.Detail!.TransportCode);
    }
}
