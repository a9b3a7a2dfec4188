using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using Sqlite3 = SQLitePCL.raw;
using OblaRo.Core;

namespace OblaRo.Storage;

public sealed partial class SqliteSaleStore : IAccountPaymentJournal,
    ICatalogItemJournal,
    ICommercialCloseoutOutbox,
    ICommercialRegisterJournal, ISaleArchiveStore, ISaleStore, ISuspendedSaleStore,
    IRegisterJournalReader, ICompletedSaleReader, ISaleAuditReader, ISaleFinalizationReader,
    INamedOrderStore, ILocalCashOutStore, ILocalReceiptReturnStore, IPracticeRegisterStore, ICommercialDeferredCloses, ICommercialDeferredDetails,
    ICommercialSaleJournal, ICommercialDeferredReceipts, IEwicHistoryReader, IKioskDailyOrderNumbers,
    INamedKitchenOrderStore, ILegacyNamedOrderStore, IOriginalSuspensionStore, IPaidOutJournal, ICommercialPaymentCorrectionStore,
    ICommercialReceiptReader, IReceiptDocumentStore, ICommercialRecoveryJournal, IRestaurantSaleStore, IRestaurantGuestPaymentStore, IRestaurantGuestSelectionStore, IRestaurantSplitStore, ICommercialSaleOutbox
{
    /// <summary>
    /// Moves a guest's or a line group's products to another guest of the same check, another
    /// check, or a new check on a table, all inside one write. The returned snapshot is the sale
    /// the caller keeps editing; the other documents are only persisted.
    /// </summary>
    public SaleSnapshot SplitRestaurantGuest(
        int station, SaleSnapshot previous, RestaurantSplitSelection selection, RestaurantSplitDestination destination, string? name)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(destination);
        return ExecuteCommercialUserWrite(station, nameof(SplitRestaurantGuest), (db, tx) =>
        {
            int saleStation = previous.Header.Station;
            SaleSnapshot source = selection.Check is null
                ? previous
                : AvailableOrder(db, tx, saleStation, selection.Check.Id, selection.Check.Version);
            // The check loaded from storage must still equal the selected link, version included,
            // or the chosen items may be stale.
            if (selection.Check is not null && source.Header.Order != selection.Check)
            {
                throw new SaleConflictException("The source check changed. Select its items again.");
            }
            RestaurantRules.RequireEditable(source);
            if (source.Header.Restaurant is null)
            {
                throw new InvalidOperationException("Choose a restaurant check.");
            }
            var group = new HashSet<Guid>();
            if (selection.LineId is { } selected)
            {
                // A selected line brings its whole group, so modifiers never travel apart from
                // their product.
                group.UnionWith(RestaurantRules.Group(source, selected));
            }
            else
            {
                // Only finalized lines that were not removed by an edit seed the groups; draft
                // lines of the guest follow only when they belong to one of those groups.
                DetailLine[] started = source.Lines.Where(x => x.RestaurantGuest == selection.Guest && x.Borrador == 0 && !x.ModifierRemovedByEdit).ToArray();
                foreach (DetailLine product in started)
                {
                    if (group.Contains(product.LineId)) continue;
                    group.UnionWith(RestaurantRules.Group(source, product.LineId));
                }
                if (group.Count == 0)
                {
                    throw new InvalidOperationException("This guest has no products to move.");
                }
                // Groups are followed across guests, so a finalized modifier on another guest
                // would be dragged along; refuse instead of moving another guest's items.
                if (source.Lines.Any(x => group.Contains(x.LineId) && x.Borrador == 0 && x.RestaurantGuest != selection.Guest))
                {
                    throw new InvalidOperationException("A product has modifiers assigned to another guest. Keep its complete group together.");
                }
            }

            // For a stored check the move stays in one document when the destination is that same
            // check; for the current sale, when the destination is the current sale.
            bool sameDocument = selection.Check is not null
                ? destination.Check?.Id == selection.Check.Id
                : destination.Current;
            DateTimeOffset now = DateTimeOffset.UtcNow;

            SaleSnapshot SaveEditable(SaleSnapshot candidate, bool insert = false)
            {
                // Saving bumps both the sale revision and the check version, so another holder of
                // the old version fails its version check.
                var saved = candidate with { Header = candidate.Header with
                    {
                        Revision = checked(candidate.Header.Revision + 1),
                        Order = candidate.Header.Order! with { Version = checked(candidate.Header.Order.Version + 1) }
                    }
                };
                NamedOrderRules.RequireSale(saved, needsItems: true);
                PersistOrder(db, tx, saved, NamedOrderRules.Summary(saved, now), "Saved", null, insert);
                return saved;
            }

            SaleSnapshot LockEditable(SaleSnapshot candidate)
            {
                if (candidate.Header.Order is not null)
                {
                    // The revision comes from the caller's sale, not from the candidate, because
                    // the current sale is what is being locked as "Editing".
                    var locked = candidate with { Header = candidate.Header with { Revision = checked(previous.Header.Revision + 1) } };
                    PersistOrder(db, tx, locked, NamedOrderRules.Summary(locked, now), "Editing", previous.Header.SaleId);
                }
                return candidate;
            }

            if (sameDocument)
            {
                if (selection.Check is not null && destination.Check != selection.Check)
                {
                    throw new SaleConflictException("This check changed while dragging.");
                }
                if (destination.Guest is not int destinationGuest)
                {
                    throw new InvalidOperationException("Drop on another Host/Guest group.");
                }
                var moved = source with
                {
                    Lines = source.Lines.Select(x => group.Contains(x.LineId)
                        ? x with { RestaurantGuest = destinationGuest }
                        : x).ToArray()
                };
                // Moving inside the current sale only relocks it; a stored check is saved and the
                // caller's sale comes back unchanged.
                if (selection.Check is null)
                {
                    return LockEditable(moved);
                }
                SaveEditable(moved);
                return previous;
            }

            SaleSnapshot destinationSnapshot;
            if (destination.Current)
            {
                destinationSnapshot = previous;
            }
            else if (destination.Check is { } existingCheck)
            {
                destinationSnapshot = AvailableOrder(db, tx, saleStation, existingCheck.Id, existingCheck.Version);
                if (destinationSnapshot.Header.Order != existingCheck)
                {
                    throw new SaleConflictException("The destination check changed.");
                }
            }
            else
            {
                RestaurantTable newTable = destination.NewTable!;
                RequireRestaurantTable(db, tx, saleStation, newTable);
                var newId = Guid.NewGuid();
                var newOrder = new NamedOrderLink(newId, RestaurantRules.InternalOrderName(newId), now, 0);
                // The fallback name uses the first four hex digits of the new id, for example
                // "Check 3FA8", unless a name is given.
                string tableName = AvailableRestaurantCheckName(
                    db, tx, saleStation, name, "Check " + newId.ToString("N")[..4].ToUpperInvariant());
                var newHeader = source.Header with
                {
                    SaleId = Guid.NewGuid(),
                    Revision = 0,
                    CreatedAt = now,
                    Order = newOrder,
                    Restaurant = new RestaurantOrderInfo(newTable.Id, newTable.Name, newTable.AreaId, tableName)
                };
                destinationSnapshot = new SaleSnapshot(newHeader, Array.Empty<DetailLine>());
            }
            RestaurantRules.RequireCompatible(source, destinationSnapshot);
            DetailLine[] moving = source.Lines.Where(x => group.Contains(x.LineId)).ToArray();
            var editable = destinationSnapshot.Lines.ToList();
            // Moved lines are numbered after the highest destination number. If the destination
            // has lines 1 to 5 and three lines move, they become 6, 7 and 8.
            int number = editable.Select(line => line.Noline).DefaultIfEmpty(0).Max();
            // Parent links are remapped through the same map; a parent outside the moved group
            // would have no key and throw.
            var map = moving.ToDictionary(line => line.Noline, _ => ++number);
            var existingIds = editable.Select(line => line.LineId).ToHashSet();
            foreach (DetailLine line in moving)
            {
                // A line id already in the destination means a concurrent move already happened.
                if (!existingIds.Add(line.LineId))
                {
                    throw new SaleConflictException("These products already belong to the destination check.");
                }
                editable.Add(line with
                {
                    Noline = map[line.Noline],
                    Nparent = line.Nparent == 0 ? 0 : map[line.Nparent],
                    RestaurantGuest = destination.Guest ?? line.RestaurantGuest
                });
            }
            var previousEditable = source with
            {
                Lines = source.Lines.Where(x => !group.Contains(x.LineId)).ToArray()
            };
            var target = destinationSnapshot with { Lines = editable.AsReadOnly() };
            NamedOrderRules.RequireSale(target, needsItems: true);
            // The combined totals of source and destination must be the same before and after the
            // move.
            RestaurantRules.RequireConservedTotals(source, destinationSnapshot, previousEditable, target);
            var result = previous;
            if (selection.Check is null)
            {
                // An emptied current sale cancels its stored check and drops the link, so the sale
                // keeps going without an order.
                if (!previousEditable.Lines.Any() && source.Header.Order is not null)
                {
                    PersistOrder(db, tx, source, NamedOrderRules.Summary(source, now), "Cancelled");
                    previousEditable = previousEditable with { Header = previousEditable.Header with { Order = null } };
                }
                result = LockEditable(previousEditable);
            }
            else if (previousEditable.Lines.Any())
            {
                SaveEditable(previousEditable);
            }
            else
            {
                // An emptied stored check is cancelled at a bumped version instead of being saved
                // with no lines.
                var cancelled = source with { Header = source.Header with
                    {
                        Order = source.Header.Order! with { Version = checked(source.Header.Order.Version + 1) },
                    }
                };
                PersistOrder(db, tx, cancelled, NamedOrderRules.Summary(cancelled, now), "Cancelled");
            }
            if (destination.Current)
            {
                result = LockEditable(target);
            }
            else
            {
                // A new table is inserted; an existing check is updated.
                SaveEditable(target, destination.NewTable is not null);
            }
            return result;
        });
    }

    /// <summary>
    /// Moves every line of a Quick Sale onto a dining table, assigning all of them to one guest,
    /// and keeps the sale's identity.
    /// </summary>
    public SaleSnapshot AddQuickSaleToRestaurantTable(
        int station, SaleSnapshot previous, RestaurantSplitDestination destination, int guest)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(destination);
        if (destination.Check is null && destination.NewTable is null)
        {
            throw new InvalidOperationException("Choose a table or active check.");
        }
        return ExecuteCommercialUserWrite(station, nameof(AddQuickSaleToRestaurantTable), (db, tx) =>
        {
            int saleStation = previous.Header.Station;
            // The source must be the table named "Quick Sale", compared without regard to case or
            // surrounding spaces.
            if (!string.Equals((Scalar(db, tx,
                    "SELECT name FROM restaurant_table WHERE station=$station AND table_id=$id",
                    ("$station", saleStation), ("$id", previous.Header.Restaurant!.TableId)) as string)?.Trim(),
                    "Quick Sale", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Choose an active Quick Sale to add to a table.");
            }
            SaleSnapshot candidate;
            if (destination.Check is { } expected)
            {
                candidate = AvailableOrder(db, tx, saleStation, expected.Id, expected.Version);
                if (candidate.Header.Order != expected)
                {
                    throw new SaleConflictException("The destination check changed. Choose its Guest again.");
                }
            }
            else
            {
                RestaurantTable table = destination.NewTable!;
                RequireRestaurantTable(db, tx, saleStation, table);
                // Before a new check is opened, the table must have no saved or edited check and
                // no other open or tendering sale, or the two would collide.
                if (Scalar(db, tx,
                    @"SELECT 1 FROM named_order WHERE station=$station AND state IN ('Saved','Editing')
  AND json_extract(payload,'$.Header.Restaurant.TableId')=$table
UNION ALL
SELECT 1 FROM sale_header WHERE station=$station AND sale_id<>$sale
  AND json_extract(payload,'$.Restaurant.TableId')=$table
  AND json_extract(payload,'$.Status') IN ('Open','Tendering')
LIMIT 1",
                    ("$station", saleStation), ("$table", table.Id), ("$sale", previous.Header.SaleId.ToString())) is not null)
                {
                    throw new SaleConflictException("This table now has a check. Select it again to choose its Guest.");
                }
                string tableName = AvailableRestaurantCheckName(
                    db, tx, saleStation, null, "Check " + previous.Header.SaleId.ToString("N")[..6].ToUpperInvariant(),
                    previous.Header.SaleId, previous.Header.Order?.Id);
                // A new table gets no order link yet, so the result is persisted only when it
                // joins an existing check.
                candidate = new SaleSnapshot(previous.Header with
                {
                    Order = null,
                    Restaurant = new RestaurantOrderInfo(table.Id, table.Name, table.AreaId, tableName)
                }, Array.Empty<DetailLine>());
            }
            var destinationInfo = candidate.Header.Restaurant ?? throw new InvalidOperationException("Choose a restaurant table.");
            string? sourceName = Scalar(db, tx,
                "SELECT name FROM restaurant_table WHERE station=$station AND table_id=$id",
                ("$station", saleStation), ("$id", destinationInfo.TableId)) as string;
            // The destination must be a named table that is neither the source table nor a Quick
            // Sale.
            if (string.IsNullOrWhiteSpace(sourceName) || destinationInfo.TableId == previous.Header.Restaurant!.TableId ||
                string.Equals(sourceName.Trim(), "Quick Sale", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Choose a dining table for these items.");
            }
            RestaurantRules.RequireCompatible(previous, candidate);
            var sourceGroups = new HashSet<Guid>();
            foreach (DetailLine line in previous.Lines.Where(line => line.Borrador == 0 && !line.ModifierRemovedByEdit))
            {
                if (!sourceGroups.Contains(line.LineId))
                {
                    sourceGroups.UnionWith(RestaurantRules.Group(previous, line.LineId));
                }
            }

            var editable = candidate.Lines.ToList();
            int number = editable.Select(line => line.Noline).DefaultIfEmpty(0).Max();
            // Unlike a guest split, every source line moves, drafts included, so the renumber map
            // covers them all.
            var map = previous.Lines.ToDictionary(line => line.Noline, _ => ++number);
            var ids = editable.Select(line => line.LineId).ToHashSet();
            foreach (DetailLine line in previous.Lines)
            {
                if (!ids.Add(line.LineId)) throw new SaleConflictException("These products already belong to the table.");
                editable.Add(line with { Noline = map[line.Noline], Nparent = line.Nparent == 0 ? 0 : map[line.Nparent], RestaurantGuest = guest });
            }
            var saved = candidate with { Lines = editable.AsReadOnly() };
            NamedOrderRules.RequireSale(saved, needsItems: false);
            // Conservation is checked as if the Quick Sale ends up empty.
            RestaurantRules.RequireConservedTotals(previous, candidate, previous with { Lines = Array.Empty<DetailLine>() }, saved);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The Quick Sale's own check is cancelled, since its lines now live on the table.
            if (previous.Header.Order is { } oldCheck)
            {
                var next = previous with { Header = previous.Header with { Order = oldCheck with { Version = checked(oldCheck.Version + 1) } } };
                PersistOrder(db, tx, next, NamedOrderRules.Summary(next, now), "Cancelled");
            }
            // The result keeps the Quick Sale's sale id, cashier and creation time, so the ongoing
            // sale carries on against the table.
            var persisted = saved with { Header = saved.Header with
            {
                SaleId = previous.Header.SaleId,
                Station = saleStation,
                Cashier = previous.Header.Cashier,
                CreatedAt = previous.Header.CreatedAt,
                Revision = checked(previous.Header.Revision + 1),
                Order = candidate.Header.Order is { } checkLink
                    ? checkLink with { Version = checked(checkLink.Version + 1) }
                    : null
            }};
            // Only a joined check is locked as "Editing" by this sale; a new table is left unsaved
            // here.
            if (persisted.Header.Order is not null)
            {
                PersistOrder(db, tx, persisted, NamedOrderRules.Summary(persisted, now), "Editing", previous.Header.SaleId);
            }
            return persisted;
        });
    }

#if LEGACY_RESTAURANT_CHECKS
    // Kept from an earlier check model (Connection, RestaurantCheckStore, Header.Consec, SaleStatus)
    // and not built: nothing calls it; FinishRestaurantSplit retires empty checks in this model.
    /// <summary>Cancels restaurant checks without products unless an unfinalized sale still protects their lines.</summary>
    public int RemoveEmptyRestaurantChecks(int station, IReadOnlySet<Guid> protectedIds)
    {
        ArgumentNullException.ThrowIfNull(protectedIds);
        SqliteConnection db = Connection;
        using SqliteTransaction tx = db.BeginTransaction();
        bool Protected(SaleSnapshot snapshot)
        {
            // A check counts as protected when one of its lines is in the given set or among its
            // kitchen lines, and only while its sale has no finalization row.
            if (snapshot.Lines.Any(line => protectedIds.Contains(line.LineId) ||
                    snapshot.Header.OrderKitchenLines?.Contains(line.LineId) == true))
            {
                return Scalar(db, tx, "SELECT 1 FROM sale_finalization WHERE sale_id=$id",
                    ("$id", snapshot.Header.SaleId.ToString())) is null;
            }
            return false;
        }
        var removableOrders = new List<(string Id, long Version, SaleSnapshot Candidate)>();
        foreach (var pair in RestaurantCheckStore.ActiveCheckSnapshots(db, station))
        {
            var snapshot = pair.Value;
            // Skips other stations, checks with a zero Consec, checks with any live finalized
            // line, and sales that are not open or tendering.
            if (snapshot.Header.Station != station
                || snapshot.Header.Consec == 0
                || snapshot.Lines.Any(line => line.Borrador == 0 && !line.ModifierRemovedByEdit)
                || snapshot.Status is not (SaleStatus.Open or SaleStatus.Tendering))
            {
                continue;
            }
            // A check without a link gets one built from the sale id at version 0, so it can still
            // be cancelled.
            NamedOrderLink order = snapshot.Header.Order ?? new NamedOrderLink(snapshot.Header.SaleId,
                RestaurantRules.InternalOrderName(snapshot.Header.SaleId), snapshot.Header.CreatedAt, 0);
            var candidate = snapshot with { Header = snapshot.Header with
            {
                Order = order with { Version = checked(order.Version + 1) }
            }};
            removableOrders.Add((order.Id.ToString(), order.Version, candidate));
        }
        // Protection is checked in a second pass, after the snapshot scan has finished.
        removableOrders.RemoveAll(x => Protected(x.Candidate));
        foreach (var item in removableOrders)
        {
            // The summary time is the check's creation time, not the current time.
            PersistOrder(db, tx,
                item.Candidate, NamedOrderRules.Summary(item.Candidate, item.Candidate.Header.CreatedAt), "Cancelled");
        }
        // All cancellations are committed together; the count returned is the number cancelled.
        tx.Commit();
        return removableOrders.Count;
    }
#endif
}
