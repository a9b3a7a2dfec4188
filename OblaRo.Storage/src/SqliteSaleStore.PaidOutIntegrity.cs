/*
 * Recovers a verified original suspension into the current sale once per source. A key is hashed
 * from the upper-cased full path and the source hash, then looked up in the recovery table. A
 * match either returns the same sale's newer stored snapshot or throws. Otherwise the restored
 * snapshot gets the next revision and is saved together with the recovery row in one transaction.
 */
using System.Text.Json;

using OblaRo.Core;

namespace OblaRo.Storage;

// This partial class only adds monotonic unique ownership to the original
// verified suspend manifest. No destructive table operation is introduced.
public sealed partial class SqliteSaleStore
{
    public SaleSnapshot RecoverOriginalSuspension(SaleSnapshot current, OriginalSuspension source, bool suppressKitchen)
    {
        OriginalSuspensions.Validate(source);
        // Upper-casing the full path makes the same file map to one key whether it is reached by a
        // relative path or by different casing.
        var key = ContentHash(Path.GetFullPath(source.Path).ToUpperInvariant() + "\n" + source.Hash);
        using var db = Open(); using var tx = db.BeginTransaction();
        if (Scalar(db, tx, "SELECT sale_id FROM original_suspension_recovery WHERE source_key=$key",
            ("$key", key)) is string owner)
        {
            if (owner == current.Header.SaleId.ToString())
            {
                var existing = ReadActive(db, tx, owner);
                // Returns the stored sale only when it is already past the caller's revision, as
                // after a repeated call. An equal or older revision falls through to the conflict.
                if (existing.Header.Revision > current.Header.Revision)
                { tx.Commit(); return existing; }
            }
            throw new SaleConflictException("This original suspension has already been recovered in this application. Continue its existing sale or use Ticket to find its receipt.");
        }
        VerifyRevision(db, tx, current);
        var restored = OriginalSuspensions.Restore(current, source, suppressKitchen);
        // The checked block makes a revision at long.MaxValue throw instead of wrapping around.
        restored = restored with { Header = restored.Header with { Revision = checked(current.Header.Revision + 1L) } };
        var payload = JsonSerializer.Serialize(source);
        Execute(db, tx, "INSERT INTO original_suspension_recovery VALUES($key,$path,$hash,$sale,$time,$payload,$payloadHash)",
            ("$key", key), ("$path", source.Path), ("$hash", source.Hash), ("$sale", current.Header.SaleId.ToString()),
            ("$time", DateTimeOffset.UtcNow.ToString("O")), ("$payload", payload), ("$payloadHash", ContentHash(payload)));
        ApplySnapshot(db, tx, current, restored);
        tx.Commit();
        return restored;
    }
}
