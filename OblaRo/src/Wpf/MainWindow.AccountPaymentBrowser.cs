/*
 * Two embedded cards drive an account payment. ChooseAccountCustomer searches account customers by
 * name prefix and resolves to the chosen customer, reading the customer from the store first when
 * the row has no cached invoices. OpenAccountPayment then spreads the payment over that customer's
 * invoices and takes one or more tenders. Each card returns a Task completed through a
 * TaskCompletionSource, so the caller awaits it while the card's handlers keep running on the
 * dispatcher. Local functions share captured state: busy blocks overlapping lookups or tenders,
 * and in the payment card the allocation rows can only be edited until the first tender creates a
 * draft.
 */
using Core = OblaRo.Core;
using OblaRo.App;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    /// <summary>
    /// Resolves to the chosen customer, or to null when the card closes without a choice or when
    /// the store read finds no invoices for that customer.
    /// </summary>
    Task<Core.CustomerAccount?> ChooseAccountCustomer()
    {
        var answer = new TaskCompletionSource<Core.CustomerAccount?>();
        // Starts as a no-op and is replaced by the action ShowEmbeddedCard returns. The handlers
        // capture the variable rather than its value, so they call the replacement.
        Action close = () => { };
        bool busy = false, closed = false;
        var grid = Ui.Grid("Auto,54,Auto,*,54", "*", 0, 9);
        grid.Margin = new Thickness(16);
        // Card height follows the window but stays between 500 and 650: an ActualHeight of 900
        // gives 650, 700 gives 600, and 520 gives 500.
        grid.Height = Math.Max(500, Math.Min(650, ActualHeight - 100));
        var heading = new StackPanel();
        heading.Children.Add(Ui.Text("Paid on Account", 27, true, "Ink"));
        heading.Children.Add(Ui.Text("Choose account customer", 14, false, "Accent"));
        Ui.Put(grid, heading, 0, 0, 1, 1);
        var searchRow = Ui.Grid("54", "*,130", 8);
        var query = new TextBox { FontSize = 19, MaxLength = 64 };
        PaintEditor(query);
        Ui.SetCornerRadius(query, new CornerRadius(7));
        AutomationProperties.SetName(query, "Account customer name starts with");
        var search = Ui.Button("Search", () => { }, "blue", "search", 16);
        Ui.HorizontalButton(search, 20);
        Ui.Put(searchRow, query, 0, 0, 1, 1); Ui.Put(searchRow, search, 0, 1, 1, 1);
        Ui.Put(grid, searchRow, 1, 0, 1, 1);
        var message = Ui.Text("Enter the beginning of the customer name, then press Search.", 14, false, "Muted");
        Ui.Put(grid, message, 2, 0, 1, 1);
        var list = new ListBox { BorderThickness = new Thickness(0), Background = Ui.Brush("#00000000"), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        Ui.Put(grid, list, 3, 0, 1, 1);
        var buttons = Ui.Grid("54", "*,*", 8);
        Button? choose = null;
        choose = Ui.Button("Choose", Complete, "green", size: 18);
        var cancel = Ui.Button("Cancel", () => Dispatcher.Invoke(close), "red", size: 18);
        Ui.Put(buttons, choose, 0, 0, 1, 1); Ui.Put(buttons, cancel, 0, 1, 1, 1); Ui.Put(grid, buttons, 4, 0, 1, 1);
        // Typing and the Search button both start a lookup, and Search itself returns early while
        // busy is set.
        search.Click += delegate { Search(); }; query.TextChanged += delegate { Search(); };
        query.KeyDown += (_, e) => { if (e.Key == Key.Escape) Dispatcher.Invoke(close); };
        // Choose is enabled only for a real customer row, and only while no lookup or store read
        // is running.
        list.SelectionChanged += delegate { choose.IsEnabled = !busy && list.SelectedItem is AccountCustomerOption; };
        // Every result is set with TrySetResult, so when this callback resolves with null it has
        // no effect if a customer was already set.
        close = ShowEmbeddedCard(grid, 760, () => answer.TrySetResult(null));
        // The first call sees an empty box and only shows the prompt to enter a name; no account
        // lookup is made.
        Search();
        query.Focus();
        return answer.Task;

        // Clears the list and locks both buttons, then does the lookup in a dispatcher callback.
        // The query text is read before that callback is queued, so the search uses the box as it
        // was when Search was called.
        void Search()
        {
            if (busy) return;
            busy = true; search.IsEnabled = choose.IsEnabled = false; list.Items.Clear(); message.Text = "Searching accounts…";
            var text = query.Text;
            _ = Dispatcher.BeginInvoke(async () =>
                {
                    if (closed) return;
                    var prefix = text.Trim();
                    // An empty name stops the search before any account lookup.
                    if (prefix.Length == 0) { busy = false; search.IsEnabled = true; message.Text = "Enter a name beginning before searching."; return; }
                    // Whether the lookup succeeds or fails, the finally block clears busy and
                    // re-enables the buttons. It also preselects the only row when exactly one
                    // customer matched, so a single press of Choose takes it.
                    try
                    {
                        // The lookup is cancelled after AccountLookupTimeout or when the window
                        // lifetime ends, whichever comes first. Either cancellation lands in the
                        // catch below as a message.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        timeout.CancelAfter(AccountLookupTimeout);
                        var customers = await _cart.FindAccountCustomersAsync(prefix, timeout.Token);
                        if (closed) return;
                        foreach (var customer in customers) list.Items.Add(new AccountCustomerOption(customer));
                        message.Text = customers.Count == 0 ? "No account customer begins with that name." : customers.Count == 1 ? "Choose or highlight Choose." : "Select a row. A customer without local invoices is read from the store first.";
                    }
                    catch (Exception error) { if (!closed) message.Text = UserFacingMessages.Text(error.Message); }
                    finally { if (!closed) { busy = false; search.IsEnabled = choose.IsEnabled = true; if (list.Items.Count == 1 && list.Items[0] is AccountCustomerOption option) list.SelectedItem = option; } }
                });
        }
        // A row whose customer already has invoices is returned at once, and so is null when no
        // customer row is selected. A row with zero cached invoices goes through CompleteRemote
        // instead.
        void Complete()
        {
            if (busy) return;
            if (list.SelectedItem is not AccountCustomerOption { Local: false } other) { answer.TrySetResult(list.SelectedItem is AccountCustomerOption selected ? selected.Customer : null); close(); return; }
            _ = CompleteRemote(other.Customer);
        }
        // Reads the customer by id under the same timeout, sorts the invoices, then resolves and
        // closes the card. On success busy stays set because the card goes away; the catch
        // re-enables the buttons so another row can be tried.
        async Task CompleteRemote(Core.CustomerAccount candidate)
        {
            busy = true; search.IsEnabled = choose.IsEnabled = false; message.Text = "Collecting this customer's most recent account information…";
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(AccountLookupTimeout);
            try
            {
                var review = await _cart.ReadAccountCustomerAsync(candidate.CustomerId, timeout.Token);
                // The invoices are sorted oldest first, then by number. An account with no
                // invoices gives null.
                var updated = review.Invoices.OrderBy(invoice => invoice.Date).ThenBy(invoice => invoice.Number).ToArray();
                answer.TrySetResult(updated.Length is 0 ? null : review with { Invoices = updated }); close();
            }
            catch (Exception error) { if (!closed) { message.Text = UserFacingMessages.Text(error.Message); busy = false; search.IsEnabled = true; choose.IsEnabled = list.SelectedItem is AccountCustomerOption; } }
        }
    }

    /// <summary>
    /// Resolves to the completed payment record, or to null when the card is closed first. Passing
    /// a draft resumes its allocations and tenders, and clientId is handed on to
    /// CompleteAccountPaymentAsync.
    /// </summary>
    Task<Core.AccountPaymentRecord?> OpenAccountPayment(Core.CustomerAccount account, Core.AccountPaymentDraft? initial, string clientId)
    {
        var answer = new TaskCompletionSource<Core.AccountPaymentRecord?>();
        // Each invoice takes its saved allocation when a draft is resumed; otherwise it starts
        // with nothing paid.
        var allocations = account.Invoices.OrderBy(x => x.Date).ThenBy(x => x.Number).Select(x => initial?.Request.Allocations.FirstOrDefault(a => a.Invoice.Number == x.Number) ?? new Core.AccountAllocation(x, 0)).ToList();
        // Stays null for a new payment until the first tender builds it, and CanSelect, Remaining
        // and the summary all depend on it.
        var draft = initial;
        Action close = () => { };
        // busy marks a running tender. closed is set once the card is finished, and from then on
        // the card-status callback and the finally block leave the UI alone.
        bool busy = false, closed = false;
        var grid = Ui.Grid("Auto,Auto,48,*,Auto,60,Auto", "*", 0, 10);
        grid.Margin = new Thickness(20);
        grid.Height = Math.Max(560, Math.Min(800, ActualHeight - 35));
        Ui.Put(grid, Ui.Text("Pay Account", 27, true, "Ink"), 0, 0, 1, 1);
        Ui.Put(grid, Ui.Text($"{account.Name} · CUSTOMER #{account.CustomerId} · Balance ${account.Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}", 18, false, "Accent"), 1, 0, 1, 1);
        StackPanel? rowPanel = null;
        TextBlock? summary = null, feedback = null;
        Button? done = null;
        var methodButtons = new List<Button>();
        var selection = Ui.Grid("48", "*,*,*", 8);
        var addAmount = Ui.Button("Add amount", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.AddAmount), "blue", size: 16);
        var selectAll = Ui.Button("Select all", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.SelectAll), "slate", size: 16);
        var clearSelection = Ui.Button("Clear selection", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.ClearSelection), "slate", size: 15);
        Ui.Put(selection, addAmount, 0, 0, 1, 1); Ui.Put(selection, selectAll, 0, 1, 1, 1); Ui.Put(selection, clearSelection, 0, 2, 1, 1);
        Ui.Put(grid, selection, 2, 0, 1, 1);
        rowPanel = new StackPanel();
        var scroll = new ScrollViewer { Content = rowPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ui.Put(grid, scroll, 3, 0, 1, 1);
        summary = Ui.Text("", 21, true, "Ink");
        Ui.Put(grid, summary, 4, 0, 1, 1);
        // Only kinds not hidden by the installation's PaymentVisibility get a button, in the fixed
        // order Cash, Credit, Debit, Gift, Check.
        var tenderKinds = new[] { Core.TenderKind.Cash, Core.TenderKind.Credit, Core.TenderKind.Debit, Core.TenderKind.Gift, Core.TenderKind.Check }
            .Where(kind => !_original!.Installation.PaymentVisibility.Hidden(kind)).ToList();
        // One equal-width column per visible kind: with Gift hidden, the four remaining kinds give
        // "*,*,*,*".
        var tenders = Ui.Grid("60", string.Join(',', Enumerable.Repeat("*", tenderKinds.Count)), 8);
        // Does nothing until some amount is allocated. It is async void because it runs from a
        // button, so every exception is caught inside and none reaches the dispatcher.
        async void StartTender(Core.TenderKind kind)
        {
            if (busy || closed || Applied() <= 0) return;
            // With 120 allocated and 50 cash already taken, Remaining is 70. A card is then capped
            // at 70, while cash may go up to 99999.99.
            var remaining = Remaining();
            // Cash may exceed the remaining balance so that change can be given; other tenders are
            // limited to it.
            var amount = await ReadNumber(Core.TenderCheckout.Caption(kind), Core.PosNumericMode.Price, account.Name, remaining, 0.01m,
                false, kind == Core.TenderKind.Cash ? 99999.99m : remaining);
            // A cancelled prompt gives null and returns before any state changes. closed is
            // checked again because the card may have closed while the prompt was open.
            if (closed || amount is null or <= 0) return;
            // Done and every tender button stay locked until the finally block, so a second tender
            // cannot start while this one is awaited.
            busy = true; done!.IsEnabled = false; foreach (var button in methodButtons) button.IsEnabled = false;
            // A cancellation caused by the window lifetime returns quietly, and any other error
            // becomes a notice. The finally block always clears busy and redraws while the card is
            // still open.
            try
            {
                // The draft is built from the checked invoices before the first tender is taken.
                draft ??= new Core.AccountPaymentDraft(_cart.NewAccountPaymentRequest(account, allocations.Where(Selectors.HasPayment).ToArray()), []);
                if (kind is Core.TenderKind.Cash or Core.TenderKind.Check)
                    draft = await _cart.AddAccountTenderAsync(draft, draft.Request, kind, amount.Value);
                else
                {
                    using var payment = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    draft = (await _cart.AddAccountCardAsync(draft, draft.Request, kind, amount.Value, false,
                        text => Dispatcher.BeginInvoke(() => { if (!closed) feedback!.Text = text; }), _ => { }, payment.Token)).Draft;
                }
                // Completion needs both a zero remaining balance and no unresolved card operation.
                if (draft.Request.Allocations.Count > 0 && Remaining() == 0 && !Unresolved())
                {
                    // closed is set before the result, so the finally block skips Refresh, and the
                    // card's close callback finds the task already resolved.
                    var record = await _cart.CompleteAccountPaymentAsync(draft, clientId);
                    closed = true;
                    answer.TrySetResult(record);
                    close();
                    return;
                }
                Notice(Remaining() > 0 ? "Payment entered. Add another tender type for the remaining balance." : "Payment entered. Choose this or another tender type.");
            }
            catch (OperationCanceledException ex) when (_lifetime.IsCancellationRequested || ex.CancellationToken == _lifetime.Token) { return; }
            catch (Exception error) { Notice(UserFacingMessages.Text(error.Message)); }
            finally { busy = false; if (!closed) { done!.IsEnabled = true; Refresh(); } }
        }
        // selectedKind is copied on each pass because the for variable is shared across
        // iterations. A lambda capturing it would read the loop's final index.
        for (int index = 0; index < tenderKinds.Count; index++)
        {
            var selectedKind = tenderKinds[index];
            var icon = selectedKind == Core.TenderKind.Cash ? "cash" : selectedKind == Core.TenderKind.Check ? "check" : "card";
            var color = selectedKind == Core.TenderKind.Cash ? "green" : selectedKind == Core.TenderKind.Check ? "gold" : "blue";
            var tender = Ui.Button(Core.TenderCheckout.Caption(selectedKind), () => StartTender(selectedKind), color, icon, 17);
            methodButtons.Add(tender); Ui.Put(tenders, tender, 0, index, 1, 1);
        }
        Ui.Put(grid, tenders, 5, 0, 1, 1);
        feedback = Ui.Text(initial is null ? "Select invoices or enter an amount, then choose how the customer will pay." : "Saved payment restored. Continue with the remaining balance.", 15, false, "Accent");
        var footer = Ui.Grid("54", "*,150", 8);
        Ui.Put(footer, feedback, 0, 0, 1, 1);
        // The caption reads "Save & close" when a draft was passed in; either way the task
        // resolves with null.
        done = Ui.Button(initial is null ? "Close" : "Save & close", () => Dispatcher.Invoke(() => { closed = true; close(); answer.TrySetResult(null); }), "red", size: 18);
        Ui.Put(footer, done, 0, 1, 1, 1); Ui.Put(grid, footer, 6, 0, 1, 1);
        // Closing the card by any other route also sets closed, so late status text and the
        // finally block stop touching the UI.
        close = ShowEmbeddedCard(grid, 1120, () => { closed = true; answer.TrySetResult(null); });
        Refresh();
        return answer.Task;

        // Only payments count, not discounts. Rows paying 40 and 60 with a 5 discount give 100;
        // with 60 cash and 25 by card received, Remaining is 15.
        decimal Applied() => allocations.Sum(x => x.Payment);
        // Remaining is floored at zero, so cash overpayment never shows as a negative balance.
        decimal Remaining() => Math.Max(0, Applied() - (draft?.Request.CashReceived ?? 0)
            - (draft?.Request.CheckReceived ?? 0) - (draft?.Request.Electronic ?? 0));
        // A card operation still Pending or Uncertain keeps the tenders closed, so the customer is
        // not charged twice.
        bool Unresolved() => draft?.Operations.Any(x => x.State is Core.JalreraPaymentState.Pending or Core.JalreraPaymentState.Uncertain) == true;
        // Selection is locked once a draft exists, because the draft already holds the allocations.
        bool CanSelect() => !busy && !closed && draft is null;

        // Rewrites the rows in place, and rows is the same list as allocations, so Applied,
        // Remaining and Refresh all see the change. CanSelect is checked again after the prompt
        // because state may have changed while awaiting it.
        async void RunInvoiceSelection(List<Core.AccountAllocation> rows, AccountInvoiceSelectionAction action)
        {
            if (!CanSelect()) return;
            try
            {
                switch (action)
                {
                    case AccountInvoiceSelectionAction.AddAmount:
                        // The prompt starts from the current applied total. The rows returned by
                        // Allocate replace every existing row, so any manual per-invoice edits are
                        // dropped.
                        var amount = await ReadNumber("Amount to apply · oldest invoices first", Core.PosNumericMode.Price, account.Name, Applied());
                        if (amount is null || !CanSelect()) return;
                        var applied = Core.AccountPayments.Allocate(account, amount.Value);
                        rows.Clear(); rows.AddRange(applied);
                        break;
                    case AccountInvoiceSelectionAction.SelectAll:
                        // Each row pays its full outstanding amount and loses its discount. The
                        // default case, which covers ClearSelection, zeroes both.
                        for (var index = 0; index < rows.Count; index++) rows[index] = new(rows[index].Invoice, rows[index].Invoice.Outstanding, 0);
                        break;
                    default:
                        for (var index = 0; index < rows.Count; index++) rows[index] = new(rows[index].Invoice, 0, 0);
                        break;
                }
            }
            catch (Exception error) { feedback!.Text = UserFacingMessages.Text(error.Message); }
            // Skipped when the prompt is cancelled or selection is no longer allowed, since
            // nothing was changed.
            Refresh();
        }

        // Changes one row's payment and keeps its discount. With 100 outstanding and a 5 discount,
        // 95 is accepted and 95.01 is refused with a message in the feedback line.
        async void EditPayment(int index)
        {
            if (!CanSelect()) return;
            var current = allocations[index];
            var amount = await ReadNumber("Payment · " + current.Invoice.Number, Core.PosNumericMode.Price, account.Name, current.Payment, 0, true);
            if (amount is null || !CanSelect()) return;
            // A payment plus the existing discount may not exceed the invoice's outstanding balance.
            if (amount > current.Invoice.Outstanding - current.Discount) { feedback!.Text = "The payment exceeds this invoice's balance."; return; }
            allocations[index] = current with { Payment = amount.Value };
            Refresh();
        }

        // Rebuilds every row from allocations, then the summary and the enabled state of the
        // selection and tender buttons. Every change calls it instead of patching individual
        // controls.
        void Refresh()
        {
            // Two decimals with invariant culture: 7 shows as 7.00 and 1234.567 as 1234.57.
            static string M(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            rowPanel!.Children.Clear();
            // Each pass has its own allocation and index, so the check box and payment button of a
            // row edit that row.
            foreach (var (allocation, index) in allocations.Select(Selectors.Indexed))
            {
                var row = Ui.Grid("44", "40,1.3*,1.1*,*,*,*,*,*", 7);
                row.Background = Ui.Brush(index % 2 == 0 ? "#12283B" : "#0C2032");
                var check = new CheckBox { IsChecked = allocation.Payment > 0, IsEnabled = CanSelect(), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                // Checking the box pays the full outstanding amount and clears any discount.
                check.Click += delegate
                {
                    if (!CanSelect()) return;
                    allocations[index] = new(allocation.Invoice, check.IsChecked == true ? allocation.Invoice.Outstanding : 0, 0);
                    Refresh();
                };
                Ui.Put(row, check, 0, 0);
                // Seven values fill columns 1 to 7 after the check box: number, date, original,
                // outstanding, payment, discount, and payment plus discount. For example, a
                // payment of 95 with a 5 discount shows 100.00 in the last column.
                string[] values = [allocation.Invoice.Number, allocation.Invoice.Date.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    M(allocation.Invoice.Original), M(allocation.Invoice.Outstanding), M(allocation.Payment), M(allocation.Discount), M(allocation.Payment + allocation.Discount)];
                for (var column = 0; column < values.Length; column++)
                {
                    if (column == 4)
                    {
                        var pay = Ui.Button(values[column], () => EditPayment(index), "slate", size: 16);
                        pay.IsEnabled = CanSelect();
                        Ui.Put(row, pay, 0, column + 1);
                        continue;
                    }
                    // The payment column at index 4 is a button that opens EditPayment instead of
                    // text. Outstanding at index 3 is bold, and every amount from index 2 on is
                    // right-aligned.
                    var cell = Ui.Text(values[column], 15, column == 3, column == 3 ? "Ink" : "Muted");
                    cell.VerticalAlignment = VerticalAlignment.Center;
                    if (column >= 2) cell.TextAlignment = TextAlignment.Right;
                    Ui.Put(row, cell, 0, column + 1);
                }
                rowPanel.Children.Add(row);
            }
            // The second summary line appears only once a draft exists, and Change is shown only
            // when it is above zero.
            summary!.Text = "Selected $" + M(Applied()) + "     ·     Remaining $" + M(Remaining())
                + (draft is null ? "" : "\nCash $" + M(draft.Request.CashReceived) + "   Check $" + M(draft.Request.CheckReceived)
                + "   Cards $" + M(draft.Request.Electronic) + (draft.Request.Change > 0 ? "   Change $" + M(draft.Request.Change) : ""));
            selection.IsEnabled = CanSelect();
            // Tender buttons need an allocated amount and no Pending or Uncertain card operation,
            // as well as an idle, open card.
            foreach (var button in methodButtons) button.IsEnabled = !busy && !closed && Applied() > 0 && !Unresolved();
        }
    }

    /// <summary>How long the account search and the account read may take.</summary>
    static readonly TimeSpan AccountLookupTimeout = TimeSpan.FromSeconds(15);

    private enum AccountInvoiceSelectionAction { AddAmount, SelectAll, ClearSelection }

    /// <summary>
    /// A customer row of the account search. A row without cached invoices is read from the store
    /// before it is chosen.
    /// </summary>
    private sealed record AccountCustomerOption(Core.CustomerAccount Customer)
    {
        /// <summary>
        /// Complete uses this to decide whether the row is returned as is or read from the store
        /// first.
        /// </summary>
        public bool Local => Customer.Invoices.Count > 0;
        public override string ToString() =>
            $"{Customer.Name} · #{Customer.CustomerId} · Balance ${Customer.Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
    }
}
