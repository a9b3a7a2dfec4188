/*
 * Builds the embedded touch cards the main window uses for saved named orders and paid-outs. The
 * order chooser filters, pages, views and prints orders. The new-order card checks a typed name
 * against the existing ones before it saves the cart, and SaveOriginalOrder saves without asking.
 * The paid-out flow runs inside RunSaleCommand: it either resumes a pending record or walks
 * vendor, department and amount, and then it reviews, claims output, prints and shows the receipt.
 * Each card method hands back a TaskCompletionSource task, and local busy and closed flags keep
 * its handlers from acting mid-read or after close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the saved-order chooser and resolves with the cashier's choice. Select or Add items
    /// gives the selected order with both flags false. New order gives no order with the second
    /// flag true. Exit, or any other close, gives no order with the third flag true. View items and
    /// Print order leave the task pending.
    /// </summary>
    Task<OriginalOrderChoice> ChooseOriginalOrder(
        IReadOnlyList<LegacyNamedOrderSummary> orders,
        bool allowNew)
    {
        // Continuations run asynchronously so that whatever awaits this dialog never resumes
        // inside a button's click handler while the card is still being torn down.
        TaskCompletionSource<OriginalOrderChoice> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // This is a no-op placeholder until ShowEmbeddedCard returns the real close action further
        // down. Resolve captures the variable rather than its value, so it picks up the
        // replacement.
        Action close = () => { };
        // busy is true while a saved order is read or printed, and handlers check it so filtering,
        // paging and selection stay frozen. closed becomes true once an answer is set or the card
        // closes, and UI updates stop after that.
        bool busy = false;
        bool closed = false;
        // page is a zero-based page index into filtered, counted in steps of OrderPageSize.
        int page = 0;
        // The order is fixed once: name ignoring case, then date, then time compared ordinally,
        // then number. Paging and the ▲ ▼ moves rely on this order staying stable while the dialog
        // is open.
        LegacyNamedOrderSummary[] source = [.. orders
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Date)
            .ThenBy(x => x.Time, StringComparer.Ordinal)
            .ThenBy(x => x.Number)];
        // filtered holds the entries of source whose names match the search prefix. visible is the
        // slice of filtered on the current page, and Array.IndexOf on it turns a selected row back
        // into its absolute position.
        LegacyNamedOrderSummary[] filtered = source;
        LegacyNamedOrderSummary[] visible = [];

        // The eight rows hold, in order, the title, the search toolbar, the column header, the
        // list (the star row that takes the spare height), status, navigation, the collapsible
        // keyboard and the actions. These match the row numbers passed to Ui.Put below.
        PosGrid body = Ui.Grid("Auto,45,32,*,Auto,38,Auto,Auto", "*", 0, 6);
        body.Margin = new Thickness(12);
        // The height is clamped between 540 and 660. For example, an ActualHeight of 700 gives
        // 600, and an ActualHeight of 900 gives 660.
        body.Height = Math.Max(540, Math.Min(660, ActualHeight - 100));
        Ui.Put(body, Ui.Text("Orders", 27, true, "Ink"), 0);
        PosGrid toolbar = Ui.Grid("45", "*,110", 8);
        TextBox search = new()
        {
            FontSize = 19,
            MaxLength = 20,
            Padding = new Thickness(12, 5, 12, 5)
        };
        PaintEditor(search);
        search.ToolTip = "Search by name";
        // Setting Text to empty raises TextChanged. When not busy, that refilters to every order
        // and returns to the first page.
        Button clear = Ui.Button("Clear", () => search.Text = "", "orange", "clear", 16);
        Ui.HorizontalButton(clear, 22);
        Ui.Put(toolbar, search, 0, 0);
        Ui.Put(toolbar, clear, 0, 1);
        Ui.Put(body, toolbar, 1);
        // The header uses the same column definitions as each order row, through OrderColumns, so
        // every heading sits over its values.
        PosGrid header = OrderColumns();
        string[] names = ["NAME", "DATE", "TIME", "TOTAL"];
        for (int column = 0; column < names.Length; column++)
        {
            TextBlock text = Ui.Text(names[column], 13, true, "Ink");
            // Only the TOTAL column (index 3) is right-aligned so that amounts line up.
            text.TextAlignment = column == 3
                ? TextAlignment.Right
                : TextAlignment.Left;
            Ui.Put(header, text, 0, column);
        }
        Ui.Put(body, header, 2);
        ListBox list = new()
        {
            BorderThickness = new Thickness(0),
            Background = Ui.Brush("#00000000"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Scrolling is disabled because the list is moved only by the Previous/Next and ▲ ▼
        // buttons, which step through `page`.
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        Ui.Put(body, list, 3);
        TextBlock status = Ui.Text("", 13, false, "Muted");
        Ui.Put(body, status, 4);
        // range receives the "first–last of total · Page n/m" text in Render.
        TextBlock range = Ui.Text("", 13, false, "Muted");
        range.TextAlignment = TextAlignment.Center;

        PosGrid navigation = Ui.Grid("38", "100,*,100,48,48", 6);
        // Declared first: the list's local functions reach every button.
        Button select = null!, create = null!, print = null!, keyboard = null!, view = null!, exit = null!;
        Button previous = null!, next = null!, up = null!, down = null!;
        // Previous and Next change whole pages. The ▲ ▼ buttons move the selection one row and can
        // cross page boundaries.
        previous = Ui.Button("Previous", () => Move(-1), "slate", null, 14);
        next = Ui.Button("Next", () => Move(1), "slate", null, 14);
        up = Ui.Button("▲", () => MoveSelection(-1), "gold", null, 18);
        down = Ui.Button("▼", () => MoveSelection(1), "gold", null, 18);
        Ui.Put(navigation, previous, 0);
        Ui.Put(navigation, range, 0, 1);
        Ui.Put(navigation, next, 0, 2);
        Ui.Put(navigation, up, 0, 3);
        Ui.Put(navigation, down, 0, 4);
        Ui.Put(body, navigation, 5);

        // The on-screen keyboard starts collapsed, and the Keyboard button toggles it.
        StackPanel keyboardPanel = new() { Visibility = Visibility.Collapsed };
        Ui.Put(body, keyboardPanel, 6);
        foreach (string row in new[] { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
        {
            // Each row gets one equal star column per letter, so shorter rows stretch their keys
            // to the full width.
            PosGrid letters = Ui.Grid("32", string.Join(",", row.Select(_ => "*")), 4);
            foreach ((char letter, int index) in row.Select((letter, index) => (letter, index)))
            {
                // value is a fresh local for each letter, so each key's lambda appends its own
                // letter.
                string value = letter.ToString();
                Button key = Ui.Button(value, () =>
                {
                    // Appending raises TextChanged, so every tap refilters. The caret moves to the
                    // end so the next tap continues after it.
                    search.Text += value;
                    search.CaretIndex = search.Text.Length;
                }, "slate", null, 12);
                Ui.Put(letters, key, 0, index);
            }
            keyboardPanel.Children.Add(letters);
        }
        // The bottom row gives Space twice the width of Backspace.
        PosGrid lower = Ui.Grid("32", "2*,*", 4);
        Ui.Put(lower, Ui.Button("Space", () =>
        {
            search.Text += " ";
            search.CaretIndex = search.Text.Length;
        }, "slate", null, 12), 0);
        Ui.Put(lower, Ui.Button("Backspace", () =>
        {
            if (search.Text.Length > 0)
            {
                // Removes the last character only, and does nothing when the box is empty.
                search.Text = search.Text[..^1];
            }
        }, "red", null, 12), 0, 1);
        keyboardPanel.Children.Add(lower);

        PosGrid actions = Ui.Grid("50,45", "*,2*,1.3*", 8, 7);
        // With allowNew the label reads "Add items", but the button still resolves through
        // ChooseSelected like Select does.
        select = Ui.Button(allowNew ? "Add items" : "Select", ChooseSelected, "green", null, 17);
        // New order resolves with no order and the second flag set. The button is hidden when
        // allowNew is false.
        create = Ui.Button("New order save by name", () => Resolve(new(null, true, false)), "blue", null, 16);
        print = Ui.Button("Print order", PrintSelected, "gold",
            "receipt", 16);
        Ui.HorizontalButton(print, 22);
        Ui.Put(actions, select, 0, 0);
        Ui.Put(actions, create, 0, 1);
        Ui.Put(actions, print, 0, 2);
        keyboard = Ui.Button("Keyboard", () =>
        {
            // Each press flips the panel between visible and collapsed, then focus returns to the
            // search box so typing can continue.
            keyboardPanel.Visibility = keyboardPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            search.Focus();
        }, "slate", null, 14);
        view = Ui.Button("View items", ViewSelected, "slate", null, 14);
        // Exit resolves with the same value the close callback uses, so leaving by either route
        // looks the same to the caller.
        exit = Ui.Button("Exit", () => Resolve(new(null, false, true)), "red", null, 16);
        Ui.Put(actions, keyboard, 1);
        Ui.Put(actions, view, 1, 1);
        Ui.Put(actions, exit, 1, 2);
        Ui.Put(body, actions, 7);

        // The filter is not recomputed while a read or print runs, so the list under it stays put.
        search.TextChanged += (_, _) => { if (!busy && !closed) ApplyFilter(); };
        // Selection changes made by Render while busy are ignored. The finally block of a read or
        // print refreshes the buttons afterwards.
        list.SelectionChanged += (_, _) =>
        {
            if (busy || closed) return;
            UpdateDetail();
            UpdateButtons();
        };
        // Hidden rather than Collapsed, so the action grid keeps its column layout.
        create.Visibility = allowNew ? Visibility.Visible : Visibility.Hidden;
        // Closing the card any other way counts as Exit; a choice already made stays.
        close = ShowEmbeddedCard(body, 940, () =>
        {
            closed = true;
            answer.TrySetResult(new(null, false, true));
        });
        // The first Render shows page one of every order, with its first row selected when there
        // is any.
        Render();
        search.Focus();
        return answer.Task;

        // The columns are name 2*, date 1.1*, time * and total 1.1*. They are shared by the header
        // and every row.
        PosGrid OrderColumns() => Ui.Grid("Auto", "2*,1.1*,*,1.1*", 10);

        // Resolve is the one exit for a choice. Only the first successful TrySetResult marks the
        // card closed and closes it.
        void Resolve(OriginalOrderChoice value)
        {
            // A second press or a late close never replaces the first answer.
            if (!answer.TrySetResult(value)) return;
            closed = true;
            close();
        }

        // Matching is a case-insensitive prefix test on the order name. For example, "sm" matches
        // "Smith" but not "Asmus". The filter runs over the sorted source, so the fixed order is
        // kept.
        void ApplyFilter()
        {
            // A blank search matches every name; each new filter goes back to the first page.
            string prefix = search.Text.Trim();
            filtered = [.. source.Where(order => order.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))];
            page = 0;
            Render();
        }

        // Only the current page's rows are rebuilt. selected is an index within that page. For
        // example, 23 filtered orders on page index 2 give Skip(20).Take(10), which is 3 rows.
        void Render(int selected = 0)
        {
            list.Items.Clear();
            visible = [.. filtered.Skip(page * OrderPageSize).Take(OrderPageSize)];
            foreach (LegacyNamedOrderSummary order in visible)
            {
                PosGrid grid = OrderColumns();
                TextBlock total = Ui.Text("$" + order.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    20, true, "Accent");
                total.TextAlignment = TextAlignment.Right;
                Ui.Put(grid, Ui.Text(order.Name, 18, true), 0, 0);
                Ui.Put(grid, Ui.Text(order.Date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture)), 0, 1);
                Ui.Put(grid, Ui.Text(order.Time), 0, 2);
                Ui.Put(grid, total, 0, 3);
                Border row = new()
                {
                    Child = grid,
                    Padding = new Thickness(12, 9, 12, 9),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = Ui.Brush("#36546D")
                };
                list.Items.Add(new ListBoxItem { Tag = order, Content = row, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch });
            }
            // A requested row past a short last page selects its last row.
            if (list.Items.Count > 0) list.SelectedIndex = Math.Clamp(selected, 0, list.Items.Count - 1);
            // The page count is a ceiling division. With 23 orders on page index 2 the text reads
            // "21–23 of 23 · Page 3/3", because (23 + 9) / 10 = 3.
            range.Text = filtered.Length == 0 ? "0 orders"
                : $"{page * OrderPageSize + 1}–{page * OrderPageSize + visible.Length} of {filtered.Length} · Page {page + 1}/{(filtered.Length + OrderPageSize - 1) / OrderPageSize}";
            UpdateDetail();
            UpdateButtons();
        }

        // The order comes from the Tag of the selected ListBoxItem. The result is null when
        // nothing is selected.
        LegacyNamedOrderSummary? Selected() =>
            list.SelectedItem is ListBoxItem { Tag: LegacyNamedOrderSummary order } ? order : null;

        void UpdateDetail()
        {
            LegacyNamedOrderSummary? order = Selected();
            // The status line shows the number and item count of the selected order. When orders
            // are being added, it also tells the cashier that the current items join that order.
            status.Text = order is null ? "Choose a saved order."
                : $"Order {order.Number} · {order.Rows} items" + (allowNew ? " · Add the current items to this order." : string.Empty);
        }

        // Every control requires ready, which means neither busy nor closed. Print also needs
        // station devices, and New order also needs allowNew.
        void UpdateButtons()
        {
            bool ready = !busy && !closed;
            LegacyNamedOrderSummary? selection = Selected();
            select.IsEnabled = view.IsEnabled = ready && selection is not null;
            print.IsEnabled = ready && selection is not null && _stationDevices is not null;
            create.IsEnabled = ready && allowNew;
            keyboard.IsEnabled = exit.IsEnabled = ready;
            list.IsEnabled = search.IsEnabled = clear.IsEnabled = ready;
            previous.IsEnabled = ready && page > 0;
            // Next is enabled only when another page starts inside filtered. With 20 orders on
            // page index 1, (1 + 1) × 10 = 20 is not below 20, so Next is off.
            next.IsEnabled = ready && (page + 1) * OrderPageSize < filtered.Length;
            // The position in the whole filtered list, so ▲ ▼ work across page edges; -1 with no
            // selection.
            int absolute = selection is null ? -1 : page * OrderPageSize + Array.IndexOf(visible, selection);
            up.IsEnabled = ready && absolute > 0;
            // Down needs a row after the selected one. With 23 orders, absolute 22 is the last
            // row, so ▼ is disabled there.
            down.IsEnabled = ready && absolute >= 0 && absolute < filtered.Length - 1;
        }

        // Moving past either end does nothing. Render's default index of 0 selects the first row
        // of the new page.
        void Move(int direction)
        {
            int nextPage = page + direction;
            if (busy || nextPage < 0 || nextPage * OrderPageSize >= filtered.Length) return;
            page = nextPage;
            Render();
        }

        // The selection moves across the whole filtered list, and the page is derived from the
        // result. For example, row 9 on page 0 moved down gives absolute 10, so page 1 opens with
        // its row 0 selected. The clamp keeps the selection on the first or last order at the
        // ends.
        void MoveSelection(int direction)
        {
            if (busy || filtered.Length == 0) return;
            LegacyNamedOrderSummary? current = Selected();
            int absolute = Math.Clamp((current is null ? 0 : page * OrderPageSize + Array.IndexOf(visible, current)) + direction,
                0, filtered.Length - 1);
            page = absolute / OrderPageSize;
            Render(absolute % OrderPageSize);
        }

        // Does nothing without a selection. Otherwise it resolves with that order and both flags
        // false.
        void ChooseSelected()
        {
            if (Selected() is { } order) Resolve(new(order, false, false));
        }

        // Reads the full saved order by the summary's name, within 15 seconds linked to the window
        // lifetime. A failure is shown in the status line and returns null, so callers treat null
        // as "nothing to show". busy is cleared even on success, and PrintSelected sets it again
        // right after.
        async Task<LegacyNamedOrder?> LoadSelectedAsync()
        {
            if (Selected() is not { } summary) return null;
            busy = true;
            UpdateButtons();
            status.Text = "Reading saved items…";
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                return await _cart.ReadOriginalOrderAsync(summary.Name, timeout.Token);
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

        // Opens a read-only report card over the chooser. The chooser stays open and its answer is
        // untouched.
        async void ViewSelected()
        {
            LegacyNamedOrder? result = await LoadSelectedAsync();
            // The chooser may have closed during the read; no card opens over it then.
            if (result is null || closed) return;
            StackPanel stack = new() { Margin = new Thickness(18) };
            stack.Children.Add(Ui.Text(result.Origin.Name, 25, true));
            stack.Children.Add(new TextBox
            {
                Text = result.Format(), IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 15, MinHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            // closeReport starts as a no-op. The Close button calls whatever it holds when
            // pressed, which by then is the action ShowEmbeddedCard returned.
            Action closeReport = () => { };
            Button done = Ui.Button("Close", () => closeReport(), "red", null, 17);
            done.Height = 50;
            stack.Children.Add(done);
            closeReport = ShowEmbeddedCard(stack, 700, dimOverride: true);
        }

        // Prints a saved order in two phases, a read followed by a print, each with its own
        // timeout. Nothing prints if the read fails, if the chooser closed meanwhile, or if there
        // are no station devices.
        async void PrintSelected()
        {
            LegacyNamedOrder? order = await LoadSelectedAsync();
            if (order is null || closed || _stationDevices is null) return;
            // busy is set again for the print phase. The print button is disabled directly because
            // UpdateButtons runs only in the finally block.
            busy = true;
            // The body takes no hits while printing, so the selection cannot change mid-print.
            body.IsHitTestVisible = false;
            print.IsEnabled = false;
            status.Text = "Printing order…";
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // The text returned by PrintRegisterTextAsync becomes the status shown to the
                // cashier.
                status.Text = await _stationDevices.PrintRegisterTextAsync(
                    "Order " + order.Origin.Name, order.Format(), timeout.Token);
            }
            catch (Exception error)
            {
                status.Text = UserFacingMessages.Text(error.Message);
            }
            finally
            {
                busy = false;
                // Hit testing is restored before UpdateButtons, so the list and buttons respond
                // again once enabled.
                body.IsHitTestVisible = true;
                UpdateButtons();
            }
        }
    }

    /// <summary>Saved orders shown per page of the order chooser.</summary>
    private const int OrderPageSize = 10;

    /// <summary>
    /// Asks for a unique name and saves the current cart under it. The task resolves true only
    /// after a successful save, and false after Cancel, Escape or any other close.
    /// </summary>
    Task<bool> CreateOriginalOrder(IEnumerable<LegacyNamedOrderSummary> existing)
    {
        // Existing orders are keyed by normalized name so a duplicate can be found while typing.
        // When NamedOrderRules.Name throws, the key falls back to the trimmed upper-case name.
        // Grouping first keeps only the newest entry (latest date, then time), so ToDictionary
        // never sees a duplicate key.
        Dictionary<string, LegacyNamedOrderSummary> orders = existing
            .GroupBy(value =>
            {
                try
                {
                    return NamedOrderRules.Name(value.Name);
                }
                catch
                {
                    return value.Name.Trim().ToUpperInvariant();
                }
            }, StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(value => value.Date)
                .ThenByDescending(value => value.Time, StringComparer.Ordinal)
                .First())
            .ToDictionary(value =>
            {
                try
                {
                    return NamedOrderRules.Name(value.Name);
                }
                catch
                {
                    return value.Name.Trim().ToUpperInvariant();
                }
            }, StringComparer.Ordinal);
        // Continuations run asynchronously, as in the chooser, so a caller awaiting this task does
        // not resume inside the Create handler.
        TaskCompletionSource<bool> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        bool busy = false;
        // The rows hold, in order, the title, the input, the message, the keyboard (star row) and
        // the actions.
        PosGrid body = Ui.Grid("Auto,56,Auto,*,56", "*", 0, 9);
        body.Margin = new Thickness(22);
        // The height is clamped between 475 and 590. For example, an ActualHeight of 700 gives 595
        // clamped to 590, and 560 gives 455 raised to 475.
        body.Height = Math.Max(475, Math.Min(590, ActualHeight - 105));
        Ui.Put(body, Ui.Text("New order", 27, true, "Ink"), 0);
        // CharacterCasing.Upper only changes typed input. Lookups still trim and upper-case the
        // text themselves.
        TextBox input = new()
        {
            FontSize = 22,
            MaxLength = 20,
            MinHeight = 54,
            CharacterCasing = CharacterCasing.Upper,
            Padding = new Thickness(12, 7, 12, 7)
        };
        PaintEditor(input);
        Ui.SetCornerRadius(input, new CornerRadius(7));
        System.Windows.Automation.AutomationProperties.SetName(
            input, "Unique order name");
        Ui.Put(body, input, 1);
        TextBlock message = Ui.Text("Enter a unique order name (maximum 20 characters).", 15, false, "Muted");
        Ui.Put(body, message, 2);
        StackPanel keyboard = new() { Margin = new Thickness(0, 4, 0, 0) };
        Ui.Put(body, keyboard, 3);
        foreach (string row in new[]
        {
            "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM-"
        })
        {
            // Each key row splits its width equally. The digit and QWERTY rows have ten keys, the
            // middle row nine, and the last row seven letters plus a hyphen.
            PosGrid letters = Ui.Grid("43", string.Join(",", row.Select(_ => "*")), 5);
            foreach ((char letter, int index) in row.Select((letter, index) => (letter, index)))
            {
                string value = letter.ToString();
                // Keys go through Type, which inserts at the caret and respects MaxLength, instead
                // of appending.
                Button key = Ui.Button(value,
                    () => Type(value),
                    "slate", null, 15);
                Ui.Put(letters, key, 0, index);
            }
            keyboard.Children.Add(letters);
        }
        PosGrid lower = Ui.Grid("46", "*,2*,*", 7);
        // Clearing raises TextChanged, which shows the guidance text and disables Create.
        Button clear = Ui.Button("Clear", () => { input.Clear(); input.Focus(); }, "orange", null, 15);
        Button space = Ui.Button("Space", () => Type(" "), "slate", null, 15);
        Button backspace = Ui.Button("Delete", Backspace, "purple", null, 15);
        CatalogButtonGlyph(clear, "\uE738", "Clear", 17);
        CatalogButtonGlyph(backspace, "\uE74D", "Delete", 17);
        Ui.Put(lower, clear, 0, 0);
        Ui.Put(lower, space, 0, 1);
        Ui.Put(lower, backspace, 0, 2);
        keyboard.Children.Add(lower);
        PosGrid actions = Ui.Grid("56", "*,*", 9);
        Ui.Put(body, actions, 4);
        Button save = null!;
        save = Ui.Button("Create order", SaveAsync, "green", null, 18);
        // Cancel does nothing while a save runs. Otherwise close triggers the card's callback,
        // which answers false.
        Button cancel = Ui.Button("Cancel", () =>
        {
            if (!busy) close();
        }, "red", null, 18);
        CatalogButtonGlyph(save, "\uE73E", "Create order", 18);
        CatalogButtonGlyph(cancel, "\uE711", "Cancel", 18);
        Ui.Put(actions, save, 0, 0);
        Ui.Put(actions, cancel, 0, 1);
        // Each edit re-validates the name. NamedOrderRules.Name either normalizes it or throws an
        // ArgumentException whose message is shown. A normalized name already in orders disables
        // Create and explains which order it matches.
        input.TextChanged += (_, _) =>
        {
            if (busy) return;
            string value = input.Text.Trim();
            // A blank name disables Create without validation, so guidance shows instead of an
            // exception message.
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
                message.Text = duplicate ? Duplicate(name) : "Order name is available.";
                save.IsEnabled = !duplicate;
            }
            catch (ArgumentException error)
            {
                message.Text = error.Message;
                save.IsEnabled = false;
            }
        };
        // A held Enter submits once; Enter is taken even while Create is disabled.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !e.IsRepeat)
            {
                e.Handled = true;
                if (save.IsEnabled) SaveAsync();
            }
        };
        // PreviewKeyDown on the body sees Escape before the children do. Because escapeCloses is
        // false below, this handler is the Escape route, and it is ignored while saving.
        body.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !busy)
            {
                e.Handled = true;
                close();
            }
        };

        // The close callback answers false. When a save has already answered true, TrySetResult
        // leaves that true in place.
        close = ShowEmbeddedCard(body, 700,
            () => answer.TrySetResult(false),
            escapeCloses: false);
        // Create starts disabled because the box is empty.
        save.IsEnabled = false;
        input.Focus();
        return answer.Task;

        // Typed keys replace the selection and are cut to the space left. For example, with
        // MaxLength 20, 18 characters and no selection the capacity is 2, so "ABC" inserts "AB".
        // With 20 characters and 3 selected, the capacity is 3.
        void Type(string value)
        {
            // Typing replaces the selection, so the space left counts it; longer input is cut to fit.
            int capacity = input.MaxLength - input.Text.Length + input.SelectionLength;
            if (capacity <= 0) return;
            if (value.Length > capacity) value = value[..capacity];
            int caret = input.SelectionStart;
            input.Text = input.Text.Remove(caret, input.SelectionLength).Insert(caret, value);
            input.CaretIndex = caret + value.Length;
            input.Focus();
        }

        // Deletes the selection if there is one, otherwise the character before the caret. At
        // caret 0 with no selection nothing changes. Focus returns to the box either way.
        void Backspace()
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

        // Describes the newest existing order stored under the normalized key. Callers use it only
        // after ContainsKey has returned true, so the indexer finds the entry.
        string Duplicate(string name)
        {
            LegacyNamedOrderSummary existing = orders[name];
            // The item count is pluralized: 1 gives "1 item" and 2 gives "2 items".
            return $"Duplicate order name: \"{existing.Name}\" is already saved ({existing.Rows} item{(existing.Rows == 1 ? "" : "s")}, ${existing.Total:0.00}). A second copy was not created. Cancel and select it from Orders, or choose another name.";
        }

        // Re-validates from the raw text before saving, because Enter and the button can both
        // start a save. name is assigned before any path reaches the save.
        async void SaveAsync()
        {
            if (busy) return;
            string name;
            try
            {
                // The duplicate check uses the normalized name, not the raw text.
                name = NamedOrderRules.Name(input.Text);
                if (orders.ContainsKey(name))
                {
                    message.Text = Duplicate(name);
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
            // Input, keyboard and actions stay disabled until the save ends; Cancel and Escape
            // check busy, so the card cannot close mid-save.
            busy = true;
            input.IsEnabled = keyboard.IsEnabled = actions.IsEnabled = false;
            message.Text = "Saving order \"" + name + "\"…";
            SavedOriginalOrder? saved = null;
            string? error = null;
            // The save must both pass RunSaleCommand and produce a record. A failure's message is
            // kept in error for the card and then rethrown, so the failure also reaches
            // RunSaleCommand.
            if (await RunSaleCommand(async () =>
            {
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(25));
                    saved = await _cart.SaveOriginalOrderAsync(name, timeout.Token);
                }
                catch (Exception exception)
                {
                    error = UserFacingMessages.Text(exception.Message);
                    throw;
                }
            }) && saved is not null)
            {
                // The answer is set before closing, so the close handler cannot turn it into false.
                answer.TrySetResult(true);
                close();
                // After a successful save, the cart selection, pending quantity, refund flag and
                // scan are reset, as in SaveOriginalOrder.
                _cartGrid.SelectedItem = null;
                _pendingQuantity = 0m;
                _refundNext = false;
                ClearScan();
                Notice("Original order saved · " + saved.Origin.Name + " · Ready for the next customer");
                return;
            }
            // On failure the controls are re-enabled and the captured error, or a generic message,
            // is shown. The text is selected so it can be retyped at once.
            busy = false;
            input.IsEnabled = keyboard.IsEnabled = actions.IsEnabled = true;
            message.Text = error ?? "The order was not saved. Check the connection and try again.";
            input.Focus();
            input.SelectAll();
        }
    }

    /// <summary>
    /// Saves the cart as an original order without asking, using newName, which may be null, as
    /// given. Nothing happens while other work runs, while a modal is open, or before the cart is
    /// ready.
    /// </summary>
    async Task SaveOriginalOrder(string? newName = null)
    {
        if (_working || _modal || !_cart.Ready)
        {
            return;
        }
        // Cart selection, pending quantity, refund flag and scan are reset only when
        // RunSaleCommand reports success. After a failure the sale is left as it was.
        if (await RunSaleCommand(async () =>
        {
            using CancellationTokenSource timeout = CancellationTokenSource
                .CreateLinkedTokenSource(_lifetime.Token);
            // The save has 25 seconds. It is linked to the window lifetime so that shutdown also
            // cancels it.
            timeout.CancelAfter(TimeSpan.FromSeconds(25));
            SavedOriginalOrder saved = await _cart.SaveOriginalOrderAsync(
                newName, timeout.Token);
            Notice("Original order saved · " + saved.Origin.Name +
                " · Ready for the next customer");
        }, false, false))
        {
            _cartGrid.SelectedItem = null;
            _pendingQuantity = 0;
            _refundNext = false;
            ClearScan();
        }
    }

    /// <summary>
    /// Entry point for Paid Out. It is refused while other work runs, a modal is open or the cart
    /// is not ready, and the rest runs inside RunSaleCommand.
    /// </summary>
    async void ShowPaidOut()
    {
        if (_working || _modal || !_cart.Ready)
        {
            return;
        }
        await RunSaleCommand(
            async () =>
            {
                // An unfinished paid-out is resumed for review instead of starting a new one.
                PaidOutRecord? record =
                    await _cart.ReadPendingPaidOutAsync();
                if (record is null)
                {
                    // The vendor step comes first. The department step receives the chosen vendor
                    // so its card can name it.
                    PaidOutParty? vendor =
                        await ChoosePaidOutParty(true);
                    PaidOutParty? department =
                        vendor is null
                            ? null
                            : await ChoosePaidOutParty(
                                false,
                                vendor);
                    // Each step runs only if the previous one returned a value; cancelling any
                    // step leaves the later ones null. Amounts are limited to 99999.99.
                    decimal? amount = department is null
                        ? null
                        : await ReadNumber(
                            "Paid Out · Step 3 of 3 · Amount",
                            PosNumericMode.Price,
                            vendor!.Name + " · " +
                            department.Name,
                            0,
                            0,
                            false,
                            99999.99m,
                            false,
                            false);
                    // `is not > 0` covers both a cancelled (null) entry and a zero amount.
                    if (amount is not > 0)
                    {
                        return;
                    }
                    // The request is built only after all three steps produce values. The
                    // null-forgiving operators hold because a positive amount implies a
                    // department, and a department implies a vendor.
                    PaidOutRequest request =
                        _cart.NewPaidOutRequest(
                            vendor!,
                            department!,
                            amount.Value);
                    // The new record wraps the request and then goes through the same review as a
                    // resumed pending record.
                    record = new(
                        request,
                        null,
                        false,
                        false);
                }
                // A null review result ends the flow with nothing printed and no receipt shown.
                PaidOutRecord? result =
                    await ReviewPaidOut(record);
                if (result is null)
                {
                    return;
                }
                // Printing is attempted only for a completed record and only when station devices
                // exist.
                if (result.Completed &&
                    _stationDevices is not null)
                {
                    try
                    {
                        using CancellationTokenSource timeout =
                            CancellationTokenSource
                                .CreateLinkedTokenSource(
                                    _lifetime.Token);
                        timeout.CancelAfter(
                            TimeSpan.FromSeconds(20));
                        // The output is claimed by operation id, so a record that has already been
                        // claimed is not printed again.
                        if (await _cart
                            .ClaimPaidOutOutputAsync(
                                result.Request
                                    .OperationId))
                        {
                            // The print job is titled with the record's database id, and the
                            // printer's returned text is shown as the notice.
                            string printed =
                                await _stationDevices
                                    .PrintRegisterTextAsync(
                                        "Paid Out " +
                                        result.DatabaseId,
                                        PaidOutDocument(
                                            result),
                                        timeout.Token,
                                        true);
                            Notice(printed);
                        }
                    }
                    catch (Exception)
                    {
                        Notice(
                            "Paid out recorded · Check printer and drawer before using Paid-out receipts for a copy");
                    }
                }
                // The receipt view is shown whether or not printing happened.
                ShowPaidOutReceipt(result);
            },
            true,
            false);
    }

    /// <summary>
    /// Runs one step of the paid-out wizard. With vendor true it lists vendors; otherwise it lists
    /// departments for chosenVendor. The task resolves with the highlighted party, or null on
    /// Cancel or close.
    /// </summary>
    Task<PaidOutParty?> ChoosePaidOutParty(
        bool vendor,
        PaidOutParty? chosenVendor = null)
    {
        TaskCompletionSource<PaidOutParty?> answer =
            new(TaskCreationOptions
                .RunContinuationsAsynchronously);
        Action close = () => { };
        bool busy = false;
        bool closed = false;
        // The rows hold, in order, the header, the step bar, the search box, the message, the list
        // (star row) and the footer.
        PosGrid content = Ui.Grid(
            "Auto,40,48,Auto,*,54",
            "*",
            0,
            10);
        content.Margin = new Thickness(20);
        // The height is clamped between 540 and 700. For example, an ActualHeight of 800 gives 730
        // clamped to 700, and 500 gives 430 raised to 540.
        content.Height = Math.Max(540,
            Math.Min(700, ActualHeight - 70));
        PosGrid header = Ui.Grid(
            "Auto", "58,*", 12);
        TextBlock icon = Ui.Text("$", 27, true, "SelectionInk");
        icon.TextAlignment =
            TextAlignment.Center;
        Border iconBox = new() {
            Child = icon,
            Width = 54,
            Height = 54,
            CornerRadius =
            new CornerRadius(15)
        };
        // The background is a resource reference, so it follows the theme's current "Selection"
        // brush instead of a fixed colour.
        iconBox.SetResourceReference(
            Border.BackgroundProperty,
            "Selection");
        Ui.Put(header, iconBox, 0);
        StackPanel titleBlock = new() {
            VerticalAlignment =
            VerticalAlignment.Center
        };
        titleBlock.Children.Add(
            Ui.Text("Paid Out", 29, true, "Ink"));
        titleBlock.Children.Add(
            Ui.Text(
                vendor ? "Choose who receives the payment" : "Choose the expense department",
                14,
                false,
                "Muted"));
        Ui.Put(header, titleBlock, 0, 1);
        Ui.Put(content, header, 0);
        PosGrid steps = Ui.Grid(
            "40",
            "*,*,*",
            7);
        // Marks step 1 for vendor selection and step 2 for department selection in the step bar.
        int currentStep =
            vendor ? 1 : 2;
        Ui.Put(steps, PaidOutStep(1, "Vendor"),
            0, 0);
        Ui.Put(steps,
            PaidOutStep(2, "Department"), 0, 1);
        Ui.Put(steps,
            PaidOutStep(3, "Amount"), 0, 2);
        Ui.Put(content, steps, 1);

        Border PaidOutStep(int number, string caption)
        {
            // The current step is highlighted, earlier steps show as done in green, later ones are
            // muted.
            TextBlock text = Ui.Text(number + "  " + caption, 13, true,
                number == currentStep ? "SelectionInk" : number < currentStep ? "Button.green.Text" : "Muted");
            text.TextAlignment = TextAlignment.Center;
            Border border = new()
            {
                Child = text,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(0.65)
            };
            // Fill and border are resource references. Steps up to and including the current one
            // get the accent border, and later steps get the edge brush.
            border.SetResourceReference(Border.BackgroundProperty,
                number == currentStep ? "Selection" : number < currentStep ? "Button.green.Fill" : "PanelTop");
            border.SetResourceReference(Border.BorderBrushProperty, number <= currentStep ? "Accent" : "Edge");
            return border;
        }
        TextBox search = new()
        {
            FontSize = 18,
            MinHeight = 46,
            Padding = new Thickness(
                14,
                8,
                14,
                8)
        };
        PaintEditor(search);
        Ui.SetCornerRadius(search,
            new CornerRadius(9));
        System.Windows.Automation
            .AutomationProperties.SetName(
            search,
            vendor
                ? "Search vendors"
                : "Search departments");
        Ui.Put(content, search, 2);
        // In the department step the message names the chosen vendor. A null vendor leaves that
        // part empty.
        TextBlock message = Ui.Text(
            vendor
                ? "All vendors · Type a name to filter."
                : "Selected vendor: " + chosenVendor?.Name +
                  " · Now choose a department.",
            14,
            false,
            "Muted");
        Ui.Put(content, message, 3);
        ListBox list = new() {
            BorderThickness =
                new Thickness(0),
            Background =
                Ui.Brush("#00000000"),
            Foreground =
                Ui.Brush("#F4F8FC"),
            HorizontalContentAlignment =
                HorizontalAlignment.Stretch
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(
            list,
            ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(
            list,
            ScrollBarVisibility.Auto);
        Ui.Put(content, list, 4);
        PosGrid footer = Ui.Grid(
            "54", "*,*", 8);
        Button select = Ui.Button(
            vendor
                ? "Next · Department"
                : "Next · Amount",
            () => Choose(),
            "blue", null, 18);
        Button cancel = Ui.Button(
            "Cancel",
            () =>
            {
                answer.TrySetResult(
                    null);
                close();
            },
            "red", null, 18);
        Ui.Put(footer, select, 0, 0);
        Ui.Put(footer, cancel, 0, 1);
        Ui.Put(content, footer, 5);
        DispatcherTimer timer = new() {
            Interval =
                TimeSpan.FromMilliseconds(300)
        };
        // Searches are debounced by 300 ms. Each tick takes a new request number, and a result is
        // dropped if the card has closed, a newer request has started, or the text has changed
        // since.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            // _paidOutPartyRequest is a window field, so a newer tick or text change anywhere in
            // this window supersedes this read.
            int value =
                ++_paidOutPartyRequest;
            string filter =
                search.Text.Trim();
            try
            {
                PaidOutParty[] parties =
                    (await _cart
                        .FindPaidOutPartiesAsync(
                            vendor, filter, _lifetime.Token)).ToArray();
                if (closed ||
                    value !=
                    _paidOutPartyRequest ||
                    filter !=
                    search.Text.Trim())
                {
                    return;
                }
                // `_paidOutParties` is kept index-for-index with the list's names, so
                // SelectedIndex maps straight to a party.
                _paidOutParties = parties;
                list.ItemsSource =
                    parties.Select(x =>
                    x.Name).ToArray();
                if (parties.Length > 0)
                {
                    list.SelectedIndex = 0;
                }
                // An empty filter shows the fixed preloaded caption. A filter shows the number of
                // parties returned.
                message.Text =
                    (vendor
                        ? "Preloaded vendors"
                        : "Preloaded departments") +
                    (filter.Length == 0
                        ? " (30 shown)."
                        : $" matching: {parties.Length} shown.");
            }
            catch (Exception e)
            {
                // The error text shows the innermost exception's message. Nothing is shown once
                // the card is closed.
                if (!closed)
                {
                    message.Text =
                        "Could not read vendors/departments · " +
                        e.GetBaseException()
                            .Message;
                }
            }
        };
        // Every edit clears the list and restarts the timer. Fast typing therefore sends one
        // lookup, 300 ms after the last key.
        search.TextChanged += (_, _) =>
        {
            // Bumping the counter makes any read already in flight discard its result.
            _paidOutPartyRequest++;
            list.ItemsSource =
                Array.Empty<string>();
            _paidOutParties =
                Array.Empty<PaidOutParty>();
            // Next stays disabled until fresh results arrive and a row is selected.
            select.IsEnabled = false;
            message.Text =
                vendor
                    ? "Preloaded vendors (30 shown). Type to filter."
                    : "Preloaded departments (30 shown). Type to filter.";
            // Stopping before starting restarts the full interval instead of keeping the old
            // countdown.
            timer.Stop();
            timer.Start();
        };
        list.SelectionChanged += (_, _) =>
        {
            // Next is enabled only when the selected row has a matching party.
            select.IsEnabled =
                list.SelectedIndex >= 0 &&
                list.SelectedIndex <
                _paidOutParties.Length;
        };
        list.MouseDoubleClick += (_, _) =>
            Choose();
        // The close callback answers null. A choice or Cancel made first keeps its own value.
        close = ShowEmbeddedCard(content, 720, () =>
            answer.TrySetResult(null));
        // The first tick loads the unfiltered list.
        timer.Start();
        if (list.Items.Count > 0)
        {
            list.SelectedIndex = 0;
        }
        search.Focus();
        return answer.Task;

        // Finishes with the highlighted party. It does nothing when no row is selected or when the
        // list and parties are out of step.
        void Choose()
        {
            int selected = list.SelectedIndex;
            if (selected < 0 ||
                selected >= _paidOutParties.Length)
            {
                return;
            }
            // The party is set before close, so the close callback's null has no effect.
            answer.TrySetResult(
                _paidOutParties[selected]);
            close();
        }
    }
}
