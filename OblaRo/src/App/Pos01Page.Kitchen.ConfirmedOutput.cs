using OblaRo.Core;
using OblaRo.Connection;
using OblaRo.DatabaseUpgrade;
using OblaRo.Storage;
using OblaRo.Sync;
using OblaRo.Wpf;
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
#if WINDOWS
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Printing.PrintSupport;
using PrintTaskOptions = Windows.Graphics.Printing.PrintTaskOptions;
#endif
namespace OblaRo.App;
public sealed partial class Pos01Page
{
	/// <summary>
	/// Sends one kitchen route's ticket at most once and returns "Completed", "Review", "Pending"
	/// or an outcome from PaidSaleDiagnostics; failures are recorded rather than thrown.
	/// </summary>
	private async Task<string> OutputConfirmedKitchen(OblaRo.Core.CommercialSalePosting posting, KitchenRoute route, SqliteSaleStore? outputStore, bool background)
	{
		// Events go to the caller's store when one is given, otherwise to the page store.
		var disk = outputStore ?? store;
		var recovering = false;
		try
		{
			// An output already recorded for this posting is never sent again; an ambiguous one is
			// only logged for review.
			var state = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId, KitchenRoutes.Channel(route)));
			if (state is not null)
				return
				state.State == ReceiptOutputState.Started
				? RecordPaidSaleEvent(posting, KitchenRoutes.Caption(route), new InvalidOperationException("A prior kitchen output has no durable acknowledgement; it was not sent again."), "Review", disk) ? "Review" : "Pending"
				: "Completed";
			// A route with no lines still claims its output so later retries see it as done.
			var routeHasLines = KitchenTicket.Lines(posting.Sale.Snapshot, route).Count > 0;
			// One 20-second budget covers target preparation and printing together.
			using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
			var target = routeHasLines ? await PrepareKitchenTarget(stationNumber, route, timeout.Token, background) : null;
			var device = target?.Device;
			var productionImage = routeHasLines ? KitchenPaper.Build(posting.Sale.Snapshot, posting.Receipt, device, route) : null;
			var queued = await Task.Run(() => disk.IsCommercialSaleQueued(posting.SaleId) || disk.HasDeferredReceipt(posting.SaleId));
			var deferredDetails = await Task.Run(() => disk.HasDeferredDetails(posting.SaleId));
			var plan = OblaRo.Core.ReceiptOutputs.Create(posting, device, routeHasLines, false, productionImage, queued, deferredDetails) with { Channel = KitchenRoutes.Channel(route) };
			// The claim must succeed before printing; losing it means another attempt already owns
			// this output.
			if (!await Task.Run(() => disk.TryBeginReceiptOutput(plan)))
			{
				var existing = await Task.Run(() => disk.ReadReceiptOutput(posting.SaleId, KitchenRoutes.Channel(route)));
				if (existing is null) throw new InvalidOperationException("The kitchen output claim could not be verified.");
				return existing.State == ReceiptOutputState.Started
					? RecordPaidSaleEvent(posting, KitchenRoutes.Caption(route), new InvalidOperationException("An existing kitchen output claim remains unconfirmed; no additional command was sent."), "Review", disk) ? "Review" : "Pending"
					: "Completed";
			}
			if (!routeHasLines) return "Completed";
			// From here a failure may follow a command the printer received, so the outcome is
			// judged as uncertain.
			recovering = true;
			var job = await KitchenEthernetPrinter.SendAsync(target!, $"OblaRo {KitchenRoutes.Caption(route)} {plan.Invoice}", plan.Bytes, timeout.Token, null).WaitAsync(timeout.Token);
			await Task.Run(() => disk.ConfirmReceiptOutput(plan, job));
			return "Completed";
		}
		catch (Exception failure)
		{
			var outcome = PaidSaleDiagnostics.OutputOutcome(failure, recovering);
			return RecordPaidSaleEvent(posting, KitchenRoutes.Caption(route), failure, outcome, disk) ? outcome : "Pending";
		}
	}
}
