/*
 * Shows two modal status screens: a pinpad status check and a diagnostics view of process
 * resources and recorded events. Each dialog starts its first refresh from OnOpened and uses a
 * busy flag and a closed flag, so refreshes never overlap and results that arrive after closing
 * are dropped. The diagnostics dialog reads the event file once on a background thread, then
 * merges it on every five-second tick with in-memory events and optional receipt posting events.
 */
using System.Text.Json;

namespace OblaRo.App;

internal sealed class PosDeviceStatusDialog : PosModalView
{
	/// <summary>
	/// Cancelled and disposed in OnClosed, so an in-flight pinpad check is abandoned when the
	/// dialog closes.
	/// </summary>
	readonly CancellationTokenSource lifetime = new();
	readonly Func<CancellationToken, Task<OblaRo.Core.StationHealth>> pinpadHealth;
	readonly Action refresh;
	readonly PosButton reload;
	bool reading, closed;
	internal StartupHealthPanel Panel { get; } = new(true);

	internal PosDeviceStatusDialog(Action refresh,
		Func<CancellationToken, Task<OblaRo.Core.StationHealth>> pinpadHealth)
	{
		this.refresh = refresh;
		this.pinpadHealth = pinpadHealth;
		var root = new Grid { Padding = 24, RowSpacing = 14 };
		root.RowDefinitions.Add(new(GridLength.Auto)); root.RowDefinitions.Add(new(GridLength.Star));
		root.RowDefinitions.Add(new(GridLength.Auto));
		root.Add(PosTheme.Text("Device status", 26, "#F2F6FF", true));
		root.Add(new ScrollView { Content = Panel }, 0, 1);
		var actions = new Grid { ColumnSpacing = 12 };
		actions.ColumnDefinitions.Add(new(GridLength.Star)); actions.ColumnDefinitions.Add(new(GridLength.Star));
		reload = new PosButton("Refresh", "slate", "refresh", 18, () => _ = Refresh())
			{ HeightRequest = 52 };
		actions.Add(reload);
		actions.Add(new PosButton("Close", "slate", "cancel", 18, () => _ = DismissAsync())
			{ HeightRequest = 52 }, 1, 0);
		root.Add(actions, 0, 2);
		SetCard(root, 980, 680);
	}
	protected override void OnOpened() { _ = Refresh(); }
	async Task Refresh()
	{
		// Refresh can come from OnOpened and from the button, so the reading flag stops a second
		// check from starting while one is still awaited.
		if (reading || closed) return;
		reading = true; reload.IsEnabled = false;
		var requirement = new OblaRo.Core.StartupDeviceCheck("pinpad", "Pinpad", "card");
		// The panel shows a neutral "Checking" row first, so the previous result is never left on
		// screen during the wait.
		Panel.Set(requirement, new("Checking", "Reading the terminal connection; no payment is sent.",
			OblaRo.Core.StationHealthTone.Good));
		try {
			// The refresh callback runs before the pinpad query and inside the try, so its
			// exceptions also end in the "Not checked" row.
			refresh();
			var result = await pinpadHealth(lifetime.Token);
			if (!closed) Panel.Set(requirement, result);
		}
		catch (OperationCanceledException) {
			if (!closed) Panel.Set(requirement, new("No response",
				"The terminal status check timed out. Sales can continue.",
				OblaRo.Core.StationHealthTone.Warning));
		}
		catch {
			if (!closed) Panel.Set(requirement, new("Not checked",
				"Open Station / devices to check the terminal connection.",
				OblaRo.Core.StationHealthTone.Neutral));
		}
		finally {
			reading = false;
			// The button is only re-enabled while open, because after OnClosed the view is no
			// longer shown.
			if (!closed) reload.IsEnabled = true;
		}
	}
	protected override void OnClosed() { closed = true; lifetime.Cancel(); lifetime.Dispose(); }
}

internal sealed class PosDiagnosticsDialog : PosModalView
{
	readonly OblaRo.Core.ICommercialDeferredReceipts? receipts;
	readonly string? target;
	IDispatcherTimer? timer;
	readonly Label resources = PosTheme.Text("Measuring…", 18, "#F2F6FF", false);
	readonly Label events = PosTheme.Text("", 14, "#F2F6FF", false);
	/// <summary>
	/// Filled once from events.jsonl and cleared on close, so a dialog reopened later reads the
	/// file again.
	/// </summary>
	UiDiagnostics.Event[] history = Array.Empty<UiDiagnostics.Event>();
	bool busy, closed, historyLoaded;

