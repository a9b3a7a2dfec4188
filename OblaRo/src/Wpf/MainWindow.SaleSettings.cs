/*
 * Shows a modal cash-count pad where the operator enters how many bills of each denomination are
 * on hand. The returned task resolves to the normalized counts, or to null on cancel or dismissal.
 * The method builds the cards, keypad and buttons, returns at once, and leaves its local functions
 * behind as event handlers over shared locals: counts holds each integer count, entries and
 * amounts hold the matching boxes and labels, and active is the count the keypad edits. Every
 * change ends in TallyOneInstance, which refreshes the amounts, the total and the Update button.
 * Close and Dismissed both set closed, so only the first of them sets the result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using OblaRo.Core;
namespace OblaRo.Wpf;

sealed partial class MainWindow
{
    /// <summary>
    /// Denominations default to CashDenominations.Defaults. initialCounts is looked up per
    /// denomination, and a missing entry counts as zero. minimum is only shown as the sale total in
    /// the header and does not limit what can be confirmed.
    /// </summary>
    Task<IReadOnlyList<CashCount>?> ShowCountModalAsync(
        string title,
        decimal minimum,
        IReadOnlyList<decimal>? denominations = null,
        IReadOnlyDictionary<decimal, int>? initialCounts = null)
    {
        var answer = new TaskCompletionSource<IReadOnlyList<CashCount>?>();
        // Sorting in descending order fixes the index order that every array below shares: 1, 5,
        // 20, 100 becomes 100, 20, 5, 1, so index 0 is the largest bill.
        var denominationValues = (denominations ?? CashDenominations.Defaults).OrderByDescending(x => x).ToArray();
        var counts = denominationValues.Select(CountFor).ToArray();
        var amounts = Enumerable.Range(0, denominationValues.Length).Select(_ => UiFactory.Text()).ToArray();
        var entries = new TextBox[denominationValues.Length];
        // Cash counts are small and already normalized. Select the first
        // nonzero preset, otherwise the largest denomination, so a keypad press
        // always lands in an obvious active count without a phantom $0 count.
        var active = counts.Length == 0 ? -1 : Array.FindIndex(counts, 0, Math.Min(counts.Length, 6), x => x > 0);
        // FindIndex scans only the first six counts, the ones that can have a card. With initial
        // counts 0, 0, 3 the active index becomes 2, and when none is positive the -1 result falls
        // back to 0.
        if (active < 0) active = 0;
        // changing is raised while SetCount writes a box itself, so HandleEntry ignores that echo.
        // closed stops every handler once a result is chosen or the modal is gone.
        bool changing = false, closed = false;
        bool compact = UiSizing.IsSingleMonitorVisualQualification || UiSizing.IsNarrow568x320 || UiSizing.IsCompact;
        var body = PosGrid.Create([new(1, GridUnitType.Star)], [new(compact ? 85 : 125), new(1, GridUnitType.Star), new(compact ? 190 : 260), new(88), new(compact ? 56 : 92)]);
        // Non-compact, the height is ActualHeight minus 50 held between 540 and 800, so a
        // 700-pixel window gives 650 and a 1000-pixel one gives 800. Resize reapplies the same
        // formula.
        body.Height = Math.Max(compact ? 560 : 540, Math.Min(compact ? 660 : 800, ActualHeight - (compact ? 90 : 50)));
        int CountFor(decimal x) => initialCounts?.GetValueOrDefault(x) ?? 0;
        var header = PosGrid.Create([new(1, GridUnitType.Star)], [new(45), new(compact ? 40 : 80)]);
        header.Add(UiFactory.Text(title, compact ? 24 : 32, true), 0, 0);
        header.Add(UiFactory.Text($"Sale total ${minimum:0.00}", compact ? 18 : 27, foregroundKey: UiTokens.SaleText), 0, 1);
        var totalLabel = UiFactory.Text("Total $0.00", compact ? 20 : 32, true);
        var confirm = UiFactory.Button("Update", $"Update {title}", compact ? 124 : 180, compact ? 44 : 58, compact ? 38 : 58, false, UiTokens.AccentActionBrushKey);
        confirm.FontSize = compact ? 22 : 28;
        var feedback = UiFactory.Text("Enter count per denomination.", foregroundKey: UiTokens.SaleText);
        var actions = PosGrid.Create([new(compact ? 132 : 220), new(1, GridUnitType.Star), new(compact ? 132 : 220)], [new(1, GridUnitType.Star)]);
        actions.Add(totalLabel, 0, 0); actions.Add(feedback, 1, 0);
        confirm.HorizontalAlignment = HorizontalAlignment.Right; actions.Add(confirm, 2, 0);
        var cancelBar = PosGrid.Create([new(1, GridUnitType.Star), new(compact ? 200 : 320), new(1, GridUnitType.Star)], [new(compact ? 42 : 64)]);
        var cancel = UiFactory.Button("Cancel", "Cancel cash count", compact ? 156 : 240, compact ? 38 : 48, compact ? 34 : 48, false, UiTokens.DangerActionBrushKey);
        cancel.FontSize = compact ? 18 : 24; cancelBar.Add(cancel, 1, 0);
        var columns = PosGrid.Create([new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)], [new(1, GridUnitType.Star), new(1, GridUnitType.Star)]);
        // The card grid is three columns by two rows, so at most six denominations get a card.
        // Index r * 3 + i puts indices 0, 1, 2 in the top row above 3, 4, 5.
        for (int i = 0; i < 3; i++) for (int r = 0; r < 2; r++) {
            int index = r * 3 + i;
            if (index >= denominationValues.Length) continue;
            var card = new Border { BorderBrush = UiTokens.Border, BorderThickness = UiTokens.Hairline, Background = UiTokens.Panel, Child = PosGrid.Create([new(1, GridUnitType.Star)], compact ? [new(42), new(28), new(32), new(28)] : [new(80), new(42), new(46), new(42)]) };
            Grid.SetRow(card, r); Grid.SetColumn(card, i);
            var label = (PosGrid)card.Child;
            label.Add(UiFactory.Text($"${Core.CashTally.Normalize([new CashCount(denominationValues[index], 1)])[0].Denomination.ToString("0", CultureInfo.InvariantCulture)} Bill", compact ? 25 : 39, true, center: true), 0, 0);
            entries[index] = UiFactory.Input(compact ? 24 : 38);
            entries[index].MaxLength = 7; // A cash-drawer count can exceed three digits; do not cap repair entry at 999.
            entries[index].TextAlignment = TextAlignment.Center;
            AutomationProperties.SetName(entries[index], AccessibilityTokens.CountEntryName(denominationValues[index]));
            var minus = UiFactory.Button("-", AccessibilityTokens.CountButtonName("Decrease", $"{denominationValues[index]:0.##} bill"), 60, compact ? 34 : 60, compact ? 28 : 60);
            minus.FontSize = compact ? 30 : 40; minus.Content = UiFactory.Text("-", compact ? 30 : 40, true);
            var plus = UiFactory.Button("+", AccessibilityTokens.CountButtonName("Increase", $"{denominationValues[index]:0.##} bill"), 60, compact ? 34 : 60, compact ? 28 : 60);
            plus.FontSize = compact ? 30 : 40; plus.Content = UiFactory.Text("+", compact ? 30 : 40, true);
            var controls = PosGrid.Create([new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)], [new(1, GridUnitType.Star)]);
            controls.Add(minus, 0, 0); controls.Add(entries[index], 1, 0); controls.Add(plus, 2, 0);
            label.Add(controls, 0, 1);
            amounts[index] = UiFactory.Text("0.00", compact ? 19 : 29, true, foregroundKey: UiTokens.SaleText, center: true);
            label.Add(amounts[index], 0, 2); label.Add(UiFactory.Money($"x ${Core.CashTally.Normalize([new CashCount(denominationValues[index], 1)])[0].Denomination:0.##}", compact ? 16 : 24, true), 0, 3);
            int captured = index;
            void select() => SetCount(captured, Math.Max(0, counts[captured] - 1));
            minus.Click += (_, _) => select();
            // Increase stops at 9999999, the largest value that fits the seven-character limit on
            // the box, just as decrease stops at zero.
            plus.Click += (_, _) => SetCount(captured, Math.Min(9999999, counts[captured] + 1));
            // Focusing a box makes its count the target of the keypad, Clear and backspace keys,
            // and selects its text so a typed digit replaces it.
            entries[index].GotKeyboardFocus += (_, _) => { active = captured; entries[captured].SelectAll(); };
            entries[index].TextChanged += (_, _) => HandleEntry(captured);
            columns.Children.Add(card);
        }
        var keypad = PosGrid.Create([new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)], [new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star), new(1, GridUnitType.Star)]);
        keypad.Width = compact ? 240 : 330;
        keypad.HorizontalAlignment = HorizontalAlignment.Center;
        string[] digits = ["7", "8", "9", "4", "5", "6", "1", "2", "3"];
        for (int k = 0; k < digits.Length; k++)
        {
            string key = digits[k];
            var digitButton = UiFactory.Button(key, $"Enter {key}", compact ? 72 : 100, compact ? 40 : 56, compact ? 24 : 32);
            digitButton.Click += (_, _) => KeypadTap(key);
            keypad.Add(digitButton, k % 3, k / 3);
        }
        var clearKey = UiFactory.Button("C", "Clear selected count", compact ? 72 : 100, compact ? 40 : 56, compact ? 24 : 32);
        clearKey.Click += (_, _) => SetCount(active, 0);
        var zeroKey = UiFactory.Button("0", "Enter 0", compact ? 72 : 100, compact ? 40 : 56, compact ? 24 : 32);
        zeroKey.Click += (_, _) => KeypadTap("0");
        var backKey = UiFactory.Button("⌫", "Delete last digit", compact ? 72 : 100, compact ? 40 : 56, compact ? 24 : 32);
        backKey.Click += (_, _) => Backspace();
        keypad.Add(clearKey, 0, 3); keypad.Add(zeroKey, 1, 3); keypad.Add(backKey, 2, 3);
        body.Add(header, 0, 0);
        body.Add(columns, 0, 1);
        body.Add(keypad, 0, 2);
        body.Add(actions, 0, 3);
        body.Add(cancelBar, 0, 4);
        SizeChangedEventHandler resize = Resize;
        SizeChanged += resize;
        var close = AddModal(body, Dismissed);
        cancel.Click += (_, _) => CancelOne();
        confirm.Click += (_, _) => ConfirmOne();
        TallyOneInstance();
        return answer.Task;
        void KeypadTap(string key)
        {
            if (closed) return;
            // Leading zeros are dropped before the key is appended: a box showing 0 plus key 5
            // becomes 5, 12 plus 3 becomes 123, and 0 plus 0 stays 0. A tap that would make an
            // eighth digit is ignored.
            string text = entries[active].Text.TrimStart('0') + key;
            if (text.Length > 7) return;
            SetCount(active, int.TryParse(text, out int value) ? value : 0);
        }
        void Backspace()
        {
            string text = entries[active].Text;
            // One digit or an empty box backspaces to zero; otherwise the last character is
            // dropped, so 123 becomes 12.
            if (text.Length <= 1) { SetCount(active, 0); return; }
            SetCount(active, int.Parse(text[..^1], CultureInfo.InvariantCulture));
        }
        void TallyOneInstance()
        {
            // Each amount is count times denomination in decimal, so 3 twenties show 60.00.
            for (int index = 0; index < counts.Length; index++) amounts[index].Text = ((decimal)counts[index] * denominationValues[index]).ToString("0.00", CultureInfo.InvariantCulture);
            var total = Core.CashTally.Total(ReadCounts());
            totalLabel.Text = "Total $" + total.ToString("0.00", CultureInfo.InvariantCulture);
            confirm.IsEnabled = total <= 99_999.99m;
            feedback.Text = confirm.IsEnabled ? "Select a count. Use the keypad or + and −." : "The cash count exceeds $99,999.99.";
        }
        void SetCount(int index, int value)
        {
            if (closed) return;
            active = index; counts[index] = value; changing = true;
            // changing is true while the text is rewritten, so the TextChanged this raises does
            // not re-enter HandleEntry. The caret is then moved to the end.
            entries[index].Text = value.ToString(CultureInfo.InvariantCulture);
            entries[index].CaretIndex = entries[index].Text.Length; changing = false;
            TallyOneInstance(); entries[index].Focus();
        }
        IReadOnlyList<CashCount> ReadCounts()
            => Core.CashTally.Normalize(counts.Select((count, index) => new CashCount(denominationValues[index], count)));
        void HandleEntry(int index)
        {
            if (changing || closed) return;
            string text = entries[index].Text;
            // An emptied box counts as zero but stays empty rather than being refilled with 0, so
            // the operator can keep typing.
            if (text.Length == 0) { counts[index] = 0; TallyOneInstance(); return; }
            // Only plain ASCII digits up to 9999999 are accepted. A pasted letter or a minus sign
            // is undone by rewriting the box with the last good count through SetCount.
            if (text.All(char.IsAsciiDigit) && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value <= 9999999)
            {
                counts[index] = value;
                TallyOneInstance();
            }
            else SetCount(index, counts[index]);
        }
        void Close(IReadOnlyList<CashCount>? value)
        {
            if (closed) return;
            closed = true;
            close();
            answer.TrySetResult(value);
        }
        void ConfirmOne()
        {
            var value = ReadCounts();
            // The limit is checked again here, so a click with an over-limit total leaves the
            // modal open.
            if (Core.CashTally.Total(value) <= 99_999.99m) Close(value);
        }
        void CancelOne() => Close(null);
        void Resize(object _, SizeChangedEventArgs resizeEvent) => body.Height = Math.Max(compact ? 560 : 540, Math.Min(compact ? 660 : 800, ActualHeight - (compact ? 90 : 50)));
        // Dismissed is the AddModal callback. It always removes the size handler, and when Close
        // has not already set a result it resolves the task with null.
        void Dismissed()
        {
            SizeChanged -= resize;
            if (!closed)
            {
                closed = true;
                answer.TrySetResult(null);
            }
        }
    }
}
