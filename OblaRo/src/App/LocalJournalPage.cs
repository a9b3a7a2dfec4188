/*
 * Shows one calendar day of a station's saved sales in a selectable list, with read-only views of
 * tickets, kitchen tickets, the register report, account receipts and cancellation receipts.
 * LoadDay fills the shared fields (sales, audit, cashOut, accounts, paidOuts,
 * cancellationReceipts, readSucceeded) that every Show method reads afterwards. The busy flag lets
 * only one load or view run at a time, and closed stops any control updates once the page is
 * dismissed. Extra capabilities come from type tests of the store against optional interfaces. A
 * print delegate left null removes printing from the dialog it would feed.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using OblaRo.Core;
using System.Globalization;

namespace OblaRo.App;

/// <summary>Shows a day's saved ticket and return history with optional
/// reprints. Never alters saved sale data.</summary>
internal sealed class LocalJournalPage : PosModalView
{
    /// <summary>
    /// Title and Detail are bound by name in the item template, so renaming these properties
    /// silently breaks the list text.
    /// </summary>
    private sealed record Row(SaleSnapshot Sale, string Title, string Detail);
    private IReadOnlyList<CashOutRecord>? cashOut;

    private readonly ICompletedSaleReader store;
    private readonly int station, cashier;
    private readonly bool practice, registerReport;
    /// <summary>
    /// Starts at today; EnableActions stops navigation past today, so day is never later than the
    /// current date.
    /// </summary>
    private DateTime day = DateTime.Today;
    private readonly bool commercial;
    private readonly Func<string, string, string, Task<string>>? print;
    private readonly Func<CommercialSalePosting, Task<string>>? printKitchen;
    private readonly Func<ReceiptDocument, Task<string>>? printDocument;
    private readonly Func<Guid, Task<string>>? printSale;
    private readonly string? targetId;
    private readonly CollectionView list;
    private readonly Label date, message;
    private readonly PosButton previous, next, ticket, report, accountTickets, kitchen, cancellations;
    private IReadOnlyList<SaleAuditEvent> audit = [];
    /// <summary>
    /// Every action checks busy on entry and clears it in finally; closed is set once in OnClosed
    /// and checked after each await.
    /// </summary>
    private bool busy, closed;
    /// <summary>
    /// True only after a full LoadDay completes; the report, account receipts and cancellation
    /// buttons stay disabled until then.
    /// </summary>
    private bool readSucceeded;
    private IReadOnlyList<ReceiptDocument> cancellationReceipts = [];
    private IReadOnlyList<SaleSnapshot> sales = [];
    private IReadOnlyList<AccountPaymentRecord> accounts = [];
    private IReadOnlyList<PaidOutRecord> paidOuts = [];

    public LocalJournalPage(ICompletedSaleReader store, int station, int cashier,
        bool practice, bool registerReport, bool commercial = false,
        Func<string, string, string, Task<string>>? print = null,
        string? targetId = null, Func<CommercialSalePosting, Task<string>>? printKitchen = null,
        Func<ReceiptDocument, Task<string>>? printDocument = null,
        Func<Guid, Task<string>>? printSale = null)
    {
        this.store = store; this.station = station; this.cashier = cashier;
        this.practice = practice; this.registerReport = registerReport;
        this.commercial = commercial; this.print = print; this.printKitchen = printKitchen; this.printDocument = printDocument; this.printSale = printSale; this.targetId = targetId;
        // The five rows hold the title, the day navigator, the status message, the list (which
        // takes the remaining height) and the action buttons.
        var panel = new Grid { Padding = 24, RowSpacing = 13, RowDefinitions =
        { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) } };
        // commercial takes precedence over practice, so a commercial report page reads "Station
        // daily report" and a practice ticket page reads "Practice tickets".
        panel.Add(PosTheme.Text((commercial ? "Station " : practice ? "Practice " : "Local ") +
            (registerReport ? "daily report" : "tickets"), 26, "#FFFFFF", true));

        var nav = new Grid { ColumnSpacing = 8, ColumnDefinitions =
        { new(new GridLength(70)), new(GridLength.Star), new(new GridLength(70)) } };
        previous = new PosButton("◀", "gold", null, 21, () => LoadDay(-1), false) { HeightRequest = 54 };
        next = new PosButton("▶", "gold", null, 21, () => LoadDay(1), false) { HeightRequest = 54 };
        date = PosTheme.Text("", 22, "#FFFFFF", true); date.HorizontalTextAlignment = TextAlignment.Center;
        date.VerticalTextAlignment = TextAlignment.Center;
        nav.Add(previous); nav.Add(date, 1, 0); nav.Add(next, 2, 0); panel.Add(nav, 0, 1);

        message = PosTheme.Text("", 16, "#AEC9DE", false);
        panel.Add(message, 0, 2);

        list = new CollectionView { SelectionMode = SelectionMode.Single,
            VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var stack = new VerticalStackLayout { Padding = 14, Spacing = 6 };
            var title = PosTheme.Text("", 21, "#FFFFFF", true);
            title.SetBinding(Label.TextProperty, "Title");
            var detail = PosTheme.Text("", 15, "#AEC9DE", false);
            detail.SetBinding(Label.TextProperty, "Detail");
            stack.Add(title); stack.Add(detail);
            var border = new Border { Content = stack, Stroke = PosTheme.C("#36546D"),
                Margin = new Thickness(0, 0, 0, 6),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 } };
            var states = new VisualStateGroup { Name = "CommonStates" };
            foreach (var (name, background) in new[] { ("Normal", "#102A3E"), ("Selected", "#24587C") })
            {
                var state = new VisualState { Name = name }; state.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = PosTheme.C(background) });
                states.States.Add(state);
            }
            VisualStateManager.SetVisualStateGroups(border, [states]);
            return border;
        });
        panel.Add(list, 0, 3);

        // The kitchen column has zero width except in commercial ticket mode, and the account
        // column has zero width outside commercial mode, so hidden buttons take no space.
        var actions = new Grid { ColumnSpacing = 8, ColumnDefinitions =
        { new(GridLength.Star), new(commercial && !registerReport ? GridLength.Star : new GridLength(0)), new(commercial ? GridLength.Star : new GridLength(0)), new(GridLength.Star) } };
        ticket = new PosButton("View ticket", "purple", "receipt", 17, () => ShowTicket(), false)
            { HeightRequest = 58 };
        report = new PosButton("Register report", "blue", "receipt", 17, () => ShowReport(), false) { HeightRequest = 58 };
        // Column 0 holds the report button in report mode and the ticket button otherwise; only
        // one of the two is placed on the page.
        actions.Add(registerReport ?report:ticket);
        kitchen = new PosButton("Kitchen ticket","blue","receipt",17,() => ShowKitchen(),false) { HeightRequest = 58, IsVisible = commercial && !registerReport }; actions.Add(kitchen,1,0);
        accountTickets = new PosButton("Account receipts", "green", null, 17, () => ShowAccountReceipts(), false)
        { HeightRequest = 58, IsVisible = commercial }; actions.Add(accountTickets, 2, 0);
        actions.Add(new PosButton("Close", "red", null, 19, () => DismissAsync(), false)
        { HeightRequest = 58 }, 3, 0);
        actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        actions.RowSpacing = 8;
        // Placed on a second row spanning all four columns, and shown only in ticket mode when the
        // store can also read receipt documents.
        cancellations = new PosButton("Cancellation receipts", "orange", "receipt", 17,
            () => ShowCancellations(), true) { HeightRequest = 50, IsVisible = !registerReport && store is IReceiptDocumentStore };
        actions.Add(cancellations, 0, 1); Grid.SetColumnSpan(cancellations, 4);
        panel.Add(actions, 0, 4);
        list.SelectionChanged += (_, _) => EnableActions();
        SetCard(panel, 930, 730, false);
        // With nothing loaded and nothing selected, this first pass leaves the ticket, report and
        // list-dependent buttons disabled.
        EnableActions();
    }

    /// <summary>
    /// Offset 0 loads the current value of day, which is today when the page first opens.
    /// </summary>
    protected override void OnOpened() => LoadDay(0);
    protected override void OnClosed() => closed = true;

    private void EnableActions()
    {
        // Example: while today is shown, next is disabled; after one step back to yesterday it
        // becomes enabled.
        previous.IsEnabled = !busy; next.IsEnabled = !busy && day < DateTime.Today;
        ticket.IsEnabled = !busy && list.SelectedItem is Row;
        ticket.Opacity = ticket.IsEnabled ? 1 : .45;
        // A selected sale enables the kitchen button only when it contains kitchen items.
        kitchen.IsEnabled = !busy && list.SelectedItem is Row row && KitchenRoutes.HasItems(row.Sale);
        report.IsEnabled = !busy && readSucceeded;
        report.Opacity = report.IsEnabled ? 1 : .45;
        accountTickets.IsEnabled = !busy && readSucceeded && accounts.Count > 0;
        cancellations.IsEnabled = !busy && readSucceeded && cancellationReceipts.Count > 0;
    }

    private async Task LoadDay(int offset)
    {
        if (busy || closed) return;
        // The offset is applied only after the busy/closed guard, so rapid taps during a load do
        // not skip days.
        day = day.AddDays(offset);
        busy = true;
        // Clearing the previous day's results first means a failed read leaves an empty list and
        // disabled report actions rather than stale data under the new date.
        readSucceeded = false;
        list.SelectedItem = null;
        list.ItemsSource = null;
        sales = []; accounts = []; paidOuts = [];
        EnableActions();
        date.Text = day.ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture);
        message.Text = "Loading saved tickets…";
        // Both bounds fall on local midnight, so the reads cover exactly this day and end at the
        // next midnight.
        var from = new DateTimeOffset(day);
        var until = new DateTimeOffset(day.AddDays(1));
        try
        {
            // Storage reads stay off the UI thread.
            var saved = await Task.Run(() => registerReport || commercial
                ? store is IRegisterJournalReader journalReader
                    ? journalReader.ReadJournal(station, from, until)
                    : throw new InvalidOperationException("A consistent register journal is unavailable.")
                : new RegisterJournal(store.ReadCompleted(station, from, until), [], null));
            // Each await may finish after the page closes, so the result is dropped instead of
            // being written to dismissed controls.
            if (closed) return;
            sales = saved.Sales; audit = saved.Audit; cashOut = saved.CashOut;
            accounts = saved.AccountPayments ?? [];
            // A failure reading cancellation receipts also lands in the catch below and fails the
            // whole day's load.
            cancellationReceipts = store is IReceiptDocumentStore receipts
                ? await Task.Run(() => receipts.ReadCancellationReceipts(station, from, until))
                : [];
            if (closed) return;
            cancellations.Caption = $"Cancellation receipts ({cancellationReceipts.Count})";
            paidOuts = saved.PaidOuts ?? [];
            accountTickets.Caption = $"Account receipts ({accounts.Count})";
            // Invoice numbers are fetched in one batch for all of the day's sale ids; when no
            // reader is available, the null map makes each row fall back to the local reference.
            var invoices = commercial && store is ICommercialReceiptReader reader
                ? await Task.Run(() => reader.ReadInvoiceNumbers(sales.Select(x => x.Header.SaleId).ToArray()))
                : null;
            if (closed) return;
            // Example Title: a refund completed at 14:15:07 with a total of 12.5 reads "02:15:07
            // PM · Return · 12.50". An exception from CompletedSale.Read fails the whole list.
            list.ItemsSource = sales.Select(s =>
            {
                var sale = CompletedSale.Read(s);
                return new Row(s, $"{sale.CompletedAt.LocalDateTime:hh:mm:ss tt} · {(sale.IsRefund ? "Return" : "Sale")} · {sale.Totals.Total.ToString("0.00", CultureInfo.InvariantCulture)}",
                    (invoices?.GetValueOrDefault(s.Header.SaleId) ?? LocalReceipt.Reference(s.Header)) + $" · Cashier {s.Header.Cashier:000}");
            }).ToArray();
            // Commercial pages describe the station across all cashiers; other pages state that
            // only this cashier's local records are included.
            message.Text = commercial ? $"{sales.Count} ticket(s) · Station {station:00} · All cashiers" :
                $"{sales.Count} ticket(s) · Station {station:00} · Cashier {cashier:000} · " +
                "This cashier's local records only";
            readSucceeded = true;
        }
        catch (Exception)
        {
            // Any failure leaves readSucceeded false, so the report and receipt actions stay
            // disabled for this day.
            if (!closed) message.Text = "Saved tickets could not be read. Check the local Data folder. " +
                "Sale and payment amounts were preserved.";
        }
        finally
        {
            // Runs even after the early returns on close, so busy is never left set.
            busy = false;
            if (!closed) EnableActions();
        }
    }

    private async Task ShowTicket()
    {
        // Report mode has no ticket view, and the action needs a selected list row.
        if (busy || registerReport || closed || list.SelectedItem is not Row row) return;
        busy = true; EnableActions();
        try
        {
            // A posting is looked up only on commercial pages whose store keeps a commercial sale
            // journal; otherwise it stays null and nothing below depends on it.
            var posting = commercial && store is ICommercialSaleJournal journal
                ? await Task.Run(() => journal.ReadPosting(row.Sale.Header.SaleId))
                : null;
            bool queued = posting is not null && store is ICommercialSaleOutbox queue && await Task.Run(() => queue.IsCommercialSaleQueued(posting!.SaleId));
            var hasDetail = posting is not null && store is ICommercialDeferredDetails details && await Task.Run(() => details.HasDeferredDetails(posting!.SaleId));
            var hasReceipt = posting is not null && store is ICommercialDeferredReceipts receipts && await Task.Run(() => receipts.HasDeferredReceipt(posting!.SaleId));
            // The sale counts as offline when it is still queued or has deferred details or a
            // deferred receipt; this lets a sale reprint be offered before its posting completes.
            var offline = queued || hasDetail || hasReceipt;
            if (commercial && store is IReceiptDocumentStore saved)
            {
                // Saved documents of the Sale kind are excluded, and the rest are ordered by kind;
                // when any remain, they are shown instead of the formatted text.
                var printable = (await Task.Run(() => saved.ReadReceiptDocuments(row.Sale.Header.SaleId)))
                    .Where(x => x.Kind != ReceiptDocumentKind.Sale).OrderBy(x => x.Kind).ToArray();
                if (printable.Length > 0)
                {
                    // A sale reprint is offered only when printSale exists and the posting is
                    // Completed or the sale is offline.
                    await ShowChildDialogAsync(new PosSavedReceiptDialog(printable, printDocument!,
                        printSale is not null && (posting is { State: SalePostingState.Completed } || offline) ? () => printSale(row.Sale.Header.SaleId) : null));
                    return;
                }
            }
            var text = LocalReceipt.Format(row.Sale, practice, posting, true);
            // Printing uses the posting's own target and invoice, so it is offered only for a
            // Completed posting.
            await ShowChildDialogAsync(new PosTextReportPage("Ticket", text,
                print is null || posting?.State is not SalePostingState.Completed ? null :
                    () => print(posting.Receipt.TargetId, $"Receipt {posting.Receipt.Invoice}", text),
                "Print receipt"));
        }
        catch (Exception)
        {
            if (!closed) message.Text = "The saved ticket is inconsistent and cannot be displayed. " +
                "Its original record was preserved.";
        }
        finally
        {
            busy = false;
            if (!closed) EnableActions();
        }
    }

    private async Task ShowKitchen()
    {
        if (busy || closed || registerReport || list.SelectedItem is not Row row) return;
        busy = true; EnableActions();
        try
        {
            // The posting is read whenever the store keeps a journal; the kitchen print is offered
            // only when that posting is Completed and a kitchen printer delegate exists.
            var posting = store is ICommercialSaleJournal journal
                ? await Task.Run(() => journal.ReadPosting(row.Sale.Header.SaleId))
                : null;
            await ShowChildDialogAsync(new PosTextReportPage("Kitchen ticket", KitchenTicket.FormatAllPreviews(row.Sale),
                printKitchen is not null && posting?.State is SalePostingState.Completed
                    ? () => printKitchen(posting)
                    : null, "Print receipt"));
        }
        catch (Exception)
        {
            if (!closed) message.Text = "The saved kitchen ticket could not be read.";
        }
        finally { busy = false; if (!closed) EnableActions(); }
    }

    private async Task ShowCancellations()
    {
        if (busy || closed || cancellationReceipts.Count == 0) return;
        busy = true; EnableActions();
        try
        {
            // A blank query returns every receipt. Invoice matching ignores case, while the
            // cashier matches against the plain number, so "7" finds cashiers 7 and 17 but "007"
            // finds neither.
            var lookup = new PosLookupDialog<ReceiptDocument>("Cancellation receipts",
                "Receipt or cashier",
                (query, _) => Task.FromResult<IReadOnlyList<LookupItem<ReceiptDocument>>>(cancellationReceipts
                    .Where(x => string.IsNullOrWhiteSpace(query) || x.Invoice.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
                        x.Cashier.ToString().Contains(query.Trim(), StringComparison.Ordinal))
                    .Select(x => new LookupItem<ReceiptDocument>(x, $"{x.CreatedAt.LocalDateTime:hh:mm:ss tt} · {x.Invoice}",
                        $"Cancelled ${x.Total:0.00} · Cashier {x.Cashier:000}"))
                    .ToArray()),
                "Press Search to view saved cancellations. These records are not completed sales.",
                "View receipt", "green");
            await ShowChildDialogAsync(lookup);
            // A receipt view opens only when a non-null document comes back from the lookup.
            var document = await lookup.Answer;
            if (document is not null)
            {
                await ShowChildDialogAsync(new PosTextReportPage("Cancellation receipt",
                    ReceiptDocuments.DisplayText(document),
                    printDocument is null ? null : () => printDocument(document),
                    "Print receipt"));
            }
        }
        catch (Exception)
        {
            if (!closed) message.Text = "The cancellation receipt could not be displayed. Its saved record was preserved.";
        }
        finally { busy = false; if (!closed) EnableActions(); }
    }

    private async Task ShowReport()
    {
        // The report is built from the fields filled by the last successful LoadDay, so it needs
        // report mode and readSucceeded.
        if (busy || closed || !registerReport || !readSucceeded) return;
        busy = true; EnableActions();
        try
        {
            var text = LocalRegisterReport.Format(station, cashier, DateOnly.FromDateTime(day), sales,
                practice, audit, cashOut, commercial, accounts, paidOuts);
            // Printing is offered only on commercial pages that were given both a print target and
            // a print delegate.
            await ShowChildDialogAsync(new PosTextReportPage("Daily report", text, commercial && targetId is not null && print is not null
                    ? () => print(targetId, "Daily report", text) : null, "Print receipt"));
        }
        catch (Exception)
        {
            if (!closed) message.Text = "The saved totals could not be reconciled. No register values were changed.";
        }
        finally
        {
            busy = false;
            if (!closed) EnableActions();
        }
    }

    private async Task ShowAccountReceipts()
    {
        // Needs a successful load with at least one account payment; this method has no catch, so
        // failures propagate to the caller.
        if (busy || closed || !readSucceeded || accounts.Count == 0) return;
        busy = true; EnableActions();
        try
        {
            var page = new PosLookupDialog<AccountPaymentRecord>("Account receipts · " +
                day.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), "Customer or receipt number",
                (query, _) => Task.FromResult<IReadOnlyList<LookupItem<AccountPaymentRecord>>>(accounts
                    .Where(x => string.IsNullOrWhiteSpace(query) ||
                        x.Request.Account.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ||
                        (x.Attempt?.Receipt.ToString("00000000") ?? "").Contains(query.Trim(), StringComparison.Ordinal))
                    .Select(x => new LookupItem<AccountPaymentRecord>(x, (x.Attempt?.Receipt.ToString("00000000") ?? "Pending") + " · " + x.Request.Account.Name + " · $" + x.Request.Paid.ToString("0.00"),
                        x.Cancelled ? "Cancelled · Not posted" : x.Completed ? "Confirmed account receipt" : "Confirmation pending · Open Pay Account to review"))
                    .ToArray()), "Press Search to show this day's receipts, or enter a customer or receipt number.",
                "View receipt", "green");
            await ShowChildDialogAsync(page);
            var selected = await page.Answer;
            if (selected is not null)
            {
                var text = AccountPayments.Format(selected);
                // Only completed payments can be printed, and the print title uses the attempt's
                // receipt number in eight-digit form.
                await ShowChildDialogAsync(new PosTextReportPage("Account receipt", text,
                    print is null || !selected.Completed ? null : () => print(selected.Request.TargetId,
                        "Account " + selected.Attempt!.Receipt.ToString("00000000"), text), "Print receipt"));
            }
        }
        finally
        {
            busy = false;
            if (!closed) EnableActions();
        }
    }
}
