/*
 * Reads pending changes from the Firebird LOGSQL queue in ascending ID order after a given
 * sequence, limiting row count, per-row payload size and total payload per batch. The engine keeps
 * its current table, field and queue ID in shared fields that appear in progress reports. Progress
 * handlers and diagnostic saves are wrapped so their exceptions never interrupt syncing. OpenLease
 * takes an exclusive file handle, giving null when the file exists but cannot be opened.
 */
namespace OblaRo.Sync;

using System.Data;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using OblaRo.Storage;
using System.Data.Common;

public sealed record SyncClientResult(long AppliedSequence, int AppliedChanges, int UploadedFiles, string Message)
{
	public int SkippedChanges { get; init; }
	public bool RequiresReview { get; init; }
	public bool ConnectionUnavailable { get; init; }
	public string LastTable { get; init; } = "";
	public string LastField { get; init; } = "";
	public long? LastQueueId { get; init; }
}

public sealed record SyncClientProgress(long Sequence, string State, string Table, string Field, string Message, int Completed = 0, int Total = 0);

public sealed partial class SyncClientEngine
{
	public event Action<SyncClientProgress>? Progress;
	public event Action? RestaurantConfigurationChanged;
	private SyncRuntimeConfiguration configuration;
	private bool uploadLegacyFiles;
	private const int BatchSize = 25;
	private readonly SyncModifierExtraAddons modifierCompatibility;
	private string table = "";
	private string field = "";
	private long? queueId;
	private long lastVerifiedSequence = -1;
	private DateTimeOffset lastQueueRead;
	private SyncDebugStore? diagnostics;
	private long diagnosticId;
	private readonly List<SyncTraceEntry> trace = new();
	private bool skipPending;
	public SyncClientEngine(SyncRuntimeConfiguration configuration, bool uploadLegacyFiles = true) {
		this.configuration = configuration;
		this.uploadLegacyFiles = uploadLegacyFiles;
		modifierCompatibility = new SyncModifierExtraAddons(configuration);
	}
	/// <summary>
	/// Saves only after a diagnostic ID above zero has been set, and any exception from the store
	/// is discarded.
	/// </summary>
	private void SaveDiagnostic(string state, string code = "", string fieldName = "") {
		try {
			if (diagnosticId > 0) {
				diagnostics?.Save(diagnosticId, trace, state, code, fieldName);
			}
		} catch {
		}
	}

	internal static async Task<IReadOnlyList<SyncQueueChange>> ReadChangesAsync(FbConnection connection, FbTransaction? transaction, long sequence, int maximum, CancellationToken cancellation) {
		var rows = new List<SyncQueueChange>();
		// Fetches one row beyond maximum; that extra row still passes the ordering check but is
		// dropped by the final Take.
		await using FbCommand command = SyncFirebird.Command(connection, transaction, "SELECT FIRST " + (maximum + 1).ToString(CultureInfo.InvariantCulture) + " ID,SOURCE,SQL,OCTET_LENGTH(XML),XML FROM LOGSQL WHERE ID>@position ORDER BY ID");
		((DbParameter)command.Parameters.Add("@position", FbDbType.BigInt)).Value = sequence;
		await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
		long previous = sequence;
		int totalCharacters = 0;
		while (await reader.ReadAsync(cancellation)) {
			long current = Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture);
			// IDs must rise strictly from the starting sequence, so a repeated or backward ID
			// anywhere in the batch aborts the read.
			if (current <= previous) throw new SyncReviewException("The server queue contains an invalid or duplicated sequence.");
			string instruction = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim().ToUpperInvariant();
			// A payload above 2097152 bytes is not loaded; the row is kept with an empty payload
			// and an InvalidInstruction message.
			bool tooLarge = !reader.IsDBNull(3) && Convert.ToInt64(reader.GetValue(3), CultureInfo.InvariantCulture) > 2097152;
			string serialized = tooLarge || reader.IsDBNull(4) ? "" : reader.GetString(4);
			// The first row is always accepted; later ones stop the batch at the
			// 16777216-character total, e.g. 16,500,000 held plus a 400,000-character row.
			if ((long)totalCharacters + serialized.Length > 16777216 && rows.Count > 0) break;
			totalCharacters += serialized.Length;
			rows.Add(new SyncQueueChange(current, instruction, reader.IsDBNull(2) ? "" : reader.GetString(2).Trim().ToUpperInvariant(), serialized) { InvalidInstruction = tooLarge ? "Operation ignored: the complete queued instruction exceeds the supported size." : null });
			previous = current;
		}
		return rows.Take(maximum).ToArray();
	}

	private static FileStream? OpenLease(string path) {
		try {
			return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
		} catch (IOException) when (File.Exists(path)) {
			return null;
		}
	}

	private void Notify(long sequence, string state, string message, int completed = 0, int total = 0) {
		bool queued = state == "Applying" || state == "Review";
		ProgressSafe(new SyncClientProgress(queued ? queueId.GetValueOrDefault(sequence) : sequence, state, table, field, message, completed, total));
	}

	private void ProgressSafe(SyncClientProgress progress) {
		table = progress.Table;
		field = progress.Field;
		// Each handler is invoked separately so one throwing subscriber does not stop the rest.
		foreach (Delegate handler in Progress?.GetInvocationList() ?? Array.Empty<Delegate>()) {
			try {
				((Action<SyncClientProgress>)handler).Invoke(progress);
			} catch {
			}
		}
	}
}
