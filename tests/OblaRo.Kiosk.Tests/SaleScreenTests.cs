/*
 * Opens the sale screen against seeded Firebird databases with an item in a department whose
 * AGECHECK is 21, then keys items on the page keypad. The tests check the age dialog for an adult
 * and an under-age customer, the exit from a price entry, and a cancelled check on a practice
 * sale. InitializeAsync lays the page out at 1920x1080 and waits for the register line and an idle
 * page before any test runs. DisposeAsync replaces the window's page before dropping the
 * databases. Key types a code and presses Enter, retrying up to six times until an opened
 * AgeVerificationPage appears, then switches it to manual entry.
 */
using System.Globalization;
using OblaRo.App;
using OblaRo.Connection.Tests;

namespace OblaRo.Kiosk.Tests;

/// <summary>
/// The sale screen (Pos01Page) as the sign-in opens it: the Firebird catalog and gateway, the station's commercial SQLite
/// journal, PrepareBeforeMainAsync, then the window's appearing; items are keyed on its keypad.
/// </summary>
public sealed class SaleScreenTests : IAsyncLifetime
{
    readonly FirebirdDatabases databases = new();
    Pos01Page page = null!;

    public async Task InitializeAsync()
    {
        await databases.InitializeAsync();
        await Store.SeedAsync(databases);
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE SETUP SET DOBID=1");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO DPTO(ID,NUM,DESCRIP,VIEWPOS,AGECHECK) VALUES(2,2,'BEER',1,21)");
        await FirebirdDatabases.ExecuteAsync(databases.Main, "INSERT INTO SECTION(ID,DPTO,DESCRIP,VIEW_POS) VALUES(2,2,'LAGER',1)");
        // The item is created through the helper, then moved into the age-checked department and
        // section, so keying 1001 opens the age dialog.
        await Store.AddItemAsync(databases, 1001, "1001", "LAGER SIX PACK", 9.99m);
        await FirebirdDatabases.ExecuteAsync(databases.Main, "UPDATE ITEMS SET DPTO=2,SECTION=2 WHERE ID=1001");

