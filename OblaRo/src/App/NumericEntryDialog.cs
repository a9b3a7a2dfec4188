using Microsoft.Maui.Dispatching;
using OblaRo.Core;
#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;
#endif

namespace OblaRo.App
{
    /// <summary>
    /// Modal keypad that completes Answer once with the accepted value, or null when cancelled,
    /// timed out or closed.
    /// </summary>
    internal sealed class NumericEntryDialog : PosModalView
    {
        private readonly PosNumericBuffer buffer;
        private readonly Entry display;
        private readonly Label feedback;
        private readonly TaskCompletionSource<decimal?> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly decimal minimum, maximum;
        private readonly int timeoutSeconds;
        private readonly bool allowZero;
        /// <summary>
        /// Key code 27 is ignored here, so it never reaches the buffer.
        /// </summary>
        override internal Action<int> ReactKeyInput => c => { if (c != 27) Press(c); };
        private IDispatcherTimer? timer;
        private bool closing, replaceQuantityOnDigit;
#if WINDOWS
        private Microsoft.UI.Xaml.UIElement? keyRoot;
#endif

        public Task<decimal?> Answer => answer.Task;
        public OblaRo.Core.PriceOverrideChoice? OverrideSelection { get; private set; }

        public NumericEntryDialog(string product, decimal previous,
            OblaRo.Core.PosNumericMode mode, bool adding = false, decimal minimum = 0m,
            string? title = null, bool pricePerPound = false, decimal maximum = 99999.99m,
            OblaRo.Core.PriceOverrideChoice? overrideChoice = null, bool allowZero = false)
        {
            buffer = new(mode);
            this.minimum = minimum; this.maximum = maximum; this.allowZero = allowZero;
            // Quantity starts at 1, and the first digit replaces it rather than appending.
            if (mode == OblaRo.Core.PosNumericMode.Quantity)
            {
                buffer.KeyPress(49);
                replaceQuantityOnDigit = true;
            }
            // Only Price and Weight time out; every other mode waits indefinitely.
            timeoutSeconds = mode switch { OblaRo.Core.PosNumericMode.Price => 60, OblaRo.Core.PosNumericMode.ScaleValue => 10, _ => 0 };
            bool discount = mode == OblaRo.Core.PosNumericMode.Percentage, coupon = mode == OblaRo.Core.PosNumericMode.Coupon, clear = discount || coupon;
            bool money = mode == OblaRo.Core.PosNumericMode.Price;
            bool priceChange = mode == OblaRo.Core.PosNumericMode.Price || pricePerPound;
            VerticalStackLayout content = new() { Padding = 24, Spacing = 12 };
            Grid header = new() { ColumnSpacing = 10 };
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.Add(PosTheme.Text(title ?? (priceChange ? "Change Price" : (discount ? "Discount" : "Change Quantity")), 27, "#FFFFFF", true));
            // In Percentage and Coupon modes Exit answers 0, which removes the existing value;
            // elsewhere it cancels with null.
            var exit = new PosButton(clear ? "Exit" : "×", "red", fontSize: clear ? 16 : 26, clicked: () => Finish(clear ? 0m : null))
            { WidthRequest = 52, HeightRequest = 48, IsVisible = !adding || priceChange };
            header.Add(exit, 1);
            content.Add(header);
            var item = PosTheme.Text(product, 21, "#C7DDEA", true);
            item.HorizontalTextAlignment = TextAlignment.Center; content.Add(item);
            var current = PosTheme.Text((money ? "Current amount: $" : priceChange ? "Current price: $" :
                (coupon ? "Current coupon: $" : (discount ? "Current discount: " :
                (mode == OblaRo.Core.PosNumericMode.ScaleValue ? "Current weight (lb): " : "Current quantity: ")))) + previous.ToString(discount ? "0" : "0.00", System.Globalization.CultureInfo.InvariantCulture) + (discount ? "%" : ""), 18, "#A8C8DE");
            current.HorizontalTextAlignment = TextAlignment.Center; content.Add(current);
            display = new Entry { Text = buffer.Display, IsReadOnly = true, TextColor = Microsoft.Maui.Graphics.Colors.White, FontSize = 36, HorizontalTextAlignment = TextAlignment.Center, BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent, MinimumHeightRequest = 70 };
            SemanticProperties.SetDescription(display, money ? "Cash amount" : priceChange ? "New price" :
                (coupon ? "Coupon amount" : (discount ? "Discount percentage" :
                (mode == OblaRo.Core.PosNumericMode.ScaleValue ? "New weight" : "New quantity"))));
            display.Unfocused += (_, _) => FocusDisplay();
            content.Add(PosTheme.Panel(display, 18, "#102238"));
            feedback = PosTheme.Text(mode == OblaRo.Core.PosNumericMode.Quantity ? "CHANGE QUANTITY?" :
                (coupon ? "COUPON OFF $$$? · 0 or Exit removes it" :
                (discount ? "PERCENT DISCOUNT? · 0 or Exit removes it" :
                "Enter digits · two decimal places")), 15, "#A8C8DE");
            feedback.HorizontalTextAlignment = TextAlignment.Center;
            content.Add(feedback);
            var grid = new Grid { RowSpacing = 8, ColumnSpacing = 8, HeightRequest = 340 };
            for (int c = 0; c < 4; c++) { grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); grid.RowDefinitions.Add(new RowDefinition(GridLength.Star)); }
            string[] digits = ["7","8","9","4","5","6","1","2","3"];
            for (int i = 0; i < digits.Length; i++) { string key = digits[i]; grid.Add(Key(key, "slate", () => Press(key[0])), i % 3, i / 3); }
            grid.Add(Key("Del", "red", () => Press(127)), 3, 0);
            grid.Add(Key("0", "slate", () => Press('0')), 1, 3);
            if (mode is OblaRo.Core.PosNumericMode.ScaleValue or OblaRo.Core.PosNumericMode.Price) { grid.Add(Key("00", "slate", () => { Press('0'); Press('0'); }), 0, 3); grid.Add(Key("000", "slate", () => { Press('0'); Press('0'); Press('0'); }), 2, 3); }
            if (mode == OblaRo.Core.PosNumericMode.Quantity)
            {
                grid.Add(Key("−", "blue", () => StepQuantity(-1)), 0, 3);
                grid.Add(Key("+", "blue", () => StepQuantity(1)), 2, 3);
            }
            var enterKey = Key("Enter", "green", () => Press(13)); grid.Add(enterKey, 3, 1); Grid.SetRowSpan(enterKey, 3);
            content.Add(grid);
            if (overrideChoice is not null && mode == OblaRo.Core.PosNumericMode.Price && !adding)
            {
                // The keypad is shortened to make room for the flag row and the override button.
                grid.HeightRequest = 280;
                var flags = new Grid();
                for (int c = 0; c < 3; c++) flags.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                CheckBox Flag(string name, int value, int column)
                {
                    var box = new CheckBox { IsChecked = value == 1, Color = PosTheme.C("#4EBEFF") };
                    var pair = new HorizontalStackLayout { Spacing = 2, HorizontalOptions = LayoutOptions.Center };
                    pair.Add(box);
                    var label = PosTheme.Text(name, 15, "#FFFFFF");
                    label.VerticalOptions = LayoutOptions.Center;
                    pair.Add(label);
                    flags.Add(pair, column);
                    return box;
                }
                CheckBox ebt = Flag("EBT", overrideChoice.Foodstamp, 0);
                CheckBox wic = Flag("WIC", overrideChoice.Wic, 1);
                CheckBox tax = Flag("Tax 1", overrideChoice.Tax1, 2);
                content.Add(flags);
                content.Add(new PosButton("Override Price · Update catalog", "blue", fontSize: 17, clicked: () =>
                {
                    if (closing) return;
                    // An empty or zero entry keeps the previous price, so only the flags are
                    // changed.
                    decimal value = buffer.Value == 0 ? previous : buffer.Value;
                    if (value < minimum || value > maximum) { feedback.Text = "The price cannot be less than cost or exceed the limit."; return; }
                    OverrideSelection = overrideChoice with { Price = value, Foodstamp = ebt.IsChecked ? 1 : 0,
                        Wic = wic.IsChecked ? 1 : 0, Tax1 = tax.IsChecked ? 1 : 0 };
                    Finish(value);
                }) { HeightRequest = 56 });
            }
            SetCard(content, 480);
        }

