/*
 * Exercises JalreraTerminalClient, JalreraTerminalLocator and StationPaymentTerminal over loopback
 * TCP. Most tests run against a StandInTerminal started on a free port; others use a
 * ScriptedTerminal that returns one fixed reply, so response codes and report records can be set
 * exactly. Each test builds settings for that port and serial and runs a payment, void, recovery,
 * EBT, eWIC, tip, history or card-presence call, then checks the state, amounts and references.
 * Operations get unique ECR references from a static counter, so recovery and history can find a
 * given one. Dispose closes the client before the terminal.
 */
using JalreraTerminal;
using OblaRo.Connection;
using OblaRo.Core;
using Xunit;

namespace OblaRo.Payments.Tests;

/// <summary>
/// JalreraTerminalClient as the till calls it, over loopback TCP against the stand-in terminal.
/// </summary>
public sealed class JalreraTerminalTests : IDisposable
{
    /// <summary>
    /// The serial the StandInTerminal reports is also the saved serial in settings, so any check of
    /// the answering serial against the saved one passes.
    /// </summary>
    private const string Serial = "STANDIN-T1";
    private readonly StandInTerminal device = new(Serial);
    private readonly JalreraTerminalSettings settings;
    private readonly JalreraTerminalClient client;
    /// <summary>
    /// This counter is static because xunit builds a new instance for each test, so references stay
    /// unique across all tests in the run.
    /// </summary>
    private static int references;

    public JalreraTerminalTests()
    {
        // Start(0) lets the system pick a free port, and the port it returns goes into the
        // settings.
        var port = device.Start(0);
        settings = new JalreraTerminalSettings("TCP", "127.0.0.1", port, "", 0, Serial, 5000);
        client = new JalreraTerminalClient(settings);
    }

    public void Dispose()
    {
        client.Dispose();
        device.Dispose();
        // A disposed client retires its terminal in the background under the shared PINPAD gate,
        // which the next test's balance inquiry refuses at once while it is held.
        Thread.Sleep(200);
    }

    /// <summary>
    /// Interlocked keeps the increment atomic and D6 zero-pads it, so the third call returns
    /// T000003.
    /// </summary>
    private static string NewReference() => "T" + Interlocked.Increment(ref references).ToString("D6");

    /// <summary>
    /// The operation carries the same settings the client was built with, so it targets that
    /// client's terminal; Tip defaults to 0.
    /// </summary>
    private JalreraPaymentOperation Payment(TenderKind kind, decimal amount, bool refund = false, decimal tip = 0) =>
        new(Guid.NewGuid(), NewReference(), kind, amount, refund, "INV1", 7, settings, DateTimeOffset.UtcNow) { Tip = tip };

    [Fact]
    public void IdentifyReadsTheTerminalSerial()
    {
        // Identify connects to the given address and returns the serial, model text and address
        // the terminal reports.
        var identity = client.Identify("127.0.0.1");

        Assert.Equal(new JalreraTerminalIdentity(Serial, "STAND-IN", "127.0.0.1"), identity);
    }

    // The locator's network search (a saved serial that does not answer at the saved address)
    // scans the station's own LAN, so only the rules decided at the saved loopback address run here.
    [Fact]
    public async Task LocatorKeepsTheSavedTerminalWhenItAnswersWithTheSavedSerial()
    {
        // When the terminal at the saved address answers with the saved serial, the locator
        // returns settings equal to the ones given.
        var found = await JalreraTerminalLocator.ResolveAsync(settings, null, CancellationToken.None);

        Assert.Equal(settings, found);
    }

    [Fact]
    public async Task LocatorTakesTheSerialOfTheTerminalAtTheSavedAddressWhenNoneIsSaved()
    {
        // With the saved serial cleared, the locator has to ask the terminal at the saved address.
        var unsaved = settings with { SerialNumber = "" };
        // Starting and stopping a listener on port 0 borrows a port the system chose, and nothing
        // listens on it once stopped.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var closed = unsaved with { Port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port };
        free.Stop();

        var found = await JalreraTerminalLocator.ResolveAsync(unsaved, null, CancellationToken.None);
        var silent = await JalreraTerminalLocator.ResolveAsync(closed, null, CancellationToken.None);

        // The found settings differ from the saved ones only by the serial the terminal reported.
        Assert.Equal(unsaved with { SerialNumber = Serial }, found);
        // Nothing answering leaves the settings as saved.
        Assert.Equal(closed, silent);
    }

