/*
 * Runs register-close and restaurant actions for the main window. The nested rt class runs the
 * drawer, cash-count, report and close operations behind a shared busy flag, and calls gib before
 * and after each one unless closed is set. CloseRegister runs the full sequence: count, confirm,
 * save the close, reprint the Z-OUT, end the cashier session and return to login. The callback and
 * scope classes hold a MainWindow owner and pass scene or dialog events into its restaurant state.
 * Several of them skip work while the window is modal or working, or when owner._original no
 * longer matches the session they captured. sm validates a typed name and hands it back through a
 * TaskCompletionSource.
 */
namespace OblaRo.Wpf;

using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using OblaRo.App;
using OblaRo.Core;

sealed partial class MainWindow : Window
{
    sealed partial class rt
    {
        /// <summary>
        /// Being async void, it has no caller to observe errors, so any exception message is
        /// written to status instead. It returns at once if another operation holds busy or no
        /// station devices exist.
        /// </summary>
        internal async void OpenDrawer()
        {
            if (busy || ghz.ghx._stationDevices == null) return;
            busy = true;
            gib();
            try
            {
                // This token is not linked to ghz.ghx._lifetime, so only the 20-second timeout
                // cancels it.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                status.Text = await ghz.ghx._stationDevices.OpenDrawerAsync(timeout.Token);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
            finally
            {
                // Cleared in finally so a failed operation still releases the flag; gib is skipped
                // once Detach or a completed CloseRegister has set closed.
                busy = false;
                if (!closed) gib();
            }
        }

        /// <summary>
        /// Does not take busy itself; StartCashCount and CloseRegister hold it around this call.
        /// The current counts seed the tally, and a null result leaves them unchanged. The total
        /// uses invariant culture, so a total of 152.5 shows as COUNTED CASH  $152.50.
        /// </summary>
        internal async Task CountCash()
        {
            var values = await ghz.ghx.OpenCashTally(counts);
            if (values == null) return;
            counts = values;
            this.status.Text = "COUNTED CASH  $" + CashTally.Total(values).ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal async void StartCashCount()
        {
            if (busy) return;
            busy = true;
            gib();
            try
            {
                await CountCash();
            }
            finally
            {
                busy = false;
                if (!closed) gib();
            }
        }

        internal async void PrintReport()
        {
            if (busy) return;
            busy = true;
            gib();
            try
            {
                // Linked to the window lifetime token and capped at 25 seconds, so whichever comes
                // first cancels the print.
                using var operationTimeout = CancellationTokenSource.CreateLinkedTokenSource(ghz.ghx._lifetime.Token);
                operationTimeout.CancelAfter(TimeSpan.FromSeconds(25));
                // reprint is false here, while PrintClosedReport passes true for the saved Z-OUT.
                this.status.Text = await ghz.ghx._cart.PrintRegisterAsync(view.Report, view.Close, reprint: false, operationTimeout.Token);
            }
            catch (Exception ex)
            {
                this.status.Text = UserFacingMessages.Text(ex.Message);
            }
            finally
            {
                busy = false;
                if (!closed) gib();
            }
        }

        internal async void CloseRegister()
        {
            if (busy) return;
            busy = true;
            gib();
            try
            {
                // Counts from an earlier StartCashCount are reused; otherwise the tally opens
                // here, and cancelling it returns before anything is saved.
                if (counts == null) await CountCash();
                if (counts == null) return;
                decimal countedCash = CashTally.Total(counts);
                // Over / short is counted minus expected: expected 200.00 and counted 195.50 shows
                // -4.50. Declining returns without saving.
                if (!await ghz.ghx.ConfirmInMain("Confirm register close", $"Expected ${view.Report.ExpectedCash:0.00}\n"
                    + $"Counted ${countedCash:0.00}\nOver / short ${(countedCash - view.Report.ExpectedCash):0.00}\n\n"
                    + "The count will be saved and OblaRo will return to employee login.",
                    "Close & log out")) return;
                using var closeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ghz.ghx._lifetime.Token);
                closeTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                // Sends the selected register's id and revision. The 45-second cap is longer than
                // the 25 seconds given to prints.
                var saved = await ghz.ghx._cart.CloseRegisterAsync(ghz.selected.Number.RegisterId,
                    ghz.selected.Revision, countedCash, closeTimeout.Token);
                // The view, selected register and paper text are replaced with the saved close, so
                // later prints and resizes use the Z-OUT. The with-expression yields a copy whose
                // State is Closed.
                view = new(saved.Close.Report, saved.Close, saved.Text);
                ghz.selected = saved.Close.Report.Register with { State = CommercialRegisterState.Closed };
                paper.Text = saved.Text;
                paper.Width = ghz.ghy(saved.Text);
                // Both captions change once the close is saved: xout now offers printing the Z-OUT
                // and zout reports the closed state.
                ghz.ghx.ConfigureCaption(xout, "Print Z-OUT", "receipt", "blue");
                ghz.ghx.ConfigureCaption(zout, "Register closed", "receipt", "red");
                // SyncPending means the close was saved but not yet synchronized, and the status
                // says so.
                this.status.Text = saved.SyncPending
                    ? "Register closed locally · Synchronization pending"
                    : "Register closed · Z-OUT saved";
                // PrintClosedReport catches its own failures, so a printer problem does not stop
                // the logout below.
                await PrintClosedReport(saved.Close);
                this.status.Text = "Register closed · Preparing login for the next cashier…";
                // A failure to end the cashier session is ignored so the window still reaches
                // login.
                try { await ghz.ghx._cart.EndCashierSessionAsync(); } catch { }
                // Set before the cards close so the finally block skips gib.
                closed = true;
                ghz.ghx.CloseEmbeddedCards(ghz.ghx, EventArgs.Empty);
                ghz.ghx.ShowLogin();
            }
            catch (Exception ex)
            {
                // Errors raised before closed is set leave the window usable for another attempt.
                this.status.Text = UserFacingMessages.Text(ex.Message);
            }
            finally
            {
                busy = false;
                if (!closed) gib();
            }
        }

        /// <summary>
        /// Any exception, including the 25-second timeout, is replaced by a fixed message that
        /// points the user to Print Z-OUT.
        /// </summary>
        internal async Task PrintClosedReport(CommercialRegisterClose saved)
        {
            try
            {
                using var printTimeout = CancellationTokenSource.CreateLinkedTokenSource(ghz.ghx._lifetime.Token);
                printTimeout.CancelAfter(TimeSpan.FromSeconds(25));
                this.status.Text = await ghz.ghx._cart.PrintRegisterAsync(saved.Report, saved, reprint: true, printTimeout.Token);
            }
            catch (Exception)
            {
                this.status.Text = "Z-OUT saved · Printer confirmation unavailable. "
                    + "Use Print Z-OUT.";
            }
        }

        internal void ResizeToWindow(object s, SizeChangedEventArgs e)
        {
            // Body height is window height minus 35, held between 430 and 800: a 600 window gives
            // 565, a 400 window gives 430, a 1000 window gives 800.
            body.Height = Math.Max(430, Math.Min(800, ghz.ghx.ActualHeight - 35));
            paper.Width = ghz.ghy(paper.Text);
        }

        /// <summary>
        /// Setting closed keeps pending operations from calling gib after they finish, and the
        /// resize handler stored in resize is removed.
        /// </summary>
        internal void Detach()
        {
            closed = true;
            ghz.ghx.SizeChanged -= resize;
        }
    }

