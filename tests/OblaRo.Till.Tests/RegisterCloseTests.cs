using OblaRo.Connection.Tests;
using OblaRo.Storage;

namespace OblaRo.Till.Tests;

/// <summary>
/// The till's register close (CommercialStationStorage.CloseRegisterAsync, which cannot be opened here: its
/// CommercialOwnership holds a named EventWaitHandle, which Linux does not support) taken through the same parts: the Firebird plan checked on the preview as the freeze leaves it,
/// then the close frozen for background delivery, released and published to the back office.
/// </summary>
public sealed class RegisterCloseTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    readonly string folder = Directory.CreateTempSubdirectory("oblaro-till-").FullName;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
    }

    public async Task DisposeAsync()
    {
        await databases.DisposeAsync();
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AnOpenRegisterIsClosedIntoTheBackOffice()
    {
        var gateway = Store.Gateway(databases);
        var store = new SqliteSaleStore(Path.Combine(folder, "journal.sqlite"));
        store.LoadCommercialSale(gateway.TargetId, Store.Station, Store.Cashier, new TaxRates(7m, 0, 0, 0, 0));
        var seed = new CommercialNumberSeed(gateway.TargetId, Store.Station, 0, 0, 100m, DateTimeOffset.UtcNow);
        var number = new CommercialNumberStore(Path.Combine(folder, "numbers.sqlite")).ReserveCloseout(Guid.NewGuid(), seed);
        var register = store.OpenCommercialRegister(number, Store.Cashier, 100m);
        var id = register.Number.RegisterId;

        var preview = store.ReadCommercialReport(id);
        Assert.Throws<ArgumentException>(() =>
            FirebirdCloseoutWritePlan.Create(new(Guid.NewGuid(), preview, Store.Cashier, DateTimeOffset.Now, 100m)));
        preview = preview with { Register = preview.Register with { State = CommercialRegisterState.Closed } };
        FirebirdCloseoutWritePlan.Create(new(Guid.NewGuid(), preview, Store.Cashier, DateTimeOffset.Now, 100m));

        var close = store.FreezeDeferredCommercialClose(Guid.NewGuid(), id, register.Revision, Store.Cashier, 100m);
        store.ReleaseDeferredCloseLocally(id);
        Assert.Equal([id], store.ReadReadyDeferredCloses(gateway.TargetId));
        Assert.Equal(CommercialRegisterState.Closed,
            await new CommercialRegisterPublisher(store.DeferredCloseJournal, gateway).PublishAsync(id));
        Assert.Equal(100m, Convert.ToDecimal(await FirebirdDatabases.ScalarAsync(databases.Main,
            "SELECT CASHINIT FROM CLOSE_OUT WHERE NUMCLOSE=@p0", close.Number)));
        Assert.Empty(store.ReadReadyDeferredCloses(gateway.TargetId));
    }
}
