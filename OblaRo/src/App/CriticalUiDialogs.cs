/*
 * Runs preview-only result checks on payment and inquiry dialogs, shows a cancellation receipt
 * dialog that starts printing when it opens, and lays out a cart panel as a header, a content area
 * and a bottom notice. The checks build dialogs from fixture data and hook each one up with
 * Attach, whose first callback calls NotifyClosed at once. They then call the dialogs' private
 * handlers by reflection and collect the text of each assertion that passes. The receipt dialog
 * shares one cancellation source between its print call and its close handler. The cart layout
 * arranges its children in fixed slices, and separately caps the scroll view's maximum height from
 * a dispatcher callback.
 */
using System.Reflection;
using OblaRo.Connection;
using OblaRo.Core;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace OblaRo.App;

internal static class BenefitDialogResultChecks
{
    /// <summary>
    /// Returns the text of every passed assertion in order. The first failed assertion throws and
    /// ends the run, so a returned list means every check held.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync()
    {
        var args = Environment.GetCommandLineArgs();
        // Runs only when one of the two preview flags is on the command line, as the exception
        // text requires a no-sale preview.
        if (!args.Contains("--weight-entry-preview")
            && !args.Contains("--memory-lifecycle-preview"))
            throw new InvalidOperationException(
                "Benefit dialog checks require a no-sale preview.");
        var passed = new List<string>();

        // Throws with the check text on failure and records the same text on success, so the
        // result lists exactly what was verified.
        void Assert(bool condition, string text)
        {
            if (!condition)
                throw new InvalidOperationException(text);
            passed.Add(text);
        }

        // Repeats the eWIC checks with VALUEFEEC at zero and at 0.35, so both fee settings go
        // through the same submit and close paths.
        foreach (decimal fee in new[] { decimal.Zero, 0.35m })
        {
            var sale = SaleSnapshot.Create(
                1,
                1,
                new TaxRates(6m, 4m, 0m, 0m, 0m));
            // Replaces only the header's fee field. The record `with` expressions keep the rest of
            // the created sale.
            sale = sale with { Header = sale.Header with { ValueFeeC = fee } };
            // Counts calls to the pay delegate, so a second Submit after close can be shown not to
            // pay again.
            var calls = 0;
            var accepted = new EwicPaymentDialog(
                sale,
                new EwicBasket(Array.Empty<EwicAllocation>(), Array.Empty<EwicBenefit>()),
                () => false,
                (_, _) => { calls++; return Task.FromResult(true); },
                () => Task.CompletedTask,
                false);
            Attach(accepted);
            // Submit is private and reached by reflection. WaitAsync throws a TimeoutException and
            // fails the run if the task runs longer than three seconds.
            await Invoke(accepted, "Submit").WaitAsync(TimeSpan.FromSeconds(3));
            Assert(await accepted.Answer && calls == 1,
                $"Applied eWIC survives synchronous modal shutdown at VALUEFEEC={fee}");
            // A second Submit on the same, already closed dialog must leave the counter at one.
            await Invoke(accepted, "Submit").WaitAsync(TimeSpan.FromSeconds(3));
            Assert(calls == 1, $"A closed eWIC dialog cannot submit twice at VALUEFEEC={fee}");

            // This pay delegate throws, so any payment attempt from the cancelled fixture fails
            // the run.
            var cancelled = new EwicPaymentDialog(
                sale,
                new EwicBasket(Array.Empty<EwicAllocation>(), Array.Empty<EwicBenefit>()),
                () => false,
                (_, _) => throw new InvalidOperationException(
                    "A cancelled fixture must not pay"),
                () => Task.CompletedTask,
                false);
            Attach(cancelled);
            // Closing without a submit must give a false Answer.
            cancelled.NotifyClosed();
            Assert(!await cancelled.Answer,
                $"Forced eWIC close retains cancellation at VALUEFEEC={fee}");
        }

        // Fixture balance view with no benefits or categories. The inquiry dialogs below get
        // delegates that throw, so any terminal or catalog lookup fails the run.
        var view = new EwicBalanceView(
            new EwicProgram(1, "Synthetic program", "1", "123456", true),
            new EwicCatalogVersion(
                1,
                "1",
                "123456",
                "fixture",
                new string('a', 64),
                DateTimeOffset.UtcNow,
                0,
                0),
            new JalreraEwicBalance(
                "123456",
                "0000",
                "fixture",
                "fixture",
                DateOnly.FromDateTime(DateTime.Today.AddDays(1)),
                Array.Empty<EwicBenefit>()),
            new Dictionary<string, EwicCategory>(),
            new EwicBasket(Array.Empty<EwicAllocation>(), Array.Empty<EwicBenefit>()),
            new JalreraTerminalSettings("TCP", "127.0.0.1", 1, "", 9600, "", 120000));
        var inquiry = new EwicBalanceDialog(
            true,
            (_, _) => throw new InvalidOperationException("No terminal permitted"),
            (_, _) => throw new InvalidOperationException("No catalog permitted"), false);
        Attach(inquiry);
        // Finish is called directly with the view. The Answer is compared by reference, so it must
        // be that same instance, not a copy.
        await Invoke(inquiry, "Finish", view);
        Assert(ReferenceEquals(await inquiry.Answer, view),
            "Selected eWIC benefits survive synchronous modal shutdown");
        var cancelledInquiry = new EwicBalanceDialog(
            true,
            (_, _) => throw new InvalidOperationException("No terminal permitted"),
            (_, _) => throw new InvalidOperationException("No catalog permitted"), false);
        Attach(cancelledInquiry);
        cancelledInquiry.NotifyClosed();
        // A close with no selection must give a null Answer.
        Assert(await cancelledInquiry.Answer is null,
            "Forced benefit inquiry close does not invent a selection");

        var ebt = new EbtBalanceDialog(
            TenderKind.EbtFood,
            (_, _) => throw new InvalidOperationException("No terminal permitted"));
        Attach(ebt);
        // Cancel on the EBT inquiry is expected to give a true Answer.
        await Invoke(ebt, "Cancel");
        Assert(await ebt.Answer, "Completed EBT inquiry keeps its normal-close result");
        return passed;
    }

