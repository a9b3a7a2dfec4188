/*
 * Defines a requested catalog item change with its confirmation state, checks it, and publishes or
 * cancels it through a journal and a gateway. The journal stores each save by operation id.
 * PublishAsync and CancelAsync hold the journal's lease for that id, read the save, refuse queued
 * ones, and run Validate before touching the gateway. Publishing passes the gateway a callback
 * that records an id through PrepareCatalogItemSave, then stores the returned id with
 * CompleteCatalogItemSave and re-reads the save. Result derives the item to show from the stored
 * change and the assigned id.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using OblaRo.Core;

namespace OblaRo.Core;

/// <summary>
/// Which optional part is set decides the kind of operation Validate checks: Relations, Delete,
/// FamilyPrices, Inventory or Barcodes, tested in that order, otherwise a plain create (Before
/// null) or edit.
/// </summary>
public sealed record CatalogItemChange(
    Guid OperationId,
    string TargetId,
    int Station,
    int Cashier,
    CatalogItem? Before,
    CatalogItem Desired,
    TaxRates Taxes,
    CatalogBarcodeEdit? Barcodes = null,
    InventoryAdjustment? Inventory = null,
    CatalogInitialStock? InitialStock = null,
    CatalogFamilyPrices? FamilyPrices = null,
    bool Delete = false,
    CatalogBarcodeGeneration? GenerateBarcode = null,
    CatalogItemRelationsEdit? Relations = null);

/// <summary>
/// AssignedId, Completed and Cancelled hold the confirmation state that the last check in Validate
/// keeps consistent.
/// </summary>
public sealed record CatalogItemSave(
    CatalogItemChange Change,
    int? AssignedId = null,
    bool Completed = false,
    bool Cancelled = false)
{
    /// <summary>
    /// When true, PublishAsync and CancelAsync throw SaleConflictException before validating or
    /// touching the gateway.
    /// </summary>
    public bool Queued { get; init; }

    /// <summary>
    /// Recomputed from Change and AssignedId on each read and left out of JSON, so it never goes
    /// stale against the stored fields.
    /// </summary>
    [JsonIgnore]
    public CatalogItem Result
    {
        get
        {
            // Inventory adjustments and saves with no id yet return Desired as is. Example:
            // AssignedId 42 gives ID "42", plus BARCODE from Generate(42, ...) when
            // GenerateBarcode is set.
            if (Change.Inventory is not null || AssignedId is not { } id)
                return Change.Desired;
            CatalogItem item = Change.Desired.Set("ID", id.ToString(CultureInfo.InvariantCulture));
            return Change.GenerateBarcode is null
                ? item
                : item.Set("BARCODE", CatalogBarcodeRules.Generate(id, Change.GenerateBarcode));
        }
    }
}

public static class CatalogItemSaveRules
{
    /// <summary>
    /// Items are compared by Fingerprint, not record equality; Before matches only when both are
    /// null or both fingerprints are equal.
    /// </summary>
    public static bool SameChange(CatalogItemChange left, CatalogItemChange right)
    {
        return left.OperationId == right.OperationId
            && left.TargetId == right.TargetId
            && left.Station == right.Station
            && left.Cashier == right.Cashier
            && left.Taxes == right.Taxes
            && (left.Before is null
                ? right.Before is null
                : right.Before is not null && CatalogItemRules.Fingerprint(left.Before) == CatalogItemRules.Fingerprint(right.Before))
            && CatalogItemRules.Fingerprint(left.Desired) == CatalogItemRules.Fingerprint(right.Desired)
            && CatalogBarcodeRules.SameEdit(left.Barcodes, right.Barcodes)
            && left.Inventory == right.Inventory
            && left.InitialStock == right.InitialStock
            && CatalogFamilyPriceRules.Same(left.FamilyPrices, right.FamilyPrices)
            && left.Delete == right.Delete
            && left.GenerateBarcode == right.GenerateBarcode
            && CatalogItemRelationRules.SameEdit(left.Relations, right.Relations);
    }

    public static void Validate(CatalogItemSave save)
    {
        CatalogItemChange change = save.Change;
        // TargetId must be exactly 64 hex digits, so 63 characters or a 'g' fails. Station must be
        // 1–99 and cashier 1–32767.
        if (change.OperationId == Guid.Empty
            || change.TargetId.Length != 64
            || change.TargetId.Any(x => !Uri.IsHexDigit(x))
            || change.Station is < 1 or > 99
            || change.Cashier is < 1 or > 32767)
            throw new ArgumentException("The catalog operation has no valid station, cashier or database identity.");
        // Barcode generation is allowed only for a plain creation whose desired barcode is empty.
        if (change.GenerateBarcode is not null
            && (change.Before is not null
                || change.Barcodes is not null
                || change.Inventory is not null
                || change.FamilyPrices is not null
                || change.Relations is not null
                || change.Delete
                || change.Desired.Text("BARCODE").Length != 0))
            throw new ArgumentException("Generate a barcode only when creating an item with an empty barcode.");

        // Plain creates and edits go through ValidateChange, which is told whether a barcode will
        // be generated. Other kinds only go through NormalizeChange. Later checks use this
        // returned item, not change.Desired.
        CatalogItem desired = change.Barcodes is null && change.Inventory is null && change.FamilyPrices is null
            && change.Relations is null && !change.Delete
            ? CatalogItemRules.ValidateChange(change.Desired, change.Before, change.GenerateBarcode is not null)
            : CatalogItemRules.NormalizeChange(change.Desired, change.Before);
        // The generated barcode is discarded; any exception Generate raises for this id stops
        // validation.
        if (change.GenerateBarcode is not null && save.AssignedId is { } creationId)
            CatalogBarcodeRules.Generate(creationId, change.GenerateBarcode);
        // Called only for any exception it raises; the rate is not kept.
        CatalogItemRules.TaxRate(desired, change.Taxes);
        if (change.InitialStock is not null)
        {
            // Opening stock is allowed only on a creation with no other operation part.
            if (change.Before is not null || change.Barcodes is not null || change.Inventory is not null || change.FamilyPrices is not null || change.Relations is not null)
                throw new ArgumentException("Opening stock belongs only to a newly created item.");
            CatalogInitialStockRules.Validate(desired, change.InitialStock);
        }
        // Read only for edits, which is why the else branch below can use existing! safely.
        CatalogItem? existing = change.Before is null ? null : CatalogItemRules.ReadExisting(change.Before.Values);
        // A creation must carry Id 0, because the id comes from the database. An edit must keep a
        // positive id, the barcode and DATECREATED of the stored item.
        if (change.Before is null)
        {
            if (desired.Id != 0)
                throw new ArgumentException("A new item receives its number from the existing database sequence.");
        }
        else if (existing!.Id <= 0 || existing.Id != desired.Id
            || existing.Text("BARCODE") != desired.Text("BARCODE")
            || existing.Text("DATECREATED") != desired.Text("DATECREATED"))
        {
            throw new ArgumentException("Keep the original item number, barcode and creation date when editing.");
        }
        // Every special kind below requires Before and a desired item whose fingerprint equals
        // Before's, so the item itself is unchanged and only the attached part is applied.
        if (change.Relations is not null)
        {
            if (change.Before is null || change.Barcodes is not null || change.Inventory is not null
                || change.InitialStock is not null || change.FamilyPrices is not null || change.Delete
                || change.GenerateBarcode is not null
                || CatalogItemRules.Fingerprint(change.Before) != CatalogItemRules.Fingerprint(desired))
                throw new ArgumentException("A linked-record edit must preserve the parent item and use its own operation.");
            CatalogItemRelationRules.Validate(desired, change.Relations);
        }
        else if (change.Delete)
        {
            if (change.Before is null || change.Barcodes is not null || change.Inventory is not null
                || change.InitialStock is not null || change.FamilyPrices is not null
                || CatalogItemRules.Fingerprint(change.Before) != CatalogItemRules.Fingerprint(desired))
                throw new ArgumentException("A catalog deletion must keep the full original item and use its own operation.");
        }
        else if (change.FamilyPrices is not null)
        {
            if (change.Before is null || change.Barcodes is not null || change.Inventory is not null
                || change.InitialStock is not null
                || CatalogItemRules.Fingerprint(change.Before) != CatalogItemRules.Fingerprint(desired))
                throw new ArgumentException("A family price update must preserve the source item and use its own operation.");
            CatalogFamilyPriceRules.Validate(desired, change.FamilyPrices);
        }
        else if (change.Inventory is not null)
        {
            // Unlike the branches above, InitialStock and FamilyPrices need no check here, because
            // earlier checks already reject them with Inventory.
            if (change.Barcodes is not null || change.Before is null
                || CatalogItemRules.Fingerprint(change.Before) != CatalogItemRules.Fingerprint(desired))
                throw new ArgumentException("An inventory adjustment must preserve the catalog item and use its own operation.");
            InventoryAdjustmentRules.Validate(desired, change.Inventory);
        }
        else if (change.Barcodes is not null)
        {
            if (change.Before is null || CatalogItemRules.Fingerprint(change.Before) != CatalogItemRules.Fingerprint(desired))
                throw new ArgumentException("An alternate-barcode edit must preserve the parent catalog item.");
            CatalogBarcodeRules.Validate(desired, change.Barcodes);
        }
        else if (desired.Number("USERS") != 999m)
        {
            // A plain create or edit must keep USERS at 999; for example, 998 is rejected.
            throw new ArgumentException("Catalog edits from POS01 must retain the original POS audit marker.");
        }
        // An assigned id must be positive. Completed needs an id and no cancellation. For edits
        // other than inventory, the id must equal the item's. Example: editing item 17 with
        // AssignedId 18 fails.
        if (save.AssignedId is <= 0 || (save.Completed && (save.AssignedId is null || save.Cancelled))
            || save.AssignedId is not null && change.Before is not null && change.Inventory is null && save.AssignedId != desired.Id)
            throw new ArgumentException("The saved catalog operation has an inconsistent confirmation state.");
    }

    /// <summary>
    /// The lease is held through the await and released when the method returns or throws.
    /// </summary>
    public static async Task<CatalogItemSave> PublishAsync(ICatalogItemJournal journal, ICatalogItemGateway gateway,
        Guid operationId, CancellationToken cancellation = default)
    {
        using IDisposable? lease = journal.AcquireCatalogItemLease(operationId);
        CatalogItemSave save = journal.ReadCatalogItemSave(operationId);
        if (save.Queued) throw new SaleConflictException("This operation must be sent by SClient to SSocket.");
        Validate(save);
        // A completed save is returned without calling the gateway, so repeating a publish is
        // harmless.
        if (save.Completed) return save;
        if (save.Cancelled) throw new InvalidOperationException("This item save was cancelled. Start a new edit.");
        // The gateway receives a callback that records an id for this operation in the journal.
        // The id it returns is then stored as completed.
        int assigned = await gateway.SaveCatalogItemAsync(save, id => journal.PrepareCatalogItemSave(operationId, id), cancellation);
        journal.CompleteCatalogItemSave(operationId, assigned);
        // Re-read so the caller gets the journal's stored state, not the local copy.
        return journal.ReadCatalogItemSave(operationId);
    }

    public static async Task CancelAsync(ICatalogItemJournal journal, ICatalogItemGateway gateway,
        Guid operationId, CancellationToken cancellation = default)
    {
        using IDisposable? lease = journal.AcquireCatalogItemLease(operationId);
        CatalogItemSave save = journal.ReadCatalogItemSave(operationId);
        if (save.Queued) throw new SaleConflictException("This operation must be sent by SClient to SSocket.");
        Validate(save);
        // A completed save cannot be cancelled, while a repeated cancel returns quietly.
        if (save.Completed) throw new InvalidOperationException("The catalog already contains this save.");
        if (save.Cancelled) return;
        // With no id assigned yet, the cancellation is recorded only in the journal.
        if (save.AssignedId is null)
        {
            journal.CancelCatalogItemSave(operationId);
            return;
        }
        // The gateway receives the save and a callback that marks it cancelled in the journal.
        await gateway.CancelUnsentCatalogItemAsync(save, () => journal.CancelCatalogItemSave(operationId), cancellation);
    }
}