        page = await Headless.OpenSaleAsync(databases, 0);
        // The sale screen builds its controls when it is resized, so without this pass the keypad
        // the tests tap would not exist.
        Headless.Layout(page);
        await Headless.Until(() => Texts.Contains("Register open · Starting cash $0.00"), "sale screen with its register");
        await Headless.Idle(page);
    }

    public Task DisposeAsync()
    {
        // Closing the window unloads the page, which stops its timers and screens.
        page.Window.Page = new ContentPage();
        return databases.DisposeAsync();
    }

    /// <summary>
    /// Reads every label under the sale page, open dialogs included, with a null text read as
    /// empty.
    /// </summary>
    IEnumerable<string> Texts => Headless.Descendants(page).OfType<Label>().Select(x => x.Text ?? "");

    async Task<AgeVerificationPage> Key(string code)
    {
        AgeVerificationPage? dialog = null;
        // Keys are ignored while the start's register check still holds the screen: the cashier keys again.
        for (var attempt = 0; dialog is null; attempt++)
        {
            // first: true picks the earliest button in tree order, the page's keypad, rather than
            // a same-captioned button in a dialog above it.
            foreach (var key in code) Headless.Tap(page, key.ToString(), first: true);
            Headless.Tap(page, "Enter", first: true);
            // Each attempt waits 3 s; the when filter swallows the timeouts of attempts 0 to 4, so
            // a sixth timeout propagates and fails the test.
            try { await Headless.Until(() => (dialog = Headless.Descendants(page).OfType<AgeVerificationPage>().FirstOrDefault(Headless.Opened)) is not null, "age check", 3000); }
            catch (TimeoutException) when (attempt < 5) { }
        }
        // Manual entry is what exposes the date-of-birth field that Birth finds by its semantic
        // description.
        Headless.Tap(dialog!, "Manual entry");
        return dialog!;
    }

    static Entry Birth(AgeVerificationPage dialog)
        => Headless.Descendants(dialog).OfType<Entry>().Single(x => SemanticProperties.GetDescription(x) == "Manual date of birth");

    /// <summary>
    /// One day more than the years puts the birthday already past: Born(30) gives an age of exactly
    /// 30, and Born(20) an age of 20, below the department's 21.
    /// </summary>
    static string Born(int yearsAgo) => DateTime.Today.AddYears(-yearsAgo).AddDays(-1).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);

    [Fact]
    public async Task AnAgeCheckedCatalogItemIsAddedForAnAdult()
    {
        var dialog = await Key("1001");
        Birth(dialog).Text = Born(30);
        Headless.Tap(dialog, "Approve & add item");
        await Headless.Until(() => Texts.Contains("LAGER SIX PACK"), "line added");
        Assert.Empty(Headless.Descendants(page).OfType<AgeVerificationPage>());
    }

    [Fact]
    public async Task AnUnderAgeCustomerCannotBeApprovedAndTheItemIsNotAdded()
    {
        var dialog = await Key("1001");
        Birth(dialog).Text = Born(20);
        // The warning shows as soon as the text is set, before the entry is completed.
        Assert.Contains("Age requirement not met", Headless.Descendants(dialog).OfType<Label>().Select(x => x.Text));
        // Tap throws InvalidOperationException when no enabled button has the caption, so this
        // proves Approve is disabled.
        Assert.Throws<InvalidOperationException>(() => Headless.Tap(dialog, "Approve & add item"));
        ((IEntry)Birth(dialog)).Completed();

        // Cancel item closes the dialog; the label check below shows the line was not added.
        Headless.Tap(dialog, "Cancel item");
        await Headless.Until(() => !Headless.Descendants(page).OfType<AgeVerificationPage>().Any(), "dialog closed");
        Assert.DoesNotContain("LAGER SIX PACK", Texts);
    }

    [Fact]
    public async Task ExitInAPriceEntryLeavesThePriceAsItWas()
    {
        // This item stays out of the age-checked department, so keying 1002 adds its line with no
        // age dialog.
        await Store.AddItemAsync(databases, 1002, "1002", "RICE", 2.99m);
        foreach (var key in "1002") Headless.Tap(page, key.ToString(), first: true);
        Headless.Tap(page, "Enter", first: true);
        await Headless.Until(() => Texts.Contains("RICE"), "line added");
        await Headless.Idle(page);
        Headless.Tap(page, "Options");
        await Headless.Until(() => Headless.Descendants(page).OfType<PosOptionsDialog>().Any(Headless.Opened), "options");
        // The option caption is matched exactly, number and separator included.
        Headless.Tap(page, "2 -. CHANGE PRICE");
        NumericEntryDialog? entry = null;
        await Headless.Until(() => (entry = Headless.Descendants(page).OfType<NumericEntryDialog>().FirstOrDefault(Headless.Opened)) is not null, "price entry");
        // The exit button heads the dialog.
        Headless.Tap(entry!, Headless.Descendants(entry!).OfType<GlossyButton>().First().Caption);
        // Answer completes when the dialog closes; awaiting it and then Idle lets the page finish
        // handling the exit before the price is read.
        await entry!.Answer;
        await Headless.Idle(page);
        // session is a private CartSession field read by reflection; its single line must still be
        // priced at 2.99.
        var session = Headless.Field<CartSession>(page, "session");
        Assert.Equal(2.99m, session.Current.Lines.Single().Price);
    }

    [Fact]
    public async Task ACheckDialogDismissedOnAPracticeSaleLeavesTheScreenUsable()
    {
        // A practice sale: no catalog and no store gateway, so Check opens the practice tender dialog.
        var practice = await Headless.AppearAsync(new Pos01Page(new CashierIdentity(Store.Cashier, "ANA", 0), Store.Station, "kiosk-tests-practice", () => { }));
        Headless.Layout(practice);
        // A practice page shows it is ready through practiceRegisterReady rather than the register
        // label the other tests wait for.
        await Headless.Until(() => Headless.Field<bool>(practice, "practiceRegisterReady"), "practice register");
        await Headless.Idle(practice);
        try
        {
            Headless.Tap(practice, "Check", first: true);
            PaymentEntryDialog? check = null;
            await Headless.Until(() => (check = Headless.Descendants(practice).OfType<PaymentEntryDialog>().FirstOrDefault(Headless.Opened)) is not null, "check dialog");
            Headless.Tap(check!, "Cancel");
            // A cancelled payment dialog answers null.
            Assert.Null(await check!.Answer);
            await Headless.Idle(practice);
        }
        finally { practice.Window.Page = new ContentPage(); }
    }
}
