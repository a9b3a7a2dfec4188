/*
 * Self-check routines for the POS page, run against synthetic data. The first part builds a
 * standalone station status panel, pushes made-up health states into it, and checks tile colours,
 * click explanations and icon reuse. The scenario class opens the Cash payment panel on a page and
 * exercises four things: opening it, payment-history scrolling, refund validation and quick-amount
 * answers. Callers must fill in the scenario fields (page, sale snapshots, store, gateway, rates,
 * persisted JSON, scope) first. Each Check method brackets its work with BeginStepAsync and
 * FinishStepAsync, and restores the page's editing flag and code focus in a finally block.
 */
using OblaRo.Connection;
using OblaRo.Core;
using OblaRo.Storage;
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using System.IO.Compression;
namespace OblaRo.App;

public sealed partial class Pos01Page : ModalHostPage
{
	sealed partial class UiCheckRun
	{
		/// <summary>
		/// Appends one memory sample tagged with the stage name. It records working set, private
		/// bytes, managed heap and handle count, timestamped in UTC.
		/// </summary>
		internal void RecordSample(string stage)
		{
			using var process = System.Diagnostics.Process.GetCurrentProcess();
			// Refresh discards any process information cached on this object, so the counters
			// describe the moment of sampling. GetTotalMemory(false) reads the heap without
			// forcing a collection.
			process.Refresh();
			samples.Add(new { stage, at = System.DateTimeOffset.UtcNow, process.WorkingSet64, process.PrivateMemorySize64,
				managed = System.GC.GetTotalMemory(false), process.HandleCount });
		}

