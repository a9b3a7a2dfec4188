/*
 * Sizes cart rows, turns swipe and tap gestures on cart lines into void, repeat, quantity and
 * price actions, and runs the cash-out, cash-out receipt and cash-tally cards. A gesture captures
 * a CartQuickActionTarget holding the sale id, revision, line number and line id. Before any
 * action runs, ResolveCartTarget checks that target against the current cart snapshot. The open
 * swipe row, the swipe target, the quick-action target and the last tap are shared fields, and
 * each gesture resets the others. ReadCashOut returns a task that is completed by submit, cancel
 * or closing the card. ShowCashOut then prints a claimed output and shows the receipt.
 */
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
    /// Row height is the larger of a scaled floor and the height the description cell needs, plus a
    /// strip for age-authorized lines. At scale 1, a plain line uses font 13 and a floor of max(48,
    /// 40) = 48. A modifier with the default size 12 uses font 12 and a floor of max(24, 12 * 1.5 +
    /// 6) = 24. An age-authorized line adds max(20, 18) = 20.
    /// </summary>
    private double CartRowHeight(Core.DetailLine line)
    {
        // A line counts as a modifier when it carries a non-empty parent id.
        var modifier = line.ModifierParentId != Guid.Empty;
        var fontSize = modifier
            ? Math.Max(9, (_practiceAppearance?.ModifierSize ?? 12) * _cartScale)
            : Math.Max(10, 13 * _cartScale);
        var minimum = modifier
            ? Math.Max(24, Math.Max(22, (_practiceAppearance?.ModifierSize ?? 12) * 1.5 + 6) * _cartScale)
            : Math.Max(48, 40 * _cartScale);
        // Lines not present in _cartTree fall back to CartModifierTreeInfo.Plain.
        var tree = _cartTree.GetValueOrDefault(line.Noline, CartModifierTreeInfo.Plain);
        return Math.Max(minimum,
                        CartDetailLayout.MinimumHeight(line,
                                                       DualActive,
                                                       _creditDetailLines.GetValueOrDefault(line.LineId),
                                                       tree.Modifier,
                                                       fontSize))
               + (line.AgeAuthorizedAt.HasValue ? Math.Max(20, 18 * _cartScale) : 0);
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree that returns the first ScrollViewer below
    /// owner; owner itself is never tested.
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
    /// Returns null when interaction is disallowed or the line is no longer in the current snapshot
    /// with the same number and id and Borrador equal to 0.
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
        // Sale id and revision are recorded so that a later resolution is made against the sale as
        // it was when the gesture began.
        return new CartQuickActionTarget(snapshot.Header.SaleId, snapshot.Header.Revision, value.Noline, value.LineId);
    }

    /// <summary>
    /// With requireSelection, the grid's selected row supplies the line number passed to Resolve
    /// instead of the target's own number. The resolved detail line is then mapped back to its grid
    /// row by LineId and Noline, and null is returned if no row matches.
    /// </summary>
    private PreviewLine? ResolveCartTarget(CartQuickActionTarget? target, bool requireSelection)
    {
        if (!CartInteractionAllowed || target is null) return null;
        int? selected = requireSelection
            ? (_cartGrid.SelectedItem as PreviewLine)?.Calculated.Noline
            : target.Number;
        var line = target.Resolve(_cart.Current, selected, false);
        if (line is null) return null;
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
        // Revealing a swipe cancels any pending double tap and hides the quick-action bar and
        // modifier button, so only one interaction mode is active.
        _cartLastTap = null;
        _cartQuickTarget = null;
        _cartActionBar.Visibility = Visibility.Collapsed;
        if (_cartModifierButton is not null)
            _cartModifierButton.Visibility = Visibility.Collapsed;
        // Only one row may be open at a time; a different row that was open is closed first.
        if (_openCartRow != row)
            _openCartRow?.Close(true);
        _openCartRow = row;
        // The target is captured at reveal time; if the line is not actionable, the swipe is
        // closed at once.
        _cartSwipeTarget = row.Line is { } line ? CaptureCartTarget(line) : null;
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
        // With no actionable target or with shortcuts shown, the previous tap is forgotten so it
        // cannot pair with a later one.
        if (target is null || _cartShortcutsVisible)
        {
            _cartLastTap = null;
            RefreshCartInteractionAvailability();
            QueueSaleFocus();
            return;
        }
        // The uint cast makes "no previous tap" (-1) and any negative difference very large, so
        // they fail the 450 limit. For example, taps at 1000 and 1300 give 300, which counts as a
        // double tap.
        var elapsed = (uint)(last.HasValue ? tap.Timestamp - last.Value.Item4 : -1);
        // && binds tighter than ||, so a single-click tap counts only when it lands within 450 of
        // the last one.
        var doubleTap = tap.ClickCount == 2 || tap.ClickCount == 1 && elapsed > 0 && elapsed <= 450;
        var sameLine = last is { } previous
                       && previous.Item1 == target.SaleId
                       && previous.Item2 == target.Revision
                       && previous.Item3 == target.LineId;
        // A repeat needs the same sale, revision and line, and the two taps must be no more than
        // 20 apart on each axis.
        var repeated = sameLine
                       && doubleTap
                       && Math.Abs(tap.Position.X - last!.Value.Item5.X) <= 20
                       && Math.Abs(tap.Position.Y - last.Value.Item5.Y) <= 20;
        // A recognized repeat clears the last tap, so a third tap starts a new pair instead of
        // firing again.
        _cartLastTap = repeated
            ? null
            : (target.SaleId, target.Revision, target.LineId, tap.Timestamp, tap.Position);
        RefreshCartInteractionAvailability();
        // A double tap opens the quick-action bar. The bar is shown only if the target still
        // resolves against the current selection.
        if (repeated)
        {
            CloseCartSwipe();
            _cartQuickTarget = target;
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
        // Actions from a row that is not the tracked open row are ignored, since they come from a
        // row that was already closed.
        if (row != _openCartRow) return;
        var target = _cartSwipeTarget;
        var line = ResolveCartTarget(target, false);
        if (line is null)
        {
            ResetCartInteractions();
            return;
        }
        // ExecuteCartAction resolves with requireSelection, so selecting the line here makes that
        // resolution use this line's number.
        _cartGrid.SelectedItem = line;
        ExecuteCartAction(action, target);
    }

    private void ExecuteCartQuickAction(string action)
    {
        var target = _cartQuickTarget;
        // A quick action fails and resets all interaction state when shortcuts are visible or the
        // selection no longer matches the target.
        if (_cartShortcutsVisible || ResolveCartTarget(target, true) is null)
        {
            ResetCartInteractions();
            return;
        }
        ExecuteCartAction(action, target);
    }

    private void ExecuteCartAction(string action, CartQuickActionTarget? target)
    {
        // Unknown action names are ignored before any state is touched.
        if (action is not ("void" or "repeat" or "quantity" or "price")) return;
        var line = ResolveCartTarget(target, true);
        if (line is null) return;
        // Interaction state is reset before dispatch, so the bar and swipe are closed whichever
        // action runs.
        ResetCartInteractions();
        switch (action)
        {
            case "void":
                // The task is discarded; RunSaleCommand runs the void against the row resolved
                // above.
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

    /// <summary>
    /// Nothing opens while work or another modal is in progress or the cart is not ready. After a
    /// recorded cash out, output is printed only if station devices exist and the cart grants the
    /// claim for this operation id. The receipt card is shown whether printing ran, failed or was
    /// skipped.
    /// </summary>
    private async void ShowCashOut()
    {
        if (_working || _modal || !_cart.Ready) return;
        var result = await ReadCashOut();
        if (result is null) return;
        if (_stationDevices is not null)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // The print is bounded to 20 seconds and is also cancelled when the window
                // lifetime ends.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                if (await _cart.ClaimCashOutOutputAsync(result.Request.OperationId))
                    Notice(await _stationDevices.PrintRegisterTextAsync(
                        "Cash Out", Core.CashOutRules.Format(result), timeout.Token));
            }
            catch (Exception)
            {
                Notice("Cash out recorded · Check the printer and drawer before requesting another copy");
            }
        }
        ShowCashOutReceipt(result);
    }

    private Task<Core.CashOutRecord?> ReadCashOut()
    {
        // The local variables below are the card's state, captured by the local functions. The
        // task completes exactly once, through submit, cancel or onClosed.
        var answer = new TaskCompletionSource<Core.CashOutRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var buffer = new Core.PosNumericBuffer(Core.PosNumericMode.CashOut);
        IReadOnlyList<Core.CashCount>? counts = null;
        Core.CashOutRequest? pending = null;
        bool busy = false,
             closed = false;
        // Stays a no-op until ShowEmbeddedCard returns the real close action.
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
        // Keys are laid out by index: row i / 3, column i % 3, so "7" is at (0,0) and "3" is at
        // (2,2).
        string[] digits = { "7", "8", "9", "4", "5", "6", "1", "2", "3" };
        for (var i = 0; i < digits.Length; i++)
        {
            var digit = digits[i][0];
            Ui.Put(keys, Ui.Button(digits[i], () => press(digit), "slate", null, 28), i / 3, i % 3);
        }
        // Code -1 means clear and 127 means delete; press handles both.
        Ui.Put(keys, Ui.Button("Clear", () => press(-1), "red", null, 18), 3);
        Ui.Put(keys, Ui.Button("0", () => press('0'), "slate", null, 28), 3, 1);
        Ui.Put(keys, Ui.Button("Del", () => press(127), "purple", null, 18), 3, 2);
        // Declared before creation so updateEnabled can refer to all three buttons.
        Button? tally = null,
                submit = null,
                cancel = null;
        tally = Ui.Button("Tally Cash", tallyCash, "blue", null, 19);
        submit = Ui.Button("Record cash out", submitCashOut, "green", null, 19);
        cancel = Ui.Button("Cancel", cancelCashOut, "red", null, 19);
        Ui.Put(body, tally, 5);
        Ui.Put(body, submit, 6);
        Ui.Put(body, cancel, 7);
        KeyEventHandler key = (_, e) =>
        {
            // Key chords with Alt, Control or Windows are left to other handlers.
            if ((Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Windows)) != 0) return;
            // Top-row and numpad digits map to '0' to '9' and Backspace to 127; Enter submits.
            var code = e.Key >= Key.D0 && e.Key <= Key.D9 ? e.Key - Key.D0 + '0'
                : e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 ? e.Key - Key.NumPad0 + '0'
                : e.Key == Key.Back ? 127
                : e.Key == Key.Enter ? 13
                : 0;
            // Unmapped keys are not marked handled, so they keep their normal behaviour.
            if (code == 0) return;
            e.Handled = true;
            if (code == 13) submitCashOut();
            else press(code);
        };
        body.PreviewKeyDown += key;
        // Focus goes to the body so its PreviewKeyDown handler receives typed digits.
        close = ShowEmbeddedCard(body, 560, onClosed); body.Focus();
        return answer.Task;

        // Ignored while busy, closed or while a request is pending. Any edit drops the tallied
        // counts, so a request carries counts only when its amount came from a tally and was not
        // changed.
        void press(int code)
        {
            if (busy || closed || pending is not null) return;
            if (code == -1) buffer = new Core.PosNumericBuffer(Core.PosNumericMode.CashOut);
            else buffer.KeyPress(code);
            display.Text = buffer.Display;
            feedback.Text = "";
            counts = null;
        }

        void updateEnabled()
        {
            keys.IsEnabled = tally!.IsEnabled = submit!.IsEnabled = cancel!.IsEnabled = !busy;
        }

        // Busy disables every control while the tally card is open; finally re-enables them even
        // if the tally is cancelled.
        async void tallyCash()
        {
            if (busy || closed || pending is not null) return;
            busy = true;
            updateEnabled();
            try
            {
                if (await OpenCashTally(counts) is not { } result) return;
                (counts, buffer) = (result, new Core.PosNumericBuffer(Core.PosNumericMode.CashOut));
                // The total is turned into whole cents and typed into a fresh buffer digit by
                // digit; a total of 123.45 keys "12345".
                foreach (var c in (Core.CashTally.Total(result) * 100m).ToString("0", CultureInfo.InvariantCulture))
                    buffer.KeyPress(c);
                display.Text = buffer.Display;
                feedback.Text = "Cash count accepted · Confirm the cash-out amount";
            }
            finally
            {
                busy = false;
                if (!closed) updateEnabled();
            }
        }

        async void submitCashOut()
        {
            if (busy || closed) return;
            // Zero and negative amounts are rejected before a request is built.
            if (buffer.Value <= 0)
            {
                feedback.Text = "Enter an amount greater than zero.";
                return;
            }
            // While pending is set, press and tally are blocked, so the amount cannot change
            // during recording.
            pending ??= new Core.CashOutRequest(Guid.NewGuid(), _original!.Station, _original.Cashier.Id, buffer.Value, counts);
            busy = true;
            updateEnabled();
            Ui.SetWorking(submit!, true);
            try
            {
                var record = await _cart.RecordCashOutAsync(pending);
                // closed is set before close() so that the card's close callback does not also
                // complete the answer with null.
                closed = true;
                close();
                answer.TrySetResult(record);
            }
            catch (Exception exception)
            {
                feedback.Text = UserFacingMessages.Text(exception.Message);
                // Clearing pending after a failure means a retry builds a new request with a new
                // operation id.
                pending = null;
            }
            finally
            {
                busy = false;
                Ui.SetWorking(submit!, false);
                if (!closed) updateEnabled();
            }
        }

        void cancelCashOut()
        {
            // Cancel is refused while a record or tally is running.
            if (closed || busy) return;
            closed = true;
            close();
            answer.TrySetResult(null);
        }

        // Called when the card closes by any route. It detaches the key handler and completes the
        // task with null unless submit or cancel already did.
        void onClosed()
        {
            body.PreviewKeyDown -= key;
            if (!closed)
            {
                closed = true;
                answer.TrySetResult(null);
            }
        }
    }

    private async void ShowCashOutReceipts()
    {
        // Receipts are read and chosen inside RunSaleCommand; an empty list only shows a notice.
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
        // Open sets the result before closing, so the null from the card's close callback is
        // ignored by TrySetResult.
        var answer = new TaskCompletionSource<Core.CashOutRecord?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action close = () => { };
        var panel = Ui.Grid("Auto,*,54", "*", 0, 10);
        panel.Margin = new Thickness(20);
        // Height follows the window minus 60, clamped to 420 to 760; a 900-high window gives 760
        // and a 400-high window gives 420.
        panel.Height = Math.Max(420, Math.Min(760, ActualHeight - 60));
        Ui.Put(panel, Ui.Text("Cash-out receipts", 27, true), 0);
        var list = new ListBox
        {
            ItemsSource = records,
            DisplayMemberPath = nameof(Core.CashOutRecord.Reference), FontSize = 17
        };
        Ui.Put(panel, list, 1);
        var footer = Ui.Grid("54", "*,*", 8, -1);
        // Does nothing until a receipt is selected.
        var open = Ui.Button("Open", () =>
        {
            if (list.SelectedItem is Core.CashOutRecord record)
            {
                answer.TrySetResult(record);
                close();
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
        close = ShowEmbeddedCard(panel, 760, () => answer.TrySetResult(null), true);
        // The first receipt is preselected; the caller only opens this card with at least one
        // record.
        list.SelectedIndex = 0;
        return answer.Task;
    }

    /// <summary>
    /// Shows the formatted receipt in a read-only monospaced box. A copy can be printed from its
    /// text, and the status line shows the printer's reply or the error message.
    /// </summary>
    private void ShowCashOutReceipt(Core.CashOutRecord record)
    {
        var panel = Ui.Grid("Auto,*,Auto,54", "*", 0, 10);
        panel.Margin = new Thickness(20);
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
            // Without station devices, the print button has no effect.
            if (_stationDevices is null) return;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                status.Text = await _stationDevices.PrintRegisterTextAsync("Cash Out copy", paper.Text, timeout.Token, false);
            }
            catch (Exception error)
            {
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

    /// <summary>
    /// Runs a standalone cash count and shows its formatted totals; nothing is recorded and no
    /// amount is returned.
    /// </summary>
    private async void ShowCashTally()
    {
        if (_working || _modal || !_cart.Ready) return;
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

    /// <summary>
    /// Height the cart's description cell needs: its description line at the row font, plus the
    /// 11-point regular-price line that CartDescriptionCell shows while dual pricing is active and
    /// the credit line's amount differs.
    /// </summary>
    private static class CartDetailLayout
    {
        /// <summary>
        /// Height is ceil(fontSize × line spacing) plus 6 for modifiers or 12 otherwise. For
        /// example, font 13 with spacing 1.33 gives 18 + 12 = 30. The regular-price line is added
        /// only when dual pricing is active and a credit line exists with a different amount.
        /// </summary>
        internal static double MinimumHeight(Core.DetailLine line, bool dualActive, Core.DetailLine? credit,
                                             bool modifier, double fontSize)
        {
            var spacing = SystemFonts.MessageFontFamily.LineSpacing;
            var height = Math.Ceiling(fontSize * spacing) + (modifier ? 6 : 12);
            if (dualActive && credit is not null && credit.Priceext != line.Priceext)
                height += Math.Ceiling(11 * spacing);
            return height;
        }
    }
}