    [Fact]
    public async Task LocatorReturnsSerialPortSettingsWithoutAskingTheTerminal()
    {
        // Serial-port settings come back unchanged, even with a serial the TCP terminal would not
        // match.
        var serial = settings with { Communication = "UART", SerialPort = "COM3", BaudRate = 9600, SerialNumber = "OTHER-SN" };

        Assert.Equal(serial, await JalreraTerminalLocator.ResolveAsync(serial, null, CancellationToken.None));
        // The TCP terminal received no frame, so the locator did not ask it.
        Assert.Empty(device.Received);
    }

    [Fact]
    public async Task StationTerminalPaysThroughThePosLinkTerminalItsSettingsName()
    {
        // StationPaymentTerminal is built from the same TCP settings, so it reaches the same
        // terminal, which reports its serial with the approval.
        using var terminal = new StationPaymentTerminal(settings);
        var operation = Payment(TenderKind.Credit, 9.00m);

        var response = await terminal.PayAsync(operation, CancellationToken.None);

        Assert.Equal((JalreraPaymentState.Approved, 9.00m, Serial), (response.State, response.ApprovedAmount, response.TerminalSerial));
        // ValidateApproval must not throw for an approval that matches its operation; a throw
        // fails the test.
        JalreraPayments.ValidateApproval(operation, response);
    }

    [Theory]
    [InlineData(TenderKind.Credit, false)]
    [InlineData(TenderKind.Debit, false)]
    [InlineData(TenderKind.Credit, true)]
    public async Task CardSaleAndReturnAreApproved(TenderKind kind, bool refund)
    {
        // Refunds carry no tip and sales carry 2.00: the approved amount stays 12.50 and the tip
        // is reported apart.
        var operation = Payment(kind, 12.50m, refund, refund ? 0 : 2.00m);

        var response = await client.PayAsync(operation, CancellationToken.None);

        Assert.Equal(JalreraPaymentState.Approved, response.State);
        // 1111 is the last four the StandInTerminal reports, and the ECR reference must echo the
        // operation's.
        Assert.Equal((12.50m, refund ? 0 : 2.00m, "1111", operation.EcrReference, Serial),
            (response.ApprovedAmount, response.Tip, response.LastFour, response.EcrReference, response.TerminalSerial));
        JalreraPayments.ValidateApproval(operation, response);
    }

    [Fact]
    public async Task RecoveryFindsTheSentPaymentAndNothingForAnUnsentOne()
    {
        var sent = Payment(TenderKind.Credit, 8.00m);
        var paid = await client.PayAsync(sent, CancellationToken.None);

        var recovered = await client.RecoverAsync(sent);
        // A fresh operation of the same 8.00 has a new ECR reference, so recovery finds nothing
        // and reports it uncertain rather than declined.
        var unknown = await client.RecoverAsync(Payment(TenderKind.Credit, 8.00m));

        Assert.Equal(JalreraPaymentState.Approved, recovered.State);
        Assert.Equal((paid.Reference, 8.00m), (recovered.Reference, recovered.ApprovedAmount));
        Assert.Equal(JalreraPaymentState.Uncertain, unknown.State);
    }

