using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway,
    ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task<int> PublishPaidOutAsync(PaidOutRecord record, Action<int> prepared, CancellationToken cancellation = default)
    {
        PaidOutRules.Validate(record);
        PaidOutRequest request = record.Request;
        // Only a pending record on this connection's own target, while online, may be published.
        if (record.Cancelled || record.Completed || request.TargetId != TargetId || !Online)
            throw new SaleConflictException("Use the verified online connection for this pending paid out.");
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = PaidOutTransaction(db, true);
            // This makes publishing idempotent. If the row already exists, the caller gets its ID,
            // the transaction rolls back, and no second payment is recorded.
            if (await FindPaidOut(db, tx, record, cancellation) is int existing)
            {
                prepared(existing);
                await tx.RollbackAsync(cancellation);
                return existing;
            }
            // The record already holds a database ID that no longer matches its row. Inserting
            // again could pay twice, so this path always refuses.
            if (record.DatabaseId != null)
                throw new SaleConflictException("The saved paid out was not found. Review and cancel the unsent operation before entering a replacement; do not pay twice.");
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", request.Cashier, cancellation) != 1
                || await Count(db, tx, "SELECT COUNT(*) FROM STATION WHERE ID=@value", request.Station, cancellation) != 1)
                throw new SaleConflictException("The paid-out cashier or station is no longer enabled.");
            await CheckPaidOutParty(db, tx, "VENDOR", request.Vendor, cancellation);
            await CheckPaidOutParty(db, tx, "DPTO", request.Department, cancellation);
            await using FbCommand insert = new(
                """
                INSERT INTO PAIDOUT(DESCRIP,IDDPTO,DPTO,IDVENDOR,VENDOR,AMOUNT,XDATE,XTIME,VCHECK,CASH)
                VALUES(@memo,@department,@departmentName,@vendor,@vendorName,@amount,@date,@time,0,@amount) RETURNING ID
                """, db, tx)
            { CommandTimeout = 5 };
            insert.Parameters.Add("@memo", FbDbType.VarChar, 100).Value = request.Description;
            insert.Parameters.Add("@department", FbDbType.Integer).Value = request.Department.Id;
            insert.Parameters.Add("@departmentName", FbDbType.VarChar, 30).Value = request.Department.Name;
            insert.Parameters.Add("@vendor", FbDbType.Integer).Value = request.Vendor.Id;
            insert.Parameters.Add("@vendorName", FbDbType.VarChar, 40).Value = request.Vendor.Name;
            var amount = insert.Parameters.Add("@amount", FbDbType.Decimal); amount.Precision = 10; amount.Scale = 2; amount.Value = request.Amount;
            insert.Parameters.Add("@date", FbDbType.Date).Value = request.At.Date;
            insert.Parameters.Add("@time", FbDbType.VarChar, 8).Value = request.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            int id = Convert.ToInt32(await insert.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture);
            if (id <= 0) throw new SaleConflictException("PAIDOUT did not return a valid receipt ID.");
            // The ID is handed to the caller before commit, so the saved record can hold it. If
            // the commit outcome is lost, a retry finds the row by that ID instead of by its
            // fields.
            prepared(id);
            // This is the last point where cancellation is honoured. The commit itself is not
            // given the token, so it is never abandoned halfway.
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync();
            return id;
        }
        catch (FbException)
        {
            // Any Firebird failure leaves the outcome unknown, because the commit may or may not
            // have landed. The caller must keep the saved record and check again rather than pay
            // again.
            throw new IOException("The server did not confirm the paid out. Keep this saved operation and check its confirmation before paying again.");
        }
    }

    public async Task CancelUnpostedPaidOutAsync(PaidOutRecord record, Action cancelled, CancellationToken cancellation = default)
    {
        PaidOutRules.Validate(record);
        if (record.Completed || record.Request.TargetId != TargetId || !Online)
            throw new SaleConflictException("Only a pending paid out can be checked through its original online connection.");
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = PaidOutTransaction(db, false);
            // Cancelling is allowed only when the server has no matching row. Otherwise the local
            // record would be dropped while the payment exists.
            if (await FindPaidOut(db, tx, record, cancellation) != null)
                throw new SaleConflictException("The server already contains this paid out. Check confirmation to finish its saved receipt.");
            // The callback runs inside the read-locked transaction, before rollback, so no insert
            // can slip in between the check and the cancellation.
            cancelled();
            await tx.RollbackAsync(cancellation);
        }
        catch (FbException) { throw new IOException("The paid-out status could not be checked. Its saved operation was retained."); }
    }

    /// <summary>
    /// Writers take a protected write lock on PAIDOUT, so the duplicate search and the insert run
    /// as one step against every other writer using this helper. Readers take a protected read
    /// lock, so a check never overlaps an insert. Waits give up after 5 seconds.
    /// </summary>
    private static FbTransaction PaidOutTransaction(FbConnection db, bool writing) => db.BeginTransaction(new FbTransactionOptions
    {
        TransactionBehavior = (writing ? FbTransactionBehavior.Write : FbTransactionBehavior.Read)
            | FbTransactionBehavior.Wait | FbTransactionBehavior.RecVersion | FbTransactionBehavior.ReadCommitted,
        WaitTimeout = TimeSpan.FromSeconds(5),
        LockTables = new Dictionary<string, FbTransactionBehavior>
        {
            ["PAIDOUT"] = (writing ? FbTransactionBehavior.LockWrite : FbTransactionBehavior.LockRead) | FbTransactionBehavior.Protected,
        },
    });

    private static async Task<int?> FindPaidOut(FbConnection db, FbTransaction tx, PaidOutRecord record, CancellationToken cancellation)
    {
        // Without a database ID, a match needs the same date, the time to the second, department,
        // memo, vendor and amount. Only IDs above the highest RESETTLE SKEY with VCHECK=0 are
        // searched. With an ID, the row must also still carry the same memo, department, vendor
        // and amount.
        await using FbCommand command = new(record.DatabaseId == null
            ? """
              SELECT FIRST 1 ID FROM PAIDOUT
              WHERE ID>COALESCE((SELECT MAX(SKEY) FROM RESETTLE),0)
              AND XDATE=@date AND XTIME=@time AND IDDPTO=@department AND DESCRIP=@memo AND IDVENDOR=@vendor AND AMOUNT=@amount AND VCHECK=0
              ORDER BY ID DESC
              """
            : "SELECT FIRST 1 ID FROM PAIDOUT WHERE ID=@value AND DESCRIP=@memo AND IDDPTO=@department AND IDVENDOR=@vendor AND AMOUNT=@amount",
            db, tx)
        { CommandTimeout = 5 };
        var request = record.Request;
        if (record.DatabaseId == null)
        {
            command.Parameters.Add("@date", FbDbType.Date).Value = request.At.Date;
            // The time is compared as the same "HH:mm:ss" text the insert writes. For example,
            // 14:05:09.700 is stored and matched as "14:05:09", and the fraction is dropped.
            command.Parameters.Add("@time", FbDbType.VarChar, 8).Value = request.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
        else command.Parameters.Add("@value", FbDbType.BigInt).Value = record.DatabaseId;
        command.Parameters.Add("@department", FbDbType.BigInt).Value = request.Department.Id;
        command.Parameters.Add("@memo", FbDbType.VarChar, 100).Value = request.Description;
        command.Parameters.Add("@vendor", FbDbType.BigInt).Value = request.Vendor.Id;
        var amount = command.Parameters.Add("@amount", FbDbType.Decimal); amount.Precision = 10; amount.Scale = 2; amount.Value = request.Amount;
        object? value = await command.ExecuteScalarAsync(cancellation);
        if (value == null || value is DBNull) return null;
        int id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        return id > 0 ? id : throw new InvalidDataException("PAIDOUT returned an invalid ID.");
    }

    private static async Task CheckPaidOutParty(FbConnection db, FbTransaction tx, string table, PaidOutParty party, CancellationToken cancellation)
    {
        await using FbCommand command = new($"SELECT DESCRIP FROM {table} WHERE ID=@id WITH LOCK", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = party.Id;
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        // This needs exactly one row whose trimmed DESCRIP equals the name the cashier chose. A
        // missing row, a renamed row or a duplicate ID all reject the paid out. WITH LOCK holds
        // the row until commit.
        if (!await reader.ReadAsync(cancellation) || reader.GetString(0).Trim() != party.Name || await reader.ReadAsync(cancellation))
            throw new SaleConflictException("The vendor or department changed. Cancel the unsent paid out and choose it again.");
    }

    public async Task<int> ReadPaymentInterfaceAsync(CancellationToken cancellation = default)
    {
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbCommand command = new("SELECT FIRST 1 TYPESERVER FROM PAYSERVER ORDER BY ID", db);
        object? value = await command.ExecuteScalarAsync(cancellation);
        if (value == null || value is DBNull) return 0;
        int interfaceType = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        // An empty PAYSERVER reads as interface 0. Stored values outside 0 to 6 are rejected
        // rather than passed on.
        return interfaceType is >= 0 and <= 6 ? interfaceType : throw new InvalidOperationException("The PAYSERVER payment interface is invalid.");
    }

    public async Task<JalreraTerminalSettings> ReadJalreraSettingsAsync(int station, CancellationToken cancellation = default)
    {
        // Interface 6 sends both reading and saving to the CodePay settings instead of the STATION
        // JALRERA columns.
        if (await ReadPaymentInterfaceAsync(cancellation) == 6) return await ReadCodePaySettingsAsync(station, cancellation);
        var snapshot = activeStationReceipt;
        // The cached receipt snapshot is used only when it belongs to the requested station. Any
        // other station reads STATION directly.
        if (snapshot?.Station == station) return snapshot.Snapshot.JalreraSettings();
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbCommand command = new("SELECT COMMTYPE,IPADDRESS,PPORT,SERIALPORT,BAUDRATE,SNPAX,PROCESSOR FROM STATION WHERE ID=@station", db);
        command.Parameters.Add("@station", FbDbType.Integer).Value = station;
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation)) throw new InvalidOperationException("The station PINPAD settings were not found.");
        // A null PROCESSOR counts as 0 before the JALRERA compatibility check.
        byte processor = reader.IsDBNull(6) ? (byte)0 : Convert.ToByte(reader.GetValue(6), CultureInfo.InvariantCulture);
        StationPinpadProcessor.RequireJalreraCompatible(processor);
        return new(reader.GetString(0).ToUpperInvariant(), reader.GetString(1), Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
            reader.GetString(3), Convert.ToInt32(reader.GetValue(4), CultureInfo.InvariantCulture), reader.GetString(5), 120000);
    }

    public async Task SaveJalreraAddressAsync(int station, string expectedSerial, string address, CancellationToken cancellation = default, int? cashier = null)
    {
        if (await ReadPaymentInterfaceAsync(cancellation) == 6) { await SaveCodePayAddressAsync(station, expectedSerial, address, cancellation, cashier); return; }
        try
        {
            await using FbConnection db = NewConnection(main);
            await db.OpenAsync(cancellation);
            await WriteJalreraSettingsAsync(db, station, expectedSerial, address, cancellation, cashier);
        }
        catch (FbException)
        {
            throw new IOException("The station PINPAD setting was not confirmed. Check PINPAD setup before trying again.");
        }
    }

    public async Task OverrideCatalogPriceAsync(PriceOverrideChoice choice, int cashier, CancellationToken cancellation = default)
    {
        // The first validation needs no database access. The full check against the item's cost
        // happens after the locked read.
        choice.Validate(0m);
        if (!Online) throw new InvalidOperationException("Catalog changes require the online connection.");
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait
                    | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion,
                WaitTimeout = TimeSpan.FromSeconds(5),
            });
            if (await Count(db, tx, "SELECT COUNT(*) FROM SETUP WHERE ASKCPRICE=@value", 1, cancellation) != 1
                || await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", cashier, cancellation) != 1)
                throw new InvalidOperationException("Catalog price override is no longer enabled for this station or cashier.");
            // Only the item row that passes the active-archive filter is considered and locked.
            string archive = await CatalogArchive.Active(db, tx, "ITEMS", "", cancellation);
            await using FbCommand itemCommand = new($"SELECT COST,PRICE1,VPRICE1,FOODSTAMP,WIC,TAX1 FROM ITEMS WHERE ID=@id AND {archive} WITH LOCK", db, tx)
            { CommandTimeout = 5 };
            itemCommand.Parameters.Add("@id", FbDbType.Integer).Value = choice.ItemId;
            decimal cost, price, withTax;
            int food, wic, tax;
            await using (FbDataReader row = await itemCommand.ExecuteReaderAsync(cancellation))
            {
                if (!await row.ReadAsync(cancellation)) throw new InvalidOperationException("The catalog item no longer exists.");
                cost = Convert.ToDecimal(row.GetValue(0)); price = Convert.ToDecimal(row.GetValue(1)); withTax = Convert.ToDecimal(row.GetValue(2));
                food = row.IsDBNull(3) ? 0 : Convert.ToInt32(row.GetValue(3)); wic = row.IsDBNull(4) ? 0 : Convert.ToInt32(row.GetValue(4));
                tax = row.IsDBNull(5) ? 0 : Convert.ToInt32(row.GetValue(5));
                // A second row for the same ID stops the change rather than letting it pick one.
                if (await row.ReadAsync(cancellation)) throw new InvalidOperationException("The catalog item identity is ambiguous.");
            }
            choice.Validate(cost);
            // The rate is VALUETAX1 as a multiplier. For example, VALUETAX1 7 gives 1.07, so a
            // price of 2.00 is expected to have a taxed price of 2.14.
            await using FbCommand taxCommand = new("SELECT (VALUETAX1/100)+1 FROM TAXTABLE", db, tx) { CommandTimeout = 5 };
            decimal rate;
            await using (FbDataReader row = await taxCommand.ExecuteReaderAsync(cancellation))
            {
                if (!await row.ReadAsync(cancellation) || row.IsDBNull(0)) throw new InvalidOperationException("The catalog tax rate is unavailable.");
                rate = Pos01Calculator.Numeric(Convert.ToDecimal(row.GetValue(0)), 4);
                if (await row.ReadAsync(cancellation)) throw new InvalidOperationException("The catalog tax rate is ambiguous.");
            }
            // If price, taxed price and all three flags already match, nothing is written.
            // Repeating the same override leaves the catalog untouched.
            if (price == choice.Price && withTax == Pos01Calculator.Numeric(choice.Price * rate, 2)
                && food == choice.Foodstamp && wic == choice.Wic && tax == choice.Tax1)
            {
                await tx.RollbackAsync(cancellation);
                return;
            }
            await using (FbCommand update = new("EXECUTE PROCEDURE CPRICE(@id,@price,@tax,@wic,@ebt)", db, tx) { CommandTimeout = 5 })
            {
                update.Parameters.Add("@id", FbDbType.Integer).Value = choice.ItemId;
                var parameter = update.Parameters.Add("@price", FbDbType.Decimal); parameter.Precision = 12; parameter.Scale = 2; parameter.Value = choice.Price;
                update.Parameters.Add("@tax", FbDbType.SmallInt).Value = (short)choice.Tax1;
                update.Parameters.Add("@wic", FbDbType.SmallInt).Value = (short)choice.Wic;
                update.Parameters.Add("@ebt", FbDbType.SmallInt).Value = (short)choice.Foodstamp;
                await update.ExecuteNonQueryAsync(cancellation);
            }
            // CPRICE and the credit price update share the transaction, so either both land or
            // neither does.
            await UpdateCreditPrice(db, tx, choice.ItemId, choice.Price, cancellation);
            cancellation.ThrowIfCancellationRequested();
            await tx.CommitAsync();
        }
        catch (FbException)
        {
            throw new IOException("The catalog price change was not confirmed. Check the item's current catalog price before trying again.");
        }
    }