		/// <summary>
		/// Drives an isolated status panel through every listed tone/status pair on every tile. It
		/// then checks that re-setting a tile with the same colour keeps its icon, and that a
		/// combined printer/display tile stays non-green until both devices are healthy.
		/// </summary>
		internal void CheckStationStatusIcons()
		{
			var clicks = new System.Collections.Generic.List<(string Title, string Detail)>();
			// The callback records each (title, detail) a tile click reports, so clicks can be
			// counted and inspected. This panel passes false as its last argument, unlike the
			// combined panel below.
			var status = new PosStationStatusPanel(1, (title, detail) => clicks.Add((title, detail)), null, false);
			Check(status.StatusButtons.Count == 6 && status.StatusTiles.Count == 6 &&
				!Descendants(status).OfType<Label>().Any(label => label.IsVisible), "Isolated device status presents exactly six icons without visible labels");
			(StationHealthTone Tone, string Status, string Expected)[] states =
			{
				(StationHealthTone.Ready, "Ready", "#00A651"),
				(StationHealthTone.Attention, "Needs attention", "#F2C94C"),
				(StationHealthTone.Unavailable, "Unavailable", "#D62828"),
				(StationHealthTone.Unavailable, "No paper", "#F2C94C"),
				(StationHealthTone.Unknown, "Checking", "#F2C94C"),
				(StationHealthTone.Pending, "Checking", "#F2C94C")
			};
			// Tile positions map to device slots with slot 3 skipped, so position 3 is device 4
			// and position 5 is device 6. The expected colours come from status text as well as
			// tone: Unavailable with "No paper" expects #F2C94C rather than red.
			int[] deviceIndexes = { 0, 1, 2, 4, 5, 6 };
			// Six states across six tiles gives 36 passes, and statusIconChecks grows by 36 per
			// call.
			foreach (var state in states) for (int position = 0; position < deviceIndexes.Length; position++)
			{
				int deviceIndex = deviceIndexes[position];
				string detail = "Synthetic device " + deviceIndex + " explanation " + state.Tone;
				var health = new StationHealth(state.Status, detail, state.Tone);
				status.Set(deviceIndex, health);
				var expected = Color.FromArgb(state.Expected);
				// Both the static colour function and the rendered tile background must match, so
				// a tile that ignores the computed colour still fails.
				Check(PosStationStatusPanel.StatusColor(health).Equals(expected) &&
					status.StatusTiles[position].BackgroundColor.Equals(expected), "Device icon applies the correct health color " + deviceIndex + "/" + state.Tone + "/" + state.Status);
				// Snapshotting the count proves a single click raises exactly one callback, and
				// that its detail carries both the status text and the synthetic explanation.
				int clickCount = clicks.Count;
				((IButtonController)status.StatusButtons[position]).SendClicked();
				Check(clicks.Count == clickCount + 1 && !string.IsNullOrWhiteSpace(clicks[^1].Title) &&
					clicks[^1].Detail.Contains(state.Status, StringComparison.Ordinal) &&
					clicks[^1].Detail.Contains(detail, StringComparison.Ordinal), "Device icon click explains its saved state including healthy devices " + deviceIndex + "/" + state.Tone + "/" + state.Status);
				statusIconChecks++;
			}
			// After the first loop every tile last received Pending/"Checking", which is amber.
			// Setting Pending/"Checking" again changes only the explanation, so the colour is
			// unchanged.
			for (int deviceIndex = 0; deviceIndex < deviceIndexes.Length; deviceIndex++)
			{
				// Single throws unless each tile holds exactly one Image.
				var icon = Descendants(status.StatusTiles[deviceIndex]).OfType<Image>().Single();
				var pixels = icon.Source;
				var updatedDetail = "Updated explanation without a color change " + deviceIndexes[deviceIndex];
				status.Set(deviceIndexes[deviceIndex], new StationHealth("Checking", updatedDetail, StationHealthTone.Pending));
				// Reference equality on Source shows the icon was not rebuilt. The accessibility
				// description must still pick up the new detail text.
				Check(pixels is not null && ReferenceEquals(icon.Source, pixels) &&
					status.StatusButtons[deviceIndex].GetValue(SemanticProperties.DescriptionProperty) is string description &&
					description.Contains(updatedDetail, StringComparison.Ordinal),
					"Health detail refresh preserves the existing icon source and updates its explanation " + deviceIndexes[deviceIndex]);
			}
			var combinedClicks = new System.Collections.Generic.List<(string Title, string Detail)>();
			// This panel passes true, so tile 2 reflects device slots 2 and 3 together. Slot 2 is
			// fixed at Ready and only slot 3 varies.
			var combined = new PosStationStatusPanel(1, (title, detail) => combinedClicks.Add((title, detail)), null, true);
			combined.Set(2, new StationHealth("Ready", "Synthetic printer ready explanation", StationHealthTone.Ready));
			foreach (var display in new[] {
				(Tone: StationHealthTone.Unknown, Status: "Checking", Expected: "#F2C94C"),
				(Tone: StationHealthTone.Unavailable, Status: "Unavailable", Expected: "#D62828"),
				(Tone: StationHealthTone.Ready, Status: "Active", Expected: "#00A651")
			})
			{
				string detail = "Synthetic display explanation " + display.Status;
				// With the printer Ready, the tile follows the display: Unknown gives amber,
				// Unavailable gives red, and only Ready/"Active" gives green.
				combined.Set(3, new StationHealth(display.Status, detail, display.Tone));
				Check(combined.StatusTiles[2].BackgroundColor.Equals(Color.FromArgb(display.Expected)),
					"Combined printer/display icon does not report green until both devices are healthy: " + display.Status);
				int clickCount = combinedClicks.Count;
				((IButtonController)combined.StatusButtons[2]).SendClicked();
				// A click on the combined tile must explain both devices. The detail needs the
				// printer's Ready status and text as well as the display's current status and
				// text.
				Check(combinedClicks.Count == clickCount + 1 && !string.IsNullOrWhiteSpace(combinedClicks[^1].Title) &&
					combinedClicks[^1].Detail.Contains("Ready", StringComparison.Ordinal) &&
					combinedClicks[^1].Detail.Contains("Synthetic printer ready explanation", StringComparison.Ordinal) &&
					combinedClicks[^1].Detail.Contains(display.Status, StringComparison.Ordinal) &&
					combinedClicks[^1].Detail.Contains(detail, StringComparison.Ordinal),
					"Combined printer/display click explains both device states including healthy devices: " + display.Status);
			}
		}
	}

	/// <summary>
	/// Pairs the running check suite with a size tuple for one scenario.
	/// </summary>
	sealed class ScenarioScope
	{
		public (int, int) size;
		public UiCheckRun run;
	}

	sealed partial class CashPanelScenario
	{
		public Pos01Page page;
		public string label;
		/// <summary>
		/// beforePayment seeds the synthetic payment history. sale is what page.session.Current
		/// must still equal after each cancelled or isolated dialog.
		/// </summary>
		public SaleSnapshot beforePayment, sale;
		public SqliteSaleStore disk;
		public FirebirdSaleGateway gateway;
		public TaxRates rates;
		/// <summary>
		/// JSON of the stored commercial sale, taken earlier. Later reloads are serialized and
		/// compared to it to prove nothing was written.
		/// </summary>
		public string persisted;
		public CartSession payment;
		/// <summary>
		/// Expected value of the separate payment session, checked again after the history test.
		/// </summary>
		public SaleSnapshot afterPayment;
		public ScenarioScope scope;
		public Func<bool> readyCheck;
		public Func<bool> idleCheck;

