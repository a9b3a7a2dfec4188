using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;
using System.Data;
using System.Globalization;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    private static async Task ValidateConfiguredTender(FbConnection db, FbTransaction tx, CommercialSalePosting posting, CancellationToken cancellation)
    {
        // The gift card check runs only when a gift card tender is present, and the eWIC check
        // runs only when an eWIC tender is present.
        if (posting.Sale.Tenders.Any(x => x.Kind == TenderKind.Gift))
            await RequireManualGift(db, tx, cancellation);
        if (posting.Sale.Tenders.Any(x => x.Kind == TenderKind.Ewic))
        {
            string tenderRaw = await ReadConfiguredTender(db, tx, cancellation);
            ConfiguredTender.RequireManualEntry(tenderRaw);
            ConfiguredTender.RequireCurrent(posting.Sale.Tenders, tenderRaw);
        }
    }
    public async Task RequireManualGiftAsync(CancellationToken cancellation = default)
    {
        if (!Online) throw new InvalidOperationException("Restore the online connection before accepting this payment.");
        await using var db = NewConnection(main);
        // The check runs in a read transaction that is always rolled back, so it never writes
        // anything.
        try { await db.OpenAsync(cancellation); var tx = ReadTransaction(db); try { await RequireManualGift(db, tx, cancellation); await tx.RollbackAsync(cancellation); } finally { if (tx is not null) await tx.DisposeAsync(); } }
        catch (FbException) { throw new IOException("The gift payment configuration could not be checked. No payment was recorded."); }
    }
    private static async Task RequireManualGift(FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        // FIRST 2 fetches a possible second row so that duplicate settings are detected rather
        // than silently ignored.
        await using var command = new FbCommand("SELECT FIRST 2 GIFTCARD FROM SETUP", db, tx) { CommandTimeout = 5 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // Manual gift is allowed only when exactly one SETUP row has GIFTCARD equal to 0; a
        // missing row or a null value blocks it.
        if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(0) || Convert.ToInt32(reader.GetValue(0)) != 0) throw new InvalidOperationException("This installation requires gift card processor approval. Manual Gift payment is unavailable.");
        if (await reader.ReadAsync(cancellation)) throw new InvalidDataException("The installation payment settings are duplicated.");
    }
    private readonly SemaphoreSlim inventoryExceptionSchemaGate = new(1, 1);
    /// <summary>
    /// Double-checked around the semaphore so the schema is ensured once per gateway, and
    /// concurrent first postings wait instead of running it twice.
    /// </summary>
    private async Task EnsureInventoryExceptionSchema(FbConnection db, CancellationToken cancellation)
    {
        if (inventoryExceptionSchemaReady) return;
        await inventoryExceptionSchemaGate.WaitAsync(cancellation);
        try
        {
            if (inventoryExceptionSchemaReady) return;
            await FirebirdInventoryOmissions.EnsureAsync(db, cancellation);
            // The flag is set only after EnsureAsync succeeds, so a failure lets the next posting
            // retry.
            inventoryExceptionSchemaReady = true;
        }
        finally { inventoryExceptionSchemaGate.Release(); }
    }
    public string TargetId { get; }
    public bool Online { get; }
    public FirebirdSaleGateway(FirebirdAddress main, FirebirdAddress sales, FirebirdSessionCredentials credentials, bool online = true, FirebirdAddress remoteMain = null, bool? orderOnline = null)
    {
        main.Validate(); sales.Validate();
        this.main = main; this.sales = sales; this.credentials = credentials; this.remoteMain = remoteMain; this.orderOnline = orderOnline;
        Online = online;
        // The target fingerprint uses host upper-cased and trimmed and database trimmed, so case
        // or whitespace differences in host do not change it, while case in the database path
        // does.
        TargetId = CommercialSaleRules.Fingerprint(new { Main = Identity(main), Sales = Identity(sales) });
    }
    /// <summary>
    /// When the route is main the sale target id is reused; a route that fails validation yields
    /// null instead of throwing.
    /// </summary>
    public string NamedOrderTargetId { get { FirebirdAddress route = NamedOrderRoute(); if (route is null) return null; if (route == main) return TargetId; try { route.Validate(); } catch (FormatException) { return null; } return CommercialSaleRules.Fingerprint(new { NamedOrder = "NTABLE/SERVICE=7", Target = Identity(route) }); } }
    public string RequireNamedOrderTargetId() => NamedOrderTargetId ?? throw new NamedOrderConnectionException("Connection failed.");
    /// <summary>
    /// Throws before returning when no usable named-order route exists.
    /// </summary>
    private FirebirdAddress NamedOrderAddress() { RequireNamedOrderTargetId(); return NamedOrderRoute(); }
    /// <summary>
    /// An explicit false always routes named orders to main; otherwise online uses main and offline
    /// uses remoteMain, which may be null.
    /// </summary>
    private FirebirdAddress NamedOrderRoute() => orderOnline == false ? main : orderOnline == true ? Online ? main : remoteMain : Online ? main : remoteMain;
    private static object Identity(FirebirdAddress address) => new { Host = address.Host.Trim().ToUpperInvariant(), address.Port, Database = address.Database.Trim() };
    public Task<ICommercialPostingTransaction> BeginAsync(CommercialSalePosting posting, SalePostingPart part, CancellationToken cancellation = default) => BeginPostingAsync(posting, part, null, cancellation);
    internal Task<ICommercialPostingTransaction> BeginPostingAsync(CommercialSalePosting posting, SalePostingPart part, CommercialSaleEnvelope? queued, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(posting);
        // The header goes to the main database and the detail rows to the sales database, each
        // in its own transaction that the caller commits.
        return PrepareCommercialSaleAsync(posting, FirebirdSaleWritePlan.Create(posting), queued, part, cancellation);
    }