    /// <summary>
    /// Finds a private instance method by name, calls it with the given arguments and casts the
    /// result to Task. A misspelled name fails with a NullReferenceException.
    /// </summary>
    internal static Task Invoke(object dialog, string method, params object[] values) =>
        (Task)dialog.GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(dialog, values)!;

    /// <summary>
    /// The first callback closes the dialog synchronously through NotifyClosed. If the second
    /// callback is ever invoked, it throws and fails the run.
    /// </summary>
    internal static void Attach(PosModalView dialog) =>
        dialog.Attach((_) =>
            {
                dialog.NotifyClosed();
            },
            _ => throw new InvalidOperationException("No child permitted in result checks"));
}

/// <summary>
/// Shows the report and prints it when opened. Confirmed becomes true only when a print completes
/// before the dialog closes. After a cancelled or failed print, the retry button sends again with
/// the explicit-retry flag set.
/// </summary>
internal sealed class CancellationReceiptDialog : PosModalView
{
    private readonly Func<bool, CancellationToken, Task<string>> print;
    /// <summary>
    /// Cancelled on close and passed to each print call. It is disposed by OnClosed when no print
    /// is running, otherwise by that print's finally block.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label feedback;
    private readonly PosButton retry;
    private readonly PosButton close;
    /// <summary>
    /// busy blocks overlapping prints and tells OnClosed whether disposal must wait. closed stops
    /// any feedback updates once the dialog is gone.
    /// </summary>
    private bool busy;
    private bool closed;

    public bool Confirmed { get; private set; }

