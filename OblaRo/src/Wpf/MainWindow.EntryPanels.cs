/*
 * Holds the cashier window's overlay and entry helpers: payment cancellation, a full-window
 * price-check overlay, and small state classes whose fields are filled in elsewhere in the window.
 * Overlays snapshot and disable every root child, then put each child's prior enabled state back
 * when they close. The password and weight prompts each report through a TaskCompletionSource, and
 * a finished flag keeps late callbacks from changing a completed answer. Catalog tiles check a
 * captured generation and page before acting, so clicks on stale tiles do nothing. Registers are
 * listed ten per page, and register previews size their paper from the longest text line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>Production point-of-sale cashier screen.</summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Closes the calling panel first, then asks for confirmation and only then for authorization,
    /// because the || short-circuits; declining either one stops before anything is cancelled.
    /// Because this is async void, failures from the command run are caught here and shown as a
    /// notice rather than left unobserved.
    /// </summary>
    async void ProcessPaymentCancellationAsync(TenderEntry captured, Action close)
    {
        close();
        if (!await ConfirmInMain("Cancel this payment?", captured.Description + "   $" + Ui.Money(captured.Amount), "Cancel payment") || !await AuthorizePaymentCancellation()) return;
        try { await RunSaleCommand(() => CancelPaymentAsync(captured), true, false); }
        catch (Exception failure) { Notice(failure.Message); }
    }

    /// <summary>
    /// A cancellation through the window lifetime token is swallowed silently, and any other
    /// failure becomes a notice, so callers awaiting this task normally see it complete.
    /// </summary>
    async Task CancelPaymentAsync(TenderEntry captured)
    {
        try
        {
            string message = await _cart.CancelPaymentAsync(captured, Notice, _lifetime.Token);
            Notice(message);
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) { Notice(failure.Message); }
    }

    /// <summary>
    /// Returns a task that completes with the code the panel reports, or null if the window closes
    /// first. Lookups run on the thread pool against the session's own catalog and barcode set.
    /// </summary>
    Task<string?> ShowOriginalPosClient(OriginalPosSession original)
    {
        TaskCompletionSource<string?> answer = new();
        // Both the panel event and the window Closed event can reach HandleSelection, so this flag
        // lets only the first one tear down and complete the task.
        bool closed = false;
        // The lifetime token goes both to the lookup and to Task.Run, so a lookup that was queued
        // after the lifetime was cancelled is never started.
        PriceCheckPanel panel = new(original.Installation.Barcodes, (code, token) => Task.Run(() =>
            original.Catalog.CheckPriceAsync(code, original.Installation.Barcodes, token), token), _lifetime.Token);
        // Taken before the panel is added to the root, so the panel is not among the children that
        // get disabled.
        var below = OverlayBelow(panel);
        void HandleSelection(string? selected)
        {
            if (closed) return;
            closed = true;
            // Both handlers are removed so that a later window close cannot call back into the
            // disposed panel.
            panel.CloseRequested -= HandleSelection;
            Closed -= HandlePreviewClosed;
            panel.Dispose();
            _root.Children.Remove(panel);
            // Restores each control's own prior state instead of enabling everything, so a control
            // that was disabled before the overlay stays disabled.
            foreach (var control in below) control.Item1.IsEnabled = control.Item2;
            _modal = false;
            ClearScan();
            // Focus and command state are only restored while the window is not closing.
            if (!_closing) { SetCommandInteraction(); QueueSaleFocus(); }
            answer.TrySetResult(selected);
        }
        void HandlePreviewClosed(object? sender, EventArgs e) => HandleSelection(null);
        panel.CloseRequested += HandleSelection;
        Closed += HandlePreviewClosed;
        // Spans at least one row, even when the root grid defines no rows.
        Ui.Put(_root, panel, 0, 0, Math.Max(1, _root.RowDefinitions.Count));
        return answer.Task;
    }

    /// <summary>
    /// Disables every root child under a full-window overlay and marks the window modal; returns
    /// each child with the enabled state it had, for the overlay to restore.
    /// </summary>
    (UIElement, bool)[] OverlayBelow(FrameworkElement overlay)
    {
        // ToArray fixes the snapshot before any IsEnabled is changed.
        var below = _root.Children.OfType<UIElement>().Select(x => (x, x.IsEnabled)).ToArray();
        foreach (var (view, _) in below) view.IsEnabled = false;
        _modal = true;
        // The Z-index grows with the number of embedded closers; for example, two closers give
        // 20003.
        Panel.SetZIndex(overlay, 20000 + _embeddedClosers.Count + 1);
        return below;
    }

    /// <summary>
    /// Backs the keypad password prompt. busy blocks overlapping submissions, and finished marks a
    /// prompt that has been cancelled, so a result that arrives late is ignored.
    /// </summary>
    private sealed class PasswordEntry
    {
        public bool busy;
        public bool finished;
        public PasswordBox password = null!;
        public PosGrid keys = null!;
        public Button submit = null!;
        public TextBlock message = null!;
        public CancellationTokenSource lifetime = null!;
        public Func<string, CancellationToken, Task<bool>> authorize = null!;
        public TaskCompletionSource<bool> answer = null!;
        public MainWindow owner = null!;

        internal async void SubmitPassword()
        {
            // Ignores Enter or submit while a check is running, after cancellation, or when
            // nothing has been entered.
            if (busy | finished || password.Password.Length == 0) return;
            busy = true;
            keys.IsEnabled = false;
            password.IsEnabled = false;
            submit.IsEnabled = false;
            message.Text = "Checking authorized access…";
            // The password is copied and the box is cleared right away, so the box is empty while
            // the check runs.
            string entered = password.Password;
            password.Clear();
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                bool accepted = await authorize(entered, timeout.Token);
                entered = "";
                // Cancel may have run during the await; its false answer stands and the UI is not
                // touched.
                if (finished) return;
                if (accepted)
                {
                    // The answer is set before the utility panel is closed, so the awaiting caller
                    // already sees true.
                    answer.TrySetResult(true);
                    owner._closeUtility?.Invoke();
                    return;
                }
                message.Text = "Access denied. Check the store master password.";
            }
            catch (Exception)
            {
                if (!finished) message.Text = "Authorization was not confirmed. Check the original connection.";
            }
            finally
            {
                entered = "";
                busy = false;
                password.IsEnabled = submit.IsEnabled = keys.IsEnabled = true;
                if (!finished) password.Focus();
            }
        }

        internal void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SubmitPassword();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets finished before cancelling, so an in-flight SubmitPassword drops its result.
        /// Cancelling the lifetime also cancels any linked timeout. TrySetResult(false) does
        /// nothing if true was already set.
        /// </summary>
        internal void Cancel()
        {
            finished = true;
            lifetime.Cancel();
            password.Clear();
            answer.TrySetResult(false);
        }

        /// <summary>
        /// The lifetime source is disposed only after the answer completes, whether true or false.
        /// </summary>
        internal async Task<bool> WaitAsync()
        {
            try { return await answer.Task; }
            finally { lifetime.Dispose(); }
        }
    }

    /// <summary>
    /// One instance per keypad button. "Clear" empties the box, "Del" drops the last character, and
    /// any other key text is appended while the password is under 20 characters, so keys pressed at
    /// 20 are ignored.
    /// </summary>
    private sealed class PasswordKey
    {
        public string key = "";
        public PasswordEntry entry = null!;

        internal void Press()
        {
            if (entry.busy | entry.finished) return;
            if (key == "Clear") entry.password.Clear();
            else if (key == "Del")
                entry.password.Password = entry.password.Password.Length <= 0 ? "" : entry.password.Password[..^1];
            else if (entry.password.Password.Length < 20) entry.password.Password += key;
            // Focus goes back to the password box so that Enter still submits.
            entry.password.Focus();
        }
    }

    /// <summary>
    /// Backs the weighed-item prompt. value is the net weight in pounds, or null when the input is
    /// unparseable or is an unusable scale reading. answer completes once, with WeightChoice(net,
    /// price) or with null.
    /// </summary>
    private sealed class WeightEntry
    {
        public string imagePath = "";
        public MainWindow owner = null!;
        public bool imageActive;
        public Image photo = null!;
        public Border photoFrame = null!;
        public decimal? value;
        public TextBox input = null!;
        public bool manual;
        public bool usable;
        public decimal tare;
        public TextBlock net = null!;
        public TextBlock total = null!;
        public decimal price;
        public Button? accept;
        public bool finished;
        public TaskCompletionSource<WeightChoice?> answer = null!;
        public DispatcherTimer? timer;
        public bool editing;
        public bool allowsPriceEntry;
        public string product = "";
        public TextBlock priceLabel = null!;
        public TextBlock caption = null!;
        public TextBlock automatic = null!;

        internal BitmapSource? LoadPhoto()
        {
            // Any failure to load the image gives null, which collapses the photo frame.
            try { return Ui.Bitmap(imagePath, 520); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Marshals onto the UI thread. The imageActive check drops a photo that arrives after
        /// accept or cancel, and a faulted task leaves the photo unchanged.
        /// </summary>
        internal void PhotoLoaded(Task<BitmapSource?> task)
        {
            owner.Dispatcher.Invoke(() =>
            {
                if (imageActive && task.Status == TaskStatus.RanToCompletion)
                {
                    photo.Source = task.Result;
                    photoFrame.Visibility = task.Result == null ? Visibility.Collapsed : Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Only a decimal point is allowed in the parse, so "-1" or "1,5" leaves value null. Only
        /// manual input or a usable scale reading yields a net weight, and an ArgumentException
        /// from PosTare.NetWeight also leaves null. For example, 1.25 lb at $3.49 is 4.3625 before
        /// Numeric(…, 2).
        /// </summary>
        internal void UpdateTotals()
        {
            value = null;
            if (decimal.TryParse(input.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal gross))
            {
                try
                {
                    if (manual | usable) value = PosTare.NetWeight(gross, tare);
                }
                catch (ArgumentException) { }
            }
            // A null value shows as 0.0000.
            net.Text = "Net weight   " + value.GetValueOrDefault().ToString("0.0000", CultureInfo.InvariantCulture) + " lb";
            total.Text = "$" + Ui.Money(Pos01Calculator.Numeric(price * value.GetValueOrDefault(), 2));
            if (accept != null)
            {
                // A null value compares false here, so the Accept button stays disabled.
                accept.IsEnabled = value > 0 && price > 0;
                accept.Opacity = accept.IsEnabled ? 1 : 0.5;
            }
        }

        internal void Accept()
        {
            // Accepts only once, and only with a positive net weight and a positive price.
            if (finished || answer.Task.IsCompleted || !value.HasValue || value <= 0 || price <= 0) return;
            finished = true;
            imageActive = false;
            timer?.Stop();
            answer.TrySetResult(new WeightChoice(value.Value, price));
            owner._closeUtility?.Invoke();
        }

        internal async void EditValue(bool changePrice)
        {
            // Only one number prompt can be open at a time, and a price change requires
            // allowsPriceEntry. While editing is set, ReadScale also pauses.
            if (finished | editing || changePrice && !allowsPriceEntry) return;
            editing = true;
            try
            {
                // The weight prompt starts from the gross weight, because the input holds gross;
                // for example, net 1.2 with tare 0.05 starts at 1.25.
                decimal current = changePrice ? price : value.HasValue ? value.GetValueOrDefault() + tare : 0m;
                // Price is limited to 0.01–99999.99 and weight to 0–999.
                decimal? entered = await owner.ReadNumber(changePrice ? "Change Price / lb" : "Change Weight",
                    PosNumericMode.DecimalQuantity, product, current, changePrice ? 0.01m : 0m, false,
                    changePrice ? 99999.99m : 999m, false, false);
                // The prompt can return after Accept or Cancel; finished drops that result.
                if (finished || !entered.HasValue) return;
                if (changePrice)
                {
                    price = entered.Value;
                    priceLabel.Text = "$" + Ui.Money(price);
                    UpdateTotals();
                }
                else
                {
                    // Manual mode stops scale updates for the rest of this prompt, because
                    // ReadScale returns early when manual is set. Clearing usable leaves manual as
                    // the only source of a value.
                    manual = true;
                    usable = false;
                    input.IsReadOnly = false;
                    caption.Text = "Manual gross weight (lb)";
                    input.Text = entered.Value.ToString("0.0000", CultureInfo.InvariantCulture);
                    // Assumes the accept button exists whenever the weight is edited.
                    accept!.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                editing = false;
            }
        }

        internal void ChangePrice() => EditValue(true);

        internal void ChangeWeight() => EditValue(false);

        internal void EditWeightFromDisplay() => EditValue(false);

        /// <summary>
        /// Completes with null and closes the utility, once only.
        /// </summary>
        internal void Cancel()
        {
            if (finished) return;
            finished = true;
            imageActive = false;
            timer?.Stop();
            answer.TrySetResult(null);
            owner._closeUtility?.Invoke();
        }

        internal void HandleTextChanged(object sender, TextChangedEventArgs e) => UpdateTotals();

        internal void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Accept();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Timer tick. It does nothing once the prompt is finished, switched to manual, or being
        /// edited. With no reading, usable is false.
        /// </summary>
        internal void ReadScale(object? sender, EventArgs e)
        {
            if (finished | manual | editing) return;
            PosLiveWeight? reading = owner._stationDevices?.ReadWeight();
            usable = reading?.IsUsable(DateTimeOffset.UtcNow) ?? false;
            caption.Text = reading == null ? "Waiting for a scale response…" : "Live scale · " + PosScaleReading.Status(reading.State);
            // Only a display weight is written; otherwise the empty text makes value null.
            string gross = reading?.HasDisplayWeight == true
                ? reading.Gross.ToString("0.0000", CultureInfo.InvariantCulture) : "";
            // Assigning text identical to the current text raises no change, so totals are
            // recomputed directly to pick up the new usable flag.
            if (input.Text != gross) input.Text = gross;
            else UpdateTotals();
            automatic.Visibility = Visibility.Visible;
            // Auto-accepts a usable reading with a positive net weight; Accept still requires a
            // positive price.
            if (usable && value > 0) Accept();
        }

        /// <summary>
        /// Completes with null like Cancel, but skips the finished guard and does not invoke
        /// _closeUtility.
        /// </summary>
        internal void Abandon()
        {
            imageActive = false;
            finished = true;
            timer?.Stop();
            answer.TrySetResult(null);
        }
    }

    /// <summary>
    /// Same check as PhotoLoaded but without dispatcher marshaling, so Show must already run on the
    /// UI thread.
    /// </summary>
    private sealed class PhotoLoad
    {
        public Task<BitmapSource?> task = null!;
        public WeightEntry entry = null!;

        internal void Show()
        {
            if (entry.imageActive && task.Status == TaskStatus.RanToCompletion)
            {
                entry.photo.Source = task.Result;
                entry.photoFrame.Visibility = task.Result == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Records the catalog generation current when the tiles were built.
    /// </summary>
    private sealed class CatalogScope
    {
        public int scope;
        public MainWindow owner = null!;
    }

    private sealed class CatalogTilePage
    {
        public int tilePage;
        public CatalogScope catalog = null!;

        /// <summary>
        /// A tile acts only if the generation and pager page are unchanged, products are shown, and
        /// no work, catalog request or modal is pending. Otherwise its clicks do nothing.
        /// </summary>
        internal bool IsCurrent() =>
            catalog.scope == catalog.owner._catalogGeneration && catalog.owner._pager.Page == tilePage &&
            catalog.owner._onProducts && !catalog.owner._working && catalog.owner._catalogRequest == null &&
            !catalog.owner._modal;
    }

    private sealed class CatalogTile
    {
        public PreviewProduct product = null!;
        public CatalogTilePage page = null!;

        internal void Choose()
        {
            if (!page.IsCurrent()) return;
            // While browsing à la carte, a tap picks the entry instead of adding the product to
            // the sale.
            if (page.catalog.owner._alaCarte.Browsing)
            {
                page.catalog.owner.ChooseAlaCarteEntry(product);
                return;
            }
            page.catalog.owner.Add(product, null, false, false, false);
        }

        internal void Detail()
        {
            if (page.IsCurrent()) page.catalog.owner.ShowDetail(product);
        }
    }

    /// <summary>
    /// Shows registers ten per page, with previous and next buttons and a height that follows the
    /// window.
    /// </summary>
    private sealed class RegisterList
    {
        public IReadOnlyList<CommercialRegister> registers = null!;
        public Action close = null!;
        public int page;
        public bool closed;
        public StackPanel rows = null!;
        public TextBlock range = null!;
        public TextBlock pageLabel = null!;
        public Button previous = null!;
        public Button next = null!;
        public ScrollViewer scroll = null!;
        public MainWindow owner = null!;
        public PosGrid body = null!;
        public SizeChangedEventHandler resize = null!;

        /// <summary>
        /// Ceiling division with a minimum of one page; for example, 23 registers give 3 pages and
        /// 0 registers give 1.
        /// </summary>
        internal int PageCount() => Math.Max(1, (registers.Count + 10 - 1) / 10);

        internal void CloseList() => close();

        internal void ShowPrevious() => ShowPage(page - 1);

        internal void ShowNext() => ShowPage(page + 1);

        internal void ShowPage(int requested)
        {
            if (closed) return;
            // Clamping keeps previous and next inside the valid page range.
            page = Math.Clamp(requested, 0, PageCount() - 1);
            rows.Children.Clear();
            int first = page * 10;
            int last = Math.Min(first + 10, registers.Count);
            for (int index = first; index < last; index++)
                rows.Children.Add(Row(registers[index], index + 1));
            range.Text = $"{first + 1}–{last} of {registers.Count} registers";
            pageLabel.Text = $"Page {page + 1} of {PageCount()}";
            previous.IsEnabled = page > 0;
            next.IsEnabled = page + 1 < PageCount();
            scroll.ScrollToTop();
        }

        internal FrameworkElement Row(CommercialRegister register, int position)
        {
            RegisterRow row = new()
            {
                list = this,
                register = register,
                grid = Ui.Grid("48", "30,1.1*,1.15*,.8*,1*,18", 10, -1)
            };
            row.grid.Margin = new Thickness(12, 0, 12, 0);
            row.AddCell(position.ToString(CultureInfo.InvariantCulture), 0, 13, false, "Muted");
            // The closeout number is zero-padded to eight digits.
            row.AddCell(row.register.Number.Closeout.ToString("00000000", CultureInfo.InvariantCulture), 1, 18, true, "Ink");
            row.AddCell(row.register.OpenedAt.LocalDateTime.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 2, 16, false, "Ink");
            row.AddCell(row.register.OpenedAt.LocalDateTime.ToString("h:mm tt", CultureInfo.InvariantCulture), 3, 15, false, "Accent");
            // States other than Open, Closed and Closing show REVIEW. Every state except Open and
            // Closed gets the yellow edge.
            string state = row.register.State switch
            {
                CommercialRegisterState.Open => "OPEN",
                CommercialRegisterState.Closed => "CLOSED",
                CommercialRegisterState.Closing => "CLOSING",
                _ => "REVIEW"
            };
            string edge = row.register.State switch
            {
                CommercialRegisterState.Open => "Button.green.Edge",
                CommercialRegisterState.Closed => "Button.red.Edge",
                _ => "Button.yellow.Edge"
            };
            TextBlock badge = Ui.Text(state, 12, true, edge);
            badge.TextAlignment = TextAlignment.Center;
            badge.VerticalAlignment = VerticalAlignment.Center;
            Ui.Put(row.grid, badge, 0, 4, 1, 1);
            row.AddCell("›", 5, 24, false, "Accent");
            // A nearly transparent button spans all six columns, so a tap anywhere on the row
            // opens the preview.
            Button open = Ui.Button("", row.Open, "slate", null, 12);
            open.Opacity = 0.01;
            Ui.Put(row.grid, open, 0, 0, 1, 6);
            FrameworkElement card = Ui.Card(row.grid, 10);
            card.Margin = new Thickness(0, 0, 0, 4);
            return card;
        }

        internal void ResizeBody(object sender, SizeChangedEventArgs e)
        {
            // Height tracks the window height minus 45, clamped to 330–720.
            body.Height = Math.Max(330, Math.Min(720, owner.ActualHeight - 45));
        }

        /// <summary>
        /// Stops further ShowPage calls and detaches the resize handler from the owner window.
        /// </summary>
        internal void Detach()
        {
            closed = true;
            owner.SizeChanged -= resize;
        }
    }

    private sealed class RegisterRow
    {
        public PosGrid grid = null!;
        public CommercialRegister register = null!;
        public RegisterList list = null!;

        internal void AddCell(string value, int column, double size = 16, bool bold = false, string resource = "Ink")
        {
            TextBlock cell = Ui.Text(value, size, bold, resource);
            cell.VerticalAlignment = VerticalAlignment.Center;
            cell.TextTrimming = TextTrimming.CharacterEllipsis;
            Ui.Put(grid, cell, 0, column, 1, 1);
        }

        internal void Open() => list.owner.OpenRegisterPreview(register);
    }

    private sealed class RegisterPreview
    {
        public MainWindow owner = null!;
        public CommercialRegister selected = null!;

        /// <summary>
        /// The longest line's length times 9.65 plus 68, clamped to 420–520, then capped at window
        /// width minus 120 but never below 360. For example, 40 characters give 454, and a 500-wide
        /// window then caps it at 380.
        /// </summary>
        internal double PaperWidth(string text) =>
            Math.Min(Math.Clamp(text.Replace("\r", "").Split('\n', StringSplitOptions.None)
                .Select(x => x.Length).DefaultIfEmpty(38).Max() * 9.65 + 68, 420, 520),
                Math.Max(360, owner.ActualWidth - 120));
    }

    private sealed partial class RegisterPreviewControls
    {
        public Action close = null!;
        public Button[] buttons = null!;
        public bool busy;
        public Button zout = null!;
        public TextBlock status = null!;
        public bool closed;
        public IReadOnlyList<CashCount> counts = null!;
        public PracticeSaleWorkspace.RegisterView view = null!;
        public TextBox paper = null!;
        public Button xout = null!;
        public PosGrid body = null!;
        public SizeChangedEventHandler resize = null!;
        public RegisterPreview preview = null!;

        internal void ClosePreview() => close();

        /// <summary>
        /// Every button is disabled while busy. Z-out is also disabled for a register that is
        /// already closed.
        /// </summary>
        internal void RefreshButtons()
        {
            foreach (Button button in buttons) button.IsEnabled = !busy;
            zout.IsEnabled = !busy && preview.selected.State != CommercialRegisterState.Closed;
        }
    }
}