#if LEGACY_POSTING // another version's posting path (SaleSqlBuilder, CommercialToggles, ...); kept out of the build
    internal async Task<ICommercialPostingTransaction> BeginPostingAsync(CommercialSalePosting posting, SalePostingPart part, CommercialSaleEnvelope queued, CancellationToken cancellation = default)
    {
        FirebirdAddress address = part == SalePostingPart.Main ? main : sales;
        ArgumentNullException.ThrowIfNull(posting);
        FbConnection db = NewConnection(address);
        try
        {
            await db.OpenAsync(cancellation).ConfigureAwait(false);
            FbTransaction tx = ReadTransaction(db);
            try
            {
                // All checks in the main part run inside the same transaction that later inserts
                // the rows, so the values that were checked and locked are the ones the rows are
                // written against.
                if (part == SalePostingPart.Main)
                {
                    // The omission schema must exist before the locks and the omission record
                    // below use it.
                    await EnsureInventoryExceptionSchema(db, cancellation).ConfigureAwait(false);
                    await FirebirdSalePostingValidation.RejectChangedOpenOrdersAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialToggles.RequireCurrentAsync(db, tx, posting.Toggles, cancellation).ConfigureAwait(false);
                    await ValidateConfiguredTender(db, tx, posting, cancellation).ConfigureAwait(false);
                    await FirebirdSalePostingValidation.ValidateCollectedTenders(db, tx, posting).ConfigureAwait(false);
                    await ValidateDepartmentCash(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialCatalogWriter.ApplyPricesAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    LayawayUpdate layawayUpdate = await CommercialSaleLayaway.ValidateForPrintAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    var ids = SaleSqlBuilder.InventoryItems(posting.Sale);
                    InventoryLock inventory = await LockInventory(db, tx, ids, cancellation).ConfigureAwait(false);
                    // Deleted items are recorded against the order rather than failing the sale,
                    // and the balance check below skips them.
                    if (!inventory.Deleted.IsEmpty)
                    {
                        await FirebirdInventoryOmissions.RecordAsync(db, tx, ids.Where(inventory.Deleted.Contains), posting.Registration.Order, cancellation).ConfigureAwait(false);
                    }
                    // Every inventory line that was not deleted must still exist with exactly the
                    // balance seen when the receipt was entered; a missing or different balance
                    // stops the posting before any row is written.
                    foreach (InventoryAdjustment line in posting.Sale.Inventory)
                        if (!inventory.Deleted.Contains(line.Item.Id) && (!inventory.Balances.TryGetValue(line.Item.Id, out decimal balance) || balance != line.Item.BalanceBefore)) throw new SaleConflictException("Inventory for " + line.Item.Description + " changed after this receipt was entered. Review the saved sale before continuing.");
                    FirebirdCommercialLog.AppendAdministration(posting.Sale.Documents.Administration);
                    foreach (var row in SaleSqlBuilder.MainRows(posting.Sale)) await Insert(db, tx, row, cancellation).ConfigureAwait(false);
                    await CommercialCounters.EnrichRegistrationAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialSaleLayaway.ApplyAsync(db, tx, posting, layawayUpdate, cancellation).ConfigureAwait(false);
                    await CommercialClosureDependentsWriter.RecordAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                }
                else
                {
                    await FirebirdSalePostingValidation.ValidateAddsAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialSaleRedemptionValidation.ValidateAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialSaleRedemptionValidation.ValidateEwicRedemptionAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    foreach (var line in posting.Sale.Inventory)
                        if (!(await Count(db, tx, "SELECT COUNT(*) FROM ITEMS WHERE ID=@value", line.Item.Id, cancellation).ConfigureAwait(false) > 0)) throw new SaleConflictException("Item " + line.Item.StableKey + " changed after this receipt was entered. Review the saved sale before continuing.");
                    FirebirdCommercialLog.AppendSales(posting.Sale.Documents.Sales);
                    foreach (var row in SaleSqlBuilder.SalesRows(posting.Sale)) await Insert(db, tx, row, cancellation).ConfigureAwait(false);
                    await CommercialCounters.EnrichRegistrationAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialPostingLog.RecordAdjustmentsAsync(db, tx, posting, await Setup.ReadCommercialCloseSetupAsync(db, tx, cancellation).ConfigureAwait(false), cancellation).ConfigureAwait(false);
                    await CommercialSaleEwicApproval.RecordAsync(db, tx, posting, cancellation).ConfigureAwait(false);
                    await CommercialSaleCloseVoid.RecordAsync(db, tx, posting, queued, cancellation).ConfigureAwait(false);
                }
                // On success the returned object owns the connection and transaction, and nothing
                // here commits; on any failure the connection is disposed before the error is
                // rethrown.
                return new FirebirdCommercialPostingTransaction(db, tx, posting, part, MoveToSales);
            }
            catch { await db.DisposeAsync().ConfigureAwait(false); throw; }
        }
        catch (FbException error) { throw new IOException(ConnectionDiagnostics.Humanize(error)); }
    }
#endif
    private static async Task<int> Count(FbConnection db, FbTransaction tx, string sql, object value, CancellationToken cancellation) { await using FbCommand command = new(sql, db, tx) { CommandTimeout = 5 }; command.Parameters.AddWithValue("@value", value); return Convert.ToInt32(await command.ExecuteScalarAsync(cancellation)); }
    private static async Task<InventoryLock> LockInventory(FbConnection db, FbTransaction tx, IReadOnlyList<int> ids, CancellationToken cancellation)
    {
        Dictionary<int, decimal> balances = new(); HashSet<int> deleted = [];
        // IDs are queried in batches of at most 64 parameters, so a receipt with 150 items runs
        // three locked selects of 64, 64 and 22 IDs.
        foreach (int[] batch in ids.Chunk(64))
        {
            string[] parameters = [.. batch.Select((_, i) => "@id" + i)];
            // Row locks are taken in ascending ID order, so two postings that share items acquire
            // them in the same sequence instead of deadlocking on each other.
            await using FbCommand command = new("SELECT ID,BALANCE FROM ITEMS_BAL WHERE ID IN (" + string.Join(",", parameters) + ") ORDER BY ID WITH LOCK", db, tx) { CommandTimeout = 5 };
            for (int i = 0; i < batch.Length; i++) command.Parameters.Add(parameters[i], FbDbType.Integer).Value = batch[i];
            var found = new HashSet<int>();
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            while (await reader.ReadAsync(cancellation))
            {
                int id = reader.GetInt32(0);
                // An ID returned twice or with a null balance is treated as deleted, and its
                // balance is dropped, so a row that is ambiguous never supplies a balance for the
                // conflict check.
                if (!found.Add(id) || reader.IsDBNull(1)) { balances.Remove(id); deleted.Add(id); }
                else if (!deleted.Contains(id)) balances.Add(id, Convert.ToDecimal(reader.GetValue(1)));
            }
            // IDs that the select did not return are also counted as deleted, so every requested
            // ID ends up either with a balance or in the deleted set.
            foreach (int id in batch.Where(id => !found.Contains(id))) deleted.Add(id);
        }
        return new(balances, deleted);
    }
    private static async Task Insert(FbConnection db, FbTransaction tx, SaleSqlInsert insert, CancellationToken cancellation)
    {
        await using var command = new FbCommand(insert.Sql, db, tx) { CommandTimeout = 5 };
        for (int i = 0; i < insert.Values.Count; i++)
        {
            var value = insert.Values[i];
            var parameter = command.Parameters.Add("@p" + i, value.Type);
            // Size, precision and scale are set only when positive, so zero leaves the provider
            // defaults in place.
            if (value.Size > 0) parameter.Size = value.Size;
            if (value.Precision > 0) { parameter.Precision = value.Precision; parameter.Scale = value.Scale; }
            parameter.Value = value.Value;
        }
        // Each receipt insert must affect exactly one row; any other count aborts the posting.
        if (await command.ExecuteNonQueryAsync(cancellation) != 1) throw new IOException("The receipt row was not inserted exactly once.");
    }
    private static async Task ValidateDepartmentCash(FbConnection db, FbTransaction tx, CommercialSalePosting posting, CancellationToken cancellation)
    {
        // Only lines with Borrador equal to 0 are checked, and when there are none SETUP is never
        // read.
        DetailLine[] rows = posting.Sale.Snapshot.Lines.Where(x => (DepartmentCash.IsMovement(x) || x.DepartmentCoupon) && x.Borrador == 0).ToArray();
        if (rows.Length == 0) return;
        int payin, payout, coupon;
        await using (FbCommand command = new("SELECT FIRST 2 PAYINDPTO,PAYOUTDPTO,COUPONDPTO FROM SETUP", db, tx) { CommandTimeout = 5 })
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellation))
        {
            if (!await reader.ReadAsync(cancellation)) throw new InvalidDataException("Cash department settings were not found.");
            // A null department setting reads as 0.
            payin = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)); payout = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
            coupon = reader.IsDBNull(2) ? 0 : Convert.ToInt32(reader.GetValue(2));
            if (await reader.ReadAsync(cancellation)) throw new InvalidDataException("Cash department settings are duplicated.");
        }
        // A coupon line must use the coupon department and neither cash department; any other line
        // must avoid the coupon department, and its in/out direction must match the current pay-in
        // and pay-out settings.
        foreach (var line in rows) if (line.DepartmentCoupon ? line.Depart != coupon || line.Depart == payin || line.Depart == payout : line.Depart == coupon || DepartmentCash.Direction(line.Depart, payin, payout) != line.DepartmentCash) throw new SaleConflictException("Department adjustment settings changed after this receipt was entered. Review its saved payment before continuing.");
        // Item departments are checked in batches of 100 distinct IDs, and a missing item or a
        // changed department rejects the sale.
        foreach (var group in rows.Select(x => x.Id).Distinct().Chunk(100))
        {
            await using FbCommand command = new("SELECT ID,DPTO FROM ITEMS WHERE ID IN (" + string.Join(",", group.Select((_, i) => "@i" + i)) + ")", db, tx) { CommandTimeout = 5 };
            for (int i = 0; i < group.Length; i++) command.Parameters.Add("@i" + i, FbDbType.Integer).Value = group[i];
            Dictionary<int, int> departments = [];
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            while (await reader.ReadAsync(cancellation)) if (!departments.TryAdd(Convert.ToInt32(reader.GetValue(0)), reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1)))) throw new InvalidDataException("A cash movement item is duplicated.");
            foreach (var row in rows.Where(x => group.Contains(x.Id))) if (!departments.TryGetValue(row.Id, out int department) || department != row.Depart) throw new SaleConflictException("A cash movement item or its department changed. Review the saved payment before continuing.");
        }
    }
    private static async Task<int> ExecuteCatalogWriteAsync(FbCommand command, CancellationToken cancellation)
    { SyncTransactionTrace.Record("Prepared", "CATALOG", string.Empty, "Server command before execution. Parameters are bound separately.", command.CommandText); int rows = await command.ExecuteNonQueryAsync(cancellation); SyncTransactionTrace.Record("Executed", "CATALOG", string.Empty, "Rows affected: " + rows + ". The enclosing transaction still owns COMMIT.", string.Empty); return rows; }
    private static async Task UpdateCreditPrice(FbConnection db, FbTransaction tx, int itemId, decimal price, CancellationToken cancellation)
    {
        // The credit price update is skipped entirely when SETUP has no VALUEFEEC column.
        await using (FbCommand field = new("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME='VALUEFEEC'", db, tx) { CommandTimeout = 5 })
        if (Convert.ToInt32(await field.ExecuteScalarAsync(cancellation)) == 0) return;
        decimal rate;
        await using (FbCommand read = new("SELECT FIRST 2 VALUEFEEC FROM SETUP", db, tx) { CommandTimeout = 5 })
        await using (FbDataReader reader = await read.ExecuteReaderAsync(cancellation))
        { if (!await reader.ReadAsync(cancellation)) throw new InvalidDataException("Credit pricing settings are unavailable."); rate = reader.IsDBNull(0) ? 0m : Convert.ToDecimal(reader.GetValue(0)); if (await reader.ReadAsync(cancellation)) throw new InvalidDataException("Credit pricing settings are ambiguous."); }
        if (!DualPricing.Enabled(rate)) return;
        decimal credit = DualPricing.CreditUnitPrice(price, rate);
        // The update writes only when FPRICE1 differs or is null, so an unchanged price leaves the
        // row untouched.
        await using FbCommand update = new("UPDATE ITEMS SET FPRICE1=@credit WHERE ID=@id AND (FPRICE1 IS NULL OR FPRICE1<>@credit)", db, tx) { CommandTimeout = 5 };
        update.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
        // The credit price is bound as decimal with precision 14 and scale 4.
        var value = update.Parameters.Add("@credit", FbDbType.Decimal); value.Precision = 14; value.Scale = 4; value.Value = credit;
        await update.ExecuteNonQueryAsync(cancellation);
    }
    public async Task<EwicConfiguration> ReadEwicConfigurationAsync(CancellationToken cancellation = default)
    {
        // All three reads share one repeatable-read transaction, so they see one consistent
        // snapshot.
        await using FbConnection db = NewConnection(main); await db.OpenAsync(cancellation); await using FbTransaction tx = await db.BeginTransactionAsync(IsolationLevel.RepeatableRead, cancellation);
        bool enabled = false, hidden = false, direct = false; int paymentInterface = -1;
        await using (FbCommand command = new("SELECT FIRST 1 EWIC,HWIC FROM SETUP", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellation))
        { if (!await reader.ReadAsync(cancellation)) throw new InvalidOperationException("The store Setup was not found."); enabled = !reader.IsDBNull(0) && Convert.ToInt32(reader.GetValue(0)) == 1; hidden = !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) == 1; }
        // When PAYSERVER has no rows, paymentInterface stays -1, which is distinct from the 0
        // given to a null TYPESERVER.
        await using (FbCommand command = new("SELECT FIRST 1 TYPESERVER,EWICSALE FROM PAYSERVER ORDER BY ID", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellation)) if (await reader.ReadAsync(cancellation)) { paymentInterface = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0)); direct = !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1)) == 1; }
        List<EwicProgram> programs = [];
        await using (FbCommand command = new("SELECT ID,DESCRIP,EWICVENDOR,EWICBINCARD,EWIC FROM EWICSETUP ORDER BY ID", db, tx))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellation))
        {
            // Null columns become empty strings and values are trimmed, so a program is active
            // only when its EWIC column reads exactly "1".
            string T(int index) => reader.IsDBNull(index) ? string.Empty : (Convert.ToString(reader.GetValue(index), CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            while (await reader.ReadAsync(cancellation)) programs.Add(new EwicProgram(Convert.ToInt32(reader.GetValue(0)), T(1), T(2), T(3), T(4) == "1"));
        }
        await tx.CommitAsync(cancellation); return new(enabled, hidden, paymentInterface, direct, programs);
    }
}