#if LEGACY_POSTING // another version's queued posting path (nextSale, writeSalePosting, ...); kept out of the build
    private async Task<ICommercialPostingTransaction?> BeginQueuedPostingAsync(
        CommercialSalePosting posting, SalePostingPart part, CommercialSaleEnvelope queued,
        FirebirdSaleWritePlan plan, CancellationToken cancellation)
    {
        if (queued.Intent.CreatedAt == null)
            throw new PosValidationException("A queued sale needs its local creation time before it can be posted offline.");
        // Queued postings use a concurrency snapshot with no record versions. This differs from
        // the read-committed transactions used elsewhere.
        var writeOptions = new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait
                | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoRecVersion,
            WaitTimeout = TimeSpan.FromSeconds(5),
        };
        var connection = NewConnection(main);
        // The invoice is kept outside the try block so the failure message can name the receipt
        // once SALE has produced one.
        int invoice = 0;
        try
        {
            await connection.OpenAsync(cancellation);
            var transaction = connection.BeginTransaction(writeOptions);
            var response = parseResponse(await nextSale(connection, 0, out StationReceiptSnapshot snapshot, cancellation, transaction));
            invoice = response.Invoice;
            if (response.Invoice <= 0)
                throw new SaleConflictException("SALE did not return a valid invoice.");
            var recovered = await recoverSale(connection, response.Invoice, queued.Request, cancellation, transaction);
            if (recovered == null)
                throw new IOException("SALE did not create the queued receipt.");
            bool cashDrawer = false;
            try
            {
                await executeSpoolReceipt(connection, (ReceiptMode)posting.ReceiptMode, response.Invoice, cancellation, transaction, queued.Intent.Station);
                cashDrawer = queued.Intent.Tenders.Any(tender =>
                    tender.Method == PaymentMethod.Cash && tender.CashChange is { OpenCashDrawer: true, ChangeDue: > 0 });
            }
            catch (FbException)
            {
                // Offline, a failed receipt spool does not stop the posting, and the cash drawer
                // stays closed. Online, the failure propagates.
                if (Online) throw;
            }
            cancellation.ThrowIfCancellationRequested();
            if (await CheckSale(connection, response.Invoice, queued.Request, cancellation, transaction) == null)
                throw new IOException("The queued receipt could not be confirmed after SALE.");
            // The order code is the invoice padded to six digits. For example, invoice 42 becomes
            // "000042".
            var orderCode = Encoding.UTF8.GetBytes(response.Invoice.ToString("D6"));
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(toSalePostingPart(part), PosJson.Serializer);
            // The identity binds the invoice to hashes of the request, the order code, the station
            // settings, the write plan and the serialized part. A replay can then be compared
            // field by field.
            var identity = new PostingIdentity(response.Invoice, queued.IdempotencyHash, SHA256.HashData(orderCode),
                SHA256.HashData(snapshot.Settings), FirebirdSaleWritePlan.Hash(plan), SHA256.HashData(json));
            try
            {
                await writeStandaloneSaleCommand(connection, posting, transaction, identity, cancellation);
                await writeSalePosting(connection, posting, transaction, identity, cancellation);
            }
            catch (FbException ex)
            {
                // By this point SALE has already created the receipt, so the message names the
                // receipt and the station for manual follow-up.
                throw new IOException("The sale receipt was saved, but this offline record could not be reserved. Keep receipt " + response.Invoice.ToString("D6", CultureInfo.InvariantCulture) + " with station " + queued.Intent.Station.ToString(CultureInfo.InvariantCulture) + " and tell admin.", ex);
            }
            // On success, the connection and transaction belong to the returned object, and the
            // drawer opens only through its callback.
            return new FirebirdPostingTransaction(connection, transaction,
                cashDrawer ? () => drawerProvider.OpenAsync(snapshot.DrawerTarget, cancellation) : null);
        }
        catch (FbException ex)
        {
            // On any failure the connection is disposed here, because no owner has taken it yet.
            await connection.DisposeAsync();
            if (Online) throw;
            throw new IOException("The local POS database could not reserve this sale. No invoice was exposed; check receipt " + (invoice > 0 ? invoice.ToString("D6", CultureInfo.InvariantCulture) : "for this sale") + " before reusing its station or sequence.", ex);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

#endif
    public async Task<bool> ReadCardReceiptSuppressedAsync(CancellationToken cancellation = default)
    {
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = ReadTransaction(db);
            await using FbCommand command = new("SELECT FIRST 1 NORECEIPT FROM PAYSERVER ORDER BY ID", db, tx) { CommandTimeout = 5 };
            object? value = await command.ExecuteScalarAsync(cancellation);
            if (value == null || value is DBNull) throw new InvalidDataException("The card receipt setting is missing in PAYSERVER.");
            // Only the value 1 suppresses the card receipt. Any other number prints it.
            return Convert.ToInt32(value) == 1;
        }
        catch (FbException)
        {
            throw new IOException("The card receipt setting could not be read.");
        }
    }

    public async Task<bool> HasKitchenPrinterAsync(int station, CancellationToken cancellation = default)
    {
        var snapshot = activeStationReceipt;
        if (snapshot?.Station == station) return !string.IsNullOrWhiteSpace(snapshot.Snapshot.Text("PRINTERNET"));
        // The range check runs only when the cached snapshot does not cover the station.
        if (station is < 1 or > 99) throw new ArgumentException("The station is invalid.");
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = ReadTransaction(db);
            // FIRST 2 is enough to tell a duplicated station row from a single one.
            await using FbCommand command = new("SELECT FIRST 2 PRINTERNET FROM STATION WHERE ID=@id", db, tx) { CommandTimeout = 5 };
            command.Parameters.Add("@id", FbDbType.Integer).Value = station;
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            if (!await reader.ReadAsync(cancellation)) throw new InvalidDataException("The station's kitchen configuration is missing.");
            // A null or blank PRINTERNET means the station has no kitchen printer.
            bool configured = !reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0));
            if (await reader.ReadAsync(cancellation)) throw new InvalidDataException("The station's kitchen configuration is duplicated.");
            return configured;
        }
        catch (FbException) { throw new IOException("The station's kitchen configuration could not be read."); }
    }

    public Task<ReceiptDevice> ReadKitchenDeviceAsync(int station, CancellationToken cancellation = default) =>
        ReadKitchenDeviceAsync(station, KitchenRoute.First, cancellation);
}
