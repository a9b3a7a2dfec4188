/*
 * Applies a centrally delivered restaurant floor configuration (areas, tables and a gratuity tax
 * mask) to one station's SQLite tables, keeps the gratuity tax mask behind an expected-value
 * check, and checks and performs the cancellation of a check that is split by Guest.
 * ApplyRestaurantCentral compares the stored revision and payload hash, rejects any delivery that
 * drops known area or table ids or deletes floor elements still in use, and then rewrites the rows
 * in one transaction. GetRestaurantGuestCancelReadiness runs the verification and planning steps
 * that CancelRestaurantGuestChecks depends on and turns their failures into a reason string.
 * CancelRestaurantGuestChecks then marks each Guest check Cancelled and puts the restored order
 * back in Editing.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;
using Microsoft.Data.Sqlite;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal, ICatalogItemJournal, ICommercialCloseoutOutbox,
    ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore, IRegisterJournalReader,
    ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader, INamedOrderStore, ILocalCashOutStore,
    ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails,
    ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers, INamedKitchenOrderStore
    , ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore
    , IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore
    , ICommercialSaleOutbox
{
    /// <summary>
    /// Returns false for a replay of the revision already stored with the same hash, returns true
    /// after applying a new revision, and throws SaleConflictException on any mismatch.
    /// </summary>
    public bool ApplyRestaurantCentral(int station, string expectedRevision, string payloadHex, string payloadHash)
    {
        if (station is < 1 or > 99) throw new ArgumentException("Invalid original station.");
        // The document is parsed before the database is opened, so a malformed payload fails
        // without touching storage.
        var document = RestaurantCentralConfiguration.Read(payloadHex, payloadHash);
        using var c = Open();
        InitializeRestaurantCentral(c);
        using var tx = c.BeginTransaction();
        // A station with no stored configuration reads as an empty revision, so its first delivery
        // must pass an empty expectedRevision.
        string current = Scalar(c, tx, "SELECT revision FROM restaurant_central_state WHERE station=$s",
            ("$s", station)) as string ?? "";
        string hash = Scalar(c, tx, "SELECT payload_hash FROM restaurant_central_state WHERE station=$s",
            ("$s", station)) as string ?? "";
        // Same revision with a matching hash (case-insensitive) is an idempotent no-op; the same
        // revision with a different hash is a conflict.
        if (current == document.Revision)
        {
            if (!string.Equals(hash, payloadHash, StringComparison.OrdinalIgnoreCase))
                throw new SaleConflictException("The original configuration revision changed its body.");
            return false;
        }
        // Compare-and-set: if the stored revision is "r5", the caller sent expected "r5" and the
        // document is "r6", the apply continues; any other stored value means a newer local
        // change.
        if (current != expectedRevision)
            throw new SaleConflictException("The local configuration changed during background delivery.");
        // Only an existing configuration is re-read, and a new document must keep its organization
        // and store ids.
        if (current.Length > 0)
        {
            var local = RestaurantCentralConfiguration.Read(
                Scalar(c, tx, "SELECT payload_hex FROM restaurant_central_state WHERE station=$s", ("$s", station)) as string ?? "", hash);
            if (local.OrganizationId != document.OrganizationId || local.StoreId != document.StoreId)
                throw new SaleConflictException("The original restaurant store binding is retained.");
        }

        // Current rows are loaded to detect renames and to require that every known id is still
        // present.
        var oldAreas = new Dictionary<string, RestaurantArea>(StringComparer.Ordinal);
        using (var command = Command(c, tx, "SELECT area_id,name FROM restaurant_area WHERE station=$s", ("$s", station)))
        using (var reader = command.ExecuteReader()) while (reader.Read()) oldAreas.Add(reader.GetString(0), new RestaurantArea(reader.GetString(0), reader.GetString(1)));
        var oldTables = new Dictionary<string, RestaurantTable>(StringComparer.Ordinal);
        using (var command = Command(c, tx, "SELECT table_id,area_id,name,seats FROM restaurant_table WHERE station=$s", ("$s", station)))
        using (var reader = command.ExecuteReader()) while (reader.Read()) oldTables.Add(reader.GetString(0), new RestaurantTable(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        var areaIds = document.Areas.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var tableIds = document.Tables.Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        // Each stored area and table id must appear in the document, either live or flagged
        // Deleted; simply omitting one is a conflict.
        if (oldAreas.Keys.Any(x => !areaIds.Contains(x)) || oldTables.Keys.Any(x => !tableIds.Contains(x)))
            throw new SaleConflictException("The central floor does not retain this station's original area/table identities.");
        var upsertAreas = document.Areas.Where(x => !x.Deleted).ToArray();
        var upsertTables = document.Tables.Where(x => !x.Deleted).ToArray();
        var deletedAreas = document.Areas.Where(x => x.Deleted).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        var deletedTables = document.Tables.Where(x => x.Deleted).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
        // Saved checks that sit on a deleted table, or on a table in a deleted area, block the
        // whole update.
        RequireNoSavedRestaurantChecks(c, tx, station, x => deletedTables.Contains(x.TableId) || deletedAreas.Contains(x.AreaId));
        // The station's open sale header is checked the same way, because its table is not among
        // the saved checks.
        string? currentSale = Scalar(c, tx, "SELECT payload FROM sale_header WHERE station=$s", ("$s", station)) as string;
        if (currentSale is not null)
        {
            var currentRestaurant = (JsonSerializer.Deserialize<SaleHeader>(currentSale) ?? throw new InvalidDataException("Invalid current check.")).Restaurant;
            if (currentRestaurant is not null && (deletedTables.Contains(currentRestaurant.TableId) || deletedAreas.Contains(currentRestaurant.AreaId)))
                throw new SaleConflictException("An occupied table remains on its last valid floor until its current check is finished.");
        }
        // Renamed tables first get a unique placeholder name. No row keeps its old name while
        // another row is upserted to it, so swapping T1 and T2 passes through two distinct
        // placeholders.
        foreach (var table in upsertTables.Where(x => oldTables.TryGetValue(x.Id, out var old) && old.Name != x.Name))
            Execute(c, tx, "UPDATE restaurant_table SET name=$n WHERE station=$s AND table_id=$id",
                ("$n", $"@central-{Guid.NewGuid():N}"), ("$s", station), ("$id", table.Id));
        // Renamed areas get the same placeholder treatment before the area upserts.
        foreach (var area in upsertAreas.Where(x => oldAreas.TryGetValue(x.Id, out var old) && old.Name != x.Name))
            Execute(c, tx, "UPDATE restaurant_area SET name=$n WHERE station=$s AND area_id=$id",
                ("$n", $"@central-{Guid.NewGuid():N}"), ("$s", station), ("$id", area.Id));
        // Deleted areas that still exist are also given placeholders, so their names are free for
        // live areas before these rows are removed at the end.
        foreach (var area in document.Areas.Where(x => x.Deleted && oldAreas.ContainsKey(x.Id)))
            Execute(c, tx, "UPDATE restaurant_area SET name=$n WHERE station=$s AND area_id=$id",
                ("$n", $"@central-{Guid.NewGuid():N}"), ("$s", station), ("$id", area.Id));
        // Deleted tables go first, then areas and tables are upserted. Deleted areas are removed
        // only after the table upserts, so tables moved out of them already point elsewhere.
        foreach (var table in document.Tables.Where(x => x.Deleted)) Execute(c, tx,
            "DELETE FROM restaurant_table WHERE station=$s AND table_id=$id", ("$s", station), ("$id", table.Id));
        foreach (var area in upsertAreas) Execute(c, tx,
            "INSERT INTO restaurant_area(station,area_id,name) VALUES($s,$id,$n) ON CONFLICT(station,area_id) DO UPDATE SET name=excluded.name",
            ("$s", station), ("$id", area.Id), ("$n", area.Name));
        foreach (var table in upsertTables) Execute(c, tx,
            "INSERT INTO restaurant_table(station,table_id,area_id,name,seats) VALUES($s,$id,$a,$n,$c) ON CONFLICT(station,table_id) DO UPDATE SET area_id=excluded.area_id,name=excluded.name,seats=excluded.seats",
            ("$s", station), ("$id", table.Id), ("$a", table.AreaId), ("$n", table.Name), ("$c", table.Seats));
        foreach (var area in document.Areas.Where(x => x.Deleted)) Execute(c, tx,
            "DELETE FROM restaurant_area WHERE station=$s AND area_id=$id", ("$s", station), ("$id", area.Id));
        // Creates the station's setup-state row if it is missing and leaves an existing row as it
        // is.
        Execute(c, tx, "INSERT OR IGNORE INTO restaurant_setup_state(station) VALUES($s)", ("$s", station));
        // The WHERE clause skips the update when the mask is unchanged.
        Execute(c, tx,
            "INSERT INTO restaurant_gratuity_settings(station,tax_mask) VALUES($s,$m) ON CONFLICT(station) DO UPDATE SET tax_mask=excluded.tax_mask WHERE tax_mask<>excluded.tax_mask",
            ("$s", station), ("$m", document.TaxMask));
        // Stores the revision, the hash and the raw payload, which the next delivery uses for its
        // revision, hash and store-binding checks.
        Execute(c, tx, "INSERT INTO restaurant_central_state(station,revision,payload_hash,payload_hex) VALUES($s,$r,$h,$x) ON CONFLICT(station) DO UPDATE SET revision=excluded.revision,payload_hash=excluded.payload_hash,payload_hex=excluded.payload_hex",
            ("$s", station), ("$r", document.Revision), ("$h", payloadHash), ("$x", payloadHex));
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Returns 0 when the station has no gratuity settings row.
    /// </summary>
    public int ReadRestaurantGratuityTaxes(int station)
    {
        using var c = Open();
        return Convert.ToInt32(Scalar(c, null, "SELECT tax_mask FROM restaurant_gratuity_settings WHERE station=$station",
            ("$station", station)) ?? 0);
    }

    /// <summary>
    /// Both masks are limited to 0–31 (five bits). Compare-and-set: with 3 stored, expected 3 and
    /// mask 5, the save succeeds; if another save had stored 7, it throws.
    /// </summary>
    public void SaveRestaurantGratuityTaxes(int station, int expected, int mask)
    {
        if (station is < 1 or > 99 || expected is < 0 or > 31 || mask is < 0 or > 31)
            throw new ArgumentException("Choose valid restaurant gratuity taxes.");
        using var c = Open();
        using var tx = c.BeginTransaction();
        RequireRestaurantLocalSetup(c, tx, station);
        int stored = Convert.ToInt32(Scalar(c, tx,
            "SELECT tax_mask FROM restaurant_gratuity_settings WHERE station=$station",
            ("$station", station)) ?? 0);
        if (stored != expected)
            throw new SaleConflictException("The gratuity settings changed. Reopen Setup before saving.");
        Execute(c, tx,
            "INSERT INTO restaurant_gratuity_settings(station,tax_mask) VALUES($station,$mask) ON CONFLICT(station) DO UPDATE SET tax_mask=excluded.tax_mask",
            ("$station", station), ("$mask", mask));
        tx.Commit();
    }

    /// <summary>
    /// Reports whether the Guest checks could be combined now, without cancelling anything.
    /// </summary>
    public RestaurantGuestCancelReadiness GetRestaurantGuestCancelReadiness(SaleSnapshot current)
    {
        if (current.Header.GuestPaymentGroup is null)
            return new RestaurantGuestCancelReadiness(false, "This check is not split by Guest.");
        try
        {
            using var c = Open();
            // A deferred transaction, so the checks below only read.
            using var tx = c.BeginTransaction(deferred: true);
            VerifyOrderSource(c, tx, current);
            RequireOrderOwner(c, tx, current);
            PlanGuestCancellation(c, tx, current);
            tx.Commit();
            return new RestaurantGuestCancelReadiness(true, "");
        }
        catch (SqliteException)
        {
            return new RestaurantGuestCancelReadiness(false,
                "The saved Guest checks cannot be verified right now. Try again when local storage is available.");
        }
        catch (Exception exception) when (IsHandoffMetadataFailure(exception))
        {
            // InvalidOperationException, ArgumentException and SaleConflictException pass their
            // own message, and other handoff-metadata failures get a generic review message.
            // Exceptions that IsHandoffMetadataFailure rejects propagate.
            return new RestaurantGuestCancelReadiness(false,
                exception is InvalidOperationException or ArgumentException or SaleConflictException
                    ? exception.Message
                    : "The saved Guest check history requires review before it can be combined.");
        }
    }

    /// <summary>
    /// Cancels every Guest check in the group and returns the restored combined order.
    /// </summary>
    public SaleSnapshot CancelRestaurantGuestChecks(SaleSnapshot previous)
    {
        var group = previous.Header.GuestPaymentGroup
            ?? throw new InvalidOperationException("This check is not split by Guest.");
        return ChangeRestaurantMetadata(previous, "restaurant-cancel-guest-checks", group.Id.ToString(), (db, tx) =>
        {
            var plan = PlanGuestCancellation(db, tx, previous);
            var now = DateTimeOffset.UtcNow;
            // Members already Cancelled are skipped, so their versions are not raised again.
            foreach (var member in plan.Members.Where(x => x.State != "Cancelled"))
            {
                // Each cancelled member is saved with its order version raised by one; checked
                // arithmetic throws instead of wrapping at the type's maximum.
                var cancelled = member.Snapshot with
                {
                    Header = member.Snapshot.Header with
                    {
                        Order = member.Snapshot.Header.Order with
                        {
                            Version = checked(member.Snapshot.Header.Order.Version + 1)
                        }
                    }
                };
                PersistOrder(db, tx, cancelled, NamedOrderRules.Summary(cancelled, now), "Cancelled", null, false);
            }
            // The restored order is saved as Editing under the previous sale id;
            // plan.InsertOriginal is passed through as the last argument.
            PersistOrder(db, tx, plan.Restored, NamedOrderRules.Summary(plan.Restored, now), "Editing",
                previous.Header.SaleId, plan.InsertOriginal);
            return plan.Restored;
        });
    }
}
