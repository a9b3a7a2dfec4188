/*
 * Lets the cashier window add or edit catalog relation rows (promotions, vendors, modifiers) in an
 * embedded card, builds the footer and the item detail panel, and wires the completion screen's
 * drawer, receipt and next-sale actions. The footer's clock and sync timers run only while the
 * root is visible and the window is not closing, and they stop when the window closes. Async work
 * is bounded by timeouts linked to the window lifetime token. A generation counter lets only the
 * newest detail-photo load write to the UI. After a sale is paid, RestoreNextSaleInput resets
 * cashier state in independent steps, so one failing step does not stop the others.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows an embedded card with one text box per field of the given kind and waits for save,
    /// cancel or dismiss; returns the normalized row on save and null otherwise. A null current
    /// means add mode, with defaults in place of existing values.
    /// </summary>
    private async Task<object?> ShowCatalogRelationRow(CatalogItemRelationKind kind, object? current)
    {
        // Completed exactly once: with the row by Save, or with null by Cancel or by the card's
        // dismiss callback; the awaiting caller resumes at that point.
        var answer = new TaskCompletionSource<object?>();
        // Placeholder until ShowEmbeddedCard returns the real closer; the button lambdas capture
        // the variable itself, so they call the closer assigned later.
        Action close = () => { };
        var form = new StackPanel { Margin = new Thickness(22) };
        form.Children.Add(Ui.Text((current is null ? "Add " : "Edit ") + CatalogItemRelationRules.Title(kind), 26, true, "Ink"));
        var entries = new List<TextBox>();
        // The labels and values arrays must stay the same length and order, because Save reads the
        // text boxes back by index into each row's constructor.
        string[] labels;
        string[] values;
        if (kind == CatalogItemRelationKind.Promotions)
        {
            // The as cast gives null for add mode or a mismatched type, so defaults apply: today's
            // date for both dates, an empty price offer, and zero for the numbers.
            var promotion = current as CatalogItemPromotion;
            labels = ["Starting date (YYYY-MM-DD)", "Ending date (YYYY-MM-DD)",
                "Price offer", "Purchase limit", "Price", "Minimum purchase"];
            // Numbers are formatted with the invariant culture, so the text does not depend on the
            // machine's regional settings.
            values = [promotion?.StartingDate ?? DateTime.Today.ToString("yyyy-MM-dd"),
                promotion?.EndingDate ?? DateTime.Today.ToString("yyyy-MM-dd"),
                promotion?.SplitPrice ?? "", (promotion?.LimitPurchase ?? 0).ToString(CultureInfo.InvariantCulture),
                (promotion?.Price ?? 0).ToString(CultureInfo.InvariantCulture),
                (promotion?.MinimumPurchase ?? 0).ToString(CultureInfo.InvariantCulture)];
        }
        else if (kind == CatalogItemRelationKind.Vendors)
        {
            var vendor = current as CatalogItemVendor;
            labels = ["Vendor ID", "Vendor name", "Date (YYYY-MM-DD)", "Case cost", "Invoice", "Balance"];
            values = [(vendor?.VendorId ?? 0).ToString(CultureInfo.InvariantCulture),
                vendor?.VendorName ?? "", vendor?.Date ?? DateTime.Today.ToString("yyyy-MM-dd"),
                (vendor?.CaseCost ?? 0).ToString(CultureInfo.InvariantCulture), vendor?.Invoice ?? "",
                (vendor?.Balance ?? 0).ToString(CultureInfo.InvariantCulture)];
        }
        else
        {
            // Any kind other than Promotions and Vendors is handled as a modifier.
            var modifier = current as CatalogItemModifier;
            labels = ["Modifier ID", "Description"];
            values = [(modifier?.ModifierId ?? 0).ToString(CultureInfo.InvariantCulture), modifier?.Description ?? ""];
        }
        // Builds a caption and a text box for each field; entries[i] always matches labels[i] and
        // values[i].
        for (var index = 0; index < labels.Length; index++)
        {
            form.Children.Add(Ui.Text(labels[index], 12, false, "Accent"));
            var entry = new TextBox
            {
                Text = values[index],
                FontSize = 17,
                MinHeight = 44,
                Margin = new Thickness(0, 2, 0, 8)
            };
            PaintEditor(entry);
            entries.Add(entry);
            form.Children.Add(entry);
        }
        // Shows the save hint at first; Save replaces it with an error text when parsing or
        // normalizing fails.
        var message = Ui.Text("Review the values, then save.", 13, false, "Muted");
        form.Children.Add(message);
        var buttons = Ui.Grid("54", "*,*", 8);
        var save = Ui.Button("Save", () =>
        {
            // A parse or Normalize failure is caught so the card stays open, the task stays
            // pending, and the cashier can fix the value and save again.
            try
            {
                object row;
                if (kind == CatalogItemRelationKind.Promotions)
                    row = CatalogItemRelationRules.Normalize(new CatalogItemPromotion(entries[0].Text,
                        entries[1].Text, entries[2].Text, ParseInt(entries[3].Text), ParseDecimal(entries[4].Text),
                        ParseDecimal(entries[5].Text)));
                else if (kind == CatalogItemRelationKind.Vendors)
                    row = CatalogItemRelationRules.Normalize(new CatalogItemVendor(ParseInt(entries[0].Text),
                        entries[1].Text, entries[2].Text, ParseDecimal(entries[3].Text), entries[4].Text,
                        ParseDecimal(entries[5].Text)));
                else
                    row = CatalogItemRelationRules.Normalize(new CatalogItemModifier(ParseInt(entries[0].Text),
                        entries[1].Text));
                // TrySetResult, not SetResult, because cancel, save and the card's own dismiss
                // callback can each try to complete the same task; only the first one wins, so
                // the row is set before close runs the dismiss callback.
                answer.TrySetResult(row);
                close();
            }
            catch (Exception error)
            {
                // The error is shown through UserFacingMessages, and the task is not completed, so
                // the caller keeps waiting.
                message.Text = UserFacingMessages.Text(error.Message);
            }
        }, "green", null, 17);
        // Cancel closes first; the dismiss callback or this TrySetResult then yields null,
        // whichever runs first.
        var cancel = Ui.Button("Cancel", () => { close(); answer.TrySetResult(null); }, "red", null, 17);
        CatalogButtonGlyph(save, "\uE74E", "Save", 18);
        CatalogButtonGlyph(cancel, "\uE711", "Cancel", 18);
        Ui.Put(buttons, save, 0, 0); Ui.Put(buttons, cancel, 0, 1);
        form.Children.Add(buttons);
        // The dismiss callback completes with null; if Save already set a row, this TrySetResult
        // does nothing.
        close = ShowEmbeddedCard(form, 680, () => answer.TrySetResult(null));
        // Every kind has at least two fields, so entries[0] always exists.
        entries[0].Focus();
        return await answer.Task;
    }

    /// <summary>
    /// Fills the four footer columns: sale mode, version and remote-desk info; status and customer
    /// caption; the sync button; device and clock. It wraps them in a chrome card and attaches the
    /// timers and events that keep them current.
    /// </summary>
    private Border BuildFooter()
    {
        var system = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var sale = Ui.Grid("Auto", "Auto,*", 10);
        _saleModeText.Foreground = Ui.Brush("#30CE83");
        Ui.Put(sale, _saleModeText, 0, 0);
        var version = Ui.Text(_runningVersion,
            12, false, "Ink");
        version.TextAlignment = TextAlignment.Right;
        Ui.Put(sale, version, 0, 1);
        system.Children.Add(sale);
        system.Children.Add(Ui.Text("Technical Support  555-555-0100", 12, false, "Ink"));
        _remoteText.Margin = new(0, 3, 0, 0);
        system.Children.Add(_remoteText);
        Ui.Put(_footerGrid, system, 0, 0);

        var activity = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _status.TextAlignment = TextAlignment.Center;
        _status.TextWrapping = TextWrapping.NoWrap;
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _status.Foreground = Ui.Brush("#99DCFF");
        activity.Children.Add(_status);
        _customerCaption.TextAlignment = TextAlignment.Center;
        _customerCaption.TextWrapping = TextWrapping.NoWrap;
        _customerCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        _customerCaption.Margin = new(0, 3, 0, 0);
        _customerCaption.Visibility = Visibility.Collapsed;
        activity.Children.Add(_customerCaption);
        Ui.Put(_footerGrid, activity, 0, 1);

        // The caption is empty because the content is replaced below by a two-line panel; a tap
        // opens the synchronization details.
        var syncButton = Ui.Button("", ShowSynchronization, "slate", null, 11);
        syncButton.MinHeight = 44;
        syncButton.Padding = new(8, 3, 8, 3);
        var syncPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center };
        _syncState.TextAlignment = _syncHint.TextAlignment = TextAlignment.Center;
        _syncState.TextWrapping = _syncHint.TextWrapping = TextWrapping.NoWrap;
        _syncState.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        _syncHint.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        syncPanel.Children.Add(_syncState); syncPanel.Children.Add(_syncHint);
        syncButton.Content = syncPanel;
        // Kept so SetSynchronizationIndicator can recolor the button; until then, that method
        // updates only the text.
        _syncButton = syncButton;
        Ui.Put(_footerGrid, syncButton, 0, 2);

        var clock = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _footerDevice.TextAlignment = _clockText.TextAlignment = TextAlignment.Right;
        _footerDevice.TextWrapping = _clockText.TextWrapping = TextWrapping.NoWrap;
        _footerDevice.TextTrimming = _clockText.TextTrimming = TextTrimming.CharacterEllipsis;
        clock.Children.Add(_footerDevice); clock.Children.Add(_clockText);
        Ui.Put(_footerGrid, clock, 0, 3);
        _footerChrome = Ui.Card(_footerGrid, 18);
        _footerChrome.SetResourceReference(Border.BackgroundProperty, "Chrome");
        _footerChrome.Padding = new(18, 8, 18, 8);
        _mainClock.Tick += UpdateMainClock;
        _syncClock.Tick += (_, _) => RefreshSynchronizationIndicator();
        RemoteDeskIdReader.Changed += UpdateMainRemoteDesk;
        // The timers run only while the root is shown and the window is not closing; when shown,
        // the clock and sync state refresh at once instead of waiting for the first tick.
        _root.IsVisibleChanged += (_, _) =>
        {
            if (_root.IsVisible && !_closing)
            {
                UpdateMainClock(null, EventArgs.Empty);
                _mainClock.Start();
                _syncClock.Start();
                RefreshSynchronizationIndicator();
            }
            else { _mainClock.Stop(); _syncClock.Stop(); }
        };
        // Stops the timers and detaches from the static RemoteDeskIdReader event, so that event no
        // longer references this window after it closes.
        Closed += (_, _) =>
        {
            _mainClock.Stop();
            _syncClock.Stop();
            _mainClock.Tick -= UpdateMainClock;
            RemoteDeskIdReader.Changed -= UpdateMainRemoteDesk;
        };
        // Gives the clock text before the first timer tick.
        UpdateMainClock(null, EventArgs.Empty);
        return _footerChrome;
    }

    /// <summary>
    /// Formats month/day/year and 12-hour time with AM/PM in the invariant culture. The restaurant
    /// footer gets the station as two digits (station 3 gives "03"), or empty when no original is
    /// loaded.
    /// </summary>
    private void UpdateMainClock(object? sender, EventArgs e)
    {
        _clockText.Text = DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
        _restaurantScene?.SetFooter(_original?.Station.ToString("00") ?? "", _clockText.Text,
            "V" + _runningVersion);
    }

    /// <summary>
    /// Queues the caption update on the dispatcher at background priority and checks _closing both
    /// before queueing and when it runs, since closing may start in between.
    /// </summary>
    private void UpdateMainRemoteDesk()
    {
        if (_closing || Dispatcher.HasShutdownStarted)
            return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (!_closing)
                _remoteText.Text = RemoteDeskIdReader.Caption;
        });
    }

    /// <summary>
    /// Skips the read while one is in flight, so ticks that come faster than a slow read do not
    /// stack, and also while the window is hidden, closing or not ready.
    /// </summary>
    private async void RefreshSynchronizationIndicator()
    {
        if (_syncReading || _closing || !_root.IsVisible || !_cart.Ready || _original is null)
            return;
        // Reset in finally, so any outcome lets the next tick read again.
        _syncReading = true;
        try
        {
            // Cancelled either by the window lifetime or after 8 seconds.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var status = await _cart.ReadSynchronizationStatusAsync(timeout.Token);
            // Checked again after the await, because the window may have closed or been hidden
            // while reading.
            if (_closing || !_root.IsVisible)
                return;
            // Good health gives a green edge; any other tone gives yellow. A timeout that happens
            // while the window is not closing reaches the general catch and shows red
            // "Unavailable".
            var health = SynchronizationHealth(status);
            SetSynchronizationIndicator(health.Text,
                health.Tone == StationHealthTone.Good ? "green" : "yellow");
        }
        catch (OperationCanceledException) when (_closing || _lifetime.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            if (!_closing && _root.IsVisible)
                SetSynchronizationIndicator("Unavailable", "red");
        }
        finally { _syncReading = false; }
    }

    /// <summary>
    /// The fill is always slate; only the edge resource "Button.&lt;tone&gt;.Edge", for example
    /// "Button.green.Edge", carries the health color.
    /// </summary>
    private void SetSynchronizationIndicator(string state, string tone)
    {
        _syncState.Text = "Sync: " + state;
        _syncHint.Text = "Tap for details";
        if (_syncButton is null)
            return;
        _syncButton.SetResourceReference(Control.BackgroundProperty, "Button.slate.Fill");
        _syncButton.SetResourceReference(Control.BorderBrushProperty, "Button." + tone + ".Edge");
        _syncButton.ToolTip = _syncState.Text + " · Tap for details";
    }

    private void BuildDetail()
    {
        _detail.Background = Brushes.Transparent;
        _detail.Tag = "FixedScale";
        // The rows are the title, a 280-high picture, the "Description" caption, the product title
        // and a 56-high Close button.
        var panel = Ui.Grid("Auto,280,Auto,Auto,56", "*", 0, 14);
        panel.Margin = new(22);
        Ui.Put(panel, Ui.Text("Item detail", 25, true, "Ink"), 0, 0);
        var picture = Ui.Grid("*", "*");
        _detailImage.Height = double.NaN;
        Ui.Put(picture, _detailImage, 0, 0);
        _photoStatus.TextAlignment = TextAlignment.Center;
        // Shares the image's cell, so the status text overlays the picture.
        Ui.Put(picture, _photoStatus, 0, 0);
        Ui.Put(panel, picture, 1, 0);
        Ui.Put(panel, Ui.Text("Description", 14, false, "Muted"), 2, 0);
        _detailTitle.FontSize = 21;
        Ui.Put(panel, _detailTitle, 3, 0);
        _detailCloseButton = Ui.Button("Close", CloseDetail, "slate", null, 18);
        Ui.Put(panel, _detailCloseButton, 4, 0);
        var active = Ui.Card(panel, 18);
        active.SetResourceReference(Border.BorderBrushProperty, "Accent");
        active.BorderThickness = new(1.3);
        active.Padding = new(8);
        var activeFrame = new Border { Child = active, Padding = new(14) };
        _detailViewport = new()
        {
            Content = activeFrame,
            Width = 604,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(10),
            PanningMode = PanningMode.VerticalOnly
        };
        Ui.Put(_detail, _detailViewport, 0, 0);
        _detail.SizeChanged += (_, _) =>
        {
            if (_detailViewport is null)
                return;
            // Caps the width at 604 and otherwise leaves 20 for margins, never below zero: a
            // 500-wide panel gives 480.
            _detailViewport.Width = Math.Max(0, Math.Min(604, _detail.ActualWidth - 20));
            _detailViewport.MaxHeight = Math.Max(0, _detail.ActualHeight - 20);
        };
        // Bumping the generation makes any in-flight photo load discard its result, and the cancel
        // stops its wait.
        Closed += (_, _) =>
        {
            _detailGeneration++;
            _detailRequest?.Cancel();
        };
    }

    /// <summary>
    /// Cancels the previous load and takes a new generation number; after the await, only a load
    /// whose number still matches writes to the UI, so a slow earlier photo cannot replace a later
    /// product's.
    /// </summary>
    private async void LoadDetailPhoto(PreviewProduct product)
    {
        _detailRequest?.Cancel();
        var generation = ++_detailGeneration;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        try
        {
            _detailRequest = request;
            // The request ends after 10 seconds or with the window lifetime.
            request.CancelAfter(TimeSpan.FromSeconds(10));
            _photoStatus.Text = "Loading photo…";
            _photoStatus.Visibility = Visibility.Visible;
            try
            {
                // Decodes at 640 off the UI thread; WaitAsync lets the await end on cancel even if
                // decoding still runs.
                var image = await Task.Run(() => Ui.Bitmap(product.Photo, 640), request.Token).WaitAsync(request.Token);
                if (_closing || generation != _detailGeneration) return;
                _detailImage.Source = image;
                // The text is set either way but is hidden when an image was produced.
                _photoStatus.Text = "No photo available";
                _photoStatus.Visibility = image is null ? Visibility.Visible : Visibility.Hidden;
            }
            catch (Exception)
            {
                // Visibility stays Visible from the loading step, so the cashier sees this text
                // after a failure or timeout.
                if (!_closing && generation == _detailGeneration) _photoStatus.Text = "No photo available";
            }
        }
        finally
        {
            // Clears the field only if it still holds this request, since a newer call may have
            // replaced it; the using statement then disposes the request.
            if (ReferenceEquals(_detailRequest, request)) _detailRequest = null;
        }
    }

    /// <summary>
    /// Supplies the completion view with its device and cart actions; each device action gets a
    /// 20-second timeout that is also linked to the window lifetime.
    /// </summary>
    private void BuildComplete()
    {
        _complete.ReadOutputStatusAsync = _cart.ReadOutputStatusAsync;
        _complete.OpenDrawerAsync = async () =>
        {
            // Throws when no devices are connected, so the completion view receives the error.
            if (_stationDevices is null)
                throw new InvalidOperationException("The station devices are not connected.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            return await _stationDevices.OpenDrawerAsync(timeout.Token);
        };
        _complete.PrintReceiptAsync = async () =>
        {
            if (_stationDevices is null)
                throw new InvalidOperationException("The station printer is not connected.");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            // Reading the receipt and printing it share one 20-second budget.
            var receipt = await _cart.ReadCurrentReceiptAsync(timeout.Token);
            return await _stationDevices.PrintReceiptAsync(receipt, timeout.Token);
        };
        _complete.NextSaleAsync = async () =>
        {
            // Captured before advancing, so it can be compared afterwards to see whether the cart
            // moved to a new sale.
            var paidSaleId = _cart.Current.Header.SaleId;
            bool handled;
            try
            {
                handled = await RunSaleCommand(_cart.NextAsync, true, true);
            }
            catch (Exception error)
            {
                // When the command throws, it counts as handled only if the cart now holds a
                // different open sale, meaning the next sale was saved even though showing it
                // failed.
                _cart.RecordSaleFailure("next-sale.command-view", error,
                    "Checking the saved local cursor after a presentation failure.",
                    paidSaleId);
                handled = _cart.Ready &&
                    _cart.Current.Header.SaleId != paidSaleId &&
                    _cart.Current.Header.Status == "Open";
            }
            // Not handled means the cart did not move, so cashier input is left as it is.
            if (!handled)
                return false;
            RestoreNextSaleInput(paidSaleId);
            return true;
        };
    }

    /// <summary>
    /// Resets per-sale cashier state after a sale is paid. Each risky step has its own try, so one
    /// failure is recorded against the paid sale and the rest still run.
    /// </summary>
    private void RestoreNextSaleInput(Guid paidSaleId)
    {
        void Report(Exception error)
        {
            _cart.RecordSaleFailure("next-sale.view-reset", error,
                "Next sale is saved locally; restoring cashier input independently.",
                paidSaleId);
        }
        // In restaurant mode, goes back to the payment overview or to tables.
        if (RestaurantActive)
            _restaurantMode = KeepGuestOverviewAfterNext() ? "payment" : "tables";
        // Age verification, pending quantity and the refund flag belong to the paid sale and start
        // at zero for the next.
        _verifiedAge = 0;
        _pendingQuantity = 0;
        _refundNext = false;
        try { _menuNotes.Clear(); ClearScan(); } catch (Exception error) { Report(error); }
        try { Unlock(); }
        catch (Exception error)
        {
            Report(error);
            _modal = false;
            _left.IsEnabled = true;
        }
        try { if (_onProducts) ShowProducts(); else ShowMain(); }
        catch (Exception error)
        {
            // If showing the screen fails, ShowMain is tried as a fallback before the layers are
            // set by hand.
            Report(error);
            // Restore a safety render before restoring focus so a fault
            // cannot leave the cashier with no visible screen.
            try { ShowMain(); }
            catch (Exception safetyError)
            {
                Report(safetyError);
                _modal = false; _onProducts = false;
                // Last resort: only the main layer is shown, with the normal headers, so the
                // cashier still has a usable screen.
                foreach (FrameworkElement item in _layers.Children)
                    item.Visibility = ReferenceEquals(item, _main)
                        ? Visibility.Visible : Visibility.Hidden;
                _normalHeader.Visibility = _headerActions.Visibility = Visibility.Visible;
                _productHeader.Visibility = Visibility.Hidden;
                _main.IsHitTestVisible = _left.IsHitTestVisible = true;
                _left.IsEnabled = true;
            }
        }
        // The ready notice is posted only when a technical alert notice is present.
        if (TechnicalAlerts.Notice.Length > 0)
            Notice("Ready · Previous sale saved");
        // Focus is queued only after the screen has been restored.
        try { QueueSaleFocus(); } catch (Exception error) { Report(error); }
        // Restaurant data is refreshed only when restaurant mode is active and its data is ready.
        if (RestaurantActive && _restaurantReady) RefreshRestaurantData(false);
    }
}
