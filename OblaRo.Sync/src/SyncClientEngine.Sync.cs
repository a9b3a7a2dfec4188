using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed partial class SyncClientEngine
{
	/// <summary>
	/// One legacy replication pass of an OFFLINE station: the LOGSQL records of the LOGSERVER
	/// database after the local LOGSERVER.RECNO position are applied to the local DB in order, one
	/// local transaction per batch that also advances RECNO, so a batch is applied exactly once. A
	/// record the destination cannot take is skipped under review evidence and still consumed.
	/// </summary>
	public async Task<SyncClientResult> SyncAsync(CancellationToken cancellation) {
		configuration.Validate();
		Directory.CreateDirectory(configuration.WorkingDirectory);
		// Only one pass per working directory runs at a time.
		using FileStream? lease = OpenLease(Path.Combine(configuration.WorkingDirectory, "sclient-catalog.lease"));
		if (lease is null) return new SyncClientResult(Math.Max(0, lastVerifiedSequence), 0, 0, "Another catalog pass is running.");
		diagnostics ??= new SyncDebugStore(Path.Combine(configuration.WorkingDirectory, "sync-debug.sqlite"));
		await modifierCompatibility.PrepareAsync(cancellation);
		int applied = 0, skipped = 0;
		long sequence;
		try {
			await using FbConnection local = SyncFirebird.Connection(configuration, "DB");
			await using FbConnection log = SyncFirebird.Connection(configuration, "LOGSERVER");
			await local.OpenAsync(cancellation);
			await log.OpenAsync(cancellation);
			while (true) {
				await using FbTransaction transaction = SyncFirebird.Transaction(local, true, "LOGSERVER");
				sequence = await SyncFirebird.MarkerAsync(local, transaction, cancellation);
				IReadOnlyList<SyncQueueChange> changes;
				await using (FbTransaction read = SyncFirebird.Transaction(log, false))
					changes = await ReadChangesAsync(log, read, sequence, BatchSize, cancellation);
				lastVerifiedSequence = sequence;
				lastQueueRead = DateTimeOffset.UtcNow;
				if (changes.Count == 0) { await transaction.RollbackAsync(cancellation); break; }
				bool restaurant = false;
				foreach (SyncQueueChange change in changes) {
					cancellation.ThrowIfCancellationRequested();
					queueId = change.Id;
					Notify(change.Id, "Applying", "Applying the server catalog queue.", applied + skipped, changes.Count);
					if (await ApplyAsync(local, transaction, change, cancellation)) applied++; else skipped++;
					restaurant |= change.Table is "SETUP" or "STATION";
				}
				sequence = changes[^1].Id;
				await using (FbCommand position = SyncFirebird.Command(local, transaction, "UPDATE LOGSERVER SET RECNO=@recno")) {
					position.Parameters.Add("@recno", FbDbType.BigInt).Value = sequence;
					if (await position.ExecuteNonQueryAsync(cancellation) != 1)
						throw new SyncReviewException("The local synchronization position is invalid or has more than one row.");
				}
				await transaction.CommitAsync(cancellation);
				lastVerifiedSequence = sequence;
				diagnostics.ReconcileCatalog("catalog:", sequence);
				if (restaurant) RestaurantConfigurationChanged?.Invoke();
				if (changes.Count < BatchSize) break;
			}
			await modifierCompatibility.RefreshAsync(lastVerifiedSequence, cancellation);
		} catch (SyncReviewException error) {
			Notify(lastVerifiedSequence, "Review", error.Message);
			return new SyncClientResult(Math.Max(0, lastVerifiedSequence), applied, 0, error.Message) { SkippedChanges = skipped, RequiresReview = true, LastTable = error.Table, LastField = error.Field, LastQueueId = queueId };
		} catch (FbException error) when (!cancellation.IsCancellationRequested) {
			Notify(lastVerifiedSequence, "Waiting for connection", "The catalog server is unavailable.");
			return new SyncClientResult(Math.Max(0, lastVerifiedSequence), applied, 0, "FIREBIRD_" + error.ErrorCode.ToString(CultureInfo.InvariantCulture)) { SkippedChanges = skipped, ConnectionUnavailable = true };
		}
		string message = applied + skipped == 0 ? "The local catalog is current." : $"{applied} catalog change(s) applied; {skipped} skipped for review.";
		Notify(lastVerifiedSequence, "Connected", message);
		return new SyncClientResult(lastVerifiedSequence, applied, 0, message) { SkippedChanges = skipped, LastTable = table, LastField = field, LastQueueId = queueId };
	}

	/// <summary>
	/// The newest LOGSQL record of the LOGSERVER database, 0 when the queue is empty: the sequence
	/// the server advertises to legacy stations.
	/// </summary>
	public static async Task<long> ServerSequenceAsync(SyncRuntimeConfiguration configuration, CancellationToken cancellation) {
		await using FbConnection log = SyncFirebird.Connection(configuration, "LOGSERVER");
		await log.OpenAsync(cancellation);
		await using FbTransaction read = SyncFirebird.Transaction(log, false);
		await using FbCommand command = SyncFirebird.Command(log, read, "SELECT COALESCE(MAX(ID),0) FROM LOGSQL");
		return Convert.ToInt64(await command.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Applies one record inside a savepoint. A record that is not valid for this destination is
	/// rolled back alone, preserved as skipped evidence and reported; false means skipped.
	/// </summary>
	private async Task<bool> ApplyAsync(FbConnection local, FbTransaction transaction, SyncQueueChange change, CancellationToken cancellation) {
		trace.Clear();
		diagnosticId = diagnostics!.Begin("catalog:" + change.Id.ToString(CultureInfo.InvariantCulture), "Catalog replication",
			change.Table.Length > 63 ? "" : change.Table, "sclient", configuration.Installation.Configuration.Station);
		using IDisposable scope = SyncTransactionTrace.Begin(trace.Add);
		SyncReviewException? rejected;
		try {
		rejected = await SyncReviewSavepoint.RunAsync(local, transaction, async () => {
			if (change.InvalidInstruction is { } invalid) throw new SyncReviewException(invalid) { QueueId = change.Id, Table = change.Table };
			await SyncSetupSchema.EnsureAsync(local, change.Table, change.Action, change.Xml, cancellation);
			IReadOnlyList<SyncColumn> schema = await SyncFirebird.ColumnsAsync(local, transaction, change.Table, cancellation);
			await using FbCommand command = SyncLegacyPayload.QueueCommand(local, transaction, change.Table, change.Action, change.Xml, schema);
			await command.ExecuteNonQueryAsync(cancellation);
			if (await SyncCatalogImages.DownloadAsync(configuration, local, change, cancellation) is { } image)
				await SyncCatalogImages.ApplyAsync(local, transaction, image, cancellation);
		}, error => {
			skipPending = true;
			try { diagnostics.PreserveSkipped("catalog:" + change.Id.ToString(CultureInfo.InvariantCulture), change); }
			catch (Exception exception) when (exception is PlatformNotSupportedException or System.Security.Cryptography.CryptographicException) { }
		}, cancellation);
		} catch (SyncOperationIgnoredException ignored) {
			// A final data failure leaves no statement effect; the record is consumed as ignored.
			SyncTransactionTrace.Record("Ignored", change.Table, ignored.Field, ignored.Reason);
			SaveDiagnostic("Ignored", ignored.Reason, ignored.Field);
			return false;
		}
		if (rejected is null) { SaveDiagnostic("Committed"); return true; }
		SyncTransactionTrace.Record("Skipped", change.Table, rejected.Field, rejected.Message);
		SaveDiagnostic("Skipped", "INVALID_INSTRUCTION", rejected.Field);
		skipPending = false;
		return false;
	}
}
