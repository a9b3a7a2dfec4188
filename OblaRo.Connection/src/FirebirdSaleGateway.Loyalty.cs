using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway
{
    /// <summary>
    /// Reads one loyalty member from the main database; only ids above zero are accepted, and
    /// driver errors surface as IOException without the server message.
    /// </summary>
    public async Task<LoyaltyProfile> ReadLoyaltyProfileAsync(
        int id, CancellationToken cancellation = default)
    {
        if (id <= 0)
        {
            throw new System.InvalidOperationException("Choose an existing loyalty member.");
        }
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            await using var tx = ReadTransaction(db);
            return await ReadLoyaltyProfile(db, tx, id, cancellation);
        }
        catch (FbException)
        {
            throw new System.IO.IOException("The loyalty member could not be read.");
        }
    }

    /// <summary>
    /// Reads at most two rows so a duplicated ID is caught rather than silently taking the first
    /// match.
    /// </summary>
    private static async Task<LoyaltyProfile> ReadLoyaltyProfile(
        FbConnection db, FbTransaction tx, int id, CancellationToken cancellation)
    {
        await using var command = new FbCommand(
            "SELECT FIRST 2 ID,DESCRIP,TELEPHONE,LOYALTY,STREET,CITY,STATE,ZIP,COUNTRY," +
            "EMAIL,BIRTHDAY,DATECREATED FROM LOYALTY_CUS WHERE ID=@id",
            db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@id", FbDbType.Integer).Value = id;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        // NULL text columns become empty strings and values are trimmed, so profiles compare equal
        // regardless of padding.
        string Text(int column) =>
            reader.IsDBNull(column) ? "" : reader.GetString(column).Trim();
        if (!await reader.ReadAsync(cancellation))
        {
            throw new System.InvalidOperationException(
                "The loyalty member was not found.");
        }
        var profile = new LoyaltyProfile(
            reader.GetInt32(0),
            Text(1), Text(2), Text(3), Text(4), Text(5), Text(6), Text(7),
            Text(8), Text(9),
            reader.IsDBNull(10) ? null : reader.GetDateTime(10),
            reader.IsDBNull(11) ? null : reader.GetDateTime(11));
        // A second row means the ID is not unique; refusing it keeps the update below from
        // touching more than one member.
        if (await reader.ReadAsync(cancellation))
        {
            throw new System.IO.InvalidDataException(
                "The loyalty member identity is duplicated.");
        }
        return profile;
    }
#if LEGACY_LOYALTY_SAVE // older copy of SaveLoyaltyProfileAsync; the one built is in FirebirdSaleGateway.LoyaltySave.cs
    /// <summary>
    /// Optimistic update: the stored row must still equal before, or the save is refused as a
    /// conflict. The ID may not change between before and desired.
    /// </summary>
    public async Task<LoyaltyProfile> SaveLoyaltyProfileAsync(
        LoyaltyProfile desired,
        LoyaltyProfile before,
        int cashierId,
        CancellationToken cancellation = default,
        System.Action<int>? prepared = null)
    {
        if (before.Id != desired.Id)
        {
            throw new System.InvalidOperationException(
                "The loyalty member ID cannot change.");
        }
        LoyaltyProfileRules.Validate(desired);
        await using var db = NewConnection(main);
        try
        {
            await db.OpenAsync(cancellation);
            // Two transactions are opened; authority is committed only after tx, so the second
            // commit happens only if the update itself committed.
            await using var authority = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write
                    | FbTransactionBehavior.Read
                    | FbTransactionBehavior.Wait
            });
            // Concurrency with NoWait makes a row locked by another station fail at once instead
            // of blocking; that failure is mapped to SaleConflictException below.
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency
                    | FbTransactionBehavior.NoWait
                    | FbTransactionBehavior.Write
            });
            if (!await Permission.IdAsync(
                    db, tx, LegacyOperation.EditLoyalty, cashierId, cancellation))
                await E(4);
            var current = await ReadLoyaltyProfile(db, tx, desired.Id, cancellation);
            // Record equality compares every field, so any edit by another station since before
            // was read blocks this save.
            if (current != before)
            {
                throw new SaleConflictException("The loyalty member changed before it could be updated.");
            }
            // Runs after the conflict check and before the UPDATE, so a callback that throws stops
            // the write.
            prepared?.Invoke(desired.Id);
            await using var c = new FbCommand(
                "UPDATE LOYALTY_CUS SET DESCRIP=@name,TELEPHONE=@tel,LOYALTY=@card," +
                "STREET=@street,CITY=@city,STATE=@state,ZIP=@zip,COUNTRY=@country," +
                "EMAIL=@email,BIRTHDAY=@birthday,DATECREATED=@created WHERE ID=@id",
                db, tx)
            { CommandTimeout = 5 };
            c.Parameters.Add("@id", FbDbType.Integer).Value = desired.Id;
            Add(c, "@name", desired.Name);
            Add(c, "@tel", desired.Telephone);
            Add(c, "@card", desired.Card);
            Add(c, "@street", desired.Street);
            Add(c, "@city", desired.City);
            Add(c, "@state", desired.State);
            Add(c, "@zip", desired.Zip);
            Add(c, "@country", desired.Country);
            Add(c, "@email", desired.Email);
            c.Parameters.Add("@birthday", FbDbType.Date).Value =
                desired.Birthday == null ? System.DBNull.Value : desired.Birthday;
            c.Parameters.Add("@created", FbDbType.TimeStamp).Value =
                desired.Created == null ? System.DBNull.Value : desired.Created;
            // Anything other than exactly one affected row is treated as a concurrent change.
            if (await c.ExecuteNonQueryAsync(cancellation) != 1)
            {
                throw new SaleConflictException(
                    "The loyalty member changed before it could be updated.");
            }
            await tx.CommitAsync(cancellation);
            await authority.CommitAsync(cancellation);
            return desired;
        }
        catch (FbException error) when (
            LockTimeout(error) || error.Message.Contains(
            "duplicate", System.StringComparison.OrdinalIgnoreCase))
        {
            throw new SaleConflictException(
                "The loyalty member was not replaced because another station changed it first.",
                error);
        }
    }
#endif
}
