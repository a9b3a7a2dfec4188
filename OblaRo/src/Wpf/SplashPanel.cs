/*
 * Builds the WPF startup splash screen: a logo, a RemoteDesk ID card, a grid of device health
 * tiles and a button that raises ContinueRequested, also raised by Enter. The constructor creates
 * one tile per startup check and records it in _health by check id. Later calls to
 * StartPreparation, SetConfiguration, SetHealth and FinishPreparation only update tiles that
 * already exist. Resize adapts the logo, the tile column count and the list height to the panel
 * size. Dispose must run to detach the panel from the static RemoteDeskIdReader.Changed event. A
 * star-field element and a static helper for printer destinations on a station snapshot are also
 * here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using OblaRo.App;
using OblaRo.Core;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using SystemColors = System.Windows.SystemColors;

namespace OblaRo.Wpf;

internal sealed class SplashPanel : UserControl, IDisposable
{
    private readonly Image _logo;
    private readonly TextBlock _heading = Caption("Reading station setup…", 13, false, "Muted");
    private readonly UniformGrid _devices = new() { Columns = 3 };
    private readonly ScrollViewer _deviceScroll;
    private readonly StackPanel _identity = new() { MaxWidth = 840, HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 12, 24, 12) };
    /// <summary>
    /// Maps check id to (label, status text, tile border). It is filled once in the constructor. A
    /// repeated id overwrites the entry, so the earlier tile stays in the grid but is no longer
    /// updated.
    /// </summary>
    private readonly Dictionary<string, (TextBlock, TextBlock, Border)> _health = [];
    /// <summary>
    /// Shows "Loading..." until the update queued by RefreshRemoteDesk runs on the dispatcher.
    /// </summary>
    private readonly TextBlock _remote = Caption("Loading...", 44, true);
    private readonly Button _continue;
    /// <summary>
    /// Checked by RefreshRemoteDesk, both before queuing and inside the queued action, because the
    /// static event can still fire around disposal.
    /// </summary>
    private bool _disposed;
    internal event Action? ContinueRequested;

    internal SplashPanel()
    {
        FontFamily = Ui.OriginalFont;
        Focusable = true;
        var root = Ui.Grid("*,Auto", "*");
        RadialGradientBrush background = new() {
            Center = new(.5,.44), GradientOrigin = new(.5,.44), RadiusX = .72, RadiusY = .72 };
        // The explicit casts require these appearance brushes to be SolidColorBrush; any other
        // brush type throws InvalidCastException here.
        background.GradientStops.Add(new(((SolidColorBrush)Ui.Brush(Ui.Appearance.PanelTop)).Color, 0));
        background.GradientStops.Add(new(((SolidColorBrush)Ui.Brush(Ui.Appearance.PanelBottom)).Color, .42));
        background.GradientStops.Add(new(((SolidColorBrush)Ui.Brush(Ui.Appearance.Background)).Color, 1));
        // Freezing makes the gradient immutable. It is only used when ReduceEffects is off;
        // otherwise the flat background colour is used.
        background.Freeze();
        root.Background = Ui.ReduceEffects ? Ui.Brush(Ui.Appearance.Background) : background;
        _logo = new() {
            Source = Ui.Bitmap(Path.Combine(AppContext.BaseDirectory, "Assets", "galaxy_login.png"), 840),
            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center
        };
        _identity.Children.Add(_logo);
        _identity.Children.Add(Caption("Simple. Reliable. Everyday.", 20));
        Border card = Ui.Card(new StackPanel { Children = { Caption("RemoteDesk ID", 18), _remote } }, 18);
        card.MaxWidth = 560;
        card.Padding = new Thickness(24, 12, 24, 12);
        card.Margin = new Thickness(0, 10, 0, 10);
        _identity.Children.Add(card);
        var status = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        status.Children.Add(Caption("Starting your station…", 14, false, "Muted"));
        _identity.Children.Add(status);
        _identity.Children.Add(_heading);
        // Tile order in the grid follows this sequence: services, then the database check, then
        // indicators built without a snapshot. Every tile starts as "Not checked".
        foreach (StartupDeviceCheck check in StartupDeviceHealth.Services().Append(DatabaseCheck).
            Concat(StartupDeviceHealth.Indicators(null)))
        {
            Grid cell = Ui.Grid("Auto", "46,*", 10);
            PeripheralSymbol symbol = new(check.Icon) { Width = 36, Height = 36 };
            Ui.Put(cell, symbol, 0, 0);
            StackPanel text = new();
            TextBlock label = Ui.Text(check.Label, 13, true), health = Ui.Text("Not checked", 12, false, "Muted");
            text.Children.Add(label); text.Children.Add(health);
            Ui.Put(cell, text, 0, 1);
            Border indicator = Ui.Card(cell, 13);
            indicator.Padding = new Thickness(12, 9, 12, 9);
            indicator.Margin = new Thickness(5);
            indicator.MinHeight = 63;
            // Placeholder help text until SetHealth replaces it with the check's detail.
            AutomationProperties.SetHelpText(indicator, "No device health result is available.");
            _devices.Children.Add(indicator);
            _health[check.Id] = (label, health, indicator);
        }
        _deviceScroll = new ScrollViewer { Content = _devices, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _identity.Children.Add(_deviceScroll);
        _continue = Ui.Button("Continue to login", () => ContinueRequested?.Invoke(), "slate", null, 13);
        _continue.MinHeight = 48; _continue.Padding = new Thickness(20, 8, 20, 8);
        _continue.Margin = new Thickness(0, 14, 0, 0);
        _continue.HorizontalAlignment = HorizontalAlignment.Center;
        _identity.Children.Add(_continue);
        Grid content = new();
        content.Children.Add(_identity);
        ScrollViewer scroll = new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Keeps the content at least as tall as the visible viewport, so the vertically centred
        // identity stack sits mid-screen when short and scrolls when taller.
        scroll.SizeChanged += (_, _) => content.MinHeight = Math.Max(0, scroll.ViewportHeight);
        Ui.Put(root, scroll, 0, 0);
        TextBlock legal = Caption($"OblaRo {RunningVersion()} · TECHNICAL SUPPORT · 555-010-0100",
            13, false, "Muted");
        legal.Margin = new Thickness(24, 12, 24, 28);
        Ui.Put(root, legal, 1, 0);
        Content = root;
        // Both hooks are needed because Resize does nothing until the control has a non-zero
        // actual size.
        SizeChanged += (_, _) => Resize();
        Loaded += (_, _) => Resize();
        // A static event holds a reference to this handler, so the panel stays reachable until
        // Dispose unsubscribes it.
        RemoteDeskIdReader.Changed += RefreshRemoteDesk;
        RefreshRemoteDesk();
        // PreviewKeyDown tunnels before child controls see the key; marking it handled stops the
        // focused child from also reacting to Enter.
        PreviewKeyDown += (_, e) =>
        {
            if (IsVisible && e.Key == Key.Enter) { e.Handled = true; ContinueRequested?.Invoke(); }
        };
    }

    /// <summary>
    /// Shared instance whose id "database" keys the database tile; pass this same check to
    /// SetHealth to update it.
    /// </summary>
    internal static readonly StartupDeviceCheck DatabaseCheck = new(
        "database", "Local database health", "server", null);

    private static TextBlock Caption(string value, double size, bool bold = false, string resource = "Ink")
    {
        TextBlock caption = Ui.Text(value, size, bold, resource);
        caption.TextAlignment = TextAlignment.Center;
        caption.Margin = new Thickness(0, 5, 0, 5);
        return caption;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so the text update is marshalled through
    /// BeginInvoke.
    /// </summary>
    private void RefreshRemoteDesk()
    {
        if (_disposed) { return; }
        Dispatcher.BeginInvoke(() => { if (!_disposed) _remote.Text = RemoteDeskIdReader.DisplayValue; });
    }

    public void Dispose()
    {
        // Idempotent: a second call returns at once and does not unsubscribe again.
        if (_disposed) return; _disposed = true; RemoteDeskIdReader.Changed -= RefreshRemoteDesk;
    }

    /// <summary>
    /// Prefers ProductVersion and falls back to FileVersion. Anything after '+' is dropped as build
    /// metadata, so "2.4.1+abc" becomes "2.4.1". A missing path, an empty version or any exception
    /// yields "Unknown".
    /// </summary>
    internal static string RunningVersion()
    {
        try
        {
            string? path = Environment.ProcessPath; if (string.IsNullOrWhiteSpace(path)) return "Unknown";
            FileVersionInfo details = FileVersionInfo.GetVersionInfo(path);
            string raw = string.IsNullOrWhiteSpace(details.ProductVersion) ? details.FileVersion ?? ""
                : details.ProductVersion;
            if (string.IsNullOrWhiteSpace(raw)) return "Unknown";
            int metadata = raw.IndexOf('+'); return (metadata >= 0 ? raw[..metadata] : raw).Trim();
        }
        catch { return "Unknown"; }
    }

    private void Resize()
    {
        // Skips sizing before layout has given the control real dimensions.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Picks the share of height the logo may use. Below 498 wide it is always .43. For
        // example, at 1000×700 it is .25, so the logo width is min(550, min(420, 175)) = 175.
        double portrait = ActualWidth < 498 ? .43 : ActualHeight < 720 ? .25 :
            ActualHeight < 820 ? .35 : .43;
        _logo.Width = Math.Min(ActualWidth * .55, Math.Min(420, ActualHeight * portrait));
        // Height follows width at a fixed ratio, e.g. width 175 gives about 94.6 and width 420
        // about 227.
        _logo.Height = _logo.Width * 1205.0 / 2229.0;
        // Subtracts 48 to match the stack's 24-pixel side margins, capped at 840 and never
        // negative.
        _identity.Width = Math.Max(0, Math.Min(840, ActualWidth - 48));
        // Below 498 wide there is one column, below 748 there are two, otherwise three.
        _devices.Columns = ActualWidth < 498 ? 1 : ActualWidth < 748 ? 2 : 3;
        // The list is capped only on windows that are wide but shorter than 720: height 700 gives
        // 245, and height 500 gives 63, one tile's minimum height.
        _deviceScroll.MaxHeight = ActualWidth >= 498 && ActualHeight < 720
            ? Math.Max(63, ActualHeight - 455) : double.PositiveInfinity;
    }

    /// <summary>
    /// Queued at Input priority so focus is applied after pending dispatcher work; nothing happens
    /// if the panel is hidden by then.
    /// </summary>
    internal void FocusContinue() => Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
    {
        if (IsVisible) _continue.Focus();
    });

    internal void StartPreparation()
    {
        _heading.Text = "Reading station setup…";
        _continue.IsEnabled = true;
    }

    internal void FinishPreparation(string heading) => _heading.Text = heading;

    /// <summary>
    /// Only relabels tiles whose ids were created in the constructor; indicators with new ids in
    /// the snapshot are ignored.
    /// </summary>
    internal void SetConfiguration(StationDeviceSnapshot snapshot)
    {
        foreach (StartupDeviceCheck check in StartupDeviceHealth.Indicators(snapshot))
            if (_health.TryGetValue(check.Id, out (TextBlock Label, TextBlock, Border) row)) row.Label.Text = check.Label;
    }

    /// <summary>
    /// Unknown ids are ignored. Error, Warning and Good each get their own text and border colours;
    /// any other tone gets the blue-grey pair.
    /// </summary>
    internal void SetHealth(StartupDeviceCheck check, StationHealth health)
    {
        if (!_health.TryGetValue(check.Id, out var row)) return;
        row.Item2.Text = health.Text;
        row.Item2.Foreground = health.Tone == StationHealthTone.Error ? Ui.Brush("#FF8FA3")
            : health.Tone == StationHealthTone.Warning ? Ui.Brush("#FFD27A")
            : health.Tone == StationHealthTone.Good ? Ui.Brush("#79D8AF") : Ui.Brush("#9EC8E8");
        row.Item3.BorderBrush = health.Tone == StationHealthTone.Error ? Ui.Brush("#B84458")
            : health.Tone == StationHealthTone.Warning ? Ui.Brush("#9B7422")
            : health.Tone == StationHealthTone.Good ? Ui.Brush("#2D8B68") : Ui.Brush("#36546D");
        // Exposes the detail to screen readers in place of the placeholder help text.
        AutomationProperties.SetHelpText(row.Item3, health.Detail);
    }

    /// <summary>
    /// Strokes a fixed path chosen by kind, with coordinates inside a 36×36 box to match the
    /// 36-pixel size set on each tile; unknown kinds use the default outline.
    /// </summary>
    private sealed class PeripheralSymbol(string kind) : FrameworkElement
    {
        protected override void OnRender(DrawingContext drawing)
        {
            System.Windows.Media.Pen pen = new(Ui.Brush(Ui.Appearance.Muted), 1.8)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            pen.Freeze();
            string data = kind switch
            {
                "internet" => "M4,18 A14,14 0 1 0 32,18 A14,14 0 1 0 4,18 M11,18 A7,14 0 1 0 25,18 A7,14 0 1 0 11," +
                    "18 M4,18 H32 M7,10 H29 M7,26 H29",
                "sync" => "M29.8,12.5 A13,13 0 0 0 5.4,14.6 M6.2,23.5 A13,13 0 0 0 30.6,21.4 M5,13 V5 H13 M31,23 V31" +
                    " H23",
                "printer" => "M9,3 H27 V14 H9 Z M3,13 H33 V28 H3 Z M8,21 H28 V33 H8 Z M12,26 H24 M12,29 H22",
                "barcode" => "M3,10 V5 H9 M27,5 H33 V10 M3,27 V32 H9 M27,32 H33 V27 M6,12 V27 M9,12 V27 M14,12 V27 M" +
                    "18,12 V27 M21,12 V27 M27,12 V27 M30,12 V27",
                "scale" => "M3,5 H33 M7,5 L10,10 H26 L29,5 M18,10 V16 M5,16 H31 V33 H5 Z M13,24 A5,5 0 1 0 23,24 A5,5" +
                    " 0 1 0 13,24 M18,24 L21,21",
                "card" => "M7,2 H29 V34 H7 Z M11,6 H25 V15 H11 Z M12,21 H13 M18,21 H19 M24,21 H25 M12,26 H13 M18,26 H" +
                    "19 M24,26 H25 M12,30 H13 M18,30 H19 M24,30 H25",
                _ => "M2,4 H34 V26 H2 Z M18,26 V33 M10,33 H26"
            };
            // The path is parsed on each render and drawn with a null fill, so only the pen
            // strokes show.
            drawing.DrawGeometry(null, pen, Geometry.Parse(data));
        }
    }

    /// <summary>
    /// Animates 108 stars moving outward from the centre, redrawn about 30 times per second. The
    /// fixed seed gives the same layout on every run.
    /// </summary>
    private sealed class Starfield : FrameworkElement, IDisposable
    {
        private readonly record struct Star(double X, double Y, double Offset, double Speed, double Size, System.Windows.Media.Brush Ink);
        private readonly Star[] _stars;
        private readonly Stopwatch _elapsed = new();
        private readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(33.333333333333336) };
        private bool _disposed;

        internal Starfield()
        {
            IsHitTestVisible = false; ClipToBounds = true;
            Random random = new(201471);
            System.Windows.Media.Brush ice = Ui.Brush(Ui.Appearance.Muted), blue = Ui.Brush("#8EAFF6");
            _stars = new Star[108];
            for (int i = 0; i < _stars.Length; i++)
            {
                double angle = random.NextDouble() * Math.PI * 2;
                // Layer i % 3 sets the base speed (.025, .075, .21) and size (.65, 1.15, 1.65);
                // every fourth star uses the blue brush.
                int layer = i % 3;
                double distance = layer == 0 ? .025 : layer == 1 ? .075 : .21;
                _stars[i] = new(Math.Cos(angle), Math.Sin(angle), random.NextDouble(),
                    distance * (.85 + random.NextDouble() * .3), .65 + layer * .5, i % 4 == 0 ? blue : ice);
            }
            _timer.Tick += Tick;
            IsVisibleChanged += (_, _) => UpdateMotion();
            Loaded += (_, _) => UpdateMotion();
            Unloaded += (_, _) => _timer.Stop();
        }

        private void UpdateMotion()
        {
            // The stopwatch pauses rather than resets, so the animation resumes from where it
            // stopped.
            if (!_disposed && IsVisible && Ui.MotionEnabled)
            {
                _elapsed.Start();
                _timer.Start();
            }
            else
            {
                _elapsed.Stop();
                _timer.Stop();
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Ticks only request a redraw; positions come from elapsed time in OnRender, so late ticks
        /// never make stars drift.
        /// </summary>
        private void Tick(object? sender, EventArgs e) => InvalidateVisual();

        protected override void OnRender(DrawingContext drawing)
        {
            if (ActualWidth <= 0 || ActualHeight <= 0 || Ui.ReduceEffects) return;
            double scale = Math.Clamp(Math.Min(ActualWidth, ActualHeight) / 900, .7, 1.6);
            double seconds = _elapsed.Elapsed.TotalSeconds;
            foreach (Star star in _stars)
            {
                // Lifetime cycles from 0 to 1. For example, Offset .5, Speed .2 and 3 seconds give
                // (.5 + .6) % 1 = .1, and the perspective factor grows with it.
                double lifetime = (star.Offset + seconds * star.Speed) % 1;
                double perspective = .24 + lifetime * .95;
                double dx = star.X * ActualWidth * .72, dy = star.Y * ActualHeight * .78;
                Point point = new(ActualWidth / 2 + dx * perspective, ActualHeight / 2 + dy * perspective);
                double radius = star.Size * scale * (.7 + lifetime * .4);
                // Fades in over the first seventh and out over the last sixth, scaled by .3 to .7.
                // At lifetime .1 this gives .7 × .34 ≈ .24.
                drawing.PushOpacity(Math.Clamp(Math.Min(lifetime * 7, (1 - lifetime) * 6), 0, 1) * (.3 + lifetime * .4));
                // Only the fastest layer passes this test, since its speeds range from about .18
                // to .24 while layer 1 tops out near .086.
                if (star.Speed > .15)
                {
                    double trail = .007 + lifetime * .019;
                    drawing.DrawLine(new System.Windows.Media.Pen(star.Ink, Math.Max(.6, radius * .65)),
                        new Point(point.X - dx * trail, point.Y - dy * trail), point);
                }
                drawing.DrawEllipse(star.Ink, null, point, radius, radius);
                // Pops the opacity pushed for this star so the fades do not compound.
                drawing.Pop();
            }
        }

        /// <summary>
        /// Setting _disposed stops later visibility or load events from restarting the timer.
        /// </summary>
        public void Dispose() { _disposed = true; _timer.Stop(); _timer.Tick -= Tick; _elapsed.Stop(); }
    }
}

internal static class StationBluetoothSelection
{
    internal static StationDeviceSnapshot Apply(StationDeviceSnapshot current, string field, string target)
    {
        // Only the three printer destination fields are accepted; any other field throws
        // ArgumentException.
        if (field is not ("PRINTERNAME" or "PRINTERNET" or "PRINTERAUX"))
            throw new ArgumentException("Choose a valid printer destination.");
        // Builds a new ordinal dictionary, so the current snapshot's values are left unchanged and
        // a new snapshot is returned.
        Dictionary<string, string> values = new(current.Values, StringComparer.Ordinal)
        { [field] = BluetoothPrinterTarget.Normalize(target) };
        // Choosing the main printer name also sets PRINTER and VPORT to "0"; the other two fields
        // leave them as they are.
        if (field == "PRINTERNAME")
        {
            values["PRINTER"] = "0";
            values["VPORT"] = "0";
        }
        return new(current.Station, values);
    }

    /// <summary>
    /// Precedence: virtual port 1 shows the serial port name, then Seiko USB auto-detection, then
    /// the printer name or "Not configured".
    /// </summary>
    internal static string Route(ReceiptDevice device) => device.VirtualPort == 1 ? device.Serial.PortName
        : device.AutoDetectSeikoUsb ? "Seiko USB"
        : string.IsNullOrWhiteSpace(device.PrinterName) ? "Not configured"
        : device.PrinterName;

    /// <summary>
    /// Requires the same model and virtual port, and printer names equal after trimming, ignoring
    /// case. Serial port names are compared only when the virtual port is 1, and two null serials
    /// count as equal.
    /// </summary>
    internal static bool SameDestination(ReceiptDevice expected, ReceiptDevice saved)
        => expected.Model == saved.Model && expected.VirtualPort == saved.VirtualPort &&
            string.Equals(expected.PrinterName.Trim(), saved.PrinterName.Trim(), StringComparison.OrdinalIgnoreCase) &&
            (expected.VirtualPort != 1 || expected.Serial?.PortName == saved.Serial?.PortName);
}