		/// <summary>
		/// Points the suite owner at this scenario's page, so later steps act on it.
		/// </summary>
		internal void AttachPage()
		{
			scope.run.suite.owner.Page = page;
		}

		/// <summary>
		/// Idle means no edit is in progress and no modal is open; the two methods below apply the
		/// same test.
		/// </summary>
		internal bool IsMainIdle()
		{
			return !page.editing && !page.IsModalOpen;
		}

		internal bool IsMainIdleAgain()
		{
			return !page.editing && !page.IsModalOpen;
		}

		internal bool IsMainIdleAtEnd()
		{
			return !page.editing && !page.IsModalOpen;
		}

		internal bool IsChoiceDialogOpen()
		{
			return page.ActiveDialog is PosChoiceDialog;
		}

		/// <summary>
		/// Focuses the code entry if it exists, then taps the one "Cash" button on the right panel.
		/// Single throws if there is not exactly one. Returns the loaded dialog after edits settle.
		/// </summary>
		internal async Task<PaymentEntryDialog> OpenCashPanelAsync()
		{
			page.codeEntry?.Focus();
			TapAppButton(Descendants(page.normalRight).OfType<GlossyButton>().Single(x => x.Caption == "Cash"));
			var dialog = await WaitForPaymentPanelAsync();
			await CompleteEditAsync(page);
			return dialog;
		}

		internal async Task<PaymentEntryDialog> WaitForPaymentPanelAsync()
		{
			await WaitAsync(() => page.ActiveDialog is PaymentEntryDialog dialog && dialog.IsLoaded, "Payment panel load");
			// The cast relies on the wait above having seen a loaded PaymentEntryDialog.
			return (PaymentEntryDialog)page.ActiveDialog!;
		}

		/// <summary>
		/// Compares current card and keypad bounds with those captured before typing or deleting.
		/// </summary>
		internal void CheckCashPanelFixed(CashPanelLayout body, Rect beforeCard, Rect beforeKeys, string phase)
		{
			scope.run.Check(Same(beforeCard, Bound(body.Card)) && Same(beforeKeys, Bound(body.Keys)),
				"Cash card and keypad remain fixed while typing or deleting " + label + "/" + phase);
		}