	public PosDiagnosticsDialog(OblaRo.Core.ICommercialDeferredReceipts? receipts = null,
		string? target = null)
	{
		this.receipts = receipts;
		this.target = target;
		var root = new Grid { Padding = 22, RowSpacing = 12 };
		root.RowDefinitions.Add(new(GridLength.Auto)); root.RowDefinitions.Add(new(GridLength.Auto));
		root.RowDefinitions.Add(new(GridLength.Star)); root.RowDefinitions.Add(new(GridLength.Auto));
		root.Add(PosTheme.Text("POS health & events", 25, "#F2F6FF", true));
		root.Add(resources, 0, 1);
		root.Add(new ScrollView { Content = events }, 0, 2);
		root.Add(new PosButton("Close", "red", null, 18, () => _ = DismissAsync()), 0, 3);
		SetCard(root, 860, 650, false);
	}

	protected override void OnOpened()
	{
		_ = Refresh();
		timer = Dispatcher.CreateTimer();
		timer.Interval = TimeSpan.FromSeconds(5);
		timer.Tick += Tick;
		timer.Start();
	}

	protected override void OnClosed()
	{
		closed = true;
		// Unsubscribing Tick and dropping the timer stops five-second refreshes on a closed
		// dialog.
		if (timer is not null) { timer.Stop(); timer.Tick -= Tick; timer = null; }
		history = Array.Empty<UiDiagnostics.Event>();
	}

	void Tick(object? sender, EventArgs args) => _ = Refresh();

	async Task Refresh()
	{
		if (busy || closed) return;
		busy = true;
		try {
			var snapshot = UiDiagnostics.Latest;
			if (snapshot is not null)
				resources.Text = $"CPU {snapshot.CpuPercent:0.0}%   ·   Working memory {snapshot.WorkingMB:0} MB\n"
					+ $"Private {snapshot.PrivateMB:0} MB   ·   Managed {snapshot.ManagedMB:0} MB\n"
					+ $"UI response {snapshot.UiDelayMs:0} ms   ·   Handles {snapshot.Handles}   ·   Threads {snapshot.Threads}";
			if (!historyLoaded) {
				// File IO runs off the UI thread, and FileShare.ReadWrite | FileShare.Delete lets
				// the diagnostics writer keep appending to or replacing the file while it is read.
				var loaded = await Task.Run(() => {
					var path = Path.Combine(UiDiagnostics.Folder, "events.jsonl");
					if (!File.Exists(path)) return Array.Empty<UiDiagnostics.Event>();
					using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
					using var reader = new StreamReader(file);
					return UiDiagnostics.ReadEvents(reader);
				});
				// A close during the read leaves the loaded history unassigned and the flag false.
				if (closed) return;
				history = loaded;
				historyLoaded = true;
			}
			// Distinct drops events found in both the file and the in-memory list, as far as Event
			// equality matches them, and only the newest 40 by time are shown.
			var recent = history.Concat(UiDiagnostics.Recent()).Distinct().OrderByDescending(x => x.At).Take(40);
			events.Text = string.Join("\n\n", recent.Select(x => $"{x.At.ToLocalTime():MM/dd HH:mm:ss}  {x.Kind}"
				+ (x.Page is { } page ? $" · Page {page}" : "")
				+ (x.DurationMs is { } duration ? $" · {duration:0} ms" : "")
				+ (x.ErrorType is null ? "" : " · " + x.ErrorType)
				+ (x.HResult is null ? "" : " · " + x.HResult)));
			if (receipts is not null && target is not null) {
				// Posting events are fetched again on every tick, up to 100, and are placed above
				// the UI events.
				var postings = await Task.Run(() => receipts.ReadReceiptPostingEvents(target, 100));
				if (closed) return;
				var postingText = string.Join("\n\n", postings.Select(x => $"{x.At.ToLocalTime():MM/dd HH:mm:ss}  Invoice {x.Invoice} · {x.State}\n{x.Reason}"
					+ (x.Table.Length == 0 ? "" : $"\n{x.Table}.{x.Field}")));
				if (postingText.Length > 0) events.Text = postingText + "\n\n" + events.Text;
			}
			if (events.Text.Length == 0) events.Text = "No events recorded yet.";
		}
		catch { if (!closed) events.Text = "Events are temporarily unavailable."; }
		finally { busy = false; }
	}
}
