/*
 * Builds the cashier-facing cards for administration work: reviewing and recording a paid out,
 * listing, viewing and reprinting paid-out receipts, and pairing this station with a server. Each
 * card is a grid handed to ShowEmbeddedCard, which returns the action that dismisses it. A
 * TaskCompletionSource turns the card's buttons into an awaitable answer for the caller. Every
 * card declares `close` as a no-op first and replaces it once the card is shown, and button
 * handlers read the variable when clicked. The shared flags _working, _modal, _closing and
 * _cart.Ready gate the entry points.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OblaRo.App;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    private Task<OblaRo.Core.PaidOutRecord> ReviewPaidOut(OblaRo.Core.PaidOutRecord original)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // button handler that sets the result. The task ends with the published record, a record
        // read back from the database, or null when the card is dismissed.
        var answer = new TaskCompletionSource<OblaRo.Core.PaidOutRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        var record = original;
        bool busy = false, closed = false;
        Action close = () => { };
        // Rows filled below by index: 0 heading, 1 step strip, 2 details card, 3 status line, 4
        // action buttons.
        var root = Ui.Grid("Auto,40,*,Auto,58", "*", 0, 12);
        root.Margin = new Thickness(24);
        // Card height is clamped to 500..650: a 900-pixel window gives 820, capped to 650; a
        // 500-pixel window gives 420, raised to 500.
        root.Height = Math.Max(500, Math.Min(650, ActualHeight - 80));
        var heading = new StackPanel();
        heading.Children.Add(Ui.Text("Review Paid Out", 29, true, "Ink"));
        heading.Children.Add(Ui.Text("Confirm these details before cash leaves the drawer.", 14, false, "Muted"));
        Ui.Put(root, heading, 0, 0);
        var pathway = Ui.Grid("40", "*,*,*", 7, -1);
        // Each tuple is (step number, caption, column). The three badges are static labels, not
        // buttons.
        foreach (var step in new[] { (1, "Vendor", 0), (2, "Department", 1), (3, "Amount", 2) })
        {
            var label = Ui.Text($"{step.Item1}  {step.Item2}", 13, true, "Button.green.Text");
            label.TextAlignment = TextAlignment.Center;
            var item = new Border
            {
                Child = label,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(0.65)
            };
            // SetResourceReference keeps these brushes tied to the resource keys, unlike the
            // FindResource calls below, which resolve the brush once.
            item.SetResourceReference(Border.BackgroundProperty, "Button.green.Fill");
            item.SetResourceReference(Border.BorderBrushProperty, "Button.green.Edge");
            Ui.Put(pathway, item, 0, step.Item3);
        }
        Ui.Put(root, pathway, 1, 0);
        var details = new StackPanel { Children = {
            Ui.Text("VENDOR", 11, true, "Muted"),
            Ui.Text(record.Request.Vendor.Name, 22, true, "Ink"),
            new Border { Height = 1, Margin = new Thickness(0,12,0,12), Background = (Brush)FindResource("Edge") },
            Ui.Text("DEPARTMENT", 11, true, "Muted"),
            Ui.Text(record.Request.Department.Name, 20, true, "Ink"),
            new Border { Height = 1, Margin = new Thickness(0,12,0,12), Background = (Brush)FindResource("Edge") }
        }};
        var amount = Ui.Grid("Auto", "*,Auto", 0, -1);
        Ui.Put(amount, Ui.Text("CASH AMOUNT", 13, true, "Muted"), 0, 0);
        // Invariant "0.00" formatting gives "$12.50" for 12.5 whatever the machine culture.
        Ui.Put(amount, Ui.Text("$" + record.Request.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), 38, true, "Accent"), 0, 1);
        details.Children.Add(amount);
        var card = Ui.Card(details, 12);
        card.Padding = new Thickness(20);
        Ui.Put(root, card, 2, 0);
        // A non-null DatabaseId means an earlier attempt already saved this operation, so the text
        // and button caption switch to checking rather than recording.
        var status = Ui.Text(record.DatabaseId is null ? "Ready to record this paid out." : "Saved operation · Check confirmation before paying again.",
            15, false, "Accent");
        Ui.Put(root, status, 3, 0);
        Button? submit = null, cancel = null, exit = null;
        var actions = Ui.Grid("58", "*,210,140", 9, -1);
        submit = Ui.Button(record.DatabaseId is null ? "Record & print receipt" : "Check & print receipt", async () =>
        {
            if (busy || _stationDevices is null) { return; }
            // All three buttons are disabled so the card cannot be answered or left while
            // publishing. The null-forgiving marks hold because every button is assigned before
            // any click can run.
            busy = true; submit!.IsEnabled = false; cancel!.IsEnabled = false; exit!.IsEnabled = false;
            try
            {
                // The linked source ends the publish either when the application lifetime ends or
                // after two minutes, whichever comes first.
                using var work = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                work.CancelAfter(TimeSpan.FromMinutes(2));
                status.Text = record.DatabaseId is null ? "Confirming record & printing receipt…" : "Checking confirmation & printing receipt…";
                answer.TrySetResult(await _cart.PublishPaidOutAsync(record.Request, work.Token));
                // closed is set before close() so the dismiss callback does not try to answer null
                // after the real result.
                closed = true; close();
            }
            catch (OperationCanceledException) when (!_lifetime.IsCancellationRequested)
            {
                try
                {
                    status.Text = "Still confirming paid out. Reading database…";
                    // After a timeout the outcome is read back from the database. A DatabaseId on
                    // the returned record counts as a completed paid out and is the answer.
                    var confirmed = await _cart.ReadPaidOutDecisionAsync(record);
                    if (confirmed.DatabaseId is not null)
                    {
                        answer.TrySetResult(confirmed); closed = true; close(); return;
                    }
                }
                catch (Exception error)
                {
                    // A failing customer display is only traced, so it cannot replace the error
                    // shown to the cashier.
                    try { await _stationDevices.ShowCustomerDisplayMessageAsync("PAYMENT NEEDS CHECK", "Recover before paying again"); } catch (Exception displayError) { Trace.TraceError("Main customer display failed: {0}", displayError); }
                    status.Text = "Printer completed, but the database is still being checked. " + error.Message;
                    // Buttons are re-enabled so the cashier can retry the check, cancel, or close.
                    busy = false; submit.IsEnabled = true; cancel.IsEnabled = true; exit.IsEnabled = true;
                    return;
                }
                status.Text = "Printer completed. Cancel this card and reopen Paid Out to recover the saved operation.";
            }
            catch (Exception error)
            {
                // Handles every other failure, including cancellation from the application
                // lifetime.
                try { await _stationDevices.ShowCustomerDisplayMessageAsync("PAYMENT NEEDS CHECK", "Return to cashier"); } catch (Exception displayError) { Trace.TraceError("Main customer display failed: {0}", displayError); }
                status.Text = UserFacingMessages.Text(error.Message);
                busy = false; submit.IsEnabled = true; cancel.IsEnabled = true; exit.IsEnabled = true;
            }
        }, "green", "printer", 17);
        Ui.HorizontalButton(submit, 20);
        // Cancel sets closed and answers null. Close at the next line leaves closed false, but its
        // own answer is also null.
        cancel = Ui.Button("Cancel", () => { closed = true; close(); answer.TrySetResult(null); }, "red", null, 17);
        exit = Ui.Button("Close", () => { close(); answer.TrySetResult(null); }, "slate", null, 17);
        Ui.Put(actions, submit, 0, 0);
        Ui.Put(actions, cancel, 0, 1);
        Ui.Put(actions, exit, 0, 2);
        Ui.Put(root, actions, 4, 0);
        // The dismiss callback answers null only when no button has already closed the card.
        close = ShowEmbeddedCard(root, 700, () => { if(!closed)answer.TrySetResult(null); });
        submit.Focus();
        return answer.Task;
    }
    private async void ShowPaidOutReceipts()
    {
        // Does nothing while another command or card is active or the cart is not ready.
        if (_working || _modal || !_cart.Ready) { return; }
        await RunSaleCommand(async () =>
        {
            var records = await _cart.ReadPaidOutReceiptsAsync();
            // An empty list ends with a notice, so ChoosePaidOutReceipt always receives at least
            // one record.
            if (records.Count == 0) { Notice("No confirmed paid-out receipts on this station."); return; }
            var selected = await ChoosePaidOutReceipt(records);
            if (selected is not null) { ShowPaidOutReceipt(selected); }
        }, true, false);
    }
    private Task<OblaRo.Core.PaidOutRecord?> ChoosePaidOutReceipt(IReadOnlyList<OblaRo.Core.PaidOutRecord> records)
    {
        // Without RunContinuationsAsynchronously, code awaiting this task may resume synchronously
        // inside the Open or Close click.
        var answer = new TaskCompletionSource<OblaRo.Core.PaidOutRecord?>();
        Action close = () => { };
        bool closed = false;
        var root = Ui.Grid("Auto,*,54", "*", 0, 10);
        root.Margin = new Thickness(20);
        root.Height = Math.Max(420, Math.Min(760, ActualHeight - 60));
        Ui.Put(root, Ui.Text("Paid-out receipts", 27, true, "Ink"), 0, 0);
        // DisplayMemberPath shows each record by the vendor name found through
        // Request.Vendor.Name.
        var list = new System.Windows.Controls.ListBox { ItemsSource = records, DisplayMemberPath = "Request.Vendor.Name", FontSize = 18 };
        Ui.Put(root, list, 1, 0);
        var actions = Ui.Grid("54", "*,*", 8, -1);
        var open = Ui.Button("Open", () =>
        {
            // Open does nothing while no row is selected.
            if (list.SelectedItem is OblaRo.Core.PaidOutRecord selected) { closed = true; close(); answer.TrySetResult(selected); }
        }, "blue", null, 18);
        var close2 = Ui.Button("Close", () => { closed = true; close(); answer.TrySetResult(null); }, "red", null, 18);
        Ui.Put(actions, open, 0, 0); Ui.Put(actions, close2, 0, 1); Ui.Put(root, actions, 2, 0);
        // The dismiss callback answers null only if Open or Close has not already answered.
        close = ShowEmbeddedCard(root, 760, () => { if (!closed) { closed = true; answer.TrySetResult(null); } });
        // Preselects the first record, which exists because the caller rejects an empty list.
        list.SelectedIndex = 0;
        return answer.Task;
    }
    /// <summary>
    /// Shows one receipt as read-only text with a reprint button. It returns nothing to the caller
    /// and is not awaited.
    /// </summary>
    private void ShowPaidOutReceipt(OblaRo.Core.PaidOutRecord record)
    {
        var root = Ui.Grid("Auto,*,Auto,54", "*", 0, 10);
        root.Margin = new Thickness(20);
        root.Height = Math.Max(440, Math.Min(780, ActualHeight - 50));
        var header = new StackPanel();
        header.Children.Add(Ui.Text("Payment document", 27, true, "Ink"));
        header.Children.Add(Ui.Text("Paid Out receipt · Keep this document with the register records.", 14, false, "Muted"));
        Ui.Put(root, header, 0, 0);
        // A fixed-width font keeps the 42-column layout from PaidOutDocument aligned. The box text
        // is also the exact text sent to the printer below.
        var paper = new System.Windows.Controls.TextBox {
            Text = PaidOutDocument(record),
            IsReadOnly = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 16,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Background = System.Windows.Media.Brushes.White,
            Foreground = System.Windows.Media.Brushes.Black,
            BorderBrush = Ui.Brush("#8FB6D1"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(22),
            IsReadOnlyCaretVisible = false
        };
        Ui.Put(root, paper, 1, 0);
        var status = Ui.Text("Ready to print another receipt copy.", 15, false, "Accent");
        Ui.Put(root, status, 2, 0);
        Action close = () => { };
        var actions = Ui.Grid("54", "*,*", 8, -1);
        var print = Ui.Button("Print receipt", async () =>
        {
            if (_stationDevices is null)
            {
                status.Text = "Receipt printer is unavailable. Check Device status.";
                return;
            }
            try
            {
                // Printing stops after 20 seconds or when the application lifetime ends.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                status.Text = "Printing receipt…";
                // The status shows the text returned by the printer call. A null DatabaseId
                // formats as an empty string, so the title is just "Paid Out ".
                status.Text = await _stationDevices.PrintRegisterTextAsync(
                    "Paid Out " + record.DatabaseId.ToString(), paper.Text, timeout.Token);
            }
            catch (Exception error)
            {
                status.Text = UserFacingMessages.Text(error.Message);
            }
        }, "green", "printer", 18);
        Ui.HorizontalButton(print, 20);
        var done = Ui.Button("Close", () => close(), "red", null, 18);
        Ui.Put(actions, print, 0, 0);
        Ui.Put(actions, done, 0, 1);
        Ui.Put(root, actions, 3, 0);
        close = ShowEmbeddedCard(root, 760);
        print.Focus();
    }
    /// <summary>
    /// Builds the 42-column plain-text receipt shown and printed for a paid out: a header, document
    /// number and time, vendor and department, the amount right-aligned, signature lines, and the
    /// operation reference.
    /// </summary>
    private static string PaidOutDocument(OblaRo.Core.PaidOutRecord record)
    {
        static string Center(string value)
        {
            value = value.Trim();
            // Text of 42 characters or more is cut to 42. Shorter text is left-padded by half the
            // spare width: "PAYMENT DOCUMENT" (16 chars) gets (42-16)/2 = 13 spaces. No right
            // padding is added.
            return value.Length >= 42 ? value[..42] : new string(' ', (42 - value.Length) / 2) + value;
        }
        // The record passes through PaidOutRules.Validate before any text is built.
        OblaRo.Core.PaidOutRules.Validate(record);
        var request = record.Request;
        var output = new System.Text.StringBuilder();
        // Writes a full-width line of one character; '-' by default, '=' for the heavy separators.
        void Rule(char ch = '-') => output.AppendLine(new string(ch, 42));
        // Labels are padded to 15 characters so values start in column 16: "DATE" gets 11 spaces.
        // Long values are not wrapped or cut.
        void Field(string label, string value) => output.AppendLine(label.PadRight(15) + value);
        Rule('=');
        output.AppendLine(Center("PAYMENT DOCUMENT"));
        output.AppendLine(Center("PAID OUT RECEIPT"));
        Rule('=');
        // Completed takes precedence over Cancelled; a completed record shows its id as six
        // digits, 42 becoming "000042". Neither state prints PENDING.
        Field("DOCUMENT NO.", record.Completed ? record.DatabaseId!.Value.ToString("000000", System.Globalization.CultureInfo.InvariantCulture) : record.Cancelled ? "CANCELLED" : "PENDING");
        Field("DATE", request.At.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
        Field("TIME", request.At.ToString("h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture));
        // Station is zero-padded to two digits and cashier to three: 7 prints as "07" and "007".
        Field("STATION", request.Station.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
        Field("CASHIER", request.Cashier.ToString("000", System.Globalization.CultureInfo.InvariantCulture));
        Rule();
        output.AppendLine("PAYMENT TO");
        Field("VENDOR", request.Vendor.Name);
        Field("VENDOR ID", request.Vendor.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        output.AppendLine();
        output.AppendLine("EXPENSE INFORMATION");
        Field("DEPARTMENT", request.Department.Name);
        Field("DEPT. ID", request.Department.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Rule();
        var amount = "$" + request.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        output.Append("CASH PAID");
        // "CASH PAID" is 9 characters and the amount is padded to 33, filling the 42-column width:
        // "$12.50" gets 27 leading spaces.
        output.AppendLine(amount.PadLeft(33));
        Rule('=');
        output.AppendLine();
        output.AppendLine("Received by:");
        output.AppendLine();
        output.AppendLine("__________________________________________");
        output.AppendLine("Signature                          Date");
        output.AppendLine();
        output.AppendLine("Authorized by:");
        output.AppendLine();
        output.AppendLine("__________________________________________");
        output.AppendLine("Manager / Cashier                  Date");
        Rule();
        output.AppendLine("OPERATION REFERENCE");
        output.AppendLine(request.OperationId.ToString("N"));
        output.AppendLine(Center("OblaRo · Register payment record"));
        return output.ToString();
    }
    /// <summary>
    /// Opens the pairing card only after AuthorizePairingAsync succeeds; an authorization failure
    /// is shown as a notice and no card appears.
    /// </summary>
    private async void ShowManualPairing()
    {
        if (_working || _modal || !_cart.Ready) { return; }
        try
        {
            await _cart.AuthorizePairingAsync(_lifetime.Token);
        }
        catch (Exception error)
        {
            Notice(UserFacingMessages.Text(error.Message));
            return;
        }
        // Re-checked after the await, because the window may have started closing or another card
        // may have opened meanwhile.
        if (_closing || _modal) { return; }

        var layout = Ui.Grid("Auto,*,54", "*", 0, 12);
        layout.Margin = new Thickness(20);
        layout.Height = Math.Max(360, Math.Min(580, ActualHeight - 120));
        Ui.Put(layout, Ui.Text("Pair SSocket / SClient", 25, true, "Ink"), 0, 0);

        var content = new StackPanel();
        var instructions = Ui.Text(
            "First pairing: export the station request, approve it on SSocket, then import the encrypted approval here. " +
            "Reconnect recovers an existing pairing.", 16, false, "Muted");
        instructions.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(instructions);
        var information = Ui.Text("Reading the saved connection…", 15, false, "Muted");
        information.TextWrapping = TextWrapping.Wrap;
        information.Margin = new Thickness(0, 12, 0, 12);
        content.Children.Add(information);
        var setup = new StackPanel();
        content.Children.Add(setup);
        var status = Ui.Text("", 17, true, "Accent");
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 12, 0, 12);
        content.Children.Add(status);
        var note = Ui.Text(
            "Automatic reconnection remains enabled after approval. Network failures stay queued; missing ordinary fields are reported in diagnostic history without holding the queue. " +
            "Existing server identities, keys and transactions are preserved.", 14, false, "Muted");
        note.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(note);
        Ui.Put(layout, new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, PanningMode = System.Windows.Controls.PanningMode.VerticalOnly }, 1, 0);

        var buttons = Ui.Grid("54", "*,*,*", 8, -1);
        Button? retry = null;
        Button? refresh = null;
        Action close = () => { };
        bool busy = false, closed = false;
        // Shared by every pairing call on this card. It is cancelled and disposed when the card
        // closes, through the Close button or the dismiss callback.
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        retry = Ui.Button("Pair / Reconnect", async () =>
        {
            if (busy || closed || !_cart.Ready) { return; }
            // _session is cleared before reconnecting; readStatus sets it again from the server's
            // initial pairing session.
            busy = true; _session = null; retry!.IsEnabled = false;
            try
            {
                status.Text = "Reconnecting to this server…";
                // Called with true under the "Reconnecting" status; readStatus calls the same
                // method with false to fill the information text.
                var result = await _cart.ManualPairingAsync(true, cancel.Token);
                // Success closes the card and reports the result as a notice.
                closed = true; close(); Notice(UserFacingMessages.Text(result));
            }
            catch (OperationCanceledException) when (closed)
            {
                status.Text = "Automatic recovery has been cancelled.";
            }
            catch (Exception error)
            {
                status.Text = UserFacingMessages.Text(error.Message);
            }
            finally { busy = false; retry.IsEnabled = true; }
        }, "blue", "refresh", 16);
        // The returned task is discarded; readStatus reports its own failures in the card.
        refresh = Ui.Button("Refresh", () => _ = readStatus(false), "slate", "refresh", 16);
        var close2 = Ui.Button("Close", () =>
        {
            // The token may already be disposed by the dismiss callback, so Cancel's
            // ObjectDisposedException is ignored; disposing a CancellationTokenSource again is
            // harmless.
            closed = true; try { cancel.Cancel(); } catch (ObjectDisposedException) { }
            cancel.Dispose(); close();
        }, "red", null, 16);
        Ui.Put(buttons, retry, 0, 0); Ui.Put(buttons, refresh, 0, 1); Ui.Put(buttons, close2, 0, 2);
        Ui.Put(layout, buttons, 2, 0);
        close = ShowEmbeddedCard(layout, 860, () =>
        {
            // Skips the cleanup when the Close button already did it.
            if (closed) { return; }
            closed = true;
            try { cancel.Cancel(); } catch (ObjectDisposedException) { }
            cancel.Dispose();
        });
        // The first read also copies the information text into the status line.
        _ = readStatus(true);
        close2.Focus();

        // Runs in two steps: the connection summary, then the initial pairing session. A failure
        // in the first step is shown but does not stop the second.
        async Task readStatus(bool first)
        {
            try
            {
                information.Text = await _cart.ManualPairingAsync(false, cancel.Token);
            }
            catch (OperationCanceledException) when (closed) { return; }
            catch (Exception error)
            {
                information.Text = UserFacingMessages.Text(error.Message);
            }
            // The initial pairing session gives the first-pairing actions of this station's role.
            try
            {
                var value = await _cart.ReadInitialPairingAsync(cancel.Token);
                // A card closed during the await must not overwrite _session or rebuild its
                // buttons.
                if (closed) return;
                _session = value;
                // The session's information replaces the summary only while the station is not yet
                // paired.
                if (!value.Paired) information.Text = value.Information;
                fillSetup(value);
            }
            catch (OperationCanceledException) when (closed) { return; }
            catch (Exception) { setup.Children.Clear(); }
            if (first && !closed) status.Text = UserFacingMessages.Text(information.Text);
        }

        // The server prepares itself and approves station requests for the address in its box; a
        // station exports its request and imports the server's approval.
        void fillSetup(NativePairingSession value)
        {
            // Cleared first so a refresh does not add a second set of buttons.
            setup.Children.Clear();
            if (value.IsServer)
            {
                setup.Children.Add(Ui.Text("SSocket server address", 14, true, "Muted"));
                var host = new TextBox { Text = value.Host, FontSize = 17, MaxLength = 253, MinHeight = 44 };
                PaintEditor(host);
                setup.Children.Add(host);
                add("Prepare server", PrepareLocalServerAsync);
                // The approve action receives the host box itself, not its text at build time.
                add("Approve station request", ct => ApprovePairingAsync(host, ct));
            }
            else
            {
                add("Export station request", ExportStationRequestAsync);
                add("Import server approval", ImportStationApprovalAsync);
            }

            // Adds one setup button that runs its action with the card's token, locks the setup
            // panel while it runs, and shows the result in the status line.
            void add(string caption, Func<CancellationToken, Task<string>> action)
            {
                var button = Ui.Button(caption, async () =>
                {
                    if (busy || closed) { return; }
                    busy = true; setup.IsEnabled = false;
                    try
                    {
                        status.Text = UserFacingMessages.Text(await action(cancel.Token));
                        // After success the information text is refreshed from the session
                        // captured when the buttons were built.
                        information.Text = value.Information;
                    }
                    catch (OperationCanceledException) when (closed) { }
                    catch (Exception error)
                    {
                        // The failure is recorded on a worker thread; the returned flag decides
                        // whether the "Recorded in History / Debug." line is added.
                        var recorded = await Task.Run(() => value.RecordInterfaceFailure(error));
                        if (!closed) status.Text = UserFacingMessages.Text(error.Message) + (recorded ? "\nRecorded in History / Debug." : "");
                    }
                    finally { busy = false; setup.IsEnabled = true; }
                }, "blue", null, 16);
                button.Margin = new Thickness(0, 6, 0, 0);
                setup.Children.Add(button);
            }
        }
    }
    /// <summary>
    /// Returns true only when the accept button is pressed. Cancel just closes the card, and false
    /// is set only by the dismiss callback given to ShowEmbeddedCard.
    /// </summary>
    private Task<bool> ConfirmPairing(string title, string message, string accept)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var layout = Ui.Grid("Auto,*,54", "*", 0, 14);
        layout.Margin = new Thickness(20);
        layout.Height = Math.Max(300, Math.Min(460, ActualHeight - 150));
        Ui.Put(layout, Ui.Text(title, 24, true, "Ink"), 0, 0);
        var body = Ui.Text(message, 16, false, "Ink");
        body.TextWrapping = TextWrapping.Wrap;
        Ui.Put(layout, new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1, 0);
        var buttons = Ui.Grid("54", "*,*", 8, -1);
        Action close = () => { };
        // The true answer is set before close(), so the dismiss callback's false cannot replace
        // it.
        Ui.Put(buttons, Ui.Button(accept, () => { answer.TrySetResult(true); close(); }, "green", null, 16), 0, 0);
        var cancel = Ui.Button("Cancel", () => { close(); }, "red", null, 16);
        Ui.Put(buttons, cancel, 0, 1);
        Ui.Put(layout, buttons, 2, 0);
        close = ShowEmbeddedCard(layout, 680, () => answer.TrySetResult(false));
        // Initial focus goes to Cancel rather than to the accept button.
        cancel.Focus();
        return answer.Task;
    }
    /// <summary>
    /// Proposes a file name of the form name-yyyyMMdd-HHmmss.json in local time. It returns the
    /// chosen path, or null when the dialog is cancelled.
    /// </summary>
    private string? ChoosePairingOutput(string name)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save pairing exchange file",
            Filter = "OblaRo pairing (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json"
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
    /// <summary>
    /// Returns null when the open dialog is cancelled. The cancellation token applies only to
    /// reading the file, not to the dialog.
    /// </summary>
    private async Task<T?> ImportPairingFile<T>(string title, CancellationToken cancellation) where T : class
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "OblaRo pairing (*.json)|*.json",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true) { return null; }
        await using var stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read, 8192,
            FileOptions.Asynchronous);
        // Accepts files from 1 to 65536 bytes, so the checked cast to int below cannot overflow.
        if (stream.Length <= 0 || stream.Length > 65536)
        { throw new InvalidDataException("Select a valid pairing file smaller than 64 KB."); }
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, cancellation);
        // JSON whose value is null is rejected as an empty file. Malformed JSON surfaces as the
        // serializer's own exception to the caller.
        return JsonSerializer.Deserialize<T>(bytes) ?? throw new InvalidDataException("The pairing file is empty.");
    }

    /// <summary>
    /// The parameterless overload passes null for both arguments of the two-argument
    /// ShowJalreraHistory.
    /// </summary>
    private void ShowJalreraHistory() => ShowJalreraHistory(null, null);
}
