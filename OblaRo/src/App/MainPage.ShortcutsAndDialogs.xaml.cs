/*
 * Two dialogs and a layout helper for the sale screen. PosSaleShortcutLayout attaches once per
 * main grid and turns size, load and visibility changes into one deferred pass on the dispatcher,
 * which resizes the shortcut rail and grid columns. PosSavedReceiptDialog previews saved receipts
 * and passes printing to delegates from its caller. PosSoftwareUpdateDialog reads an update
 * catalog when it opens and can start an elevated helper script. It shares one cancellation source
 * with its close handler, and the two decide together which of them disposes it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.DatabaseUpgrade;
using OblaRo.Storage;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using SystemPath = System.IO.Path;
using SystemDirectory = System.IO.Directory;
using SystemFile = System.IO.File;

namespace OblaRo.App;

internal sealed class PosSaleShortcutLayout : IDisposable
{
    internal const string PreferenceKey = "pos-show-sale-shortcuts";

    /// <summary>
    /// Keyed weakly on the main grid, so at most one layout is registered per grid and a collected
    /// grid does not keep its layout alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Grid, PosSaleShortcutLayout> attached = new();
    private readonly Grid main, saleArea, rail;
    private readonly double saleGap;
    private double factor;
    private bool compact, visible, queued, suspended, disposed;

    /// <summary>
    /// Width left for the first half of a grid when the rail is hidden. Example: width 1000, gap
    /// 10, rail width 80, hidden: (1000 - 10) / 2 - (80 + 10) = 405. When visible, the result is
    /// just 495. It never goes below 0.
    /// </summary>
    internal static double LeftWidth(
        double width, double height, double gap, double factor, bool compact, bool visible) =>
        Math.Max(
            0,
            (width - gap) / 2 -
            (visible
                ? 0
                : PosSaleActionRail.WidthForHeight(factor, compact, height, 7) + gap));

    internal static PosSaleShortcutLayout Attach(
        Grid main, Grid saleArea, Grid rail, bool visible, double factor, bool compact)
    {
        // An existing layout for the same sale area and rail is updated in place. A layout for
        // other grids is disposed, which removes it from the table so the Add below does not hit a
        // duplicate key.
        if (attached.TryGetValue(main, out var existing))
        {
            if (ReferenceEquals(existing.saleArea, saleArea)
                && ReferenceEquals(existing.rail, rail))
            {
                existing.SetVisible(visible, factor, compact);
                return existing;
            }
            existing.Dispose();
        }
        var created = new PosSaleShortcutLayout(
            main, saleArea, rail, factor, compact);
        attached.Add(main, created);
        // The constructor already stored factor and compact, so only visibility is passed here.
        created.SetVisible(visible);
        return created;
    }

    internal static void Apply(
        Grid main, Grid saleArea, Grid rail, bool visible,
        double factor, bool compact) =>
        Attach(main, saleArea, rail, visible, factor, compact);

    private PosSaleShortcutLayout(
        Grid main, Grid saleArea, Grid rail, double factor, bool compact)
    {
        // Column 0 of both grids is rewritten later, so fewer than two columns is rejected at
        // once.
        if (main.ColumnDefinitions.Count < 2
            || saleArea.ColumnDefinitions.Count < 2)
            throw new ArgumentException(
                "The sale layout requires its two existing columns.");
        this.main = main;
        this.saleArea = saleArea;
        this.rail = rail;
        // The sale area's spacing at attach time is kept as the gap to restore whenever the rail
        // is shown again.
        saleGap = saleArea.ColumnSpacing;
        this.factor = factor;
        this.compact = compact;
        main.SizeChanged += GeometryChanged;
        main.Loaded += Loaded;
        main.Unloaded += Unloaded;
    }

    internal void SetVisible(bool value)
    {
        if (disposed)
            return;
        visible = value;
        Schedule();
    }

    internal void SetVisible(bool value, double factor, bool compact)
    {
        if (disposed)
            return;
        // Factor and compact take effect on the next scheduled pass, since they feed the rail
        // width.
        this.factor = factor;
        this.compact = compact;
        SetVisible(value);
    }

    private void GeometryChanged(object? sender, EventArgs args) => Schedule();

    private void Loaded(object? sender, EventArgs args)
    {
        suspended = false;
        Schedule();
    }

    /// <summary>
    /// While unloaded, Schedule does nothing. Loaded clears this and schedules a fresh pass.
    /// </summary>
    private void Unloaded(object? sender, EventArgs args) => suspended = true;

    /// <summary>
    /// Coalesces bursts of size and visibility changes into one dispatched pass. queued stays true
    /// until that pass runs, so repeat calls in between add nothing.
    /// </summary>
    private void Schedule()
    {
        if (disposed || suspended || queued)
            return;
        queued = true;
        // If the dispatcher refuses the work, queued is reset so a later change can schedule
        // again.
        if (!main.Dispatcher.Dispatch(() =>
        {
            queued = false;
            // The grid may have been disposed or unloaded between queuing and running.
            if (disposed || suspended)
                return;
            var changed = rail.IsVisible != visible;
            if (changed)
                rail.IsVisible = visible;
            // Hiding the rail collapses the sale area's first column to zero and drops its
            // spacing. Showing it sizes that column to its content.
            changed |= SetColumn(saleArea, 0,
                visible ? GridLength.Auto : new GridLength(0));
            var gap = visible ? saleGap : 0;
            if (Math.Abs(saleArea.ColumnSpacing - gap) > .01)
            {
                saleArea.ColumnSpacing = gap;
                changed = true;
            }
            if (visible)
                changed |= SetColumn(main, 0, GridLength.Star);
            // Before the first layout, the width and height can be NaN or zero. Rail sizing needs
            // real numbers, so the pass stops after the visibility changes.
            if (!double.IsFinite(main.Width)
                || !double.IsFinite(main.Height)
                || main.Width <= 0
                || main.Height <= 0)
                return;
            var size = PosSaleActionRail.WidthForHeight(
                factor, compact, main.Height, 7);
            if (Math.Abs(rail.WidthRequest - size) > .01)
            {
                rail.WidthRequest = size;
                changed = true;
            }
            // When hidden, main's first column gets a fixed width: half the width minus the rail
            // width and sale gap. Example: width 1000, spacing 10, rail 80, gap 10 gives 405.
            if (!visible)
            {
                var half = Math.Max(
                    0, (main.Width - main.ColumnSpacing) / 2 - size - saleGap);
                changed |= SetColumn(main, 0, new GridLength(half));
            }
            // Measure and arrange are invalidated only when something actually changed, so a pass
            // with no changes triggers no layout work.
            if (changed)
            {
                saleArea.InvalidateMeasure();
                ((Microsoft.Maui.IView)saleArea).InvalidateArrange();
                main.InvalidateMeasure();
                ((Microsoft.Maui.IView)main).InvalidateArrange();
            }
        }))
            queued = false;
    }

    /// <summary>
    /// Returns whether the column was written. A width within 0.01 of the current one, in the same
    /// unit type, counts as unchanged.
    /// </summary>
    private static bool SetColumn(Grid grid, int index, GridLength value)
    {
        var current = grid.ColumnDefinitions[index].Width;
        if (current.GridUnitType == value.GridUnitType
            && Math.Abs(current.Value - value.Value) <= .01)
            return false;
        grid.ColumnDefinitions[index].Width = value;
        return true;
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        main.SizeChanged -= GeometryChanged;
        main.Loaded -= Loaded;
        main.Unloaded -= Unloaded;
        // Removes the table entry only if it still points to this instance, so a newer layout for
        // the same grid stays registered.
        if (attached.TryGetValue(main, out var current)
            && ReferenceEquals(current, this))
            attached.Remove(main);
    }
}

/// <summary>Selector and preview for receipts saved from a sale.</summary>
internal sealed class PosSavedReceiptDialog : PosModalView
{
    private readonly Picker selection;
    private readonly PosDocumentPreview preview;
    private readonly Label status;
    private readonly PosButton selectedPrint, allPrint, close;
    private readonly IReadOnlyList<ReceiptDocument> documents;
    private readonly Func<ReceiptDocument, Task<string>>? print;
    private readonly Func<Task<string>>? printAll;
    private bool busy;

    public PosSavedReceiptDialog(
        IReadOnlyList<ReceiptDocument> documents,
        Func<ReceiptDocument, Task<string>>? print = null,
        Func<Task<string>>? printAll = null)
    {
        // The title and the initial selection both read documents[0], so an empty list is
        // rejected.
        if (documents.Count == 0)
            throw new ArgumentException("No saved receipts are available.");
        this.documents = documents;
        this.print = print;
        this.printAll = printAll;

        var content = new Grid { Padding = 22, RowSpacing = 12 };
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        content.Add(PosTheme.Text(
            "Saved receipts · " + documents[0].Invoice, 25, "#FFFFFF", true));
        // Each entry shows the title, the total to two decimals (12.5 becomes $12.50), and the
        // last four card digits only when exactly four characters are stored.
        selection = new Picker
        {
            Title = "Receipt", FontSize = 18,
            ItemsSource = documents.Select(x =>
                ReceiptPaper.DisplayText(x.Title) +
                $" · ${x.Total:0.00}" +
                (x.LastFour.Length == 4 ? " · **** " + x.LastFour : "")).ToArray()
        };
        content.Add(selection, 0, 1);
        preview = new PosDocumentPreview("", 17) { BackgroundColor = PosTheme.C("#081B2D") };
        content.Add(preview, 0, 2);
        status = PosTheme.Text("Choose the sale receipt or an individual payment voucher.",
            16, "#AEC9DE", false);
        content.Add(status, 0, 3);
        var buttons = new Grid { ColumnSpacing = 8 };
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttons.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        selectedPrint = new PosButton("Print selected", "green", "printer", 17,
            () => Send(false), true, null, null, null, true)
            { HeightRequest = 58, IsEnabled = print is not null };
        allPrint = new PosButton("Print receipt", "blue", "receipt", 17,
            () => Send(true), true, null, null, null, true)
            { HeightRequest = 58, IsEnabled = printAll is not null };
        close = new PosButton("Close", "red", null, 18, () =>
        {
            if (!busy)
                _ = DismissAsync();
        }, false, null, null, null, true) { HeightRequest = 58 };
        buttons.Add(selectedPrint);
        buttons.Add(allPrint, 1, 0);
        buttons.Add(close, 2, 0);
        content.Add(buttons, 0, 4);
        selection.SelectedIndexChanged += (_, _) =>
        {
            if (selection.SelectedIndex >= 0)
                preview.Text = ReceiptDocuments.DisplayText(documents[selection.SelectedIndex]);
        };
        // Setting the index raises SelectedIndexChanged, which fills the preview with the first
        // document.
        selection.SelectedIndex = 0;
        SetCard(content, 740, 860, true);
    }

    /// <summary>
    /// The busy flag and disabling every control keep a second print or a close from starting while
    /// a print is pending.
    /// </summary>
    private async Task Send(bool all)
    {
        if (busy || selection.SelectedIndex < 0)
            return;
        busy = true;
        selection.IsEnabled = selectedPrint.IsEnabled =
            allPrint.IsEnabled = close.IsEnabled = false;
        try
        {
            status.Text = "Sending saved receipt to the station printer…";
            // The delegate's returned string becomes the status. A null-forgiven delegate is
            // reached only through a button that is enabled when that delegate exists.
            status.Text = all
                ? await printAll!()
                : await print!(documents[selection.SelectedIndex]);
        }
        catch (Exception)
        {
            status.Text =
                "Print was not confirmed. Check the printer before requesting another copy. " +
                "The receipt remains saved.";
        }
        finally
        {
            busy = false;
            close.IsEnabled = selection.IsEnabled = true;
            // Print buttons come back only for delegates that were supplied.
            selectedPrint.IsEnabled = print is not null;
            allPrint.IsEnabled = printAll is not null;
        }
    }
}
internal sealed class PosSoftwareUpdateDialog : PosModalView
{
    private readonly Label status = PosTheme.Text("Checking available updates...", 18, "#F2F6FF", false);
    private readonly PosButton install;
    /// <summary>
    /// Cancels the catalog request when the dialog closes. Disposal falls to CheckAsync or
    /// OnClosed, depending on whether a read is still running.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private bool closed, reading;

    internal PosSoftwareUpdateDialog()
    {
        var content = new VerticalStackLayout { Padding = 24, Spacing = 18 };
        content.Add(PosTheme.Text("Update OblaRo", 27, "#F2F6FF", true));
        content.Add(PosTheme.Text(
            "Installed version: " + AppVersion.Label, 18, "#F2F6FF", false));
        content.Add(status);
        content.Add(PosTheme.Text(
            "Updates download in the background. Finish your sale and log out to install automatically. " +
            "Progress and elapsed time appear on Login.", 16, "#F2F6FF", false));
        install = new PosButton("Download update", "blue", "refresh", 18, BeginUpdate,
            true, null, null, null, false) { HeightRequest = 54, IsEnabled = false };
        content.Add(install);
        content.Add(new PosButton("Close", "slate", "cancel", 18,
            () => DismissAsync(), true, null, null, null, false) { HeightRequest = 54 });
        SetCard(content, 690, null, false);
    }

    /// <summary>
    /// The returned task is not awaited. CheckAsync handles its own errors and updates the dialog
    /// itself.
    /// </summary>
    protected override void OnOpened() => CheckAsync();

    private async Task CheckAsync()
    {
        reading = true;
        try
        {
            // Redirects are off, the request times out after 20 seconds, and the response is
            // capped at 2 MiB (2097152 bytes).
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(20),
                MaxResponseContentBufferSize = 2097152
            };
            using var document = JsonDocument.Parse(
                await http.GetStringAsync(
                    "https://updates.pos-vendor.example/download/updates/catalog.json",
                    lifetime.Token));
            var root = document.RootElement;
            var version = root.GetProperty("CurrentVersion").GetString()!;
            var currentId = root.GetProperty("CurrentId").GetString();
            var build = FileVersionInfo.GetVersionInfo(
                SystemPath.Combine(AppContext.BaseDirectory,
                    "OblaRo.JALTAVIK.exe")).FileVersion;
            // Only packages whose TargetId equals the catalog's CurrentId and whose BaseBuild
            // equals the installed executable's file version are offered.
            var packages = root.GetProperty("Packages").EnumerateArray()
                .Where(x => x.GetProperty("TargetId").GetString() == currentId
                    && x.GetProperty("BaseBuild").GetString() == build)
                .ToArray();
            // The dialog may have closed during the request, so nothing is shown then.
            if (closed)
                return;
            if (packages.Length == 0)
            {
                // With no match, the message depends on whether the catalog's current version
                // equals the installed version number.
                status.Text = version == AppVersion.Number
                    ? "No newer update is available for this build."
                    : "No verified update matches this build. Contact support.";
                return;
            }
            // Shows the largest matching package in decimal megabytes. For example, 45600000 bytes
            // is shown as 45.60 MB.
            var bytes = packages.Max(x => x.GetProperty("Bytes").GetInt64());
            status.Text = $"Available: {version}  ·  Up to {bytes / 1_000_000.0:0.00} MB\n" +
                          "The installed files will be verified before downloading.";
            install.IsEnabled = true;
        }
        catch (OperationCanceledException) when (closed)
        {
            return;
        }
        catch
        {
            if (!closed)
                status.Text = "Updates could not be checked. Your current OblaRo is unchanged.";
        }
        finally
        {
            reading = false;
            // If the dialog closed during the read, OnClosed skipped disposal, so it happens here.
            if (closed)
                lifetime.Dispose();
            else
                RefreshReactPresentation();
        }
    }

    private void BeginUpdate()
    {
        // Install is enabled only after a matching package was found, and it is disabled again
        // after a launch, so a repeat click does nothing.
        if (closed || !install.IsEnabled)
            return;
        try
        {
            var helper = SystemPath.Combine(
                AppContext.BaseDirectory, "Updater",
                "Request-OblaRoUpgrade.ps1");
            if (!SystemFile.Exists(helper))
                throw new FileNotFoundException();
            // Shell execute with the runas verb asks Windows for elevation. If elevation is
            // refused, Process.Start throws, and the catch reports that the update did not start.
            var start = new ProcessStartInfo(SystemPath.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell\\v1.0\\powershell.exe"))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // ArgumentList passes each value as its own argument. The install root loses its
            // trailing separator, and CommandId is a new GUID of 32 hex digits with no hyphens.
            foreach (var argument in new[]{
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", helper, "-InstallRoot",
                AppContext.BaseDirectory.TrimEnd(SystemPath.DirectorySeparatorChar),
                "-CommandId", Guid.NewGuid().ToString("N")})
                start.ArgumentList.Add(argument);
            // The process handle is released at once. The dialog does not wait for the script.
            using var process = Process.Start(start) ?? throw new InvalidOperationException();
            status.Text = "The update check has started. Finish your sale and log out. " +
                          "OblaRo will install from Login and reopen automatically.";
            install.IsEnabled = false;
        }
        catch
        {
            status.Text = "The update did not start. Your current OblaRo is unchanged.";
        }
        RefreshReactPresentation();
    }

    /// <summary>
    /// Cancels any pending catalog read. Disposal happens here only when no read is running;
    /// otherwise the read's finally block does it.
    /// </summary>
    protected override void OnClosed()
    {
        closed = true;
        lifetime.Cancel();
        if (!reading)
            lifetime.Dispose();
    }
}
