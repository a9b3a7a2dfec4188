/*
 * Lets a station operator pick an MSI.DAT file, shows its settings as tiles, lets the connection
 * targets be adjusted, checks the database credentials, and then opens MainPage in the same
 * window. The constructor only builds the UI. The first OnAppearing calls Detect, which reads the
 * file and fills the tiles and editors. Verify checks the DB and DBSALE targets and saves the
 * profile, and Continue opens the main page. The busy flag keeps these async actions from
 * overlapping. The revision counter and the lifetime token let late results be dropped after an
 * edit, an exit or a page change.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using OblaRo.Core;
using System.Linq;
using System.Text.Json;
using OblaRo.Connection;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
namespace OblaRo.App;
public sealed class SetupPage : AppearancePage
{
    readonly Entry path = PosTheme.Input("MSI.DAT location", "", false), user = PosTheme.Input("Database user", "SYSDBA", false), password = PosTheme.Input("Database password", "", true);
    readonly Label feedback = PosTheme.Text("Choose the configuration for this station.", 13, "#A9BCD3", false), result = PosTheme.Text("", 13, "#A9BCD3", false);
    readonly Grid fields = new() { ColumnSpacing = 10, RowSpacing = 10 };
    readonly Button verify = PosTheme.Button("Verify connections"), next = PosTheme.Button("Continue to login   →", "blue");
    readonly VerticalStackLayout connection = new() { Spacing = 14 }, editorsPanel = new() { Spacing = 10, IsVisible = false };
    readonly List<View> tiles = new();
    readonly List<ConnectionEditor> editors = [];
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// installation is set only by a successful Detect, and verifiedTargets only by a Verify whose
    /// result allows continuing. revision rises on every invalidation, so async code can compare a
    /// captured copy to see whether its inputs changed while it waited.
    /// </summary>
    MsiInstallation? installation; IReadOnlyList<FirebirdTarget>? verifiedTargets; bool busy, started; int fieldColumns, revision;
    public SetupPage(string? selectedPath = null)
    {
        // Paired with the Present(Window, false) call in OnDisappearing.
        Loaded += (_, _) => JaltaVikWindow.Present(Window, true);
        Background = PosTheme.Gradient("#0C1B2C", "#050E19");
        var content = new VerticalStackLayout { Spacing = 17, MaximumWidthRequest = 1080, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(24) };
        var top = Columns(); top.Add(PosTheme.Brand("JALTAVIK  /  STATION SETUP"));
        var exit = PosTheme.Button("Exit   ×", "slate", 13);
        // The lifetime token is cancelled before the window closes, so a pending read,
        // verification or kiosk lookup stops instead of touching a closed page.
        exit.Clicked += (_, _) => { lifetime.Cancel(); var window = Window; if (window is not null) Application.Current?.CloseWindow(window); };
        top.Add(exit, 1, 0); content.Add(top); content.Add(PosTheme.Text("01  STATION SETUP     /     02  LOGIN     /     03  POINT OF SALE", 11, "#86B9DD", true));
        var panel = new VerticalStackLayout { Spacing = 16 }; panel.Add(PosTheme.Text("Set up your OblaRo station", 30, "#F2F6FF", true));
        panel.Add(PosTheme.Text("Load your OblaRo configuration or create MSI.DAT if it does not exist yet.", 14, "#ABBDD4"));
        panel.Add(PosTheme.Text("COMPUTER   " + Environment.MachineName, 11, "#87A7CC", true));
        // The path comes from the constructor argument first, then the OBLARO_MSI_PATH variable,
        // then the stored "msi-path" preference, then the installation default. Any later edit
        // discards everything loaded from the previous file.
        var browse = Columns(); path.Text = selectedPath ?? Environment.GetEnvironmentVariable("OBLARO_MSI_PATH") ?? Preferences.Default.Get("msi-path", InstallationDefaults.MsiPath); path.TextChanged += (_, _) => Invalidate(); browse.Add(path);
        var pick = PosTheme.Button("Browse…", "slate", 13); pick.Clicked += Browse; browse.Add(pick, 1, 0); panel.Add(PosTheme.Panel(browse, 8, "#0B1B2E"));
        var actions = new HorizontalStackLayout { Spacing = 12 }; var load = PosTheme.Button("Load MSI.DAT", "blue", 13); load.Clicked += async (_, _) => await Detect();
        // Navigation is blocked while a read or check runs; the new page receives whatever path is
        // currently typed.
        var create = PosTheme.Button("Create new MSI.DAT", "slate", 13); create.Clicked += (_, _) => { if (!busy) Window?.Page = new CreateMsiPage(path.Text); };
        actions.Add(load); actions.Add(create); panel.Add(actions); panel.Add(feedback); panel.Add(fields); fields.SizeChanged += (_, _) => ArrangeFields();
        connection.Add(PosTheme.Text("Application connections", 20, "#F2F6FF", true));
        var review = PosTheme.Button("Review or adjust server, port and paths", "slate", 13);
        review.HorizontalOptions = LayoutOptions.Start;
        review.Clicked += (_, _) => editorsPanel.IsVisible = !editorsPanel.IsVisible;
        connection.Add(review);
        connection.Add(editorsPanel);
        connection.Add(PosTheme.Text("Changes are saved separately from MSI.DAT. Verified credentials are protected by Windows for the next sign-in.", 12, "#A9BCD3"));
        var credentials = new Grid { ColumnSpacing = 12 };
        credentials.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        credentials.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        credentials.Add(ConnectionEditor.Labeled("Database user", user));
        credentials.Add(ConnectionEditor.Labeled("Database password", password), 1, 0);
        // Credential edits clear only the verification result, not the loaded installation or its
        // tiles.
        user.TextChanged += (_, _) => InvalidateVerification();
        password.TextChanged += (_, _) => InvalidateVerification();
        connection.Add(credentials);
        connection.Add(result);
        // The connection section stays hidden until Detect has read a file successfully.
        connection.IsVisible = false;
        panel.Add(connection);
        content.Add(PosTheme.Panel(panel, 24, "#102238"));
        // Both buttons start disabled: Detect enables verify, and a successful Verify enables
        // next.
        var bottom = Columns(); verify.IsEnabled = false; verify.Clicked += Verify; bottom.Add(verify); next.IsEnabled = false; next.Clicked += Continue; bottom.Add(next, 1, 0); content.Add(bottom);
        content.Add(PosTheme.Text("Database connection  ·  Existing settings preserved  ·  Read-only connection check", 11, "#8DA7C1"));
        SetAppearanceContent(Centered(content));
    }
    /// <summary>
    /// The grid's minimum height follows the scroll view's height, so short content is centered
    /// vertically and taller content scrolls.
    /// </summary>
    internal static ScrollView Centered(View content)
    {
        var centered = new Grid { Padding = new Thickness(10, 16) };
        centered.Children.Add(content);
        var scroll = new ScrollView { Content = centered, VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        scroll.SizeChanged += (_, _) => centered.MinimumHeightRequest = Math.Max(0, scroll.Height);
        return scroll;
    }
    static Grid Columns()
    {
        // The star column takes the main control and the auto column holds the button placed at
        // column 1.
        var grid = new Grid { ColumnSpacing = 12 }; grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); return grid;
    }
    void ArrangeFields()
    {
        // For example, a width of 700 is at least 550 but below 800, so the tiles use 2 columns.
        var columns = fields.Width < 550 ? 1 : fields.Width < 800 ? 2 : 3;
        // The child count check forces a rebuild after Detect has added tiles to a grid that
        // Invalidate had emptied, even when the column count is unchanged.
        if (fieldColumns == columns && fields.Children.Count == tiles.Count) return;
        fieldColumns = columns; fields.Children.Clear(); fields.ColumnDefinitions.Clear(); fields.RowDefinitions.Clear();
        for (var index = 0; index < columns; index++) fields.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // This is ceiling division: 10 tiles in 3 columns give (10 + 2) / 3 = 4 rows, and tile 7
        // lands in column 1, row 2.
        var rows = (tiles.Count + columns - 1) / columns;
        for (var index = 0; index < rows; index++) fields.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var index = 0; index < tiles.Count; index++) fields.Add(tiles[index], index % columns, index / columns);
    }
    /// <summary>
    /// The started flag limits the automatic read to the first appearance.
    /// </summary>
    protected override async void OnAppearing() { base.OnAppearing(); if (!started) { started = true; await Detect(); } }
    protected override void OnDisappearing()
    {
        JaltaVikWindow.Present(Window, false);
        // Cancelling here makes pending awaits end with OperationCanceledException, which each
        // handler ignores.
        lifetime.Cancel();
        // Setup can copy a user's credentials for the login page. The temporary page must
        // not retain the database password after the login page takes over this window.
        password.Text = "";
        base.OnDisappearing();
    }
    void Invalidate()
    {
        // Drops every value derived from the previous file and hides the connection section;
        // InvalidateVerification also clears the check result.
        installation = null; tiles.Clear(); fields.Children.Clear(); connection.IsVisible = false; editors.Clear(); editorsPanel.Clear(); verify.IsEnabled = false;
        InvalidateVerification();
    }
    void InvalidateVerification()
    {
        // Raising revision makes any Verify or Continue still awaiting see a stale token and
        // discard its outcome.
        revision++; verifiedTargets = null; next.IsEnabled = false;
        result.Text = "Connections have not been verified yet."; result.TextColor = AppAppearance.Muted;
    }
    void FillEditors(IReadOnlyList<FirebirdTarget> targets)
    {
        editors.Clear(); editorsPanel.Clear();
        foreach (var target in targets)
        {
            // Each editor receives InvalidateVerification as its callback, so changing a server,
            // port or path means the connections must be verified again.
            var editor = new ConnectionEditor(target, InvalidateVerification);
            editors.Add(editor);
            editorsPanel.Add(editor);
        }
    }
    async void Browse(object? sender, EventArgs e)
    {
        // Setting path.Text below fires TextChanged, which runs Invalidate before Detect reads the
        // new file.
        if (busy) return;
        try
        {
            var file = await FilePicker.Default.PickAsync(new()
            {
                PickerTitle = "Select MSI.DAT",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.WinUI] = [".dat"] })
            });
            // A null result means the picker was dismissed; the current path and state are kept.
            if (file is null) return;
            path.Text = file.FullPath;
            await Detect();
        }
        catch (Exception error) { feedback.Text = "Could not select the file. " + UserFacingMessages.Text(error.Message); }
    }
    async Task Detect()
    {
        if (busy) return;
        // busy is set before Invalidate so the page's other actions stay blocked while the file is
        // read. The path is captured so a result for an outdated path can be recognised.
        busy = true; Invalidate(); feedback.Text = "Reading MSI.DAT…";
        var selected = path.Text;
        try
        {
            var value = await MsiInstallation.ReadAsync(selected, lifetime.Token);
            // The path field is not locked during the read. If the user typed a new path
            // meanwhile, TextChanged has already reset the page and this result is dropped.
            if (path.Text != selected) return;
            installation = value;
            var config = value.Configuration;
            (string Label, string Detail)[] rows =
            {
                ("DB · MAIN DATABASE", config.Database), ("DBSALE · SALES", config.SalesDatabase), ("LOGSERVER · SYNC LOG", config.LogServer),
                ("STATION / MODE", $"{config.Station:00}  /  {config.Status}"), ("SOCKET SERVER", config.SocketServer ? "Yes" : "No"),
                ("IDPARTNET", config.PartnerId),
            };
            // OFFLINE stations add four remote rows: 6 tiles become 10, which at 3 columns is 4
            // rows instead of 2.
            if (config.Status == "OFFLINE") rows = [.. rows, ("RDB · DIRECT REMOTE ACCESS", config.RemoteDatabase),
                ("RDBSALE · REMOTE SALES", config.RemoteSalesDatabase), ("IPSERVER", config.IpServer), ("LOGCLIENT", config.LogClient)];
            foreach (var item in rows)
            {
                var stack = new VerticalStackLayout { Spacing = 5 }; stack.Add(PosTheme.Text(item.Label, 10, "#81A7D0", true));
                // Empty values show a dash, so every tile keeps the same height.
                stack.Add(PosTheme.Text(string.IsNullOrEmpty(item.Detail) ? "—" : item.Detail, 12, "#F2F6FF", true)); tiles.Add(PosTheme.Panel(stack, 12, "#0A1B2C"));
            }
            ArrangeFields();
            // Target paths are resolved against the folder that contains the MSI.DAT file.
            var targets = FirebirdConnectionPlan.Build(config, Path.GetDirectoryName(value.FilePath)!);
            var editNote = "";
            try
            {
                // When a saved profile exists, it overrides the targets and the user name; the
                // password always comes from the field.
                var profiles = JaltaVikProfiles.Load(value);
                if (profiles is not null)
                {
                    targets = FirebirdConnectionPlan.ApplyOverrides(targets, profiles.Targets);
                    user.Text = profiles.User;
                    editNote = "\nSaved application settings loaded. Review them before connecting.";
                }
            }
            catch (Exception error) when (error is FormatException or JsonException or ArgumentException or InvalidOperationException)
            {
                // The station can still be connected with official MSI.DAT values. A
                // damaged optional overlay must not prevent setup of a POS terminal.
                editNote = "\nSaved adjustments were not applied. " + UserFacingMessages.Text(error.Message);
            }
            // Editors are built from the final target list, so they show the overrides when a
            // profile was applied.
            FillEditors(targets);
            feedback.Text = "✓  " + value.FilePath + "\nConfiguration found · file read without changes." + editNote;
            // Exceptions outside the caught types are not handled here and leave the page as
            // Invalidate set it, with busy cleared by finally.
            feedback.TextColor = AppAppearance.Success;
            connection.IsVisible = true;
            verify.IsEnabled = true;
        }
        catch (OperationCanceledException) { }
        catch (FileNotFoundException) { feedback.Text = "MSI.DAT was not found here. Browse for another file or create a new one."; feedback.TextColor = AppAppearance.Warning; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        { feedback.Text = UserFacingMessages.Text(error.Message); feedback.TextColor = AppAppearance.Danger; }
        finally { busy = false; }
    }
    async void Verify(object? sender, EventArgs e)
    {
        if (busy || installation is null) return;
        // InvalidateVerification runs before revision is captured, so token identifies this run;
        // any later edit makes it stale.
        busy = true; verify.IsEnabled = false; InvalidateVerification();
        var token = revision;
        var selected = installation;
        try
        {
            // Every editor's target is read, but only DB and DBSALE are checked below; all targets
            // are still saved.
            var targets = editors.Select(x => x.Read()).ToArray();
            var required = targets.Where(x => x.Name is "DB" or "DBSALE").Select(x => x with { Required = true }).ToArray();
            // Exactly one of each name is required. For example, two DB editors plus one DBSALE
            // give required.Length 3 and this error.
            if (required.Length != 2 || required.Count(x => x.Name == "DB") != 1 || required.Count(x => x.Name == "DBSALE") != 1)
                throw new FormatException("Configure both the station database (DB) and sales database (DBSALE) before continuing.");
            var verification = await new FirebirdVerifier().VerifyAsync(required, user.Text, password.Text, selected,
                new Progress<string>(text => { if (token == revision) result.Text = text; }), lifetime.Token);
            // An edit or a new file during the check makes the result meaningless, so nothing is
            // shown or saved.
            if (installation != selected || token != revision) return;
            result.Text = JaltaVikProfiles.Describe(verification);
            result.TextColor = verification.CanContinue ? AppAppearance.Success : AppAppearance.Danger;
            if (verification.CanContinue)
            {
                // The save result is a flag, not an exception. The state is checked again because
                // the user may have edited during this await.
                var saved = await ConnectionCredentialStore.SaveAsync(selected, targets, user.Text, password.Text);
                if (installation != selected || token != revision) return;
                JaltaVikProfiles.Save(selected, user.Text, targets);
                verifiedTargets = targets;
                next.IsEnabled = true;
                result.Text += "\nStation databases verified. Synchronization is checked separately and does not block this login.";
                result.Text += saved ? "\nConfiguration and protected sign-in saved. Continue to login."
                    : "\nWindows could not save the protected sign-in. You can continue for this session; verify your database credentials again after restarting.";
                if (!saved) result.TextColor = AppAppearance.Warning;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        { if (token == revision) { result.Text = UserFacingMessages.Text(error.Message); result.TextColor = AppAppearance.Danger; } }
        finally { busy = false; verify.IsEnabled = installation is not null; }
    }
    async void Continue(object? sender, EventArgs e)
    {
        // Only a page whose current inputs passed Verify can continue.
        if (busy || installation is null || verifiedTargets is null) return;
        busy = true;
        var selected = installation;
        var targets = verifiedTargets;
        var token = revision;
        try
        {
            // Any exception of the caught types thrown here, or later in this method, discards the
            // verification, so the user must verify again.
            await selected.EnsureUnchangedAsync(lifetime.Token);
            if (token != revision) return;
            JaltaVikProfiles.Save(selected, user.Text, targets);
            // Single cannot fail here, because Verify accepted these targets only with exactly one
            // DB entry.
            await AppAppearance.ReadStationKioskAsync(
                targets.Single(x => x.Name == "DB").Address,
                ConnectionCredentialStore.CreateSession(user.Text, password.Text), selected.Configuration.Station, lifetime.Token);
            // Cancellation is checked because the page may have disappeared while the kiosk
            // setting was read.
            if (token != revision || lifetime.IsCancellationRequested) return;
            // The session is created from the current fields, and revision is unchanged since
            // verification, so they still hold the verified credentials.
            Window?.Page = new MainPage(selected, true, targets, DateTimeOffset.UtcNow,
                false, ConnectionCredentialStore.CreateSession(user.Text, password.Text));
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        { InvalidateVerification(); result.Text = UserFacingMessages.Text(error.Message); }
        finally { busy = false; }
    }
}
