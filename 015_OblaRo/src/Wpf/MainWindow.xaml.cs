using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    Task<OriginalOrderChoice> ChooseOriginalOrder(
        IReadOnlyList<LegacyNamedOrderSummary> orders,
        bool allowNew)
    {
        // Continuations run asynchronously so that whatever awaits this dialog never resumes
        // inside a button's click handler while the card is still being torn down.
        TaskCompletionSource<OriginalOrderChoice> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        bool busy = false;
        bool closed = false;
        int page = 0;
        // The order is fixed once: name ignoring case, then date, then time compared ordinally,
        // then number. Paging and the ▲ ▼ moves rely on this order staying stable while the dialog
        // is open.
        LegacyNamedOrderSummary[] source = [.. orders
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Date)
            .ThenBy(x => x.Time, StringComparer.Ordinal)
            .ThenBy(x => x.Number)];
        LegacyNamedOrderSummary[] filtered = source;
        LegacyNamedOrderSummary[] visible = [];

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
        Button clear = Ui.Button("Clear", () => search.Text = "", "orange", "clear", 16);
        Ui.HorizontalButton(clear, 22);
        Ui.Put(toolbar, search, 0, 0);
        Ui.Put(toolbar, clear, 0, 1);
        Ui.Put(body, toolbar, 1);
        PosGrid header = OrderHeaderGrid();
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
        TextBlock range = Ui.Text("", 13, false, "Muted");
        range.TextAlignment = TextAlignment.Center;

        PosGrid navigation = Ui.Grid("38", "100,*,100,48,48", 6);
        Button previous = Ui.Button("Previous", () => Go(-OrderSlots), "slate", null, 14);
        Button next = Ui.Button("Next", () => Go(OrderSlots), "slate", null, 14);
        Button up = Ui.Button("▲", () => Go(-1), "gold", null, 18);
        Button down = Ui.Button("▼", () => Go(1), "gold", null, 18);
        Ui.Put(navigation, previous, 0);
        Ui.Put(navigation, range, 0, 1);
        Ui.Put(navigation, next, 0, 2);
        Ui.Put(navigation, up, 0, 3);
        Ui.Put(navigation, down, 0, 4);
        Ui.Put(body, navigation, 5);

        StackPanel keyboardPanel = new() { Visibility = Visibility.Collapsed };
        Ui.Put(body, keyboardPanel, 6);
        foreach (string row in new[] { "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM" })
        {
            // Each row gets one equal star column per letter, so shorter rows stretch their keys
            // to the full width.
            PosGrid letters = Ui.Grid("32", string.Join(",", row.Select(_ => "*")), 4);
            foreach ((char letter, int index) in row.Select((letter, index) => (letter, index)))
            {
                string value = letter.ToString();
                Button key = Ui.Button(value, () =>
                {
                    search.Text += value;
                    search.CaretIndex = search.Text.Length;
                }, "slate", null, 12);
                Ui.Put(letters, key, 0, index);
            }
            keyboardPanel.Children.Add(letters);
        }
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
        Button select = null!;
        select = Ui.Button(allowNew ? "Add items" : "Select", () =>
        {
            // A selection is accepted only when exactly one order is visible and no status message
            // is showing. Otherwise searching and selecting are locked and the user is told to use
            // ▲ ▼.
            if (visible.Length == 1 && status.Text.Length == 0)
            {
                answer.TrySetResult(new(visible[0], false));
                close();
                return;
            }
            search.IsEnabled = false;
            select.IsEnabled = false;
            status.Text = "Multiple matches · Use ▲ ▼, then select the highlighted name.";
            status.Foreground = Ui.Brush("Muted");
        }, "green", null, 17);
        Button create = Ui.Button("New order save by name", () =>
        {
            search.IsEnabled = false;
            select.IsEnabled = false;
            // The continuation runs on the default scheduler and then returns to the UI thread
            // through the dispatcher. The `closed` check stops it from touching controls after the
            // card has gone.
            _ = CreateOriginalOrder(source)
                .ContinueWith(_ => Dispatcher.InvokeAsync(() =>
                {
                    if (closed)
                    {
                        return;
                    }
                    search.IsEnabled = true;
                    select.IsEnabled = true;
                }), TaskScheduler.Default);
        }, "blue", null, 16);
        Button print = Ui.Button("Print order", () => answer.TrySetResult(new(null, true)), "gold",
            "receipt", 16);
        Ui.HorizontalButton(print, 22);
        Ui.Put(actions, select, 0, 0);
        Ui.Put(actions, create, 0, 1);
        Ui.Put(actions, print, 0, 2);
        Button keyboard = Ui.Button("Keyboard", () => ToggleOrderSearchKeyboard(search, body, keyboardPanel), "slate", null, 14);
        Button view = Ui.Button("View items", () => ShowNamedOrderItems(visible), "slate", null, 14);
        Button exit = Ui.Button("Exit", () => answer.TrySetResult(new(null, false)), "red", null, 16);
        Ui.Put(actions, keyboard, 1);
        Ui.Put(actions, view, 1, 1);
        Ui.Put(actions, exit, 1, 2);
        Ui.Put(body, actions, 7);

        search.TextChanged += (_, _) =>
        {
            IEnumerable<LegacyNamedOrderSummary> matches = search.Text.Length == 0
                ? source
                : source.Where(x => x.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase));
            // Remembers the single visible order so it stays highlighted after the filter changes.
            // FindIndex returns -1 when that order no longer matches, and Math.Max turns that into
            // 0.
            int current = visible.Length == 1 ? visible[0].Number : 0;
            filtered = [.. matches];
            page = filtered.Length == 0
                ? 0
                : Math.Max(0, current > 0
                    ? Array.FindIndex(filtered, x => x.Number == current)
                    : 0);
            // Any pending "Multiple matches" message is cleared, so Select can succeed again on
            // the new result.
            status.Text = "";
            Show(page);
        };
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedIndex >= 0 && list.SelectedIndex < visible.Length)
            {
                // `page` holds an absolute index into `filtered`. Dividing and multiplying by
                // OrderSlots finds the first row of the current page, and the selected row is then
                // added. For example, if OrderSlots were 8, a page value of 13 with row 2 selected
                // gives 8 + 2 = 10.
                page = page / OrderSlots * OrderSlots + list.SelectedIndex;
                UpdateRange();
            }
        };
        // Hidden rather than Collapsed, so the action grid keeps its column layout.
        create.Visibility = allowNew ? Visibility.Visible : Visibility.Hidden;
        close = ShowEmbeddedCard(body, 940,
            () => answer.TrySetResult(new(null, false)));
        Show(0);
        search.Focus();
        return answer.Task;
    }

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
        TaskCompletionSource<bool> answer = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        bool busy = false;
        PosGrid body = Ui.Grid("Auto,56,Auto,*,56", "*", 0, 9);
        body.Margin = new Thickness(22);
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
            PosGrid letters = Ui.Grid("43", string.Join(",", row.Select(_ => "*")), 5);
            foreach ((char letter, int index) in row.Select((letter, index) => (letter, index)))
            {
                string value = letter.ToString();
                Button key = Ui.Button(value,
                    () => InsertOrderName(input, value),
                    "slate", null, 15);
                Ui.Put(letters, key, 0, index);
            }
            keyboard.Children.Add(letters);
        }
        PosGrid lower = Ui.Grid("46", "*,2*,*", 7);
        Button clear = Ui.Button("Clear", () => input.Text = "", "orange", null, 15);
        Button space = Ui.Button("Space", () => InsertOrderName(input, " "), "slate", null, 15);
        Button backspace = Ui.Button("Delete", () => RemoveOrderName(input), "purple", null, 15);
        CatalogButtonGlyph(clear, "\uE738", "Clear", 17);
        CatalogButtonGlyph(backspace, "\uE74D", "Delete", 17);
        Ui.Put(lower, clear, 0, 0);
        Ui.Put(lower, space, 0, 1);
        Ui.Put(lower, backspace, 0, 2);
        keyboard.Children.Add(lower);
        PosGrid actions = Ui.Grid("56", "*,*", 9);
        Ui.Put(body, actions, 4);
        Button save = null!;
        save = Ui.Button("Create order", () => TrySave(), "green", null, 18);
        Button cancel = Ui.Button("Cancel", () =>
        {
            answer.TrySetResult(false);
        }, "red", null, 18);
        CatalogButtonGlyph(save, "\uE73E", "Create order", 18);
        CatalogButtonGlyph(cancel, "\uE711", "Cancel", 18);
        Ui.Put(actions, save, 0, 0);
        Ui.Put(actions, cancel, 0, 1);
        input.TextChanged += (_, _) =>
        {
            // The lookup uses trim and invariant upper case, which matches the fallback key used
            // when building `orders`.
            string value = input.Text.Trim().ToUpperInvariant();
            orders.TryGetValue(value, out LegacyNamedOrderSummary? existing);
            // Create stays disabled while a save is running or while the trimmed name is empty. A
            // duplicate is reported in the message but does not disable the button; TrySave
            // refuses it instead.
            save.IsEnabled = !busy && value.Length > 0;
            message.Text = busy
                ? "Checking order name…"
                : existing is null
                    ? "Enter a unique order name (maximum 20 characters)."
                    : $"Duplicate: created {LocalTime(existing.Created)}. Enter another name.";
        };
        // Enter saves without the button, which is why TrySave repeats the empty and duplicate
        // checks.
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && !busy)
            {
                e.Handled = true;
                TrySave();
            }
        };

        void TrySave()
        {
            // Ignored while another modal is open or while a check is already running, so a double
            // press cannot create two orders.
            if (_modal || busy)
            {
                return;
            }
            string value = input.Text.Trim().ToUpperInvariant();
            orders.TryGetValue(value, out LegacyNamedOrderSummary? existing);
            if (value.Length == 0 || existing is not null)
            {
                input.SelectAll();
                input.Focus();
                return;
            }
            // Input, keyboard and actions are all locked while the name is rechecked, so the value
            // being checked cannot change underneath.
            busy = true;
            input.IsEnabled = false;
            keyboard.IsEnabled = false;
            actions.IsEnabled = false;
            save.Content = "Checking…";
            // The orders are read again off the UI thread. The list shown in the dialog may be
            // stale if another station created the same name in the meantime.
            _ = Task.Run(() => CurrentLegacyNamedOrdersAsync())
                .ContinueWith(task => Dispatcher.InvokeAsync(async () =>
                {
                    // On failure the card stays open and every control is restored, so the user
                    // can retry or cancel.
                    if (task.IsFaulted)
                    {
                        ChoiceProblem(
                            "Could not prepare original orders",
                            task.Exception?.GetBaseException().Message
                                ?? "The station database or backup could not be read.",
                            true);
                        busy = false;
                        input.IsEnabled = true;
                        keyboard.IsEnabled = true;
                        actions.IsEnabled = true;
                        save.Content = "Create order";
                        input.Focus();
                        return;
                    }

                    LegacyNamedOrderSummary[] live = task.Result;
                    // Replaces the cached orders with the fresh list, so any further typing is
                    // checked against current data.
                    orders = live
                        .GroupBy(value => NamedOrderRules.Name(value.Name), StringComparer.Ordinal)
                        .Select(group => group
                            .OrderByDescending(value => value.Date)
                            .ThenByDescending(value => value.Time, StringComparer.Ordinal)
                            .First())
                        .ToDictionary(
                            value => NamedOrderRules.Name(value.Name),
                            StringComparer.Ordinal);
                    existing = orders.GetValueOrDefault(value);
                    if (existing is not null)
                    {
                        busy = false;
                        input.IsEnabled = true;
                        keyboard.IsEnabled = true;
                        actions.IsEnabled = true;
                        save.Content = "Create order";
                        input.SelectAll();
                        input.Focus();
                        MessageBox.Show(
                            "The original Orders changed before Save. No order was created.",
                            "Galaxy",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                    // The order is created and then closed under the same name. A close whose
                    // outcome is SucceededUnverified is still counted as created, but the notice
                    // says verification is pending.
                    LegacyNamedOrderCreated? created = await _cart
                        .LegacyCreateNamedOrderAsync(value);
                    LegacyNamedOrderClosed? closed = await _cart
                        .LegacyCloseNamedOrderAsync(created.Number, "", value);
                    Notice(closed.Outcome == NamedOrderOperation.SucceededUnverified
                        ? value + " created · original close verification pending"
                        : value + " created · Press Enter to start the transaction");
                    answer.TrySetResult(true);
                }, DispatcherPriority.Input));
        }

        close = ShowEmbeddedCard(body, 700,
            () => answer.TrySetResult(false),
            closeWhenClickedOutside: false,
            focusSurface: true);
        // Create starts disabled because the box is empty.
        save.IsEnabled = false;
        input.Focus();
        return answer.Task;
    }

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
                    PaidOutRequest request =
                        _cart.NewPaidOutRequest(
                            vendor!,
                            department!,
                            amount.Value);
                    record = new(
                        request,
                        null,
                        false,
                        false);
                }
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
        PosGrid content = Ui.Grid(
            "Auto,40,48,Auto,*,54",
            "*",
            0,
            10);
        content.Margin = new Thickness(20);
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
            () => answer.TrySetResult(
                null),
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
                if (!closed)
                {
                    message.Text =
                        "Could not read vendors/departments · " +
                        e.GetBaseException()
                            .Message;
                }
            }
        };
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
            answer.TrySetResult(
                _paidOutParties[selected]);
            close();
        }
    }
}