    sealed class RestaurantCallbacks
    {
        public MainWindow owner;
        public RestaurantScene scene;

        internal void MarkCentralChanged() => owner._restaurantCentralChanged = true;

        /// <summary>
        /// Returns null when no restaurant view is loaded or no table has that id.
        /// </summary>
        internal string TableName(string id) => owner._restaurantView?.Tables.FirstOrDefault(x => x.Id == id)?.Name;

        internal void ShowTables()
        {
            if (owner._modal || owner._working || owner._restaurantLayoutEditing) return;
            owner.ShowRestaurantTables();
        }

        internal void ResetTransfer()
        {
            owner.ClearRestaurantTransferGesture();
            // The floor is only redrawn while the tables mode is showing.
            if (owner._restaurantMode == "tables") scene.Show(owner._restaurantFloor);
        }

        /// <summary>
        /// Passes the current check's table id only when the cart is ready; otherwise null.
        /// </summary>
        internal void ShowChecks() => owner.ShowRestaurantChecks(owner._cart.Ready ? owner._cart.Current.Header.Restaurant?.TableId : null);

        internal void SelectGuest(int guest)
        {
            // Guest numbers outside 0 to 99 are ignored.
            if (owner._modal || owner._working || guest < 0 || guest > 99) return;
            owner._restaurantGuest = guest;
            owner.RefreshRestaurantCart();
        }

