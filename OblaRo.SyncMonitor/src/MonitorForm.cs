using OblaRo.Sync;

namespace OblaRo.SyncMonitor;

/// <summary>
/// Read-only view of the synchronization journal (sync-debug.sqlite of the selected connection):
/// ten attempts per page, newest first, filtered by role, text and errors, with the diagnosis and
/// recorded trace of the selected attempt. Nothing is read until the window is shown.
/// </summary>
internal sealed class MonitorForm : Form
{
    /// <summary>
    /// The list is rebuilt on every reload; the Tag of each row holds its SyncDebugAttempt.
    /// </summary>
    private readonly ListView attempts = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly TextBox details = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9) };
    private readonly TextBox search = new() { Width = 260 };
    private readonly CheckBox errorsOnly = new() { Text = "Errors only", AutoSize = true };
    private readonly Button previous = new() { Text = "<", Width = 40 };
    private readonly Button next = new() { Text = ">", Width = 40 };
    private readonly Label status = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Polls the journal every 5 seconds once the window has been shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 5000 };
    private SyncDebugStore? store;
    private string role = "";
    private string? connection;
    /// <summary>
    /// Page numbers are 1-based and are corrected from the store's answer on each reload.
    /// </summary>
    private int page = 1;
    private int total;

    internal MonitorForm(string[] args)
    {
        Text = "OblaRo synchronization monitor";
        Width = 1100; Height = 720;
        foreach (var (name, width) in new[] { ("Started", 140), ("Role", 70), ("Station", 60), ("Kind", 220), ("State", 120), ("Table", 120), ("Code", 200), ("Attempt", 60) })
            attempts.Columns.Add(name, width);
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        var find = new Button { Text = "Search", AutoSize = true };
        tools.Controls.AddRange([search, find, errorsOnly, previous, next, status]);
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
        split.Panel1.Controls.Add(attempts);
        split.Panel2.Controls.Add(details);
        Controls.Add(split);
        Controls.Add(tools);
        // A new search or filter always starts again at page 1.
        find.Click += (_, _) => { page = 1; Reload(); };
        errorsOnly.CheckedChanged += (_, _) => { page = 1; Reload(); };
        // The page may briefly run out of range here; Reload takes the page back from the result.
        previous.Click += (_, _) => { page--; Reload(); };
        next.Click += (_, _) => { page++; Reload(); };
        attempts.SelectedIndexChanged += (_, _) => ShowDetails();
        refresh.Tick += (_, _) => Reload();
        Shown += (_, _) => { Reload(); refresh.Start(); };
        // Disposing the timer stops further ticks after the window closes.
        FormClosed += (_, _) => refresh.Dispose();
        Apply(args);
    }

    /// <summary>
    /// A later launch hands its arguments here: the monitor switches to its role and connection and
    /// comes to the front.
    /// </summary>
    internal void ActivateRequest(string[] args)
    {
        Apply(args);
        // Dropping the store makes the next reload open the journal of the newly requested
        // connection.
        store = null; page = 1;
        Reload();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void Apply(string[] args)
    {
        var index = Array.IndexOf(args, "--role");
        // Only "sclient" or "ssocket" is taken as a role; any other value or a missing value
        // leaves the role empty.
        role = index >= 0 && index + 1 < args.Length && args[index + 1] is "sclient" or "ssocket" ? args[index + 1] : "";
        index = Array.IndexOf(args, "--connection");
        connection = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        Text = "OblaRo synchronization monitor" + (role == "" ? "" : " · " + role);
    }

    /// <summary>
    /// The journal of the named connection, or else the most recently written journal of this
    /// Windows user.
    /// </summary>
    private string? JournalPath()
    {
        // Loading the protected bootstrap can throw cryptographic or platform errors, which Reload
        // catches.
        if (connection is not null) return Path.Combine(SyncBootstrap.LoadProtected(connection).WorkingDirectory, "sync-debug.sqlite");
        if (!Directory.Exists(SyncBootstrap.StateRoot)) return null;
        // Returns null when no journal exists in any subdirectory.
        return Directory.EnumerateFiles(SyncBootstrap.StateRoot, "sync-debug.sqlite", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
    }

    private void Reload()
    {
        try
        {
            // The store is opened once and kept. Until the journal file exists, an empty page is
            // shown.
            if (store is null && JournalPath() is { } path && File.Exists(path)) store = SyncDebugStore.OpenExisting(path);
            var result = store?.Read(page, search.Text, role, errorsOnly.Checked) ?? new SyncDebugPage([], 1, 0);
            page = result.Page; total = result.Total;
            // The selection is remembered by Id and restored after the rebuild, so the periodic
            // refresh does not lose it.
            var selected = attempts.SelectedItems.Count == 1 ? ((SyncDebugAttempt)attempts.SelectedItems[0].Tag!).Id : (long?)null;
            attempts.BeginUpdate();
            attempts.Items.Clear();
            foreach (var item in result.Rows)
            {
                var row = new ListViewItem([item.Started.ToLocalTime().ToString("MM/dd HH:mm:ss"), item.Role, item.Station.ToString("00"), item.Kind, item.State,
                    item.Table + (item.Field == "" ? "" : "." + item.Field), item.Code, item.Attempt.ToString()]) { Tag = item };
                if (item.State is "Review" or "Retry" or "Skipped" or "Skip pending") row.ForeColor = Color.DarkOrange;
                attempts.Items.Add(row);
                if (item.Id == selected) row.Selected = true;
            }
            attempts.EndUpdate();
            status.Text = store is null ? "No synchronization history yet." : $"Page {page} · {total} attempts";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or Microsoft.Data.Sqlite.SqliteException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            status.Text = "The synchronization history is temporarily unavailable.";
        }
        // Ten rows per page. With 25 attempts, page 2 enables Next (20 < 25) but page 3 does not
        // (30 ≥ 25).
        previous.Enabled = page > 1;
        next.Enabled = page * 10 < total;
    }

    private void ShowDetails()
    {
        if (attempts.SelectedItems.Count != 1) { details.Text = ""; return; }
        var item = (SyncDebugAttempt)attempts.SelectedItems[0].Tag!;
        // Line endings are normalized because the TextBox breaks lines only on the platform
        // newline.
        details.Text = (item.Operation + Environment.NewLine + item.Code + " " + item.Field + Environment.NewLine + Environment.NewLine +
            TransactionDiagnosis.Explain(item) + Environment.NewLine + Environment.NewLine +
            string.Join(Environment.NewLine + Environment.NewLine, item.Details.Select(x => x.Stage + " · " + x.Table +
                (x.Field == "" ? "" : "." + x.Field) + Environment.NewLine + x.Message + (x.Statement == "" ? "" : Environment.NewLine + x.Statement))))
            .ReplaceLineEndings(Environment.NewLine);
    }
}
