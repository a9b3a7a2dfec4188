/*
 * Shows modal overlay cards on the main window for EBT and eWIC balance inquiries, and for
 * suspending or recalling a held sale. OpenEmbeddedCard lays a dimmed layer over _root, disables
 * what lies beneath, and pushes its closer onto _embeddedClosers so that only the topmost card can
 * close. The balance cards run an inquiry through _cart that a CancellationTokenSource can stop,
 * and closing the card also cancels it. ShowHoldRecallAsync checks that the sale is unchanged
 * after each await. It then asks for a hold name or a held sale through cards that complete a
 * TaskCompletionSource. The remaining helpers report sync progress on the login panel, build a
 * master-code check, and reprint held tickets.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Remote;
using OblaRo.Storage;
using OblaRo.Sync;
using OblaRo.App;
using System.Net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using System.Collections.Concurrent;

#pragma warning disable CS0169
namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    private void ShowEbtBalance(TenderKind kind)
    {
        // closed means the card has been removed, and the inquiry must then leave the UI alone;
        // done means the inquiry has finished, so the Cancel button acts as Close.
        var closed = false;
        var done = false;
        var lifetime = new CancellationTokenSource();
        // The close callback runs once, guarded by closed, and cancels the inquiry so that a read
        // still waiting on the terminal stops when the card goes away.
        var (_, rows, close) = OpenEmbeddedCard(600, true, () => {
            if (closed) return;
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        });
        var status = Ui.Text("Waiting for terminal…", 20, true, "Muted");
        status.TextAlignment = TextAlignment.Center;
        status.Margin = new Thickness(0, 7, 0, 6);
        var waiting = new ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(0, 6, 0, 6) };
        var balances = new StackPanel();
        // The button has three states: it does nothing after the card has closed, closes the card
        // once the read is done, and otherwise requests cancellation only once while the card
        // stays open until the read ends.
        var cancel = Ui.Button("Cancel", () => {
            if (closed) return;
            if (done) { close(); return; }
            if (!lifetime.IsCancellationRequested) {
                lifetime.Cancel();
                status.Text = "Cancelling balance inquiry…";
            }
        }, "red", "cancel", 20);
        cancel.Height = 55;

        var title = Ui.Text(kind == TenderKind.EbtFood ? "EBT Food balance" : "EBT Cash balance", 24, true, "Ink");
        title.TextAlignment = TextAlignment.Center;
        rows.Children.Add(title);
        rows.Children.Add(status);
        rows.Children.Add(waiting);
        rows.Children.Add(balances);
        rows.Children.Add(cancel);
        // Discarded task: ReadBalanceAsync catches every exception itself and shows it in the
        // status text.
        _ = ReadBalanceAsync();

        async Task ReadBalanceAsync()
        {
            try {
                // Progress<T> created here captures the UI synchronization context, so its
                // callbacks run on the UI thread. The guards stop late terminal messages from
                // overwriting the final result.
                var messages = new Progress<string>(message => { if (!closed && !done) status.Text = message; });
                // Cancel enablement follows the terminal's reported state, except for updates
                // whose message is "Preparing payment…", which leave the button as it is.
                var states = new Progress<JalreraProgress>(state => {
                    if (!closed && !done && state.Message != "Preparing payment…")
                        cancel.IsEnabled = state.CanCancel && !state.CancelRequested;
                });
                var balance = await _cart.ReadEbtBalanceAsync(kind, messages, lifetime.Token, states);
                // If the card was closed while awaiting, its controls are gone from view and
                // nothing is updated.
                if (closed) return;
                done = true;
                cancel.IsEnabled = true;
                waiting.Visibility = Visibility.Collapsed;
                balances.Children.Clear();
                // The requested kind is listed first and emphasized, and the other kind second;
                // for EbtCash this gives "EBT Cash" from balance.Cash, then "EBT Food" from
                // balance.Food.
                AddBalance(kind == TenderKind.EbtFood ? "EBT Food" : "EBT Cash", kind == TenderKind.EbtFood ? balance.Food : balance.Cash, true);
                AddBalance(kind == TenderKind.EbtFood ? "EBT Cash" : "EBT Food", kind == TenderKind.EbtFood ? balance.Cash : balance.Food, false);
                if (balance.Farmers.HasValue) AddBalance("Farmers benefits", balance.Farmers, false);
                // The card digits appear only when LastFour is exactly four characters, and the
                // reference and authorization parts are dropped when they are empty. The time uses
                // invariant culture with a 12-hour clock.
                status.Text = (balance.LastFour.Length == 4 ? "Card **** " + balance.LastFour + " · " : "")
                    + balance.ReadAt.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture)
                    + (balance.Reference.Length > 0 ? "\nReference " + balance.Reference : "")
                    + (balance.Authorization.Length > 0 ? " · Auth " + balance.Authorization : "");
                done = true;
                cancel.Content = "Close";
            } catch (OperationCanceledException) {
                if (closed) return;
                done = true;
                cancel.IsEnabled = true;
                waiting.Visibility = Visibility.Collapsed;
                status.Text = "Balance inquiry cancelled.";
                cancel.Content = "Close";
            } catch (Exception ex) {
                if (closed) return;
                done = true;
                cancel.IsEnabled = true;
                waiting.Visibility = Visibility.Collapsed;
                status.Text = UserFacingMessages.Text(ex.Message);
                cancel.Content = "Close";
            }
        }

        // Builds a two-column row with the caption on the left and the right-aligned amount on the
        // right; the selected kind gets larger bold text.
        void AddBalance(string caption, decimal? value, bool selected)
        {
            var line = Ui.Grid("Auto", "*,Auto", 8, -1);
            Ui.Put(line, Ui.Text(caption, selected ? 22 : 18, selected, "Ink"), 0, 0, 1, 1);
            var amount = Ui.Text(BalanceText(value), selected ? 28 : 21, selected, "Ink");
            amount.TextAlignment = TextAlignment.Right;
            Ui.Put(line, amount, 0, 1, 1, 1);
            line.Margin = new Thickness(0, 7, 0, 7);
            balances.Children.Add(line);
        }
    }

    /// <summary>
    /// A null amount shows "Not reported"; any value, including zero, is shown as "$" followed by
    /// Ui.Money of the amount.
    /// </summary>
    private static string BalanceText(decimal? value) => value is decimal amount ? "$" + Ui.Money(amount) : "Not reported";

    private void ShowEwicBalance()
    {
        var closed = false;
        var done = false;
        var lifetime = new CancellationTokenSource();
        // OnCardClosed cancels the inquiry when the card closes, in the same way as the EBT card.
        var (_, card, close) = OpenEmbeddedCard(720, true, OnCardClosed);
        var status = Ui.Text("Waiting for terminal…", 18, true, "Ink");
        status.Margin = new Thickness(0, 6, 0, 6);
        var rows = new StackPanel();
        var cancel = Ui.Button("Cancel", Cancel, "red", "cancel", 19);
        card.Children.Add(Ui.Text("eWIC balance", 24, true, "Ink"));
        card.Children.Add(status);
        card.Children.Add(rows);
        card.Children.Add(cancel);
        _ = LoadAsync();

        // Same three-state behaviour as the EBT Cancel button: ignored after close, closes the
        // card once done, otherwise cancels once.
        void Cancel()
        {
            if (closed) return;
            if (done) { close(); return; }
            if (!lifetime.IsCancellationRequested) {
                lifetime.Cancel();
                status.Text = "Cancelling balance inquiry…";
            }
        }

        void AddRow(string value, double size = 16, bool bold = false, string resource = "Muted")
        {
            var text = Ui.Text(value, size, bold, resource);
            text.Margin = new Thickness(0, 4, 8, 4);
            rows.Children.Add(text);
        }

        async Task LoadAsync()
        {
            try {
                var messages = new Progress<string>(message => { if (!closed) status.Text = message; });
                var view = await _cart.ReadEwicBalanceAsync(messages, lifetime.Token);
                if (closed) return;
                rows.Children.Clear();
                // Shows the program description, BIN, last four digits and reference, and adds the
                // expiry date only when one is present.
                status.Text = view.Program.Description + " · BIN " + view.Balance.Bin + " · **** " + view.Balance.LastFour
                    + "\nRef " + view.Balance.Reference
                    + (view.Balance.Expires is { } expires ? " · Benefits expire " + expires.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : "");
                // When Expires is null, the lifted comparison is false, so the expired notice
                // appears only for a known past date.
                if (view.Balance.Expires < DateOnly.FromDateTime(DateTime.Today))
                    status.Text += "\nThese benefits have expired.";
                // For each benefit, the remaining quantity comes from the basket entry with the
                // same category and subcategory. Single throws InvalidOperationException unless
                // exactly one entry matches, and the catch below then shows its message. The
                // basket usage is available minus remaining, so 3.00 available and 1.00 remaining
                // shows 2.00 in this basket.
                foreach (var benefit in view.Balance.Benefits) {
                    string key = benefit.Category + "/" + benefit.Subcategory;
                    view.Categories.TryGetValue(key, out var category);
                    var remaining = view.Basket.Remaining.Single(item => item.Category == benefit.Category && item.Subcategory == benefit.Subcategory).Available;
                    AddRow(key + "  " + (category?.SubName ?? "Unknown category") + "\n"
                        + benefit.Available.ToString("0.00", CultureInfo.InvariantCulture) + " " + category?.Unit + " available  ·  "
                        + (benefit.Available - remaining).ToString("0.00", CultureInfo.InvariantCulture) + " in this basket  ·  "
                        + remaining.ToString("0.00", CultureInfo.InvariantCulture) + " remaining");
                }
                AddRow("Eligible basket: $" + Ui.Money(view.Basket.Total) + " · " + view.Basket.Items.Count + " items", 22, true, "Accent");
                foreach (var allocation in view.Basket.Items) {
                    AddRow(allocation.Description + "\n" + allocation.Item.Category + "/" + allocation.Item.Subcategory + " · "
                        + allocation.Quantity.ToString("0.00", CultureInfo.InvariantCulture) + " × $" + Ui.Money(allocation.Price)
                        + " = $" + Ui.Money(allocation.Amount));
                }
                // More than 50 item groups only produces a warning row; the basket is not changed
                // here.
                if (view.Basket.Items.Count > 50)
                    AddRow("PINPAD accepts up to 50 eWIC item groups per request. Reduce this basket before continuing.", 18, true, "Accent");
                // Only the content of a throwaway Close button is borrowed, so the click still
                // runs Cancel, which closes the card once done is set in finally.
                cancel.Content = Ui.Button("Close", () => { }, "red", null, 19).Content;
                cancel.Height = 55;
            } catch (OperationCanceledException) {
                if (!closed) status.Text = "Balance inquiry cancelled.";
            } catch (Exception ex) {
                // IO, invalid-operation, argument and sale-conflict errors show their own message;
                // every other exception gets one generic terminal message.
                if (!closed)
                    status.Text = ex is IOException or InvalidOperationException or ArgumentException or SaleConflictException
                        ? UserFacingMessages.Text(ex.Message)
                        : "The eWIC balance could not be confirmed. Check the terminal and try again.";
            } finally {
                // The finally block sets done on every path, including cancellation, so the next
                // button press closes the card.
                if (!closed) {
                    done = true;
                    cancel.IsEnabled = true;
                    cancel.Content = Ui.Button("Close", () => { }, "red", null, 19).Content;
                }
            }
        }

        void OnCardClosed()
        {
            if (closed) return;
            closed = true;
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }

    private (Border Frame, StackPanel Rows, Action Close) OpenEmbeddedCard(double width, bool escapeCloses, Action? onClose = null)
    {
        // Saves the focused element and the modal flag so that Close can restore them.
        var previousFocus = Keyboard.FocusedElement as UIElement;
        var previousModal = _modal;
        // Snapshots each child's enabled state before disabling it, so that an element already
        // disabled stays disabled after the card closes.
        var below = _root.Children.OfType<UIElement>().Select(element => (element, element.IsEnabled)).ToArray();
        foreach (var (element, _) in below) element.IsEnabled = false;
        var rows = new StackPanel();
        var viewport = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var frame = new Border {
            Child = viewport,
            Padding = new Thickness(22),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A semi-transparent black layer covers the whole root and holds the centered card.
        var layer = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
        layer.Children.Add(frame);
        var closed = false;
        // Resize keeps the frame at the requested width plus its 22-pixel padding on both sides,
        // capped at the layer width minus 20; for width 600 and a 500-wide layer, the frame is
        // 480.
        layer.SizeChanged += Resize;
        layer.PreviewKeyDown += Escape;
        // The window Closed handler is attached only when the first card opens and is detached
        // when the last card closes.
        if (_embeddedClosers.Count == 0) Closed += CloseEmbeddedCards;
        _embeddedClosers.Push(Close);
        _modal = true;
        _root.Children.Add(layer);
        return (frame, rows, Close);

        void Resize(object sender, SizeChangedEventArgs e)
        {
            frame.Width = Math.Max(1, Math.Min(width + 44, layer.ActualWidth - 20));
            viewport.MaxHeight = Math.Max(1, layer.ActualHeight - 20);
        }

        void Close()
        {
            // Close acts only for the topmost card and only once; a lower card's closer does
            // nothing while another card sits above it.
            if (closed || _embeddedClosers.Count == 0 || _embeddedClosers.Peek() != (Action)Close) return;
            closed = true;
            _embeddedClosers.Pop();
            layer.SizeChanged -= Resize;
            layer.PreviewKeyDown -= Escape;
            _root.Children.Remove(layer);
            foreach (var (element, enabled) in below) element.IsEnabled = enabled;
            _modal = previousModal;
            if (_embeddedClosers.Count == 0) Closed -= CloseEmbeddedCards;
            // While the window is not closing, command interaction and the earlier focus are
            // restored, and the sale gets focus only if no outer modal is still open.
            if (!_closing) {
                SetCommandInteraction();
                if (previousFocus is not null && previousFocus.IsVisible && previousFocus.IsEnabled) previousFocus.Focus();
                if (!_modal) QueueSaleFocus();
            }
            // onClose runs last, after the layer is removed and state is restored, so callbacks
            // may open another card.
            onClose?.Invoke();
        }

        void Escape(object sender, KeyEventArgs e)
        {
            // Escape closes the card only when escapeCloses was requested; otherwise the key
            // passes through.
            if (e.Key != Key.Escape || !escapeCloses) return;
            e.Handled = true;
            Close();
        }
    }

    /// <summary>
    /// Each call builds a new FirebirdPosCatalog from the primary address and the connection
    /// credentials, and returns its master-code authorization result.
    /// </summary>
    private static Func<string, CancellationToken, Task<bool>> MasterCodeAuthorizer(FirebirdTarget primary, OriginalLoginConnection connection) =>
        (code, cancellation) => new FirebirdPosCatalog(primary.Address, connection.Credentials, null, null, null).AuthorizeMasterAsync(code, cancellation);

    private void ReportDirectExtraction(int generation, SyncClientProgress item)
    {
        // Progress can arrive off the UI thread, so it is marshalled through the dispatcher.
        // Reports are dropped if the window is closing, the login panel is hidden, or a newer sync
        // configuration generation has started.
        Dispatcher.BeginInvoke(new Action(() => {
            if (_closing || generation != Volatile.Read(ref _synchronizationConfigurationGeneration) || _loginPanel is null || !_loginPanel.IsVisible) return;
            string table = string.IsNullOrWhiteSpace(item.Table) ? "" : " · " + item.Table;
            // The count is omitted when Total is zero or less. A "Downloaded" state with Completed
            // 120 shows " · 120 records"; other states show " · 40/120".
            string count = item.Total <= 0 ? "" : item.State == "Downloaded" ? $" · {item.Completed} records" : $" · {item.Completed}/{item.Total}";
            _loginPanel.SetBusy(false, $"Direct server extraction{table}{count} · {UserFacingMessages.Text(item.Message)}", double.NaN);
        }));
    }

    private async Task ShowHoldRecallAsync()
    {
        // The window's current original and cart state are captured so that EnsureUnchanged can
        // detect a switch or edit during any await.
        var original = _original;
        var before = _cart.Current;

        void EnsureUnchanged()
        {
            // Throws SaleConflictException if the window is closing, the original was replaced,
            // the cart is not ready, or the sale id or revision differs from the snapshot.
            if (_closing || _original != original || !_cart.Ready ||
                _cart.Current.Header.SaleId != before.Header.SaleId ||
                _cart.Current.Header.Revision != before.Header.Revision)
                throw new SaleConflictException("The sale changed. Open Suspend / Recall again.");
        }

        EnsureUnchanged();
        _cart.RequireEditable();
        await _cart.RequireAuthorizationAsync(PosOperation.SuspendRecall);
        EnsureUnchanged();
        // A cart with lines is suspended; an empty cart opens the recall list instead.
        if (before.Lines.Count > 0)
        {
            var name = await ReadHoldName();
            // A null name means the card was cancelled or closed, so nothing is suspended.
            if (name is null) return;
            EnsureUnchanged();
            // The expected sale id and revision are passed along so that the cart can refuse a
            // sale that has changed since the snapshot.
            await _cart.SuspendAuthorizedAsync(name.Value, before.Header.SaleId, before.Header.Revision);
            Notice("Sale suspended · Saved on this station.");
        }
        else
        {
            var sale = await ChooseHeldSale();
            if (sale is null) return;
            EnsureUnchanged();
            await _cart.RecallAuthorizedAsync(sale.Id, before.Header.SaleId, before.Header.Revision);
            Notice($"Sale {sale.Name} recalled · Original items and prices restored");
        }
        // After a suspend or recall, the last line is selected and pending entry state (age check,
        // refund, quantity, notes, scan, à la carte) is reset.
        _cartGrid.SelectedItem = _cart.Lines.LastOrDefault();
        _verifiedAge = 0;
        _refundNext = false; _pendingQuantity = 0; _menuNotes.Clear(); ClearScan(); ClearAlaCarte(); ShowMain();
        if (_cartGrid.SelectedItem is not null) _cartGrid.ScrollIntoView(_cartGrid.SelectedItem);
    }

    private Task<HoldName?> ReadHoldName()
    {
        // Any open cards are closed before this one is pushed.
        CloseEmbeddedCards(this, EventArgs.Empty);
        ClearAlaCarte();
        var answer = new TaskCompletionSource<HoldName?>();
        // Every way the card closes resolves the task with null; when Finish has already set a
        // name, that later TrySetResult is ignored.
        var (_, rows, close) = OpenEmbeddedCard(720, false, () => answer.TrySetResult(null));
        var name = new TextBox { Height = 52, FontSize = 28, MaxLength = 40 };
        // The on-screen keyboard is a 4×10 grid built from the values table below, one button per
        // character.
        var keyboard = Ui.Grid("Auto,Auto,Auto,Auto", "*,*,*,*,*,*,*,*,*,*", 4, -1);
        var values = new[] {
            new[] { "A", "B", "C", "D", "E", "F", "G", "1", "2", "3" },
            new[] { "H", "I", "J", "K", "L", "M", "N", "4", "5", "6" },
            new[] { "O", "P", "Q", "R", "S", "T", "U", "7", "8", "9" },
            new[] { "V", "W", "X", "Y", "Z", "-", "'", "#", "0", "." } };
        for (int row = 0; row < 4; row++) for (int col = 0; col < 10; col++) {
            var key = values[row][col];
            var button = Ui.Button(key, () => Append(key), "control");
            button.MinHeight = 48; Ui.Put(keyboard, button, row, col);
        }
        var controls = Ui.Grid("Auto", "*,*,*,*", 6, -1);
        var clear = Ui.Button("Clear", () => { name.Clear(); name.Focus(); }, "control", "broom", 18);
        var space = Ui.Button("Space", () => Append(" "), "control", null, 18);
        // Backspace removes the last character and puts the caret back at the end.
        var erase = Ui.Button("Backspace", () => { if (name.Text.Length > 0) name.Text = name.Text[..^1]; name.Focus(); name.CaretIndex = name.Text.Length; }, "control", null, 18);
        var toggle = Ui.Button("Keyboard", () => { keyboard.Visibility = keyboard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; name.Focus(); }, null, null, 18);
        CatalogButtonGlyph(erase, "\uE750", "Backspace", 18); CatalogButtonGlyph(toggle, "\uE765", "Keyboard", 18);
        Ui.Put(controls, clear, 0, 0); Ui.Put(controls, space, 0, 1); Ui.Put(controls, erase, 0, 2); Ui.Put(controls, toggle, 0, 3);
        var message = Ui.Text("Name is optional", false, 16);
        var suspend = Ui.Button("Suspend", Suspend, null, null, 27);
        var noName = Ui.Button("No name", () => Finish(new HoldName(null)), null, null, 27);
        var cancel = Ui.Button("Cancel", () => close(), "red", "cancel", 27);
        var row5 = Ui.Grid("Auto", "*,*,*", 5, -1);
        Ui.Put(row5, noName, 0, 0); Ui.Put(row5, suspend, 0, 1); Ui.Put(row5, cancel, 0, 2);
        rows.Children.Add(Ui.Text("Suspend sale", true, 28, TextAlignment.Center));
        rows.Children.Add(Ui.Text("Add a short station-only name", false, 16, TextAlignment.Center));
        rows.Children.Add(name); rows.Children.Add(keyboard); rows.Children.Add(controls); rows.Children.Add(message); rows.Children.Add(row5);
        // Enter suspends, and key repeats are ignored so that holding Enter triggers only one
        // attempt.
        name.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; if (!e.IsRepeat) Suspend(); } };
        name.Focus();
        return answer.Task;

        void Append(string value)
        {
            if (answer.Task.IsCompleted) return;
            // A value that would push the text past 40 characters, the TextBox MaxLength, is
            // dropped entirely.
            if (name.Text.Length + value.Length <= 40) name.Text += value;
            name.Focus();
            name.CaretIndex = name.Text.Length;
        }
        void Suspend()
        {
            // NormalizeName may throw ArgumentException; its message is shown and the card stays
            // open for correction.
            try { Finish(new HoldName(OblaRo.Core.SuspendedSaleRules.NormalizeName(name.Text))); }
            catch (ArgumentException ex) { message.Text = ex.Message; name.Focus(); }
        }
        // Only the first result wins, and the card closes only when this call set it.
        void Finish(HoldName value) { if (answer.TrySetResult(value)) close(); }
    }

    private Task<SuspendedSale?> ChooseHeldSale()
    {
        CloseEmbeddedCards(this, EventArgs.Empty); ClearAlaCarte();
        var answer = new TaskCompletionSource<SuspendedSale?>();
        bool ticketBusy = false; bool closed = false;
        // Closing by any route marks the card closed, which stops the periodic reload, and
        // resolves the task with null.
        var (_, rows, close) = OpenEmbeddedCard(720, false, () => { closed = true; answer.TrySetResult(null); });
        var search = new TextBox { Height = 50, FontSize = 16 };
        var list = new ListBox { Height = 400 };
        IReadOnlyList<SuspendedSale> sales = [];
        // Both buttons are assigned below; Update reads them, and it first runs from the initial
        // Reload after they exist.
        Button choose = null!, ticket = null!;
        var empty = Ui.Text("No suspended sales stored on this station", true, 20, TextAlignment.Center, "Muted");
        // The query is read before the await. Sales are listed newest first, and the query matches
        // the name, or for an unnamed sale its "Unnamed" label with the saved time, ignoring case.
        async Task Reload() {
            string query = search.Text;
            var stored = await _cart.ListHeldAsync();
            if (closed) return;
            var held = stored.OrderByDescending(x => x.SavedAt).Where(x => string.IsNullOrWhiteSpace(query) || (x.Name ?? $"Unnamed {x.SavedAt.LocalDateTime:MM/dd/yyyy hh:mm tt}").Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
            sales = held;
            list.Items.Clear();
            foreach (var candidate in held) {
                var item = new ListBoxItem { Tag = candidate, Content = $"{candidate.Name ?? $"Unnamed {candidate.SavedAt.LocalDateTime:MM/dd/yyyy hh:mm tt}"}\n{candidate.ItemCount} items · ${Ui.Money(candidate.Total)} · {candidate.SavedAt.LocalDateTime:MM/dd/yyyy hh:mm tt}", Padding = new Thickness(8) };
                list.Items.Add(item);
            }
            // Separate texts distinguish a station with no held sales from a search that matches
            // none.
            empty.Text = stored.Count > 0 ? "No matching sales" : "No suspended sales stored on this station";
            Update();
        }
        // Recall and Reprint are enabled only while the card is open, no reprint is running, and
        // the selected item carries a sale.
        void Update() { choose.IsEnabled = !closed && !ticketBusy && list.SelectedItem is ListBoxItem x && x.Tag is SuspendedSale; choose.Opacity = choose.IsEnabled ? 1 : .45; ticket.IsEnabled = choose.IsEnabled; }
        choose = Ui.Button("Recall sale", () => {
            if (list.SelectedItem is not ListBoxItem item || item.Tag is not SuspendedSale sale) return;
            if (answer.TrySetResult(sale)) close();
        }, null, null, 28);
        var cancel = Ui.Button("Cancel", () => close(), "red", "cancel");
        var row8 = Ui.Grid("Auto", "*,*", 5, -1); Ui.Put(row8, choose, 0, 0); Ui.Put(row8, cancel, 0, 1);
        ticket = Ui.Button("Reprint ticket", ReprintSelectedHeldTicket, null, "printer", 20); ticket.MinHeight = 48;
        rows.Children.Add(Ui.Text("Suspend sale", true, 28, TextAlignment.Center));
        rows.Children.Add(Ui.Text("Recall the selected sale to its station", false, 16, TextAlignment.Center));
        rows.Children.Add(search); rows.Children.Add(list); rows.Children.Add(empty);
        var row7 = Ui.Grid("Auto", "*", 5, -1); Ui.Put(row7, ticket, 0, 0); rows.Children.Add(row7); rows.Children.Add(row8);
        search.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) close(); };
        // Each edit of the search text starts a new Reload.
        search.TextChanged += (_, _) => _ = Reload();
        list.PreviewKeyDown += (_, e) => {
            if (e.Key is not (Key.Enter or Key.Space) || list.SelectedItem is not ListBoxItem item || item.Tag is not SuspendedSale sale) return;
            e.Handled = true;
            if (answer.TrySetResult(sale)) close();
        };
        list.SelectionChanged += (_, _) => Update();
        // async void is used as a button handler; finally clears ticketBusy even if printing
        // throws.
        async void ReprintSelectedHeldTicket()
        {
            ticketBusy = true;
            ticket.IsEnabled = false;
            try
            {
                if ((list.SelectedItem as ListBoxItem)?.Tag is SuspendedSale selected)
                    await ReprintHeldSaleTicketAsync(selected);
            }
            finally
            {
                ticketBusy = false;
                if (!closed) Update();
            }
        }
        search.Focus();
        _ = Reload();
        _ = ReloadWhileHeldSalesChangeAsync();
        return answer.Task;

        // Reloads every two seconds until the card closes, skipping ticks while a reprint runs.
        async Task ReloadWhileHeldSalesChangeAsync()
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (!closed && await timer.WaitForNextTickAsync())
            {
                if (closed) break;
                if (ticketBusy) continue;
                // The selection is remembered by sale Id, because Reload rebuilds every list item.
                Guid previousSale = (list.SelectedItem as ListBoxItem)?.Tag is SuspendedSale selected
                    ? selected.Id
                    : Guid.Empty;
                await Reload();
                int index = -1;
                for (int i = 0; i < list.Items.Count; i++)
                {
                    if (list.Items[i] is ListBoxItem item &&
                        item.Tag is SuspendedSale sale &&
                        sale.Id == previousSale)
                    {
                        index = i;
                        break;
                    }
                }
                // If the previously selected sale is no longer listed, index stays -1 and the
                // selection is cleared.
                list.SelectedIndex = index;
            }
        }
    }

    /// <summary>Prints the stored ticket of a suspended sale on the station's POS printer.</summary>
    private async Task ReprintHeldSaleTicketAsync(SuspendedSale hold)
    {
        try
        {
            // A missing device set throws, and the catch below turns that into a notice.
            var devices = _stationDevices ?? throw new InvalidOperationException("No receipt printer is configured for this station.");
            var ticket = await _cart.ReadHeldTicketAsync(hold);
            // Printing stops when the window lifetime ends or after 20 seconds, whichever comes
            // first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            Notice(await devices.PrintRegisterTextAsync("Hold " + hold.Reference, ticket.Format(), timeout.Token));
        }
        catch (Exception error)
        {
            // All failures, including timeouts, are reported as notices and are not rethrown.
            Notice(UserFacingMessages.Text(error.Message));
        }
    }
}

#pragma warning restore CS0169
