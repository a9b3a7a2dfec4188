using OblaRo.Core;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>
/// Guards around switching the till's current check to another restaurant guest, and the kitchen
/// locks on sent lines.
/// </summary>
public sealed class RestaurantGuardTests
{
    static readonly TaxRates Rates = new(7m, 0, 0, 0, 0);
    static readonly NamedOrderLink Target = new(Guid.NewGuid(), "TABLE 4", DateTimeOffset.UtcNow, 1);
    /// <summary>
    /// Target is one of two orders in this group, so a selection carries both the order and its
    /// group.
    /// </summary>
    static readonly RestaurantGuestPaymentGroup Group = new(Guid.NewGuid(), "ORDER-7", "7", "WINDOW",
        DateTimeOffset.UtcNow, [Target.Id, Guid.NewGuid()], 2);

    /// <summary>A till whose current check Select replaces with the one given.</summary>
    sealed class Till
    {
        public SaleSnapshot Sale = SaleSnapshot.Create(1, 1, Rates);
        public int Selections;
        public Func<SaleSnapshot>? Selected;
        /// <summary>
        /// Host is built anew on every read, but its lambdas read Sale through the Till, so a later
        /// change to Sale is seen by a host taken earlier.
        /// </summary>
        public RestaurantGuestNavigationHost Host => new(() => Sale, _ => Task.CompletedTask, () => Task.CompletedTask,
            (order, group, _, _) =>
            {
                Selections++;
                // Without Selected, Select rewrites the current check's header with the chosen
                // order and group; Selected lets a test make Select produce some other check.
                Sale = Selected?.Invoke() ?? Sale with { Header = Sale.Header with { Order = order, GuestPaymentGroup = group } };
                return Task.CompletedTask;
            });
    }

    [Fact]
    public async Task AGuestIsSelectedFromTheEditableCheck()
    {
        var till = new Till();
        var navigation = new RestaurantGuestNavigation();
        // The current sale id and revision are passed, so the check counts as the editable one.
        await navigation.SelectAsync(till.Host, Target, Group, till.Sale.Header.SaleId, till.Sale.Header.Revision);
        Assert.Equal(Target.Id, till.Sale.Header.Order!.Id);
        Assert.False(navigation.IsBusy);
    }

