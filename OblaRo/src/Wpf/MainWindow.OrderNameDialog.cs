/*
 * Backs the on-screen dialogs for saved original orders. The chooser filters saved orders by name
 * prefix, shows them ten to a page, and can load one to view or print it; its answer goes out
 * through a task completion source and is set at most once. The naming dialog checks a typed name
 * against the saved orders, then saves the current cart through the window's sale command and
 * resets the cart state on success. Small key and card classes bind on-screen buttons to these
 * dialogs. The last class draws numbered step badges and resolves a party choice the same way.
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
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>Legacy Select-key chooser: saved original-order names filter as the cashier types.</summary>
    private sealed partial class pe
    {
        private const int PageSize = 10;

        /// <summary>
        /// Deletes the selection if there is one, otherwise the character before the caret, and
        /// restores the caret because assigning Text moves it. Focus goes back to the search box so
        /// typing can continue.
        /// </summary>
        internal void Backspace()
        {
            if (search.SelectionLength > 0) search.SelectedText = string.Empty;
            else if (search.CaretIndex > 0)
            {
                int index = search.CaretIndex;
                search.Text = search.Text.Remove(index - 1, 1);
                search.CaretIndex = index - 1;
            }
            search.Focus();
        }

        internal void SelectClicked()
        {
            ChooseSelected();
        }

        internal void CreateNew()
        {
            // Resolves with no order and only the second flag set. Exit sets only the third flag
            // instead.
            Resolve(new OriginalOrderChoice(null, true, false));
        }

        internal void ToggleKeyboard()
        {
            keyboardPanel.Visibility = keyboardPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            search.Focus();
        }

        internal void Exit()
        {
            Resolve(new OriginalOrderChoice(null, false, true));
        }

        /// <summary>
        /// TrySetResult fails once an answer exists, so the dialog closes only on the first
        /// resolution and later clicks do nothing.
        /// </summary>
        internal void Resolve(OriginalOrderChoice value)
        {
            if (!answer.TrySetResult(value)) return;
            closed = true;
            close();
        }

        /// <summary>
        /// Matches from the start of each saved name, ignoring case, after trimming the search
        /// text. An empty search keeps every order. Any new filter returns to the first page.
        /// </summary>
        internal void ApplyFilter()
        {
            string prefix = search.Text.Trim();
            filtered = source.Where(order => order.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            page = 0;
            Render();
        }

        /// <summary>
        /// Rebuilds the rows for the current page only. Selected is a position within that page and
        /// is clamped to the rows shown, so the selection stays in range on a short last page.
        /// </summary>
        internal void Render(int selected = 0)
        {
            list.Items.Clear();
            visible = filtered.Skip(page * PageSize).Take(PageSize).ToArray();
            foreach (var order in visible)
            {
                var grid = MainWindow.bwg();
                var name = Ui.Text(order.Name, 18, true);
                var date = Ui.Text(order.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture));
                var hour = Ui.Text(order.Time);
                var total = Ui.Text("$" + order.Total.ToString("0.00", CultureInfo.InvariantCulture),
                    20, true, "Accent");
                total.TextAlignment = TextAlignment.Right;
                Ui.Put(grid, name, 0, 0);
                Ui.Put(grid, date, 0, 1);
                Ui.Put(grid, hour, 0, 2);
                Ui.Put(grid, total, 0, 3);
                var border = new Border
                {
                    Child = grid,
                    Padding = new(12, 9, 12, 9),
                    BorderThickness = new(0, 0, 0, 1),
                    BorderBrush = Ui.Brush("#36546D")
                };
                var item = new ListBoxItem { Tag = order, Content = border, Padding = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                list.Items.Add(item);
            }
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = Math.Clamp(selected, 0, list.Items.Count - 1);
            }
            // For example, with 23 matches on the second page (page 1): "11–20 of 23 · Page 2/3".
            // The page count rounds up as (23 + 9) / 10 = 3.
            range.Text = filtered.Length == 0 ? "0 orders"
                : $"{page * PageSize + 1}–{page * PageSize + visible.Length} of {filtered.Length} · Page {page + 1}/{(filtered.Length + PageSize - 1) / PageSize}";
            UpdateDetail();
            UpdateButtons();
        }

        internal LegacyNamedOrderSummary? Selected()
        {
            // Each row carries its order in Tag, so the selection maps back to the summary without
            // a separate index. It is null when nothing is selected.
            return list.SelectedItem is ListBoxItem { Tag: LegacyNamedOrderSummary order } ? order : null;
        }

        internal void UpdateDetail()
        {
            var order = Selected();
            status.Text = order is null ? "Choose a saved order."
                : $"Order {order.Number} · {order.Rows} items" + (allowNew
                ? " · Add the current items to this order." : string.Empty);
        }

        /// <summary>
        /// Every control is disabled while a load or print runs or after the dialog is resolved.
        /// Select, view and print also need a selected order. Print additionally needs station
        /// devices.
        /// </summary>
        internal void UpdateButtons()
        {
            bool ready = !busy && !closed;
            bool orderSelected = Selected() is not null;
            select.IsEnabled = view.IsEnabled = ready && orderSelected;
            print.IsEnabled = ready && orderSelected && fxo._stationDevices is not null;
            create.IsEnabled = ready && allowNew;
            bool enabled = ready;
            keyboard.IsEnabled = exit.IsEnabled = enabled;
            list.IsEnabled = search.IsEnabled = clear.IsEnabled = enabled;
            previous.IsEnabled = ready && page > 0;
            next.IsEnabled = ready && (page + 1) * PageSize < filtered.Length;
            var selection = Selected();
            // Converts the selection to a position in the whole filtered list, so up and down work
            // across page edges. It is -1 when nothing is selected.
            int absoluteIndex = selection is null ? -1 : page * PageSize + Array.IndexOf(visible, selection);
            up.IsEnabled = ready && absoluteIndex > 0;
            down.IsEnabled = ready && absoluteIndex >= 0 && absoluteIndex < filtered.Length - 1;
        }

        /// <summary>
        /// Turns the page by direction. It does nothing while busy or when the target page would
        /// start before 0 or past the last match.
        /// </summary>
        internal void Move(int direction)
        {
            int nextPage = page + direction;
            if (busy || nextPage < 0 || nextPage * PageSize >= filtered.Length) return;
            page = nextPage;
            Render();
        }

        /// <summary>
        /// Moves one place through the whole filtered list and switches page when needed. For
        /// example, on page 0 with row 9 selected, +1 gives 10, so page 1 renders with row 0
        /// selected. With no selection the move starts from 0, and the result is clamped to the
        /// list ends.
        /// </summary>
        internal void MoveSelection(int direction)
        {
            if (busy || filtered.Length == 0) return;
            var current = Selected();
            int absoluteSelected = (current is null
                ? 0 : page * PageSize + Array.IndexOf(visible, current)) + direction;
            int absoluteIndex = Math.Clamp(absoluteSelected, 0, filtered.Length - 1);
            page = absoluteIndex / PageSize;
            Render(absoluteIndex % PageSize);
        }

        internal void ChooseSelected()
        {
            if (Selected() is { } order) Resolve(new OriginalOrderChoice(order, false, false));
        }

        /// <summary>
        /// Reads the full saved order for the selected name. The read is cancelled when the
        /// window's lifetime token fires or after 15 seconds. A failure shows a readable message in
        /// the status line and returns null. The busy flag is always cleared in finally, so the
        /// buttons come back.
        /// </summary>
        internal async Task<LegacyNamedOrder?> LoadSelectedAsync()
        {
            if (Selected() is not { } summary) return null;
            busy = true;
            UpdateButtons();
            status.Text = "Reading saved items…";
            try
            {
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(fxo._lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                return await fxo._cart.ReadOriginalOrderAsync(summary.Name, timeout.Token);
            }
            catch (Exception error)
            {
                status.Text = UserFacingMessages.Text(error.Message);
                return null;
            }
            finally
            {
                busy = false;
                UpdateButtons();
            }
        }

        internal async void ViewSelected()
        {
            // The card is created before the await so the Close button can be bound to it now. The
            // real close action is known only after the card is shown.
            var card = new ReportCard();
            var result = await LoadSelectedAsync();
            // The dialog may have been resolved while the read was running, so nothing is shown in
            // that case.
            if (result is null || closed) return;
            var stack = new StackPanel { Margin = new(18) };
            stack.Children.Add(Ui.Text(result.Origin.Name, 25, true));
            stack.Children.Add(new TextBox
            {
                Text = result.Format(), IsReadOnly = true, FontFamily = new("Consolas"),
                FontSize = 15, MinHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            // This placeholder keeps closeReport non-null until ShowEmbeddedCard returns the real
            // close action, which replaces it just below.
            card.closeReport = () => { };
            var close = Ui.Button("Close", card.Close, "red", null, 17);
            close.Height = 50;
            stack.Children.Add(close);
            card.closeReport = fxo.ShowEmbeddedCard(stack, 700, dim: true, closeWithNo: true);
        }

        /// <summary>
        /// Loads the order first, and that load sets and clears busy itself. Printing then sets
        /// busy again and disables hit testing on the body, so nothing can be clicked for up to 20
        /// seconds. Whatever text the printer call returns, or the error message, ends up in the
        /// status line.
        /// </summary>
        internal async void PrintSelected()
        {
            var order = await LoadSelectedAsync();
            if (order is null || closed || fxo._stationDevices is null) return;
            busy = true;
            body.IsHitTestVisible = false;
            print.IsEnabled = false;
            status.Text = "Printing order…";
            try
            {
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(fxo._lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                var result = await fxo._stationDevices.PrintRegisterTextAsync(
                    "Order " + order.Origin.Name, order.Format(), timeout.Token);
                status.Text = result;
            }
            catch (Exception error)
            {
                status.Text = UserFacingMessages.Text(error.Message);
            }
            finally
            {
                busy = false;
                body.IsHitTestVisible = true;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Typing while busy or after resolution does not refilter, so the list stays fixed during
        /// a load or print.
        /// </summary>
        internal void SearchChanged(object sender, TextChangedEventArgs _)
        {
            if (!busy && !closed) ApplyFilter();
        }

        internal void ListSelectionChanged(object sender, SelectionChangedEventArgs __)
        {
            if (busy || closed) return;
            UpdateDetail();
            UpdateButtons();
        }

        /// <summary>
        /// Marks the dialog closed and answers with the same choice Exit produces, unless an answer
        /// was already set.
        /// </summary>
        internal void MarkClosed()
        {
            closed = true;
            answer.TrySetResult(new OriginalOrderChoice(null, false, true));
        }
    }

    private sealed class SearchKey
    {
        public string value;
        public pe chooser;

        /// <summary>
        /// Replaces the search selection with the key text, or inserts it at the caret. The caret
        /// then moves to the end and focus returns to the box. The change fires the search's
        /// text-changed handler, which refilters the list.
        /// </summary>
        internal void Type()
        {
            chooser.search.SelectedText = value;
            chooser.search.CaretIndex = chooser.search.Text.Length;
            chooser.search.Focus();
        }
    }

    /// <summary>
    /// Lets a button be bound to Close before the real close action exists, because Close reads
    /// closeReport only when the button is clicked.
    /// </summary>
    private sealed class ReportCard
    {
        public Action closeReport;

        internal void Close()
        {
            closeReport();
        }
    }

    private sealed class OrderNameDialog
    {
        public TextBox input;
        public Dictionary<string, LegacyNamedOrderSummary> orders;
        public bool busy;
        public TextBlock message;
        public StackPanel keyboard;
        public PosGrid actions;
        public MainWindow window;
        public TaskCompletionSource<bool> answer;
        public Action close;
        public Button save;

        /// <summary>
        /// WPF's MaxLength does not limit text set from code, so the length cap is enforced here.
        /// For example, with MaxLength 20, 18 characters typed and 3 selected, the capacity is 5,
        /// and longer input is cut to 5 characters. The selection is then replaced and the caret
        /// placed after the inserted text.
        /// </summary>
        internal void Type(string value)
        {
            int capacity = input.MaxLength - input.Text.Length + input.SelectionLength;
            if (capacity <= 0) return;
            if (value.Length > capacity) value = value[..capacity];
            int caret = input.SelectionStart;
            input.Text = input.Text.Remove(caret, input.SelectionLength).Insert(caret, value);
            input.CaretIndex = caret + value.Length;
            input.Focus();
        }

        internal void Backspace()
        {
            if (input.SelectionLength > 0) input.SelectedText = string.Empty;
            else if (input.CaretIndex > 0)
            {
                int index = input.CaretIndex;
                input.Text = input.Text.Remove(index - 1, 1);
                input.CaretIndex = index - 1;
            }
            input.Focus();
        }

        internal void ClearInput()
        {
            input.Clear();
            input.Focus();
        }

        internal void Space()
        {
            Type(" ");
        }

        /// <summary>
        /// Callers check ContainsKey first, so the lookup here finds an entry. The message uses
        /// "item" for exactly one row and "items" otherwise.
        /// </summary>
        internal string Duplicate(string name)
        {
            LegacyNamedOrderSummary existing = orders[name];
            return $"Duplicate order name: \"{existing.Name}\" is already saved ({existing.Rows} item{(existing.Rows == 1 ? "" : "s")}, ${existing.Total:0.00}). A second copy was not created. Cancel and select it from Orders, or choose another name.";
        }

        /// <summary>
        /// Checks the name again even though Save is only enabled for a valid new name, because
        /// Enter and button clicks both reach here. NamedOrderRules.Name normalizes the name and
        /// throws ArgumentException when it is not acceptable. Its result is the key used for both
        /// the duplicate check and the save.
        /// </summary>
        internal async void SaveAsync()
        {
            var request = new SaveRequest { dialog = this };
            if (busy) return;
            try
            {
                request.name = NamedOrderRules.Name(input.Text);
                if (orders.ContainsKey(request.name))
                {
                    message.Text = Duplicate(request.name);
                    input.Focus();
                    input.SelectAll();
                    return;
                }
            }
            catch (ArgumentException exception)
            {
                message.Text = exception.Message;
                input.Focus();
                return;
            }
            // Locks the input, the keyboard and the actions during the save, so the text cannot
            // change and no second save can start.
            busy = true;
            input.IsEnabled = keyboard.IsEnabled = actions.IsEnabled = false;
            message.Text = "Saving order \"" + request.name + "\"…";
            request.saved = null;
            request.error = null;
            // Success needs the sale command to report true and the request to hold a saved order.
            // Only then is the answer set, the dialog closed, and the cart's selection, pending
            // quantity, refund flag and scan cleared for the next customer.
            if (await window.RunSaleCommand(request.Run) && request.saved is not null)
            {
                answer.TrySetResult(true);
                close();
                window._cartGrid.SelectedItem = null;
                window._pendingQuantity = 0m;
                window._refundNext = false;
                window.ClearScan();
                window.Notice("Original order saved · " + request.saved.Origin.Name + " · Ready for the next customer");
                return;
            }
            // On failure the controls come back and the whole name is selected for retyping. The
            // message is the error recorded by the request, or a generic one if none was recorded.
            busy = false;
            input.IsEnabled = keyboard.IsEnabled = actions.IsEnabled = true;
            message.Text = request.error ?? "The order was not saved. Check the connection and try again.";
            input.Focus();
            input.SelectAll();
        }

        /// <summary>
        /// Closing is refused while a save runs, so the dialog cannot close under a save in
        /// progress.
        /// </summary>
        internal void Cancel()
        {
            if (!busy) close();
        }

        /// <summary>
        /// Checks the name on every change, so Save is only enabled for a non-empty, valid name
        /// that is not already saved. Changes are ignored while busy.
        /// </summary>
        internal void InputChanged(object sender, TextChangedEventArgs _)
        {
            if (busy) return;
            string value = input.Text.Trim();
            if (value.Length == 0)
            {
                message.Text = "Enter a unique order name (maximum 20 characters).";
                save.IsEnabled = false;
                return;
            }
            try
            {
                string name = NamedOrderRules.Name(value);
                bool duplicate = orders.ContainsKey(name);
                message.Text = duplicate
                    ? Duplicate(name) : "Order name is available.";
                save.IsEnabled = !duplicate;
            }
            catch (ArgumentException error)
            {
                message.Text = error.Message;
                save.IsEnabled = false;
            }
        }

        /// <summary>
        /// Only the first press of Enter counts, not key repeats. It is marked handled, and it
        /// saves only when the Save button is enabled.
        /// </summary>
        internal void InputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                e.Handled = true;
                if (save.IsEnabled) SaveAsync();
            }
        }

        internal void WindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !busy)
            {
                e.Handled = true;
                close();
            }
        }

        /// <summary>
        /// Answers false unless the save already answered true.
        /// </summary>
        internal void MarkClosed()
        {
            answer.TrySetResult(false);
        }
    }

    private sealed class NameKey
    {
        public string value;
        public OrderNameDialog dialog;

        internal void Type()
        {
            dialog.Type(value);
        }
    }

    /// <summary>
    /// Carries the name into the save and the outcome back to SaveAsync. Saved stays null on
    /// failure.
    /// </summary>
    private sealed class SaveRequest
    {
        public string name;
        public SavedOriginalOrder saved;
        public string error;
        public OrderNameDialog dialog;

        internal async Task Run()
        {
            try
            {
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(dialog.window._lifetime.Token);
                // The save is cancelled after 25 seconds or when the window's lifetime token
                // fires.
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                saved = await dialog.window._cart.SaveOriginalOrderAsync(name, timeout.Token);
            }
            catch (Exception exception)
            {
                // The readable message is stored for the dialog, and the exception is rethrown so
                // RunSaleCommand also sees the failure.
                error = UserFacingMessages.Text(exception.Message);
                throw;
            }
        }
    }

    private sealed partial class pm
    {
        public int currentStep;
        public ListBox list;
        public bool closed;
        public Action close;
        public TaskCompletionSource<PaidOutParty?> answer;
        public TextBox search;
        public bool busy;
        public Button select;
        public TextBlock message;
        public bool vendor;
        public MainWindow window;
        public DispatcherTimer timer;

        /// <summary>
        /// Colors a badge by its position relative to currentStep. With currentStep 2, step 1 uses
        /// the green resources, step 2 the selection resources, and step 3 the muted panel. Badges
        /// up to the current step get the accent border.
        /// </summary>
        internal Border Step(int number, string caption)
        {
            var text = Ui.Text(number.ToString() + "  " + caption, 13, true,
                number == currentStep ? "SelectionInk" : number < currentStep ? "Button.green.Text" : "Muted");
            text.TextAlignment = TextAlignment.Center;
            var border = new Border
            {
                Child = text,
                CornerRadius = new(7),
                BorderThickness = new(0.65)
            };
            border.SetResourceReference(Border.BackgroundProperty,
                number == currentStep ? "Selection" : number < currentStep ? "Button.green.Fill" : "PanelTop");
            border.SetResourceReference(Border.BorderBrushProperty, number <= currentStep ? "Accent" : "Edge");
            return border;
        }

        /// <summary>
        /// Does nothing unless the selected row carries a party in its Tag. Closing happens before
        /// the answer is set.
        /// </summary>
        internal void Choose()
        {
            if (list.SelectedItem is ListBoxItem { Tag: PaidOutParty party })
            {
                closed = true;
                close();
                answer.TrySetResult(party);
            }
        }

        internal void Cancel()
        {
            closed = true;
            close();
            answer.TrySetResult(null);
        }

        /// <summary>
        /// The list and search stay usable only while not busy and not closed. Select additionally
        /// needs a selected row that holds a party.
        /// </summary>
        internal void UpdateState()
        {
            search.IsEnabled = list.IsEnabled = !busy && !closed;
            select.IsEnabled = !busy && !closed
                && list.SelectedItem is ListBoxItem { Tag: PaidOutParty };
        }
    }
}
