using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif
using System.Text.Json;
#if WINDOWS
using Windows.Graphics;
#endif

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage {
  /// <summary>
  /// For each window size and fee level, this builds a 201-line sale, mounts a checkout page over
  /// it, opens each selected tender dialog, cancels it, and requires the sale to be unchanged. The
  /// finally block always puts the owner's original page back, even when a check throws.
  /// </summary>
  internal static async Task VerifyCashLayoutPreview(Window owner, IReadOnlyList<PosMenu> items,
    string[] paths, string folder) {
    var original = owner.Page;
    var checks = new List<object>();
    bool grow = Environment.GetCommandLineArgs().Contains("--cash-growth-preview");
    bool allTenders = Environment.GetCommandLineArgs().Contains("--all-tenders-preview");
    bool commercialFixture = Environment.GetCommandLineArgs().Contains("--commercial-cash-preview");
    bool clickButtons = Environment.GetCommandLineArgs().Contains("--cash-buttons-preview");
    try {
      // A width of 0 selects the full-screen presenter with no resize. Other entries use an
      // overlapped window resized to the given pixels.
      foreach (var dimensions in new[] { (0,0), (2560,1440), (1024,768) }) {
        foreach (decimal fee in new[] { 0m, 3.5m }) {
      var sale = SaleSnapshot.Create(1, 1, new TaxRates(6,4,0,0,0));
      sale = sale with { Header = sale.Header with { ValueFeeC = fee } };
      sale = sale with {
        Lines = Enumerable.Range(1, 201).Select(i => new DetailLine { Id = i, Descrip = "CASH PANEL LABEL STRESS",
          Cant = 1, Qty = 1, Price = 1 + (i % 10) * .37m, Vprice = 1 + (i % 10) * .37m, Price1 = 1 + (i % 10) * .37m }).ToArray()
      };
      var fixtureCatalog = new SaleStressCatalog(64, paths);
      fixtureCatalog.AddCashReproductionProduct();
      var fixtureAddress = new FirebirdAddress("127.0.0.1", 1,
        Path.Combine(folder, "NO-DATABASE.fdb"));
      var fixtureFinder = commercialFixture
        ? new FirebirdSaleGateway(fixtureAddress, fixtureAddress,
            new("NO-CONNECTION", "fixture-unused"), true, null) : null;
      var page = new Pos01Page(new CashierIdentity(1, "CASH LAYOUT TEST", 0), 1,
        "cash-layout-no-sale", () => { }, fixtureCatalog, fixtureFinder, fixtureFinder is null ? null : folder) {
        layoutPreview = true,
        productListOpen = true,
        session = new CartSession(new AgePreviewStore(sale), sale, null, null, 0m, null)
      };
      SqliteSaleStore? fixtureStore = null;
      if (grow) {
        // A new GUID in the file name gives every size and fee pass a fresh SQLite file, so scans
        // from one pass cannot carry into the next.
        string fixturePath = Path.Combine(folder, "cash-growth-" + Guid.NewGuid().ToString("N") + ".sqlite");
        fixtureStore = new SqliteSaleStore(fixturePath);
        // In growth mode the sale comes from the store, replacing the in-memory fixture built
        // above.
        sale = fixtureFinder is null
          ? fixtureStore.LoadOrCreate(1, 1, new(6, 4, 0, 0, 0))
          : fixtureStore.LoadCommercialSale(fixtureFinder.TargetId, 1, 1, new(6, 4, 0, 0, 0));
        if (fixtureFinder is not null) {
          page.commercialRegister = fixtureStore.OpenCommercialRegister(
            new CommercialCloseoutNumber(Guid.NewGuid(), fixtureFinder.TargetId, 1, 1), 1, 0);
        }
        page.store = fixtureStore;
        page.session = new CartSession(fixtureStore, sale, null, null, fee, null);
        await page.session.ConfigureSaleSettingsAsync();
        var names = new[] { "GROCERY ITEMS", "PAO", "OLIVES", "40 PK POLAND SPRING",
          "GROCERY TAX", "PRODUCE LIST", "MISC", "ICE", "BAGS", "CORONA", "CHARCOAL",
          "MODELO", "STELLA", "FRUIT" };
        page.posInstallation = fixtureCatalog.Installation with {
          Taxes = new(6, 4, 0, 0, 0),
          ValueFeeC = fee,
          Menu = names.Select((name, i) => new PosMenu(i + 1, name, "", 0, i % 10, 0, false, "", 0, false)).ToArray()
        };
      }
      page.productListState.Load(items);
      page.productImages = paths.ToDictionary(x => x, x => x);
#if WINDOWS
      var owned = (Microsoft.UI.Xaml.Window)owner.Handler!.PlatformView!;
      owned.AppWindow.SetPresenter(dimensions.Item1 == 0
        ? AppWindowPresenterKind.FullScreen : AppWindowPresenterKind.Overlapped);
      if (dimensions.Item1 > 0) owned.AppWindow.Resize(new(dimensions.Item1, dimensions.Item2));
#endif
      await NativePreviewLifecycle.MountAsync(page, () => owner.Page = page, "Cash layout host");
      page.Render(); await Task.Delay(700);
      page.UnbindKeyboard();
      page.productListPanel.LockPreviewInput();
      await page.productListPanel.PreviewMove(1);
      await Task.Delay(300);
      if (grow) {
        // This scans the same code 501 times. After scan n the quantities must sum to exactly n,
        // so each scan adds one unit and none is lost or doubled.
        for (int index = 1; index <= 501; index++) {
          await page.AddCode("123").WaitAsync(TimeSpan.FromSeconds(10));
          if (page.session.Current.Lines.Sum(x => x.Cant) != index)
            throw new InvalidOperationException("Repeated scan did not persist expected quantity " + index);
          // The progress file is written every 25 scans and at 201 and 501, so a hang shows
          // roughly how far the run got.
          if (index % 25 == 0 || index == 201 || index == 501) {
            await File.WriteAllTextAsync(Path.Combine(folder, "cash-layout-current.txt"),
              $"adding-{index}-width-{dimensions.Item1}-fee-{fee}-rows-{page.session.Current.Lines.Count}");
            await Task.Delay(80);
          }
        }
        sale = page.session.Current;
        await Task.Delay(500);
      }
      decimal due = DualPricing.Due(sale, TenderKind.Cash);
      // The first cash suggestion is the amount used for the three repeat cases when not testing
      // all tenders.
      decimal amount = PosCashSuggestions.ForCashPanel(due)[0];
      if (grow) {
        if (clickButtons) {
          ((IButtonController)DescendantViews(DescendantViews(page.productListPanel.Toolbar).OfType<GlossyButton>()
            .Single(x => x.Caption == "Main Screen"))
            .OfType<Microsoft.Maui.Controls.Button>()
            .Single()).SendClicked();
          if (page.productListOpen) throw new InvalidOperationException(
            "Main Screen did not close the product list");
        } else page.CloseProductList();
        await Task.Delay(300);
        var cashButton = DescendantViews(page.normalRight).OfType<GlossyButton>().Single(x => x.Caption == "Cash");
        // The Cash button is forced enabled and its inner button focused so the dialog opens from
        // the state a cashier would be in.
        cashButton.IsEnabled = true;
        DescendantViews(cashButton).OfType<Microsoft.Maui.Controls.Button>().Single().Focus();
        page.editing = true;
      }
      var cases = new List<(string Name, TenderKind Kind, decimal? Amount)>();
      if (allTenders) {
        foreach (decimal suggestion in PosCashSuggestions.ForCashPanel(due))
          cases.Add(($"suggested-{cases.Count + 1}", TenderKind.Cash, suggestion));
        // eWIC is left out here because it is opened through its own dialog further down.
        foreach (var kind in Enum.GetValues<TenderKind>().Where(x => x != TenderKind.Ewic))
          cases.Add((kind.ToString(), kind, null));
      } else
        for (int index = 0; index < 3; index++) cases.Add(($"repeat-{index}", TenderKind.Cash, amount));
      foreach (var test in cases) {
        string label = $"cash-{dimensions.Item1}-fee-{fee}-{test.Name}";
        await File.WriteAllTextAsync(Path.Combine(folder, "cash-layout-current.txt"), label);
        if (Environment.GetCommandLineArgs().Contains("--cash-register-render-preview")) page.Render();
        decimal tenderDue = DualPricing.Due(sale, test.Kind);
        // The "is" pattern covers the whole range-or-Jalrera test, so this means the commercial
        // fixture is on and the kind is Cash through TripleBridge, or Jalrera.
        bool realCashPath = commercialFixture &&
          test.Kind is >= TenderKind.Cash and <= TenderKind.External or TenderKind.Jalrera;
        Task showing;
        PaymentEntryDialog? opened = null;
        if (realCashPath) {
          page.editing = false;
          GlossyButton? tenderButton = !clickButtons ? null :
            test.Kind is >= TenderKind.Cash and < TenderKind.Custom
              ? DescendantViews(page.normalRight).OfType<GlossyButton>().Single(x => x.Caption == TenderCheckout.Caption(test.Kind)) : null;
          if (tenderButton is not null) {
            if (!tenderButton.IsEnabled) throw new InvalidOperationException(
              "Tender button is disabled: " + test.Name);
            var innerButton = DescendantViews(tenderButton).OfType<Microsoft.Maui.Controls.Button>().Single();
            innerButton.Focus();
            ((IButtonController)innerButton).SendClicked(); showing = page.IsModalShown();
          } else showing = page.CommercialTender(test.Kind, test.Kind != TenderKind.Cash ? test.Amount : null,
            false, null, test.Kind == TenderKind.Cash);
          // This polls up to 100 times at 50 ms, about 5 seconds. If the tender task finishes
          // before any dialog loads, it fails at once instead of waiting out the timeout.
          for (int attempt = 0; attempt < 100; attempt++) {
            opened = DescendantViews(page).OfType<PaymentEntryDialog>().FirstOrDefault();
            if (opened?.IsLoaded == true) break;
            if (showing.IsCompleted) throw new InvalidOperationException("Commercial tender ended before opening: " + test.Name);
            await Task.Delay(50);
          }
          if (opened?.IsLoaded != true) throw new TimeoutException("Commercial tender failed to mount: " + test.Name);
        } else {
          var created = new PaymentEntryDialog(test.Kind, tenderDue, null, false, null, null, false,
            sale, test.Kind != TenderKind.Cash ? test.Amount : null, false, null,
            test.Kind == TenderKind.Cash, true);
          opened = created;
          showing = await NativePreviewLifecycle.ShowModalAsync(created, () => page.ShowDialogAsync(created), label);
        }
        bool quickSelected = false;
        if (test.Kind == TenderKind.Cash && test.Amount.HasValue) {
          var panel = DescendantViews(opened).OfType<CashPanelLayout>().Single();
          // "suggested-" is 10 characters long, so Name[10..] is the 1-based suggestion number.
          // For example, "suggested-3" clicks quick button index 2.
          int index = test.Name.StartsWith("suggested-")
            ? int.Parse(test.Name[10..]) - 1 : 0;
          // Exactly five quick buttons must be mounted and visible before one is indexed.
          if (!panel.QuickAmounts.IsVisible || panel.QuickAmountButtons.Count != 5)
            throw new InvalidOperationException(
              "Cash quick amounts did not mount inside the panel.");
          ((IButtonController)DescendantViews(panel.QuickAmountButtons[index])
            .OfType<Microsoft.Maui.Controls.Button>().Single()).SendClicked();
          // The amount box must show the full value with two invariant decimals, for example 20
          // shown as "$20.00". Picking a suggestion must neither complete the dialog nor change
          // the sale.
          if (panel.Amount.Text != "$" + test.Amount.Value.ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture) ||
              opened.Answer.IsCompleted ||
              page.session.Current != sale)
            throw new InvalidOperationException(
              "Cash quick selection changed the sale or did not retain the complete amount.");
          quickSelected = true;
        }
        // Repeat runs wait longer between steps than the all-tenders sweep.
        await Task.Delay(allTenders ? 300 : 1500);
        // Only the first case of each size and fee pass is captured as a screenshot.
#if WINDOWS
        if (test == cases[0])
          await AgeVerificationPreviewPage.CaptureElement(
            (Microsoft.UI.Xaml.UIElement)((IElementHandler)page.Handler!).PlatformView!,
            folder, label + ".png");
#endif
        ((IButtonController)DescendantViews(opened.UsesTenderPanel
          ? DescendantViews(opened).OfType<CashPanelLayout>().Single().Cancel
          : DescendantViews(opened).OfType<PaymentDialogLayout>().Single().Cancel)
          .OfType<Microsoft.Maui.Controls.Button>().Single()).SendClicked();
        await showing.WaitAsync(TimeSpan.FromSeconds(5));
        decimal? answer = await opened.Answer;
        // A cancelled dialog must answer null, leave the sale equal to the captured one, and close
        // its modal.
        if (answer is not null || page.session.Current != sale || page.IsModalOpen)
          throw new InvalidOperationException("Cash cancellation changed the in-memory sale or left a modal open");
        checks.Add(new { Width = dimensions.Item1, Fee = fee, Test = test.Name, Rows = sale.Lines.Count,
          tenderDue, test.Amount, Buttons = test.Kind == TenderKind.Cash && opened.UsesTenderPanel,
          opened.UsesTenderPanel, QuickSelected = quickSelected });
      }
      if (allTenders) {
        // These terminal dialogs get a callback that throws, so any attempt to reach a payment
        // terminal fails the run.
        var pending = new List<(string, PosModalView, Task<bool> Answer)>();
        foreach (var kind in new[] { TenderKind.Custom, TenderKind.External,
          TenderKind.External, TenderKind.Jalrera }) {
          JalreraPaymentDialog dialog = new(kind, sale,
            (_, _, _) => throw new InvalidOperationException("No terminal allowed in fixture"),
            true);
          pending.Add(("terminal-" + kind, dialog, dialog.Answer));
        }
        var ewic = new EwicPaymentDialog(sale,
          new EwicBasket(Array.Empty<EwicAllocation>(), Array.Empty<EwicBenefit>()),
          () => false,
          (_, _) => throw new InvalidOperationException("No eWIC authorization allowed in fixture"),
          () => Task.CompletedTask, true);
        pending.Add(("eWIC", ewic, ewic.Answer));
        foreach (var test in pending) {
          await File.WriteAllTextAsync(Path.Combine(folder, "cash-layout-current.txt"),
            $"{test.Item1}-width-{dimensions.Item1}-fee-{fee}");
          Task showing = await NativePreviewLifecycle.ShowModalAsync(test.Item2, () => page.ShowDialogAsync(test.Item2), test.Item1);
          await Task.Delay(300);
          ((IButtonController)DescendantViews(DescendantViews(test.Item2).OfType<PaymentDialogLayout>().Single().Cancel)
            .OfType<Microsoft.Maui.Controls.Button>().Single()).SendClicked();
          await showing.WaitAsync(TimeSpan.FromSeconds(5));
          // An answer of true here would mean the payment was accepted instead of cancelled.
          if (await test.Answer || page.session.Current != sale || page.IsModalOpen)
            throw new InvalidOperationException("Terminal cancellation did not preserve the sale");
          checks.Add(new { Width = dimensions.Item1, Fee = fee, Test = test.Item1, Rows = sale.Lines.Count,
            test.Item2.UsesTenderPanel });
        }
      }
        }
      }
      // The top-level flags are fixed literals. Only Layouts carries the recorded results of each
      // case.
      var result = JsonSerializer.Serialize(new { CashAdded = true, TenderCancelled = false, HostRestored = false, Layouts = checks },
        new JsonSerializerOptions { WriteIndented = true });
      await File.WriteAllTextAsync(Path.Combine(folder, "results.json"), result);
    } finally { owner.Page = original; }
  }

  // Completes once a dialog has opened on this page and closed again.
  async Task IsModalShown() {
    while (!IsModalOpen) await Task.Delay(25);
    while (IsModalOpen) await Task.Delay(25);
  }
}