        internal void AddGuest()
        {
            if (owner._modal || owner._working || !owner._cart.Ready) return;
            // Only lines with Borrador equal to 0 and not removed by an edit count as taken guest
            // numbers.
            var used = owner._cart.Current.Lines.Where(x => x.Borrador == 0 && !x.ModifierRemovedByEdit)
                .Select(x => x.RestaurantGuest).ToHashSet();
            // Picks the lowest free number from 1 to 99, so guests {1, 2, 4} yield 3.
            // FirstOrDefault returns 0 when all 99 are taken.
            int guest = Enumerable.Range(1, 99).FirstOrDefault(x => !used.Contains(x));
            if (guest == 0) { owner.Notice("This check already has 99 guests."); return; }
            owner._restaurantGuest = guest;
            owner.RefreshRestaurantCart();
        }

        internal void SelectLine(Guid id)
        {
            if (owner._working || owner._modal) return;
            // Uses the same line filter as AddGuest, so hidden lines cannot be selected.
            var line = owner._cart.Lines.FirstOrDefault(x => x.Calculated.LineId == id
                && x.Calculated.Borrador == 0 && !x.Calculated.ModifierRemovedByEdit);
            if (line == null) return;
            owner._restaurantGuest = line.Calculated.RestaurantGuest;
            owner._cartGrid.SelectedItem = line;
            owner.RefreshRestaurantCart();
        }

        internal void RunLineAction(Guid id, string action)
        {
            if (owner._working || owner._modal) return;
            var selected = owner._cart.Lines.FirstOrDefault(x => x.Calculated.LineId == id
                && x.Calculated.Borrador == 0 && !x.Calculated.ModifierRemovedByEdit);
            if (selected == null) return;
            owner._restaurantGuest = selected.Calculated.RestaurantGuest;
            owner._cartGrid.SelectedItem = selected;
            // An unknown action still moves the guest and grid selection to the line but runs
            // nothing.
            switch (action)
            {
                case "void":
                    owner.RunSaleCommand(() => owner._cart.VoidAsync(selected), true, false); break;
                case "quantity": owner.EditQuantity(); break;
                case "price": owner.EditPrice(); break;
                case "modify": owner.EditModifiers(); break;
            }
        }

        internal void SelectArea(string area)
        {
            if (owner._working || owner._modal || owner._restaurantLayoutEditing) return;
            owner._restaurantArea = area;
            // Changing area clears the selected table before the panels are rebound.
            owner._restaurantSelectedTable = null;
            owner.BindRestaurantPanels();
        }

        internal void SetLayoutEditing(bool editing)
        {
            owner._restaurantLayoutEditing = editing;
            owner.SetRestaurantInteraction();
        }

        internal void ShowProducts() => owner.ShowRestaurantProducts();

        /// <summary>
        /// A null area is stored as an empty string, and history is reread from the start.
        /// </summary>
        internal void SelectHistoryArea(string area) { owner._restaurantArea = area ?? ""; owner._restaurantSelectedTable = null; owner.ReadRestaurantHistory(false); }

        internal void SelectHistoryTable(string table) { owner._restaurantSelectedTable = table; }

        internal void SelectHistoryStatus(string status) => owner.ReadRestaurantHistory(false);

        internal void LoadMoreHistory() => owner.ReadRestaurantHistory(true);

        internal void RefreshHistory() => owner.ReadRestaurantHistory(false);

        internal void SearchCatalog(int department, int section, string query)
        {
            if (owner._working || owner._modal) return;
            owner._restaurantDepartment = department; owner._restaurantSection = section; owner._restaurantQuery = query;
            // Each search increments the generation and passes it to the first page read, so each
            // read carries the generation of the search that started it.
            owner._restaurantCatalogGeneration++;
            owner.ReadRestaurantCatalogPage(owner._restaurantCatalogGeneration, 0, true);
        }

