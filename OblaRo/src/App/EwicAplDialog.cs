using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

/// <summary>
/// APL Download: lists the store's eWIC programs with the catalog installed for each, downloads a
/// program's APL from its BackOffice server and installs it. Answer completes true when a catalog
/// was installed, false when closed without one.
/// </summary>
internal sealed class EwicAplDialog : PosModalView
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer never runs inline inside Close or
    /// OnClosed.
    /// </summary>
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled when the dialog closes, which stops a running download or import.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly SqliteSaleStore store;
    readonly FirebirdSaleGateway gateway;
    readonly Label status;
    readonly PosButton close;
    readonly List<(EwicProgram Program, PosButton Button)> downloads = [];
    bool busy, closed, installed;

    public Task<bool> Answer => answer.Task;

    public EwicAplDialog(EwicConfiguration config, SqliteSaleStore store, FirebirdSaleGateway gateway)
    {
        this.store = store;
        this.gateway = gateway;
        VerticalStackLayout panel = new() { Padding = 24, Spacing = 14 };
        panel.Add(PosTheme.Text("eWIC · APL Download", 27, "#FFFFFF", true));
        status = PosTheme.Text(config.Programs.Any(x => x.Enabled)
            ? "Choose a program to download and install its approved product list."
            : "No active eWIC program is set up in BackOffice.", 18, "#C4D7E8");
        panel.Add(status);
        VerticalStackLayout rows = new() { Spacing = 10, Padding = new Thickness(0, 0, 24, 0) };
        foreach (var program in config.Programs.Where(x => x.Enabled))
        {
            // Fire-and-forget is acceptable here because Download catches every exception itself.
            var button = new PosButton(Caption(program), "slate", "download", 17, () => _ = Download(program))
                { MinimumHeightRequest = 90 };
            button.AlignCaptionLeft();
            downloads.Add((program, button));
            rows.Add(button);
        }
        panel.Add(new ScrollView { Content = rows, HeightRequest = 360 });
        close = new PosButton("Close", "red", null, 19, () => _ = Close()) { HeightRequest = 55 };
        panel.Add(close);
        SetCard(panel, 870);
    }

    string Caption(EwicProgram program)
    {
        var version = store.ReadEwicCatalogVersion(program.Id);
        return $"{program.Description} · BIN {program.BinList}\n" + (version is null
            ? "No catalog installed"
            : $"{version.Source} · {version.ItemCount} items · installed {version.ImportedAt.ToLocalTime():g}");
    }

    async Task Download(EwicProgram program)
    {
        // Only one download runs at a time, and none starts after closing. All buttons, including
        // Close, stay disabled until it ends.
        if (busy || closed) return;
        busy = true;
        foreach (var (_, button) in downloads) button.IsEnabled = false;
        close.IsEnabled = false;
        try
        {
            var files = await gateway.DownloadEwicAplAsync(program,
                new Progress<string>(text => { if (!closed) status.Text = text; }), lifetime.Token);
            if (files.Count == 0)
                throw new InvalidOperationException("The APL server returned no file.");
            EwicCatalogVersion? version = null;
            foreach (var file in files)
            {
                if (!closed) status.Text = "Installing " + Path.GetFileName(file) + "…";
                // Files are imported in order, off the UI thread; version keeps the result of the
                // last file.
                version = await Task.Run(() =>
                {
                    using var source = File.OpenRead(file);
                    return store.ImportEwicCatalog(program, source, file);
                }, lifetime.Token);
            }
            // Set only after every file has imported. A failure partway leaves the flag as an
            // earlier download left it.
            installed = true;
            if (!closed)
                status.Text = $"{program.Description}: {version!.ItemCount} items and {version.CategoryCount} categories installed.";
        }
        catch (Exception error)
        {
            if (!closed)
                status.Text = error is OperationCanceledException ? "Download cancelled." : UserFacingMessages.Text(error.Message);
        }
        finally
        {
            // Captions are re-read even after a failure, so each button shows the catalog actually
            // installed.
            busy = false;
            if (!closed)
            {
                foreach (var (each, button) in downloads)
                {
                    button.Caption = Caption(each);
                    button.IsEnabled = true;
                }
                close.IsEnabled = true;
            }
        }
    }

    async Task Close()
    {
        // Close is ignored while a download runs.
        if (busy || closed) return;
        closed = true;
        await DismissAsync();
        answer.TrySetResult(installed);
    }

    /// <summary>
    /// Either close path may run first; TrySetResult makes the second call a no-op.
    /// </summary>
    protected override void OnClosed()
    {
        closed = true;
        lifetime.Cancel();
        answer.TrySetResult(installed);
    }
}
