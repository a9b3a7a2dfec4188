/*
 * Looks up employees for the time clock, prepares register-close postings, and reads closeout
 * names, receipt settings, CodePay terminal settings and the configured tender from the Firebird
 * database. A clock lookup runs ValidateClockIdentity, then ReadEmployeeClock, which finds the
 * employee with ReadClockEmployee and attaches the entry whose ID equals that employee's SEQ
 * through ReadClockEntry. BeginCloseAsync checks and inserts the close inside a write transaction
 * that reserves CLOSE_OUT, then hands the open connection and transaction to the returned
 * PostingTransaction, which from then on owns commit and disposal. Each public read opens its own
 * connection from main.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;
public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    /// <summary>
    /// A null fingerprint employee selects the typed-key path, where only the code is checked and a
    /// null code becomes an empty string. A fingerprint lookup instead needs the online connection
    /// and an employee id above zero.
    /// </summary>
    private void ValidateClockIdentity(string code, int? fingerprintEmployee)
    {
        if (fingerprintEmployee is null)
        {
            ValidateClockCode(code ?? "");
            return;
        }
        if (!Online)
        {
            throw new InvalidOperationException("Time clock requires the online connection until offline synchronization is connected.");
        }
        if (fingerprintEmployee is <= 0) throw new InvalidOperationException("Verify the employee's fingerprint again.");
    }
    /// <summary>
    /// Finds exactly one employee with CLOCKTIME=1 who passes the archive filter, matched either by
    /// PWD against the typed code or by ID with a stored fingerprint template. The default station
    /// of 0 fails the fingerprint range check, so fingerprint callers must pass a real station.
    /// </summary>
    private static async Task<EmployeeTimeCard> ReadClockEmployee(FbConnection db, FbTransaction tx, string code, bool locked, CancellationToken cancellation, int? fingerprintEmployee = null, int station = 0)
    {
        if (fingerprintEmployee is not null)
        {
            if (station is < 1 or > 99) throw new InvalidOperationException("The fingerprint reader is not bound to this station.");
            // FIRST 2 lets the trailing ReadAsync detect a duplicated STATION row. The reader is
            // accepted only when exactly one row exists and its OFFBOFFICE equals 1.
            await using (FbCommand setup = new("SELECT FIRST 2 OFFBOFFICE FROM STATION WHERE ID=@station", db, tx) { CommandTimeout = 5 })
            {
                setup.Parameters.Add("@station", FbDbType.Integer).Value = station;
                await using FbDataReader enabled = await setup.ExecuteReaderAsync(cancellation);
                if (!await enabled.ReadAsync(cancellation) || enabled.IsDBNull(0) || Convert.ToInt32(enabled.GetValue(0)) != 1 || await enabled.ReadAsync(cancellation))
                {
                    throw new InvalidOperationException("Fingerprint is not configured for this station.");
                }
            }
        }
        string matchSql = fingerprintEmployee is null
            ? "PWD=@key"
            : "ID=@id AND EXISTS(SELECT 1 FROM FINGERP f WHERE f.ID=EMPLOYEE.ID AND f.TEMPLATE IS NOT NULL)";
        // The returned text is concatenated after " AND ", so it must be a complete SQL predicate
        // on EMPLOYEE.
        string archiveActive = await CatalogArchive.Active(db, tx, "EMPLOYEE", "", cancellation);
        // WITH LOCK is appended only when locked is true. ReadEmployeeClock passes false, so its
        // lookup reads without a row lock.
        await using FbCommand command = new("SELECT ID,DESCRIP,SEQ FROM EMPLOYEE WHERE " + matchSql + " AND CLOCKTIME=1 AND " + archiveActive + (locked ? " WITH LOCK" : ""), db, tx) { CommandTimeout = 5 };
        if (fingerprintEmployee is null) command.Parameters.Add("@key", FbDbType.VarChar, 20).Value = code; else command.Parameters.Add("@id", FbDbType.Integer).Value = fingerprintEmployee.Value;
        await using FbDataReader r = await command.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation)) throw new InvalidOperationException("The key is incorrect or time clock is not enabled for this employee.");
        // SEQ becomes the card's Sequence, which ReadClockEntry later uses as CLOCKTIME.ID.
        // Current stays null until the caller fills it.
        EmployeeTimeCard result = new(Convert.ToInt32(r.GetValue(0)), r.GetString(1).Trim(), Convert.ToInt32(r.GetValue(2)), null);
        // A second matching row means the key or id is ambiguous, so no card is returned even
        // though the first row was read.
        if (await r.ReadAsync(cancellation)) throw new InvalidOperationException("This time-clock key matches more than one employee. A supervisor must review it.");
        return result;
    }
    /// <summary>
    /// Returns null when the employee has no CLOCKTIME row with this sequence. A null DATEOUT
    /// yields a null clock-out, while a null DATEIN or a second matching row throws.
    /// </summary>
    private static async Task<EmployeeClockEntry?> ReadClockEntry(FbConnection db, FbTransaction tx, int employee, int sequence, CancellationToken cancellation)
    {
        await using FbCommand command = new("SELECT NAME,DATEIN,TIMEIN,DATEOUT,TIMEOUT,HOURS,MINUTES,SECONDS FROM CLOCKTIME WHERE EMPLOYEE=@employee AND ID=@sequence", db, tx) { CommandTimeout = 5 };
        ClockIdentity(command, employee, sequence);
        await using FbDataReader r = await command.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation)) return null;
        if (r.IsDBNull(1)) throw new InvalidOperationException("The existing time entry has no clock-in date. A supervisor must review it.");
        DateTime clockIn = ParseClockMoment(r.GetDateTime(1), r.GetString(2));
        DateTime? clockOut = r.IsDBNull(3) ? null : ParseClockMoment(r.GetDateTime(3), r.GetString(4));
        EmployeeClockEntry result = new(sequence, employee, r.GetString(0).Trim(), clockIn, clockOut, Convert.ToInt32(r.GetValue(5)), Convert.ToInt32(r.GetValue(6)), Convert.ToInt32(r.GetValue(7)));
        if (await r.ReadAsync(cancellation)) throw new InvalidOperationException("The employee has duplicate time-clock entries.");
        return result;
    }
    /// <summary>
    /// Accepts 24-hour text or 12-hour text with AM/PM, with or without a space. For example,
    /// "1:05:09 PM" parses to 13:05:09 and is added to the date part of the DATE column.
    /// NoCurrentDateDefault keeps today's date out of the parse, and only its time of day is used.
    /// The combined value then goes through EmployeeClockRules.LocalSecond.
    /// </summary>
    internal static DateTime ParseClockMoment(DateTime date, string time)
    {
        if (!DateTime.TryParseExact(time.Trim(), new[] { "H:mm:ss", "HH:mm:ss", "h:mm:sstt", "hh:mm:sstt", "h:mm:ss tt", "hh:mm:ss tt" }, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime parsed)) throw new InvalidOperationException("The existing time entry has an invalid time. A supervisor must review it.");
        return EmployeeClockRules.LocalSecond(date.Date.Add(parsed.TimeOfDay));
    }
    private static void ClockIdentity(FbCommand command, int employee, int sequence)
    {
        command.Parameters.Add("@employee", FbDbType.Integer).Value = employee;
        command.Parameters.Add("@sequence", FbDbType.Integer).Value = sequence;
    }
    /// <summary>
    /// Writes the date part and a 24-hour "HH:mm:ss" text such as "13:05:09", one of the formats
    /// ParseClockMoment accepts, so stored moments read back unchanged.
    /// </summary>
    private static void ClockMoment(FbCommand command, DateTime at)
    {
        command.Parameters.Add("@date", FbDbType.Date).Value = at.Date;
        command.Parameters.Add("@time", FbDbType.VarChar, 10).Value = at.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// The target and online checks, and building the write plan, all happen before any connection
    /// is opened. A plan that fails to build therefore leaves no connection behind.
    /// </summary>
    public async Task<ICommercialPostingTransaction> BeginCloseAsync(CommercialRegisterClose close, CancellationToken cancellation = default)
    {
        if (close.Report.Register.Number.TargetId != TargetId) throw new SaleConflictException("The register belongs to another database.");
        if (!Online) throw new InvalidOperationException("Offline replication must be connected before sending this register close.");
        SaleSqlInsert plan = FirebirdCloseoutWritePlan.Create(close);
        FbConnection db = NewConnection(main); FbTransaction? tx = null;
        // On FbException the transaction and connection are disposed and an IOException carrying a
        // retry message replaces the error. Any other exception disposes both and is rethrown as
        // is.
        try
        {
            // The wait timeout is 5 seconds. The Protected and LockWrite reservation of CLOSE_OUT
            // keeps other transactions from writing that table until this one ends, so the
            // duplicate check below cannot race a concurrent close.
            await db.OpenAsync(cancellation); tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Wait | FbTransactionBehavior.Write | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion, WaitTimeout = TimeSpan.FromSeconds(5), LockTables = new Dictionary<string, FbTransactionBehavior> { ["CLOSE_OUT"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite } });
            if (await Count(db, tx, "SELECT COUNT(*) FROM CLOSE_OUT WHERE NUMCLOSE=@value", close.Number, cancellation) != 0) throw new SaleConflictException("This register close already exists. Review it before sending it again.");
            // The count must be exactly 1, so both a missing cashier and a duplicated EMPLOYEE id
            // with POS=1 are rejected.
            if (await Count(db, tx, "SELECT COUNT(*) FROM EMPLOYEE WHERE ID=@value AND POS=1", close.ClosedBy, cancellation) != 1) throw new InvalidOperationException("The closing cashier is no longer enabled.");
            // The CLOSE_OUT field layout is checked only when the close carries a credit
            // settlement.
            if (close.CreditSettlement is not null) FirebirdCreditCloseoutSchema.Validate(await FirebirdCompatibleInsert.ReadFieldsAsync(db, tx, "CLOSE_OUT", cancellation), false);
            // On success nothing is disposed here, because the PostingTransaction now owns the
            // connection and the still-open transaction.
            await Insert(db, tx, plan, cancellation); return new PostingTransaction(db, tx);
        }
        catch (FbException) { try { if (tx is not null) await tx.DisposeAsync(); } finally { await db.DisposeAsync(); } throw new IOException("The register close could not be prepared on the server. Its saved count and totals are preserved for retry."); }
        catch { try { if (tx is not null) await tx.DisposeAsync(); } finally { await db.DisposeAsync(); } throw; }
    }
    /// <summary>
    /// Collects distinct positive department and section ids from sale lines whose Borrador is 0,
    /// then reads their names. Ids not found in the database are simply absent, and ValidateNames
    /// runs after the transaction has closed.
    /// </summary>
    public async Task<CloseoutDepartmentNames> ReadCloseoutDepartmentNamesAsync(CommercialRegisterReport report, CancellationToken cancellation = default)
    {
        if (report.Register.Number.TargetId != TargetId) throw new SaleConflictException("The register belongs to another database.");
        CommercialRegisterRules.Validate(report);
        DetailLine[] lines = report.Journal.Sales.SelectMany(x => x.Lines).Where(x => x.Borrador == 0).ToArray();
        List<CloseoutDepartmentName> departments = []; List<CloseoutSectionName> sections = [];
        await using FbConnection db = NewConnection(main); await db.OpenAsync(cancellation);
        // The transaction is read-only and read-committed, so it takes no write locks while the
        // names are read.
        await using (FbTransaction tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion })) {
        // Ids are queried in chunks of 64 parameters. For example, 130 distinct ids run as three
        // queries of 64, 64 and 2.
        foreach (int[] chunk in lines.Select(x => x.Depart).Where(x => x > 0).Distinct().Order().Chunk(64)) {
            // Placeholders @id0 to @idN come from positions in the chunk and the values are bound
            // separately, so ids never enter the SQL text.
            await using FbCommand command = new("SELECT ID,DESCRIP FROM DPTO WHERE ID IN (" + string.Join(",", chunk.Select((_, i) => "@id" + i)) + ") ORDER BY ID", db, tx) { CommandTimeout = 5 };
            for (int i = 0; i < chunk.Length; i++) command.Parameters.Add("@id" + i, FbDbType.Integer).Value = chunk[i]; await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            while (await reader.ReadAsync(cancellation)) departments.Add(new(reader.GetInt32(0), reader.IsDBNull(1) ? "" : reader.GetString(1).Trim()));
        }
        foreach (int[] chunk in lines.Select(x => x.Section).Where(x => x > 0).Distinct().Order().Chunk(64)) {
            // The join on DPTO drops any section whose department row does not exist.
            await using FbCommand command = new("SELECT S.ID,S.DPTO,S.DESCRIP FROM SECTION S JOIN DPTO D ON D.ID=S.DPTO WHERE S.ID IN (" + string.Join(",", chunk.Select((_, i) => "@id" + i)) + ") ORDER BY S.ID", db, tx) { CommandTimeout = 5 };
            for (int i = 0; i < chunk.Length; i++) command.Parameters.Add("@id" + i, FbDbType.Integer).Value = chunk[i]; await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
            while (await reader.ReadAsync(cancellation)) sections.Add(new(reader.GetInt32(0), reader.GetInt32(1), reader.IsDBNull(2) ? "" : reader.GetString(2).Trim()));
        }
        }
        CloseoutDepartmentNames names = new(departments, sections); CommercialCloseoutAnnexRules.ValidateNames(names); return names;
    }
    /// <summary>
    /// Needs exactly one SETUP row and returns a copy of the given profile with the department
    /// flag, tender text and department names replaced. Departments are loaded only when PRINTDPTO
    /// equals 1, otherwise the dictionary stays empty. Only FbException becomes an IOException,
    /// while the InvalidDataException cases pass through unchanged.
    /// </summary>
    public async Task<ReceiptFormatProfile> ReadCloseoutReceiptProfileAsync(ReceiptFormatProfile profile, CancellationToken cancellation = default)
    {
        await using FbConnection db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation); await using FbTransaction tx = ReadTransaction(db);
            await using FbCommand c = new("SELECT FIRST 2 PRINTDPTO,TENDER FROM SETUP", db, tx) { CommandTimeout = 5 };
            await using FbDataReader r = await c.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation)) throw new InvalidDataException("The register report settings are missing.");
            bool printDepartments = !r.IsDBNull(0) && Convert.ToInt32(r.GetValue(0)) == 1;
            string tender = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
            if (await r.ReadAsync(cancellation)) throw new InvalidDataException("The register report settings are duplicated.");
            Dictionary<int, string> departments = [];
            if (printDepartments)
            {
                await using FbCommand d = new("SELECT ID,DESCRIP FROM DPTO ORDER BY ID", db, tx) { CommandTimeout = 5 };
                await using FbDataReader rows = await d.ExecuteReaderAsync(cancellation);
                while (await rows.ReadAsync(cancellation)) departments.Add(Convert.ToInt32(rows.GetValue(0)), rows.IsDBNull(1) ? "" : rows.GetString(1).Trim());
            }
            return profile with { PrintDepartments = printDepartments, CustomTender = tender, Departments = departments };
        }
        catch (FbException) { throw new IOException("The register report settings could not be read from Store Setup."); }
    }
    /// <summary>
    /// Reads the first PAYSERVER row by ID, which must have TYPESERVER 6, then combines it with the
    /// station's device settings. FbException is not caught here, so database errors reach the
    /// caller as they are.
    /// </summary>
    public async Task<JalreraTerminalSettings> ReadCodePaySettingsAsync(int station, CancellationToken cancellation = default, StationDeviceSnapshot? effectiveStation = null) {
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = ReadTransaction(db);
        await using FbCommand config = new("SELECT FIRST 1 TYPESERVER,CODEPAY_APP_ID,MERCHANTID,CTIMEOUT,RTIMEOUT FROM PAYSERVER ORDER BY ID", db, tx) { CommandTimeout = 5 };
        string appId, merchant;
        int connectionTimeout, responseTimeout;
        await using (FbDataReader r = await config.ExecuteReaderAsync(cancellation)) {
            string S(int index) => r.IsDBNull(index) ? "" : r.GetString(index).Trim();
            if (!await r.ReadAsync(cancellation) || Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture) != 6) throw new InvalidOperationException("Select CodePay in Payment Server settings before using a CodePay terminal.");
            appId = S(1); merchant = S(2);
            // Empty, unparseable or zero text falls back to the default. For example, "" or "0"
            // gives 5 and "30" gives 30, while negative numbers pass through.
            connectionTimeout = int.TryParse(S(3), out int ct) && ct != 0 ? ct : 5;
            responseTimeout = int.TryParse(S(4), out int rt) && rt != 0 ? rt : 120;
        }
        // An explicitly passed snapshot wins. Otherwise the cached active-station receipt is used
        // when it belongs to the same station, and only then is the station read from the
        // database.
        StationDeviceSnapshot b = effectiveStation ?? (activeStationReceipt is { } activeReceipt && activeReceipt.Station == station
            ? activeReceipt.Snapshot
            : await ReadStationDevices(db, tx, station, false, cancellation));
        // The station check also rejects an effectiveStation snapshot that belongs to a different
        // station.
        if (b.Station != station || b.Number("PROCESSOR") != 2) throw new InvalidOperationException("Select CodePay for this station's PINPAD type. Its current settings were preserved.");
        string terminal = b.Text("TERMINALID").Trim(), type = b.Text("COMMTYPE").Trim().ToUpperInvariant();
        int port = b.Number("PPORT");
        // The default port applies only to TCP with PPORT unset or zero.
        if (type == "TCP" && port == 0) port = 35779;
        CodePayTerminalSettings codePay = new(appId, merchant, type, b.Text("IPADDRESS").Trim(), port, terminal, b.Text("SNPAX").Trim(), connectionTimeout, responseTimeout);
        codePay.Validate();
        // Address and serial number come from the validated settings. The response timeout becomes
        // milliseconds, so 120 gives 120000, and checked makes an overflowing value throw
        // OverflowException.
        return new JalreraTerminalSettings(type, codePay.Address, port, b.Text("SERIALPORT"), b.Number("BAUDRATE"), codePay.SerialNumber, checked(responseTimeout * 1000)) { CodePay = codePay };
    }
    /// <summary>
    /// Requires the online connection. The tender name is validated by RequireManualEntry only
    /// after the read transaction has been rolled back, and only FbException is turned into an
    /// IOException.
    /// </summary>
    public async Task<string> ReadConfiguredTenderAsync(CancellationToken cancellation = default)
    {
        if (!Online) throw new InvalidOperationException("Restore the online connection before accepting this payment.");
        await using FbConnection db = NewConnection(main);
        try {
            await db.OpenAsync(cancellation);
            await using FbTransaction tx = ReadTransaction(db);
            string name = await ReadConfiguredTender(db, tx, cancellation);
            // Nothing was written, so the transaction is ended before the name check and none of
            // its work is kept.
            await tx.RollbackAsync(cancellation);
            ConfiguredTender.RequireManualEntry(name);
            return name;
        } catch (FbException) {
            throw new IOException("The configured payment method could not be read. No payment was recorded.");
        }
    }
    /// <summary>
    /// FIRST 2 lets a duplicated SETUP row be detected. A missing row or a null TENDER throws
    /// before that duplicate check, and the name is normalized by ConfiguredTender.Name.
    /// </summary>
    private static async Task<string> ReadConfiguredTender(FbConnection db, FbTransaction tx, CancellationToken cancellation) {
        await using FbCommand c = new("SELECT FIRST 2 TENDER FROM SETUP", db, tx) { CommandTimeout = 5 };
        await using FbDataReader r = await c.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation) || r.IsDBNull(0)) {
            throw new InvalidOperationException("The additional payment method is not configured.");
        }
        string name = ConfiguredTender.Name(r.GetString(0));
        if (await r.ReadAsync(cancellation)) {
            throw new InvalidDataException("The installation payment settings are duplicated.");
        }
        return name;
    }

    /// <summary>
    /// Each call creates a new catalog bound to the given fingerprint station and sharing this
    /// gateway's main, credentials and sales values.
    /// </summary>
    public IFingerprintAccess ClockFingerprints(int station) =>
        new FirebirdPosCatalog(main, credentials, sales, fingerprintStation: station);

    public Task<EmployeeTimeCard> ReadEmployeeClockAsync(string code, CancellationToken cancellation)
    {
        ValidateClockIdentity(code, null);
        return ReadEmployeeClock(code, null, 0, cancellation);
    }

    /// <summary>
    /// The typed code is empty here, because the employee id matched by the fingerprint selects the
    /// row.
    /// </summary>
    public Task<EmployeeTimeCard> ReadEmployeeClockByFingerprintAsync(int employee, int station, CancellationToken cancellation)
    {
        ValidateClockIdentity("", employee);
        return ReadEmployeeClock("", employee, station, cancellation);
    }

    /// <summary>
    /// A read-only Concurrency transaction is a snapshot, so the employee row and the clock entry
    /// are read from one consistent view without locking.
    /// </summary>
    private async Task<EmployeeTimeCard> ReadEmployeeClock(string code, int? fingerprintEmployee, int station, CancellationToken cancellation)
    {
        await using var connection = NewConnection(main);
        await connection.OpenAsync(cancellation);
        await using var transaction = connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency
        });
        var card = await ReadClockEmployee(connection, transaction, code, false, cancellation, fingerprintEmployee, station);
        // Current becomes the matching clock entry, or stays null when the employee has none for
        // their sequence.
        return card with { Current = await ReadClockEntry(connection, transaction, card.EmployeeId, card.Sequence, cancellation) };
    }
}