    public CancellationReceiptDialog(
        string report,
        Func<bool, CancellationToken, Task<string>> print)
    {
        this.print = print;
        var grid = new Grid { Padding = new Thickness(24), RowSpacing = 14 };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(PosTheme.Text("Cancellation authorization", 27, "#FFFFFF", true));
        grid.Add(new PosDocumentPreview(report, 18), 0, 1);
        feedback = PosTheme.Text(
            "Printing the receipt for the authorization signature…", 16, "#FFD18B", false);
        retry = new PosButton(
            "Retry print · Check printer first", "green", "receipt", 18,
            () => Send(true), true, null, null, null, true) { HeightRequest = 55, IsEnabled = false };
        close = new PosButton("Exit", "red", "power", 19, () => DismissAsync(),
            true, null, null, null, false) { HeightRequest = 55 };
        var actions = new Grid { ColumnSpacing = 10 };
        actions.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(2, GridUnitType.Star)));
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        actions.Add(retry);
        actions.Add(close, 1, 0);
        grid.Add(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                feedback,
                PosTheme.Text(
                    "You can exit now. The cancellation is saved; reprint it from Ticket when needed.",
                    16, "#F2F6FF", false),
                actions
            }
        }, 0, 2);
        SetCard(grid, 760, 730, true);
    }

    /// <summary>
    /// The first print goes out automatically on open, without the explicit-retry flag.
    /// </summary>
    protected override void OnOpened() => Send(false);

    protected override void OnClosed()
    {
        closed = true;
        // Cancels a print that is still running. If one is awaiting, its finally block disposes
        // the source, so the token is not disposed while the print still holds it.
        lifetime.Cancel();
        if (!busy)
            lifetime.Dispose();
    }

    private async Task Send(bool explicitRetry)
    {
        // Ignores taps while a print runs, after success and after close.
        if (busy || Confirmed || closed) return;
        busy = true;
        retry.IsEnabled = false;
        try
        {
            feedback.Text = "Sending the authorization receipt to the printer…";
            var result = await print(explicitRetry, lifetime.Token);
            // If the dialog closed during the print, the result is dropped and Confirmed stays
            // false.
            if (closed) return;
            feedback.Text = result;
            Confirmed = true;
            retry.IsVisible = false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including the one that OnClosed triggers, is reported as unconfirmed
            // rather than failed, because the earlier job may still print.
            if (!closed)
                feedback.Text =
                    "Printing is not confirmed. You can exit and continue selling. "
                    + "Check the printer before retrying; the earlier job may still print.";
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or ArgumentException)
        {
            // For these three exception types, the message goes through UserFacingMessages.Text.
            // Any other exception gets the generic text below.
            if (!closed)
                feedback.Text = UserFacingMessages.Text(ex.Message) + " You can exit and continue selling.";
        }
        catch
        {
            if (!closed)
                feedback.Text =
                    "The cancellation is saved, but printing is not confirmed. You can exit and continue selling.";
        }
        finally
        {
            busy = false;
            // Whichever runs last, this block or OnClosed, disposes the source. Otherwise retry is
            // offered again unless the print confirmed.
            if (closed)
                lifetime.Dispose();
            else
                retry.IsEnabled = !Confirmed;
        }
    }
}

/// <summary>
/// Keeps the measured header, warning banner, and scroll region as separate,
/// non-overlapping slices. The queued bound update also runs on Loaded.
/// </summary>
internal sealed class CartPanelLayout : Layout
{
    private readonly View header, scroll, notice, watermark;
    private readonly double headerHeight;
    /// <summary>
    /// Merges several triggers into one pending dispatcher callback.
    /// </summary>
    private bool boundsQueued;