        internal void ReadCatalogPage(long generation, int page, int windowStart, int windowEnd) => owner.ReadRestaurantCatalogPage(generation, page, false);

        internal void PlaceCatalogAction(RestaurantCatalogAction action) => owner.ShowRestaurantPlacementAsync(action, 0, 0, false);

        /// <summary>
        /// When the check has a positive ValueFeeC, the first presentation's price is used.
        /// Otherwise the price comes from the installation's price level, or level 1 when there is
        /// no original session.
        /// </summary>
        internal string PriceText(PosProduct product) => Ui.Money(owner._cart.Ready && owner._cart.Current.Header.ValueFeeC > 0m
            ? product.Presentations[0].Price
            : product.Presentation(owner._original?.Installation.PriceLevel ?? 1).Price);
    }

    sealed class SplitCheckScope
    {
        public NamedOrderLink order;
        public RestaurantCheckSummary chosen;
        public MainWindow owner;
        public SaleSnapshot before;
        public OriginalPosSession original;

        internal bool IsOrder(RestaurantCheckSummary x) => x.Order == order;

        internal bool IsChosenTable(RestaurantTable x) => x.Id == chosen?.Restaurant.TableId;

        internal async Task OpenSplitCheck()
        {
            await owner._cart.OpenRestaurantSplitCheckAsync(order, before.Header.SaleId, before.Header.Revision);
            // Skips the UI refresh if owner._original changed while the split was being opened.
            if (owner._original == original)
            {
                owner._restaurantGuest = RestaurantGuestSelection.ForEntry(owner._cart.Current, 0);
                await owner.RefreshRestaurantData(false);
                // Checked again because RefreshRestaurantData also awaits.
                if (owner._original == original) owner.ShowRestaurantProducts();
            }
        }
    }

    sealed class TableBindingScope
    {
        public RestaurantOrderInfo assignment;
        public MainWindow owner;
        public OriginalPosSession original;
        public RestaurantTable table;
        public SaleSnapshot before;

        internal bool IsAssignedTable(RestaurantTable x) => x.Id == assignment.TableId;

        internal async Task BindTable()
        {
            var name = await owner.ReadRestaurantCheckName(assignment.CheckName, "Check name",
                "check", false);
            // A cancelled name prompt (null) or a changed session stops before anything is bound.
            if (name == null || original != owner._original) return;
            // Uses the sale id and revision from the snapshot captured before the prompt opened.
            await owner._cart.BindRestaurantTableAsync(table, name, before.Header.SaleId, before.Header.Revision);
            await owner.RefreshRestaurantData(false);
        }
    }

    sealed partial class sm
    {
        public System.Action close;
        public TextBox input;
        public string kind;
        public TaskCompletionSource<string> answer;
        public bool allowEmpty;
        public TextBlock feedback;

        /// <summary>
        /// With allowEmpty the text is only normalized; otherwise RestaurantRules.Name validates it
        /// for kind. An ArgumentException shows its message and keeps the dialog open. The dialog
        /// closes only when TrySetResult succeeds, so a repeated submit after the answer is set
        /// does nothing.
        /// </summary>
        internal void Submit()
        {
            try
            {
                string value = allowEmpty
                    ? RestaurantGuestNaming.Normalize(input.Text)
                    : RestaurantRules.Name(input.Text, kind);
                if (answer.TrySetResult(value)) close();
            }
            catch (ArgumentException ex)
            {
                feedback.Text = ex.Message;
                input.Focus();
            }
        }

        internal void InsertText(string value)
        {
            // Counts selected text as replaced: 38 characters with 2 selected plus 4 inserted
            // gives 40, which is allowed, while 41 is refused.
            if (input.Text.Length - input.SelectionLength + value.Length > 40) return;
            int start = input.SelectionStart;
            input.Text = input.Text.Remove(start, input.SelectionLength).Insert(start, value);
            input.Focus();
            // Places the caret right after the inserted text with nothing selected.
            input.Select(start + value.Length, 0);
        }
    }
}
