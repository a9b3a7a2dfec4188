/*
 * Lets a cashier choose how much of a customer account's outstanding invoices to pay, then
 * collects that total through one or more tenders and records the payment. Invoice allocations
 * live in a list ordered by date then number, shown ten rows per page, and are edited by checkbox,
 * per-row amount, whole-amount allocation, select all or clear. The first tender begins a stored
 * draft, and from then on the selection is locked. Cash and check amounts are added to the draft
 * and saved through the store, while other tenders go to the card callback, whose terminal
 * progress a 300 ms timer shows. Once nothing remains and no operation is pending or uncertain,
 * the payment is recorded, Answer resolves with the record and the page dismisses; closing any
 * other way resolves it with null.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

sealed class AccountPaymentPage : PosModalView
{
    /// <summary>
    /// Resolved exactly once: by Complete with the record, or by Close or OnClosed with null, and
    /// TrySetResult makes any later attempt a no-op. Continuations run asynchronously, so code
    /// awaiting Answer does not resume inside this page's handler.
    /// </summary>
    readonly TaskCompletionSource<AccountPaymentRecord?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CustomerAccount account; readonly SqliteSaleStore store; readonly string client;
    /// <summary>
    /// Builds the payment request from the allocations with a nonzero payment, called once when the
    /// first draft is begun.
    /// </summary>
    readonly Func<IReadOnlyList<AccountAllocation>, AccountPaymentRequest> create;
    /// <summary>
    /// Handles every tender other than cash and check: it receives the current draft, the kind, the
    /// amount and this page, and returns the updated draft.
    /// </summary>
    readonly Func<AccountPaymentDraft, TenderKind, decimal, AccountPaymentPage,
        Task<AccountPaymentDraft>> card;
    readonly List<AccountAllocation> allocations;
    readonly VerticalStackLayout rows = new() { Spacing = 4 };
    readonly Label summary, feedback, paging;
    readonly Grid actions, selection; readonly PosButton previous, next, recover, close;
    readonly IDispatcherTimer progress;
    /// <summary>
    /// draft stays null until the first tender, unless a saved draft was passed in to resume; while
    /// it is set, the invoice selection cannot change.
    /// </summary>
    AccountPaymentDraft? draft; JalreraTerminalClient? terminal;
    /// <summary>
    /// busy covers a running tender or completion, child covers an open amount dialog, closing is
    /// set once Answer is being resolved, and page is the zero-based index of the ten-row page.
    /// </summary>
    bool busy, child, closing; int page;

    public AccountPaymentPage(CustomerAccount account, SqliteSaleStore store, string client,
        Func<IReadOnlyList<AccountAllocation>, AccountPaymentRequest> create,
        Func<AccountPaymentDraft, TenderKind, decimal, AccountPaymentPage,
            Task<AccountPaymentDraft>> card,
        PosTenderVisibility visibility, AccountPaymentDraft? resume = null)
    {
        this.account = account; this.store = store; this.client = client; this.create = create;
        this.card = card; draft = resume;
        // Each invoice reuses the resumed draft's allocation with the same invoice number,
        // otherwise starting at zero payment and zero discount. Example: invoices B and A both on
        // the 3rd and C on the 1st come out as C, A, B, with ties broken by ordinal number order.
        allocations = account.Invoices.OrderBy(x => x.Date).ThenBy(x => x.Number,
            StringComparer.Ordinal).Select(x => resume?.Request.Allocations.FirstOrDefault(
            a => a.Invoice.Number == x.Number) ?? new AccountAllocation(x, 0, 0)).ToList();

        Grid shell = new() { Padding = 22, RowSpacing = 12 };
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Star));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        shell.RowDefinitions.Add(new(GridLength.Auto));
        Grid head = new(); head.ColumnDefinitions.Add(new(GridLength.Star));
        head.ColumnDefinitions.Add(new(GridLength.Auto)); head.Add(PosTheme.Text(
            "Pay Account", 27, "#FFFFFF", true));
        head.Add(PosTheme.Text("CUSTOMER #" + account.CustomerId, 15, "#AEC9DE"), 1, 0);
        shell.Add(head);
        shell.Add(PosTheme.Text(account.Name + "\nBalance $" + M(account.Balance)
            + "   ·   " + account.Invoices.Count + " outstanding invoices", 18, "#AEC9DE"),0,1);

        selection = new() { ColumnSpacing = 8 };
        selection.ColumnDefinitions.Add(new(GridLength.Star));
        selection.ColumnDefinitions.Add(new(GridLength.Star));
        selection.ColumnDefinitions.Add(new(GridLength.Star));
        selection.Add(new PosButton("Add amount", "blue", null, 17, () => _ = Allocate())
            { HeightRequest = 48 });
        selection.Add(new PosButton("Select all", "slate", null, 17, SelectAll)
            { HeightRequest = 48 }, 1, 0);
        selection.Add(new PosButton("Clear selection", "slate", null, 16, ClearSelection)
            { HeightRequest = 48 }, 2, 0);
        shell.Add(selection, 0, 2);

        Grid hit = new() { RowSpacing = 6 }; hit.RowDefinitions.Add(new(GridLength.Auto));
        hit.RowDefinitions.Add(new(GridLength.Star));
        Grid header = InvoiceGrid(true);
        string[] headers = ["", "INVOICE", "DATE", "TOTAL", "DUE", "PAY", "DISCOUNT", "AMOUNT"];
        for (int i = 0; i < headers.Length; i++)
        {
            Label l = PosTheme.Text(headers[i], 11, "#AEC9DE", true);
            if (i >= 3) l.HorizontalTextAlignment = TextAlignment.End;
            header.Add(l, i, 0);
        }
        hit.Add(header);
        hit.Add(new ScrollView { Content = rows, Orientation = ScrollOrientation.Vertical,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never }, 0, 1);
        shell.Add(hit, 0, 3);

        Grid pager = new() { ColumnSpacing = 8 };
        pager.ColumnDefinitions.Add(new(GridLength.Auto));
        pager.ColumnDefinitions.Add(new(GridLength.Star));
        pager.ColumnDefinitions.Add(new(GridLength.Auto));
        previous = new("Previous", "slate", null, 16, Previous) { WidthRequest = 120, HeightRequest = 44 };
        next = new("Next", "slate", null, 16, Next) { WidthRequest = 120, HeightRequest = 44 };
        paging = PosTheme.Text("", 14, "#AEC9DE");
        paging.HorizontalTextAlignment = TextAlignment.Center;
        pager.Add(previous); pager.Add(paging, 1, 0); pager.Add(next, 2, 0);
        shell.Add(pager, 0, 4);
        summary = PosTheme.Text("", 20, "#FFFFFF", true);
        shell.Add(summary, 0, 5);

        actions = new() { ColumnSpacing = 8 };
        // Tender buttons follow this fixed order and skip hidden kinds, each taking the next star
        // column, so there are as many columns as visible tenders.
        foreach (TenderKind kind in new[] { TenderKind.Cash, TenderKind.Credit,
            TenderKind.Debit, TenderKind.Gift, TenderKind.Check }.Where(
            k => !visibility.Hidden(k)))
        {
            actions.ColumnDefinitions.Add(new(GridLength.Star));
            actions.Add(new PosButton(TenderCheckout.Caption(kind),
                kind == TenderKind.Cash ? "green" : kind == TenderKind.Check ? "gold" : "blue",
                    kind == TenderKind.Cash ? "cash" : kind == TenderKind.Check ? "check" : "card",
                    18, () => _ = Receive(kind), true) { HeightRequest = 58 },
                actions.ColumnDefinitions.Count - 1, 0);
        }
        shell.Add(actions, 0, 6);

        Grid foot = new() { ColumnSpacing = 10 };
        foot.ColumnDefinitions.Add(new(GridLength.Star));
        foot.ColumnDefinitions.Add(new(GridLength.Auto));
        foot.ColumnDefinitions.Add(new(GridLength.Auto));
        feedback = PosTheme.Text(resume is null
            ? "Select invoices or enter an amount, then choose how the customer will pay."
            : "Saved payment restored. Continue with the remaining balance.", 15, "#AEC9DE");
        foot.Add(feedback);
        recover = new("Check payment", "purple", null, 17, () => _ = Recover())
            { WidthRequest = 165, HeightRequest = 50 };
        foot.Add(recover, 1, 0);
        close = new("Close", "red", null, 18, () => _ = Close()) { WidthRequest = 150, HeightRequest = 50 };
        foot.Add(close, 2, 0);
        shell.Add(foot, 0, 7);

        progress = Dispatcher.CreateTimer();
        progress.Interval = TimeSpan.FromMilliseconds(300);
        // Polls only while a terminal is attached: the message goes to the feedback line and Close
        // becomes Cancel, enabled only when the terminal allows it. A failure reading progress
        // disables the button.
        progress.Tick += (_, _) =>
        {
            if (terminal is null) return;
            try
            {
                JalreraProgress value = terminal.Progress;
                Report(value.Message);
                close.IsEnabled = value.CanCancel;
                close.Caption = "Cancel";
            }
            catch
            {
                close.IsEnabled = false;
            }
        };
        // Update fills the first page and sets every button state before the page is shown.
        SetCard(shell, 1120, 790, true);
        Update();
    }

    public Task<AccountPaymentRecord?> Answer { get => answer.Task; }
    static string M(decimal value) => value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    decimal Applied => allocations.Sum(x => x.Payment);
    /// <summary>
    /// Clamped at zero so an overpayment shows nothing left. Example: 150 applied, 100 cash and 60
    /// by card gives -10, shown as 0.
    /// </summary>
    decimal Remaining => Math.Max(0, Applied - (draft?.Request.CashReceived ?? 0)
        - (draft?.Request.CheckReceived ?? 0) - (draft?.Request.Electronic ?? 0));
    bool CanSelect { get => !busy && !child && draft is null; }

    static Grid InvoiceGrid(bool header = false)
    {
        // The header variant adds 24 to the right padding; rows and header share these columns, 40
        // for the checkbox and seven star columns for the values.
        Grid grid = new() { Padding = new(6, 8, 6 + (header ? 24 : 0), 8), ColumnSpacing = 7 };
        grid.ColumnDefinitions.Add(new(40));
        grid.ColumnDefinitions.Add(new(new GridLength(1.3, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(new GridLength(1.1, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new(GridLength.Star));
        grid.ColumnDefinitions.Add(new(GridLength.Star));
        grid.ColumnDefinitions.Add(new(GridLength.Star));
        grid.ColumnDefinitions.Add(new(GridLength.Star));
        grid.ColumnDefinitions.Add(new(GridLength.Star));
        return grid;
    }

    public void Report(string text) => feedback.Text = text;

    /// <summary>
    /// Returns true only when the operator picks "Payment approved"; Cancel or any other answer
    /// gives false.
    /// </summary>
    public async Task<bool> ConfirmExternalAsync(TenderKind kind, decimal amount)
    {
        PosChoiceDialog question = new("External " + TenderCheckout.Caption(kind),
            "Confirm only after the external terminal approves $" + M(amount) + ".",
            ["Payment approved"], "Cancel");
        await ShowChildDialogAsync(question);
        return await question.Answer == "Payment approved";
    }

    /// <summary>
    /// Attaching starts progress polling; detaching stops it and restores the Close caption.
    /// Receive always detaches in its finally block.
    /// </summary>
    public void AttachTerminal(JalreraTerminalClient? value)
    {
        terminal = value;
        if (value is null) { progress.Stop(); close.Caption = "Close"; } else progress.Start();
    }

    /// <summary>
    /// child stays true for the dialog's whole life, so selection and tender buttons stay off, and
    /// the finally block resets it even if the dialog throws. Entries are capped at 99999.99.
    /// </summary>
    async Task<decimal?> Amount(string title, decimal initial)
    {
        child = true;
        try
        {
            var dialog = new NumericEntryDialog(title, initial, PosNumericMode.Price, false, 0, title,
                false, 99999.99m);
            await ShowChildDialogAsync(dialog);
            return await dialog.Answer;
        }
        finally { child = false; }
    }

    async Task<decimal?> TenderAmount(TenderKind kind)
    {
        child = true;
        try
        {
            // The entry dialog is prefilled with the remaining balance; Remaining is passed a
            // second time only for non-cash tenders, with Applied as the last argument.
            var dialog = new PaymentEntryDialog(kind, Remaining, null, false, null,
                kind == TenderKind.Cash ? null : (decimal?)Remaining, false, null, null, false,
                Applied);
            await ShowChildDialogAsync(dialog);
            return await dialog.Answer;
        }
        finally { child = false; }
    }

    async Task Allocate()
    {
        if (!CanSelect) return;
        // The prompt starts at the total currently applied. AccountPayments.Allocate replaces the
        // whole list, and if it throws, the message is shown and the list is left as it was.
        decimal? amount = await Amount("Amount to apply · oldest invoices first", Applied);
        if (amount is null) return;
        try
        {
            var applied = AccountPayments.Allocate(account, amount.Value);
            allocations.Clear(); allocations.AddRange(applied); Update();
        }
        catch (Exception error) { Report(error.Message); }
    }

    async Task Edit(int index)
    {
        if (!CanSelect) return;
        AccountAllocation current = allocations[index];
        decimal? amount = await Amount("Payment · " + current.Invoice.Number, current.Payment);
        if (amount is null) return;
        // A payment may not exceed the outstanding balance less the row's existing discount, which
        // is kept. Example: 200 outstanding with a 5 discount rejects 196 and accepts 195.
        if (amount > current.Invoice.Outstanding - current.Discount)
        {
            Report("The payment exceeds this invoice's balance."); return;
        }
        allocations[index] = current with { Payment = amount.Value };
        Update();
    }

    void Update()
    {
        rows.Clear();
        // Renders only the current page. Example: with 23 allocations on page 2, rows start at 20
        // with a count of min(10, 3) = 3, giving 20, 21 and 22; the Max keeps the count from going
        // negative.
        foreach (int i in Enumerable.Range(page * 10, Math.Min(10, Math.Max(0, allocations.Count - page * 10))))
        {
            AccountAllocation a = allocations[i];
            Grid grid = InvoiceGrid();
            grid.BackgroundColor = PosTheme.C(i % 2 == 0 ? "#12283B" : "#0C2032");
            CheckBox check = new() { IsChecked = a.Payment > 0, IsEnabled = CanSelect,
                Color = PosTheme.C("#58A6FF") };
            // Checking a row pays its full outstanding amount with no discount, and unchecking
            // zeroes both; each change rebuilds the rows so the totals follow.
            check.CheckedChanged += (_, e) =>
            {
                if (!CanSelect) return;
                allocations[i] = new AccountAllocation(a.Invoice, e.Value
                    ? a.Invoice.Outstanding : 0, 0);
                Update();
            };
            grid.Add(check);
            string[] values = { a.Invoice.Number, a.Invoice.Date.ToString("MM/dd/yyyy"),
                M(a.Invoice.Original), M(a.Invoice.Outstanding), M(a.Payment), M(a.Discount),
                M(a.Payment + a.Discount) };
            for (int c = 0; c < values.Length; c++)
            {
                // Values shift one column right past the checkbox. The payment is shown as a
                // button that opens Edit for the row, the outstanding amount is shown in bold
                // white, and amounts from the total onward are right-aligned to match the headers.
                if (c == 4)
                    grid.Add(new PosButton(values[c], "slate", null, 16, () => _ = Edit(i))
                        { HeightRequest = 42, IsEnabled = CanSelect }, c + 1, 0);
                else
                {
                    Label label = PosTheme.Text(values[c], 15, c == 3 ? "#FFFFFF" : "#C5D8E7",
                        c == 3); label.VerticalOptions = LayoutOptions.Center;
                    if (c >= 2) label.HorizontalTextAlignment = TextAlignment.End;
                    grid.Add(label, c + 1, 0);
                }
            }
            rows.Add(grid);
        }
        summary.Text = "Selected $" + M(Applied) + "     ·     Remaining $" + M(Remaining)
            + (draft is null ? "" : "\nCash $" + M(draft.Request.CashReceived)
            + "   Check $" + M(draft.Request.CheckReceived)
            + "   Cards $" + M(draft.Request.Electronic)
            + (draft.Request.Change > 0 ? "   Change $" + M(draft.Request.Change) : ""));
        // A pending or uncertain operation blocks further tenders and shows the recover button
        // until it is resolved.
        bool unresolved = draft?.Operations.Any(x => x.State is JalreraPaymentState.Pending
            or JalreraPaymentState.Uncertain)==true;
        selection.IsEnabled = CanSelect;
        actions.IsEnabled = !busy && !child && Applied>0 && !unresolved;
        previous.IsEnabled = !busy && page>0;
        next.IsEnabled = !busy && (page+1)*10<allocations.Count;
        // Example: 23 allocations on page index 2 show "21–23 of 23 · Page 3"; with no allocations
        // the text reads "0–0 of 0 · Page 1".
        paging.Text = $"{Math.Min(page * 10 + 1, allocations.Count)}–{Math.Min((page + 1) * 10, allocations.Count)}" +
            $" of {allocations.Count} · Page {page + 1}";
        // && binds tighter than ||: the button is shown for an unresolved operation, or when a
        // draft exists that is fully covered but not yet recorded.
        recover.IsVisible = unresolved || draft is not null
            && Remaining == 0;
        recover.IsEnabled = !busy;
        close.IsEnabled=!busy;
        // While a terminal is attached, the progress timer overwrites this with Cancel.
        close.Caption = draft is null ? "Close" : "Save & close";
    }

    async Task Receive(TenderKind kind, bool recovering = false)
    {
        if (busy || child || closing || Applied <= 0) return;
        // Recovery replays the amount of the latest pending or uncertain operation instead of
        // asking again; Recover calls this only when such an operation exists.
        decimal? amount = recovering ? draft!.Operations.Last(x => x.State is
            JalreraPaymentState.Pending or JalreraPaymentState.Uncertain).Amount
            : await TenderAmount(kind);
        if (amount is null or <= 0) return;
        // A non-cash amount must fit the remaining balance, while cash may exceed it and produce
        // change; recovery skips this check.
        if (!recovering && kind != TenderKind.Cash && amount > Remaining)
        { Report("Enter an amount within the remaining balance."); return; }
        busy = true; Update();
        try
        {
            // The draft is created once, off the UI thread, from the nonzero allocations. Since
            // CanSelect is false from then on, the allocations stay frozen.
            draft ??= await Task.Run(() => store.BeginAccountDraft(create(
                allocations.Where(x => x.Payment > 0).ToArray())));
            if (kind is TenderKind.Cash or TenderKind.Check)
            {
                AccountPaymentDraft nextDraft = draft with { Request = kind == TenderKind.Cash
                        ? draft.Request with { CashReceived =
                            draft.Request.CashReceived + amount.Value }
                        : draft.Request with { CheckReceived =
                            draft.Request.CheckReceived + amount.Value } };
                // The store receives the old and the new draft, and what it returns becomes the
                // current draft.
                draft = await Task.Run(() => store.SaveAccountDraft(draft, nextDraft));
            }
            else draft = await card(draft, kind, amount.Value, this);
            // Finishes only when nothing remains and no operation is still pending or uncertain;
            // otherwise a cash or check tender leaves the page waiting for another method.
            if (Remaining == 0 && !draft.Operations.Any(x =>
                x.State is JalreraPaymentState.Pending or JalreraPaymentState.Uncertain))
                await Complete();
            else if (kind is TenderKind.Cash or TenderKind.Check)
                Report("Payment saved. Choose a method for the remaining balance.");
        }
        catch (Exception error)
        {
            // After a failure, the stored draft is reloaded so the page shows what was kept; if
            // the read fails or returns null, the current draft stays.
            try { draft = await Task.Run(store.ReadAccountDraft) ?? draft; }
            catch { }
            Report(error.Message);
        }
        finally { AttachTerminal(null); busy = false; if (!closing) Update(); }
    }

    async Task Recover()
    {
        // Retries the latest unresolved operation with its own kind. Otherwise, if the draft is
        // fully covered, it retries recording, as after a failed Complete.
        if (draft?.Operations.LastOrDefault(x => x.State is JalreraPaymentState.Pending
            or JalreraPaymentState.Uncertain) is { } pending)
            await Receive(pending.Kind, true);
        else if (!busy && draft is not null && Remaining == 0) {
            busy = true; Update();
            try { await Complete(); } catch (Exception error) { Report(error.Message); }
            finally { busy = false; if (!closing) Update(); }
        }
    }

    void SelectAll()
    {
        if (!CanSelect) return;
        // Pays every invoice in full and clears all discounts.
        for (int i=0;i<allocations.Count;i++) allocations[i]=new(
            allocations[i].Invoice, allocations[i].Invoice.Outstanding, 0);
        Update();
    }

    void ClearSelection()
    {
        if (!CanSelect) return;
        for (int i=0;i<allocations.Count;i++) allocations[i]=new(allocations[i].Invoice, 0, 0);
        Update();
    }
    /// <summary>
    /// Paging is blocked while busy and stays in range, using the same tests Update uses to enable
    /// the buttons.
    /// </summary>
    void Previous() { if(!busy && page>0) { page--; Update(); } }
    void Next() { if(!busy && (page+1)*10<allocations.Count) { page++; Update(); } }
    async Task Complete()
    {
        // If recording throws, the page stays open and Answer is left unresolved. On success,
        // closing is set before dismissing so OnClosed does not resolve with null, and sync starts
        // afterwards.
        AccountPaymentRecord result=await Task.Run(()=>store.RecordAccountPayment(
            draft!.Request,client));
        closing = true; progress.Stop(); answer.TrySetResult(result); await DismissAsync();
        SyncProcessManager.Start(false);
    }
    async Task Close()
    {
        // While a tender is running, Close only asks an attached terminal to cancel before the
        // card step; with no terminal it does nothing.
        if (busy) { terminal?.RequestCancelBeforeCard(); return; }
        if (child || closing) return;
        // A draft with no money taken and no unresolved operation is discarded by its operation
        // id; any other draft stays stored, matching the "Save & close" caption.
        if (draft is not null && draft.Request.CashReceived==0 && draft.Request.CheckReceived==0
            && draft.Request.Electronic==0 && !draft.Operations.Any(x=>x.State is
            JalreraPaymentState.Pending or JalreraPaymentState.Uncertain))
            await Task.Run(()=>store.DiscardEmptyAccountDraft(draft.Request.OperationId));
        // closing is set before dismissing so OnClosed leaves Answer alone, and the null result
        // follows here.
        closing = true; progress.Stop(); await DismissAsync(); answer.TrySetResult(null);
    }
    protected override void OnClosed()
    {
        // Covers closes not made through Close or Complete by resolving Answer with null so the
        // caller is not left waiting, and always stops the timer.
        if (!closing) answer.TrySetResult(null);
        closing = true; progress.Stop(); base.OnClosed();
    }
}
