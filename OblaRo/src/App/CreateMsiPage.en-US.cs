/*
 * Collects the settings for a new MSI.DAT, checks its database connections, then writes the file
 * and moves on to the main page. Every edit calls Invalidate, which increases revision, drops any
 * verified draft and disables Create. Verify builds a draft and its connection targets and awaits
 * the verifier. It keeps the draft only if revision has not changed during the await. Create
 * writes that stored draft, saves credentials and profiles, tries to start synchronization and
 * replaces the page. The busy flag keeps Back, Verify and Create from overlapping.
 */
using System.Globalization;
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;

namespace OblaRo.App;

public sealed class CreateMsiPage : AppearancePage
{
  /// <summary>
  /// The selected index works across the parallel Modes and ModeValues arrays.
  /// </summary>
  readonly Picker mode;
  readonly Entry destination, host, port, db, sale, log, station, partner, user, password;
  readonly Label modeHelp, status;
  readonly VerticalStackLayout preview;
  readonly Button verify, create;
  /// <summary>
  /// Cancelled in OnDisappearing, so a pending verification or file write ends with an
  /// OperationCanceledException that the handlers swallow.
  /// </summary>
  readonly CancellationTokenSource lifetime = new();
  /// <summary>
  /// Set only after a verification that is still current. Together with verifiedPath it is what
  /// Create needs before it will run.
  /// </summary>
  JaltaVikDraft? verified;
  string? verifiedPath;
  bool busy;
  /// <summary>
  /// Each async verification captures this value, then ignores progress and results once any later
  /// edit has increased it.
  /// </summary>
  int revision;
  /// <summary>
  /// There is no field for this value on the page. It comes from a prepared installation when one
  /// exists and is copied into every draft as LocalPort.
  /// </summary>
  int localDatabasePort = 3050;

  static readonly string[] Modes = ["Sync server", "Replicated station · OFFLINE"];
  static readonly JaltaVikMode[] ModeValues = [JaltaVikMode.SyncServer, JaltaVikMode.ReplicatedStation];

  /// <summary>
  /// Index 0 gives SyncServer and 1 gives ReplicatedStation. Index -1 throws a FormatException,
  /// which callers show as a message; LoadPreparedSettings sets -1 when the prepared mode is not
  /// one of the two offered.
  /// </summary>
  JaltaVikMode SelectedMode => mode.SelectedIndex is >= 0 and < 2
    ? ModeValues[mode.SelectedIndex]
    : throw new FormatException("Select an installation mode.");

