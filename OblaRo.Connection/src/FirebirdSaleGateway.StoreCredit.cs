/*
 * Handles the store-credit and station-maintenance work of the Firebird sale gateway, all against
 * the main store database through connections opened per call. A station maintenance request is
 * checked against this gateway's target and paired server, then sent to the first populated action
 * among restaurant placement, device settings, loyalty, zero price and terminal address.
 * Store-credit code reads vouchers and the highest numbered voucher per station to seed new
 * numbers. It also issues or draws down a voucher inside the caller's sale transaction, and
 * compares an issued voucher row with the posted sale. The remaining methods read the tip
 * authorization flags and save a price for a catalog item under optimistic checks against the
 * values the caller last saw.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
    : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    /// <summary>Saves one station maintenance operation.</summary>
    public async Task<int> SaveStationMaintenanceAsync(
        StationMaintenance operation,
        int? assigned,
        Action<int> prepared,
        CancellationToken cancellation)
    {
        // Validation runs before any target check. Only one action branch below runs: the first
        // non-null one in this order wins, and a request with none of them ends in
        // ArgumentException.
        operation.Validate();
        // Maintenance is accepted only for this gateway's own target and only when a paired server
        // target has been set.
        if (operation.TargetId != TargetId || queuedServerTarget is null)
        {
            throw new SaleConflictException("Station maintenance requires its paired server connection.");
        }
        if (operation.RestaurantCatalog is { } placement)
        {
            return await SaveRestaurantPlacementAsync(operation, placement, assigned, prepared, cancellation);
        }
        if (operation.DeviceSettings is { } device)
        {
            // A non-null assigned value is the station or item identity prepared by an earlier
            // attempt. A retry that now points elsewhere is refused instead of being saved under a
            // different identity.
            if (assigned is not null && assigned.Value != operation.Station)
            {
                throw new SaleConflictException("The prepared device station changed.");
            }
            // The identity is reported through prepared before the save starts, so the caller
            // holds it even if the save then throws.
            prepared(operation.Station);
            await SaveStationDevicesAsync(operation.Station, operation.Cashier, device, cancellation);
            return operation.Station;
        }
        if (operation.Loyalty is { } loyalty)
        {
            // The loyalty path hands prepared to the profile save itself and returns the saved
            // profile's Id as the result.
            return (await SaveLoyaltyProfileAsync(loyalty.Desired, loyalty.Before, operation.Cashier, cancellation, prepared)).Id;
        }
        if (operation.ZeroPrice is { } price)
        {
            if (assigned is not null && assigned.Value != price.ItemId)
            {
                throw new SaleConflictException("The prepared price item changed.");
            }
            prepared(price.ItemId);
            await SetZeroCatalogPriceAsync(price, operation.Cashier, cancellation);
            return price.ItemId;
        }
        if (operation.JalreraAddress is { } terminal)
        {
            if (assigned is not null && assigned.Value != operation.Station)
            {
                throw new SaleConflictException("The prepared terminal station changed.");
            }
            prepared(operation.Station);
            await SaveJalreraAddressAsync(operation.Station, terminal.Serial, terminal.Address, cancellation, operation.Cashier);
            return operation.Station;
        }
        throw new ArgumentException("Unsupported station maintenance action.");
    }

    /// <summary>Reads one store credit voucher in a read-only transaction.</summary>
    public async Task<StoreCreditVoucher> ReadStoreCreditAsync(string code, CancellationToken cancellation = default)
    {
        // The code is normalized before the online check, so a malformed code fails the same way
        // whether or not the store database is reachable.
        code = StoreCredits.Code(code);
        if (!Online)
        {
            throw new InvalidOperationException("Connect to the store database to check a store credit.");
        }
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // A read-only, read-committed transaction waits at most five seconds for locked rows.
            // Only FbException is turned into IOException; not-found and duplicate errors from
            // ReadStoreCredit pass through unchanged.
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(5) });
            return await ReadStoreCredit(db, tx, code, cancellation);
        }
        catch (FbException) { throw new IOException("The store credit could not be checked. Its balance was not changed."); }
    }

    /// <summary>Reads one station's highest six-digit store-credit number so a new voucher cannot collide.</summary>
    public Task<StoreCreditNumberSeed> ReadStoreCreditSeedAsync(int station, CancellationToken cancellation = default)
        => ReadStoreCreditSeedAsync(station, 0, cancellation);

    /// <summary>Starts above both the legacy station's last used voucher number and the highest issued one.</summary>
    public Task<StoreCreditNumberSeed> ReadStoreCreditSeedAsync(int station, LegacyPosSequence legacy, CancellationToken cancellation = default)
    {
        // A null NextStoreCredit is accepted and treated as 1. Values outside 0 to 1,000,000 stop
        // issuing before any database call.
        if (legacy.NextStoreCredit is < 0 or > 1_000_000)
        {
            throw new InvalidOperationException("Check the station's store credit numbering before issuing a voucher.");
        }
        // The next number is turned into a last-used bound, clamped at zero. For example, next 200
        // gives 199, and next 0, 1 or null all give 0.
        return ReadStoreCreditSeedAsync(station, Math.Max(0, (legacy.NextStoreCredit ?? 1) - 1), cancellation);
    }

    private async Task<StoreCreditNumberSeed> ReadStoreCreditSeedAsync(int station, int lastUsedLowerBound, CancellationToken cancellation)
    {
        // Stations must fit the two-digit prefix and the bound must fit six digits, matching the
        // nine-character SS-NNNNNN code shape.
        if (!Online || station is < 1 or > 99 || lastUsedLowerBound is < 0 or > 999_999)
        {
            throw new InvalidOperationException("Check the station's store credit numbering before issuing a voucher.");
        }
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(5) });
            // Only trimmed nine-character codes under this station's prefix are considered.
            // Because they share a prefix and length, the string MAX equals the numeric maximum
            // once the digits are checked.
            await using var c = new FbCommand("SELECT MAX(NOCREDIT) FROM SCREDIT WHERE NOCREDIT STARTING WITH @prefix AND CHAR_LENGTH(TRIM(NOCREDIT))=9", db, tx) { CommandTimeout = 5 };
            // Station 7 gives the prefix "07-".
            c.Parameters.Add("@prefix", FbDbType.VarChar, 3).Value = station.ToString("00", CultureInfo.InvariantCulture) + "-";
            var latest = 0;
            if (await c.ExecuteScalarAsync(cancellation) is { } value and not DBNull)
            {
                var text = Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
                // The highest match must have exactly six digits after the prefix, otherwise
                // numbering stops. For example, "07-000123" parses to 123.
                if (text.Length != 9 || text.AsSpan(3).ContainsAnyExceptInRange('0', '9'))
                {
                    throw new InvalidDataException("A store credit number has an unexpected format. Check numbering before issuing a new one.");
                }
                latest = int.Parse(text.AsSpan(3), CultureInfo.InvariantCulture);
            }
            // The seed is the larger of the database maximum and the legacy bound. With a highest
            // issued 123 and a legacy next of 200, the seed is 199.
            return new(TargetId, station, Math.Max(latest, lastUsedLowerBound));
        }
        catch (FbException) { throw new IOException("The store credit sequence could not be checked. No voucher was issued."); }
    }

    /// <summary>
    /// Reads a voucher within the caller's transaction and requires exactly one matching row. A
    /// second row raises a duplicate error, and the result is checked by StoreCredits.Validate
    /// before it is returned.
    /// </summary>
    private async Task<StoreCreditVoucher> ReadStoreCredit(FbConnection db, FbTransaction tx, string code, CancellationToken cancellation)
    {
        await using var c = new FbCommand("SELECT NOCREDIT,INVOICE,XDATE,AMOUNT,BALANCE FROM SCREDIT WHERE NOCREDIT=@code", db, tx) { CommandTimeout = 5 };
        c.Parameters.Add("@code", FbDbType.VarChar, 11).Value = code;
        await using var r = await c.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation)) { throw new InvalidOperationException("This store credit was not found."); }
        // Reader ordinals follow the SELECT list: 3 is AMOUNT, 4 is BALANCE and 2 is XDATE.
        var voucher = new StoreCreditVoucher(TargetId, r.GetString(0).Trim(), false, r.GetString(1).Trim(), r.GetDecimal(3), r.GetDecimal(4), r.GetDateTime(2));
        if (await r.ReadAsync(cancellation)) { throw new InvalidDataException("The store credit number is duplicated."); }
        StoreCredits.Validate(voucher, 1);
        return voucher;
    }

    /// <summary>
    /// Runs inside the sale's own transaction and never commits. Any exception leaves the caller to
    /// decide the outcome of the whole sale.
    /// </summary>
    private async Task ApplySaleStoreCredit(FbConnection db, FbTransaction tx, CommercialSalePosting posting, CancellationToken cancellation)
    {
        // Signed amounts of all store-credit tenders are summed. A net of zero, including tenders
        // that cancel out, touches no voucher.
        var amount = posting.Sale.Tenders.Where(x => x.Kind == TenderKind.StoreCredit).Sum(x => x.SignedAmount);
        if (amount == 0m) { return; }
        var voucher = posting.Sale.Snapshot.Header.StoreCredit;
        if (voucher.Issue)
        {
            // A reserved code that already exists is refused rather than overwritten.
            if (await Count(db, tx, "SELECT COUNT(*) FROM SCREDIT WHERE NOCREDIT=@value", voucher.Code, cancellation) != 0)
            {
                throw new SaleConflictException("This reserved store credit number already exists. Review the saved refund; the existing voucher was preserved.");
            }
            await using var insert = new FbCommand("INSERT INTO SCREDIT (NOCREDIT,INVOICE,NUMCLI,XDATE,AMOUNT,BALANCE) VALUES (@code,@invoice,0,@date,@amount,@balance)", db, tx) { CommandTimeout = 5 };
            insert.Parameters.Add("@code", FbDbType.VarChar, 11).Value = voucher.Code;
            insert.Parameters.Add("@invoice", FbDbType.VarChar, 11).Value = posting.Receipt.Invoice;
            insert.Parameters.Add("@date", FbDbType.Date).Value = posting.Receipt.ReceiptTime.Date;
            // A new voucher stores the negated tender total as both original amount and balance. A
            // tender total of -25.00 creates a voucher of 25.00 with 25.00 remaining.
            StoreCreditMoney(insert, "@amount", -amount);
            StoreCreditMoney(insert, "@balance", -amount);
            // Exactly one inserted row is required; any other count ends the posting.
            if (await insert.ExecuteNonQueryAsync(cancellation) != 1) { throw new SaleConflictException("The new store credit was not inserted exactly once."); }
            return;
        }
        // For an existing voucher, the row is re-read under the sale transaction and must still
        // match the invoice, issue date and original amount the sale was built from.
        var current = await ReadStoreCredit(db, tx, voucher.Code, cancellation);
        if (current.Invoice != voucher.Invoice || current.IssuedOn.Date != voucher.IssuedOn.Date || current.OriginalAmount != voucher.OriginalAmount)
        {
            throw new SaleConflictException("The original store credit record changed. Review the saved payment.");
        }
        // The draw cannot exceed the balance now stored. With 30.00 remaining, a 40.00 tender is
        // refused before anything changes.
        if (amount > current.ObservedBalance)
        {
            throw new SaleConflictException("The store credit balance changed. Review the saved payment; no voucher balance or receipt was changed.");
        }
        // The STCREDIT_BAL procedure is checked before it is executed. The trace records that the
        // procedure shares the sale transaction.
        await FirebirdBalanceProcedures.ValidateAsync(db, tx, "STCREDIT_BAL", cancellation);
        SyncTransactionTrace.Record("Prepared", "SCREDIT", "BALANCE", "The existing store-credit procedure shares the sale transaction.", "EXECUTE PROCEDURE STCREDIT_BAL(@code,@amount)");
        await using var statement = new FbCommand("EXECUTE PROCEDURE STCREDIT_BAL(@code,@amount)", db, tx) { CommandTimeout = 5 };
        statement.Parameters.Add("@code", FbDbType.VarChar, 11).Value = voucher.Code;
        StoreCreditMoney(statement, "@amount", amount);
        await statement.ExecuteNonQueryAsync(cancellation);
        // The voucher is re-read after the procedure to confirm its effect. With 30.00 before and
        // 12.50 applied, the balance must read exactly 17.50, and the invoice and original amount
        // must be unchanged.
        var updated = await ReadStoreCredit(db, tx, voucher.Code, cancellation);
        if (updated.ObservedBalance != current.ObservedBalance - amount || updated.OriginalAmount != current.OriginalAmount || updated.Invoice != current.Invoice)
        {
            throw new CloseoutQueueApplyException("The store-credit procedure did not produce the expected balance. The sale was not committed.", "SCREDIT", "BALANCE", "Balance");
        }
        SyncTransactionTrace.Record("Verified", "SCREDIT", "BALANCE", "Store-credit balance verified before COMMIT.", "");
    }

    /// <summary>
    /// Adds a DECIMAL(12,2) parameter, the same money shape used for SCREDIT amounts and catalog
    /// prices below.
    /// </summary>
    private static void StoreCreditMoney(FbCommand c, string name, decimal amount)
    {
        var parameter = c.Parameters.Add(name, FbDbType.Decimal);
        parameter.Precision = 12;
        parameter.Scale = 2;
        parameter.Value = amount;
    }

    /// <summary>
    /// Builds the SCREDIT row expected from the posting and compares it with what the database
    /// holds. It then folds that outcome into the header comparison: the result stays only if both
    /// agree, otherwise it becomes Different. Both observed hashes are fingerprinted together.
    /// </summary>
    private static async Task<FirebirdPostingComparison> CompareIssuedStoreCredit(
        FbConnection db,
        FbTransaction tx,
        CommercialSalePosting posting,
        FirebirdPostingComparison header,
        CancellationToken cancellation)
    {
        var voucher = posting.Sale.Snapshot.Header.StoreCredit;
        // The expected row covers NOCREDIT, INVOICE, XDATE and AMOUNT only, so later balance
        // changes do not affect the comparison.
        var expected = new SaleSqlInsert("SCREDIT", [
            new SaleSqlValue("NOCREDIT", FbDbType.VarChar, voucher.Code, 11, 0, 0),
            new SaleSqlValue("INVOICE", FbDbType.VarChar, posting.Receipt.Invoice, 11, 0, 0),
            new SaleSqlValue("XDATE", FbDbType.Date, posting.Receipt.ReceiptTime.Date, 0, 0, 0),
            new SaleSqlValue("AMOUNT", FbDbType.Decimal, StoreCredits.Applied(posting.Sale.Snapshot), 0, 12, 2)]);
        // FIRST 2 is enough to expose a duplicate code without reading further rows.
        await using var c = new FbCommand("SELECT FIRST 2 NOCREDIT,INVOICE,XDATE,AMOUNT FROM SCREDIT WHERE NOCREDIT=@code", db, tx) { CommandTimeout = 5 };
        c.Parameters.Add("@code", FbDbType.VarChar, 11).Value = voucher.Code;
        var rows = new List<IReadOnlyList<object?>>();
        await using (var r = await c.ExecuteReaderAsync(cancellation))
        {
            while (await r.ReadAsync(cancellation))
            {
                var values = new object[4];
                r.GetValues(values);
                rows.Add(values);
            }
        }
        var comparison = FirebirdPostingComparison.Compare([expected], rows);
        return header with
        {
            Result = header.Result == comparison.Result ? header.Result : CommercialReviewResult.Different,
            ObservedHash = CommercialSaleRules.Fingerprint((header.ObservedHash, comparison.ObservedHash))
        };
    }

    /// <summary>Reads the JALRERA tip authorization policy from the store database.</summary>
    public async Task<JalreraTipAuthorizationSettings> ReadTipAuthorizationSettingsAsync(int station, CancellationToken cancellation = default)
    {
        // Stations outside 1 to 99 are rejected before a connection is opened.
        if (station is < 1 or > 99) { throw new ArgumentException("The station is invalid."); }
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var tx = await db.BeginTransactionAsync(cancellation);
        // A flag counts only as integer or string 0 or 1. A missing row, null or any other value
        // raises InvalidDataException.
        async Task<int> ReadFlag(string sql, params (string Name, object Value)[] values)
        {
            await using var c = new FbCommand(sql, db, tx) { CommandTimeout = 5 };
            foreach (var (name, value) in values) { c.Parameters.Add(name, value); }
            var flag = await c.ExecuteScalarAsync(cancellation);
            if (flag is 1 or "1") { return 1; }
            if (flag is 0 or "0") { return 0; }
            throw new InvalidDataException("The JALRERA tip configuration could not be read.");
        }
        // The policy comes from the PAYSERVER row with the lowest ID.
        var tip = await ReadFlag("SELECT FIRST 1 TIP_AUTH FROM PAYSERVER ORDER BY ID");
        var preauth = await ReadFlag("SELECT PREAUTH FROM STATION WHERE ID=@station", ("@station", station));
        if (tip is not (0 or 1) || preauth is not (0 or 1)) { throw new InvalidDataException("The PREAUTH tip configuration is invalid."); }
        await tx.CommitAsync(cancellation);
        // Tip authorization is on only when both the server flag and the station's PREAUTH flag
        // are 1. The two flags are also returned separately.
        return new(tip == 1 && preauth == 1, tip == 1, preauth == 1);
    }

    public async Task SetZeroCatalogPriceAsync(ZeroPriceChoice choice, int cashier, CancellationToken cancellation = default)
    {
        if (!Online) { throw new InvalidOperationException("Catalog price changes require the online connection."); }
        if (choice.ItemId <= 0) { throw new ArgumentException("Select an existing catalog item."); }
        // The price is checked against a zero cost first, so an invalid request fails before any
        // connection. It is checked again below with the item's real cost.
        ZeroPriceChoice.ValidatePrice(choice.Price, 0m);
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion | FbTransactionBehavior.Wait | FbTransactionBehavior.Write,
                WaitTimeout = TimeSpan.FromSeconds(5)
            });
            // The setup must have exactly one row with PRICEPOS0 equal to 1, and the cashier must
            // be an employee with POS equal to 1. Both are checked inside the write transaction.
            if (await Count(db, tx, "SELECT COUNT(*) FROM SETUP WHERE PRICEPOS0=@value", 1, cancellation) != 1 ||
                await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashier, cancellation) != 1)
            {
                throw new InvalidOperationException("Automatic price setup is no longer enabled for this cashier or installation.");
            }
            var activeItems = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
            decimal cost, previousPrice, previousVprice;
            int tax1, tax2, tax3, tax4, tax5;
            // WITH LOCK holds the active item row for this transaction. A concurrent writer waits
            // up to the five-second timeout instead of changing the price between this read and
            // the update.
            await using (var current = new FbCommand($"SELECT COST,PRICE1,VPRICE1,TAX1,TAX2,TAX3,TAX4,TAX5 FROM ITEMS WHERE ID=@id AND {activeItems} WITH LOCK", db, tx) { CommandTimeout = 5 })
            {
                current.Parameters.Add("@id", FbDbType.Integer).Value = choice.ItemId;
                await using var r = await current.ExecuteReaderAsync(cancellation);
                if (!await r.ReadAsync(cancellation)) { throw new InvalidOperationException("The catalog item no longer exists."); }
                cost = Convert.ToDecimal(r.GetValue(0)); previousPrice = Convert.ToDecimal(r.GetValue(1)); previousVprice = Convert.ToDecimal(r.GetValue(2));
                tax1 = Convert.ToInt32(r.GetValue(3)); tax2 = Convert.ToInt32(r.GetValue(4)); tax3 = Convert.ToInt32(r.GetValue(5)); tax4 = Convert.ToInt32(r.GetValue(6)); tax5 = Convert.ToInt32(r.GetValue(7));
                if (await r.ReadAsync(cancellation)) { throw new InvalidOperationException("The catalog item identity is ambiguous."); }
            }
            ZeroPriceChoice.ValidatePrice(choice.Price, cost);
            // The item's five tax codes must equal those the caller priced with.
            if (tax1 != choice.Tax1 || tax2 != choice.Tax2 || tax3 != choice.Tax3 || tax4 != choice.Tax4 || tax5 != choice.Tax5)
            {
                throw new SaleConflictException("The item's tax settings changed. Its catalog price was preserved.");
            }
            TaxRates rates;
            // TAXTABLE must hold exactly one row of rates.
            await using (var taxes = new FbCommand("SELECT VALUETAX1,VALUETAX2,VALUETAX3,VALUETAX4,VALUETAX5 FROM TAXTABLE", db, tx) { CommandTimeout = 5 })
            {
                await using var r = await taxes.ExecuteReaderAsync(cancellation);
                if (!await r.ReadAsync(cancellation)) { throw new InvalidOperationException("The current tax rates are unavailable."); }
                rates = new TaxRates(Convert.ToDecimal(r.GetValue(0)), Convert.ToDecimal(r.GetValue(1)), Convert.ToDecimal(r.GetValue(2)), Convert.ToDecimal(r.GetValue(3)), Convert.ToDecimal(r.GetValue(4)));
                if (await r.ReadAsync(cancellation)) { throw new InvalidOperationException("The current tax rates are ambiguous."); }
            }
            // The price including tax is recomputed from the locked tax codes and current rates.
            // It must equal the caller's Vprice, otherwise the rates have moved since the request
            // was built.
            if (ZeroPriceChoice.WithTax(choice.Price, tax1, tax2, tax3, tax4, tax5, rates) != choice.Vprice)
            {
                throw new SaleConflictException("The tax rates changed. Its catalog price was preserved; reload the rates before trying again.");
            }
            // The stored VPRICE1 is the requested value rounded to two decimals through
            // Pos01Calculator, and that rounded value is what the comparisons below use.
            var priceWithTax = Pos01Calculator.Numeric(choice.Vprice, 2);
            // The requested price is already stored, so a repeated request leaves it unchanged.
            if (previousPrice == choice.Price && previousVprice == priceWithTax)
            {
                // Rolling back releases the row lock without writing anything.
                await tx.RollbackAsync(cancellation);
                return;
            }
            // The row must still hold the prices the caller last saw. This optimistic check
            // refuses to overwrite a change made in between.
            if (previousPrice != choice.PreviousPrice || previousVprice != choice.PreviousVprice)
            {
                throw new SaleConflictException("Another operation changed the item's catalog price. That price was preserved.");
            }
            await using (var update = new FbCommand("UPDATE ITEMS SET PRICE1=@price,VPRICE1=@vprice WHERE ID=@id", db, tx) { CommandTimeout = 5 })
            {
                update.Parameters.Add("@id", FbDbType.Integer).Value = choice.ItemId;
                var price = update.Parameters.Add("@price", FbDbType.Decimal); price.Precision = 12; price.Scale = 2; price.Value = choice.Price;
                var vprice = update.Parameters.Add("@vprice", FbDbType.Decimal); vprice.Precision = 12; vprice.Scale = 2; vprice.Value = priceWithTax;
                if (await update.ExecuteNonQueryAsync(cancellation) != 1)
                {
                    throw new IOException("The catalog price was not saved.");
                }
            }
            // The related credit price is updated in the same transaction, so it commits or fails
            // together with the item price.
            await UpdateCreditPrice(db, tx, choice.ItemId, choice.Price, cancellation);
            // Cancellation is checked once more before commit. The commit itself receives no
            // token, so it is not interrupted partway.
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync(CancellationToken.None);
        }
        catch (FbException)
        {
            throw new IOException("The catalog price was not confirmed. Check its current price before repeating the update.");
        }
    }

    /// <summary>
    /// Column names of a restaurant placement option row, kept in a fixed order.
    /// </summary>
    private static readonly string[] PlacementOptionColumns =
    [
        "CODMENU",
        "NAMEMENU",
        "IDMENU",
        "DESCRIP",
        "CMD",
        "BTNCOLOR",
        "IMG",
        "TYPE",
        "PRICE",
        "COST",
        "PIZZA",
        "QTY",
        "XSORT",
        "XACTIVE",
        "XCHECK",
        "TAX1",
        "TAX2",
        "TAX3",
        "MODI",
        "CKAWAL"
    ];
}