		/// <summary>
		/// Shows a Cash panel over a sale with four prior payments. It checks the history viewport
		/// size, amount alignment and scrolling, then cancels and confirms no saved state changed.
		/// </summary>
		internal async Task CheckPaymentHistoryScrollAsync()
		{
			await scope.run.suite.BeginStepAsync(label + "/four-payment-history-scroll");
			SaleSnapshot layoutSale = beforePayment;
			// Tenders 10, 20, 5 and 15 (50 total) go onto a local snapshot that is only handed to
			// the dialog as its summary.
			foreach (decimal acceptedAmount in new[] { 10m, 20m, 5m, 15m })
				layoutSale = TenderCheckout.AcceptManual(layoutSale, Guid.NewGuid(), TenderKind.Cash, acceptedAmount, DateTimeOffset.UtcNow);
			// editing stays true while the modal is up, so the idle predicates report busy. The
			// finally block resets it even if a check or wait throws.
			page.editing = true;
			try
			{
				var dialog = new PaymentEntryDialog(TenderKind.Cash, 60m, saleSummary: layoutSale, skipConfirmation: true);
				// The show task is kept unawaited until Cancel, because it completes only when the
				// panel closes.
				var showing = page.ShowCashPanelAsync(dialog);
				await WaitForPaymentPanelAsync();
				await CompleteEditAsync(page);
				var body = Descendants(dialog).OfType<CashPanelLayout>().Single();
				var beforeCard = Bound(body.Card);
				var beforeKeys = Bound(body.Keys);
				var history = body.PaymentHistory;
				var historyRect = Bound(history);
				// Labels starting with '$' inside the history are the prior payment amounts. They
				// must appear in tender order as $10.00, $20.00, $5.00, $15.00.
				var authorityLabels = Descendants(history).OfType<Label>().Where(label => label.Text?.StartsWith('$') == true).ToArray();
				// The viewport height is 48 scaled by VisualScale, within 2 pixels; at scale 1.5
				// it must be 72 ± 2.
				scope.run.Check(history.IsVisible && history.VerticalScrollBarVisibility == ScrollBarVisibility.Always &&
					Math.Abs(historyRect.Height - 48.0 * body.VisualScale) <= 2.0 && history.Content is VerticalStackLayout contentRows &&
					contentRows.Padding == new Thickness(0) && authorityLabels.Select(label => label.Text).SequenceEqual(new[] { "$10.00", "$20.00", "$5.00", "$15.00" }),
					"Four prior payments use a fixed 48-pixel scaled viewport and visible scrollbar " + label);
				verify(dialog, "four-payment-history");
				var amountRight = Bound(body.Due).Right;
				// Writes the container, amount-column edge and label bounds to the suite folder
				// for later inspection.
				File.WriteAllText(Path.Combine(scope.run.suite.folder, "cash-panel-history-bounds.json"),
					System.Text.Json.JsonSerializer.Serialize(new { name = label, container = historyRect, amountRight,
						labels = authorityLabels.Select(value => new { value.Text, Bounds = Bound(value) }).ToArray() }, scope.run.json));
				// Each prior amount's right edge may sit at most 2 pixels past the Due value's
				// right edge, keeping the amounts in one column.
				scope.run.Check(authorityLabels.All(value => Bound(value).Right <= amountRight + 2.0),
					"Prior payment amounts align with Total Balance and Received values " + label);
				// Scrolling by the full content height targets the bottom. The wait below only
				// requires that some scrolling happened.
				await history.ScrollToAsync(0, history.Content.Height, false);
				await CompleteEditAsync(page);
				await WaitAsync(() => history.ScrollY > 0, "Prior payment history scroll");
				var lastPayment = authorityLabels[^1];
				var lastRect = Bound(lastPayment);
				var viewport = Bound(history);
				// The last amount must lie inside the viewport, within a 2-pixel tolerance at
				// either edge.
				scope.run.Check(lastRect.Top >= viewport.Top - 2.0 && lastRect.Bottom <= viewport.Bottom + 2.0,
					"Scrolling prior payments reveals the final saved amount " + label);
				scope.run.Check(Math.Abs(Bound(body.Card).Height - beforeCard.Height) <= 2.0 && Math.Abs(Bound(body.Keys).Top - beforeKeys.Top) <= 2.0,
					"Scrolling payment history keeps the Cash panel height and keypad position " + label);
				var scrollMetrics = new { name = label, labels = authorityLabels.Length,
					visualScale = body.VisualScale, container = viewport.Height,
					content = history.Content.Height, scrollY = history.ScrollY,
					amountRight, bottomValueRight = lastRect.Right,
					VerticalScrollBarVisibility = history.VerticalScrollBarVisibility.ToString() };
				scope.run.historyScrollMetrics.Add(scrollMetrics);
				TapAppButton(body.Cancel);
				// WaitAsync throws a TimeoutException if the panel has not closed within five
				// seconds.
				await showing.WaitAsync(TimeSpan.FromSeconds(5));
				var answer = await dialog.Answer;
				// Cancel yields a null answer. The page session, the reloaded stored sale and the
				// separate payment session must all match their earlier values.
				scope.run.Check(answer is null && page.session.Current == sale && JsonSerializer.Serialize(disk.LoadCommercialSale(gateway.TargetId, 1, 1, rates)) == persisted && payment.Current == afterPayment,
					"Scrollable history is isolated and cancellation preserves both saved sales " + label);
			}
			finally
			{
				page.editing = false;
				page.FocusCode();
			}
			await FinishStepAsync("four-payment-history-cancelled", "Scrollable history restores Main input and scale " + label);
		}