    [Fact]
    public async Task RecoveryOfAReportRecordItsHostDeclinedIsNotApproved()
    {
        // The ASCII file and unit separator characters split the reply into fields and subfields.
        const char fs = '\u001C', us = '\u001F';
        var operation = Payment(TenderKind.Credit, 8.00m);
        // The report finds one SALE record (report code 000000) whose host result is a decline.
        var reply = string.Join(fs, "0", "R03", "1.65", "000000", "OK", "1", "0", "1", "0", string.Join(us, "51", "DECLINED", "", "1"),
            "800", string.Join(us, "************1111", "411111", "0", "4"), string.Join(us, "000042", operation.EcrReference, "20260101120000", Serial));
        // ScriptedTerminal listens on its own port and answers each request with this one reply.
        using var peer = new ScriptedTerminal(reply);
        var scripted = settings with { Port = peer.Port };
        using var scriptedClient = new JalreraTerminalClient(scripted);

        // The operation carries its own terminal settings, so they are pointed at the scripted
        // port as well.
        var recovered = await scriptedClient.RecoverAsync(operation with { Terminal = scripted });

        // A found record whose host result is a decline is not taken as an approval; recovery
        // leaves the payment uncertain.
        Assert.Equal(JalreraPaymentState.Uncertain, recovered.State);
    }

    /// <summary>
    /// A void copies the original's kind, amount, ECR reference, invoice and cashier, names the
    /// paid reference, and starts NotSent with a new id and reference.
    /// </summary>
    private JalreraPaymentVoidOperation VoidOf(JalreraPaymentOperation original, JalreraPaymentResponse paid) =>
        new(Guid.NewGuid(), original.Id, NewReference(), original.Kind, original.Amount, paid.Reference,
            original.EcrReference, original.Invoice, original.Cashier, settings, DateTimeOffset.UtcNow, JalreraVoidState.NotSent);

    [Theory]
    [InlineData(TenderKind.Credit)]
    [InlineData(TenderKind.Debit)]
    public async Task VoidReversesTheOriginalAndIsRecovered(TenderKind kind)
    {
        var original = Payment(kind, 15.00m);
        var paid = await client.PayAsync(original, CancellationToken.None);
        var voiding = VoidOf(original, paid);

        var voided = await client.VoidAsync(voiding, CancellationToken.None);
        var recovered = await client.RecoverVoidAsync(voiding);

        // The void is approved for the original's full 15.00, and recovering the same void finds
        // it approved.
        Assert.Equal(JalreraPaymentState.Approved, voided.State);
        Assert.Equal(15.00m, voided.ApprovedAmount);
        Assert.Equal(JalreraPaymentState.Approved, recovered.State);
    }

    [Fact]
    public async Task VoidIsNotSentToAnotherTerminal()
    {
        var original = Payment(TenderKind.Credit, 5.00m);
        var paid = await client.PayAsync(original, CancellationToken.None);
        // The void keeps every field but saves a serial that differs from the answering
        // terminal's, so the client does not send it and reports NotSent.
        var elsewhere = VoidOf(original, paid) with { Terminal = settings with { SerialNumber = "OTHER-SN" } };

        var response = await client.VoidAsync(elsewhere, CancellationToken.None);

        Assert.Equal(JalreraPaymentState.NotSent, response.State);
    }

    [Fact]
    public async Task EbtBalancesAndSalesDrawOnTheirOwnBucket()
    {
        var food = await client.ReadEbtBalanceAsync(TenderKind.EbtFood, CancellationToken.None);
        var cashSale = await client.PayAsync(Payment(TenderKind.EbtCash, 30.00m), CancellationToken.None);
        var cash = await client.ReadEbtBalanceAsync(TenderKind.EbtCash, CancellationToken.None);

        // Balances start at 200.00 food and 100.00 cash; the 30.00 cash sale lowers only cash, to
        // 70.00. The sale response carries the balances after it, and a later inquiry reads the
        // same figures.
        Assert.Equal((200.00m, 100.00m), (food.Food, food.Cash));
        Assert.Equal(JalreraPaymentState.Approved, cashSale.State);
        Assert.Equal(new JalreraEbtBalances(200.00m, 70.00m), cashSale.EbtBalance);
        Assert.Equal((200.00m, 70.00m, "6789"), (cash.Food, cash.Cash, cash.LastFour));
    }