  public CreateMsiPage(string? suggestedPath = null)
  {
    mode = new Picker
    {
      Title = "Installation mode",
      ItemsSource = Modes,
      SelectedIndex = 0,
      TextColor = Colors.White
    };
    destination = PosTheme.Input("New MSI.DAT path", "", false);
    host = PosTheme.Input("Server name or IP", "", false);
    port = PosTheme.Input("Port", "3050", false);
    db = PosTheme.Input("Main database", "", false);
    sale = PosTheme.Input("Sales database", "", false);
    log = PosTheme.Input("Synchronization log", "", false);
    station = PosTheme.Input("Station", "1", false);
    partner = PosTheme.Input("IDPARTNET", "", false);
    user = PosTheme.Input("Database user", "SYSDBA", false);
    password = PosTheme.Input("Database password", "", true);
    modeHelp = PosTheme.Text("", 13, "#A9BCD3", false);
    status = PosTheme.Text("", 13, "#A9BCD3", false);
    preview = new VerticalStackLayout { Spacing = 7 };
    verify = PosTheme.Button("Review and verify connections", "green", 15);
    create = PosTheme.Button("Create MSI.DAT", "blue", 15);

    // Paired with the Present(Window, false) call in OnDisappearing.
    Loaded += (_, _) => JaltaVikWindow.Present(Window, true);
    Background = PosTheme.Gradient("#0C1B2C", "#050E19");
    destination.Text = string.IsNullOrWhiteSpace(suggestedPath) ? InstallationDefaults.MsiPath : suggestedPath;

    var top = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
    top.Add(PosTheme.Brand("JALTAVIK  /  CREATE MSI.DAT"));
    var back = PosTheme.Button("Back", "slate", 13);
    // Back is ignored while a verification or creation is running.
    back.Clicked += (_, _) => { if (!busy && Window is not null) Window.Page = new SetupPage(); };
    top.Add(back, 1, 0);

    var editor = new VerticalStackLayout { Spacing = 14 };
    editor.Add(ConnectionEditor.Labeled("New file location · the folder must already exist", destination));
    editor.Add(ConnectionEditor.Labeled("Operating mode", mode));
    editor.Add(modeHelp);

    var endpoint = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(100), new ColumnDefinition(120), new ColumnDefinition(150) } };
    endpoint.Add(ConnectionEditor.Labeled("Server / IP", host));
    endpoint.Add(ConnectionEditor.Labeled("Port", port), 1);
    endpoint.Add(ConnectionEditor.Labeled("Station · 0 disables register", station), 2);
    endpoint.Add(ConnectionEditor.Labeled("Partner ID (optional)", partner), 3);
    editor.Add(endpoint);
    // The numeric keyboard is only an input hint. ReadDraft still parses both values and rejects
    // text that is not a number.
    port.Keyboard = station.Keyboard = Keyboard.Numeric;
    editor.Add(ConnectionEditor.Labeled("DB / RDB · main database path on the selected server", db));
    editor.Add(ConnectionEditor.Labeled("DBSALE / RDBSALE · sales database path on the selected server", sale));
    editor.Add(ConnectionEditor.Labeled("LOGSERVER · synchronization log database path", log));
    var previewButton = PosTheme.Button("Preview configuration", "slate", 13);
    previewButton.HorizontalOptions = LayoutOptions.Start;
    previewButton.Clicked += (_, _) => ShowPreview();
    editor.Add(previewButton);
    editor.Add(preview);
    editor.Add(PosTheme.Text("Database connection credentials", 18, "#F2F6FF", true));
    var credentials = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
    credentials.Add(ConnectionEditor.Labeled("Database user", user));
    credentials.Add(ConnectionEditor.Labeled("Database password", password), 1);
    editor.Add(credentials);
    editor.Add(status);

    var actions = new Grid { ColumnSpacing = 12, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
    verify.Clicked += Verify;
    actions.Add(verify);
    create.IsEnabled = false;
    create.Clicked += Create;
    actions.Add(create, 1);

    SetAppearanceContent(SetupPage.Centered(new VerticalStackLayout
    {
      Spacing = 15,
      MaximumWidthRequest = 1060,
      Margin = 24,
      VerticalOptions = LayoutOptions.Center,
      Children =
      {
        top,
        PosTheme.Text("Configure your installation", 30, "#F2F6FF", true),
        PosTheme.Text("Choose a connection mode. The databases must already exist.", 14, "#ADC0D5", false),
        PosTheme.Panel(editor, 24, "#102238"),
        actions,
        PosTheme.Text("Only a missing MSI.DAT is created. Passwords are never stored in this file.", 12, "#8FA9C1", false)
      }
    }));

    // Any change after a successful verification disables Create again. Text that SetMode itself
    // rewrites also counts as a change.
    foreach (var entry in new[] { destination, host, port, db, sale, log, station, partner, user, password })
    {
      entry.TextChanged += (_, _) => Invalidate();
    }
    // SetMode runs first so that the derived fields are rewritten before the page resets its
    // status.
    mode.SelectedIndexChanged += (_, _) => { SetMode(); Invalidate(); };
    // Leaving the path field recomputes the default database paths for the new folder. This is
    // skipped while busy so the fields do not change under a running operation.
    destination.Unfocused += (_, _) => { if (!busy) SetMode(); };
    // SetMode fills in the defaults, then any prepared settings overwrite them, and Invalidate
    // sets the first status text.
    SetMode();
    LoadPreparedSettings();
    Invalidate();
  }

  void LoadPreparedSettings()
  {
    // If null comes back, the defaults from SetMode stay as they are.
    PreparedInstallation? owner = InstallationDefaults.Draft(destination.Text);
    if (owner is null) return;
    JaltaVikDraft installed = owner.Configuration;
    // The mode is set first because changing it fires SetMode through the handler. The assignments
    // below then overwrite the values SetMode derived.
    mode.SelectedIndex = Array.IndexOf(ModeValues, installed.Mode);
    host.Text = installed.Host;
    port.Text = installed.Port.ToString(CultureInfo.InvariantCulture);
    db.Text = installed.Database;
    sale.Text = installed.SalesDatabase;
    log.Text = installed.LogServer;
    station.Text = installed.Station.ToString(CultureInfo.InvariantCulture);
    partner.Text = installed.PartnerId;
    // Only the user name is restored. The password always has to be typed.
    user.Text = owner.DatabaseUser;
    localDatabasePort = installed.LocalPort;
  }

  void Invalidate()
  {
    revision++;
    verified = null;
    create.IsEnabled = false;
    preview.Clear();
    // The status text changes if a file already exists at the path, because Verify would refuse
    // that path.
    status.Text = File.Exists(destination.Text)
      ? "MSI.DAT already exists here. Go back to load it, or choose a different folder for a new file."
      : "Review the settings and verify the connections before creating the file.";
    status.TextColor = AppAppearance.Warning;
  }

  void SetMode()
  {
    try
    {
      // GetFullPath throws ArgumentException for an empty or invalid path. The catch below turns
      // that into a prompt for a valid path.
      string folder = Path.GetDirectoryName(Path.GetFullPath(destination.Text))!;
      JaltaVikMode selected = SelectedMode;
      if (selected == JaltaVikMode.SyncServer) station.Text = "0";
      else if (station.Text == "0") station.Text = "1";
      // For local modes the host is locked to loopback. Switching back to a remote mode clears
      // loopback so the server has to be entered.
      bool remoteHost = selected is JaltaVikMode.NetworkClient or JaltaVikMode.ReplicatedStation or JaltaVikMode.SyncNetworkClient;
      bool stationOne = selected is JaltaVikMode.Server or JaltaVikMode.SyncServer or JaltaVikMode.ReplicatedStation;
      host.IsEnabled = remoteHost;
      if (!remoteHost) host.Text = "127.0.0.1";
      else if (host.Text == "127.0.0.1") host.Text = "";
      // Picks the database file name placed under the installation folder's DAT subfolder.
      string template = selected switch
      {
        JaltaVikMode.ReplicatedStation => "TOBACCODB",
        JaltaVikMode.SyncServer => "SUPERMARKETDB",
        JaltaVikMode.Server => "LIQUORDB",
        _ => "DATABLANK"
      };
      // The main database path is replaced when the mode is a station-1 mode, when it is blank, or
      // when it still ends with a template name. A custom path therefore survives a mode switch.
      // For example, a folder of C:\POS in ReplicatedStation mode gives C:\POS\DAT\TOBACCODB.FDB.
      if (stationOne || string.IsNullOrWhiteSpace(db.Text) || db.Text.EndsWith("LIQUORDB.FDB")
          || db.Text.EndsWith("SUPERMARKETDB.FDB") || db.Text.EndsWith("TOBACCODB.FDB"))
        db.Text = Path.Combine(folder, "DAT", template + ".FDB");
      if (stationOne || string.IsNullOrWhiteSpace(sale.Text))
        sale.Text = Path.Combine(folder, "DAT", "DATASALE.FDB");
      // Only the sync modes use a log database. It gets a default when blank; in every other mode
      // it is cleared and disabled.
      bool usesLog = selected is JaltaVikMode.SyncServer or JaltaVikMode.ReplicatedStation or JaltaVikMode.SyncNetworkClient;
      if (usesLog && string.IsNullOrWhiteSpace(log.Text))
        log.Text = Path.Combine(folder, "DAT", "LOGSERVER.FDB");
      log.IsEnabled = usesLog;
      if (!log.IsEnabled) log.Text = "";
      // For station-1 modes the main database, sales database and station fields are locked, and
      // the station ends as 1.
      sale.IsEnabled = db.IsEnabled = station.IsEnabled = !stationOne;
      if (stationOne) station.Text = "1";
      modeHelp.Text = selected switch
      {
        JaltaVikMode.ReplicatedStation => "OFFLINE: DB and DBSALE use the local DAT folder. The paths below are the server destinations for RDB, RDBSALE and LOGSERVER.",
        JaltaVikMode.SyncServer => "ONLINE · Sync server · SOCKETSERVER=1. DB, DBSALE and LOGSERVER belong to this computer.",
        JaltaVikMode.NetworkClient or JaltaVikMode.SyncNetworkClient => "ONLINE · Network connection. Enter the paths as they exist on the server, without repeating the IP.",
        _ => stationOne
          ? "ONLINE · Station 1. Uses an existing sample database; no databases are created or restored."
          : "ONLINE · Local server · SOCKETSERVER=0. Select existing databases on this computer."
      };
    }
    catch (ArgumentException) { modeHelp.Text = "Enter a valid MSI.DAT path."; }
    catch (FormatException error) { modeHelp.Text = UserFacingMessages.Text(error.Message); }
  }

  /// <summary>
  /// Checks run in a fixed order: file name, then numbers, then folder, then a trial serialization.
  /// The first failure throws FormatException or an exception from the path APIs.
  /// </summary>
  JaltaVikDraft ReadDraft()
  {
    // The comparison ignores case, so a name such as msi.dat is accepted.
    if (!Path.GetFileName(destination.Text).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase))
      throw new FormatException("The file must be named MSI.DAT.");
    if (!int.TryParse(station.Text, out int stationNumber) || !int.TryParse(port.Text, out int tcp))
      throw new FormatException("Station and port must be numbers.");
    string folder = Path.GetDirectoryName(Path.GetFullPath(destination.Text))!;
    // Creating the folder is not done here, so a path whose parent folder is missing is rejected.
    if (!Directory.Exists(folder)) throw new FormatException("The installation folder does not exist yet.");
    var draft = new JaltaVikDraft(SelectedMode, folder, host.Text, tcp, db.Text, sale.Text,
        log.Text, stationNumber, partner.Text)
    { LocalPort = localDatabasePort };
    // The serialized result is thrown away. The call only makes any serialization error show up
    // here instead of at write time.
    draft.Serialize();
    return draft;
  }

  void Show(JaltaVikDraft draft)
  {
    preview.Clear();
    MsiConfiguration configuration = draft.Configuration;
    // Preview passes false to Build, while Verify passes true, so the targets shown may differ
    // from the ones checked.
    var targets = FirebirdConnectionPlan.Build(configuration, draft.InstallationFolder, false);
    preview.Add(PosTheme.Text(
      "MSI.DAT · STATION " + configuration.Station + " · " + configuration.Status
      + " · SOCKETSERVER " + (configuration.SocketServer ? "1" : "0"), 12, "#79CDB1", true));
    foreach (FirebirdTarget target in targets)
      preview.Add(PosTheme.Text(target.Name + "  →  " + target.Address.Host + ":"
        + target.Address.Port + "  /  " + target.Address.Database, 12, "#F2F6FF", false));
    if (draft.Mode == JaltaVikMode.ReplicatedStation)
      preview.Add(PosTheme.Text("Creation verifies the remote destinations. Local databases will also be checked when the file is loaded.", 12, "#D5BD90", false));
  }

  void ShowPreview()
  {
    // On failure the error goes into status and the previous preview content stays.
    try { Show(ReadDraft()); }
    catch (Exception error) when (error is FormatException or ArgumentException or IOException)
    {
      status.Text = UserFacingMessages.Text(error.Message);
    }
  }

  /// <summary>
  /// This async void handler catches every exception it expects itself. The busy guard blocks a
  /// second click.
  /// </summary>
  async void Verify(object? sender, EventArgs e)
  {
    if (busy) return;
    busy = true;
    verify.IsEnabled = false;
    // Invalidate runs before the token is captured. This drops any earlier result and ties the
    // token to this run.
    Invalidate();
    int token = revision;
    try
    {
      // An existing file is never overwritten, and this check comes before any connection attempt.
      if (File.Exists(destination.Text)) throw new IOException("MSI.DAT already exists. It will not be overwritten.");
      JaltaVikDraft draft = ReadDraft();
      string path = Path.GetFullPath(destination.Text);
      Show(draft);
      var targets = FirebirdConnectionPlan.Build(draft.Configuration, draft.InstallationFolder, true);
      // Progress<T> reports on the context it was created on, here the UI one. Stale runs stop
      // updating the status.
      var progress = new Progress<string>(value => { if (token == revision) status.Text = value; });
      var result = await new FirebirdVerifier(null).VerifyAsync(
        targets, user.Text, password.Text, null, progress, lifetime.Token);
      // If fields were edited during the await, the result belongs to old input and is dropped
      // without a message.
      if (token != revision) return;
      status.Text = JaltaVikProfiles.Describe(result);
      status.TextColor = result.CanContinue ? AppAppearance.Success : AppAppearance.Danger;
      if (result.CanContinue)
      {
        verified = draft;
        verifiedPath = path;
        create.IsEnabled = true;
      }
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is FormatException or ArgumentException or IOException or UnauthorizedAccessException)
    {
      // Errors from a run that is no longer current are not shown.
      if (token == revision)
      {
        status.Text = UserFacingMessages.Text(error.Message);
        status.TextColor = AppAppearance.Danger;
      }
    }
    finally { busy = false; verify.IsEnabled = true; }
  }

  async void Create(object? sender, EventArgs e)
  {
    // Works only after a verification that is still current. Any edit clears verified and blocks
    // this.
    if (busy || verified is null || verifiedPath is null) return;
    busy = true;
    create.IsEnabled = false;
    try
    {
      // The verified values are copied into locals before the first await.
      JaltaVikDraft draft = verified;
      string path = verifiedPath;
      // Disabling the whole page keeps fields from being edited while the file is written. The
      // finally block enables it again.
      Content.IsEnabled = false;
      MsiInstallation installed = await MsiInstallationWriter.CreateAsync(path, draft, lifetime.Token);
      // The targets are rebuilt from the written configuration and the real folder of the file,
      // not from the draft.
      FirebirdTarget[] targets = [.. FirebirdConnectionPlan.Build(installed.Configuration,
        Path.GetDirectoryName(installed.FilePath)!, false)];
      // The same session is passed to synchronization startup and to the main page.
      var session = ConnectionCredentialStore.CreateSession(user.Text, password.Text);
      await ConnectionCredentialStore.SaveAsync(installed, targets, user.Text, password.Text);
      JaltaVikProfiles.Save(installed, user.Text, targets);
      status.Text = installed.Configuration.Status == "OFFLINE"
        ? "MSI.DAT created. Starting the 17-table background download…"
        : "MSI.DAT created. Starting synchronization…";
      // A failure to start synchronization is logged but does not stop navigation to the main
      // page.
      try { await SyncProcessManager.ConfigureAsync(installed, targets, session); }
      catch (Exception error) when (error is IOException or InvalidOperationException
        or UnauthorizedAccessException or ArgumentException or System.Text.Json.JsonException
        or System.Security.Cryptography.CryptographicException or System.Runtime.InteropServices.COMException)
      {
        UiDiagnostics.Record("Synchronization startup after MSI.DAT creation unavailable", null, null, error);
      }
      if (Window is not null) Window.Page = new MainPage(installed, true, targets, DateTimeOffset.UtcNow, false, session);
    }
    catch (OperationCanceledException) { }
    catch (Exception error) when (error is FormatException or ArgumentException or IOException or UnauthorizedAccessException)
    {
      // A failure clears the verified draft, and Create stays disabled, so the user has to verify
      // again.
      status.Text = UserFacingMessages.Text(error.Message);
      verified = null;
    }
    finally { busy = false; Content.IsEnabled = true; }
  }

  /// <summary>
  /// Leaving the page cancels any pending operation and clears the typed password.
  /// </summary>
  protected override void OnDisappearing()
  {
    JaltaVikWindow.Present(Window, false);
    lifetime.Cancel();
    password.Text = "";
    base.OnDisappearing();
  }
}
