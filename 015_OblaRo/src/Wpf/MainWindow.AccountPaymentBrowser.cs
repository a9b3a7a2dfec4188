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
    /// Completes with the chosen account, or null on cancel. A remote row completes with invoices
    /// rebuilt from the remote review.
    /// </summary>
    Task<Core.CustomerAccount?> ChooseAccountCustomer()
    {
        var answer = new TaskCompletionSource<Core.CustomerAccount?>();
        Action close = () => { };
        bool busy = false, closed = false;
        var grid = Ui.Grid("Auto,54,Auto,*,54", "*", 0, 9);
        grid.Margin = new Thickness(16);
        // The height follows the window but stays between 500 and 650.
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
        var choose = Ui.Button("Choose", Complete, "green", size: 18);
        var cancel = Ui.Button("Cancel", () => Dispatcher.Invoke(close), "red", size: 18);
        Ui.Put(buttons, choose, 0, 0, 1, 1); Ui.Put(buttons, cancel, 0, 1, 1, 1); Ui.Put(grid, buttons, 4, 0, 1, 1);
        // Each keystroke starts a search. The busy check drops keystrokes that arrive while one is
        // running.
        search.Click += delegate { Search(); }; query.TextChanged += delegate { Search(); };
        query.KeyDown += (_, e) => { if (e.Key == Key.Escape) Dispatcher.Invoke(close); };
        list.SelectionChanged += delegate { choose.IsEnabled = !busy && list.SelectedItem is AccountCustomerOption { Local: true }; };
        // Closing the card any other way completes the task with null, so the caller never waits
        // forever.
        close = ShowEmbeddedCard(grid, 760, () => answer.TrySetResult(null));
        Search();
        query.Focus();
        return answer.Task;

        void Search()
        {
            if (busy) return;
            busy = true; search.IsEnabled = choose.IsEnabled = false; list.Items.Clear(); message.Text = "Searching accounts…";
            // The customer search runs only when ReadyTextAsync returns text. A failed or empty
            // result gets the privacy message and no search.
            TextInputSafety.ReadyTextAsync(query, ["0-9", 40])
                .ContinueWith(previous => Dispatcher.BeginInvoke(async () =>
                {
                    if (closed) return;
                    var masked = previous.IsCompletedSuccessfully && previous.Result is { };
                    var prefix = masked ? Core.CreditAccountNameSearch.Prefix(previous.Result!) : "";
                    // A prefix that is empty after CreditAccountNameSearch.Prefix stops the search
                    // before any account lookup.
                    if (prefix.Length == 0) { busy = false; search.IsEnabled = true; message.Text = masked ? "Enter a name beginning (at least two letters) before searching." : "Turn on name privacy and enter a name beginning before searching."; return; }
                    try
                    {
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                        timeout.CancelAfter(MainSyncService.RemoteCallTimeout);
                        var customers = await Task.Run(() => _cart.SearchAccountCustomers(prefix, timeout.Token), timeout.Token);
                        // The card may close while the search is running, and its results are then
                        // dropped.
                        if (closed) return;
                        foreach (var customer in customers) list.Items.Add(new AccountCustomerOption(customer));
                        message.Text = customers.Length == 0 ? "No account customer begins with that name." : customers.Length == 1 ? "Choose or highlight Choose." : "Select a local row. Other stores can add their current terminal review.";
                    }
                    catch (Exception error) { if (!closed) message.Text = UserFacingMessages.Text(error.Message); }
                    finally { if (!closed) { busy = false; search.IsEnabled = choose.IsEnabled = true; if (list.Items.Count == 1 && list.Items[0] is AccountCustomerOption option) list.SelectedItem = option; } }
                }));
        }
        void Complete()
        {
            if (busy) return;
            // A local row, or no selection, completes straight away. Only a row from another store
            // needs a remote review.
            if (list.SelectedItem is not AccountCustomerOption { Local: false } other) { answer.TrySetResult(list.SelectedItem is AccountCustomerOption selected ? selected.Customer : null); close(); return; }
            _ = CompleteRemote(other.Customer);
        }
        async Task CompleteRemote(Core.CustomerAccount candidate)
        {
            busy = true; search.IsEnabled = choose.IsEnabled = false; message.Text = "Collecting this customer's most recent account information…";
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(MainSyncService.RemoteCallTimeout);
            try
            {
                var review = await _cart.RequestRemoteAccountReviewAsync(candidate, timeout.Token);
                // Remote invoices are sorted oldest first, then by number. The balance is their
                // sum, and a review with no invoices gives null.
                var updated = review.Invoices.Select(invoice => new Core.CustomerAccountInvoice(invoice.Invoice.Header.ReceiptNumber, invoice.Invoice.Header.CompletedAt!.Value, invoice.Balance)).OrderBy(invoice => invoice.Date).ThenBy(invoice => invoice.Number).ToArray();
                answer.TrySetResult(updated.Length is 0 ? null : new Core.CustomerAccount(candidate.CustomerId, candidate.Name, updated.Aggregate(0m, (total, invoice) => total + invoice.Balance), updated)); close();
            }
            catch (Exception error) { if (!closed) { message.Text = UserFacingMessages.Text(error.Message); busy = false; search.IsEnabled = true; choose.IsEnabled = list.SelectedItem is AccountCustomerOption selected && (selected.Local || selected.RequestReady); } }
        }
    }

    /// <summary>
    /// Pay Account editor. Invoices are listed oldest first, and the task completes with the saved
    /// record, or with null on close.
    /// </summary>
    Task<Core.AccountPaymentRecord?> OpenAccountPayment(Core.CustomerAccount account, Core.AccountPaymentDraft? initial, string clientId)
    {
        var answer = new TaskCompletionSource<Core.AccountPaymentRecord?>();
        var allocations = account.Invoices.OrderBy(x => x.Date).ThenBy(x => x.Number).Select(x => new Core.AccountAllocation(x, "")).ToList();
        Action close = () => { };
        bool busy = false, closed = false;
        Func<Task>? cancelTerminal = null;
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
        var addAmount = Ui.Button("Add amount", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.AddAmount, () => close(), () => closed, () => _lifetime.IsCancellationRequested), "blue", size: 16);
        var selectAll = Ui.Button("Select all", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.SelectAll, () => close(), () => closed, () => _lifetime.IsCancellationRequested), "slate", size: 16);
        var clearSelection = Ui.Button("Clear selection", () => RunInvoiceSelection(allocations, AccountInvoiceSelectionAction.ClearSelection, () => close(), () => closed, () => _lifetime.IsCancellationRequested), "slate", size: 15);
        Ui.Put(selection, addAmount, 0, 0, 1, 1); Ui.Put(selection, selectAll, 0, 1, 1, 1); Ui.Put(selection, clearSelection, 0, 2, 1, 1);
        Ui.Put(grid, selection, 2, 0, 1, 1);
        rowPanel = new StackPanel();
        var scroll = new ScrollViewer { Content = rowPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Ui.Put(grid, scroll, 3, 0, 1, 1);
        summary = Ui.Text("", 21, true, "Ink");
        Ui.Put(grid, summary, 4, 0, 1, 1);
        var tenderKinds = _cart.AccountPaymentTenders();
        var tenders = Ui.Grid("60", string.Join(',', Enumerable.Repeat("*", tenderKinds.Count)), 8);
        // Takes one tender for the checked invoices. Once the remaining amount reaches 0 with at
        // least one invoice checked, the payment is completed and the card closes.
        async void StartTender(Core.TenderKind kind)
        {
            if (busy) return;
            var invoices = allocations.Where(x => x.IsChecked).Select(x => new Core.AccountPaymentApplication(x.Invoice.Number, x.Amount)).ToArray();
            busy = true; done!.IsEnabled = false; foreach (var button in methodButtons) button.IsEnabled = false;
            try
            {
                await _cart.RunCancellableSaleCommand(async () =>
                {
                    // The draft is saved before any tender is taken, and the call returns the
                    // delegate used to cancel a terminal payment.
                    cancelTerminal = await _cart.SaveAccountPaymentDraftAsync(account, invoices, initial);
                    // Account payment passes are paused while a tender runs. The finally block
                    // turns them on again on every path.
                    _cart.RequestAccountPaymentPasses = false;
                    try
                    {
                        Core.TenderEntry? entry = null;
                        if (kind == Core.TenderKind.Cash)
                        {
                            var requested = CashTenderedDisplay.Remaining(_cart.Current);
                            // The cash and check dialogs must run on the UI thread because this
                            // code runs inside a sale command.
                            var cash = InvokeOnUi(() => ShowCashPayment(requested));
                            if (cash is not null)
                            {
                                var captured = new InsideCashPaymentService(_cart.Post, cash.Amount, clientId)
                                {
                                    AllowNegativeBalance = true,
                                    RequireNegativeBalanceReview = RequireNegativeBalanceConfirmation
                                };
                                try { entry = await captured.CaptureAsync(_lifetime.Token); }
                                catch (InvalidOperationException error) { Notice("No change is due. " + UserFacingMessages.Text(error.Message)); }
                            }
                        }
                        else if (kind == Core.TenderKind.Check)
                        {
                            var reference = InvokeOnUi(() => ShowCheckPayment(_cart.Current.Header.Tenders?.Remaining ?? 0));
                            if (reference is not null) entry = new Core.TenderEntry(Core.TenderKind.Check, reference.Amount, reference.Description);
                        }
                        else
                        {
                            var displayedAmount = _cart.Current.Header.Tenders?.Remaining ?? 0;
                            var response = await PaymentPinPadService.CaptureCardPaymentAsync(displayedAmount, _cart.Post.StoreCode, _lifetime.Token);
                            entry = response.Entry;
                        }
                        if (entry is not null)
                            EndInsideKeyboardWork(_cart.Current, new RegisterInputSessionOptions { AappCameraRequired = _cart.PolicyValueRequiresCamera("AappScanPass") });
                        // A cash transaction is recorded only if no active cash tender exists yet,
                        // so a second cash entry does not record a second one.
                        if (entry is not null && _cart.Input is not null && initial?.CashTransactionId != "" && _cart.Current.Header.Tenders?.Active.Any(t => t.Kind == Core.TenderKind.Cash) != true)
                            _cart.Input.RecordAccountPaymentCashTransaction(clientId);
                        if (entry is not null) await _cart.AddTenderAsync(entry);
                    }
                    finally { _cart.RequestAccountPaymentPasses = true; }
                });
                var paid = allocations.Where(x => x.IsChecked).ToArray();
                // A 0 remaining amount with no invoice checked does not complete the payment.
                if (paid.Length > 0 && _cart.Current.Header.Tenders?.Remaining == 0)
                {
                    ClearAccountPaymentEntryState(paid, _lifetime.Token);
                    var record = await _cart.CompleteAccountPaymentAsync(clientId);
                    // closed is set before the result, so the finally block and Refresh leave the
                    // card alone after completion.
                    closed = true;
                    answer.TrySetResult(record);
                    close();
                    return;
                }
                cancelTerminal = null;
                Notice(_cart.Current.Header.Tenders?.Remaining is > 0 ? "Payment entered. Add another tender type for the remaining balance." : "Payment entered. Choose this or another tender type.");
                await Task.Delay(150);
                if (!closed) Refresh();
            }
            catch (OperationCanceledException ex) when (_lifetime.IsCancellationRequested || ex.CancellationToken == _lifetime.Token) { return; }
            catch (Exception error) { Notice(UserFacingMessages.Text(error.Message)); }
            finally { foreach (var button in methodButtons) button.IsEnabled = !closed && _cart.Current.Header.Tenders?.Remaining > 0; busy = false; if (!closed) Refresh(); }
        }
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
        // With a restored draft this button reads "Save & close". Either way the task completes
        // with null.
        done = Ui.Button(initial is null ? "Close" : "Save & close", () => Dispatcher.Invoke(() => { closed = true; close(); answer.TrySetResult(null); }), "red", size: 18);
        Ui.Put(footer, done, 0, 1, 1, 1); Ui.Put(grid, footer, 6, 0, 1, 1);
        close = ShowEmbeddedCard(grid, 1120, () => { closed = true; answer.TrySetResult(null); });
        Refresh();
        return answer.Task;
    }
}