    public CartPanelLayout(View header, View scroll, View watermark, View notice, double headerHeight)
    {
        this.header = header;
        this.scroll = scroll;
        this.watermark = watermark;
        this.notice = notice;
        this.headerHeight = headerHeight;
        // Children are added in this order: header, watermark, scroll view, notice. The watermark
        // is optional and skipped when null.
        Add(header);
        if (watermark is not null) Add(watermark);
        Add(scroll);
        Add(notice);
        SizeChanged += (_, _) => QueueViewportBounds();
        Loaded += (_, _) => QueueViewportBounds();
        // Only visibility and height changes on the notice alter the space left for content.
        notice.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsVisible) or nameof(HeightRequest))
                QueueViewportBounds();
        };
    }

    private void QueueViewportBounds()
    {
        if (boundsQueued) return;
        boundsQueued = true;
        Dispatcher.Dispatch(() =>
        {
            // The flag is cleared first, so a change made during this callback can queue a new
            // one.
            boundsQueued = false;
            // Does nothing before load or at zero height. The Loaded handler queues the update
            // again.
            if (!IsLoaded || Height <= 0) return;
            // Example: Height 600, headerHeight 80, visible notice with HeightRequest 40. That
            // gives noticeHeight 44 and contentLimit 476.
            var noticeHeight = notice.IsVisible ? Math.Max(0, notice.HeightRequest) + 4 : 0;
            var contentLimit = Math.Max(0, Height - headerHeight - noticeHeight);
            // Skips differences of half a unit or less, so tiny size changes do not rewrite the
            // property.
            if (Math.Abs(scroll.MaximumHeightRequest - contentLimit) > 0.5)
                scroll.MaximumHeightRequest = contentLimit;
        });
    }

    protected override ILayoutManager CreateLayoutManager() => new Manager(this);
    private sealed class Manager(CartPanelLayout layout) : LayoutManager(layout)
    {
        /// <summary>
        /// A hidden notice takes no space. A visible one takes its HeightRequest plus a 4-unit gap,
        /// and a negative request counts as 0.
        /// </summary>
        private double NoticeHeight => layout.notice.IsVisible
            ? Math.Max(0, layout.notice.HeightRequest) + 4 : 0;

        private void MeasureChildren(double width, double height)
        {
            layout.header.Measure(width, layout.headerHeight);
            var contentHeight = Math.Max(0, height - layout.headerHeight - NoticeHeight);
            // The watermark and the scroll view get the same content height because they share the
            // same slot.
            layout.watermark?.Measure(width, contentHeight);
            layout.scroll.Measure(width, contentHeight);
            if (layout.notice.IsVisible)
                layout.notice.Measure(width, Math.Max(0, NoticeHeight - 4));
        }

        public override Size Measure(double widthConstraint, double heightConstraint)
        {
            // An infinite width measures as 0, and an infinite height falls back to header plus
            // notice.
            var width = double.IsFinite(widthConstraint) ? Math.Max(0, widthConstraint) : 0;
            var desiredHeight = layout.headerHeight + NoticeHeight;
            var height = double.IsFinite(heightConstraint) ? Math.Max(0, heightConstraint) : desiredHeight;
            MeasureChildren(width, height);
            // The reported height never exceeds header plus notice, so content never enlarges the
            // panel. Example: constraint 600, header 80, notice 44 reports 124.
            return new Size(width, Math.Min(height, desiredHeight));
        }

        public override Size ArrangeChildren(Rect bounds)
        {
            // With bounds 600 high at Y 0, header 80 and a notice HeightRequest of 40: content
            // spans 80 to 556 and the notice spans 560 to 600, leaving a 4-unit gap.
            var headerHeight = Math.Min(layout.headerHeight, bounds.Height);
            var contentHeight = Math.Max(0, bounds.Height - headerHeight - NoticeHeight);
            layout.header.Arrange(new Rect(bounds.X, bounds.Y, bounds.Width, headerHeight));
            var content = new Rect(bounds.X, bounds.Y + headerHeight, bounds.Width, contentHeight);
            layout.watermark?.Arrange(content);
            layout.scroll.Arrange(content);
            if (layout.notice.IsVisible)
                layout.notice.Arrange(new Rect(
                    bounds.X,
                    bounds.Bottom - Math.Max(0, NoticeHeight - 4),
                    bounds.Width,
                    Math.Max(0, NoticeHeight - 4)));
            // Always claims the full bounds it was given.
            return bounds.Size;
        }
    }
}