    [Fact]
    public async Task TillFormRunsTheBalanceInquiryUnderItsOperation()
    {
        var operation = Guid.NewGuid();
        // Given a transaction operation, the client uses it as the inquiry id and derives the ECR
        // reference from it with TerminalEcrReference.Jalrera and 0.
        using var till = new JalreraTerminalClient(settings, new Progress<JalreraProgress>(), transactionOperation: operation);

        var balance = await till.ReadEbtBalanceAsync(TenderKind.EbtFood, CancellationToken.None);

        Assert.Equal((operation, TerminalEcrReference.Jalrera(operation, 0)), (balance.InquiryId, balance.EcrReference));
        Assert.Equal(200.00m, balance.Food);
    }

    [Fact]
    public async Task EbtSaleAboveTheBalanceIsDeclined()
    {
        // 250.00 is above the 200.00 food balance, so the terminal declines the sale.
        var response = await client.PayAsync(Payment(TenderKind.EbtFood, 250.00m), CancellationToken.None);

        Assert.Equal(JalreraPaymentState.Declined, response.State);
    }

    [Fact]
    public async Task EwicBalanceListsTheBenefits()
    {
        var balance = await client.ReadEwicBalanceAsync(CancellationToken.None);

        Assert.Equal(("507680", "6789"), (balance.Bin, balance.LastFour));
        Assert.Equal([new EwicBenefit("19", "000", 4.00m), new EwicBenefit("02", "001", 1.00m)], balance.Benefits);
        // The expiry is compared by date only, 30 days after today.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today.AddDays(30)), balance.Expires);
    }

    private EwicPaymentOperation Ewic()
    {
        // The item's codes 19 and 000 match the card's first benefit, and its validity runs from
        // DateOnly.MinValue to MaxValue, so any sale date falls in range.
        var milk = new EwicItem("0", "1234567890", "Milk", "19", "000", "GAL", 1, DateOnly.MinValue, DateOnly.MaxValue, false);
        // Two units at 3.50 make the 7.00 the payment is expected to approve.
        var basket = new EwicBasket([new EwicAllocation(Guid.NewGuid(), "Milk", milk, 2, 3.50m, 2, 0)], []);
        return new EwicPaymentOperation(Guid.NewGuid(), NewReference(), "INV00000001", 7, settings,
            new EwicProgram(1, "WIC", "V1", "507680", true),
            new EwicCatalogVersion(1, "V1", "507680", "apl", new string('a', 64), DateTimeOffset.UtcNow, 1, 1),
            "507680", "6789", false, basket, DateTimeOffset.UtcNow) { TargetId = new string('b', 64) };
    }

    [Fact]
    public async Task EwicIsAuthorized()
    {
        var operation = Ewic();

        var authorization = await client.AuthorizeEwicAsync(operation, CancellationToken.None);

        // ValidateAuthorization must not throw for this authorization; a throw fails the test.
        EwicPayments.ValidateAuthorization(operation, authorization);
    }

    [Fact]
    public async Task ReviewedEwicBasketIsPaidAndRecovered()
    {
        var operation = Ewic();
        // The authorization as the sale saved it: a one-cent approval on this terminal, with the card's benefits.
        var authorized = new JalreraPaymentResponse(JalreraPaymentState.Approved, "000000", "Approved", 0.01m, "000001", "AUTH1",
            "6789", "", "", "", Serial, 0, 0, operation.AuthorizationEcrReference);
        // Redeemed as a SALE (a PRIOR_AUTH would need that authorization in the terminal's journal).
        var reviewed = operation with
        {
            UseSale = true,
            State = EwicPaymentState.PaymentPending,
            AuthorizationResponse = new EwicAuthorizationResponse(authorized, "507680", null, [new EwicBenefit("19", "000", 4.00m)])
        };

        // The payment runs on the reviewed operation, whose saved authorization lists the 4.00
        // benefit the milk draws on.
        var payment = await client.PayEwicAsync(reviewed, CancellationToken.None);
        // Recovery is given the operation as it would be saved after an unsure payment: marked
        // uncertain, with the payment as its response.
        var recovered = await client.RecoverEwicAsync(reviewed with { State = EwicPaymentState.UncertainPayment, Response = payment });

        Assert.Equal((JalreraPaymentState.Approved, 7.00m), (payment.Payment.State, payment.Payment.ApprovedAmount));
        // One item line comes back with quantity 2 at 3.50, so 2 × 3.50 gives the 7.00 approved
        // above.
        Assert.Equal((2m, 3.50m), (payment.Items.Single().Quantity, payment.Items.Single().Price));
        // Recovery finds the redemption on the terminal and keeps the saved item details.
        Assert.Equal((JalreraPaymentState.Approved, 1), (recovered.Payment.State, recovered.Items.Count));
    }

