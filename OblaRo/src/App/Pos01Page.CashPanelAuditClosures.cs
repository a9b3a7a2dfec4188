/*
 * Checks, during a visual audit of one window, that the Cash payment panel fills the sale page's
 * right pane, scales with it and keeps its captions, keypad and buttons aligned and inside bounds.
 * MeasureCashPanel is the entry point for each phase. It first runs the toolbar, action rail and
 * device panel checks, then takes every frame in page coordinates through CashDiagnosticFrame.
 * Each result goes through iyz.Audit.AssertLogged, and the measurements are written as JSON in the
 * audit session folder and appended to the shared metric lists. RecordCashDiagnosticCaptureAsync
 * waits for CashDiagnosticCaptureReady and logs before and after snapshots from
 * CashDiagnosticFocusState.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Input.Experimental;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using PosStorage = OblaRo.Storage;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Devices.PointOfService;
using Windows.Graphics;
using Windows.Management.Deployment;
using Windows.Storage.Streams;
using AppLifecycleProjection = Microsoft.Windows.AppLifecycle;
using System.Diagnostics;
using WinRT.Interop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Platform;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.Sync;
using OblaRo.Kitchen;

namespace OblaRo.App;

public sealed partial class Pos01Page
{
    /// <summary>Runs the Cash panel's layout and input diagnostics for one audited window.</summary>
    private sealed partial class VisualAuditHost
    {
        /// <summary>Records and checks the Cash panel geometry for one presentation phase.</summary>
        internal void MeasureCashPanel(PaymentEntryDialog dialog, string phase)
        {
            // Passing true requires the toolbar to be hidden while Cash is presented, so every
            // measured phase also confirms the toolbar state, the rail layout and the absence of a
            // device panel.
            AssertToolbarStateTiedToCash(true, phase);
            MeasureHorizontalActionRail(phase);
            AssertLandscapeWorkingSceneUsesProtectedDevicePanelLayout(phase);
            // All frames share the page's coordinate space, so the panel can be compared edge by
            // edge with the right pane; each edge may differ by up to 2 units.
            var right = CashDiagnosticFrame(page.normalRight);
            var panel = CashDiagnosticFrame(dialog);
            var cart = CashDiagnosticFrame(page.cartScroll);
            iyz.Audit.AssertLogged(panel.Width > 0 && panel.Height > 0 &&
                Math.Abs(panel.Left - right.Left) <= 2 && Math.Abs(panel.Top - right.Top) <= 2 &&
                Math.Abs(panel.Right - right.Right) <= 2 && Math.Abs(panel.Bottom - right.Bottom) <= 2,
                "Cash panel follows the actual right pane " + label + "/" + phase);
            // The sale list must end at or before the panel's left edge, within 2 units, and still
            // have a nonzero size.
            iyz.Audit.AssertLogged(cart.Right <= panel.Left + 2d && cart.Width > 0d && cart.Height > 0d,
                "Sale remains visible beside Cash without overlap " + label + "/" + phase);
            // Single throws if the dialog holds no CashPanelLayout or more than one, so the audit
            // stops instead of measuring the wrong layout.
            var content = Descendants(dialog).OfType<CashPanelLayout>().Single();
            var row = CashDiagnosticFrame(content.Card);
            var keypad = CashDiagnosticFrame(content.Keys);
            // Requires exactly five suggestion buttons, each with a positive, non-exact amount and
            // non-blank text, and no GlossyButton anywhere in the dialog captioned Exact.
            iyz.Audit.AssertLogged(
                content.QuickAmounts.IsVisible && content.QuickAmountButtons.Count == 5 &&
                content.QuickAmountButtons.All(b => b.Amount > 0 && !b.IsExact && !string.IsNullOrWhiteSpace(b.AmountText) && !string.IsNullOrWhiteSpace(b.Caption)) &&
                !Descendants(dialog).OfType<GlossyButton>().Any(button => button.Caption == "Exact"), "Cash contains five suggested amounts and no Exact button " + label + "/" + phase);
            foreach (var quickButton in content.QuickAmountButtons)
            {
                var bounds = CashDiagnosticFrame(quickButton);
                // With native controls, the caption is the TextBlock inside the native Button
                // whose text equals the caption. Otherwise the MAUI Label's platform view is cast
                // to a TextBlock. Single throws on zero or duplicate matches.
                var native = AppAppearance.NativeControls
                    ? NativeDescendants((Microsoft.UI.Xaml.Controls.Button)((Microsoft.Maui.Controls.VisualElement)Descendants(quickButton).OfType<Microsoft.Maui.Controls.Button>().Single()).Handler!.PlatformView!, (Microsoft.UI.Xaml.Controls.TextBlock text) => text.Text == quickButton.Caption).Single()
                    : (Microsoft.UI.Xaml.Controls.TextBlock)((Microsoft.Maui.Controls.VisualElement)Descendants(quickButton).OfType<Microsoft.Maui.Controls.Label>().Single()).Handler!.PlatformView!;
                // A detached TextBlock with the same text and font, measured with unlimited space,
                // gives the caption's natural width for comparison with the rendered one.
                var unconstrained = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = native.Text,
                    FontFamily = native.FontFamily,
                    FontSize = native.FontSize,
                    FontWeight = native.FontWeight
                };
                unconstrained.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                // A caption fails if it renders more than 1 unit narrower than its natural width
                // or may wrap, since either lets clipped text pass. The button must be at least 43
                // tall and sit inside the card within 2 units.
                iyz.Audit.AssertLogged(
                    bounds.Width > 0 && bounds.Height >= 43 &&
                    bounds.Left >= row.Left - 2 && bounds.Right <= row.Right + 2 && bounds.Top >= row.Top - 2 && bounds.Bottom <= row.Bottom + 2 &&
                    native.ActualWidth + 1 >= unconstrained.DesiredSize.Width && native.TextWrapping == Microsoft.UI.Xaml.TextWrapping.NoWrap,
                    "Cash suggestion caption fits its touch target " + label + "/" + phase + "/" + quickButton.Caption);
            }
            // The file is overwritten on each call, so only the latest phase's frames stay on
            // disk. Host casts content.Parent, which throws if the parent is missing or not a
            // VisualElement.
            File.WriteAllText(System.IO.Path.Combine(iyz.Audit.Session.folder, "cash-panel-bounds.json"),
                JsonSerializer.Serialize(new { Window = label, Phase = phase, RightPane = right, Panel = panel, Row = row, Keypad = keypad, Content = CashDiagnosticFrame(content), Host = CashDiagnosticFrame((Microsoft.Maui.Controls.VisualElement)content.Parent!) }, iyz.Audit.json));
            // The scale is the smaller of width/490 and height/560, clamped to 1..2.25. For a
            // 980x1400 panel: min(2, 2.5) = 2. For 400x600: min(0.816, 1.07) = 0.816, clamped up
            // to 1.
            var expectedVisualScale = Math.Clamp(Math.Min(panel.Width / 490d, panel.Height / 560d), 1d, 2.25d);
            // The card width is 362.6 times the scale, capped at the panel width less 16 and never
            // negative. Scale 2 in a 980-wide panel gives min(725.2, 964) = 725.2. Scale 1 in a
            // 370-wide panel gives min(362.6, 354) = 354.
            var expectedCardWidth = Math.Max(0d, Math.Min(362.6d * expectedVisualScale, panel.Width - 16d));
            iyz.Audit.AssertLogged(Math.Abs(content.VisualScale - expectedVisualScale) <= 0.01, "Cash scales from available right-pane width and height " + label + "/" + phase);
            // The base-size check runs only in the opening and restored-size phases.
            if (phase == "open-0" || phase == "restored-size")
            {
                // A 1024-wide audit window must keep a scale within 0.03 of 1, and any other audit
                // width must reach at least 1.7.
                iyz.Audit.AssertLogged(iyz.size.Item1 == 1024 ? Math.Abs(content.VisualScale - 1) < 0.03 : content.VisualScale >= 1.7, "Cash keeps 1024 base size and grows on the 2560 display " + label + "/" + phase);
            }
            // The card must match the expected width within 2 units and leave at least 12 units of
            // panel height. Its center must match the panel's center within 3 units on both axes.
            iyz.Audit.AssertLogged(row.Width > 0 && Math.Abs(row.Width - expectedCardWidth) <= 2 && row.Height > 0 && row.Height <= panel.Height - 12 &&
                Math.Abs((row.Left + row.Right) / 2 - (panel.Left + panel.Right) / 2) <= 3 && Math.Abs((row.Top + row.Bottom) / 2 - (panel.Top + panel.Bottom) / 2) <= 3, "Cash card stays proportionally sized and centered " + label + "/" + phase);
            // Keypad height and amount font follow the same scale. At scale 1.5 they must be about
            // 282 (within 2) and 42 (within 0.3).
            iyz.Audit.AssertLogged(Math.Abs(keypad.Height - 188 * expectedVisualScale) <= 2 && keypad.Left >= row.Left - 2 && keypad.Right <= row.Right + 2 &&
                Math.Abs(content.Amount.FontSize - 28 * expectedVisualScale) <= 0.3, "Cash keypad and amount font grow with the responsive card " + label + "/" + phase);
            var dueCaption = CashDiagnosticFrame(content.DueCaption);
            var due = CashDiagnosticFrame(content.Due);
            var entry = CashDiagnosticFrame(content.Amount);
            var entryCaption = CashDiagnosticFrame(content.AmountCaption);
            // The Due and Received captions share a left edge and their values share a right edge.
            // Each caption lines up vertically with its value, and the Received caption ends
            // before the entry box starts.
            iyz.Audit.AssertLogged(
                Math.Abs(dueCaption.Left - entryCaption.Left) <= 2 && Math.Abs(due.Right - entry.Right) <= 2 &&
                Math.Abs(dueCaption.Top - due.Top) <= 2 && Math.Abs(entryCaption.Center.Y - entry.Center.Y) <= 2 &&
                entryCaption.Right <= entry.Left + 2 && content.Due.HorizontalTextAlignment == Microsoft.Maui.TextAlignment.End &&
                content.Balance.HorizontalTextAlignment == Microsoft.Maui.TextAlignment.End,
                "Cash Received and entry share one aligned row " + label + "/" + phase);
            // The pattern match fails if the entry has no handler or its platform view is not a
            // TextBox. Zero right padding keeps typed digits on the same right edge as the values
            // above.
            iyz.Audit.AssertLogged(
                content.ShowBalance && content.DueCaption.Text == "Balance" && content.AmountCaption.Text == "Received" && string.IsNullOrEmpty(content.Information.Text) && !content.Information.IsVisible &&
                ((Microsoft.Maui.Controls.VisualElement)content.Amount).Handler?.PlatformView is Microsoft.UI.Xaml.Controls.TextBox amountEntry && amountEntry.Padding.Right == 0,
                "Cash keeps Balance Due visible with clear aligned captions and no redundant instructions " + label + "/" + phase);
            // The projected balance row uses the same left and right edges as the entry row and
            // must start no higher than the entry's bottom, within 2 units.
            if (content.ShowBalance)
            {
                var balanceCaption = CashDiagnosticFrame(content.BalanceCaption);
                var balance = CashDiagnosticFrame(content.Balance);
                iyz.Audit.AssertLogged(Math.Abs(balanceCaption.Left - entryCaption.Left) <= 2 &&
                    Math.Abs(balance.Right - entry.Right) <= 2 && Math.Abs(balanceCaption.Top - balance.Top) <= 2 && entry.Bottom <= balanceCaption.Top + 2,
                    "Projected balance stays aligned below the entered amount " + label + "/" + phase);
            }
            // The total row must be shown exactly when the payment history is visible, in both
            // directions.
            iyz.Audit.AssertLogged(content.ShowSaleTotal == content.PaymentHistory.IsVisible,
                "Cash omits a duplicate total unless earlier payments need context " + label + "/" + phase);
            // The Total row is aligned against the Due row, not the entry row.
            if (content.ShowSaleTotal)
            {
                var totalCaption = CashDiagnosticFrame(content.TotalCaption);
                var total = CashDiagnosticFrame(content.Total);
                iyz.Audit.AssertLogged(Math.Abs(totalCaption.Left - dueCaption.Left) <= 2 && Math.Abs(total.Right - due.Right) <= 2 && Math.Abs(totalCaption.Top - total.Top) <= 2,
                    "Cash Total uses the same complete row alignment as Balance " + label + "/" + phase);
            }
            // Metrics are kept only for the opening, resize, restored-size and previous-payment
            // phases. Other phases are checked but not added to visualMetrics.
            if (phase == "open-0" || phase.StartsWith("resized-") || phase == "restored-size" || phase == "previous-payment")
                iyz.Audit.visualMetrics.Add(new { Window = label, Phase = phase, PanelWidth = panel.Width, PanelHeight = panel.Height, content.VisualScale, CardWidth = row.Width, CardHeight = row.Height, KeypadHeight = keypad.Height, AmountFontSize = content.Amount.FontSize });
            // In the super-lite appearance the artwork is not checked. Otherwise it must show the
            // payment_cash.png file and lie inside the card within 2 units.
            if (!AppAppearance.IsSuperLite)
            {
                var artwork = CashDiagnosticFrame(content.Artwork);
                iyz.Audit.AssertLogged(content.Artwork.IsVisible && content.Artwork.Source is FileImageSource { File: "payment_cash.png" } &&
                    artwork.Width > 0 && artwork.Height > 0 && artwork.Left >= row.Left - 2 && artwork.Right <= row.Right + 2 && artwork.Top >= row.Top - 2 && artwork.Bottom <= row.Bottom + 2, "Cash artwork is visible inside the compact card " + label + "/" + phase);
            }
            // Unlike the earlier checks, the containment test below has no tolerance. The optional
            // total and balance rows are added only when their flags are set.
            var children = new List<Microsoft.Maui.Controls.VisualElement> { content.AmountCaption, content.Amount, content.DueCaption, content.Due, content.Enter, content.Cancel };
            children.AddRange(content.QuickAmountButtons);
            if (content.ShowSaleTotal)
                children.AddRange([content.TotalCaption, content.Total]);
            if (content.ShowBalance)
                children.AddRange([content.BalanceCaption, content.Balance]);
            iyz.Audit.AssertLogged(children.All(child =>
            {
                var childBounds = CashDiagnosticFrame(child);
                return childBounds.Left >= panel.Left && childBounds.Right <= panel.Right && childBounds.Top >= panel.Top && childBounds.Bottom <= panel.Bottom;
            }), "Cash amount, balance, End and Cancel fit inside the panel " + label + "/" + phase);
        }

        /// <summary>Checks that the action toolbar is hidden only while Cash owns the edit surface and keeps its space.</summary>
        internal void AssertToolbarStateTiedToCash(bool hidden, string phase)
        {
            // When hidden, the toolbar must take no input, be disabled, have opacity 0 and
            // cashPanelPresented must be true. Otherwise it must take input, have opacity 1 and be
            // enabled unless a modal is open. IsVisible must stay true in both cases.
            var toolbar = page.ordinaryToolsHeader;
            iyz.Audit.AssertLogged(
                toolbar is not null && toolbar.IsVisible && toolbar.InputTransparent == hidden &&
                (hidden ? !toolbar.IsEnabled : page.IsModalOpen || toolbar.IsEnabled) &&
                Math.Abs(toolbar.Opacity - (hidden ? 0d : 1d)) < 0.001d && page.cashPanelPresented == hidden,
                "Cash hides only the toolbar and restores it on exit " + label + "/" + phase);
            // A nonzero frame confirms that hiding is done through opacity and input, so the
            // toolbar keeps its layout slot.
            iyz.Audit.AssertLogged(
                toolbar is not null && CashDiagnosticFrame(toolbar) is { Width: > 0, Height: > 0 },
                "Cash toolbar keeps its layout space during state changes " + label + "/" + phase);
        }

        /// <summary>Waits up to two seconds for the page to accept input again and records the focus state before and after.</summary>
        internal async Task RecordCashDiagnosticCaptureAsync(string phase, string description)
        {
            // If input is already ready, the pass is logged and no recovery record or file write
            // is made.
            if (CashDiagnosticCaptureReady())
            {
                iyz.Audit.AssertLogged(true, description);
                return;
            }
            var before = CashDiagnosticFocusState();
            // Polls every 25 ms and stops as soon as the page is ready or 2 seconds have passed.
            var timer = Stopwatch.StartNew();
            while (!CashDiagnosticCaptureReady() && timer.Elapsed < TimeSpan.FromSeconds(2))
                await Task.Delay(25);
            // Ready is evaluated again after the loop, so a timeout is recorded as Ready false
            // with WaitedMilliseconds near 2000.
            var attempt = new
            {
                Window = label,
                Phase = phase,
                Ready = CashDiagnosticCaptureReady(),
                WaitedMilliseconds = timer.ElapsedMilliseconds,
                Before = before,
                After = CashDiagnosticFocusState()
            };
            iyz.Audit.recoveryWaits.Add(attempt);
            // The whole recoveryWaits list is serialized each time, so the file holds every
            // attempt gathered in that list so far.
            await File.WriteAllTextAsync(
                System.IO.Path.Combine(iyz.Audit.Session.folder, "cash-panel-recovery.json"),
                JsonSerializer.Serialize(iyz.Audit.recoveryWaits, iyz.Audit.json));
            // The assertion comes after the record is written, so a failed wait still leaves its
            // focus snapshots on disk.
            iyz.Audit.AssertLogged(CashDiagnosticCaptureReady(), description);
        }

        /// <summary>Reports whether the sale page is ready to receive code entry and scale input.</summary>
        internal bool CashDiagnosticCaptureReady() =>
            !page.editing && !page.IsModalOpen && page.IsWorkingSceneEnabled && page.scaleInputEnabled &&
            page.weightTimer?.IsRunning == true && page.codeEntry?.IsFocused == true;

        /// <summary>Captures lifecycle and native focus state for separating Cash diagnostic delays from input failures.</summary>
        internal object CashDiagnosticFocusState()
        {
            // Both lookups use as casts, so a missing handler or an unexpected platform view
            // yields null instead of throwing.
            var entry = page.codeEntry?.Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
            var window = page.Handler?.PlatformView as Microsoft.UI.Xaml.FrameworkElement;
            object? focused = null;
            string? queryError = null;
            // A failing focus query is recorded by its exception type name, so the snapshot is
            // still returned.
            try
            {
                // A window without a XamlRoot leaves focused null.
                if (window?.XamlRoot is { } root)
                    focused = FocusManager.GetFocusedElement(root);
            }
            catch (Exception exception)
            {
                queryError = exception.GetType().Name;
            }
            // Logical MAUI focus (codeEntryLogicalFocus) is recorded beside native focus
            // (focusedNativeCodeBox, entryFocusState), so a mismatch between them shows in the
            // log.
            return new
            {
                At = DateTimeOffset.UtcNow,
                page.IsWorkingSceneEnabled,
                page.scaleInputEnabled,
                weightTimerRunning = page.weightTimer?.IsRunning,
                codeEntryLogicalFocus = page.codeEntry?.IsFocused,
                page.active,
                page.editing,
                modalOpen = page.IsModalOpen,
                page.cashPanelPresented,
                page.productListOpen,
                pageLoaded = ((Microsoft.Maui.Controls.VisualElement)page).IsLoaded,
                codeEntryLoaded = page.codeEntry?.IsLoaded,
                codeEntryEnabled = page.codeEntry?.IsEnabled,
                pageMounted = page.Window?.Page == page,
                diagnosticsOwnWindow = iyz.Audit.Session.owner.Page == page,
                windowVisible = iyz.Audit.window.AppWindow.IsVisible,
                lastWindowActivation = iyz.Audit.lastWindowActivation,
                lastWindowActivationAt = iyz.Audit.lastWindowActivationAt,
                focusedType = focused?.GetType().FullName,
                focusedName = (focused as Microsoft.UI.Xaml.FrameworkElement)?.Name,
                focusedAutomationName = focused is Microsoft.UI.Xaml.DependencyObject d ? Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(d) : null,
                focusedNativeCodeBox = ReferenceEquals(focused, entry),
                entryFocusState = entry is Microsoft.UI.Xaml.Controls.Control control ? control.FocusState.ToString() : null,
                entryLoaded = entry?.IsLoaded,
                entryEnabled = (entry as Microsoft.UI.Xaml.Controls.Control)?.IsEnabled,
                queryError
            };
        }

        /// <summary>Checks the seven-button sale action rail of windows up to 1200 wide while Cash is open.</summary>
        internal void MeasureHorizontalActionRail(string phase)
        {
            // Windows wider than 1200 skip every rail check and record nothing.
            if (page.Width > 1200)
                return;
            // The rail is the only Grid with exactly seven GlossyButton children that include Void
            // and Refund Cash. Single throws if no grid or more than one matches.
            var grid = Descendants(page.root).OfType<Microsoft.Maui.Controls.Grid>().Single(candidate =>
            {
                var candidateButtons = candidate.Children.OfType<GlossyButton>().ToArray();
                return candidateButtons.Length == 7 && candidateButtons.Any(button => button.Caption == "Void") && candidateButtons.Any(button => button.Caption == "Refund Cash");
            });
            var buttons = grid.Children.OfType<GlossyButton>().Select(button => new { button.Caption, Bounds = CashDiagnosticFrame(button) }).ToArray();
            var barBounds = CashDiagnosticFrame(grid);
            // panelBounds stays Rect.Zero and is logged as ScalableTopAction in both the JSON file
            // and the rail metrics.
            var panelBounds = Rect.Zero;
            var cartBounds = CashDiagnosticFrame(page.cartScroll);
            iyz.Audit.AssertLogged(page.stationStatusPanel == null, "No device panel occupies the action rail " + label + "/" + phase);
            // The first button must span the bar's full width within 1 unit, so the bar has no
            // side gutters.
            iyz.Audit.AssertLogged(Math.Abs(barBounds.Left - buttons[0].Bounds.Left) <= 1d && Math.Abs(barBounds.Right - buttons[0].Bounds.Right) <= 1d, "Vertical function rail has no unused side gutters " + label + "/" + phase);
            File.WriteAllText(System.IO.Path.Combine(iyz.Audit.Session.folder, "cash-panel-rail-bounds.json"), JsonSerializer.Serialize(new { Window = label, Phase = phase, ActionBar = barBounds, ScalableTopAction = panelBounds, Cart = cartBounds, Buttons = buttons }, iyz.Audit.json));
            // Each button must be square within 1 unit, 43 to 65 wide, centered on the bar and
            // ordered top to bottom. The fifth caption is Customer only when posInstallation's
            // CustomerButton is true. It is Repeat Items otherwise, including when posInstallation
            // is null.
            iyz.Audit.AssertLogged(
                buttons.All(button => Math.Abs(button.Bounds.Width - button.Bounds.Height) <= 1d && button.Bounds.Width >= 43d && button.Bounds.Width <= 65d) &&
                buttons.All(button => Math.Abs(button.Bounds.Center.X - barBounds.Center.X) <= 1d) &&
                buttons.Zip(buttons.Skip(1), (first, next) => first.Bounds.Bottom <= next.Bounds.Top + 1d).All(value => value) &&
                buttons.Select(button => button.Caption).SequenceEqual(["Void", "Search", "Qty", "Refund Cash", page.posInstallation?.CustomerButton == true ? "Customer" : "Repeat Items", "▲", "▼"]),
                "1024 sale action rail keeps seven square touch buttons in one ordered vertical column " + label + "/" + phase);
            // Every pair of buttons must be separated horizontally or vertically, within 1 unit.
            // The bar must also end before the cart begins.
            iyz.Audit.AssertLogged(
                buttons.All(button => button.Bounds.Left >= barBounds.Left - 1d && button.Bounds.Right <= barBounds.Right + 1d && button.Bounds.Top >= barBounds.Top - 1d && button.Bounds.Bottom <= barBounds.Bottom + 1d) &&
                buttons.SelectMany((first, index) => buttons.Skip(index + 1).Select(second => (first.Bounds, second.Bounds))).All(pair => pair.Item1.Right <= pair.Item2.Left + 1d || pair.Item2.Right <= pair.Item1.Left + 1d || pair.Item1.Bottom <= pair.Item2.Top + 1d || pair.Item2.Bottom <= pair.Item1.Top + 1d) &&
                barBounds.Right <= cartBounds.Left + 1d, "Square sale buttons stay separate from each other, the cart and device status " + label + "/" + phase);
            // Rail metrics skip resize phases, unlike the panel metrics, which include them.
            if (phase == "open-0" || phase == "restored-size" || phase == "previous-payment")
                iyz.Audit.railMetrics.Add(new { Window = label, Phase = phase, ActionBar = barBounds, ScalableTopAction = panelBounds, Buttons = buttons });
        }

        /// <summary>Checks that no device status panel is shown on the sale page while Cash is open.</summary>
        internal void AssertLandscapeWorkingSceneUsesProtectedDevicePanelLayout(string phase)
        {
            // Both the page field and any PosStationStatusPanel in the visual tree must be absent.
            iyz.Audit.AssertLogged(page.stationStatusPanel == null && !Descendants(page.root).OfType<PosStationStatusPanel>().Any(), "Device indicators remain in Options while Cash is open " + label + "/" + phase);
        }

        /// <summary>Measures a view's native frame relative to the page.</summary>
        internal Rect CashDiagnosticFrame(Microsoft.Maui.Controls.VisualElement view)
        {
            // Handler and PlatformView are null-forgiven, so calling this before the view or page
            // has a native element throws.
            var nativeView = (Microsoft.UI.Xaml.FrameworkElement)((Microsoft.Maui.Controls.VisualElement)view).Handler!.PlatformView!;
            var nativeRoot = (Microsoft.UI.Xaml.UIElement)((Microsoft.Maui.Controls.VisualElement)page).Handler!.PlatformView!;
            // The native view's origin is mapped into the page's native root coordinates. Width
            // and height come from ActualWidth and ActualHeight, giving a page-relative rectangle.
            var point = nativeView.TransformToVisual(nativeRoot).TransformPoint(new Windows.Foundation.Point(0, 0));
            return new(point.X, point.Y, nativeView.ActualWidth, nativeView.ActualHeight);
        }
    }
}
