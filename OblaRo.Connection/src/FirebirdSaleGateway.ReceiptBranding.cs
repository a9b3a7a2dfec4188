using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway, ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway, ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task<ReceiptBranding> ReadReceiptBrandingAsync(int station, CancellationToken cancellation = default)
    {
        await using var connection = NewConnection(main);
        try
        {
            await connection.OpenAsync(cancellation);
            await using var transaction = ReadTransaction(connection);
            string name, address, phone;
            IReadOnlyList<string> footer;
            // Only the company row with ID 1 supplies the store details. If that row is absent,
            // the missing-information error below is thrown.
            await using (var company = new FbCommand("SELECT DESCRIP,STREET,CITY,STATE,ZIP,TELEPHONE FROM COMPANY WHERE ID=1", connection, transaction)
            {
                CommandTimeout = 5,
            })
            await using (var reader = await company.ExecuteReaderAsync(cancellation))
            {
                if (!await reader.ReadAsync(cancellation))
                {
                    throw new InvalidDataException("The receipt's store information is missing.");
                }

                name = reader.GetString(0);
                // Columns 1 to 4 (street, city, state, zip) are joined with single spaces, so "1
                // Main St", "Springfield", "IL", "62701" becomes "1 Main St Springfield IL 62701".
                address = string.Join(" ", Enumerable.Range(1, 4).Select(reader.GetString));
                phone = reader.GetString(5);
            }

            // FIRST 2 fetches just enough rows to tell a single settings row from a duplicated one
            // without reading the whole table.
            await using (var setup = new FbCommand("SELECT FIRST 2 MSG1,MSG2,MSG3,MSG4,MSG5 FROM SETUP", connection, transaction)
            {
                CommandTimeout = 5,
            })
            await using (var reader = await setup.ExecuteReaderAsync(cancellation))
            {
                if (!await reader.ReadAsync(cancellation))
                {
                    throw new InvalidDataException("The receipt footer settings are missing.");
                }

                footer = Enumerable.Range(0, 5).Select(reader.GetString).ToArray();
                // Exactly one SETUP row is allowed. A second row is reported as an error rather
                // than silently taking the first.
                if (await reader.ReadAsync(cancellation))
                {
                    throw new InvalidDataException("The receipt settings are duplicated.");
                }
            }

            return new ReceiptBranding(name, address, phone, footer);
        }
        catch (FbException)
        {
            // Only Firebird failures become IOException. The InvalidDataException errors and
            // cancellation pass through unchanged.
            throw new IOException("The receipt's store information could not be read.");
        }
    }
#if LEGACY_PRINTERS_TABLE // another version's ReadReceiptDeviceAsync over a PRINTERS table; the one built (STATION columns) is in FirebirdSaleGateway.PostingReview.cs
    public async Task<ReceiptDevice?> ReadReceiptDeviceAsync(int station, CancellationToken cancellation = default)
    {
        try
        {
            await using var connection = NewConnection(main);
            await connection.OpenAsync(cancellation);
            await using var transaction = ReadTransaction(connection);
            await using var command = new FbCommand("""
                SELECT D.MFG,D.MODEL,D.PORT,D.CASH_PORT,D.ENABLE,D.WIDTH,D.LINESPACE,
                       D.ENCODING,D.ENCODE,D.CUTTER,D.CUT_LINES,D.TOP_FEED,D.BOT_FEED,
                       D.DRAWER_CODE,D.DRAWER_LEN,D.DRAWER_WAIT,D.IMG_WIDTH
                FROM PRINTERS D WHERE D.STATION=@S ORDER BY D.STATION,D.PRINTER
                """, connection, transaction) { CommandTimeout = 5 };
            command.Parameters.Add("@S", FbDbType.Integer).Value = station;
            await using var reader = await command.ExecuteReaderAsync(cancellation);
            // A station with no printer row gets null instead of an error. When a station has
            // several printers, the lowest PRINTER value is used because of the ORDER BY.
            if (!await reader.ReadAsync(cancellation))
            {
                return null;
            }

            // Any nonzero ENABLE value counts as enabled.
            return new ReceiptDevice(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetInt32(4) != 0, reader.GetInt32(5), reader.GetInt32(6),
                ReadEncoding(reader.GetFieldValue<byte[]>(7)), reader.GetInt32(8), reader.GetInt32(9),
                reader.GetInt32(10), reader.GetInt32(11), reader.GetInt32(12),
                reader.GetFieldValue<byte[]>(13), reader.GetInt32(14), reader.GetInt32(15),
                reader.GetInt32(16));
        }
        catch (FbException)
        {
            throw new IOException("The receipt printer settings could not be read.");
        }
    }
#endif
}
