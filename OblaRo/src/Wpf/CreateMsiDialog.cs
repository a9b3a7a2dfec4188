using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.App;
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

/// <summary>
/// Connection settings at Login: the MSI.DAT to create or update, its operating mode, server,
/// databases and station, and the database login. Save is offered only after the connections
/// were verified with exactly the settings shown; it writes MSI.DAT (an existing file is backed
/// up) and keeps the verified login for this installation.
/// </summary>
internal sealed class CreateMsiDialog : Window
{
    /// <summary>
    /// Modes and ModeValues are matched by index. Reordering one without the other maps the chosen
    /// caption to the wrong mode.
    /// </summary>
    private static readonly string[] Modes = ["Local server", "Network connection", "Sync server", "Replicated station · OFFLINE", "Sync network connection"];
    private static readonly JaltaVikMode[] ModeValues = [JaltaVikMode.Server, JaltaVikMode.NetworkClient, JaltaVikMode.SyncServer, JaltaVikMode.ReplicatedStation, JaltaVikMode.SyncNetworkClient];

    /// <summary>
    /// The port starts at 3050, the station at 1 and the user at SYSDBA; each is still validated in
    /// ReadDraft.
    /// </summary>
    private readonly TextBox _destination = Field(), _host = Field(), _port = Field("3050"), _db = Field(), _sale = Field(),
        _log = Field(), _station = Field("1"), _partner = Field(), _user = Field("SYSDBA");
    private readonly PasswordBox _password = new() { FontSize = 16, Height = 40, Padding = new Thickness(10, 6, 10, 6) };
    private readonly ComboBox _mode = new() { FontSize = 16, Height = 40, ItemsSource = Modes, SelectedIndex = 0 };
    private readonly TextBlock _modeHelp = Ui.Text("", 13, false, "Muted");
    private readonly TextBlock _status = Ui.Text("", 13, false, "Muted");
    private readonly Button _verify, _save;
    private readonly CancellationTokenSource _lifetime = new();
    private JaltaVikDraft? _verified;
    private string? _verifiedPath;
    private bool _busy;
    /// <summary>
    /// The revision is bumped on every edit. Verify compares it with the value it captured to drop
    /// results for settings that have since changed.
    /// </summary>
    private int _revision;

    /// <summary>The MSI.DAT that was saved, or null when the dialog closed without saving.</summary>
    internal string? CreatedPath { get; private set; }

    /// <summary>The backup of the MSI.DAT that was replaced, or null when a new file was created.</summary>
    internal string? BackupPath { get; private set; }

    internal CreateMsiDialog(Window owner, string suggestedPath)
    {
        Owner = owner;
        Title = "Connection settings";
        Width = 980;
        Height = 760;
        MinWidth = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = false;
        FontFamily = Ui.OriginalFont;
        SetResourceReference(BackgroundProperty, "Background");
        _destination.Text = suggestedPath;
        _modeHelp.TextWrapping = _status.TextWrapping = TextWrapping.Wrap;

        var editor = new StackPanel();
        editor.Children.Add(Labeled("MSI.DAT location · the folder must already exist", _destination));
        editor.Children.Add(Labeled("Operating mode", _mode));
        editor.Children.Add(_modeHelp);
        var endpoint = Ui.Grid("Auto", "*,100,150,170", 10);
        Ui.Put(endpoint, Labeled("Server / IP", _host), 0, 0);
        Ui.Put(endpoint, Labeled("Port", _port), 0, 1);
        Ui.Put(endpoint, Labeled("Station · 0 disables register", _station), 0, 2);
        Ui.Put(endpoint, Labeled("Partner ID (optional)", _partner), 0, 3);
        editor.Children.Add(endpoint);
        editor.Children.Add(Labeled("DB / RDB · main database path on the selected server", _db));
        editor.Children.Add(Labeled("DBSALE / RDBSALE · sales database path on the selected server", _sale));
        editor.Children.Add(Labeled("LOGSERVER · synchronization log database path", _log));
        var credentials = Ui.Grid("Auto", "*,*", 10);
        Ui.Put(credentials, Labeled("Database user", _user), 0, 0);
        Ui.Put(credentials, Labeled("Database password", _password), 0, 1);
        editor.Children.Add(credentials);
        editor.Children.Add(_status);

        var root = Ui.Grid("Auto,*,54", "*", 0, 10);
        root.Margin = new Thickness(20);
        Ui.Put(root, Ui.Text("Connection settings", 26, true, "Ink"), 0, 0);
        Ui.Put(root, new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 1, 0);
        var actions = Ui.Grid("54", "*,170,150", 9);
        _verify = Ui.Button("Verify connections", Verify, "slate", null, 16);
        _save = Ui.Button("Save MSI.DAT", Save, "green", null, 16);
        Ui.Put(actions, _verify, 0, 0);
        Ui.Put(actions, _save, 0, 1);
        // Cancel, like Escape, is ignored while a verification or save runs.
        Ui.Put(actions, Ui.Button("Cancel", () => { if (!_busy) Close(); }, "red", null, 16), 0, 2);
        Ui.Put(root, actions, 2, 0);
        Content = root;

        foreach (var entry in new[] { _destination, _host, _port, _db, _sale, _log, _station, _partner, _user })
            entry.TextChanged += (_, _) => Invalidate();
        _password.PasswordChanged += (_, _) => Invalidate();
        _mode.SelectionChanged += (_, _) => { SetMode(); Invalidate(); };
        // Paths follow the MSI.DAT folder, so they are refreshed when the location is left.
        _destination.LostFocus += (_, _) => { if (!_busy) SetMode(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !_busy) Close(); };
        // Closing cancels any running verification or save and clears the password from the box.
        Closed += (_, _) => { _lifetime.Cancel(); _password.Clear(); };
        // SetMode's own text edits already call Invalidate through TextChanged. This call still
        // sets the first status line when SetMode changes nothing.
        SetMode();
        Invalidate();
    }

