/*
 * Two modal dialogs on the main window, each returning a task that is already completed when the
 * method returns, because ShowDialog blocks until the dialog closes. The account search sends a
 * trimmed name prefix to the cart, lists the matching customers and resolves with the chosen
 * account, or with null when the dialog is closed without a choice. The payment dialog starts from
 * a FIFO preview of the account's invoices, lets the cashier change the amounts and then take
 * tenders through the cart. It resolves with the completed record once nothing remains and no
 * operation is pending. In both dialogs, closure locals such as busy, closed and draft are shared
 * by every handler, and a result is set with TrySetResult before Close, so the Closed handler's
 * null result does nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Core;
using OblaRo.App;
using Microsoft.Win32;

namespace OblaRo.Wpf;

sealed partial class MainWindow : Window
{
    Task<CustomerAccount?> SearchAccount(string label)
    {
        var answer = new TaskCompletionSource<CustomerAccount?>();
        // The frame is disposed when the method returns, which is after ShowDialog comes back.
        // Buttons are later looked up by the first string of each pair, as in
        // frame.Action("ApplyButton").
        using var frame = PosDialogs.Frame(this, 820, 650, new[] { ("ClearButton", "Clear"), ("ApplyButton", "Search"), ("CancelButton", "Close"), ("HelpButton", "Use Keyboard") });
        frame.Space();
        var query = UiText.SearchTextBox(30, label);
        var search = frame.Action("ApplyButton");
        frame.Panel.Children.Add(Ui.PriorityText("Customer name", "ACCOUNT CUSTOMER"));
        frame.Panel.Children.Add(Ui.Input(query, search));
        var status = PosDialogs.Status("Enter the beginning of the customer name, then press Search.");
        frame.Panel.Children.Add(status);
        var list = new ListBox { Height = 360, Margin = new Thickness(0, 10, 0, 0) };
        frame.Panel.Children.Add(list);
        // busy stops a second search from starting while one is awaited. closed stops async
        // continuations from touching the list or status after the dialog has gone.
        var busy = false;
        var closed = false;
        async Task Find()
        {
            // Both the Search button and Return in the text box call Find, so this guard drops any
            // call that overlaps a running search.
            if (busy || closed) return;
            var text = query.Text.Trim();
            list.Items.Clear();
            // Whitespace-only input such as "   " trims to "", so no request is sent and the
            // prompt is shown again.
            if (text.Length == 0) { status.Text = "Enter the beginning of the customer name, then press Search."; Validate(); query.Focus(); return; }
            // busy is set before Validate so the Search button is disabled for the whole await.
            busy = true; Validate(); Ui.SetWorking(search, true);
            status.Text = "Searching account customers…";
            try
            {
                // The linked token cancels when the window's lifetime token fires or after 12
                // seconds, whichever comes first. The failure then lands in the catch below.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                var matches = await _cart.FindAccountCustomersAsync(text, timeout.Token);
                // The dialog may have closed during the await, and in that case the results are
                // dropped.
                if (closed) return;
                foreach (var item in matches)
                {
                    var row = Ui.Grid("Auto", "*,Auto", 8, -1);
                    var identity = new StackPanel();
                    identity.Children.Add(Ui.Text(item.Name, 19, true, "Ink")); identity.Children.Add(Ui.Text("CUSTOMER #" + item.CustomerId, 13, false, "Muted"));
                    Ui.Put(row, identity, 0, 0);
                    // The invariant "0.00" format gives a balance of 1234.5 as "$1234.50", with no
                    // group separator.
                    var balance = Ui.Text("$" + item.Balance.ToString("0.00", CultureInfo.InvariantCulture), 20, true, "Accent"); balance.TextAlignment = TextAlignment.Right; balance.VerticalAlignment = VerticalAlignment.Center;
                    Ui.Put(row, balance, 0, 1);
                    var frame = new Border { Child = row, Padding = new Thickness(14, 10, 14, 10), Background = Ui.Brush("#102A3E"), BorderBrush = Ui.Brush("#36546D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 5) };
                    // Tag carries the account itself, and Choose reads it back with a property
                    // pattern.
                    var row1 = new ListBoxItem { Tag = item, Content = frame, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
                    // Selection is shown by swapping the border brushes, and Unselected restores
                    // the resting colours.
                    row1.Selected += delegate { frame.Background = Ui.Brush("#24587C"); frame.BorderBrush = Ui.Brush("#6AAFF3"); };
                    row1.Unselected += delegate { frame.Background = Ui.Brush("#102A3E"); frame.BorderBrush = Ui.Brush("#36546D"); };
                    list.Items.Add(row1);
                }
                status.Text = list.Items.Count == 0 ? "No account customer matches this name." : list.Items.Count + " account customer(s) found · Choose one to continue.";
                // Preselecting the first match gives Choose a target straight away and lets
                // Validate enable Clear.
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            catch (Exception error) { if (!closed) status.Text = UserFacingMessages.Text(error.Message); }
            finally
            {
                busy = false;
                Ui.SetWorking(search, false);
                // Validate runs after busy is reset, which re-enables Search. Focus goes back to
                // the name box for the next query.
                if (!closed) { Validate(); query.Focus(); }
            }
        }
        search.Click += async delegate { await Find(); };
        // Editing the name makes the shown results stale, so they are cleared. This is skipped
        // during a search so that the search's own results are kept.
        query.TextChanged += delegate
        {
            if (busy || closed) return;
            list.Items.Clear();
            status.Text = "Press Search to apply the name.";
            Validate();
        };
        // IsRepeat is ignored so that holding Return does not fire repeated searches. Handled
        // stops the key from being processed any further.
        query.KeyDown += async (_, e) => { if (e.Key == Key.Return && !e.IsRepeat) { e.Handled = true; await Find(); } };
        frame.Back.Click += delegate { frame.Dialog.Close(); };
        frame.Clear.Click += delegate { query.Clear(); list.ItemsSource = null; status.Text = "Press Search to apply the name."; Validate(); query.Focus(); };
        frame.Help.Click += delegate { status.Text = "Uppercase and lowercase letters are accepted."; };
        list.SelectionChanged += delegate { Validate(); };
        // A double-click or Return on a found customer continues with that account.
        list.MouseDoubleClick += delegate { Choose(); };
        list.KeyDown += (_, e) => { if (e.Key == Key.Return && !e.IsRepeat) { e.Handled = true; Choose(); } };
        frame.Dialog.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, delegate { frame.Dialog.Close(); }));
        frame.Dialog.Loaded += delegate { query.Focus(); Validate(); };
        // closed is set first so that pending search continuations stop. The null result is a
        // no-op if Choose has already resolved the task.
        frame.Dialog.Closed += delegate { closed = true; answer.TrySetResult(null); };
        // ShowDialog blocks until the dialog closes, so the returned task is already completed by
        // then, with the chosen account or null.
        frame.Dialog.ShowDialog();
        return answer.Task;

        void Choose()
        {
            // This does nothing while a search runs, after closing, or when the selection is not
            // an item tagged with a CustomerAccount.
            if (busy || closed || list.SelectedItem is not ListBoxItem { Tag: CustomerAccount account }) return;
            // The account is set before Close, so the Closed handler's TrySetResult(null) is then a
            // no-op.
            answer.TrySetResult(account);
            frame.Dialog.Close();
        }

        void Validate()
        {
            // Clear is enabled whenever there is text, a selection or any listed row, that is,
            // something to clear.
            frame.Action("ClearButton").IsEnabled = query.Text.Length > 0 || list.SelectedItem != null || list.Items.Count > 0;
            frame.Action("ApplyButton").IsEnabled = !busy;
            frame.Action("CancelButton").IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the invoice allocation and tender dialog for one account. The task resolves with the
    /// completed payment record, or with null if the dialog closes first.
    /// </summary>
    Task<AccountPaymentRecord?> ShowAccountPayment(CustomerAccount account)
    {
        var answer = new TaskCompletionSource<AccountPaymentRecord?>();
        using var frame = PosDialogs.Frame(this, 1040, 690, new[] { ("CancelButton", "Close") }, "PAYMENT ON ACCOUNT");
        frame.Space();
        var rows = new StackPanel();
        var summary = PosDialogs.Status("");
        // One client id is generated for each dialog and passed to CompleteAccountPaymentAsync
        // when the payment finishes.
        var clientId = Guid.NewGuid().ToString();
        // The rows are a mutable copy of the FIFO preview. Each edit replaces an entry with a
        // `with` copy rather than changing it in place.
        var allocations = new List<AccountAllocation>(_cart.FifoPreview(account.Invoices));
        // draft stays null until the first tender succeeds. After that, the Clear, All and
        // checkbox edits are ignored and the selection panel is disabled.
        AccountPaymentDraft? draft = null;
        bool busy = false, closed = false;
        // Set through ActiveTerminal while a card operation is running. While it is set, the Close
        // button reads "Cancel PINPAD" and calls this function.
        Func<bool>? cancelTerminal = null;
        TextBlock feedback = PosDialogs.Status("");

        var amount = PosDialogsCommon.ChoiceButton(PosTheme.AccentText, "AMOUNT", "0.00", () => Enter());
        var clear = PosDialogsCommon.FacilityButton("ClearButton", () => { if (draft == null) { for (var i = 0; i < allocations.Count; i++) allocations[i] = allocations[i] with { Payment = 0 }; Validate(); } });
        var all = PosDialogsCommon.FacilityButton("ApplyButton", () => { if (draft == null) { for (var i = 0; i < allocations.Count; i++) allocations[i] = allocations[i] with { Payment = allocations[i].Invoice.Outstanding }; Validate(); } });
        var cash = PosDialogsCommon.FacilityButton("ClickCashButton", async () => await Tender(TenderKind.Cash));
        var cards = PosDialogsCommon.FacilityButton("CreditCardsButton", async () => await Tender(TenderKind.Debit));
        var check = PosDialogsCommon.FacilityButton("CheckButton", async () => await Tender(TenderKind.Check));
        var chargeCustomer = PosDialogsCommon.FacilityButton("ChargeCustomerButton", async () => await Tender(TenderKind.Custom));
        var giftCard = PosDialogsCommon.FacilityButton("GiftCardButton", async () => await Tender(TenderKind.Gift));
        var methodButtons = new List<Button> { cash, cards, check, chargeCustomer, giftCard };
        var done = frame.Action("CancelButton");
        done.Click += delegate { CloseWithSave(); };

        PosDialogs.SetFacility(amount, 0, 0, "AMOUNT", "Enter and apply an amount by FIFO.");
        PosDialogs.SetFacility(clear, 2, 0, "CLEAR", "Clear the current account amounts.");
        PosDialogs.SetFacility(all, 3, 0, "ALL", "Apply the full outstanding balance.");
        PosDialogs.SetFacility(cash, 0, 1, "CASH", "Received cash may exceed this invoice; change is calculated on settlement.");
        PosDialogs.SetFacility(cards, 1, 1, "CARD", "External JALRERA payment — approve on the terminal first.");
        PosDialogs.SetFacility(check, 2, 1, "CHECK", "Reference num. 5037 is added automatically.");
        PosDialogs.SetFacility(chargeCustomer, 3, 1, "CHARGE\n ACCOUNT", "Manual approval code 5038 is added automatically.");
        PosDialogs.SetFacility(giftCard, 4, 0, "GIFT\nCARD", "Gift-card number 5051 is added for payment.");
        var selection = PosDialogsCommon.Facility(account.Name, amount, clear, all);

        // Both callbacks marshal through Dispatcher.Invoke so that AddAccountCardAsync can call
        // them from any thread.
        void Progress(string text) => Dispatcher.Invoke(() => feedback.Text = text);
        void ActiveTerminal(Func<bool> cancel) => Dispatcher.Invoke(
            delegate
            {
                cancelTerminal = cancel;
                Validate();
            });
        // Looks up the draft request's allocation for an invoice by its number, falling back to a
        // zero allocation.
        AccountAllocation Row(AccountInvoice x) => draft?.Request.Allocations.FirstOrDefault(a => a.Invoice.Number == x.Number) ?? new AccountAllocation(x, 0, 0);
        decimal Total() => allocations.Sum(x => x.Payment);
        // Tendered money is taken from the selected total, with a floor of zero. For example, a
        // total of 100 with 120 in cash gives max(0, -20) = 0, and the 20 appears as change.
        decimal Remaining() => Math.Max(0, Total() - (draft?.Request.CashReceived ?? 0) - (draft?.Request.CheckReceived ?? 0) - (draft?.Request.Electronic ?? 0));
        // The prompt defaults to the current total and caps it at 9999999.99.
        // AccountPayments.Allocate then replaces every row with the new split.
        async void Enter()
        {
            if (busy || draft != null) return;
            var value = await ReadNumber(
                "Amount to apply",
                PosNumericMode.Price,
                account.Name,
                Total(),
                0,
                true,
                9999999.99m);
            if (value == null) return;
            var result = AccountPayments.Allocate(account, value.Value);
            allocations.Clear(); allocations.AddRange(result);
            Validate();
        }
        // Rebuilds every invoice row and recomputes the summary and the enabled states. It is
        // called after every change.
        void Validate()
        {
            rows.Children.Clear();
            foreach (var (x, index) in allocations.Select((value, index) => (value, index)))
            {
                var row = Ui.Grid("58", "42,*,110,110,110", 8, -1);
                // Ticking a row pays its full outstanding amount and unticking pays zero. x and
                // index come from this rebuild, and the call to Validate refreshes them.
                var box = new CheckBox { IsChecked = x.Payment > 0, IsEnabled = draft == null, VerticalAlignment = VerticalAlignment.Center }; box.Click += delegate { if (draft == null) { allocations[index] = x with { Payment = box.IsChecked == true ? x.Invoice.Outstanding : 0 }; Validate(); } }; Ui.Put(row, box, 0, 0);
                var date = Ui.Text(x.Invoice.Number + "\n" + x.Invoice.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 16, true, "Ink"); Ui.Put(row, date, 0, 1);
                var original = Ui.Text("$" + x.Invoice.Original.ToString("0.00"), 16, false, "Ink"); original.TextAlignment = TextAlignment.Right; Ui.Put(row, original, 0, 2);
                var outstanding = Ui.Text("$" + x.Invoice.Outstanding.ToString("0.00"), 16, false, "Ink"); outstanding.TextAlignment = TextAlignment.Right; Ui.Put(row, outstanding, 0, 3);
                var payment = Ui.Text("$" + x.Payment.ToString("0.00"), 18, true, "Ink"); payment.TextAlignment = TextAlignment.Right; Ui.Put(row, payment, 0, 4);
                rows.Children.Add(new Border { Child = row, Background = Ui.Brush(index % 2 == 0 ? "#12283B" : "#0C2032"), Margin = new Thickness(0, 0, 0, 3) });
            }
            summary.Text = "Selected $" + Total().ToString("0.00") + "     ·     Remaining $" + Remaining().ToString("0.00") + (draft == null ? "" : "\nCash $" + draft.Request.CashReceived.ToString("0.00") + "   Check $" + draft.Request.CheckReceived.ToString("0.00") + "   Cards $" + draft.Request.Electronic.ToString("0.00") + (draft.Request.Change > 0 ? "   Change $" + draft.Request.Change.ToString("0.00") : ""));
            selection.IsEnabled = draft == null && !busy;
            // Tender buttons need a positive selected total and no operation in progress.
            foreach (var method in methodButtons) method.IsEnabled = !busy && Total() > 0;
            // While busy, Close stays enabled only when a terminal cancel is available, so it then
            // acts as a cancel button.
            done.IsEnabled = !closed && (!busy || cancelTerminal != null);
            done.Content = cancelTerminal == null ? (draft == null ? "Close" : "Save & close") : "Cancel PINPAD";
        }
        async Task Tender(TenderKind kind)
        {
            JalreraPaymentOperation? previous;
            decimal value;
            if (busy || closed || Total() <= 0) return;
            // If a card operation is still pending or awaiting the host, the same method re-checks
            // it for its original amount instead of asking for a new one; another method asks.
            previous = draft?.Operations.LastOrDefault(x => x.Kind == kind && (x.State == JalreraPaymentState.Pending || x.State == JalreraPaymentState.Pending));
            if (previous != null) value = previous.Amount;
            else
            {
                // Cash may exceed the remaining amount so that change can be given, while other
                // methods are capped at it. With 40 remaining, a card accepts at most 40, but 50
                // in cash is allowed.
                decimal? maybe = await ReadNumber(
                    TenderCheckout.Caption(kind),
                    PosNumericMode.Price,
                    "Remaining $" + Remaining().ToString("0.00"),
                    Remaining(),
                    0,
                    false,
                    kind == TenderKind.Cash ? 9999999.99m : Remaining());
                // A null value from ReadNumber means the prompt was cancelled, so no tender is
                // made.
                if (maybe is not { } parsed) return;
                value = parsed;
            }
            if (value <= 0) return;
            busy = true;
            Validate();
            try
            {
                // The first tender builds a request from rows with a positive payment. Later
                // tenders add to the draft's existing request.
                var request = draft?.Request ?? _cart.NewAccountPaymentRequest(account, allocations.Where(x => x.Payment > 0).ToArray());
                if (kind is TenderKind.Cash or TenderKind.Check)
                    draft = await _cart.AddAccountTenderAsync(draft, request, kind, value);
                else
                {
                    // Confirmation is asked only for a new operation, since a re-check of a
                    // pending one skips it. The answer is passed to AddAccountCardAsync as the
                    // external flag.
                    var external = previous == null && await ConfirmInMain("External " + TenderCheckout.Caption(kind), "Confirm only after the external terminal approves $" + value.ToString("0.00") + ".", "Payment approved");
                    using CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    var result = await _cart.AddAccountCardAsync(draft, request, kind, value, external, Progress, ActiveTerminal, source.Token);
                    (draft, _) = result;
                }
                // The payment completes only when nothing remains and no operation is still
                // pending. Otherwise the dialog stays open for another tender.
                if (Remaining() == 0 && !draft.Operations.Any(x => x.State == JalreraPaymentState.Pending || x.State == JalreraPaymentState.Pending))
                {
                    var record = await _cart.CompleteAccountPaymentAsync(draft, clientId);
                    // The record is set before Close, so the Closed handler's
                    // TrySetResult(null) is then a no-op.
                    closed = true;
                    answer.TrySetResult(record);
                    frame.Dialog.Close();
                }
                else feedback.Text = draft.Operations.Any(x => x.State == JalreraPaymentState.Pending || x.State == JalreraPaymentState.Pending) ? "Payment not confirmed · Use the same method to check it." : "Payment saved. Choose a method for the remaining balance.";
            }
            catch (Exception error) { feedback.Text = UserFacingMessages.Text(error.Message); }
            finally
            {
                // The terminal cancel is cleared and busy is reset even after a failure. Validate
                // is skipped once the dialog has closed.
                cancelTerminal = null;
                busy = false;
                if (!closed) Validate();
            }
        }

        // While busy, this only asks the terminal to cancel. Otherwise it discards a draft that
        // holds no money and closes with a null result.
        async void CloseWithSave()
        {
            if (busy) { cancelTerminal?.Invoke(); return; }
            if (closed) return;
            if (draft is not null && draft.Request.CashReceived == 0 && draft.Request.CheckReceived == 0 && draft.Request.Electronic == 0)
                await _cart.DiscardEmptyAccountPaymentAsync(draft);
            // closed is set before Close, so the later TrySetResult(null) calls, here and in the
            // Closed handler, find the task unresolved only if no record was set.
            closed = true;
            frame.Dialog.Close();
            answer.TrySetResult(null);
        }
        frame.Content.Children.Add(selection);
        frame.Content.Children.Add(PosDialogsCommon.Facility("PAYMENT", cash, cards, check, chargeCustomer, giftCard));
        frame.Space();
        frame.Panel.Children.Add(Ui.PriorityText("Invoice selection", "SELECT INVOICES AND OPEN THEIR NOTES ONLY WHEN REQUIRED"));
        // The header uses the same column widths as each invoice row, so the labels line up with
        // the row cells.
        frame.Panel.Children.Add(Ui.Grid("58", "42,*,110,110,110", 8).With(0, Ui.Text("PAY", 16, true), 1, Ui.Text("Check #", 16, true), 2, Ui.Text("Original", 16, true), 3, Ui.Text("Past due", 16, true), 4, Ui.Text("Payment", 16, true)));
        frame.Panel.Children.Add(new Border { BorderBrush = Ui.Brush("#2A4358"), BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 3, 0, 0) });
        var scroll = new ScrollViewer { Height = 245, Margin = new Thickness(0, 4, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows };
        frame.Panel.Children.Add(scroll);
        frame.Panel.Children.Add(summary);
        frame.Panel.Children.Add(feedback);
        // The Close command goes through CloseWithSave, so an empty draft is discarded and a
        // running terminal operation is asked to cancel.
        frame.Dialog.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, delegate { CloseWithSave(); }));
        frame.Dialog.Loaded += delegate { Validate(); };
        // Covers closes that bypass CloseWithSave, and resolves with null if nothing was set
        // earlier.
        frame.Dialog.Closed += delegate { closed = true; answer.TrySetResult(null); };
        frame.Dialog.ShowDialog();
        return answer.Task;
    }
}
