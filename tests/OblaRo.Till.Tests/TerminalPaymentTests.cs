using OblaRo.Core;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>
/// Disposal deletes the temporary folder that holds each test's journal.
/// </summary>
public sealed class TerminalPaymentTests : IDisposable
{
    const string Serial = "STANDIN0001";
    static readonly JalreraTerminalSettings Terminal = new("TCP", "127.0.0.1", 10009, "", 0, Serial);
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-till-").FullName;

    static JalreraPaymentOperation Operation(decimal amount)
    {
        var id = Guid.NewGuid();
        // The ECR reference is derived from the operation id, so every operation gets its own
        // reference.
        return new(id, TerminalEcrReference.Jalrera(id), TenderKind.Credit, amount, false, "INV-1", 7, Terminal, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Only an approved answer carries code "000000". The answer echoes the terminal serial and the
    /// given ECR reference so that the journal can match it to its operation.
    /// </summary>
    static JalreraPaymentResponse Answer(JalreraPaymentState state, decimal amount, string ecr) =>
        new(state, state == JalreraPaymentState.Approved ? "000000" : "100001", state.ToString(), amount,
            "REF-1", "AUTH-1", "4242", "VISA", TerminalSerial: Serial, EcrReference: ecr);

    /// <summary>A journal holding one approved 20.00 PREAUTH of station 1.</summary>
    (TipAuthorizationJournal Journal, Guid Id) Preauthorized()
    {
        var journal = new TipAuthorizationJournal(Path.Combine(folder, "journal.sqlite"));
        var operation = Operation(20m);
        // The entry is recorded for station 1, and List(1) reads that station back.
        journal.Begin(Guid.NewGuid(), 1, operation);
        journal.RecordPreAuthorization(operation.Id, Answer(JalreraPaymentState.Approved, 20m, operation.EcrReference));
        return (journal, operation.Id);
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ASavedPaymentIsReviewedOnlyWhileItIsUnchanged()
    {
        var operation = Operation(12.50m);
        var sale = SaleSnapshot.Create(1, 7, new TaxRates(7m, 0, 0, 0, 0));
        sale = sale with { Header = sale.Header with { JalreraPayments = [operation] } };
        var review = TerminalPaymentReview.Find(sale, operation.Id)!;
        // While the sale still holds the saved operation unchanged, Require returns that same
        // instance.
        Assert.Same(operation, review.Require(sale));

        Assert.Null(TerminalPaymentReview.Find(sale, Guid.NewGuid()));
        // Changing only the terminal's CodePay settings is enough for the saved payment to count
        // as changed.
        var switched = operation with { Terminal = Terminal with { CodePay = new("APP", "MERCHANT", "LAN", "127.0.0.1", 8080, "T1", Serial) } };
        Assert.Throws<SaleConflictException>(() => review.Require(sale with { Header = sale.Header with { JalreraPayments = [switched] } }));
        Assert.Throws<SaleConflictException>(() => review.Require(sale with { Header = sale.Header with { JalreraPayments = [] } }));
        // A fresh sale without the payment is refused just as the emptied list is.
        Assert.Throws<SaleConflictException>(() => review.Require(SaleSnapshot.Create(1, 7, sale.Header.Taxes)));
    }

    [Fact]
    public void ATipIsSettledOnceOnTheApprovedPreauthorization()
    {
        var (journal, id) = Preauthorized();
        Assert.Equal("Ready", Assert.Single(journal.List(1)).State);

        var post = journal.BeginPostAuthorization(id, 3m);
        // The approved total is the 20.00 preauthorization plus the 3.00 tip, which makes 23.00.
        var approved = Answer(JalreraPaymentState.Approved, 23m, post.PostEcrReference);
        Assert.Equal(JalreraPaymentState.Approved, journal.RecordPostAuthorization(id, post.PostOperationId!.Value, approved).State);
        var settled = Assert.Single(journal.List(1));
        Assert.Equal(("Settled", 3m, 23m), (settled.State, settled.Tip, settled.Total));

        // The same answer again is accepted as a repeat; another one never replaces it.
        journal.RecordPostAuthorization(id, post.PostOperationId.Value, approved);
        Assert.Throws<InvalidOperationException>(() => journal.RecordPostAuthorization(id, post.PostOperationId.Value,
            approved with { Authorization = "AUTH-2" }));
        // Once a tip is settled, no further post-authorization can start.
        Assert.Throws<InvalidOperationException>(() => journal.BeginPostAuthorization(id, 1m));
    }

    [Fact]
    public void AnApprovalForAnotherAmountIsHeldForReview()
    {
        var (journal, id) = Preauthorized();
        var post = journal.BeginPostAuthorization(id, 3m);
        // The terminal approves 20.00 where 23.00 was expected, so the answer is kept as Uncertain
        // instead of being taken as settled.
        var answer = journal.RecordPostAuthorization(id, post.PostOperationId!.Value,
            Answer(JalreraPaymentState.Approved, 20m, post.PostEcrReference));
        Assert.Equal(JalreraPaymentState.Uncertain, answer.State);
        Assert.Contains("approved amount", answer.Message);
        Assert.Equal("Uncertain", Assert.Single(journal.List(1)).State);
        // An uncertain entry blocks any new attempt until it has been reviewed.
        Assert.Throws<InvalidOperationException>(() => journal.BeginPostAuthorization(id, 3m));
    }

    [Fact]
    public void ADeclinedTipReturnsThePreauthorizationForAnotherTry()
    {
        var (journal, id) = Preauthorized();
        var post = journal.BeginPostAuthorization(id, 3m);
        // A declined tip puts the entry back to Ready with a zero tip.
        journal.RecordPostAuthorization(id, post.PostOperationId!.Value, Answer(JalreraPaymentState.Declined, 0m, post.PostEcrReference));
        var ready = Assert.Single(journal.List(1));
        Assert.Equal(("Ready", 0m), (ready.State, ready.Tip));

        var retry = journal.BeginPostAuthorization(id, 2m);
        // Each attempt gets its own post-operation id, which is why the earlier attempt's answer
        // no longer matches.
        Assert.NotEqual(post.PostOperationId, retry.PostOperationId);
        // An answer for the earlier attempt is refused.
        Assert.Throws<InvalidOperationException>(() => journal.RecordPostAuthorization(id, post.PostOperationId.Value,
            Answer(JalreraPaymentState.Approved, 22m, post.PostEcrReference)));
    }

    [Fact]
    public void ATipNeedsWholeCentsAndAnApprovedPreauthorization()
    {
        var (journal, id) = Preauthorized();
        // 1.005 has a fraction of a cent.
        Assert.Throws<ArgumentException>(() => journal.BeginPostAuthorization(id, 1.005m));
        // An unknown id has no preauthorization to add a tip to.
        Assert.Throws<InvalidOperationException>(() => journal.BeginPostAuthorization(Guid.NewGuid(), 3m));
        var failed = Operation(15m);
        journal.Begin(Guid.NewGuid(), 1, failed);
        journal.RecordPreAuthorization(failed.Id, Answer(JalreraPaymentState.Declined, 0m, failed.EcrReference));
        // A declined preauthorization cannot take a tip.
        Assert.Throws<InvalidOperationException>(() => journal.BeginPostAuthorization(failed.Id, 3m));
    }
}
