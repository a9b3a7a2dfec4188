/*
 * Runs one eWIC card payment inside a scalable card. Begin awaits the host's PrepareAsync to load
 * the eligible basket. The primary button then calls SubmitAsync, which may call ReviewBasketAsync
 * back to pause until the cashier approves or declines a requested basket. Cancel answers that
 * review, asks the terminal to cancel, cancels the token or closes the panel, depending on state.
 * A generation counter, bumped by Begin and ClosePanel, lets every awaited continuation and
 * callback recognise that it belongs to an older sale and do nothing. The _busy, _prepared and
 * _reviewing flags decide what each button does and whether it is enabled.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.App;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal sealed class EwicPaymentPanel : UserControl
{
    private readonly TextBlock _title;
    private readonly TextBlock _due;
    private readonly TextBlock _amount;
    private readonly TextBlock _information;
    private readonly TextBlock _program;
    private readonly TextBlock _summary;
    private readonly StackPanel _rows;
    private readonly ScrollViewer _rowViewport;
    private readonly Grid _basketSlot;
    private readonly JalreraTerminalArtwork _terminalArtwork;
    private readonly ProgressBar _waiting;
    private readonly Button _primary;
    private readonly Button _cancel;
    private readonly Border _host;
    private readonly Image _artwork;
    /// <summary>
    /// Used as the card's LayoutTransform; ApplySizing writes both axes so the whole card scales
    /// uniformly.
    /// </summary>
    private readonly ScaleTransform _scale = new(1, 1);
    /// <summary>
    /// Replaced by Begin, cancelled and nulled by ClosePanel; SetBusy keeps Cancel enabled while
    /// busy as long as this is non-null.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Terminal cancel callback handed over by SubmitAsync; it returns whether cancellation was
    /// requested. It is cleared when Submit finishes and by ClosePanel.
    /// </summary>
    private Func<bool>? _terminalCancel;
    /// <summary>
    /// Pending answer to a basket review: true submits, false declines. Every path that drops it
    /// completes it with false first, so the awaiting flow never hangs.
    /// </summary>
    private TaskCompletionSource<bool>? _reviewAnswer;
    private WpfEwicPreparation? _preparation;
    private SaleSnapshot? _sale;
    /// <summary>
    /// Each async path captures this value and ignores its own result once it has changed.
    /// </summary>
    private long _generation;
    private bool _busy, _prepared, _reviewing;

    public Func<IProgress<string>, CancellationToken, Task<WpfEwicPreparation>>? PrepareAsync { get; set; }
    /// <summary>
    /// Arguments are the preparation, the review callback, progress, a registration for the
    /// terminal cancel callback, and the token. A null result raises PaymentRecorded instead of
    /// Completed.
    /// </summary>
    public Func<WpfEwicPreparation, Func<EwicBasket, Task<bool>>, IProgress<string>, Action<Func<bool>>, CancellationToken, Task<CompletedSale?>>? SubmitAsync { get; set; }
    public event Action? CancelRequested;
    public event Action? PaymentRecorded;
    public event Action<CompletedSale>? Completed;
    public bool IsBusy => _busy;

    public EwicPaymentPanel()
    {
        _title = Ui.Text("eWIC Payment", 26, true, "Ink");
        _due = Ui.Text("$0.00", 24, true, "Ink");
        _amount = Ui.Text("$0.00", 27, true, "Ink");
        _information = Ui.Text("", 15, false, "Muted");
        _program = Ui.Text("", 15, false, "Muted");
        _summary = Ui.Text("", 20, true, "Ink");
        _rows = new StackPanel();
        _basketSlot = new Grid();
        _terminalArtwork = new JalreraTerminalArtwork { Visibility = Visibility.Collapsed, Height = 310 };
        _waiting = new ProgressBar { Height = 5, IsIndeterminate = true, Margin = new Thickness(0, 8, 0, 8) };
        _artwork = new Image { Width = 52, Height = 52, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) };

        Focusable = true;
        SetResourceReference(BackgroundProperty, Ui.Appearance.Restaurant ? "Background" : "Panel");
        // Body rows are heading, program line, progress bar, basket slot, totals, information and
        // buttons.
        var body = Ui.Grid("Auto,Auto,Auto,*,Auto,Auto,Auto", "*", 0, 8);
        _artwork.Source = SourceArtwork.Read(Path.Combine(AppContext.BaseDirectory, "Assets", "Payments", "payment_ewic.svg"));
        var heading = Ui.Grid("Auto", "Auto,*,Auto", 12);
        Ui.Put(heading, _artwork, 0, 0);
        Ui.Put(heading, _title, 0, 1);
        Ui.Put(heading, _due, 0, 2);
        Ui.Put(body, heading, 0, 0);
        _program.TextWrapping = TextWrapping.Wrap;
        Ui.Put(body, _program, 1, 0);
        _waiting.SetResourceReference(Control.ForegroundProperty, "Accent");
        Ui.Put(body, _waiting, 2, 0);
        _rowViewport = new ScrollViewer { Content = _rows, MinHeight = 120, MaxHeight = 310,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false,
            PanningMode = PanningMode.VerticalOnly };
        AutomationProperties.SetName(_rowViewport, "eWIC eligible items");
        // The item list and the terminal artwork share one grid cell; SetTerminalProcessing shows
        // only one of them at a time.
        _basketSlot.Children.Add(_rowViewport);
        _basketSlot.Children.Add(_terminalArtwork);
        Ui.Put(body, _basketSlot, 3, 0);
        var amounts = Ui.Grid("Auto", "*,Auto", 12);
        Ui.Put(amounts, _summary, 0, 0);
        _amount.TextAlignment = TextAlignment.Right;
        Ui.Put(amounts, _amount, 0, 1);
        Ui.Put(body, amounts, 4, 0);
        _information.TextWrapping = TextWrapping.Wrap;
        _information.MinHeight = 42;
        Ui.Put(body, _information, 5, 0);
        var buttons = Ui.Grid("58", "*,*", 8);
        _primary = Ui.Button("End", Submit, "green", null, 19);
        _cancel = Ui.Button("Cancel", Cancel, "red", null, 19);
        // Touch acts on Cancel at once; marking it handled stops the touch from going on to the
        // button's normal click handling.
        _cancel.PreviewTouchDown += (_, e) => { e.Handled = true; Cancel(); };
        PaymentVisuals.SingleLineCaption(_primary);
        PaymentVisuals.SingleLineCaption(_cancel);
        Ui.Put(buttons, _primary, 0, 0);
        Ui.Put(buttons, _cancel, 0, 1);
        Ui.Put(body, buttons, 6, 0);
        var card = new Border { Child = body, Padding = new Thickness(18, 14, 18, 14), LayoutTransform = _scale };
        _host = Ui.Card(card);
        _host.Width = 620;
        _host.HorizontalAlignment = HorizontalAlignment.Center;
        _host.VerticalAlignment = VerticalAlignment.Center;
        Content = _host;
        SizeChanged += (_, _) => ApplySizing();
        // Keyboard shortcuts go through the same guards as the buttons, so they cannot bypass the
        // busy or review checks.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Cancel(); e.Handled = true; }
            else if (e.Key is Key.Return or Key.End) { Submit(); e.Handled = true; }
        };
        // Leaves the primary button disabled until Begin has a preparation.
        ResetVisuals();
    }

    /// <summary>
    /// Starts a fresh sale. It discards all earlier state, awaits PrepareAsync with progress routed
    /// to the information line, then shows the basket. If a saved pending operation exists, the
    /// primary caption becomes Review rather than End.
    /// </summary>
    public async void Begin(SaleSnapshot sale)
    {
        var generation = ++_generation;
        _sale = sale;
        _preparation = null;
        _prepared = false;
        _reviewing = false;
        // An open review from an earlier sale is declined before it is dropped.
        _reviewAnswer?.TrySetResult(false);
        _reviewAnswer = null;
        // Stops any earlier preparation or submission before a new token source replaces it.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        ResetVisuals();
        SetBusy(true);
        SetInformation("Checking the eWIC program…");
        try
        {
            if (PrepareAsync is null) throw new InvalidOperationException("The eWIC sale workspace is not ready.");
            var progress = new Progress<string>(SetInformation);
            var preparation = await PrepareAsync(progress, _cancellation.Token);
            // A newer Begin or ClosePanel ran during the await, so this result is dropped; finally
            // also skips SetBusy, because the newer run owns the UI.
            if (generation != _generation) return;
            _preparation = preparation;
            _prepared = true;
            ShowBasket(preparation.Basket, false);
            SetInformation(preparation.Pending is null
                ? "Press End to authorize this card. Review the eligible items before submitting the eWIC payment."
                : "Review the saved eWIC operation before continuing. It will not be sent twice.");
            SetPrimaryCaption(preparation.Pending is null ? "End" : "Review");
        }
        catch (OperationCanceledException)
        {
            // Cancellation closes the panel, which raises CancelRequested.
            if (generation == _generation) ClosePanel();
        }
        catch (Exception ex)
        {
            if (generation == _generation) SetInformation(UserMessage(ex));
        }
        finally
        {
            if (generation == _generation) SetBusy(false);
        }
    }

    /// <summary>
    /// Has two roles. During a review it approves the basket and returns, because the earlier
    /// Submit call still awaiting SubmitAsync handles the outcome. Otherwise it starts SubmitAsync
    /// and maps the result or failure to events and captions.
    /// </summary>
    private async void Submit()
    {
        if (_reviewing)
        {
            // ReviewBasketAsync disables the button for an unacceptable basket, so Return or End
            // cannot approve it either.
            if (!_primary.IsEnabled) return;
            _reviewing = false;
            _reviewAnswer?.TrySetResult(true);
            _reviewAnswer = null;
            SetTerminalProcessing(true);
            SetBusy(true);
            SetInformation("Submitting eWIC payment…");
            return;
        }
        // Ignores repeat presses while busy, and presses before a preparation exists.
        if (!_prepared || _busy || _preparation is null || SubmitAsync is null) return;
        var generation = _generation;
        try
        {
            SetTerminalProcessing(true);
            SetBusy(true);
            SetInformation(_preparation.Pending is null
                ? "Authorizing eWIC card…"
                : "Reviewing the saved eWIC operation…");
            // Progress reports that arrive after the sale changed would overwrite the newer sale's
            // text, so they are filtered out.
            var progress = new Progress<string>(message =>
            {
                if (generation == _generation) SetInformation(message);
            });
            var completed = await SubmitAsync(_preparation, ReviewBasketAsync, progress, cancel =>
            {
                // The registration may arrive off the UI thread, so it is marshalled before
                // touching controls.
                if (Dispatcher.CheckAccess()) AttachTerminalCancel();
                else Dispatcher.BeginInvoke(new Action(AttachTerminalCancel));

                void AttachTerminalCancel()
                {
                    // The basket-change review can occur before the normal
                    // terminal operation handle becomes visible.  Do not
                    // enable Cancel unless there is an operation to cancel and
                    // never allow a stale callback to take over a newer sale.
                    if (generation != _generation) return;
                    _terminalCancel = cancel;
                    // While busy, Cancel is enabled only when a real cancel callback exists; for
                    // example busy with a null callback gives disabled.
                    _cancel.IsEnabled = !_busy || cancel is not null;
                }
            }, _cancellation!.Token);
            if (generation != _generation) return;
            _prepared = false;
            if (completed is not null) Completed?.Invoke(completed);
            else PaymentRecorded?.Invoke();
        }
        catch (OperationCanceledException)
        {
            if (generation == _generation)
            { _prepared = false; ClosePanel(); }
        }
        catch (WpfEwicFlowException ex)
        {
            if (generation == _generation)
            {
                // When a review is allowed, _prepared stays true, so the primary button, now
                // captioned Review, can run Submit again with the same preparation.
                _prepared = ex.ReviewAllowed;
                SetInformation(UserMessage(ex));
                SetPrimaryCaption(ex.ReviewAllowed ? "Review" : "End");
                SetCancelCaption(ex.ReviewAllowed ? "Close" : "Close");
            }
        }
        catch (Exception ex)
        {
            if (generation == _generation)
            {
                _prepared = false;
                SetInformation(UserMessage(ex));
                SetPrimaryCaption("End");
                SetCancelCaption("Close");
            }
        }
        finally
        {
            // Skipped while a review is open, so the review screen keeps the buttons
            // ReviewBasketAsync set up.
            if (generation == _generation && !_reviewing)
            {
                _terminalCancel = null;
                SetBusy(false);
                SetTerminalProcessing(false);
            }
        }
    }

    /// <summary>
    /// Called by SubmitAsync, possibly from a worker thread; it re-dispatches itself to the UI
    /// thread and unwraps the nested task. It shows the basket in review mode and returns a task
    /// that Submit completes with true, or Cancel, Begin or ClosePanel complete with false.
    /// </summary>
    private Task<bool> ReviewBasketAsync(EwicBasket basket)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.InvokeAsync(() => ReviewBasketAsync(basket)).Task.Unwrap();
        _reviewing = true;
        // Continuations run asynchronously, so the submit flow does not resume inline inside the
        // button handler that sets the result.
        _reviewAnswer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        SetTerminalProcessing(false);
        ShowBasket(basket, true);
        SetInformation("PINPAD will confirm the items and amounts approved. Other items remain due.");
        SetPrimaryCaption("Submit eWIC payment");
        SetCancelCaption("Cancel · Return to sale");
        SetBusy(false);
        // Set after SetBusy, which would otherwise enable it from _prepared alone. Only 1 to 50
        // items with a positive total can be approved; for example 51 items or a 0.00 total leave
        // only decline possible.
        _primary.IsEnabled = basket.Items.Count is > 0 and <= 50 && basket.Total > 0m;
        return _reviewAnswer.Task;
    }

    /// <summary>
    /// Checks state in order: an open review is declined, a busy run with a terminal callback asks
    /// the terminal, a busy run without one cancels the token, and an idle panel closes.
    /// </summary>
    private async void Cancel()
    {
        if (_reviewing)
        {
            _reviewing = false;
            _reviewAnswer?.TrySetResult(false);
            _reviewAnswer = null;
            // Stays busy, because the Submit call awaiting SubmitAsync finishes the flow after the
            // decline.
            SetBusy(true);
            SetInformation("Closing the saved eWIC authorization…");
            return;
        }
        if (_busy)
        {
            if (_terminalCancel is not null)
            {
                // A disabled Cancel means a request is already running, so a second press is
                // ignored.
                if (!_cancel.IsEnabled) return;
                var cancel = _terminalCancel;
                var generation = _generation;
                _cancel.IsEnabled = false;
                SetInformation("Requesting cancellation…");
                try
                {
                    // The terminal callback runs on the thread pool so the UI thread stays
                    // responsive while it blocks.
                    var requested = await Task.Run(cancel);
                    if (generation != _generation || !_busy) return;
                    SetInformation(requested ? "Cancellation requested · Waiting for the terminal…"
                        : "Card processing has started · Waiting for the result…");
                    // An accepted request keeps Cancel disabled; a refused one re-enables it so
                    // the cashier can try again.
                    _cancel.IsEnabled = !requested;
                }
                catch (Exception)
                {
                    if (generation == _generation && _busy)
                        SetInformation("Waiting for the terminal to confirm the result…");
                }
            }
            else
            {
                // If SubmitAsync surfaces this as OperationCanceledException, Submit's handler
                // closes the panel.
                _cancellation?.Cancel();
                SetInformation("Cancelling before sending…");
                _cancel.IsEnabled = false;
            }
            return;
        }
        ClosePanel();
    }

    /// <summary>
    /// Bumping the generation makes every outstanding continuation and callback stale before the
    /// review is released and the token cancelled, so none of them can update the UI afterwards.
    /// </summary>
    private void ClosePanel()
    {
        _generation++;
        _prepared = false;
        _reviewing = false;
        _reviewAnswer?.TrySetResult(false);
        _reviewAnswer = null;
        _terminalCancel = null;
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
        SetBusy(false);
        CancelRequested?.Invoke();
    }

    /// <summary>
    /// Rebuilds all rows on each call. Each row shows the trimmed description and amount, then UPC,
    /// category/subcategory and quantity × price. Quantity uses invariant two-decimal formatting,
    /// so 1.5 shows as 1.50 whatever the culture. The review flag changes only the summary label.
    /// </summary>
    private void ShowBasket(EwicBasket basket, bool review)
    {
        _rows.Children.Clear();
        // The program line is filled only after Begin stored a preparation.
        if (_preparation is not null)
            _program.Text = _preparation.Program.Description + " · BIN " +
                _preparation.Balance.Bin + " · **** " + _preparation.Balance.LastFour;
        foreach (var item in basket.Items)
        {
            var row = new Border { Padding = new Thickness(8, 7, 8, 7), BorderThickness = new Thickness(0, 0, 0, 1) };
            row.SetResourceReference(Border.BorderBrushProperty, "Edge");
            var grid = Ui.Grid("Auto,Auto", "*,Auto", 10, 2);
            var name = Ui.Text(item.Description, 16, true, "Ink");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.TextWrapping = TextWrapping.NoWrap;
            Ui.Put(grid, name, 0, 0);
            Ui.Put(grid, Ui.Text("$" + Ui.Money(item.Amount), 16, true, "Ink"), 0, 1);
            Ui.Put(grid, Ui.Text(item.Item.Upc + " · " + item.Item.Category + "/" + item.Item.Subcategory + " · " +
                item.Quantity.ToString("0.00", CultureInfo.InvariantCulture) + " × $" + Ui.Money(item.Price),
                13, false, "Muted"), 1, 0, 1, 2);
            row.Child = grid;
            _rows.Children.Add(row);
        }
        // An empty basket shows a placeholder instead of an empty list.
        if (_rows.Children.Count == 0)
            _rows.Children.Add(Ui.Text("No eligible eWIC items were found in this sale.", 16, false, "Muted"));
        _summary.Text = review ? "Requested eWIC total" : "Eligible eWIC total";
        _amount.Text = "$" + Ui.Money(basket.Total);
        _due.Text = "$" + Ui.Money(basket.Total);
        _rowViewport.ScrollToTop();
    }

    /// <summary>
    /// Returns every control to its idle look; the primary button stays disabled until a
    /// preparation arrives.
    /// </summary>
    private void ResetVisuals()
    {
        _title.Text = "eWIC Payment";
        _due.Text = "$0.00";
        _program.Text = "";
        _rows.Children.Clear();
        _summary.Text = "Eligible eWIC total";
        _amount.Text = "$0.00";
        SetTerminalProcessing(false);
        _waiting.Visibility = Visibility.Collapsed;
        SetPrimaryCaption("End");
        SetCancelCaption("Cancel");
        _primary.IsEnabled = false;
        _cancel.IsEnabled = true;
    }

    private void SetInformation(string message)
    {
        _information.Text = message;
        // While the terminal artwork is visible, each progress message also drives its displayed
        // state.
        if (_terminalArtwork.Visibility == Visibility.Visible) _terminalArtwork.UpdateFromMessage(message);
    }

    /// <summary>
    /// During processing the item list and primary button are hidden and Cancel spans the button
    /// row. The artwork is bound to the basket total, or 0 when no preparation exists.
    /// </summary>
    private void SetTerminalProcessing(bool processing)
    {
        _rowViewport.Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        _terminalArtwork.Visibility = processing ? Visibility.Visible : Visibility.Collapsed;
        _primary.Visibility = processing ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(_cancel, processing ? 0 : 2);
        Grid.SetColumnSpan(_cancel, processing ? 3 : 1);
        if (processing)
            _terminalArtwork.Bind(TenderKind.Ewic, _preparation?.Basket.Total ?? 0m);
        else
            _terminalArtwork.UpdateState("Connecting", false);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _waiting.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Ui.SetWorking(_primary, false);
        // The primary button is enabled only when idle and prepared; ReviewBasketAsync overrides
        // this during a review.
        _primary.IsEnabled = !busy && _prepared;
        _cancel.IsEnabled = !busy || _cancellation is not null;
    }

    private void SetPrimaryCaption(string caption)
    {
        Caption(_primary, caption);
        AutomationProperties.SetName(_primary, caption);
    }

    private void SetCancelCaption(string caption)
    {
        Caption(_cancel, caption);
        AutomationProperties.SetName(_cancel, caption);
    }

    private static void Caption(Button button, string caption)
    {
        // The caption changes only when the content is a StackPanel containing a TextBlock; any
        // other content is left untouched.
        if (button.Content is StackPanel left && left.Children.OfType<TextBlock>().FirstOrDefault() is { } text)
            text.Text = caption;
    }

    private static string UserMessage(Exception ex)
    {
        // Only the listed exception types carry a message shown to the user; any other failure
        // gets a message telling the cashier to review the saved operation.
        if (ex is not (IOException or InvalidOperationException or ArgumentException or SaleConflictException))
            return "The eWIC result could not be confirmed. Review the saved operation before collecting again.";
        return UserFacingMessages.Text(ex.Message);
    }

    private void ApplySizing()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Scale is min(width/820, height/720) clamped to 0.78–1.45. For 1640×1080 that is min(2.0,
        // 1.5) = 1.5, clamped to 1.45, so the host width becomes min(899, 1620) = 899.
        var scale = Math.Clamp(Math.Min(ActualWidth / 820, ActualHeight / 720), .78, 1.45);
        _scale.ScaleX = _scale.ScaleY = scale;
        _host.Width = Math.Min(620 * scale, Math.Max(0, ActualWidth - 20));
        _host.MaxHeight = Math.Max(0, ActualHeight - 20);
    }
}
