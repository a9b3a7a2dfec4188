using JalreraTerminal;
using POSLinkAdmin;
using POSLinkAdmin.Const;
using POSLinkAdmin.Util;
using POSLinkCore.CommunicationSetting;
using POSLinkSemiIntegration;
using POSLinkSemiIntegration.Const;
using POSLinkSemiIntegration.Report;
using POSLinkSemiIntegration.Transaction;
using POSLinkSemiIntegration.Util;
using Xunit;

namespace POSLink.Tests;

/// <summary>
/// The jobs end to end: 008's packers and transport (and the SDK stand-in's payment commands) to the
/// stand-in terminal over loopback TCP, and back through the unpackers.
/// </summary>
public sealed class TerminalJobTests : IDisposable
{
    private const string Serial = "TEST0001";
    private readonly StandInTerminal device = new(Serial);
    private readonly Terminal terminal;

    public TerminalJobTests()
    {
        var port = device.Start(0);
        terminal = POSLinkSemi.GetPOSLinkSemi().GetTerminal(new TcpSetting("127.0.0.1", port, 5000));
    }

    public void Dispose()
    {
        POSLinkSemi.GetPOSLinkSemi().RemoveTerminal(terminal);
        device.Dispose();
    }

    /// <summary>
    /// Amounts are sent in cents as strings: "1250" stands for 12.50 and must come back approved as
    /// "1250".
    /// </summary>
    private DoCreditResponse Sale(string cents, string ecrReference)
    {
        var execution = terminal.Transaction.DoCredit(new DoCreditRequest
        {
            TransactionType = TransactionType.SALE,
            AmountInformation = new AmountRequest { TransactionAmount = cents },
            TraceInformation = new TraceRequest { EcrReferenceNumber = ecrReference, InvoiceNumber = "7" },
            CashierInformation = new CashierRequest { ClerkId = "3" },
            TransactionBehavior = new TransactionBehaviorRequest { StatusReportFlag = StatusReportFlag.BOTH }
        }, out var response);
        // Sale fails the test on any transport error, so callers only ever see a reply that was
        // delivered.
        Assert.Equal(ExecutionResult.Code.Ok, execution.GetErrorCode());
        return response;
    }

    [Fact]
    public void CreditSaleComesBackApprovedForTheAmountSent()
    {
        var response = Sale("1250", "ECR-1");

        Assert.Equal("000000", response.ResponseCode);
        Assert.Equal(TransactionType.SALE, response.TransactionType);
        Assert.Equal("1250", response.AmountInformation.ApprovedAmount);
        Assert.Equal("ECR-1", response.TraceInformation.EcrReferenceNumber);
        Assert.Equal(Serial, response.TraceInformation.Sn);
        Assert.False(string.IsNullOrEmpty(response.TraceInformation.ReferenceNumber));
        Assert.Equal("1111", response.AccountInformation.Account[^4..]);
    }

    [Fact]
    public void InitReadsTheTerminalIdentity()
    {
        var execution = terminal.Manage.Init(out var response);

        Assert.Equal(ExecutionResult.Code.Ok, execution.GetErrorCode());
        Assert.Equal("000000", response.ResponseCode);
        Assert.Equal(Serial, response.Sn);
        Assert.Equal("STAND-IN", response.ModelName);
        Assert.Equal("STAND-IN", response.AppName);
        Assert.Contains(device.Received, frame => frame == "A00\u001C1.65");
    }

    [Fact]
    public void ReportFindsTheSaleByItsEcrReference()
    {
        // A first sale under another reference checks that the report filters by reference, which
        // is why TotalRecord must be 1.
        Sale("999", "ECR-A");
        var sale = Sale("420", "ECR-B");

        var execution = terminal.Report.LocalDetailReport(new LocalDetailReportRequest
        {
            EcrReferenceNumber = "ECR-B",
            EdcType = EdcType.Credit,
            TransactionResultType = TransactionResultType.SUMMARY
        }, out var response);

        Assert.Equal(ExecutionResult.Code.Ok, execution.GetErrorCode());
        Assert.Equal("000000", response.ResponseCode);
        Assert.Equal("1", response.TotalRecord);
        Assert.Equal(EdcType.Credit, response.EdcType);
        Assert.Equal(TransactionType.SALE, response.TransactionType);
        Assert.Equal("420", response.AmountInformation.ApprovedAmount);
        // The report returns the same terminal reference number as the sale it found.
        Assert.Equal(sale.TraceInformation.ReferenceNumber, response.TraceInformation.ReferenceNumber);
    }
}
