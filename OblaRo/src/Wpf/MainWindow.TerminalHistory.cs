/*
 * Opens a utility card for browsing and searching transactions stored in the station's PINPAD
 * terminal. Searches can use a PINPAD reference, a POS reference or a record number, and paging
 * walks the history through cursors kept in captured locals. Every terminal call goes through
 * Show, which hands its result back on the dispatcher and drops it once closed is set. A pending
 * reference opens the view straight into a search, and returnToPayment runs after it closes.
 */
using Core = OblaRo.Core;
using POS = OblaRo.Connection;
using OblaRo.App;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    void ShowJalreraHistory(string pendingReference, Action returnToPayment, TerminalPaymentReview? review = null)
    {
        // && binds tighter than ||, so during a modal the view opens only when returnToPayment is
        // given. It never opens while working or before the cart is ready.
        if (_modal && returnToPayment == null || _working || !_cart.Ready) return;
        // Linked to the window lifetime, so shutting down the window also cancels terminal reads,
        // and CloseJalrera cancels only this view.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        OblaRo.Remote.JalreraHistoryTerminalClient? client = null;
        // nextPage and currentPage are the cursors Page sends back to the terminal. historyStation
        // and historyTerminal carry values from one reference search into the next.
        string? nextPage = null, currentPage = "", currentCursor = "", historyStation = "", historyTerminal = "";
        int? currentRecord = null;
        // busy covers any terminal call, and listing marks a page load, so Page calls cannot
        // overlap.
        bool busy = false, closed = false, listing = false;
        var grid = Ui.Grid("Auto,4,48,*,48,48,48", "*", 0, 10);
        var status = Ui.Text("Transactions stored in this station's PINPAD terminal", 15, false, "Muted");
        status.TextWrapping = TextWrapping.Wrap;
        Ui.Put(grid, status, 0, 0, 1, 1);
        var progress = new ProgressBar { IsIndeterminate = true, Height = 8, Visibility = Visibility.Collapsed };
        Ui.Put(grid, progress, 1, 0, 1, 1);
        var searchRow = Ui.Grid("*", "185,*,100", 8, -1);
        var searchBy = Ui.Button("PINPAD reference ▾", () => { }, size: 14);
        // searchMode indexes searchLabels: 0 is PINPAD reference, 1 is POS reference and 2 is
        // record number.
        int searchMode = 0;
        var searchLabels = new[] { "PINPAD reference", "POS reference", "Record number" };
        Ui.Put(searchRow, searchBy, 0, 0, 1, 1);
        var choices = new ContextMenu();
        choices.SetResourceReference(Control.BackgroundProperty, "PanelTop");
        choices.SetResourceReference(Control.ForegroundProperty, "Ink");
        for (int choice = 0; choice < searchLabels.Length; choice++)
        {
            // Copied on each pass so each menu item sets its own mode rather than the loop's final
            // value.
            int selected = choice;
            var item = new MenuItem { Header = searchLabels[choice], Padding = new Thickness(12, 10, 12, 10), FontSize = 16 };
            item.Click += delegate { searchMode = selected; searchBy.Content = searchLabels[selected] + " ▾"; };
            choices.Items.Add(item);
        }
        searchBy.Click += delegate { choices.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; choices.PlacementTarget = searchBy; choices.IsOpen = true; };
        var reference = new TextBox { FontSize = 18, MaxLength = 32, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(1) };
        reference.SetResourceReference(Control.ForegroundProperty, "Ink");
        reference.SetResourceReference(Control.BackgroundProperty, "PanelTop");
        reference.SetResourceReference(Control.BorderBrushProperty, "Edge");
        AutomationProperties.SetName(reference, "Reference to search");
        Ui.Put(searchRow, reference, 0, 1, 1, 1);
        Button? searchButton = null;
        Ui.Put(grid, searchRow, 2, 0, 1, 1);
        var details = new StackPanel { Margin = new Thickness(0, 4, 12, 0) };
        Ui.Put(grid, new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = PanningMode.VerticalOnly }, 3, 0, 1, 1);
        var pageRow = Ui.Grid("*", "*,*", 10, -1);
        Button? all = null, older = null; Ui.Put(grid, pageRow, 4, 0, 1, 1);
        var queryRow = Ui.Grid("*", "*,*,*", 10, -1);
        Button? previous = null, latest = null, next = null; Ui.Put(grid, queryRow, 5, 0, 1, 1); Button? closeButton = null;
        Ui.Put(grid, Ui.Button("", () => { }, size: 14), 6, 0, 1, 1);
        Action close = () => { };
        // The search is queued on the dispatcher instead of running inside the click.
        searchButton = Ui.Button("Search", () => Dispatcher.InvokeAsync(() => Query()), "blue", size: 18);
        Ui.Put(searchRow, searchButton, 0, 2, 1, 1);
        // All transactions and Latest both load the newest page; Older, Previous and Next move
        // from the current cursor.
        all = Ui.Button("All transactions", () => { Page(""); all!.Focus(); }, "blue", size: 18);
        older = Ui.Button("Older transactions", () => { Page("older"); older!.Focus(); }, "slate", size: 18);
        Ui.Put(pageRow, all, 0, 0, 1, 1); Ui.Put(pageRow, older, 0, 1, 1, 1);
        previous = Ui.Button("Previous", () => { Page("previous"); previous!.Focus(); }, size: 18); latest = Ui.Button("Latest", () => { Page(""); latest!.Focus(); }, "blue", size: 18); next = Ui.Button("Next", () => { Page("next"); next!.Focus(); }, size: 18);
        Ui.Put(queryRow, previous, 0, 0, 1, 1); Ui.Put(queryRow, latest, 0, 1, 1, 1); Ui.Put(queryRow, next, 0, 2, 1, 1);
        closeButton = Ui.Button("Close", () => Dispatcher.Invoke(close), "red", size: 18);
        grid.Children.Remove(grid.Children[^1]);
        Ui.Put(grid, closeButton, 6, 0, 1, 1);
        // CloseJalrera runs when the utility closes and cancels this view's terminal calls.
        close = ShowUtility("PINPAD · Terminal history", grid, CloseJalrera, 900);
        reference.Focus();
        // A pending reference switches to POS reference mode and searches it at once; otherwise
        // the newest page loads.
        if (!string.IsNullOrWhiteSpace(pendingReference))
        {
            searchMode = 1;
            searchBy.Content = "POS reference ▾";
            reference.Text = pendingReference;
            Query();
        }
        else Page("");
        return;
        // Results come back on the dispatcher and are dropped once closed is set. A fault is
        // passed on as its base exception, so the inner message is the one shown.
        void Show<T>(System.Threading.Tasks.Task<T> task, Action<System.Threading.Tasks.Task<T>> completion, Action<Exception> failure) =>
            task.ContinueWith(previous => Dispatcher.Invoke(() => { if (!closed) { if (previous.IsFaulted) failure(previous.Exception!.GetBaseException()); else completion(previous); } }));
        // While active, the search and paging buttons and the inputs are locked. When idle, the
        // buttons come back only in modes 0 and 1. Close stays usable unless a license operation
        // is active and CloseDuringLicenseSync returns false.
        void BusyUi(bool active, string message) { busy = active; progress.Visibility = active ? Visibility.Visible : Visibility.Collapsed; status.Text = message; searchButton!.IsEnabled = all!.IsEnabled = older!.IsEnabled = latest!.IsEnabled = previous!.IsEnabled = next!.IsEnabled = !active && searchMode < 2; reference.IsEnabled = searchBy.IsEnabled = !active; closeButton!.IsEnabled = !licenseAuthorization.OperationActive || CloseDuringLicenseSync(); }
        void Page(string direction)
        {
            // Ignored while any terminal call or page load is running.
            if (busy || listing) return;
            // An empty direction lists the latest page; "older", "previous" or "next" page from
            // the current one.
            listing = true; BusyUi(true, "Loading transactions from the terminal…");
            Show(PaymentPinPadService.ListHistoryAsync(currentPage, nextPage, direction, _cart.Current.Header.StoreCode, lifetime.Token), task =>
            {
                // The page's cursors are kept for the next call, and a RecordCursor that is not an
                // integer leaves currentRecord null. Previous and Next are set after BusyUi has
                // turned them on, so each ends up enabled only when the page has a link in that
                // direction.
                listing = false; var page = task.Result; currentPage = string.IsNullOrEmpty(page.Cursor) ? "" : page.Cursor; currentRecord = int.TryParse(page.RecordCursor, out int record) ? record : default(int?); nextPage = page.Next; BusyUi(false, page.Count == 0 ? "No transactions are available." : "Choose a reference below, enter one, or search."); RenderDetails(details, Array.Empty<Core.TerminalTransactionMatch>(), Dispatcher); previous.IsEnabled = page.Previous != "" && !busy; next.IsEnabled = page.Next != "" && !busy;
            }, error => { listing = false; BusyUi(false, UserFacingMessages.Text(error.Message)); RenderError(error.Message); });
        }
        void Query()
        {
            // Also refused while a license operation is active. Any earlier page-load flag is
            // cleared.
            if (busy || licenseAuthorization.OperationActive) return; var value = reference.Text.Trim(); listing = false;
            if (searchMode == 2)
            {
                if (!int.TryParse(value, out int record) || record <= 0) { status.Text = "Enter a terminal transaction record number."; return; }
                // A positive record number such as 255 is stored as the page "record:0000FF", six
                // uppercase hex digits.
                BusyUi(true, "Loading terminal transaction…"); currentPage = "record:" + record.ToString("X6", CultureInfo.InvariantCulture); currentCursor = ""; currentRecord = record;
                // A single match is preselected when the terminal returns no selection. Copy,
                // previous, next and review actions are offered only when it does return one. The
                // authorize action sends the candidate to the PINPAD, shows the outcome and its
                // receipt, and reports failures in place unless the view has closed.
                Show(PaymentPinPadService.ListHistoryByRecordAsync(record, _cart.Current.Header.StoreCode, lifetime.Token), task => { var selection = task.Result.Selection; BusyUi(false, "Transaction loaded from the terminal."); RenderDetails(details, task.Result.Matches, Dispatcher, selection is null && task.Result.Matches.Count == 1 ? task.Result.Matches[0].TerminalReference : "", selection is null ? null : t => { Clipboard.SetText(t); status.Text = "Terminal transaction copied."; }, async candidate => { BusyUi(true, "Sending this transaction to PINPAD for confirmation…"); try { var authorization = await PaymentPinPadService.AuthorizeTransactionAsync(candidate, _cart.Current.Header.StoreCode, lifetime.Token); BusyUi(false, DescribeJalreraAuthorization(authorization, _masterCatalog)); ShowJalreraAuthorizationReceipt(candidate, authorization); } catch (Exception error) { if (!closed) { BusyUi(false, UserFacingMessages.Text(error.Message)); RenderError(error.Message); } } }, task.Result.Paging, selection is null ? null : () => Page("previous"), selection is null ? null : () => Page("next"), selection is null ? null : () => ShowJalreraHistory("", null, TerminalPaymentSearch.Review(selection))); }, error => { BusyUi(false, UserFacingMessages.Text(error.Message)); RenderError(error.Message); });
                return;
            }
            // A POS reference search needs exactly 12 characters after trimming.
            if (searchMode == 1 && value.Length != 12) { status.Text = "Enter a complete 12-character POS reference."; return; }
            BusyUi(true, searchMode == 1 ? "Collecting your terminal history for this POS reference…" : "Searching transactions stored on the terminal…");
            currentPage = ""; currentCursor = ""; currentRecord = null;
            System.Collections.Generic.IReadOnlyList<Core.TerminalTransactionMatch>? completeSearch = null;
            TerminalSearchPage? completeWindow = null;
            var task = Task.Run<(System.Collections.Generic.IReadOnlyList<Core.TerminalTransactionMatch> Matches, TerminalSearchPage Window)>(async () =>
            {
                if (searchMode == 1)
                {
                    (completeSearch, completeWindow) = await TerminalHistorySearch.CollectReferenceHistoryAsync(page => Dispatcher.Invoke(() =>
                    {
                        // Page 0 is the current transactions and page n reads Archived[n - 1], so
                        // page 2 reads Archived[1]. These updates go through Dispatcher.Invoke
                        // because the collection runs on the thread pool.
                        BusyUi(true, "Checking " + (page == 0 ? "current" : "archived") + " terminal transactions for this POS reference…");
                        currentPage = page == 0 ? "" : TerminalSearchFolders.Archived[page - 1];
                        currentCursor = "";
                        currentRecord = null;
                        RenderDetails(details, Array.Empty<Core.TerminalTransactionMatch>(), Dispatcher);
                    }), lifetime.Token);
                    // Mode 1 returns the collected matches filtered down to this reference.
                    return (TerminalTransactionHistory.Matching(completeSearch, value), completeWindow);
                }
                // Mode 0 reads a single page for the value and resolves its matches, passing in
                // the previous station and terminal and storing the new ones.
                var historyPage = await ReadHistoryPage_("", "", value, lifetime.Token);
                return (ResolveHistoryMatches_(value, historyPage.Selection, _cart.Current.Header.StoreCode, historyStation, historyTerminal, out historyStation, out historyTerminal), historyPage.Paging);
            }, lifetime.Token);
            // Mode 1 takes its window from the collected search, and other modes take it from the
            // result. The review action is offered only for POS reference searches or values that
            // pass IsSaleWithOptionalMarker, and it reopens history with "300" placed before the
            // match remainder. Only mode 1 collects the complete search; other modes review the
            // matches they found.
            Show(task, t => { var searchWindow = searchMode == 1 ? completeWindow! : t.Result.Window; BusyUi(false, DescribeSearch_(t.Result.Matches, value, searchMode, searchWindow)); RenderDetails(details, t.Result.Matches, Dispatcher, null, null, null, searchMode == 1 || RecoverySalesReference.IsSaleWithOptionalMarker(value) ? c => ShowJalreraHistory("300" + c.Remainder, null, TerminalPaymentSearch.Review(completeSearch ?? t.Result.Matches)) : null, searchWindow); }, error => { BusyUi(false, UserFacingMessages.Text(error.Message)); RenderError(error.Message); });
        }
        // An error is shown as a single match entry carrying the message, with preservePinPad set.
        void RenderError(string message) { RenderDetails(details, [new Core.TerminalTransactionMatch("Could not read terminal history", "", true, terminalMessage: UserFacingMessages.Text(message), preservePinPad: true)], Dispatcher); }
        // closed is set first so pending results are dropped; then this view's token is cancelled,
        // the utility closed and the caller's return action run.
        void CloseJalrera() { closed = true; lifetime.Cancel(); client?.Dispose(); close(); returnToPayment?.Invoke(); }
    }
}
