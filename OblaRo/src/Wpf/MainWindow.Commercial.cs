/*
 * Runs the practice-mode appearance card, a keypad prompt for authorization codes, and the touch
 * interactions of the cart grid (swipe rows, quick-action bar, modifier button, modifier-group
 * highlighting and scrolling). Appearance choices are saved per session identity for the next
 * start; only the in-memory copy shapes the current window's theme and cart rows. The cart code
 * shares window state: the mounted rows in _cartRows, the open swipe row, the last tap, the
 * retained selected line id and the highlight set. Most cart events run ResetCartInteractions
 * first and then the refresh methods, so stale swipe or tap state never outlives a selection,
 * scroll or cart change.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Applies a practice appearance to the running window and remembers it with the session
    /// identity, so ShowAppearance reuses it only while the same session is open.
    /// </summary>
    private void ApplyPracticeAppearance(OriginalPosSession original, AppearancePanelSelection selected)
    {
        // Unknown, kiosk and restaurant theme ids are not allowed here, so they fall back to
        // "midnight" before anything is applied or stored.
        if (!OblaRo.App.PosAppearance.IsKnown(selected.ThemeId)
            || OblaRo.App.PosAppearance.IsKioskId(selected.ThemeId)
            || OblaRo.App.PosAppearance.IsRestaurantId(selected.ThemeId))
        { selected = selected with { ThemeId = "midnight" }; }
        _practiceAppearance = selected;
        _practiceAppearanceIdentity = original.Identity;
        Ui.ApplyAppearance(selected.ThemeId, selected.FlatColors, selected.ButtonStyle, selected.LoginButtons);
        ConfigureCartInteractions(selected.ShowSaleShortcuts, Ui.MotionEnabled);
        // SuperLite turns photos off and disables the photo toggle, so the user cannot turn them
        // back on under that appearance.
        if (Ui.Appearance.SuperLite) { _showPhotos = false; }
        if (_photoMode is not null) { _photoMode.IsEnabled = !Ui.Appearance.SuperLite; }
        _search.SetResourceReference(Control.ForegroundProperty, "Ink");
        RefreshPhotoMode();
        QueueSourceLayout();
    }

    /// <summary>
    /// Opens the appearance card; saving writes the choice for the next start and does not call
    /// ApplyPracticeAppearance on the running window.
    /// </summary>
    private void ShowAppearance()
    {
        // The session is captured once; the apply handler later compares it with _original to
        // detect a session switch.
        if (_working || _modal || _original is null) { return; }
        var original = _original;
        var panel = new AppearancePanel();
        // The in-memory choice is used only when it belongs to this session; otherwise the stored
        // one is read below.
        var selected = _practiceAppearanceIdentity == original.Identity ? _practiceAppearance : null;
        var closed = false; var saving = false;
        // Until ShowEmbeddedCard returns, cancel and apply call this empty action, so early
        // requests do nothing.
        var close = () => { }; // Replaced after the shared card action is created.
        panel.CancelRequested += () => { if (!saving) { close(); } };
        panel.ApplyRequested += async selection =>
        {
            // Ignored if the card has closed, a save is already running, or the window has moved
            // to another session since the card opened.
            if (closed || saving || original != _original) { return; }
            saving = true; var stored = false; panel.SetBusy(true);
            try
            {
                // Validate runs on the UI thread and only the disk write goes to the thread pool.
                var validated = PracticeAppearanceStore.Validate(selection);
                await Task.Run(() => PracticeAppearanceStore.SaveForNextStart(original.Identity, validated));
                // From here on the choice is on disk, so a later failure must not say that nothing
                // was saved.
                stored = true;
                // The session and closed state are checked again because they may have changed
                // during the await.
                if (closed || original != _original || _closing) { return; }
                close();
                Notice("Appearance saved. Close OblaRo completely and reopen it to apply the change.");
            }
            catch (Exception error)
            {
                // Validation and data errors carry messages meant for the user; any other failure
                // gets a generic text, because the save may or may not have happened.
                if (!closed)
                {
                    // Once stored is set, any later exception still reports success, so the user
                    // is not told to retry a save that already happened.
                    panel.ReportError(stored
                        ? "Appearance was saved. Close OblaRo completely and reopen it to apply the change."
                        : error is ArgumentException or System.IO.InvalidDataException
                            ? error.Message
                            : "Appearance saving could not be confirmed. Reopen Appearance before trying again.");
                }
            }
            finally
            {
                saving = false;
                // The panel is left alone once the card has closed.
                if (!closed) { panel.SetBusy(false); }
            }
        };
        if (selected is null)
        {
            // An unreadable saved appearance leaves the panel on its own default selection.
            try { selected = PracticeAppearanceStore.Read(original.Identity); }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException
                                              or System.Text.Json.JsonException) { }
        }
        if (selected is not null) { panel.Bind(selected); }
        // Height is the window height minus 100, clamped to 320..900: 700 gives 600, 300 gives
        // 320, 1200 gives 900; before layout ActualHeight is 0, so Height is used instead.
        panel.Height = Math.Max(320, Math.Min(900, (ActualHeight <= 0 ? Height : ActualHeight) - 100));
        void resize(object sender, SizeChangedEventArgs e) =>
            panel.Height = Math.Max(320, Math.Min(900, (ActualHeight <= 0 ? Height : ActualHeight) - 100));
        // The resize handler is removed in the close callback, so a closed card no longer follows
        // the window size.
        SizeChanged += resize;
        // Escape is handled by the panel, so closing is ignored while a save runs.
        close = ShowEmbeddedCard(panel, 960, () => { closed = true; SizeChanged -= resize; }, false);
        panel.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !saving) { e.Handled = true; close(); }
        };
    }

    /// <summary>
    /// Shows a numeric keypad, hands the typed code to authorize, and returns a task that completes
    /// true on approval or is cancelled when the prompt is dismissed; a rejected code keeps the
    /// prompt open.
    /// </summary>
    private Task<bool> RequestAuthorization(PosOperation operation,
        Func<string, CancellationToken, Task<bool>> authorize)
    {
        // Continuations run asynchronously, so the awaiting caller does not resume inside Submit
        // or inside the dismiss callback.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Linked to the window lifetime: closing the window or dismissing the prompt both cancel a
        // running check.
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var buffer = new LoginCodeBuffer();
        var busy = false;
        var finished = false;
        var root = Ui.Grid("64,Auto,272,Auto", "*", 0, 12);
        var display = Ui.Text("", 30, true, "Ink");
        display.TextAlignment = TextAlignment.Center;
        Ui.Put(root, Ui.Card(display, 10), 0, 0);
        var title = Ui.Text("Option : " + operation, 21, true, "Muted");
        title.TextAlignment = TextAlignment.Center;
        Ui.Put(root, title, 1, 0);
        var keys = Ui.Grid("*,*,*,*", "*,*,*,*", 5, -1);
        var feedback = Ui.Text("", 16, true, "Muted");
        Ui.Put(root, feedback, 3, 0);
        ProgressBar progress = new() { IsIndeterminate = true, Height = 4, Visibility = Visibility.Hidden, VerticalAlignment = VerticalAlignment.Bottom };
        string[] labels = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "00", "0", "⌫"];
        // Twelve labels fill a 4x3 block row by row: index i goes to row i/3, column i%3, so "00"
        // at index 9 lands on row 3, column 0.
        for (var i = 0; i < labels.Length; i++)
        {
            var key = labels[i];
            Ui.Put(keys, Ui.Button(key, () =>
            {
                // Key presses are ignored while a check runs, so the buffer cannot change under a
                // pending request.
                if (busy) { return; }
                press(key);
            }, key == "⌫" ? "purple" : "slate", null, 26), i / 3, i % 3);
        }
        Ui.Put(keys, Ui.Button("CLS", () =>
        {
            if (busy) { return; }
            press("CLS"); feedback.Text = "";
        }, "red", null, 18), 0, 3);

        void press(string key)
        {
            // "CLS" clears the code and "⌫" deletes the last digit; any other text is typed one
            // character at a time. Only one dot per entered character is shown, never the digits.
            if (key == "CLS") { buffer.Clear(); }
            else if (key == "⌫") { buffer.KeyPress(127); }
            else { foreach (var character in key) { buffer.KeyPress(character); } }
            // The display shows one dot per buffered character, so "00" adds two dots.
            display.Text = new string('●', buffer.Text.Length);
        }

        // async void is tolerable here because every exception from authorize is caught below.
        async void Submit()
        {
            if (busy) { return; }
            busy = true;
            var code = buffer.Text;
            // An empty code never reaches authorize; busy is released immediately and a warning is
            // shown.
            if (code.Length == 0) { busy = false; progress.Visibility = Visibility.Hidden; feedback.Text = "Enter authorization code."; feedback.Foreground = Ui.Brush("Warning"); return; }
            // The buffer is cleared before the await, so the code is not kept in the keypad while
            // the check runs or after it fails.
            press("CLS"); feedback.Text = "Checking authorization...";
            feedback.Foreground = Ui.Brush("Muted"); progress.Visibility = Visibility.Visible;
            try
            {
                var approved = await authorize(code, lifetime.Token);
                if (!approved) { feedback.Text = "Authorization failed."; feedback.Foreground = Ui.Brush("Danger"); return; }
                // finished keeps the progress bar visible while the prompt closes.
                finished = true;
                // The result is set before closing; the dismiss callback's later TrySetCanceled
                // then has no effect on the completed task.
                answer.TrySetResult(true); _closeUtility?.Invoke();
            }
            catch (OperationCanceledException) { }
            catch { feedback.Text = "Authorization failed."; feedback.Foreground = Ui.Brush("Danger"); }
            finally
            {
                busy = false;
                if (!finished)
                {
                    progress.Visibility = Visibility.Hidden;
                }
            }
        }

        var enter = Ui.Button("ENTER", Submit, "green", null, 16);
        // The button's own label is moved into a grid together with the progress bar, so the bar
        // overlays the ENTER label along its bottom edge.
        var label = (UIElement)enter.Content!; enter.Content = null;
        var loading = Ui.Grid("*", "*", 0, -1); loading.Children.Add(label); loading.Children.Add(progress);
        enter.Content = loading; enter.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        enter.VerticalContentAlignment = VerticalAlignment.Stretch;
        // ENTER takes the fourth column beneath CLS, next to the digit rows.
        Ui.Put(keys, enter, 1, 3, 3, 1); Ui.Put(root, keys, 2, 0);
        root.Focusable = true;
        root.PreviewKeyDown += (_, args) =>
        {
            if (busy) { return; }
            // Only digits, the period keys and Enter are captured; other keys pass through unless
            // handled below.
            if (args.Key is >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9 or Key.OemPeriod or Key.Decimal or Key.Enter)
            {
                args.Handled = true;
                if (args.Key == Key.Enter) { Submit(); }
                else
                {
                    // Period keys type "00"; a digit key maps to its offset from D0 or NumPad0, so
                    // NumPad7 minus NumPad0 gives "7".
                    var value = args.Key is Key.OemPeriod or Key.Decimal ? "00" :
                        (args.Key - (args.Key >= Key.NumPad0 ? Key.NumPad0 : Key.D0)).ToString();
                    press(value);
                }
            }
            else if (args.Key is Key.Back or Key.Delete) { args.Handled = true; press("⌫"); }
            else if (args.Key == Key.Escape) { args.Handled = true; press("CLS"); }
        };
        ShowUtility("Requires Authorized Access", root, () =>
        {
            // A dismissed prompt cancels its request-linked token instead of
            // leaving a waiting request behind.
            lifetime.Cancel(); answer.TrySetCanceled();
        }, 680, true, true, false);
        // Focus goes to the root so keyboard entry works without first tapping the keypad.
        root.Focus(); return answer.Task;
    }

    /// <summary>
    /// Every swipe, tap and quick action checks this: no closing, modal, work or sign-in, the cart
    /// visible and enabled, and a ready, unsettled cart.
    /// </summary>
    private bool CartInteractionAllowed =>
        !_closing && !_modal && !_working && !_signingIn &&
        _root.IsVisible && _left.IsEnabled && _cart.Ready && !_cart.Settled;

    /// <summary>
    /// Builds the cart's row template, handlers and footer controls once; the flag makes later
    /// calls return without adding duplicate handlers or buttons.
    /// </summary>
    private void InitializeCartInteractions()
    {
        if (_cartInteractionsMounted)
        {
            return;
        }

        _cartInteractionsMounted = true;

        _cartGrid.AddHandler(CartSwipeRow.ReadyEvent, new RoutedEventHandler(CartRowReady));
        _cartGrid.AddHandler(CartDescriptionCell.DetailWidthChangedEvent,
            new RoutedEventHandler(CartDetailWidthChanged));

        // Each DataGridRow is templated as a Border holding a CartSwipeRow that wraps
        // PART_CellsPresenter, the cells part a DataGridRow template expects; the bindings pass
        // the row's brushes through, so colors set by RefreshCartRow on the container reach the
        // swipe row.
        var presenter = new FrameworkElementFactory(typeof(CartSwipeRow));
        presenter.SetBinding(BackgroundProperty, new Binding("Background")
        { RelativeSource = RelativeSource.TemplatedParent });
        presenter.SetBinding(ForegroundProperty, new Binding("Foreground")
        { RelativeSource = RelativeSource.TemplatedParent });
        var cells = new FrameworkElementFactory(typeof(DataGridCellsPresenter), "PART_CellsPresenter");
        presenter.AppendChild(cells);

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush")
        { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness")
        { RelativeSource = RelativeSource.TemplatedParent });
        border.AppendChild(presenter);

        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(DataGridRow))
        { VisualTree = border }));
        style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(BorderBrushProperty,
            new DynamicResourceExtension("Edge")));
        _cartGrid.RowStyle = style;

        _cartGrid.SelectionChanged += CartSelectionChanged;
        _cartGrid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(CartScrolled));
        // Vertical panning with pixel scroll units keeps content scrolling, and thus
        // virtualization, while scrolling smoothly by pixels instead of by whole rows.
        ScrollViewer.SetPanningMode(_cartGrid, PanningMode.VerticalOnly);
        ScrollViewer.SetCanContentScroll(_cartGrid, true);
        VirtualizingPanel.SetScrollUnit(_cartGrid, ScrollUnit.Pixel);

        // Disabling the left pane, hiding the root or deactivating the window resets any open
        // swipe, tap or action bar.
        _left.IsEnabledChanged += (_, _) =>
        {
            if (!_left.IsEnabled) { ResetCartInteractions(); return; }
            RefreshCartInteractionAvailability();
        };
        _root.IsVisibleChanged += (_, _) => { if (!_root.IsVisible) { ResetCartInteractions(); } };
        _cart.Changed += RefreshCartPresentation;
        Deactivated += (_, _) => ResetCartInteractions();

        _cartActionBar.Visibility = Visibility.Collapsed;
        _cartActionBar.Margin = new Thickness(8, 6, 8, 6);
        _cartFooter.Children.Add(_cartActionBar);
        _cartModifierButton = Ui.Button("Edit modifiers", EditModifiers, "blue", null, 14);
        _cartModifierButton.HorizontalAlignment = HorizontalAlignment.Right;
        _cartModifierButton.Margin = new Thickness(12, 6, 12, 8);
        _cartModifierButton.Padding = new Thickness(18, 8, 18, 8);
        _cartModifierButton.Height = 46;
        _cartModifierButton.MinWidth = 170;
        _cartModifierButton.Visibility = Visibility.Collapsed;
        Ui.SetCornerRadius(_cartModifierButton, new CornerRadius(8));
        _cartFooter.Children.Add(_cartModifierButton);

        (string, string, string)[] buttons =
        [
            ("Void", "void", "red"), ("Repeat", "repeat", "green"),
            ("Qty", "quantity", "purple"), ("Price", "price", "gold")
        ];
        for (var index = 0; index < buttons.Length; index++)
        {
            var button = buttons[index];
            var action = button.Item2; var control = Ui.Button(button.Item1, () =>
            {
                ExecuteCartQuickAction(action);
            }, button.Item3, null, 14);
            Ui.SetCornerRadius(control, new CornerRadius(7));
            control.BorderThickness = new Thickness(.65);
            control.MinWidth = 44;
            AutomationProperties.SetName(control, button.Item1 + " selected sale item");
            Ui.Put(_cartActionBar, control, 0, index);
        }
    }

    private FrameworkElement BuildCartInteractionHost(UIElement cart)
    {
        // The cart takes the star row and the footer with the action bar and modifier button sits
        // below at its natural height.
        var host = Ui.Grid("*,Auto", "*");
        Ui.Put(host, cart, 0, 0);
        Ui.Put(host, _cartFooter, 1, 0);
        return host;
    }

    /// <summary>
    /// Stores the shortcut and motion settings and rebuilds the cart presentation so they take
    /// effect on rows already shown.
    /// </summary>
    private void ConfigureCartInteractions(bool showSaleShortcuts,
        bool motionEnabled = true)
    {
        _cartShortcutsVisible = showSaleShortcuts;
        _cartMotionEnabled = motionEnabled;
        ResetCartInteractions();
        RefreshCartPresentation();
        QueueSourceLayout();
    }

    /// <summary>
    /// The factor scales row fonts, modifier indent and authorization height in RefreshCartRow.
    /// </summary>
    private void ApplyCartInteractionScale(double factor)
    {
        _cartScale = factor;
        RefreshMountedCartRows();
    }

    /// <summary>
    /// Several width changes in one pass are coalesced into a single refresh at Loaded priority,
    /// after layout has run.
    /// </summary>
    private void CartDetailWidthChanged(object sender, RoutedEventArgs e)
    {
        if (_cartDetailMeasureQueued || _closing) { return; }
        _cartDetailMeasureQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            _cartDetailMeasureQueued = false;
            if (_closing) { return; }
            RefreshMountedCartRows(); QueueSelectedModifierGroup();
        }));
    }

    /// <summary>
    /// Registers a row as it is mounted and wires its callbacks to the window, so every row is
    /// gated by CartInteractionAllowed.
    /// </summary>
    private void CartRowReady(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not CartSwipeRow row) { return; }
        _cartRows.Add(row);
        row.CanInteract = () => CartInteractionAllowed;
        row.Tapped = CartRowTapped;
        row.Revealed = CartRowRevealed;
        row.ActionRequested = ExecuteCartSwipeAction;
        row.CancelTap = () => _cartLastTap = null;
        row.Retired = CartRowRetired;
        row.MotionEnabled = _cartMotionEnabled;
        RefreshCartRow(row);
    }

    /// <summary>
    /// A retired row that was the open swipe row also clears the swipe target, so no action targets
    /// a row that is no longer mounted.
    /// </summary>
    private void CartRowRetired(CartSwipeRow row)
    {
        if (row == _openCartRow)
        {
            _openCartRow = null; _cartSwipeTarget = null;
        }

        _cartRows.Remove(row);
    }

    private void CartScrolled(object sender, ScrollChangedEventArgs e)
    {
        // Scrolling caused by a row's own touch drag is ignored so the drag is not cancelled
        // mid-gesture.
        if (_cartRows.Any(row => row.TouchScrolling)) { return; }
        // Changes of .01 or less are treated as no movement and do not reset interactions.
        if (Math.Abs(e.VerticalChange) > .01 || Math.Abs(e.HorizontalChange) > .01)
        {
            ResetCartInteractions();
            RefreshCartInteractionAvailability();
        }
    }

    private void CartSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection does not drop the retained id unless that line has left the cart, so
        // RefreshCartPresentation can reselect it later.
        var selectedId = (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId;
        if (selectedId is Guid value)
        {
            _selectedCartLineId = value;
        }
        else if (_selectedCartLineId is Guid retained
            && !_cart.Lines.Any(row => row.Calculated.LineId == retained))
        {
            _selectedCartLineId = null;
        }

        // A pending tap on a different line is dropped, so a double tap cannot span two lines.
        if (_cartLastTap is { } last && last.Item3 != selectedId)
        {
            _cartLastTap = null;
        }
        _cartQuickTarget = null;
        _cartActionBar.Visibility = Visibility.Collapsed;
        CloseCartSwipe();
        RefreshCartHighlights();
        RefreshMountedCartRows();
        RefreshCartInteractionAvailability();
        QueueSelectedModifierGroup();
    }

    private void CloseCartSwipe()
    {
        _openCartRow?.Close(true);
        _openCartRow = null;
        _cartSwipeTarget = null;
    }

    /// <summary>
    /// Closes the open swipe animated and every other mounted row without animation, and hides both
    /// footer controls.
    /// </summary>
    private void ResetCartInteractions()
    {
        CloseCartSwipe();
        _cartLastTap = null;
        _cartQuickTarget = null;
        _cartActionBar.Visibility = Visibility.Collapsed;
        if (_cartModifierButton is not null)
        {
            _cartModifierButton.Visibility = Visibility.Collapsed;
        }

        foreach (var row in _cartRows)
        {
            row.Close(false);
        }
    }

    /// <summary>
    /// Rebuilds the modifier tree from the current lines, restores the retained selection if that
    /// line still exists, then refreshes highlights, rows and footer.
    /// </summary>
    private void RefreshCartPresentation()
    {
        if (!_cartInteractionsMounted) { return; }
        ResetCartInteractions();
        _cartTree = CartModifierTree.Build(_cart.Lines.Select(row => row.Calculated).ToArray());
        if (_cartGrid.SelectedItem is null && _selectedCartLineId is Guid retained)
        {
            var rebound = _cart.Lines.FirstOrDefault(x => x.Calculated.LineId == retained);
            if (rebound is null) { _selectedCartLineId = null; }
            else { _cartGrid.SelectedItem = rebound; }
        }

        RefreshCartHighlights();
        RefreshMountedCartRows();
        RefreshCartInteractionAvailability();
    }

    private void RefreshCartInteractionAvailability()
    {
        // The action bar shows only when sale shortcuts are off and a quick target resolves; the
        // modifier button shows only when the bar is hidden.
        var show = !_cartShortcutsVisible
            && ResolveCartTarget(_cartQuickTarget, true) is not null;
        _cartActionBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (_cartModifierButton is null) { return; }
        // Guid.Empty stands for no selection when neither the grid nor the retained id has one.
        var selectedId = (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId
            ?? (_selectedCartLineId ?? Guid.Empty);
        var editable = _cart.Ready ? PosModifierEditing.EditableRoot(_cart.Current, selectedId) : Guid.Empty;
        _cartModifierButton.Visibility = !show && CartInteractionAllowed
            && editable != Guid.Empty
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshCartHighlights()
    {
        // The highlight set holds Noline values of the selected line's modifier group, or is empty
        // when the cart is not ready.
        _cartHighlights = _cart.Ready
            ? PosModifierSelectionGroup.Highlight(_cart.Current.Lines,
                (_cartGrid.SelectedItem as PreviewLine)?.Calculated.Noline).ToHashSet()
            : [];
    }

    private void RefreshMountedCartRows()
    {
        foreach (var row in _cartRows)
        {
            RefreshCartRow(row);
        }
    }

    private void RefreshCartRow(CartSwipeRow row)
    {
        // Rows not yet bound to a line or a DataGridRow container are skipped.
        if (row.Line is not { } line || row.OwnerRow is not { } container) { return; }
        var detail = line.Calculated;
        var info = _cartTree.GetValueOrDefault(detail.Noline, CartModifierTreeInfo.Plain);
        row.Tree = info;
        row.MotionEnabled = _cartMotionEnabled;
        var highlighted = _cartHighlights.Contains(detail.Noline);
        // The selected modifier line gets a darkened selection color: each channel is multiplied
        // by .42 and rounded, so red 200 becomes 84, written as 54 in hex; SuperLite uses black.
        if (highlighted && info.Modifier
            && (_cartGrid.SelectedItem as PreviewLine)?.Calculated.LineId == detail.LineId)
        {
            var color = (Color)ColorConverter.ConvertFromString(Ui.Appearance.Selection);
            container.Background = Ui.Brush(Ui.Appearance.SuperLite ? "#000000"
                : $"#{(int)Math.Round(color.R * .42, MidpointRounding.AwayFromZero):X2}{(int)Math.Round(color.G * .42, MidpointRounding.AwayFromZero):X2}{(int)Math.Round(color.B * .42, MidpointRounding.AwayFromZero):X2}");
            container.Foreground = Brushes.White;
        }
        else
        {
            // Other rows use theme resources: selection when highlighted, otherwise alternating
            // even and odd backgrounds, and muted text when Borrador is not 0.
            container.SetResourceReference(Control.BackgroundProperty,
                highlighted ? "Selection"
                    : container.GetIndex() % 2 == 0 ? "RowEven" : "RowOdd");
            container.SetResourceReference(Control.ForegroundProperty,
                highlighted ? "SelectionInk"
                    : detail.Borrador == 0 ? "Ink" : "Muted");
        }
        // A modifier line that is neither highlighted nor marked by Borrador takes the practice
        // modifier color as a resource key, or Ink.
        if (info.Modifier && !highlighted && detail.Borrador == 0)
        {
            container.SetResourceReference(Control.ForegroundProperty,
                _practiceAppearance?.ModifierColor ?? "Ink");
        }
        container.SetValue(CartDescriptionCell.ModifierIndentProperty,
            (_practiceAppearance?.ModifierIndent ?? 12) * _cartScale);
        // Font sizes have floors: at scale .6 a modifier of size 12 gives 7.2 and becomes 9, and a
        // regular line gives 7.8 and becomes 10.
        container.FontSize = info.Modifier
            ? Math.Max(9, (_practiceAppearance?.ModifierSize ?? 12) * _cartScale)
            : Math.Max(10, 13 * _cartScale);
        container.Height = CartRowHeight(detail);
        // The authorization date uses the invariant culture, so the text stays in month/day/year
        // form in every locale.
        row.Authorization = detail.AgeAuthorizedAt is { } at
            ? "Manager authorized · " + at.ToLocalTime().ToString("MM/dd/yyyy",
                System.Globalization.CultureInfo.InvariantCulture)
            : "";
        row.AuthorizationHeight = Math.Max(20, 18 * _cartScale);
    }

    /// <summary>
    /// The scroll is deferred to Loaded priority so row heights and the scroll viewer are up to
    /// date; nothing is queued when no group is highlighted.
    /// </summary>
    private void QueueSelectedModifierGroup()
    {
        if (_cartGrid.SelectedItem is not PreviewLine selected
            || _cartHighlights.Count == 0)
        { return; }
        var selectedId = selected.Calculated.LineId;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            RevealSelectedModifierGroup(selected, selectedId, 0)));
    }

    /// <summary>
    /// Scrolls so the highlighted group around the selected line is visible, retrying at Loaded
    /// priority for attempts 0 through 11 at most.
    /// </summary>
    private void RevealSelectedModifierGroup(PreviewLine selected, Guid selectedId, int attempt)
    {
        // A retry stops if the selection changed or the line now has another id.
        if (_cartGrid.SelectedItem != selected || selected.Calculated.LineId != selectedId) { return; }
        var rows = _cart.Lines.ToArray();
        var selectedIndex = Array.FindIndex(rows, row => row.Calculated.LineId == selectedId);
        if (selectedIndex < 0) { return; }
        var affected = rows.Select((row, index) => (row, index))
            .Where(value => _cartHighlights.Contains(value.row.Calculated.Noline))
            .Select(value => value.index)
            .ToArray();
        var first = affected.Length == 0 ? selectedIndex : affected.Min();
        var last = affected.Length == 0 ? selectedIndex : affected.Max();
        // offsets holds prefix sums of row heights: heights 40, 40, 40 give 0, 40, 80, 120, so
        // rows 1..2 span 40 to 120.
        var offsets = new double[rows.Length + 1];
        for (var index = 0; index < rows.Length; index++)
        {
            offsets[index + 1] = offsets[index] + CartRowHeight(rows[index].Calculated);
        }

        var scroll = FindCartScrollViewer(_cartGrid);
        if (scroll is null || scroll.ViewportHeight <= 0 || scroll.ExtentHeight <= 0)
        {
            // Without a measured scroll viewer the call retries instead of scrolling to a guessed
            // position.
            if (attempt < 11)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                    new Action(() => RevealSelectedModifierGroup(selected, selectedId, attempt + 1)));
            }
            return;
        }

        var top = offsets[first];
        var bottom = offsets[last + 1];
        // A group taller than the viewport shrinks to the selected line alone: with a viewport of
        // 60, the 40..120 span of 80 does not fit.
        if (bottom - top > scroll.ViewportHeight) { first = last = selectedIndex; top = offsets[first]; bottom = offsets[last + 1]; }
        var extent = Math.Max(0, scroll.ExtentHeight - scroll.ViewportHeight);
        // A group ending on the last row scrolls to the end; otherwise the offset moves only as
        // far as needed to show the top or the bottom, or stays put.
        var target = last == rows.Length - 1
            ? extent
            : top < scroll.VerticalOffset
                ? top
                : bottom > scroll.VerticalOffset + scroll.ViewportHeight
                    ? bottom - scroll.ViewportHeight
                    : scroll.VerticalOffset;
        target = Math.Clamp(target, 0, extent);
        if (Math.Abs(scroll.VerticalOffset - target) > .5)
        {
            scroll.ScrollToVerticalOffset(target);
        }

        // Keep a bounded view correction until layout reaches the target.
        if (attempt < 11 && Math.Abs(scroll.VerticalOffset - target) > .5)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => RevealSelectedModifierGroup(selected, selectedId, attempt + 1)));
        }
    }
}