        private void StepQuantity(int step)
        {
            if (closing || buffer.Mode != OblaRo.Core.PosNumericMode.Quantity) return;
            // Steps stay within whole numbers from 1 to 99 and inside minimum and maximum. For
            // example, with minimum 2.5 and maximum 10.2, the range is 3 to 10.
            decimal low = Math.Max(1, Math.Ceiling(minimum)), high = Math.Min(99, Math.Floor(maximum));
            // When the limits leave no whole number in range, the step does nothing.
            if (high < low) return;
            decimal target = Math.Clamp(buffer.Value + step, low, high);
            while (buffer.Digits.Length > 0) buffer.KeyPress(127);
            string whole = target.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            foreach (char c in whole) buffer.KeyPress(c);
            display.Text = buffer.Display;
            // After a step, the next digit starts a new quantity instead of extending the stepped
            // one.
            replaceQuantityOnDigit = true;
            FocusDisplay();
        }

        private void Press(int code)
        {
            if (closing) return;
            // Digits and Delete both clear the preset or stepped quantity first. The && binds
            // tighter than or, so the whole digit-or-127 pattern is tested before the flag.
            if (buffer.Mode == OblaRo.Core.PosNumericMode.Quantity && code is >= (int)'0' and <= (int)'9' or 127 && replaceQuantityOnDigit)
            {
                while (buffer.Digits.Length > 0) buffer.KeyPress(127);
                replaceQuantityOnDigit = false;
            }
            // A true result is treated as a submit request, and the entry is then validated and
            // finished.
            bool changed = buffer.KeyPress(code);
            display.Text = buffer.Display;
            if (changed)
            {
                // A zero entry cancels, except where zero is meaningful: Percentage and Coupon
                // remove the value, and a caller that allows zero accepts it.
                if (buffer.Value == 0 && !allowZero &&
                    buffer.Mode is not OblaRo.Core.PosNumericMode.Percentage and
                        not OblaRo.Core.PosNumericMode.Coupon)
                { Finish(null); return; }
                // Out-of-range values keep the dialog open so the user can correct the entry.
                if (buffer.Value < minimum) { feedback.Text = buffer.Mode == OblaRo.Core.PosNumericMode.Price ? "The price cannot be less than the cost." : "Enter a value of at least " + minimum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."; FocusDisplay(); return; }
                if (buffer.Value > maximum) { feedback.Text = "Enter a value no greater than " + maximum.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."; FocusDisplay(); return; }
                Finish(buffer.Value); return;
            }
            FocusDisplay();
        }

        /// <summary>
        /// Focus is queued on the dispatcher so it runs after the current input or layout pass.
        /// </summary>
        void FocusDisplay() => Dispatcher.Dispatch(() => { if (!closing) display.Focus(); });

        protected override void OnOpened()
        {
            // Keyboard input is hooked on the native root here, because the platform view exists
            // only once the dialog has opened.
#if WINDOWS
            if (Handler?.PlatformView is Microsoft.UI.Xaml.UIElement root) { keyRoot = root; keyRoot.PreviewKeyDown += KeyPress; }
#endif
            if (timeoutSeconds > 0)
            {
                timer = Dispatcher.CreateTimer(); timer.Interval = TimeSpan.FromSeconds(timeoutSeconds);
                // An idle timeout cancels only while nothing has been typed; a partial entry keeps
                // the dialog open.
                timer.Tick += (_, _) => { if (!closing && buffer.Digits.Length == 0) Finish(null); };
                timer.Start();
            }
            FocusDisplay();
        }

#if WINDOWS
        private void KeyPress(object? sender, KeyRoutedEventArgs e)
        {
            static bool Down(VirtualKey key) => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
            // Shortcuts using Ctrl, Alt or Windows are left alone for other handlers.
            if (UsesReactPresentation || closing || Down(VirtualKey.Control) || Down(VirtualKey.Menu) || Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows)) return;
            int key = (int)e.Key;
            // Top-row digits count only without Shift. Numpad 96 to 105 maps to character codes 48
            // to 57, and Backspace maps to delete code 127. Other keys become 0.
            int code = key is >= 48 and <= 57 && !Down(VirtualKey.Shift) ? key :
                key is >= 96 and <= 105 ? key - 48 :
                key switch { 13 => 13, 8 => 127, _ => 0 };
            // Every remaining key is marked handled so it does not reach other controls.
            e.Handled = true;
            Press(code);
        }
#endif

        private async Task Finish(decimal? value)
        {
            // The closing flag makes Finish take effect once, so later taps and timer ticks cannot
            // answer twice.
            if (closing) return;
            closing = true;
            await DismissAsync();
            // The answer is set only after the dismiss completes, so awaiting callers resume with
            // the dialog already gone.
            answer.TrySetResult(value);
        }

        protected override void OnClosed()
        {
            timer?.Stop();
#if WINDOWS
            if (keyRoot != null) { keyRoot.PreviewKeyDown -= KeyPress; keyRoot = null; }
#endif
            // When the dialog closes some other way, Answer still completes, with null.
            if (!closing) { closing = true; answer.TrySetResult(null); }
        }

        internal static GlossyButton Key(string label, string tone, Action action)
            => new PosButton(label, tone, fontSize: label.Length > 3 ? 18 : 29, clicked: action);
    }
}
