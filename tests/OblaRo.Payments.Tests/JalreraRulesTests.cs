using OblaRo.Connection;
using OblaRo.Core;
using Xunit;

namespace OblaRo.Payments.Tests;

public sealed class JalreraRulesTests
{
    /// <summary>
    /// Every item repeats the history's total, which is what lets paging notice a history that
    /// grows between reads.
    /// </summary>
    private static JalreraHistoryItem Item(int record, int total) =>
        new(record.ToString(), total.ToString(), "", "SALE", "Credit", "",
            new JalreraPaymentResponse(JalreraPaymentState.Uncertain, "000000", "History record"));

    /// <summary>A terminal history of <paramref name="total"/> records numbered from <paramref name="recordBase"/>.</summary>
    private static Func<string, Task<JalreraHistoryItem?>> History(int recordBase, int total, List<string> reads) => record =>
    {
        reads.Add(record);
        var index = int.Parse(record);
        // A record number outside the base..base+total range reads as missing, as on a terminal
        // with no such record.
        return Task.FromResult(index >= recordBase && index < recordBase + total ? Item(index, total) : null);
    };

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task HistoryPagesWalkNewestToOldestAndStopAtTheBase(int recordBase)
    {
        var reads = new List<string>();

        // A null cursor starts at the newest record.
        var first = await JalreraHistoryPaging.ReadAsync(null, History(recordBase, 12, reads), CancellationToken.None);
        var second = await JalreraHistoryPaging.ReadAsync(first.Next, History(recordBase, 12, reads), CancellationToken.None);

        // With base 1 and 12 records, the first page is records 12 down to 3 (ten items). The
        // cursor then points at record 2, and the second page is 2 and 1. With base 0 the same
        // shape runs 11 down to 0.
        Assert.Equal(Enumerable.Range(recordBase + 2, 10).Reverse().Select(x => x.ToString()), first.Items.Select(x => x.Record));
        Assert.Equal(new JalreraHistoryCursor(recordBase + 1, recordBase, 12), first.Next);
        Assert.Equal(new[] { recordBase + 1, recordBase }.Select(x => x.ToString()), second.Items.Select(x => x.Record));
        // A page that reaches the base has no next cursor.
        Assert.Null(second.Next);
    }

    [Fact]
    public async Task EmptyHistoryHasNoPage()
    {
        var page = await JalreraHistoryPaging.ReadAsync(null, History(1, 0, []), CancellationToken.None);

        Assert.Empty(page.Items);
        Assert.Null(page.Next);
    }

    [Fact]
    public async Task HistoryThatChangesWhilePagingIsRefused()
    {
        // Each read reports a total one higher than the last, so the history looks different on
        // every read and paging must throw.
        var total = 12;
        Task<JalreraHistoryItem?> Read(string record) => Task.FromResult<JalreraHistoryItem?>(Item(int.Parse(record), total++));

        await Assert.ThrowsAsync<IOException>(() => JalreraHistoryPaging.ReadAsync(null, Read, CancellationToken.None));
    }

    [Theory]
    [InlineData(13, 1, 12)]
    [InlineData(0, 1, 12)]
    [InlineData(5, 2, 12)]
    public async Task CursorOutsideTheHistoryIsRefused(int next, int recordBase, int total)
    {
        await Assert.ThrowsAsync<ArgumentException>(() => JalreraHistoryPaging.ReadAsync(
            new JalreraHistoryCursor(next, recordBase, total), History(1, 12, []), CancellationToken.None));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("ABCDEFGHIJKLMNOPQ", false)]
    [InlineData("AB\u0001C", false)]
    [InlineData("ABCDEFGHIJKLMNOP", true)]
    public void NewRequestReferenceIsCheckedBeforeSending(string reference, bool sendable)
    {
        var notSent = JalreraNewRequestValidation.NotSent(reference);

        Assert.Equal(sendable, notSent is null);
        // A refused reference comes back as a Failed response rather than an exception, and is
        // never sent.
        if (notSent is not null) Assert.Equal(JalreraPaymentState.Failed, notSent.State);
    }

    [Theory]
    [InlineData(false, 10.00, 0, "", true)]
    [InlineData(false, 10.005, 0, "", false)]
    // A post-authorization needs a tip and the original references.
    [InlineData(true, 10.00, 0, "R1", false)]
    [InlineData(true, 10.00, 2.00, "", false)]
    [InlineData(true, 10.00, 2.00, "R1", true)]
    public void TipAuthorizationRequestRules(bool post, double purchase, double tip, string original, bool valid)
    {
        // With no original reference, the authorization and ECR references are left empty too, as
        // for a pre-authorization.
        var request = new JalreraTipAuthorizationRequest("ECR1", "INV1", 3, (decimal)purchase, (decimal)tip,
            original, original.Length > 0 ? "AUTH1" : "", original.Length > 0 ? "ECR0" : "");

        var error = Record.Exception(() => request.Validate(post));

        Assert.Equal(valid, error is null);
    }

    /// <summary>A terminal that shows <paramref name="message"/> and counts cancel requests.</summary>
    private sealed class Control(string message) : IJalreraPaymentControl
    {
        public int Requests;
        /// <summary>
        /// The progress reflects whether any cancel has been requested so far.
        /// </summary>
        public JalreraProgress Progress => new(message, true, Requests > 0);
        public bool RequestCancelBeforeCard() { Requests++; return true; }
    }

    [Theory]
    [InlineData("Waiting for card · Insert, swipe or tap", 1)]
    // The cashier's cancel is only passed on once the terminal has asked for the card.
    [InlineData("Enter your PIN on the terminal", 0)]
    public async Task InquiryCancelIsSentOnlyAtTheCardPrompt(string message, int requests)
    {
        var control = new Control(message);
        var request = new TaskCompletionSource<int>();
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before waiting starts, so the cashier's cancel is pending from
        // the first progress the wait sees.
        cancel.Cancel();
        var seen = new List<JalreraProgress>();

        var waiting = JalreraInquiryProgress.AwaitAsync(request.Task, control, seen.Add, cancel.Token);
        // Leaves the wait time to read progress and decide on the cancel before the request
        // finishes.
        await Task.Delay(500);
        request.SetResult(7);

        // A cancelled token does not abandon the request; its result still comes back.
        Assert.Equal(7, await waiting);
        Assert.Equal(requests, control.Requests);
        Assert.NotEmpty(seen);
    }
}
