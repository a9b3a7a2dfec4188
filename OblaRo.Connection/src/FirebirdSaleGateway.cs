/*
 * Reads customer accounts and posts account payments and sale balances against the main Firebird
 * database, opening a new connection for each call. Reads return a customer's balance and
 * invoices; FindCustomerAccountsAsync returns matching accounts without invoices.
 * PublishAccountPaymentAsync locks DETFACLI and SEQ, checks that the cashier, station, balance and
 * invoices still match the entered request, and draws a receipt number. It then writes one receipt
 * row per allocation, verifies the resulting balance, and hands the attempt to a callback before
 * committing. CancelUnpostedAccountPaymentAsync confirms, under a read lock, that no earlier
 * attempt reached the server before it invokes its callback. Firebird errors in these payment
 * paths surface as IOException with a message for the operator.
 */
using System.Globalization;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway,
    ICatalogItemGateway,
    ICommercialCloseGateway,
    ICommercialSaleGateway,
    IPaidOutGateway,
    ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway,
    IStationMaintenanceGateway
{
    bool inventoryExceptionSchemaReady;
    readonly FirebirdAddress main;
    readonly FirebirdAddress sales;
    readonly FirebirdAddress remoteMain;
    readonly bool? orderOnline;
    readonly FirebirdSessionCredentials credentials;
    /// <summary>
    /// DDL for a table keyed by ORDER_NAME, with an order number, a 36-character save id, two
    /// 64-character hash columns and a UTF8 text payload; every column is NOT NULL with an empty or
    /// zero default.
    /// </summary>
    public const string KioskOrderSchemaSql = "CREATE TABLE GALAXY_KIOSK_ORDER (\n  ORDER_NAME VARCHAR(20) DEFAULT '' NOT NULL PRIMARY KEY,\n  ORDER_NO INTEGER DEFAULT 0 NOT NULL,\n  SAVE_ID VARCHAR(36) DEFAULT '' NOT NULL,\n  SOURCE_HASH VARCHAR(64) DEFAULT '' NOT NULL,\n  PAYLOAD_HASH VARCHAR(64) DEFAULT '' NOT NULL,\n  PAYLOAD BLOB SUB_TYPE TEXT CHARACTER SET UTF8 DEFAULT '' NOT NULL\n)";
    const string LoyaltyProfileFields = "ID,DESCRIP,TELEPHONE,LOYALTY,STREET,CITY,STATE,ZIP,COUNTRY,EMAIL,BIRTHDAY,DATECREATED";
    const string NamedOrderColumns = "NUMTABLE,ID,BARCODE,DESCRIP,CANT,QTY,COST,COSTEXT,PRICE,PRICEEXT,VPRICE,VPRICEEXT,DISCOUNT,TAXABLE,TAXRATE,TAXVALUE,NONVAT,VAT,DEPART,SECTION,CATEGORY,VENDOR,DIVISION,ADDPLUSTAX,PARENT,NPARENT,XTIME,XDATE,SERVICE,ORDERS,TAX1,TAX2,TAX3,TAX4,TAX5,BYNAME,TAXABLE1,TAXABLE2,TAXABLE3,TAXABLE4,TAXABLE5,TAXRATE1,TAXRATE2,TAXRATE3,TAXRATE4,TAXRATE5,EBT,MULTIQTY";
    internal const string SaleQueueMarker = "GALAXY_SYNC_SALE_ACK";
    readonly string queuedServerTarget;
    /// <summary>
    /// Volatile, so a thread reading this reference sees the latest one assigned by another thread.
    /// </summary>
    volatile ActiveStationReceipt? activeStationReceipt;

    /// <summary>
    /// Does a case-insensitive prefix search on customer names: both the column and the trimmed
    /// query are upper-cased. It returns at most 60 accounts, ordered by name and then ID. The
    /// inner join drops customers that have no CUSTOMER_BAL row.
    /// </summary>
    public async Task<IReadOnlyList<CustomerAccount>> FindCustomerAccountsAsync(string query, CancellationToken cancellation)
    {
        // The length is checked before trimming, so 58 letters plus three spaces is rejected even
        // though the trimmed text would fit the 60-character parameter.
        if (query.Length > 60) throw new ArgumentException("Enter up to 60 characters.");
        await using var db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using var command = new FbCommand("SELECT FIRST 60 C.ID,C.DESCRIP,B.BALANCE FROM CUSTOMER C JOIN CUSTOMER_BAL B ON B.ID=C.ID WHERE UPPER(C.DESCRIP) STARTING WITH @query ORDER BY C.DESCRIP,C.ID", db) { CommandTimeout = 8 };
        command.Parameters.Add("@query", FbDbType.VarChar, 60).Value = query.Trim().ToUpperInvariant();
        await using var r = await command.ExecuteReaderAsync(cancellation);
        var rows = new List<CustomerAccount>();
        while (await r.ReadAsync(cancellation)) rows.Add(new CustomerAccount(r.GetInt32(0), r.GetString(1).Trim(), r.GetDecimal(2), Array.Empty<AccountInvoice>()));
        return rows;
    }
    /// <summary>
    /// Runs inside the caller's sale transaction and never commits. It sets the type-1 invoice
    /// row's balance to the prior balance plus the signed account tenders, then requires
    /// CUSTOMER_BAL to show that same figure. Example: before 100 with account tenders of 25 and -5
    /// gives 120 in both places.
    /// </summary>
    static async Task SetSaleAccountBalance(FbConnection db, FbTransaction tx, CommercialSalePosting posting, decimal before, CancellationToken cancellation)
    {
        var customer = posting.Sale.Snapshot.Header.Customer.Id;
        var amount = posting.Sale.Tenders.Where(x => x.Kind == TenderKind.Account).Sum(x => x.SignedAmount);
        await using var command = AccountCommand(db, tx, "UPDATE DETFACLI SET BALANCE=@balance WHERE NUMCLI=@customer AND NUMFAC=@invoice AND TIPO=1", customer);
        command.Parameters.Add("@invoice", FbDbType.VarChar, 11).Value = posting.Receipt.Invoice;
        AccountMoney(command, "@balance", before + amount);
        // Exactly one invoice row must match; zero means no invoice row exists for this number,
        // and more than one is also treated as a conflict.
        if (await command.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The account invoice was not created by the existing sale trigger.");
        await using var balance = AccountCommand(db, tx, "SELECT FIRST 2 BALANCE FROM CUSTOMER_BAL WHERE ID=@customer", customer);
        await using var r = await balance.ExecuteReaderAsync(cancellation);
        // FIRST 2 lets a second read detect a duplicate balance row. A missing row, a null value,
        // a wrong total or a duplicate all throw, so the caller's transaction is left uncommitted.
        if (!await r.ReadAsync(cancellation) || r.IsDBNull(0) || r.GetDecimal(0) != before + amount || await r.ReadAsync(cancellation)) throw new CloseoutQueueApplyException("The existing sale trigger did not produce the expected customer balance. The sale was not committed.", "CUSTOMER_BAL", "BALANCE", "Balance");
        SyncTransactionTrace.Record("Verified", "CUSTOMER_BAL", "BALANCE", "Customer balance and invoice verified in the sale transaction.", "");
    }
    /// <summary>
    /// Refuses unless the record is unresolved and belongs to this online target. If no earlier
    /// attempt exists, nothing is checked on the server before the callback runs.
    /// </summary>
    public async Task CancelUnpostedAccountPaymentAsync(AccountPaymentRecord record, Action cancelled, CancellationToken cancellation = default)
    {
        AccountPayments.Validate(record.Request);
        if (record.Request.TargetId != TargetId || !Online || record.Completed || record.Cancelled) throw new SaleConflictException("Check the saved account payment using its online connection.");
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // Read-only, but DETFACLI is held with a protected read lock, so a receipt cannot be
            // written while absence is being confirmed. The wait gives up after 5 seconds.
            await using var tx = db.BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(5), LockTables = new Dictionary<string, FbTransactionBehavior>() { ["DETFACLI"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockRead } });
            if (record.Attempt != null && await AccountReceiptMatches(db, tx, record.Request, record.Attempt, cancellation)) throw new SaleConflictException("This payment is already saved on the server. Use Check payment to confirm it; do not return the money as an unsent payment.");
            // Checked just before the callback so a cancelled token never marks the payment
            // cancelled. The rollback then ignores the token so the lock is always released.
            cancellation.ThrowIfCancellationRequested();
            cancelled();
            await tx.RollbackAsync(CancellationToken.None);
        }
        catch (FbException)
        {
            // Only Firebird errors are mapped here; an exception thrown by the callback propagates
            // unchanged.
            throw new IOException("The payment's absence could not be confirmed. It remains saved and has not been cancelled.");
        }
    }

    public async Task<CustomerAccount> ReadCustomerAccountAsync(int customer, CancellationToken cancellation = default)
    {
        // Zero and negative IDs are rejected before any connection is opened.
        if (customer <= 0) throw new ArgumentException("Choose a customer account.");
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            string name;
            decimal balance;
            await using (var command = AccountCommand(db, tx, "SELECT C.DESCRIP,B.BALANCE FROM CUSTOMER C JOIN CUSTOMER_BAL B ON B.ID=C.ID WHERE C.ID=@customer", customer))
            {
                await using var r = await command.ExecuteReaderAsync(cancellation);
                if (!await r.ReadAsync(cancellation)) throw new InvalidOperationException("This customer has no account balance record.");
                name = r.GetString(0).Trim();
                balance = r.GetDecimal(1);
                if (await r.ReadAsync(cancellation)) throw new InvalidDataException("The customer account is duplicated.");
            }

            // Invoices are read in the same transaction as the name and balance, then validated
            // together as one account.
            var invoices = await ReadAccountInvoices(db, tx, customer, cancellation);
            var result = new CustomerAccount(customer, name, balance, invoices);
            AccountPayments.ValidateAccount(result);
            // Nothing was written, so the read transaction is rolled back rather than committed.
            await tx.RollbackAsync(cancellation);
            return result;
        }
        catch (FbException) { throw new IOException("The customer account could not be read. No payment was recorded."); }
    }

    public async Task<AccountPaymentAttempt> PublishAccountPaymentAsync(AccountPaymentRecord record, Action<AccountPaymentAttempt> prepared, CancellationToken cancellation = default)
    {
        var request = record.Request;
        AccountPayments.Validate(request);
        if (record.Cancelled || record.Completed) throw new SaleConflictException("This account payment is already resolved.");
        if (request.TargetId != TargetId || !Online) throw new SaleConflictException("Use the verified online connection for this account receipt.");
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // Protected write locks on DETFACLI and SEQ serialise receipt numbering and invoice
            // updates with other writers; the lock wait is 5 seconds.
            await using var tx = db.BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(5), LockTables = new Dictionary<string, FbTransactionBehavior>() { ["DETFACLI"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite, ["SEQ"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite } });
            var fields = await FirebirdCompatibleInsert.ReadFieldsAsync(db, tx, "DETFACLI", cancellation);
            RequireAccountFields(fields);
            var previous = record.Attempt;
            // A retry whose earlier attempt is already stored returns that attempt unchanged, so
            // the same payment is never posted twice.
            if (previous != null && await AccountReceiptMatches(db, tx, request, previous, cancellation)) { await tx.RollbackAsync(cancellation); return previous; }
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", request.Cashier, cancellation) != 1 || await Count(db, tx, "SELECT COUNT(*) FROM STATION WHERE ID=@value", request.Station, cancellation) != 1) throw new SaleConflictException("The account receipt's station or cashier is no longer enabled.");
            // WITH LOCK holds the customer's balance row until commit, so the balance used in the
            // checks below cannot change underneath them.
            await using var balanceCommand = AccountCommand(db, tx, "SELECT BALANCE FROM CUSTOMER_BAL WHERE ID=@customer WITH LOCK", request.Account.CustomerId);
            decimal balance;
            await using (var reader = await balanceCommand.ExecuteReaderAsync(cancellation))
            {
                if (!await reader.ReadAsync(cancellation)) throw new SaleConflictException("The customer balance record is missing.");
                balance = reader.GetDecimal(0);
                if (await reader.ReadAsync(cancellation)) throw new SaleConflictException("The customer balance record is duplicated.");
            }
            AccountPayments.Money(balance - request.Paid - request.Discount, true);
            var invoices = await ReadAccountInvoices(db, tx, request.Account.CustomerId, cancellation);
            foreach (var allocation in request.Allocations)
            {
                var current = invoices.Where(x => x.Number == allocation.Invoice.Number).ToArray();
                // Each allocated invoice must still exist exactly once and compare equal to the
                // copy captured when the payment was entered; any difference stops the save before
                // money is recorded.
                if (current.Length != 1 || current[0] != allocation.Invoice) throw new SaleConflictException("An invoice changed since this payment was entered. Review the saved account payment before collecting more money.");
            }
            await using (var sequence = new FbCommand("SELECT RECIBO FROM SEQ", db, tx) { CommandTimeout = 5 })
            await using (var reader = await sequence.ExecuteReaderAsync(cancellation))
                if (!await reader.ReadAsync(cancellation) || reader.IsDBNull(0)) throw new InvalidDataException("The account receipt sequence is missing.");
                else { int current = reader.GetInt32(0); if (current < 0 || current == int.MaxValue || await reader.ReadAsync(cancellation)) throw new InvalidDataException("The account receipt sequence is invalid."); }
            // For a retry, the sequence is raised to the earlier attempt's receipt number when it
            // is lower. Example: reserved 500 with SEQ at 480 sets it to 500; SEQ at 520 is left
            // alone.
            if (record.Attempt is { } reserved)
            {
                if (reserved.Receipt >= int.MaxValue) throw new InvalidDataException("The account receipt sequence is exhausted.");
                await using var advance = new FbCommand("UPDATE SEQ SET RECIBO=@receipt WHERE RECIBO<@receipt", db, tx) { CommandTimeout = 5 };
                advance.Parameters.Add("@receipt", FbDbType.Integer).Value = reserved.Receipt;
                await advance.ExecuteNonQueryAsync(cancellation);
            }
            await using var next = new FbCommand("EXECUTE PROCEDURE AUTOSEQ('RECIBO')", db, tx) { CommandTimeout = 5 };
            var value = await next.ExecuteScalarAsync(cancellation);
            var receipt = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // A non-positive number, or one already used by type-2 rows, aborts without touching
            // existing receipts.
            if (receipt <= 0 || await Count(db, tx, "SELECT COUNT(*) FROM DETFACLI WHERE NUMREC=@value AND TIPO=2", receipt, cancellation) != 0) throw new SaleConflictException("The account receipt number is already in use. Existing receipts were preserved.");
            var running = balance;
            // Allocations are applied oldest invoice first, with ordinal number order breaking
            // ties, and the BALANCE column records the running balance. Example: 300 with
            // allocations of 100 and then 50 plus a 10 discount stores 200, then 140.
            foreach (var allocation in request.Allocations.OrderBy(x => x.Invoice.Date).ThenBy(x => x.Invoice.Number, StringComparer.Ordinal))
            {
                running -= allocation.Payment + allocation.Discount;
                // A receipt row leaves NUMFAC empty and names the paid invoice in FACAMP; TIPO 2
                // marks it as a receipt.
                var insert = new SaleSqlInsert("DETFACLI", new[] { new SaleSqlValue("NUMCLI", FbDbType.Integer, request.Account.CustomerId, 0, 0, 0), new SaleSqlValue("NUMFAC", FbDbType.VarChar, "", 11, 0, 0), new SaleSqlValue("FECHA", FbDbType.Date, request.At.Date, 0, 0, 0), new SaleSqlValue("DEBITO", FbDbType.Decimal, allocation.Payment, 0, 12, 2), new SaleSqlValue("CREDITO", FbDbType.Decimal, 0m, 0, 12, 2), new SaleSqlValue("VALPEN", FbDbType.Decimal, 0m, 0, 12, 2), new SaleSqlValue("TIPO", FbDbType.SmallInt, (short)2, 0, 0, 0), new SaleSqlValue("NUMREC", FbDbType.Integer, receipt, 0, 0, 0), new SaleSqlValue("DESCUENTO", FbDbType.Decimal, allocation.Discount, 0, 12, 2), new SaleSqlValue("FACAMP", FbDbType.VarChar, allocation.Invoice.Number, 11, 0, 0), new SaleSqlValue("BALANCE", FbDbType.Decimal, running, 0, 12, 2), new SaleSqlValue("HORA", FbDbType.VarChar, request.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture), 8, 0, 0), new SaleSqlValue("STATION", FbDbType.SmallInt, (short)request.Station, 0, 0, 0), new SaleSqlValue("NUMCAJ", FbDbType.Integer, request.Cashier, 0, 0, 0) });
                // The row is reshaped to the DETFACLI columns read earlier, naming NUMCLI, NUMREC,
                // TIPO and FACAMP.
                await Insert(db, tx, FirebirdCompatibleInsert.Adapt(insert, fields, "NUMCLI", "NUMREC", "TIPO", "FACAMP"), cancellation);
                // Matching on the previous outstanding amount means a concurrent change to the
                // invoice makes the update hit zero rows, which aborts the whole payment.
                await using var invoiceUpdate = AccountCommand(db, tx, "UPDATE DETFACLI SET VALPEN=VALPEN-@amount WHERE NUMCLI=@customer AND NUMFAC=@invoice AND TIPO=1 AND VALPEN=@previous", request.Account.CustomerId);
                invoiceUpdate.Parameters.Add("@invoice", FbDbType.VarChar, 11).Value = allocation.Invoice.Number;
                AccountMoney(invoiceUpdate, "@amount", allocation.Payment + allocation.Discount);
                AccountMoney(invoiceUpdate, "@previous", allocation.Invoice.Outstanding);
                if (await invoiceUpdate.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The invoice balance changed before saving.");
            }
            // Only the discount is subtracted here. The check below expects the paid amount to
            // have left CUSTOMER_BAL through the database during the inserts; otherwise the
            // payment rolls back.
            if (request.Discount > 0m)
            {
                await using var discountUpdate = AccountCommand(db, tx, "UPDATE CUSTOMER_BAL SET BALANCE=BALANCE-@discount WHERE ID=@customer", request.Account.CustomerId);
                AccountMoney(discountUpdate, "@discount", request.Discount);
                if (await discountUpdate.ExecuteNonQueryAsync(cancellation) != 1) throw new SaleConflictException("The customer balance changed before saving the discount.");
            }
            // The attempt records the receipt number and the balance before posting, which
            // AccountReceiptMatches compares on later checks.
            var attempt = new AccountPaymentAttempt(receipt, balance);
            await using (var expected = AccountCommand(db, tx, "SELECT BALANCE FROM CUSTOMER_BAL WHERE ID=@customer", request.Account.CustomerId))
            {
                var result = await expected.ExecuteScalarAsync(cancellation);
                if (result == null || result is DBNull || Convert.ToDecimal(result, CultureInfo.InvariantCulture) != balance - request.Paid - request.Discount) throw new SaleConflictException("The account balance procedure did not produce the expected balance. The payment was rolled back for review.");
            }
            SyncTransactionTrace.Record("Verified", "CUSTOMER_BAL", "BALANCE", "Account payment, invoice balances and customer balance verified before commit.", "");
            // Re-reads the written rows in this transaction so a commit happens only when they
            // match the request.
            if (!await AccountReceiptMatches(db, tx, request, attempt, cancellation)) throw new SaleConflictException("The account receipt did not retain its expected details.");
            cancellation.ThrowIfCancellationRequested();
            // The callback runs before commit so the caller can store the attempt. If the commit
            // then fails, a later call can find the receipt through the earlier-attempt check.
            prepared(attempt);
            await tx.CommitAsync(CancellationToken.None);
            return attempt;
        }
        catch (FbException) { throw new IOException("The account payment could not be confirmed. Its saved details are preserved; use Check payment before accepting it again."); }
    }
}
