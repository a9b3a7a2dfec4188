using OblaRo.Kitchen;
using static OblaRo.Kitchen.Tests.KitchenTestHost;

namespace OblaRo.Kitchen.Tests;

public sealed class KitchenStoreRuleTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "kds-store-" + Guid.NewGuid().ToString("N"));
    private readonly KitchenStore store;

    public KitchenStoreRuleTests() => store = new KitchenStore(Path.Combine(folder, "kitchen.sqlite"), "store-1");

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open, so they are cleared before the folder is
        // deleted; a delete that still fails does not fail the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// With no lines given, the order holds one Burger with line id "a".
    /// </summary>
    private KitchenTicketSnapshot Submit(string id, string payment = "Unpaid", params KitchenLine[] lines) =>
        store.Submit(Order("store-1", id, payment, lines.Length == 0 ? [Line("a", "Burger")] : lines)).Ticket;

    private KitchenTicketSnapshot Apply(KitchenTicketSnapshot ticket, KitchenActionKind kind, string? line = null, bool prepared = true) =>
        store.Apply(Act(ticket, kind, line, prepared)).Ticket;

    [Fact]
    public void A_resent_submission_is_a_duplicate_and_a_changed_one_is_a_conflict_left_in_history()
    {
        var order = Order("store-1", "s1", "Unpaid", Line("a", "Burger"));
        var first = store.Submit(order).Ticket;
        var again = store.Submit(order);
        Assert.True(again.Duplicate);
        // A duplicate returns the stored ticket without raising its revision.
        Assert.Equal(first.Revision, again.Ticket.Revision);

        Assert.Throws<KitchenConflictException>(() => store.Submit(order with { Lines = [Line("a", "Burger", 2)] }));
        // A new submission reusing line id "a" for another dish also conflicts.
        Assert.Throws<KitchenConflictException>(() => Submit("s2", "Unpaid", Line("a", "Pizza")));
        // Both refusals stay in history as Review entries, newest first, above the original
        // Accepted.
        Assert.Equal(["Review", "Review", "Accepted"], store.ReadHistory(first.TicketId).Select(x => x.Outcome));
    }

    [Fact]
    public void New_items_on_a_ready_ticket_send_it_back_to_preparing_and_keep_the_old_items()
    {
        // Ready marks the burger prepared; the new submission then merges into the same ticket,
        // raising its revision by one.
        var ticket = Apply(Submit("s1"), KitchenActionKind.Ready);
        var merged = Submit("s2", "Unpaid", Line("b", "Fries"));
        Assert.Equal((KitchenStage.Preparing, ticket.Revision + 1), (merged.Stage, merged.Revision));
        Assert.Equal([("a", true), ("b", false)], merged.Items.Select(x => (x.Line.LineId, x.Prepared)));
    }

    [Theory]
    [InlineData("Paid", "Unpaid", "Paid")]
    [InlineData("Partial", "Unpaid", "Partial")]
    [InlineData("Partial", "Paid", "Paid")]
    [InlineData("Unpaid", "Partial", "Partial")]
    public void Payment_state_never_moves_backwards(string before, string incoming, string after)
    {
        Submit("s1", before);
        Assert.Equal(after, Submit("s2", incoming, Line("b", "Fries")).PaymentState);
    }

    [Theory]
    [InlineData(KitchenStage.Preparing, KitchenActionKind.Start)]
    [InlineData(KitchenStage.Preparing, KitchenActionKind.Deliver)]
    [InlineData(KitchenStage.New, KitchenActionKind.Recall)]
    [InlineData(KitchenStage.Delivered, KitchenActionKind.Ready)]
    [InlineData(KitchenStage.Delivered, KitchenActionKind.SetItemPrepared)]
    public void An_action_the_stage_does_not_allow_is_a_conflict(KitchenStage stage, KitchenActionKind kind)
    {
        var ticket = Submit("s1");
        // The ticket reaches the wanted stage only through allowed actions: Start, then Ready and
        // Deliver.
        if (stage != KitchenStage.New) ticket = Apply(ticket, KitchenActionKind.Start);
        if (stage == KitchenStage.Delivered) ticket = Apply(Apply(ticket, KitchenActionKind.Ready), KitchenActionKind.Deliver);
        Assert.Equal(stage, ticket.Stage);
        Assert.Throws<KitchenConflictException>(() => Apply(ticket, kind, "a"));
        // The refused action is recorded as the newest history entry.
        Assert.Equal("Conflict", store.ReadHistory(ticket.TicketId, 1)[0].Outcome);
    }

    [Fact]
    public void Items_drive_the_stage_and_recall_reopens_a_delivered_ticket()
    {
        var ticket = Apply(Submit("s1", "Unpaid", Line("a", "Burger"), Line("b", "Fries")), KitchenActionKind.Ready);
        // Marking an item not prepared moves a Ready ticket back to Preparing.
        ticket = Apply(ticket, KitchenActionKind.SetItemPrepared, "b", false);
        Assert.Equal(KitchenStage.Preparing, ticket.Stage);
        ticket = Apply(Apply(Apply(ticket, KitchenActionKind.SetItemPrepared, "b"), KitchenActionKind.Deliver), KitchenActionKind.Recall);
        // Recall reopens the delivered ticket as Preparing, flags it as recalled and clears every
        // item's prepared mark.
        Assert.Equal((KitchenStage.Preparing, true), (ticket.Stage, ticket.Recalled));
        Assert.All(ticket.Items, x => Assert.False(x.Prepared));
    }

    [Fact]
    public void A_stale_revision_is_refused_and_a_repeated_action_is_a_duplicate()
    {
        var ticket = Submit("s1");
        var start = Act(ticket, KitchenActionKind.Start);
        var started = store.Apply(start).Ticket;
        // The same action applied again is a duplicate and leaves the revision unchanged.
        Assert.True(store.Apply(start).Duplicate);
        Assert.Equal(started.Revision, Assert.Single(store.ListTickets()).Revision);
        // The old snapshot carries a revision the store has already moved past, so it is refused.
        Assert.Throws<KitchenConflictException>(() => Apply(ticket, KitchenActionKind.Ready));
        // The same action sent again with a different kind is a conflict, not a duplicate.
        Assert.Throws<KitchenConflictException>(() => store.Apply(start with { Kind = KitchenActionKind.Ready }));
    }

    [Theory]
    [InlineData("other-store", "Unpaid", 1, "b")]
    [InlineData("store-1", "Refunded", 1, "b")]
    [InlineData("store-1", "Unpaid", 0, "b")]
    [InlineData("store-1", "Unpaid", 1, "a")]
    [InlineData("store-1", "Unpaid", 1, "b\u0007")]
    public void Invalid_submissions_are_refused(string storeId, string payment, int quantity, string secondId)
    {
        var order = Order(storeId, "s1", payment, Line("a", "Burger", quantity), Line(secondId, "Fries"));
        Assert.Throws<ArgumentException>(() => store.Submit(order));
        // Nothing from a refused submission is stored, not even a delivered ticket.
        Assert.Empty(store.ListTickets(true));
    }

    [Fact]
    public void A_journal_belongs_to_the_store_that_opened_it_first()
    {
        // The file was opened for store-1 in the constructor, so opening it for store-2 throws.
        Assert.Throws<InvalidOperationException>(() => new KitchenStore(Path.Combine(folder, "kitchen.sqlite"), "store-2"));
    }
}
