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
}