    [Fact]
    public async Task EwicRedemptionLowersTheCardsBenefits()
    {
        var operation = Ewic();
        var authorized = new JalreraPaymentResponse(JalreraPaymentState.Approved, "000000", "Approved", 0.01m, "000001", "AUTH1",
            "6789", "", "", "", Serial, 0, 0, operation.AuthorizationEcrReference);
        var reviewed = operation with
        {
            UseSale = true,
            State = EwicPaymentState.PaymentPending,
            AuthorizationResponse = new EwicAuthorizationResponse(authorized, "507680", null, [new EwicBenefit("19", "000", 4.00m)])
        };

        await client.PayEwicAsync(reviewed, CancellationToken.None);
        var balance = await client.ReadEwicBalanceAsync(CancellationToken.None);

        // Redeeming two units against benefit 19/000 lowers it from 4.00 to 2.00, while the 02/001
        // benefit stays at 1.00.
        Assert.Equal([new EwicBenefit("19", "000", 2.00m), new EwicBenefit("02", "001", 1.00m)], balance.Benefits);
    }

    [Fact]
    public async Task TipIsPreAuthorizedThenPostAuthorized()
    {
        var pre = new JalreraTipAuthorizationRequest(NewReference(), "INV2", 7, 20.00m);
        var authorized = await client.PreAuthorizeTipAsync(pre, CancellationToken.None);
        // The post-authorization names the pre-authorization's reference, authorization code and
        // ECR reference, and adds a 3.50 tip.
        var post = new JalreraTipAuthorizationRequest(NewReference(), "INV2", 7, 20.00m, 3.50m,
            authorized.Reference, authorized.Authorization, pre.EcrReference);

        var completed = await client.PostAuthorizeTipAsync(post, CancellationToken.None);

        Assert.Equal((JalreraPaymentState.Approved, 20.00m), (authorized.State, authorized.ApprovedAmount));
        // 20.00 is pre-authorized; posting the 3.50 tip completes it at 23.50.
        Assert.Equal((JalreraPaymentState.Approved, 23.50m), (completed.State, completed.ApprovedAmount));
    }

    [Fact]
    public async Task CardInsertDetectionAndRemovePrompt()
    {
        // No card is present on the StandInTerminal, so the check answers false rather than null.
        Assert.False(await client.CardInsertedAsync());
        await client.ShowRemoveCardAsync();
        // The prompt swallows its own failures, so the terminal's log of frames is what shows it arrived.
        Assert.Contains(device.Received, frame => frame.StartsWith("A44\u001C1.65\u001CPlease remove\u001Cyour card", StringComparison.Ordinal));
    }

    [Fact]
    public async Task HistoryIsPagedNewestFirst()
    {
        var sent = new List<string>();
        // Twelve payments of 1.00 to 12.00, each with its own ECR reference, recorded in the order
        // they were sent.
        for (var i = 0; i < 12; i++)
        {
            var operation = Payment(TenderKind.Credit, 1.00m + i);
            await client.PayAsync(operation, CancellationToken.None);
            sent.Add(operation.EcrReference);
        }
        IJalreraHistoryClient history = client;

        var first = await history.ReadHistoryPageAsync(null, CancellationToken.None);
        var second = await history.ReadHistoryPageAsync(first.Next, CancellationToken.None);
        var one = await history.ReadHistoryAsync(ecrReference: sent[3]);

        Assert.Equal(12, first.TotalRecords);
        // The two pages together list all twelve newest first, and the second page offers no
        // further page.
        Assert.Equal(Enumerable.Reverse(sent), first.Items.Concat(second.Items).Select(x => x.Payment.EcrReference));
        Assert.Null(second.Next);
        // sent[3] is the fourth payment, 1.00 + 3 = 4.00.
        Assert.Equal(4.00m, one!.Payment.ApprovedAmount);
    }

