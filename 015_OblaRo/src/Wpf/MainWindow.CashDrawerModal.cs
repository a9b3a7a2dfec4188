using System.Globalization;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.App;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Row height is the larger of a scaled floor and the detail layout's own minimum, plus a fixed
    /// strip when the line carries an age authorization.
    /// </summary>
    private double CartRowHeight(Core.DetailLine line)
    {
        // A non-empty ModifierParentId marks a modifier line, which uses the smaller modifier font
        // and floor.
        var modifier = line.ModifierParentId != Guid.Empty;
        var fontSize = modifier
            ? Math.Max(9, (_practiceAppearance?.ModifierSize ?? 12) * _cartScale)
            : Math.Max(10, 13 * _cartScale);
        // With ModifierSize 12 at scale 1, the modifier floor is max(24, max(22, 12*1.5+6)) = 24.
        // A normal line at scale 1 gets max(48, 40) = 48.
        var minimum = modifier
            ? Math.Max(24, Math.Max(22, (_practiceAppearance?.ModifierSize ?? 12) * 1.5 + 6) * _cartScale)
            : Math.Max(48, 40 * _cartScale);
        // Lines missing from the tree map are laid out as plain, non-modifier rows.
        var tree = _cartTree.GetValueOrDefault(line.Noline, CartModifierTreeInfo.Plain);
        // The age strip adds at least 20 pixels, or 18*scale when the scale is above about 1.11.
        return Math.Max(minimum,
                        CartDetailLayout.MinimumHeight(line,
                                                       DualActive,
                                                       _creditDetailLines.GetValueOrDefault(line.LineId),
                                                       tree.Modifier,
                                                       fontSize))
               + (line.AgeAuthorizedAt.HasValue ? Math.Max(20, 18 * _cartScale) : 0);
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer it meets, so an outer viewer wins
    /// over one nested inside it.
    /// </summary>
    private static ScrollViewer? FindCartScrollViewer(DependencyObject owner)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(owner); i++)
        {
            var child = VisualTreeHelper.GetChild(owner, i);
            if (child is ScrollViewer viewer) return viewer;
            var nested = FindCartScrollViewer(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    /// <summary>
    /// Returns null unless the line still exists in the current snapshot with the same Noline and
    /// LineId and Borrador is 0.
    /// </summary>
    private CartQuickActionTarget? CaptureCartTarget(PreviewLine line)
    {
        if (!CartInteractionAllowed) return null;
        var snapshot = _cart.Current;
        var value = line.Calculated;
        if (!snapshot.Lines.Any(current => current.Noline == value.Noline
                                           && current.LineId == value.LineId
                                           && current.Borrador == 0))
            return null;
        // Records the sale id and revision, so a later resolve can tell whether the cart has
        // changed since the gesture began.
        return new CartQuickActionTarget(snapshot.Header.SaleId, snapshot.Header.Revision, value.Noline, value.LineId);
    }

    /// <summary>
    /// With requireSelection, the grid's selected row decides the number. Otherwise the captured
    /// number is used.
    /// </summary>
    private PreviewLine? ResolveCartTarget(CartQuickActionTarget? target, bool requireSelection)
    {
        if (!CartInteractionAllowed || target is null) return null;
        int? selected = requireSelection
            ? (_cartGrid.SelectedItem as PreviewLine)?.Calculated.Noline
            : target.Number;
        var line = target.Resolve(_cart.Current, selected, false);
        if (line is null) return null;
        // Maps the resolved core line back to the grid row object, matching on both LineId and
        // Noline.
        return _cart.Lines.FirstOrDefault(row => row.Calculated.LineId == line.LineId
                                                 && row.Calculated.Noline == line.Noline);
    }

    private void CartRowRevealed(CartSwipeRow row, CartSwipeSide side)
    {
        // Closed means the row closed. Swipe state is cleared only when the closing row is the
        // tracked one, so a late close from another row cannot wipe it.
        if (side == CartSwipeSide.Closed)
        {
            if (_openCartRow == row)
            {
                _openCartRow = null;
                _cartSwipeTarget = null;
            }
            return;
        }
        // An open swipe cancels any pending double tap and hides the quick action bar, so the two
        // gestures never act together.
        _cartLastTap = null;
        _cartQuickTarget = null;
        _cartActionBar.Visibility = Visibility.Collapsed;
        if (_cartModifierButton is not null)
            _cartModifierButton.Visibility = Visibility.Collapsed;
        // Only one row may be open at a time.
        if (_openCartRow != row)
            _openCartRow?.Close(true);
        _openCartRow = row;
        _cartSwipeTarget = row.Line is { } line ? CaptureCartTarget(line) : null;
        // The row is closed again when its line can no longer be targeted.
        if (_cartSwipeTarget is null)
            CloseCartSwipe();
    }

    private void CartRowTapped(CartSwipeRow row, CartRowTap tap)
    {
        if (!CartInteractionAllowed || row.Line is not { } line) return;
        var target = CaptureCartTarget(line);
        var last = _cartLastTap;
        _cartGrid.SelectedItem = line;
        Notice("Swipe right: Void   ·   Swipe left: Price / Quantity");
        if (target is null || _cartShortcutsVisible)
        {
            _cartLastTap = null;
            RefreshCartInteractionAvailability();
            QueueSaleFocus();
            return;
        }
        // With no previous tap, -1 becomes uint.MaxValue, so the 450 ms window can never match. A
        // negative difference also wraps to a large value.
        var elapsed = (uint)(last.HasValue ? tap.Timestamp - last.Value.Item4 : -1);
        // && binds tighter than ||: either a native double click, or a single click within 1 to
        // 450 ms of the last tap.
        var doubleTap = tap.ClickCount == 2 || tap.ClickCount == 1 && elapsed > 0 && elapsed <= 450;
        var sameLine = last is { } previous
                       && previous.Item1 == target.SaleId
                       && previous.Item2 == target.Revision
                       && previous.Item3 == target.LineId;
        // A repeat needs the same sale, revision and line, the double-tap timing, and both axes
        // within 20 pixels of the previous tap.
        var repeated = sameLine
                       && doubleTap
                       && Math.Abs(tap.Position.X - last!.Value.Item5.X) <= 20
                       && Math.Abs(tap.Position.Y - last.Value.Item5.Y) <= 20;
        // After a repeat the stored tap is cleared, so a third tap starts a new pair instead of
        // firing again.
        _cartLastTap = repeated
            ? null
            : (target.SaleId, target.Revision, target.LineId, tap.Timestamp, tap.Position);
        RefreshCartInteractionAvailability();
        if (repeated)
        {
            CloseCartSwipe();
            _cartQuickTarget = target;
            // The action bar shows only while the selected row still resolves to the captured
            // target.
            _cartActionBar.Visibility = ResolveCartTarget(target, true) is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (_cartModifierButton is not null)
                _cartModifierButton.Visibility = Visibility.Collapsed;
        }
        QueueSaleFocus();
    }

    private void ExecuteCartSwipeAction(CartSwipeRow row, string action)
    {
        // Swipe actions from any row other than the tracked open one are ignored.
        if (row != _openCartRow) return;
        var target = _cartSwipeTarget;
        var line = ResolveCartTarget(target, false);
        if (line is null)
        {
            ResetCartInteractions();
            return;
        }
        _cartGrid.SelectedItem = line;
        ExecuteCartAction(action, target);
    }

    private void ExecuteCartQuickAction(string action)
    {
        var target = _cartQuickTarget;
        if (_cartShortcutsVisible || ResolveCartTarget(target, true) is null)
        {
            ResetCartInteractions();
            return;
        }
        ExecuteCartAction(action, target);
    }

    private void ExecuteCartAction(string action, CartQuickActionTarget? target)
    {
        // Unknown actions return before anything is reset.
        if (action is not ("void" or "repeat" or "quantity" or "price")) return;
        var line = ResolveCartTarget(target, true);
        if (line is null) return;
        // Interactions are reset before the command runs, so the open row and action bar are gone
        // while it executes.
        ResetCartInteractions();
        switch (action)
        {
            case "void":
                _ = RunSaleCommand(() => _cart.VoidAsync(line));
                break;
            case "repeat":
                RepeatItem();
                break;
            case "quantity":
                EditQuantity();
                break;
            case "price":
                EditPrice();
                break;
        }
    }

    private async void ShowCashOut()
    {
        if (_working || _modal || !_cart.Ready) return;
        var result = await ReadCashOut();
        if (result is null) return;
        if (_stationDevices is not null)
        {
            try
            {
                // The 20-second limit is linked to the window lifetime, so closing the window also
                // cancels the print.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // Prints only when this caller wins the claim for the operation id.
                if (await _cart.ClaimCashOutOutputAsync(result.Request.OperationId))
                    Notice(await _stationDevices.PrintRegisterTextAsync(
                        "Cash Out", Core.CashOutRules.Format(result), timeout.Token));
            }
            catch (Exception)
            {
                // The cash out is already recorded here; only the print or drawer step failed.
                Notice("Cash out recorded · Check the printer and drawer before requesting another copy");
            }
        }
        // The receipt card opens whether or not printing succeeded.
        ShowCashOutReceipt(result);
    }

    private Task<Core.CashOutRecord?> ReadCashOut()
    {
        // Continuations run asynchronously, so code awaiting this dialog never runs inline inside
        // finish.
        var answer = new TaskCompletionSource<Core.CashOutRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buffer = new Core.PosNumericBuffer(Core.PosNumericMode.CashOut);
        IReadOnlyList<Core.CashCount>? counts = null;
        var pending = default(CashDrawerMonitor.BillPayloadScan);
        bool busy = false,
             closed = false;
        Action close = () => { };
        var body = Ui.Grid("Auto,Auto,70,Auto,270,54,58,54", "*", 0, 10);
        body.Margin = new Thickness(24);
        Ui.Put(body, Ui.Text("Cash Out", 28, true), 0);
        Ui.Put(body,
               Ui.Text("Record the cash removed from this register. The current sale stays as it is.", 17, false, "Accent"),
               1);
        var display = new TextBox
        {
            IsReadOnly = true,
            FontSize = 36,
            TextAlignment = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Text = buffer.Display
        };
        display.SetResourceReference(Control.BackgroundProperty, "InputBackground");
        display.SetResourceReference(Control.ForegroundProperty, "Ink");
        Ui.Put(body, display, 2);
        var feedback = Ui.Text("Enter digits · two decimal places", 16, false, "Accent");
        Ui.Put(body, feedback, 3);
        var keys = Ui.Grid("*,*,*,*", "*,*,*", 8, -1);
        Ui.Put(body, keys, 4);
        string[] digits = { "7", "8", "9", "4", "5", "6", "1", "2", "3" };
        for (var i = 0; i < digits.Length; i++)
        {
            // The digit is copied per iteration, so each button's lambda keeps its own character.
            var digit = digits[i][0];
            // The nine digit keys fill a 3x3 grid in calculator order: 7-8-9 on the top row.
            Ui.Put(keys, Ui.Button(digits[i], () => add(digit), "slate", null, 28), i / 3, i % 3);
        }
        Ui.Put(keys, Ui.Button("Clear", clear, "red", null, 18), 3);
        Ui.Put(keys, Ui.Button("0", () => add('0'), "slate", null, 28), 3, 1);
        Ui.Put(keys, Ui.Button("Del", del, "purple", null, 18), 3, 2);
        Button? tally = null,
                submit = null,
                cancel = null;
        tally = Ui.Button("Tally Cash", () => _ = tallyCash(), "blue", null, 19);
        submit = Ui.Button("Record cash out", () => _ = submitCashOut(), "green", null, 19);
        cancel = Ui.Button("Cancel", () => finish(null), "red", null, 19);
        Ui.Put(body, tally, 5);
        Ui.Put(body, submit, 6);
        Ui.Put(body, cancel, 7);
        KeyEventHandler key = (_, e) =>
        {
            // Top-row digits count only without modifiers, so Shift+digit is not taken as a
            // number. Numpad digits have no such check.
            if (e.Key >= Key.D0 && e.Key <= Key.D9 && KeyboardState.NoModifiers())
                add((char)('0' + e.Key - Key.D0));
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                add((char)('0' + e.Key - Key.NumPad0));
            else if (e.Key == Key.Back)
                del();
            else if (e.Key == Key.Delete)
                clear();
            else if (e.Key == Key.Enter)
                _ = submitCashOut();
            else if (e.Key == Key.Escape)
                finish(null);
            else return;
            // Only keys handled above are marked handled; any other key continues to other
            // handlers.
            e.Handled = true;
        };
        body.PreviewKeyDown += key;
        // close is assigned only once the card is shown. Dismissing the card resolves the dialog
        // with null.
        close = ShowEmbeddedCard(body, 560, () => finish(null)); body.Focus();
        return answer.Task;
        void add(char digit)
        {
            // A rejected digit beeps and leaves the display unchanged.
            if (!buffer.TryAdd(digit))
            {
                SystemSounds.Beep.Play();
                Notice("");
                return;
            }
            // Any new digit drops an earlier tally, because the count no longer matches the
            // amount.
            centavosToCash();
            display.Text = buffer.Display;
            feedback.Text = "";
        }

        void clear()
        {
            // An empty buffer makes Clear a silent no-op.
            if (buffer.Unsigned.Length == 0 && buffer.Amount == 0) return;
            // Clear is checked against the denominations blocked by the current tally. On failure
            // the tally is replaced with the fallback set.
            if (!buffer.Clear(new Core.BillDenominationGuard().Resolve(CashDenominationsOf(counts))))
            {
                SystemSounds.Beep.Play();
                clearInvalidTally();
                display.Text = "";
                feedback.Text = "";
                Notice("");
                return;
            }
            display.Text = buffer.Display;
            feedback.Text = "";
            counts = null;
        }

        void del()
        {
            if (buffer.Unsigned.Length == 0 && buffer.Amount == 0) return;
            if (!buffer.Delete(new Core.BillDenominationGuard().Resolve(CashDenominationsOf(counts))))
            {
                SystemSounds.Beep.Play();
                clearInvalidTally();
                display.Text = buffer.Display;
                feedback.Text = "";
                Notice("");
                return;
            }
            // An empty buffer shows a blank display rather than the formatted zero.
            display.Text = buffer.Unsigned.Length == 0 ? "" : buffer.Display;
            feedback.Text = "";
            counts = null;
        }

        async Task submitCashOut()
        {
            if (busy) return;
            if (!ValidCashRequest())
            {
                updateState();
                return;
            }
            // busy blocks re-entry and keeps the card open if finish is called during the drain.
            busy = true;
            pending = CashDrawerMonitor.BillPayloadScan.None;
            await drainPendingPayload();
            // Still busy means no step finished the dialog, so the buttons are enabled again.
            if (busy)
                submit.IsEnabled = cancel.IsEnabled = true;
        }

        void updateState()
        {
            // Buttons are enabled first, then disabled again below if the amount fails validation.
            submit.IsEnabled = cancel.IsEnabled = true;
            if (!ValidCashRequest())
            {
                submit.IsEnabled = false;
                // The message names the accepted range of $0.01 through $99,999.99.
                feedback.Text = buffer.Text.Length == 0
                    ? "Enter cash out"
                    : "Enter a valid cash out: from $0.01 through $99,999.99";
                return;
            }
            var blocked = new Core.BillDenominationGuard().Resolve(CashDenominationsOf(counts));
            // Digits the tally blocks are removed; the result is validated again after that.
            if (buffer.Delete(blocked))
            {
                display.Text = buffer.Unsigned.Length == 0 ? "" : buffer.Display;
                if (!ValidCashRequest())
                    submit.IsEnabled = false;
            }
        }

        bool ValidCashRequest()
        {
            try
            {
                // Validation works by building a request: the constructor throws
                // InvalidOperationException when the request is rejected.
                new Core.CashOutRequest(Sale.MovementPrincipalId,
                                        buffer.Amount,
                                        c => ValidateRequest(c,
                                                             new Core.BillDenominationGuard().Resolve(
                                                                 CashDenominationsOf(counts)),
                                                             new CashReasonEvidence(false, false, false)),
                                        clearInvalidTally);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        async Task<bool> confirmCleanBill(Core.BillReceiptScan scan)
        {
            // Counts active CASHLOG folio rows for the bill identity rule, where mot_anu is 0 or
            // null. None means clean-bill identities are not configured.
            if (Schema.CreateCommand(
                 _cart.DatabasePath,
                 "select count(*) from folio where coalesce(code_system,'')='CASHLOG' and coalesce(razon,'')=@rule and coalesce(mot_anu,'0')='0'")
                .Set("@rule", Core.DetailRules.BillIdentityRuleId).Int() == 0)
            {
                _ = await Confirmation("No clean bill required",
                               "Clean-bill identities are required before cash can be recorded.",
                               "blue");
                return false;
            }
            var text = "Accepted bill\n\n"
                       + $"Code: {scan.Code}\n\n"
                       + scan.UnitValue.ToString("C2", CultureInfo.GetCultureInfo("en-US"))
                       + (scan.Count == 1 ? "" : $" × {scan.Count}")
                       + " · "
                       + scan.AggregateValue.ToString("C2", CultureInfo.GetCultureInfo("en-US"))
                       + "\n\nDrop it, collect any returned original, then press Accept clean bill.";
            // Only an explicit Accept returns true; Cancel or dismissing the prompt counts as
            // refusal.
            return await Confirmation("Collect bill", text, "blue", "Accept clean bill", "Cancel") == true;
        }

        async Task requestDrawer()
        {
            pending = CashDrawerMonitor.BillPayloadScan.None;
            if (_stationDevices is not null)
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // The drawer request is limited to 10 seconds and also stops when the window
                    // closes.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    var receipt = await _stationDevices.PrimaryPrinter.AcceptCashDropAsync(
                        Sale.MovementPrincipalId,
                        timeout.Token);
                    // A pending payload is drained only if the dialog is still submitting.
                    if (receipt.Accepted && busy)
                        await drainPendingPayload();
                    else if (!receipt.Accepted)
                        Notice("The drawer did not confirm cash drop.");
                }
                catch (OperationCanceledException) { return; }
                catch (Exception)
                {
                    Notice("Could not open the drawer · Check the printer");
                    return;
                }
        }

        async Task drainPendingPayload()
        {
            // Each accepted scan is taken and cleared before its await, so the same scan is never
            // handled twice.
            while (busy && pending.Accepted)
            {
                var scan = pending.Scan!;
                pending = CashDrawerMonitor.BillPayloadScan.None;
                if (!await confirmCleanBill(scan))
                {
                    // On a refused bill, submission stops and the drawer is asked for again.
                    busy = false;
                    await requestDrawer();
                    return;
                }
                var record = await _cart.RecordCashOutAsync(Sale.MovementPrincipalId,
                                                            buffer.Amount,
                                                            content => ValidateRequest(content,
                                                                new Core.BillDenominationGuard().Resolve(
                                                                    CashDenominationsOf(counts)),
                                                                new CashReasonEvidence(default, true, true)),
                                                            clearInvalidTally,
                                                            scan.Code);
                var target = await ResolvePrintTarget(_stationDevices);
                // When the target is blocked, the cash out stays recorded and the dialog closes
                // without printing.
                if (target?.Blocked == true)
                {
                    Notice(ReceiptUnavailable);
                    finish(record);
                    return;
                }
                if (target is null)
                {
                    // With no print target chosen, the owned output is resolved with a reason, so
                    // the operation is not left waiting for a receipt.
                    await _cart.ResolveOwnedOutputAsync(Core.ExternalMovementOperation.CashOut,
                                                        record.Request.OperationId,
                                                        0x4f50_4445,
                                                        "Operator chose not to print the clean-bill receipt copy.");
                    Notice("Cash out recorded · No receipt printed");
                    finish(record);
                    return;
                }
                // Another path may already own this receipt's output. When the claim fails,
                // printing is skipped.
                if (!await _cart.TryBeginExternalMovementOutputAsync(
                     Core.ExternalMovementOperation.CashOut,
                     record.Request.OperationId))
                {
                    Notice("Cash out recorded · Receipt already confirmed");
                    finish(record);
                    return;
                }
                try
                {
                    var document = new Core.TextReceiptDocument(
                        CloudCore.MakeKey(),
                        "Cash Out",
                        record.PrintableText,
                        "COBRO EN EFECTIVO",
                        Sale.LocationId);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(20));
                    var outcome = await target.Devices.PrimaryPrinter.PrintReceiptAsync(document, timeout.Token);
                    // The print outcome is recorded against the document token even when the
                    // printer reports a failure.
                    await _cart.RecordExternalMovementOutputAsync(Core.ExternalMovementOperation.CashOut,
                                                                  record.Request.OperationId,
                                                                  document.Token,
                                                                  outcome.Detail);
                    // Outcome stages outside the enum are shown as receipt unavailable.
                    Notice(Enum.IsDefined(typeof(Core.ReceiptPrintFailureStage), outcome.Stage)
                               ? MapReceiptOutcome(outcome)
                               : ReceiptUnavailable);
                }
                catch (OperationCanceledException)
                {
                    Notice(ReceiptUnavailable);
                }
                catch (Exception)
                {
                    Notice(ReceiptUnavailable);
                }
                finally
                {
                    // Runs after every print attempt, including failures. A device name is passed
                    // only for a saved printer.
                    await _cart.RollbackDetachedPeersAsync(
                        target.Devices,
                        target.Kind == "Saved printer" ? target.Name : null);
                }
                finish(record);
            }
        }

        bool ValidateRequest(string content,
                             IReadOnlySet<int> blocked,
                             CashReasonEvidence reason)
        {
            try
            {
                // 0.01 is the smallest valid amount, so this checks the content and blocked set
                // without depending on the entered amount.
                new Core.CashOutRequest(Sale.MovementPrincipalId, 0.01, content, _ => { }, blocked, reason);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        async Task tallyCash()
        {
            if (!ValidCashRequest())
                return;
            counts = await OpenCashTally(counts);
            if (counts is not null)
            {
                updateState();
                if (!ValidCashRequest())
                    submit.IsEnabled = false;
            }
            if (counts is not null)
                feedback.Text = "";
        }

        void clearInvalidTally()
        {
            // Fallback tally: the first six entries are flagged true and the coin values false.
            counts = new[]
            {
                new Core.CashCount(0, null, true),
                new Core.CashCount(50, null, true),
                new Core.CashCount(20, null, true),
                new Core.CashCount(10, null, true),
                new Core.CashCount(5, null, true),
                new Core.CashCount(1, null, true),
                new Core.CashCount(0.5, null, false),
                new Core.CashCount(0.25, null, false),
                new Core.CashCount(0.10, null, false),
                new Core.CashCount(0.05, null, false),
                new Core.CashCount(0.01, null, false)
            };
        }

        // Any digit entry discards the tally.
        void centavosToCash() => counts = null;

        void finish(Core.CashOutRecord? record)
        {
            // finish is idempotent; only the first call sets the result.
            if (closed) return;
            closed = true;
            // While a submission is in progress the card stays open and only the result is set.
            if (!busy)
            {
                body.PreviewKeyDown -= key;
                close();
            }
            answer.TrySetResult(record);
        }
    }

    private async void ShowCashOutReceipts()
    {
        if (_working || _modal || !_cart.Ready) return;
        await RunSaleCommand(async () =>
        {
            var records = await _cart.ReadCashOutReceiptsAsync();
            if (records.Count == 0)
            {
                Notice("No cash-out receipts saved on this station.");
                return;
            }
            var record = await ChooseCashOutReceipt(records);
            if (record is not null) ShowCashOutReceipt(record);
        });
    }

    private Task<Core.CashOutRecord?> ChooseCashOutReceipt(IReadOnlyList<Core.CashOutRecord> records)
    {
        var answer = new TaskCompletionSource<Core.CashOutRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        var panel = Ui.Grid("Auto,*,54", "*", 0, 10);
        panel.Margin = new Thickness(20);
        // The height is clamped to 420..760, so a 900-pixel window gives 760 and a 400-pixel one
        // gives 420.
        panel.Height = Math.Max(420, Math.Min(760, ActualHeight - 60));
        Ui.Put(panel, Ui.Text("Cash-out receipts", 27, true), 0);
        var list = new ListBox
        {
            ItemsSource = records,
            DisplayMemberPath = nameof(Core.CashOutRecord.Reference), FontSize = 17
        };
        Ui.Put(panel, list, 1);
        var footer = Ui.Grid("54", "*,*", 8, -1);
        var open = Ui.Button("Open", () =>
        {
            if (list.SelectedItem is Core.CashOutRecord record)
            {
                close();
                answer.TrySetResult(record);
            }
        }, "blue", null, 18);
        var closeButton = Ui.Button("Close", () =>
        {
            close();
            answer.TrySetResult(null);
        }, "red", null, 18);
        Ui.Put(footer, open, 0);
        Ui.Put(footer, closeButton, 0, 1);
        Ui.Put(panel, footer, 2);
        // Dismissing the card resolves with null, the same as Close.
        close = ShowEmbeddedCard(panel, 760, () => answer.TrySetResult(null), true);
        // The first receipt is preselected, so Open works without a tap. The caller has already
        // returned for an empty list.
        list.SelectedIndex = 0;
        return answer.Task;
    }

    private void ShowCashOutReceipt(Core.CashOutRecord record)
    {
        var panel = Ui.Grid("Auto,*,Auto,54", "*", 0, 10);
        panel.Margin = new Thickness(20);
        // The height is clamped to 440..780 relative to the window.
        panel.Height = Math.Max(440, Math.Min(780, ActualHeight - 50));
        Ui.Put(panel, Ui.Text("Cash-out receipt", 27, true), 0);
        var paper = new TextBox
        {
            Text = Core.CashOutRules.Format(record),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 17,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Ui.Put(panel, paper, 1);
        var status = Ui.Text("", 15, false, "Accent");
        Ui.Put(panel, status, 2);
        Action close = () => { };
        var footer = Ui.Grid("54", "*,*", 8, -1);
        var print = Ui.Button("Print copy", async () =>
        {
            if (_stationDevices is null) return;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                // The copy prints the text shown on screen, not a freshly formatted record.
                status.Text = await _stationDevices.PrintRegisterTextAsync("Cash Out copy", paper.Text, timeout.Token, false);
            }
            catch (Exception error)
            {
                // The error is shown in the card instead of being raised.
                status.Text = UserFacingMessages.Text(error.Message);
            }
        }, "green", "printer", 18);
        var closeButton = Ui.Button("Close", () => close(), "red", null, 18);
        Ui.Put(footer, print, 0);
        Ui.Put(footer, closeButton, 0, 1);
        Ui.Put(panel, footer, 3);
        close = ShowEmbeddedCard(panel, 760, null, true);
        closeButton.Focus();
    }

    private async void ShowCashTally()
    {
        if (_working || _modal || !_cart.Ready) return;
        // A cancelled tally shows nothing.
        var counts = await OpenCashTally(null);
        if (counts is null) return;
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Ui.Text("Cash count", 27, true));
        panel.Children.Add(new TextBox
        {
            Text = Core.CashOutRules.FormatCount(counts),
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 17,
            Margin = new Thickness(0, 12, 0, 12),
            MinHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Action close = () => { };
        var closeButton = Ui.Button("Close", () => close(), "red", null, 18);
        closeButton.Height = 54;
        panel.Children.Add(closeButton);
        close = ShowEmbeddedCard(panel, 720, null, true);
        closeButton.Focus();
    }
}
