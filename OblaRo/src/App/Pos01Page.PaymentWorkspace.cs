using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
#if WINDOWS
using Windows.Graphics;
using NativeWindow = Microsoft.UI.Xaml.Window;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>Open every tender panel against a throwaway sale and record that none of them changes it.</summary>
    internal static async Task RunTenderPanelsPreviewAsync(Window owner, string folder)
    {
        // Refuses to run outside the isolated preview launch, because the run swaps the window's
        // page and resizes the native window.
        if (!Environment.GetCommandLineArgs().Contains("--tender-panels-preview"))
            throw new InvalidOperationException("Tender panel checks require the isolated preview.");
        var originalPage = owner.Page;
#if WINDOWS
        var nativeWindow = (NativeWindow)owner.Handler!.PlatformView!;
#endif
        var checks = new List<string>();
        var cases = new List<object>();
        var children = new List<object>();
        var json = new JsonSerializerOptions { WriteIndented = true };
        var passed = false;
        try
        {
            foreach (var size in new (int, int)[] { (1024, 768), (2560, 1440) })
            {
                foreach (var fee in new[] { 0m, 3.5m })
                {
                    var tag = size.Item1 + "-fee-" + fee;
                    // Points at a file that is never created, so any attempt to open a database
                    // would surface instead of silently succeeding.
                    var address = new FirebirdAddress("127.0.0.1", 1, Path.Combine(folder, "NO-DATABASE.fdb"));
                    var gateway = new FirebirdSaleGateway(address, address,
                        new FirebirdSessionCredentials("NO-CONNECTION", "fixture-unused"), true, null, null);
                    // One SQLite file per size and fee pair, for example
                    // "tender-panels-1024-fee-3.5.sqlite", so cases never share stored state.
                    var store = new SqliteSaleStore(Path.Combine(folder, "tender-panels-" + tag + ".sqlite"));
                    var taxes = new TaxRates(6m, 4m, 0m, 0m, 0m);
                    var loaded = store.LoadCommercialSale(gateway.TargetId, 1, 1, taxes);
                    var register = store.OpenCommercialRegister(
                        new CommercialCloseoutNumber(Guid.NewGuid(), gateway.TargetId, 1, 1), 1, 0m);
                    var session = new CartSession(store, loaded, null, null, fee, taxes);
                    await session.ConfigureSaleSettingsAsync();
                    // Twelve identical lines at 40 each make a 480 subtotal before taxes and fee,
                    // enough to exceed the 10 cash tender accepted below.
                    for (var index = 1; index <= 12; index++)
                    {
                        await session.AddAsync(new DetailLine
                        {
                            Id = index,
                            Barcode = (900000 + index).ToString(CultureInfo.InvariantCulture),
                            Descrip = "SAMPLE FOOD " + index,
                            Cant = 1m,
                            Qty = 1m,
                            Qtymulti = 1,
                            Price = 40m,
                            Vprice = 40m,
                            Price1 = 40m,
                            Nosaver = 1,
                            Typetrans = 1,
                            Tax1 = 1,
                            Tax2 = 1,
                            Fs = 1,
                            Wic = 1
                        });
                    }
                    var saved = session.Current;
                    // Snapshot of the stored sale taken before any panel opens; the final check
                    // compares against this exact JSON.
                    var savedJson = JsonSerializer.Serialize(store.LoadCommercialSale(gateway.TargetId, 1, 1, taxes));
                    // Builds an in-memory tendered copy of the saved sale for the panels to read;
                    // the session itself is never given this result.
                    var sale = TenderCheckout.AcceptManual(saved, Guid.NewGuid(), TenderKind.Cash, 10m,
                        DateTimeOffset.UtcNow, false, null, 0m, null, null);
                    var catalog = new SaleStressCatalog(64, Array.Empty<string>());
                    var page = new Pos01Page(new CashierIdentity(1, "TENDER PANEL TEST", 0), 1, "tender-panels-no-sale",
                        () => { }, catalog, gateway, folder)
                    {
                        layoutPreview = true,
                        session = session,
                        store = store,
                        commercialRegister = register,
                        posInstallation = catalog.Installation with { Taxes = taxes, ValueFeeC = fee },
                        weightMailbox = new PosSerialWeightMailbox(false)
                    };
                    // The overlapped presenter is set first so the resize applies to a normal
                    // window rather than a maximized or full-screen one.
#if WINDOWS
                    nativeWindow.AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                    nativeWindow.AppWindow.Resize(new SizeInt32(size.Item1, size.Item2));
#endif
                    await NativePreviewLifecycle.MountAsync(page, DetachPreviewHost, "Tender panels host");
                    page.Render();
                    // Keyboard handling is detached so panel cases are not driven by stray key
                    // input during the run.
                    page.UnbindKeyboard();
                    // The weight timer is created but never started here; it only has to exist
                    // with its handler for panels that reference it.
                    page.weightTimer = page.Dispatcher.CreateTimer();
                    page.weightTimer.Interval = TimeSpan.FromMilliseconds(200);
                    page.weightTimer.Tick += page.WeightTick;
                    page.RefreshScaleInputScope();
                    await PrimeTenderPanelsAsync();

                    var now = DateTimeOffset.UtcNow;
                    var line = sale.Lines[0];
                    var item = new EwicItem("0", line.Barcode, line.Descrip, "01", "001", "EA", 1m,
                        DateOnly.FromDateTime(now.DateTime).AddDays(-1), DateOnly.FromDateTime(now.DateTime).AddDays(30), false);
                    var basket = new EwicBasket(
                        [new EwicAllocation(line.LineId, line.Descrip, item, 1m, 40m, 1m, 0m)], []);
                    var operation = new EwicPaymentOperation(Guid.NewGuid(), "TenderPanels", "01-00000999", 1,
                        new JalreraTerminalSettings("TCP", "fixture.invalid", 10009, "", 0, "fixture-terminal", 120000),
                        new EwicProgram(1, "SAMPLE APL", "123456", "507979", true),
                        new EwicCatalogVersion(1, "123456", "507979", "fixture", new string('a', 64), now, 1, 1),
                        "507979", "4321", true, basket, now, EwicPaymentState.AuthorizationPending, null, null);

                    // eWIC is excluded because it has its own dialog and basket-based case further
                    // down.
                    foreach (var kind in Enum.GetValues<TenderKind>().Where(kind => kind != TenderKind.Ewic))
                    {
                        var maximum = kind switch
                        {
                            TenderKind.Wic => ExternalWicPayments.Available(sale),
                            TenderKind.EbtFood => EbtFoodPayments.Available(sale),
                            _ => DualPricing.Due(sale, kind)
                        };
                        // Only stored-value and benefit tenders get an upper limit; the others are
                        // opened with no limit, only the maximum due.
                        decimal? limit = kind is TenderKind.Gift or TenderKind.StoreCredit
                            or TenderKind.EbtFood or TenderKind.Wic ? maximum : null;
                        var dialog = new PaymentEntryDialog(kind, maximum, null, false,
                            kind == TenderKind.Custom ? "Configured tender" : null, limit, false, sale,
                            kind == TenderKind.Check ? 5m : null,
                            kind is TenderKind.Credit or TenderKind.Debit or TenderKind.EbtCash
                                or TenderKind.EbtFood or TenderKind.Wic,
                            null, false, true);
                        // The case passes only when the dialog answers with no value, i.e. it was
                        // cancelled rather than accepted.
                        await RunPanelCaseAsync("manual-" + kind, kind, dialog, async () => !(await dialog.Answer).HasValue);
                    }

                    foreach (var kind in new[] { TenderKind.Credit, TenderKind.Debit, TenderKind.EbtCash, TenderKind.EbtFood })
                    {
                        var dialog = new JalreraPaymentDialog(kind, sale,
                            (_, _, _) => throw new InvalidOperationException("No terminal allowed"), true, 0m, false, null);
                        await RunPanelCaseAsync("jalrera-" + kind, kind, dialog, async () => !await dialog.Answer);
                    }

                    await ShowCashPanelsAsync();
                    await ShowSplitPanelsAsync();
                    var ewic = new EwicPaymentDialog(sale, basket, () => false,
                        (_, _) => throw new InvalidOperationException("No eWIC authorization allowed"),
                        () => Task.CompletedTask, true);
                    await RunPanelCaseAsync("ewic", TenderKind.Ewic, ewic, EwicPanelCancelledAsync);
                    await ShowSavedPanelsAsync(false);
                    await ShowSavedPanelsAsync(true);

                    // The connect and resolve callbacks throw, so merely constructing the inquiry
                    // must not touch either.
                    var inquiry = new EwicBalanceDialog(true,
                        (_, _) => throw new InvalidOperationException("Inquiry constructor must never connect"),
                        (_, _) => throw new InvalidOperationException("Inquiry constructor must never resolve benefits"),
                        true);
                    Check(inquiry.UsesTenderPanel && !inquiry.IsLoaded,
                        "Payment inquiry supports embedded presentation without opening a connection " + tag);
                    inquiry.NotifyClosed();
                    // Identity and serialized-form comparison: the session must still hold the
                    // same sale object and the stored sale must serialize identically, so a panel
                    // that persisted or replaced the sale fails the check even if totals match.
                    Check(ReferenceEquals(session.Current, saved)
                        && savedJson == JsonSerializer.Serialize(store.LoadCommercialSale(gateway.TargetId, 1, 1, taxes))
                        && store.ReadCommercialReceipt(saved.Header.SaleId) is null
                        && page.serialDevices == null,
                        "All panel presentations preserve the commercial sale and allocate no invoice or hardware " + tag);
                    // The original page is restored between cases, and the short delay lets the
                    // previous host detach before the next mount.
                    owner.Page = originalPage;
                    await Task.Delay(50);
                }
            }
            // Only reached when every size and fee pair completes without throwing; otherwise the
            // results file records a failure.
            passed = true;
        }
        finally
        {
            // Runs even after a failure so the window is never left showing the preview page.
            owner.Page = originalPage;
            // The results file is written on both success and failure, with Passed reflecting
            // whether every loop finished.
            await File.WriteAllTextAsync(Path.Combine(folder, "tender-panels-results.json"), JsonSerializer.Serialize(new
            {
                Passed = passed,
                Version = 1,
                FlatColors = AppAppearance.FlatColors,
                OpensDatabase = false,
                OpensTerminal = false,
                AllocatesInvoice = false,
                OpensHardware = false,
                Cases = cases,
                Children = children,
                Checks = checks,
                Scope = "Presentation and cancellation only. Commercial preflight is covered separately by TenderReuse; eWIC inquiry construction only, with no device connection."
            }, json));
        }
    }
}