    [Fact]
    public async Task AStaleCheckOrOneWithAPaymentIsNotSwitched()
    {
        var till = new Till();
        var navigation = new RestaurantGuestNavigation();
        // A revision one ahead of the check's own is stale and must be refused as a conflict.
        await Assert.ThrowsAsync<SaleConflictException>(() =>
            navigation.SelectAsync(till.Host, Target, Group, till.Sale.Header.SaleId, till.Sale.Header.Revision + 1));
        // A 5.00 cash settlement is a payment on the check, which blocks the switch with the
        // message from BlockReason.
        till.Sale = till.Sale with { Header = till.Sale.Header with { Cash = new CashSettlement(5m, [new(Guid.NewGuid(), 5m, DateTimeOffset.UtcNow)]) } };
        var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            navigation.SelectAsync(till.Host, Target, Group, till.Sale.Header.SaleId, till.Sale.Header.Revision));
        Assert.Equal(RestaurantGuestSwitch.BlockReason(till.Sale), blocked.Message);
        // Neither refusal may reach Select.
        Assert.Equal(0, till.Selections);
    }

    [Fact]
    public async Task APaidCheckIsVerifiedAndLeftForTheNextCheck()
    {
        var till = new Till();
        // A cash-settled check is paid: VerifyPaid must run for it and Next must open a fresh
        // check before the guest is selected onto that one.
        till.Sale = till.Sale with { Header = till.Sale.Header with { Status = "CashSettled" } };
        var paid = till.Sale.Header.SaleId;
        var verified = new List<Guid>();
        var next = SaleSnapshot.Create(1, 1, Rates);
        var host = till.Host with { VerifyPaid = id => { verified.Add(id); return Task.CompletedTask; },
            Next = () => { till.Sale = next; return Task.CompletedTask; } };
        await new RestaurantGuestNavigation().SelectAsync(host, Target, Group, paid, 0);
        Assert.Equal([paid], verified);
        // The guest ends up on the next check, not on the paid one.
        Assert.Equal((next.Header.SaleId, Target.Id), (till.Sale.Header.SaleId, till.Sale.Header.Order!.Id));

        // A cursor that stays on the paid check is not taken for the next one.
        till.Sale = till.Sale with { Header = till.Sale.Header with { Status = "CashSettled", Order = null } };
        await Assert.ThrowsAsync<SaleConflictException>(() => new RestaurantGuestNavigation().SelectAsync(
            till.Host, Target, Group, till.Sale.Header.SaleId, 0));
    }

    [Fact]
    public async Task ASelectionThatLandsElsewhereIsRefused()
    {
        var till = new Till();
        // The check after Select carries the order but keeps its old group, so it does not match
        // the requested selection.
        till.Selected = () => till.Sale with { Header = till.Sale.Header with { Order = Target } };
        await Assert.ThrowsAsync<SaleConflictException>(() =>
            new RestaurantGuestNavigation().SelectAsync(till.Host, Target, Group, till.Sale.Header.SaleId, 0));
    }

    [Fact]
    public async Task OverlappingSelectionsAreRejected()
    {
        var till = new Till();
        var navigation = new RestaurantGuestNavigation();
        var release = new TaskCompletionSource();
        // Select does not finish until release completes, so the first call is still in flight
        // when the second one starts.
        var host = till.Host with { Select = (order, group, _, _) => release.Task.ContinueWith(_ =>
            { till.Sale = till.Sale with { Header = till.Sale.Header with { Order = order, GuestPaymentGroup = group } }; }) };
        var first = navigation.SelectAsync(host, Target, Group, till.Sale.Header.SaleId, 0);
        // A second selection while one is running is refused at once, not queued.
        await Assert.ThrowsAsync<InvalidOperationException>(() => navigation.SelectAsync(host, Target, Group, till.Sale.Header.SaleId, 0));
        // Release before awaiting, or the first call never completes.
        release.SetResult();
        await first;
    }

    [Fact]
    public void ASentModifierLocksItsWholeRootAndItsGuest()
    {
        var parent = new DetailLine { Descrip = "BURGER", RestaurantGuest = 1 };
        // The modifier belongs to the burger's root, and only the modifier is marked as sent.
        var modifier = new DetailLine { Descrip = "NO ONION", RestaurantGuest = 1, ModifierRootId = parent.LineId };
        var other = new DetailLine { Descrip = "SODA", RestaurantGuest = 2 };
        var sale = SaleSnapshot.Create(1, 1, Rates) with { Lines = [parent, modifier, other] };
        var sent = new HashSet<Guid> { modifier.LineId };

        // A sent modifier makes its root count as sent too, so the whole root is locked.
        Assert.True(RestaurantKitchenLocks.IsSent(sale, parent, sent));
        Assert.False(RestaurantKitchenLocks.CanEdit(sale, parent, true, sent));
        Assert.True(RestaurantKitchenLocks.CanEdit(sale, other, true, sent));
        // Guest 1 has a sent line and cannot be moved; guest 2 has none.
        Assert.False(RestaurantKitchenLocks.CanMoveGuest(sale, 1, true, sent));
        Assert.True(RestaurantKitchenLocks.CanMoveGuest(sale, 2, true, sent));
        // Unknown kitchen history and a guest without active lines fail closed.
        Assert.False(RestaurantKitchenLocks.CanEdit(sale, other, false, new HashSet<Guid>()));
        Assert.False(RestaurantKitchenLocks.CanMoveGuest(sale, 3, true, new HashSet<Guid>()));
    }
}
