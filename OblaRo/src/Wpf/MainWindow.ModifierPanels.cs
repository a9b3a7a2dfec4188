/*
 * Builds the modifier chooser, the options drawer and the numeric keypad as WPF elements made in
 * code, and hands each back as a surface plus its body for the caller to host. Modifier editing
 * runs through OpenSelectedModifiers. It checks that the product is still available and loads the
 * catalog and extra prices off the UI thread. After each await it checks again that the same sale,
 * revision and selected line are still current, then saves only when the choice differs. The
 * builders read shared window state such as _original, _modifierPanel, _cart and _cartGrid, and
 * use captured flags so that callbacks arriving after unload do nothing. The keypad reports its
 * result through a TaskCompletionSource: the first result wins, and unloading resolves it with
 * null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wraps a modifier panel in a surface whose entrance animation and left margin follow the cart
    /// column. The local functions capture the current original and panel, so dispatcher callbacks
    /// that run late do nothing once the surface has unloaded or another panel has replaced this
    /// one.
    /// </summary>
    private (Border Surface, Grid Body) ModifierChoicePanel(ModifierPanel panel,
        RestaurantCartPanel? restaurantCart)
    {
        // Snapshot of _original; ToggleAdditionalPhotos compares against it, so a toggle that
        // arrives after the original changed is ignored.
        var original = _original;
        var catalog = panel.Catalog;
        // Set by the retire callback when the surface unloads; Align and AnimateEntrance check it
        // because they run later through the dispatcher.
        var retired = false;
        var entrance = new TranslateTransform();
        panel.RenderTransform = entrance;

        void ToggleAdditionalPhotos(bool value)
        {
            if (_original != original)
            {
                return;
            }

            _showPhotos = value;
            if (!value)
            {
                // Turning photos off also cancels any pending photo request before the mode and
                // sizing are refreshed.
                _photoRequest?.Cancel();
            }

            RefreshPhotoMode();
            ApplyProductSizing();
        }

        Task ManageRestaurantModifiers(int? group) =>
            ManageRestaurantModifierCatalogAsync(catalog.ProductId, group);

        // Sets the panel's left margin in _root coordinates: 0 for the kiosk prompt, the right
        // edge of the restaurant cart when one is given, otherwise the left edge of _layers;
        // negative results clamp to 0. For example, a cart at X=20 with width 300 gives a margin
        // of 320.
        void Align()
        {
            if (retired || _closing || !ReferenceEquals(_modifierPanel, panel))
            {
                return;
            }

            double left;
            if (_kioskPromptActive)
            {
                // Kiosk: the prompt grows over the full screen.
                left = 0;
            }
            else if (restaurantCart is not null)
            {
                // Until the reference element is loaded the margin is left unchanged; the
                // SizeChanged hook calls Align again later.
                if (!restaurantCart.IsLoaded)
                {
                    return;
                }

                left = restaurantCart.TranslatePoint(
                    new Point(restaurantCart.ActualWidth, 0), _root).X;
            }
            else
            {
                if (!_layers.IsLoaded)
                {
                    return;
                }

                left = _layers.TranslatePoint(new Point(0, 0), _root).X;
            }

            left = Math.Max(0, left);
            panel.Margin = new Thickness(left, 0, 0, 0);
        }

        // Aligns first, then fades opacity from 0 to 1 over 170 ms and slides the panel from 10 px
        // right to 0 over 200 ms. With motion disabled it sets the final values at once.
        // SnapshotAndReplace lets a repeated Loaded restart the animation from the current value.
        void AnimateEntrance()
        {
            if (retired || _closing || !ReferenceEquals(_modifierPanel, panel))
            {
                return;
            }

            Align();
            if (!Ui.MotionEnabled)
            {
                panel.Opacity = 1;
                entrance.X = 0;
                return;
            }

            panel.BeginAnimation(OpacityProperty, new DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(170))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            }, HandoffBehavior.SnapshotAndReplace);
            entrance.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(
                10, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            }, HandoffBehavior.SnapshotAndReplace);
        }

        return ModifierChoiceSurface(
            panel,
            restaurantCart is not null ? RestaurantPalette.Apply : null,
            CloseOpenModifierPanel,
            (_, _) =>
            {
                // Queued at Loaded priority so layout has run and Align translates final
                // positions.
                _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)AnimateEntrance);
            },
            (_, _) =>
            {
                // Deferred so Align runs after the size change has been laid out.
                _ = Dispatcher.BeginInvoke((Action)Align);
            },
            () => retired = true);
    }

    /// <summary>
    /// Hosts a modifier panel in a surface: the restaurant palette is applied when given, a tap on
    /// the surface outside the panel closes it, and unloading the surface detaches the handlers
    /// and retires the panel's callbacks.
    /// </summary>
    private static (Border Surface, Grid Body) ModifierChoiceSurface(ModifierPanel panel,
        Action<FrameworkElement>? palette, Action close, RoutedEventHandler loaded,
        SizeChangedEventHandler resized, Action retire)
    {
        var body = new Grid();
        body.Children.Add(panel);
        var surface = new Border { Child = body };
        palette?.Invoke(surface);
        panel.Loaded += loaded;
        panel.SizeChanged += resized;
        body.PreviewMouseDown += (_, e) =>
        {
            // Only a press on the grid itself, around the panel, closes it; presses inside the
            // panel have a different OriginalSource.
            if (ReferenceEquals(e.OriginalSource, body)) close();
        };
        // Unloading removes the panel handlers, and retire makes any already queued callbacks
        // return early.
        surface.Unloaded += (_, _) =>
        {
            panel.Loaded -= loaded;
            panel.SizeChanged -= resized;
            retire();
        };
        return (surface, body);
    }

    /// <summary>
    /// Closing means disposing the open panel; with no panel open nothing happens.
    /// </summary>
    private void CloseOpenModifierPanel() => _modifierPanel?.Dispose();

    /// <summary>
    /// Modifiers open only when no modal or command is running, the cart is ready, an original is
    /// loaded and no modifier panel is already open.
    /// </summary>
    private bool CanOpenModifiers => !_modal && !_working && _cart.Ready && _original is not null && _modifierPanel is null;

    /// <summary>The line that owns the modifiers of a cart line: the line itself or its root line.</summary>
    private DetailLine? ModifierRootLine(Guid lineId)
    {
        // A missing line gives null, and SingleOrDefault throws if two lines share an id. A child
        // line points to its root through ModifierRootId, and Guid.Empty means the line is its own
        // root.
        var line = _cart.Current.Lines.SingleOrDefault(x => x.LineId == lineId);
        if (line is null) return null;
        var rootId = line.ModifierRootId != Guid.Empty ? line.ModifierRootId : line.LineId;
        return _cart.Current.Lines.SingleOrDefault(x => x.LineId == rootId);
    }

    private void OpenSelectedModifiers()
    {
        if (!CanOpenModifiers)
        {
            // Failures to play the sound are swallowed so the notice still shows.
            try { System.Media.SystemSounds.Hand.Play(); }
            catch (SystemException) { }
            Notice("Modifiers are not available right now.");
            return;
        }

        if (_cartGrid.SelectedItem is not PreviewLine selected ||
            ModifierRootLine(selected.Calculated.LineId) is not { } root)
        {
            return;
        }

        // Snapshots taken before any await; SaleStillOpen compares the live state against them.
        var original = _original;
        var sale = _cart.Current;
        var rootId = root.LineId;
        var selectedIdentity = selected.Calculated.LineId;

        // True only while the same original, sale id and revision are current, the same line is
        // still selected and the root is still editable. A change to any of these between awaits
        // aborts the command with a SaleConflictException.
        bool SaleStillOpen() =>
            _original == original &&
            _cart.Ready &&
            _cart.Current.Header.SaleId == sale.Header.SaleId &&
            _cart.Current.Header.Revision == sale.Header.Revision &&
            _cartGrid.SelectedItem is PreviewLine line &&
            line.Calculated.LineId == selectedIdentity &&
            PosModifierEditing.CanEdit(_cart.Current, rootId);

        RunSaleCommand(async () =>
        {
            _cart.RequireEditable();
            // Linked to the window lifetime and capped at 15 seconds; it bounds each catalog call
            // that receives its token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            if (!await Task.Run(
                    () => original.Catalog.IsProductAvailableAsync(root.Id, timeout.Token),
                    timeout.Token))
            {
                throw new InvalidOperationException("This product is no longer available.");
            }

            // Checked again after every await because the cart can change while the UI thread is
            // free.
            if (!SaleStillOpen())
            {
                throw new SaleConflictException(
                    "The sale changed. Select the product again before editing modifiers.");
            }

            var catalog = await Task.Run(
                () => original.Catalog.LoadModifiersAsync(root.Id, timeout.Token),
                timeout.Token);
            if (!SaleStillOpen())
            {
                throw new SaleConflictException(
                    "The sale changed. Select the product again before editing modifiers.");
            }

            // When extras are stored for the root, the selected keys, extra counts and display
            // prices come from the sale itself. Otherwise the keys are derived from the catalog
            // and there are no counts.
            var extrasRestored = PosModifierExtras.HasExtrasForRoot(sale, rootId);
            var currentKeys = extrasRestored
                ? PosModifierExtras.SelectedKeys(sale, rootId)
                : PosModifierEditing.CurrentKeys(sale, rootId, catalog);
            var extraCounts = extrasRestored
                ? PosModifierExtras.RestoreCounts(sale, rootId, catalog)
                : null;
            // Unit prices are loaded when the catalog enables extra requests or the sale already
            // holds extras; otherwise they stay null.
            var extraPrices = ModifierExtraRequests.Enabled(catalog) || extrasRestored
                ? await Task.Run(
                    () => original.Catalog.LoadModifierExtraUnitPricesAsync(catalog, timeout.Token),
                    timeout.Token)
                : null;
            // DisplayPrices receives an empty dictionary when no prices were loaded.
            var displayExtraPrices = extrasRestored
                ? ModifierExtraRequests.DisplayPrices(sale, rootId, extraPrices ?? new Dictionary<string, decimal>())
                : extraPrices;
            if (!SaleStillOpen())
            {
                throw new SaleConflictException(
                    "The sale changed. Reopen this product's modifiers before editing.");
            }

            // The base option key stored with the extras takes precedence over the line's own
            // option key.
            var selectedOptionKey = PosModifierExtras.TryGetBaseOptionKey(
                sale,
                selectedIdentity) ?? selected.Calculated.ModifierOptionKey;
            RememberRestaurantTrack(catalog);
            // The quantity is shown as a positive number, so a root with Cant -2 opens at 2.
            var choice = await ChooseModifiers(
                root.Descrip,
                root.Imagen,
                catalog,
                Math.Abs(root.Cant),
                currentKeys,
                PosModifierEditing.CanChangeQuantity(sale, rootId),
                selectedOptionKey,
                extraCounts,
                displayExtraPrices);
            // Saves only when the quantity, the set of keys (ordinal, order ignored) or the extra
            // counts differ. A null choice saves nothing, and the same keys in another order with
            // the same quantity and counts also save nothing.
            if (choice is not null &&
                (choice.Quantity != Math.Abs(root.Cant) ||
                !currentKeys.ToHashSet(StringComparer.Ordinal).SetEquals(choice.Keys) ||
                !ModifierExtraRequests.SameCounts(extraCounts, choice.ExtraCounts)))
            {
                if (!SaleStillOpen())
                {
                    throw new SaleConflictException(
                        "The sale changed. Reopen this product's modifiers before saving.");
                }

                await _cart.UpdateModifiersAsync(
                    rootId,
                    catalog,
                    choice.Keys,
                    sale.Header.Revision,
                    choice.Quantity,
                    choice.ExtraCounts,
                    extraPrices);
                // The root line is selected again after the update; Single throws if it is not in
                // the cart lines.
                _cartGrid.SelectedItem = _cart.Lines.Single(line => line.Calculated.LineId == rootId);
                _cartGrid.ScrollIntoView(_cartGrid.SelectedItem);
            }
        }, false);
    }

    /// <summary>
    /// Builds a grid of numbered options that pages between the main and more lists. Each option
    /// goes to row index % 9 and column index / 9, and the page button sits in row 8, column 3.
    /// </summary>
    private (Border Surface, StackPanel Body) OptionsDrawer(
        List<Option> main,
        List<Option> more,
        Dictionary<string, Action> actions,
        Action close)
    {
        // Guards CloseThen so that only the first chosen action closes the drawer and runs; later
        // taps, and taps after unload, do nothing.
        var closed = false;
        void CloseThen(Action? action)
        {
            if (closed)
            {
                return;
            }

            closed = true;
            close();
            action?.Invoke();
        }

        void VoidSelected()
        {
            if (_cartGrid.SelectedItem is PreviewLine line)
            {
                RunSaleCommand(() => _cart.VoidAsync(line), true, false);
            }
        }

        void DiscountItem() => Discount(false);

        void DiscountTotal() => Discount(true);

        void ShowEbtCashBalance() => ShowEbtBalance(TenderKind.EbtCash);

        void ShowEbtFoodBalance() => ShowEbtBalance(TenderKind.EbtFood);

        void CloseOnly() => CloseThen(null);

        void CallSupport() => CloseThen(RequestSupportCall);

        var buttons = Ui.Grid("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto", "*,*,*,*", 6);
        var visible = new List<Button>();
        bool additional = false;
        Button? page = null;
        var body = new StackPanel { Margin = new Thickness(14) };
        void ResizeVisibleOptions()
        {
            // Font size follows the window width, clamped to 12–17; a width of 1200 gives 1100/76
            // ≈ 14.5. Height is (ActualHeight − 250)/9, clamped to 46–66, so a height of 900 gives
            // 72.2, clamped to 66.
            var width = Math.Clamp((ActualWidth - 100) / 76, 12, 17);
            var height = Math.Clamp((ActualHeight - 250) / 9, 46, 66);
            foreach (var button in visible)
            {
                button.FontSize = width;
                button.Height = height;
            }
        }

        void Show()
        {
            buttons.Children.Clear();
            visible.Clear();
            var options = additional ? more : main;
            for (var index = 0; index < options.Count; index++)
            {
                var item = options[index];
                // An empty caption leaves a gap but keeps its slot index, so later options stay in
                // their rows.
                if (item.Caption.Length == 0)
                {
                    continue;
                }

                var bank = index / 9;
                // A button is enabled only when its action name has an entry in actions.
                var enabled = item.Action is not null && actions.ContainsKey(item.Action);
                var button = Ui.Button(
                    $"{item.Number} -. {item.Caption}",
                    () =>
                    {
                        if (item.Action is not null && actions.TryGetValue(item.Action, out var action))
                        {
                            CloseThen(action);
                        }
                    },
                    item.Number == 9 ? "red" : bank switch
                    {
                        0 => "green",
                        1 => "orange",
                        2 => "blue",
                        _ => "black"
                    },
                    item.Icon,
                    16);
                Ui.HorizontalButton(button, 22);
                AlignOptionLeft(button);
                button.IsEnabled = enabled;
                button.Opacity = enabled ? 1 : 0.42;
                if (!enabled)
                {
                    AutomationProperties.SetHelpText(button, "Not available");
                }

                Ui.Put(buttons, button, index % 9, bank, 1, 1);
                visible.Add(button);
            }

            // Relabels the page button only when its content is a panel holding a TextBlock.
            if (page?.Content is Panel pageLabel && pageLabel.Children.OfType<TextBlock>().FirstOrDefault() is { } label)
            {
                label.Text = additional ? "←  Main options" : "More options  →";
            }

            // page is assigned before the first Show call, so the null-forgiving uses hold.
            AutomationProperties.SetName(page!, additional ? "Main options" : "More options");
            Ui.Put(buttons, page!, 8, 3, 1, 1);
            visible.Add(page!);
            ResizeVisibleOptions();
            if (RestaurantActive)
            {
                RestaurantPalette.Apply(body);
            }
        }
        page = Ui.Button("More options  →", () =>
        {
            additional = !additional;
            Show();
        }, "black", null, 17);
        Ui.HorizontalButton(page, 25);
        // A named handler so it can be detached. Loaded removes it before adding it, so repeated
        // loads never subscribe twice.
        void HandleResize(object? sender, SizeChangedEventArgs _)
        {
            ResizeVisibleOptions();
        }

        SizeChanged += HandleResize;
        // Unloading marks the drawer closed and detaches from the window's SizeChanged.
        body.Unloaded += (_, _) =>
        {
            closed = true;
            SizeChanged -= HandleResize;
        };
        body.Loaded += (_, _) =>
        {
            SizeChanged -= HandleResize;
            SizeChanged += HandleResize;
            ResizeVisibleOptions();
        };
        Show();

        body.Children.Add(buttons);
        return (
            DrawerSurface(body),
            body
        );
    }

    /// <summary>
    /// Feeds key presses into a PosNumericBuffer and answers through the TaskCompletionSource.
    /// Whichever of NEXT, Back or Escape, the idle timer or unload sets the answer first wins.
    /// </summary>
    private (Border Surface, StackPanel Body) NumericKeypad(
        string title,
        NumericChoice choice,
        bool price,
        TaskCompletionSource<decimal?> answer,
        Action close,
        bool clearsOnExit = false,
        bool compact = false,
        TimeSpan? idleTimeout = null)
    {
        var buffer = new PosNumericBuffer(choice.Mode);
        var mode = choice.Mode;
        var allowZero = choice.AllowZero;
        var minimum = choice.Minimum;
        var maximum = choice.Maximum;
        var display = new TextBox
        {
            Text = buffer.Display,
            Width = 130,
            Height = 42,
            FontSize = 25,
            IsReadOnly = true,
            Focusable = false,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        AutomationProperties.SetName(display, title);

        var feedback = new TextBlock
        {
            Width = 220,
            Height = 42,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center
        };
        feedback.SetResourceReference(TextBlock.ForegroundProperty, "Button.red.Edge");

        void Choose(decimal? value)
        {
            // close runs only when this call sets the result, so it runs at most once per keypad.
            if (answer.TrySetResult(value)) close();
        }
        var replace = false;

        // Back and Escape answer 0 when clearsOnExit is set, otherwise null.
        void ChooseClearingAnswer() =>
            Choose(clearsOnExit ? 0m : null);

        void KeyPress(int code)
        {
            if (answer.Task.IsCompleted)
            {
                return;
            }

            // A ready quantity becomes the first digit of the next quantity.
            if (replace && code is >= '0' and <= '9' or 127)
            {
                while (buffer.Digits.Length > 0)
                {
                    _ = buffer.KeyPress(127);
                }

                replace = false;
            }

            // When KeyPress returns false only the display is refreshed; a true result validates
            // Value and may answer.
            var accepted = buffer.KeyPress(code);
            display.Text = buffer.Display;
            if (!accepted)
            {
                return;
            }

            // Zero answers null unless zero is allowed or the mode is scale, inventory or price;
            // in those cases it falls through to the range checks.
            if (buffer.Value == 0 && !allowZero && mode is not (PosNumericMode.ScaleValue or
                    PosNumericMode.InventoryQuantity or PosNumericMode.Price))
            {
                Choose(null);
            }
            else if (buffer.Value < minimum)
            {
                // An out-of-range value keeps the keypad open with a message; the wording about
                // cost is used for price entry.
                feedback.Text = price
                    ? "The price cannot be less than the cost."
                    : "Enter a value of at least " + minimum.ToString(CultureInfo.InvariantCulture) + ".";
            }
            else if (buffer.Value > maximum)
            {
                feedback.Text = "Enter a value no greater than " + maximum.ToString(CultureInfo.InvariantCulture) + ".";
            }
            else
            {
                Choose(buffer.Value);
            }
        }

        void StepQuantity(int step)
        {
            if (answer.Task.IsCompleted)
            {
                return;
            }

            // Steps stay on whole numbers within 1..99 and inside the bounds. For example, a
            // minimum of 0.5 and a maximum of 10.7 give 1..10, and + at 10 stays at 10. If no
            // whole number fits, nothing happens.
            var bottom = Math.Max(decimal.One, decimal.Ceiling(minimum));
            var top = Math.Min(99, decimal.Floor(maximum));
            if (top < bottom)
            {
                return;
            }

            var next = Math.Clamp(buffer.Value + step, bottom, top);
            // The buffer is emptied and refilled by replaying the digits of the whole number, so
            // its display and Value stay consistent.
            while (buffer.Digits.Length > 0)
            {
                _ = buffer.KeyPress(127);
            }

            foreach (var digit in next.ToString("0", CultureInfo.InvariantCulture))
            {
                buffer.KeyPress(digit);
            }

            display.Text = buffer.Display;
            replace = true;
        }

        Button KeyButton(string text, Action action, string tone = "slate")
        {
            // Labels longer than three characters (Clear, Back, NEXT) use 18, or 14 when compact;
            // short labels use 29, or 20.
            var button = Ui.Button(text, action, tone, null, text.Length > 3 ? compact ? 14 : 18 : compact ? 20 : 29);
            button.Focusable = false;
            return button;
        }

        var body = Ui.Grid("Auto,Auto,Auto,Auto,Auto,Auto,Auto", "*,*,*", 6);
        Ui.Put(body, display, 0, 0);
        Ui.Put(body, feedback, 0, 1, 1, 2);

        var digits = new[]
        {
            ("7", 1, 0), ("8", 1, 1), ("9", 1, 2), ("4", 2, 0), ("5", 2, 1),
            ("6", 2, 2), ("1", 3, 0), ("2", 3, 1), ("3", 3, 2),
        };
        foreach (var (label, row, column) in digits)
        {
            // label[0] is the digit character, whose code is the key code the buffer takes, the
            // same as 48 for "0".
            Ui.Put(body, KeyButton(label, () => KeyPress(label[0])), row, column);
        }

        Ui.Put(body, KeyButton("0", () => KeyPress(48)), 4, 0);
        Ui.Put(body, KeyButton("00", () =>
        {
            KeyPress(48);
            KeyPress(48);
        }), 4, 1);
        Ui.Put(body, KeyButton("000", () =>
        {
            KeyPress(48);
            KeyPress(48);
            KeyPress(48);
        }), 4, 2);
        Ui.Put(body, KeyButton("−", () => StepQuantity(-1)), 5, 0);
        Ui.Put(body, KeyButton("Clear", () => KeyPress(127), "pink"), 5, 1);
        Ui.Put(body, KeyButton("+", () => StepQuantity(1)), 5, 2);
        Ui.Put(body, KeyButton("Back", ChooseClearingAnswer), 6, 0);
        // NEXT sends 13, the Enter code that submits the entry.
        Ui.Put(body, KeyButton("NEXT", () => KeyPress(13), "green"), 6, 1, 1, 2);

        void KeyboardInput(object? sender, KeyEventArgs e)
        {
            // Input is ignored once answered or while Control, Alt or Windows is held; Shift
            // blocks only the top-row digits.
            if (answer.Task.IsCompleted || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
            {
                return;
            }

            var key = (int)e.Key;
            var code = e.Key is >= Key.D0 and <= Key.D9 && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                ? key - (int)Key.D0 + '0'
                : e.Key is >= Key.NumPad0 and <= Key.NumPad9
                    ? key - (int)Key.NumPad0 + '0'
                : e.Key == Key.Back ? 127
                : e.Key == Key.Enter ? 13 : 0;
            // Every key that reaches this point is consumed, including keys with no mapping.
            e.Handled = true;
            // Auto-repeated Enter is ignored; only a fresh press submits.
            if (code == 13 && e.IsRepeat)
            {
                return;
            }

            if (code != 0)
            {
                KeyPress(code);
            }
        }

        KeyEventHandler input = KeyboardInput;
        body.PreviewKeyDown += input;

        // Each tick answers null only when no digits have been typed; otherwise the timer keeps
        // running.
        DispatcherTimer? timer = null;
        if (idleTimeout is { } wait)
        {
            timer = new DispatcherTimer { Interval = wait };
            timer.Tick += (_, _) =>
            {
                if (buffer.Digits.Length == 0)
                {
                    Choose(null);
                }
            };
            timer.Start();
        }

        // Runs on unload: stops the timer, detaches the keyboard handler and resolves the answer
        // with null so an awaiting caller does not hang. If an answer is already set, this has no
        // effect on it.
        void Retire()
        {
            timer?.Stop();
            body.PreviewKeyDown -= input;
            _ = answer.TrySetResult(null);
        }

        body.Unloaded += (_, _) => Retire();

        var content = new StackPanel();
        content.Children.Add(body);
        return (DrawerSurface(content, ChooseClearingAnswer),
            content);
    }

    /// <summary>
    /// The card around a drawer or keypad: the restaurant panel colours in restaurant mode,
    /// otherwise the appearance's panel; Escape on the card runs dismiss when one is given.
    /// </summary>
    private Border DrawerSurface(FrameworkElement body, Action? dismiss = null)
    {
        var surface = Ui.Card(body, 14);
        if (RestaurantActive)
        {
            surface.Background = RestaurantPalette.Panel;
            surface.BorderBrush = RestaurantPalette.Edge;
        }
        if (dismiss is not null)
            surface.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                e.Handled = true;
                dismiss();
            };
        return surface;
    }
}

/// <summary>The rules of one numeric keypad entry: its mode, whether zero is accepted, and its bounds.</summary>
internal sealed record NumericChoice(PosNumericMode Mode, bool AllowZero, decimal Minimum, decimal Maximum);