    private static TextBox Field(string text = "")
    {
        var field = new TextBox { Text = text, FontSize = 16, Height = 40, Padding = new Thickness(10, 6, 10, 6) };
        MainWindow.PaintEditor(field);
        return field;
    }

    private static FrameworkElement Labeled(string caption, FrameworkElement field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var label = Ui.Text(caption, 13, true, "Accent");
        label.Margin = new Thickness(0, 0, 0, 4);
        panel.Children.Add(label);
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>
    /// With no selection this throws FormatException; SetMode and ReadDraft show its message.
    /// </summary>
    private JaltaVikMode SelectedMode => _mode.SelectedIndex >= 0 && _mode.SelectedIndex < ModeValues.Length
        ? ModeValues[_mode.SelectedIndex]
        : throw new FormatException("Select an installation mode.");

    /// <summary>
    /// Any edit drops the verified settings and disables Save, so Save only writes what the last
    /// successful verification checked.
    /// </summary>
    private void Invalidate()
    {
        _revision++;
        _verified = null;
        _verifiedPath = null;
        _save.IsEnabled = false;
        _status.Text = File.Exists(_destination.Text)
            ? "MSI.DAT exists here. Saving replaces it and keeps a backup beside it."
            : "Review the settings and verify the connections before saving.";
    }

    private void SetMode()
    {
        try
        {
            // GetFullPath throws ArgumentException for an empty or invalid path, which is caught
            // below and shown as a hint.
            string folder = Path.GetDirectoryName(Path.GetFullPath(_destination.Text))!;
            JaltaVikMode selected = SelectedMode;
            // A sync server runs no register (station 0); leaving it restores station 1.
            if (selected == JaltaVikMode.SyncServer) _station.Text = "0";
            else if (_station.Text == "0") _station.Text = "1";
            // The host is editable only in the three modes that connect to another computer.
            bool remoteHost = selected is JaltaVikMode.NetworkClient or JaltaVikMode.ReplicatedStation or JaltaVikMode.SyncNetworkClient;
            _host.IsEnabled = remoteHost;
            // Modes without a remote host are pinned to loopback.
            if (!remoteHost) _host.Text = "127.0.0.1";
            else if (_host.Text == "127.0.0.1") _host.Text = "";
            // Only empty paths are filled with defaults under the folder's DAT subfolder; paths
            // already typed are kept when the folder changes.
            if (string.IsNullOrWhiteSpace(_db.Text)) _db.Text = Path.Combine(folder, "DAT", "DATABLANK.FDB");
            if (string.IsNullOrWhiteSpace(_sale.Text)) _sale.Text = Path.Combine(folder, "DAT", "DATASALE.FDB");
            bool usesLog = selected is JaltaVikMode.SyncServer or JaltaVikMode.ReplicatedStation or JaltaVikMode.SyncNetworkClient;
            // The LOGSERVER default is filled only for the modes that use it.
            if (usesLog && string.IsNullOrWhiteSpace(_log.Text)) _log.Text = Path.Combine(folder, "DAT", "LOGSERVER.FDB");
            _log.IsEnabled = usesLog;
            // Modes that do not use the log carry an empty LOGSERVER path.
            if (!usesLog) _log.Text = "";
            _modeHelp.Text = selected switch
            {
                JaltaVikMode.ReplicatedStation => "OFFLINE: DB and DBSALE use the local DAT folder. The paths below are the server destinations for RDB, RDBSALE and LOGSERVER.",
                JaltaVikMode.SyncServer => "ONLINE · Sync server · SOCKETSERVER=1. DB, DBSALE and LOGSERVER belong to this computer.",
                JaltaVikMode.NetworkClient or JaltaVikMode.SyncNetworkClient => "ONLINE · Network connection. Enter the paths as they exist on the server, without repeating the IP.",
                _ => "ONLINE · Local server · SOCKETSERVER=0. Select existing databases on this computer."
            };
        }
        catch (ArgumentException) { _modeHelp.Text = "Enter a valid MSI.DAT path."; }
        catch (FormatException error) { _modeHelp.Text = error.Message; }
    }

    private JaltaVikDraft ReadDraft()
    {
        // The file name check ignores case, so msi.dat is accepted.
        if (!Path.GetFileName(_destination.Text).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The file must be named MSI.DAT.");
        // NumberStyles.None rejects signs, spaces and separators, so "-1" or " 3050" fail, as do
        // values beyond int range.
        if (!int.TryParse(_station.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int station)
            || !int.TryParse(_port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int port))
            throw new FormatException("Station and port must be numbers.");
        string folder = Path.GetDirectoryName(Path.GetFullPath(_destination.Text))!;
        // The dialog never creates the folder; it must already exist.
        if (!Directory.Exists(folder)) throw new FormatException("The installation folder does not exist yet.");
        var draft = new JaltaVikDraft(SelectedMode, folder, _host.Text, port, _db.Text, _sale.Text, _log.Text, station, _partner.Text);
        // Called for its exceptions: a draft that cannot be written is refused before verification.
        draft.Serialize();
        return draft;
    }

    private async void Verify()
    {
        if (_busy) return;
        _busy = true;
        _verify.IsEnabled = false;
        // Clearing the previous verification first also bumps the revision, so the captured token
        // is the one in force after that reset.
        Invalidate();
        // An edit made while verification runs changes the revision, and its result is then dropped.
        int token = _revision;
        try
        {
            JaltaVikDraft draft = ReadDraft();
            string path = Path.GetFullPath(_destination.Text);
            // The last argument is true when no MSI.DAT exists at the path yet.
            var targets = FirebirdConnectionPlan.Build(draft.Configuration, draft.InstallationFolder, !File.Exists(path));
            // Progress reports come back on the UI thread captured here; reports from a superseded
            // run are ignored.
            var progress = new Progress<string>(value => { if (token == _revision) _status.Text = value; });
            var result = await new FirebirdVerifier().VerifyAsync(targets, _user.Text, _password.Password, null, progress, _lifetime.Token);
            if (token != _revision) return;
            // ✓ marks a success, ✕ a failed required connection, and — a failed optional one.
            _status.Text = string.Join("\n", result.Results.Select(x => (x.Success ? "✓  " : x.Required ? "✕  " : "—  ")
                + x.Name + ": " + UserFacingMessages.Text(x.Message)));
            // Save is enabled only here. The draft and full path are kept, so Save writes exactly
            // what was checked.
            if (result.CanContinue)
            {
                _verified = draft;
                _verifiedPath = path;
                _save.IsEnabled = true;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is FormatException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            if (token == _revision) _status.Text = UserFacingMessages.Text(error.Message);
        }
        finally
        {
            _busy = false;
            // Verify is re-enabled on every path, but Save stays disabled unless the check passed.
            _verify.IsEnabled = true;
        }
    }

    private async void Save()
    {
        // Both values are needed. Any edit clears them, so a click after an edit does nothing.
        if (_busy || _verified is null || _verifiedPath is null) return;
        _busy = true;
        _save.IsEnabled = false;
        // Disabling the whole window blocks edits while the file is written, so Invalidate cannot
        // run mid-save.
        IsEnabled = false;
        try
        {
            var (installation, backup) = await ConnectionSettingsMsiWriter.SaveAsync(_verifiedPath, _verified, _lifetime.Token);
            // The verified login is kept under this installation's key, where sign-in reads it.
            var targets = OriginalConnectionProfile.Resolve(installation,
                OriginalUserSettings.Read(OriginalConnectionProfile.ProgramDirectory));
            // The login is stored as a JSON array of user then password.
            await WindowsCredentialFile.WriteAsync(ConnectionCredentialIdentity.Key(installation, targets),
                JsonSerializer.Serialize(new[] { _user.Text, _password.Password }));
            CreatedPath = installation.FilePath;
            BackupPath = backup;
            // Setting DialogResult closes the dialog. The password box is cleared by Closed only
            // after the credential has been written.
            DialogResult = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is FormatException or ArgumentException or IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            _status.Text = UserFacingMessages.Text(error.Message);
            // After a failure the settings are verified again before another save.
            _verified = null;
        }
        finally
        {
            _busy = false;
            IsEnabled = true;
        }
    }
}