		/// <summary>
		/// Opens a Cash panel with a negative due, which puts it in refund mode. It enters an
		/// amount above the 44 refund balance and confirms the panel stays open with an error
		/// message, then cancels.
		/// </summary>
		internal async Task CheckRefundValidationAsync()
		{
			await scope.run.suite.BeginStepAsync("isolated-refund-validation");
			page.editing = true;
			try
			{
				var dialog = new PaymentEntryDialog(TenderKind.Cash, -44m, skipConfirmation: true);
				var showing = page.ShowCashPanelAsync(dialog);
				await WaitForPaymentPanelAsync();
				await CompleteEditAsync(page);
				var body = Descendants(dialog).OfType<CashPanelLayout>().Single();
				scope.run.Check(body.DueCaption.Text == "Refund balance" && body.AmountCaption.Text == "Refunded" && body.ShowBalance &&
					!body.Information.IsVisible && string.IsNullOrEmpty(body.Information.Text),
					"Refund Cash starts with aligned refund captions and no redundant instructions");
				// Whatever decimal placement the keypad applies, the digits 5000 exceed the 44
				// balance.
				foreach (char digit in "5000")
					TapAppButton(Descendants(body.Keys).OfType<GlossyButton>().Single(x => x.Caption == digit.ToString()));
				TapAppButton(body.Enter);
				await CompleteEditAsync(page);
				// End must be rejected: the answer task is still pending, the information text is
				// shown, and the same dialog stays active.
				scope.run.Check(!dialog.Answer.IsCompleted && body.Information.IsVisible && !string.IsNullOrWhiteSpace(body.Information.Text) &&
					page.ActiveDialog == dialog, "Refund Cash validation remains visible when entered amount exceeds the refund balance");
				TapAppButton(body.Cancel);
				await showing.WaitAsync(TimeSpan.FromSeconds(5));
				var answer = await dialog.Answer;
				scope.run.Check(answer is null && page.session.Current == sale && JsonSerializer.Serialize(disk.LoadCommercialSale(gateway.TargetId, 1, 1, rates)) == persisted,
					"Refund feedback fixture cancels without accepting or persisting a payment");
			}
			finally
			{
				page.editing = false;
				page.FocusCode();
			}
			await FinishStepAsync("refund-feedback-cancelled", "Refund feedback restores Main input and scale");
		}

		/// <summary>
		/// Answers a Cash panel without committing anything. An index of 0 or more taps that
		/// quick-amount button, -1 types 717 on the keypad, and -2 leaves the amount empty so End
		/// takes the due.
		/// </summary>
		internal async Task CheckCashAnswerAsync(string name, decimal due, int index, decimal expected)
		{
			await scope.run.suite.BeginStepAsync("isolated-cash-answer/" + name);
			var before = page.session.Current;
			var registerBefore = disk.ReadCommercialRegister();
			page.editing = true;
			try
			{
				var dialog = new PaymentEntryDialog(TenderKind.Cash, due, skipConfirmation: true);
				var showing = page.ShowCashPanelAsync(dialog);
				await WaitForPaymentPanelAsync();
				await CompleteEditAsync(page);
				var body = Descendants(dialog).OfType<CashPanelLayout>().Single();
				// Index checks are skipped for negative indexes, since no quick button is tapped.
				scope.run.Check(body.QuickAmountButtons.Count == 5 && body.QuickAmountButtons.All(button => button.Caption != "Exact") && (index < 0 || body.QuickAmountButtons[index].IsEnabled),
					"Isolated Cash answer exposes five suggestions without an Exact button " + name);
				// For the maximum-empty case every suggestion must be disabled, and the empty
				// field shows $999999.99 as its placeholder.
				if (name == "maximum-empty")
				{
					scope.run.Check(body.QuickAmountButtons.All(button => !button.IsEnabled) &&
						string.IsNullOrEmpty(body.Amount.Text) && body.Amount.Placeholder == "$999999.99",
						"All five Cash suggestions above $999999.99 are disabled while empty End accepts the due amount");
				}
				if (index >= 0) TapAppButton(body.QuickAmountButtons[index]);
				else if (index == -1) foreach (char digit in "717")
					TapAppButton(Descendants(body.Keys).OfType<GlossyButton>().Single(x => x.Caption == digit.ToString()));
				// Non-empty cases must display the expected decimal in invariant two-place form;
				// for example, 7.17 must read "$7.17".
				scope.run.Check((index == -2 ? string.IsNullOrEmpty(body.Amount.Text) : body.Amount.Text == "$" + expected.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) &&
					!dialog.Answer.IsCompleted && page.ActiveDialog == dialog,
					"Isolated Cash selection retains its complete decimal until End " + name);
				TapAppButton(body.Enter);
				await showing.WaitAsync(TimeSpan.FromSeconds(5));
				var answer = await dialog.Answer;
				scope.run.Check(answer == expected, "Cash End returns the exact selected decimal " + name);
				// Closing with an answer must leave the session, the stored sale and the register
				// unchanged, with no receipt stored for the sale.
				scope.run.Check(page.session.Current == before &&
					JsonSerializer.Serialize(disk.LoadCommercialSale(gateway.TargetId, 1, 1, rates)) == persisted &&
					disk.ReadCommercialRegister() == registerBefore && disk.ReadCommercialReceipt(sale.Header.SaleId) is null,
					"Isolated Cash answer never accepts or persists a commercial payment " + name);
			}
			finally
			{
				page.editing = false;
				page.FocusCode();
			}
			await FinishStepAsync("isolated-answer-" + name, "Isolated Cash answer restores Main input and scale " + name);
		}
	}
}
