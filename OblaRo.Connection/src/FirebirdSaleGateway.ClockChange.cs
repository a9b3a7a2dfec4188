/*
 * Applies one employee clock-in or clock-out to the CLOCKTIME table inside a single Firebird write
 * transaction. It first checks the caller's identity and target. It then reads the employee's
 * current sequence and entry, and lets EmployeeClockRules decide between inserting a new entry or
 * closing an open one, and whether the employee's sequence advances. A request whose change is
 * already stored returns its entry without writing. Mismatches raise SaleConflictException, and
 * Firebird errors become IOException messages that depend on whether the commit was reached.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway :
    IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway,
    ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task<EmployeeClockEntry> ClockChangeAsync(string code, int? fingerprintEmployee, EmployeeClockCommand request, int station, CancellationToken cancellation)
    {
        ValidateClockIdentity(code, fingerprintEmployee);
        // Rejects a command prepared for a different target before any database work starts.
        if (request.TargetId != TargetId) throw new SaleConflictException("The time entry belongs to a different connection.");
        var change = EmployeeClockRules.Plan(request);
        await using var connection = NewConnection(main);
        bool mayHaveCommitted = false;
        try
        {
            await connection.OpenAsync(cancellation);
            // Locks CLOCKTIME for protected writing and waits up to five seconds for locks, so
            // concurrent clock changes queue behind this transaction instead of interleaving.
            await using var transaction = connection.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion,
                LockTables = new Dictionary<string, FbTransactionBehavior> { ["CLOCKTIME"] = FbTransactionBehavior.LockWrite | FbTransactionBehavior.Protected },
                WaitTimeout = TimeSpan.FromSeconds(5)
            });
            var before = await ReadClockEmployee(connection, transaction, code, true, cancellation, fingerprintEmployee, station);
            // The caller's expected employee must match the one resolved from the key and
            // fingerprint.
            if (before.EmployeeId != request.Expected.EmployeeId) throw new SaleConflictException("This key belongs to a different employee. No time entry was changed.");
            // Refreshes the current entry inside this transaction so later comparisons use locked,
            // up-to-date data.
            var after = before with { Current = await ReadClockEntry(connection, transaction, before.EmployeeId, before.Sequence, cancellation) };
            // Reuses the entry just read when the plan targets the current sequence; otherwise
            // reads the planned sequence, which is null when no row exists there.
            var existing = change.Entry.Sequence == before.Sequence ? after.Current : await ReadClockEntry(connection, transaction, before.EmployeeId, change.Entry.Sequence, cancellation);

            // When the planned result is already stored, as when the same operation is sent again,
            // nothing is written, and the rollback only ends the read.
            if (EmployeeClockRules.WasApplied(after, change, existing))
            {
                await transaction.RollbackAsync(cancellation);
                return change.Entry;
            }
            if (!EmployeeClockRules.SameCard(after, request.Expected))
                throw new SaleConflictException("The employee's time entry changed. Close this screen and check its current status before trying again.");
            // An insert needs a free sequence; a row already there is left untouched.
            if (change.Insert && existing is not null) throw new SaleConflictException("The next time-clock sequence is already in use. Its entry was preserved.");

            if (change.Insert)
            {
                await using var create = new FbCommand(
                    "INSERT INTO CLOCKTIME(ID,EMPLOYEE,NAME,DATEIN,TIMEIN,HOURS,MINUTES,SECONDS) " +
                    "VALUES(@sequence,@employee,@name,@date,@time,0,0,0)",
                    connection,
                    transaction);
                create.CommandTimeout = 5;
                ClockIdentity(create, change.Entry.EmployeeId, change.Entry.Sequence);
                create.Parameters.Add("@name", FbDbType.VarChar, 30).Value = change.Entry.Name;
                ClockMoment(create, change.Entry.ClockIn);
                // New entries start with zero hours, minutes and seconds; only closing an entry
                // fills them.
                if (await create.ExecuteNonQueryAsync(cancellation) != 1) throw new IOException("The clock-in entry was not saved.");
            }
            else
            {
                // The DATEOUT IS NULL condition closes only a still-open entry, so if another
                // writer closed it first, zero rows change and a conflict is raised.
                await using var close = new FbCommand(
                    "UPDATE CLOCKTIME SET DATEOUT=@date,TIMEOUT=@time,HOURS=@hours,MINUTES=@minutes,SECONDS=@seconds " +
                    "WHERE ID=@sequence AND EMPLOYEE=@employee AND DATEOUT IS NULL",
                    connection,
                    transaction);
                close.CommandTimeout = 5;
                ClockIdentity(close, change.Entry.EmployeeId, change.Entry.Sequence);
                ClockMoment(close, change.Entry.ClockOut!.Value);
                close.Parameters.Add("@hours", FbDbType.SmallInt).Value = (short)change.Entry.Hours;
                close.Parameters.Add("@minutes", FbDbType.SmallInt).Value = (short)change.Entry.Minutes;
                close.Parameters.Add("@seconds", FbDbType.SmallInt).Value = (short)change.Entry.Seconds;
                if (await close.ExecuteNonQueryAsync(cancellation) != 1)
                    throw new SaleConflictException("The clock-out entry changed before it could be saved.");
            }

            // The sequence moves only when the plan changes it. The update matches on the old SEQ
            // and on CLOCKTIME=1, so a concurrent advance or a different flag value leaves zero
            // rows changed.
            if (change.NextSequence != before.Sequence)
            {
                await using var advance = new FbCommand(
                    "UPDATE EMPLOYEE SET SEQ=@next WHERE ID=@employee AND SEQ=@sequence AND CLOCKTIME=1",
                    connection,
                    transaction);
                advance.CommandTimeout = 5;
                advance.Parameters.Add("@employee", FbDbType.Integer).Value = before.EmployeeId;
                advance.Parameters.Add("@sequence", FbDbType.SmallInt).Value = (short)before.Sequence;
                advance.Parameters.Add("@next", FbDbType.SmallInt).Value = (short)change.NextSequence;
                if (await advance.ExecuteNonQueryAsync(cancellation) != 1)
                    throw new SaleConflictException("The employee's time-clock sequence changed before saving.");
            }
            // This is the last cancellation point. The commit itself takes CancellationToken.None
            // so it is not abandoned partway.
            cancellation.ThrowIfCancellationRequested();
            // Set before committing so that a Firebird error during the commit is reported as
            // unconfirmed rather than as not saved.
            mayHaveCommitted = true;
            await transaction.CommitAsync(CancellationToken.None);
            return change.Entry;
        }
        catch (FbException)
        {
            // Only FbException is translated here; conflict exceptions and others propagate
            // unchanged.
            throw new IOException(mayHaveCommitted
                ? "The saved time entry was not confirmed. Use Check saved entry to verify this same operation."
                : "The time entry could not be saved. You can retry the same clock operation.");
        }
    }
}
