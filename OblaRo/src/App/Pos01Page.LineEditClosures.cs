/*
 * Nested holder classes for Pos01Page; a caller fills each one's fields and then hands its methods
 * on as callbacks. They cover cart edits (adding an item, changing description, price or quantity,
 * department cash), catalog price overrides, rounding differences, cash panel and header
 * visibility, journal and menu button construction, kiosk category checks, customer display reset,
 * and serial scanner and scale input. Cart methods act on the CartSession they are given and read
 * page state through their page or owner field. Serial events come in on the device's thread and
 * are counted and passed to the page dispatcher before any barcode is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
    private sealed partial class abn
    {
        /// <summary>
        /// Takes the first matching cart path in this order: kiosk with modifier groups and
        /// per-modifier quantities; any modifier groups with quantity above 1; a split offer;
        /// modifier groups alone; a kiosk product with no rename, price or quantity prompt;
        /// otherwise an ordinary scan. For example, quantity 3 with modifier groups outside the
        /// kiosk takes the second path with (int)3. In the scan path, the second argument is "Deli
        /// == 0" when ValueFeeC is positive, and otherwise LineByLine and not special.
        /// </summary>
        internal async Task AddItemAsync(CartSession cart)
        {
            if (jlk.jle.Kiosk && jlk.modifiers?.Groups?.Count > 0 && jlk.kioskModifierQuantities != null)
                acceptedId = await cart.AddKioskConfiguredProductsAsync(item, jlk.modifiers,
                    jlk.modifierChoices ?? Array.Empty<string>(), (int)quantity,
                    jlk.kioskModifierQuantities, jlk.kioskExtraPrices, splitOffer ?? configuredOffer);
            else if (jlk.modifiers?.Groups?.Count > 0 && quantity > 1)
                acceptedId = await cart.AddKioskConfiguredProductsAsync(item, jlk.modifiers,
                    jlk.modifierChoices ?? Array.Empty<string>(), (int)quantity, splitOffer ?? configuredOffer);
            else if (splitOffer != null)
            {
                // AddSplitOfferAsync returns no line id, so the id is taken from the last cart
                // line. This relies on the new line having been appended at the end.
                await cart.AddSplitOfferAsync(item, splitOffer, splitUnits, item.Price, item.Vprice);
                acceptedId = cart.Current.Lines.Last().LineId;
            }
            else if (jlk.modifiers?.Groups?.Count > 0)
                acceptedId = await cart.AddConfiguredProductAsync(item, jlk.modifiers,
                    jlk.modifierChoices ?? Array.Empty<string>());
            else if (jlk.jle.Kiosk && jlk.kioskQuantity.HasValue && !jlk.product.Rename && !jlk.product.AskPrice
                     && !jlk.product.AskQuantity)
                acceptedId = await cart.ScanKioskProductAsync(item);
            else
                acceptedId = await cart.ScanAsync(item,
                    config.ValueFeeC > 0 ? item.Deli == 0 : config.LineByLine && !special);

            // Single throws unless exactly one line carries acceptedId. The selection is stored as
            // the line's Noline, not its Guid.
            jlk.jle.selectedLine = cart.Current.Lines.Single(x => x.LineId == acceptedId).Noline;
            jlk.jle.menuNotes.Accepted(note);
            // Cleared after each add, so a later add does not see the refund flag still set.
            jlk.jle.refundNext = false;
            // The confirmation sound plays only for a live-weight item when the Primary serial
            // input uses the StaticRetail protocol. A null SerialInput or a missing Primary input
            // yields null through the ?. chain, so no sound plays.
            if (acceptedLiveWeight && config.SerialInput?.Inputs.FirstOrDefault(
                x => x.Role == PosSerialRole.Primary)?.Protocol == PosSerialProtocol.StaticRetail)
                PosWeightSound.Confirm();
        }
    }

    /// <summary>
    /// Renames the line stored in owner.added. That field must be set before Apply runs.
    /// </summary>
    private sealed class DescriptionChangeScope
    {
        public string name;

        public abn owner;

        internal Task Apply(CartSession cart)
        {
            return cart.ChangeDescriptionAsync(owner.added.LineId, name);
        }
    }

    private sealed class LineIdMatch
    {
        public JsonElement args;

        /// <summary>
        /// True only for a top-level line (ModifierParentId empty) with Borrador 0 whose id equals
        /// the "id" property of args. GetProperty throws if "id" is absent, and GetGuid throws if
        /// its value is not a Guid string.
        /// </summary>
        internal bool Matches(DetailLine x)
        {
            return x.LineId == args.GetProperty("id").GetGuid()
                   && x.Borrador == 0 && x.ModifierParentId == Guid.Empty;
        }
    }

    /// <summary>
    /// Finds a line by its Noline. The price flag tells LineChangeScope whether number is a price
    /// or a quantity.
    /// </summary>
    private sealed class SelectedLineScope
    {
        public int id;

        public Pos01Page page;

        public bool price;

        internal bool Matches(DetailLine x)
        {
            return x.Noline == id;
        }
    }

    private sealed class LineChangeScope
    {
        public DetailLine item;

        public decimal directPrice;

        public decimal number;

        public SelectedLineScope scope;

        internal Task ApplyDirectPriceAsync(CartSession cart)
        {
            return cart.ChangePriceAsync(item.LineId, directPrice);
        }

        internal Task ApplyChangeAsync(CartSession cart)
        {
            // The same number goes either to ChangePriceAsync or to ChangeQuantityAsync, never to
            // both.
            return scope.price ? cart.ChangePriceAsync(item.LineId, number) : cart.ChangeQuantityAsync(item.LineId, number);
        }
    }

    private sealed class PriceOverrideScope
    {
        public PriceOverrideChoice choice;

        public CancellationTokenSource timeout;

        public LineChangeScope change;

        internal Task OverridePriceAsync()
        {
            // Uses the page's gateway and the current cashier's id. Cancelling the timeout source
            // aborts the override call.
            return change.scope.page.commercialGateway.OverrideCatalogPriceAsync(choice, change.scope.page.cashier.Id, timeout.Token);
        }
    }

    private sealed class RoundingScope
    {
        public int remainder;

        public decimal[] exact;

        public decimal[] shown;

        internal decimal Difference(int i)
        {
            // The gap between the exact and shown value at index i, signed by the remainder.
            // Example: exact 1.005, shown 1.00, remainder -2 gives -0.005; a remainder of 0 always
            // gives 0.
            return Math.Sign(remainder) * (exact[i] - shown[i]);
        }
    }

    private sealed class CashPanelRestore
    {
        public bool restored;

        public Pos01Page page;

        public bool wasPresented;

        internal void Restore()
        {
            // Guarded so only the first call restores cashPanelPresented. Later calls cannot
            // overwrite a newer state with the captured wasPresented.
            if (!restored)
            {
                restored = true;
                page.cashPanelPresented = wasPresented;
                // The header depends on cashPanelPresented, so it is refreshed after the flag
                // changes.
                page.UpdateCashHeaderVisibility();
            }
        }

        internal VisualElement KioskPane()
        {
            return page.kioskPane;
        }

        internal VisualElement NormalRight()
        {
            return page.normalRight;
        }
    }

    private sealed class CashHeaderScope
    {
        public Guid saleId;

        public string invoice;

        public View toolbar;

        public Pos01Page page;

        /// <summary>
        /// Any exception from update is reported with the sale id and invoice under a
        /// "Kiosk.CashHeader." component name and is not rethrown, so one failing header step does
        /// not stop the caller.
        /// </summary>
        internal void Guard(Action update, string component)
        {
            try
            {
                update();
            }
            catch (Exception exception)
            {
                PaidSaleDiagnostics.Report("Kiosk.CashHeader." + component, saleId, invoice, "Review", exception);
            }
        }

        internal void UpdateOpacity()
        {
            // The toolbar is hidden and, below, made non-interactive whenever either the cash
            // panel or the modifier panel is presented.
            toolbar.Opacity = page.cashPanelPresented || page.modifierPanelPresented ? 0 : 1;
        }

        internal void UpdateInputTransparency()
        {
            toolbar.InputTransparent = page.cashPanelPresented || page.modifierPanelPresented;
        }
    }

    private sealed class JournalPageScope
    {
        public Pos01Page page;

        public bool report;

        internal LocalJournalPage CreateJournalPage()
        {
            // The print and reprint callbacks are passed only when page.Commercial is true and are
            // null otherwise. The flag argument is true when the page has no catalog.
            return new LocalJournalPage(page.store, page.stationNumber, page.cashier.Id, page.catalog == null, report, page.Commercial, page.Commercial ? page.PrintRegisterText : null, page.commercialGateway?.TargetId, page.Commercial ? page.ReprintKitchen : null, page.Commercial ? page.PrintSavedDocument : null, page.Commercial ? page.PrintSavedReceipt : null);
        }
    }

    private sealed class MenuButtonScope
    {
        public string[] tones;

        public Pos01Page page;

        internal GlossyButton CreateMenuButton(PosMenu menu, Action select)
        {
            // The tone index stays in range for negative colours: with 4 tones, Color -5 gives -5
            // % 4 = -1, and Abs makes it 1. tones must not be empty, or % divides by zero.
            return page.B(menu.Name, tones[Math.Abs(menu.Color % tones.Length)],
                menu.AlaCarteFolder ? "a_la_carte" : "basket", 14, select);
        }

        internal void RebindMenuButton(GlossyButton button, PosMenu menu)
        {
            string tone = tones[Math.Abs(menu.Color % tones.Length)];
            // SuperLite always uses appearance colours. Otherwise the "pos-login-buttons"
            // preference selects login colours, turns soft buttons off and forces the centre light
            // on.
            bool loginButtons = Preferences.Default.Get("pos-login-buttons", false);
            button.RebindPalette(tone,
                page.appearance.SuperLite ? page.appearance.ColorsFor(tone) :
                loginButtons ? PosAppearance.LoginButtonColors(tone) : page.appearance.ColorsFor(tone),
                !loginButtons && page.softButtons, loginButtons || page.centerLight);
        }
    }

    private sealed class ShortcutScope
    {
        public ValueTuple<string, string, string> c;

        public Pos01Page page;

        internal void Open()
        {
            // Only the exact label "PRODUCE LIST" opens the trial product list; every other
            // shortcut label is run as a search.
            if (c.Item1 == "PRODUCE LIST")
            {
                page.OpenTrialProductList();
            }
            else
            {
                page.Search(c.Item1);
            }
        }
    }

    private sealed class KioskCategoryScope
    {
        public Pos01Page page;

        public CancellationToken ct;

        internal async Task<bool> HasProductsAsync(int? category)
        {
            // A catalog with kiosk menu support answers directly. Otherwise a single-item page at
            // offset 0 is read through the pager, filtered by KioskProductAllowed, and the
            // category counts as having products if that page is not empty.
            if (page.catalog is IPosKioskMenuCatalog kioskCatalog)
                return await kioskCatalog.HasKioskProductsAsync(page.posInstallation, category, ct);
            PosProductSearchPage first = await new KioskCatalogPager().ReadAsync(category, 0, 1,
                (p, token) => page.KioskCatalogPage(category, p, token), page.KioskProductAllowed, ct);
            return first.Items!.Count > 0;
        }
    }

    private sealed class CustomerDisplayScope
    {
        public Pos01Page page;

        public CustomerDisplayClient instance;

        public string storeName;

        internal CustomerDisplayState State()
        {
            // The running display's state takes precedence; the captured instance is the fallback
            // when none is running.
            return page.customerDisplay?.State ?? instance.State;
        }

        internal async Task<bool> ResetSettingsAsync()
        {
            // Without authorization the method returns false and nothing changes.
            if (!await page.Authorize(PosOperation.CustomerDisplaySettings))
                return false;
            // Settings are cleared by saving an empty string, done off the UI thread.
            await Task.Run(() => CustomerDisplayClient.SaveSettings(instance.DirectoryPath, ""));
            CustomerDisplayClient display = page.customerDisplay;
            if (display != null)
            {
                // The running display is detached from its owner, stopped and awaited before the
                // field is touched, so two displays never run at once.
                page.customerDisplayOwner?.Forget(page, display);
                display.Stop();
                await display.Completion;
            }
            // The field is cleared only if it still holds the stopped display, so a display
            // started during the await is kept.
            if (page.customerDisplay == display)
            {
                page.customerDisplay = null;
            }
            page.StartCustomerDisplay();
            return true;
        }

        internal void ClearSettings()
        {
            // Same reset as above, but synchronous and with no authorization or restart.
            CustomerDisplayClient.SaveSettings(instance.DirectoryPath, "");
        }

        internal void ShowGraphicTest()
        {
            page.customerDisplay?.Publish(CustomerDisplayView.GraphicTest(storeName));
        }
    }

    private sealed class DepartmentCashScope
    {
        public PosProduct product;

        public DepartmentCashDirection direction;

        public decimal value;

        public Pos01Page page;

        internal async Task AddAsync(CartSession cart)
        {
            await cart.AddAsync(DepartmentCash.Create(product, direction, value));
            // Selection moves to the last line, which assumes AddAsync appends the department cash
            // line.
            page.selectedLine = cart.Current.Lines.Last().Noline;
        }
    }

    private sealed partial class ado
    {
        public Pos01Page page;

        public PosSerialInstallation installation;

        public PosSerialWeightMailbox readings;

        public Dictionary<string, PosSerialWeightMailbox> healthReadings;

        public int generation;

        /// <summary>
        /// Runs on the serial device's thread. Identification scans are dropped unless an age
        /// dialog was open on receipt, and other events also go to the probe observer. Non-barcode
        /// events are weights; they count as primary when the input is not Confirmation and is
        /// either Primary or no Primary input exists. healthReadings must contain the input's port
        /// name, or the lookup throws.
        /// </summary>
        internal void ReceiveSerialEvent(PosSerialInput input, PosSerialEvent data)
        {
            DateTimeOffset receivedAt = DateTimeOffset.UtcNow;
            int snapshot = Volatile.Read(in page.scaleInputGeneration);
            AgeVerificationPage ageDialog = data.IsIdentification
                ? Volatile.Read(in page.liveAgeDialog) : null;
            if (data.IsIdentification && ageDialog == null) return;
            if (!data.IsIdentification)
                Volatile.Read(in page.serialProbeObserver)?.Invoke(input, data);
            if (data.Kind != PosSerialEventKind.Barcode)
            {
                page.ReceiveDeviceWeight(
                    readings, healthReadings[input.Port.PortName], data, receivedAt, generation,
                    input.Role != PosSerialRole.Confirmation && (
                        input.Role == PosSerialRole.Primary ||
                        !installation.Inputs.Any(x => x.Role == PosSerialRole.Primary)), snapshot);
                return;
            }
            // Caps queued barcode dispatches at 32. Above that the count is rolled back, the
            // overflow flag is set and the scan is dropped.
            if (Interlocked.Increment(ref page.pendingSerialDispatches) > 32)
            {
                Interlocked.Decrement(ref page.pendingSerialDispatches);
                Interlocked.Exchange(ref page.serialDispatchOverflow, 1);
                return;
            }
            if (!page.Dispatcher.Dispatch(() =>
            {
                try
                {
                    // Queued work is discarded if the page went inactive or the devices were
                    // restarted (generation changed) while it waited.
                    if (!page.active || page.deviceGeneration != generation) return;
                    // Scans more than 2 seconds old are refused with a status message, not applied
                    // late.
                    if (DateTimeOffset.UtcNow - receivedAt > TimeSpan.FromSeconds(2))
                    {
                        page.Status("Delayed scanner input · Scan the item again");
                        return;
                    }
                    if (data.IsIdentification)
                    {
                        AgeVerificationPage dialog = Volatile.Read(in page.liveAgeDialog);
                        // The identification goes only to the same dialog seen on receipt. A
                        // dialog opened since then gets nothing.
                        if (!ReferenceEquals(dialog, ageDialog)) return;
                        page.RecordActivity();
                        dialog?.ReceiveBarcode(data.Barcode);
                        return;
                    }
                    page.ReceiveSerialBarcode(data.Barcode);
                }
                finally
                {
                    // The finally block balances the increment once the callback runs. If Dispatch
                    // returns false the callback never runs, so the count is decremented on the
                    // line after it.
                    Interlocked.Decrement(ref page.pendingSerialDispatches);
                }
            }))
                Interlocked.Decrement(ref page.pendingSerialDispatches);
        }
    }
}