    [Fact]
    public async Task UnreachableTerminalLeavesAPaymentUncertainNeverNotSent()
    {
        // A loopback port nothing listens on.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // A 1000 ms timeout keeps the failed connections short.
        var closed = settings with { Port = port, TimeoutMilliseconds = 1000 };
        using var offline = new JalreraTerminalClient(closed);
        var operation = Payment(TenderKind.Credit, 5.00m) with { Terminal = closed };

        var response = await offline.PayAsync(operation, CancellationToken.None);

        // A payment to an unreachable terminal is uncertain, while Identify and CardInsertedAsync
        // return null and reading history throws IOException.
        Assert.Equal(JalreraPaymentState.Uncertain, response.State);
        Assert.Null(offline.Identify("127.0.0.1"));
        Assert.Null(await offline.CardInsertedAsync());
        await Assert.ThrowsAsync<IOException>(() => offline.ReadHistoryAsync(last: true));
    }

    [Fact]
    public async Task APaymentWithASavedResultIsNotSentAgain()
    {
        // An operation whose saved state is already Uncertain is refused with
        // SaleConflictException, and no frame reaches the terminal.
        var operation = Payment(TenderKind.Credit, 5.00m) with { State = JalreraPaymentState.Uncertain };

        await Assert.ThrowsAsync<SaleConflictException>(() => client.PayAsync(operation, CancellationToken.None));
        Assert.Empty(device.Received);
    }

    [Theory]
    [InlineData("000000", "1250", "", JalreraPaymentState.Approved)]
    // 000002 and 000003 approve too; a partial approval carries the lower amount approved.
    [InlineData("000002", "1000", "", JalreraPaymentState.Approved)]
    [InlineData("000003", "1250", "", JalreraPaymentState.Approved)]
    [InlineData("100002", "", "", JalreraPaymentState.Cancelled)]
    [InlineData("000100", "", "", JalreraPaymentState.Declined)]
    [InlineData("100023", "", "", JalreraPaymentState.Uncertain)]
    // An approval whose amount cannot be read, or whose EBT benefit is the other one, is held for review.
    [InlineData("000000", "12.50", "", JalreraPaymentState.Uncertain)]
    [InlineData("000000", "1250", "0", JalreraPaymentState.Uncertain)]
    public async Task TerminalResponseCodesDecideThePaymentState(string code, string approved, string ebtType, JalreraPaymentState expected)
    {
        const char fs = '\u001C', us = '\u001F';
        // T05 is used when the reply carries an EBT type, and T01 otherwise.
        var command = ebtType.Length > 0 ? "T05" : "T01";
        // The approved amount is read as cents, so 1250 becomes 12.50, while 12.50 written with a
        // point cannot be read.
        var reply = string.Join(fs, "0", command, "1.65", code, "RESULT", string.Join(us, "00", "HOST", "123456", "1"), "0",
            string.Join(us, approved, "0", "0"), string.Join(us, "************1111", "411111", "0", "4", ebtType),
            string.Join(us, "000042", "ECR", "20260101120000", Serial));
        using var peer = new ScriptedTerminal(reply);
        var scripted = settings with { Port = peer.Port };
        using var scriptedClient = new JalreraTerminalClient(scripted);
        var operation = Payment(ebtType.Length > 0 ? TenderKind.EbtFood : TenderKind.Credit, 12.50m) with { Terminal = scripted };

        var response = await scriptedClient.PayAsync(operation, CancellationToken.None);

        // The terminal's own code, so the reply was read (a broken exchange is uncertain too, under its transport code).
        Assert.Equal((expected, code), (response.State, response.Code));
        // The expected amount is the reply's cents over 100: 1000 gives the 10.00 partial
        // approval.
        if (expected == JalreraPaymentState.Approved) Assert.Equal(decimal.Parse(approved) / 100, response.ApprovedAmount);
    }
}
