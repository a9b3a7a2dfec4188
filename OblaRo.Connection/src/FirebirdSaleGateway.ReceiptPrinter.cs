/*
 * Reads a till station's receipt-printer settings from the Firebird STATION table, and checks
 * whether a queued sale part already has a stored acknowledgement. GetReceiptPrinterAsync returns
 * the cached device when the active station matches. Otherwise it opens its own connection and
 * read transaction, requires exactly one row, builds a ReceiptDevice and attaches serial settings
 * for transport 1. ReadSaleQueueReceipt runs on the caller's connection and transaction, and
 * treats any mismatched or duplicated acknowledgement as a conflict.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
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
    public async Task<ReceiptDevice> GetReceiptPrinterAsync(
        int station,
        CancellationToken cancellation)
    {
        // The field is read once into a local, so the station check and the returned device come
        // from the same cached object.
        ActiveStationReceipt? receipt = this.activeStationReceipt;
        if (receipt is not null && receipt.Station == station)
        {
            return receipt.Device;
        }
        // Stations 1 to 99 are accepted, and only on a cache miss.
        if (station is < 1 or > 99) throw new ArgumentException("The station is invalid.");
        await using FbConnection database = NewConnection(this.main);
        try
        {
            await database.OpenAsync(cancellation);
            await using FbTransaction transaction = ReadTransaction(database);
            // FIRST 2 fetches just enough rows for the later second read to detect a duplicated
            // station ID.
            await using FbCommand command = new(
                "SELECT FIRST 2 PRINTERNAME,PRINTER,VPORT,PRINTCUT,"
                + "PRINTER_KICKSTR,PRINTER_CUTSTR,PRINTERLOGO,PRINTLOGO1L,"
                + "P_PORT,P_BAUD,P_DATA,P_PARITY,P_STOP,P_FLOW "
                + "FROM STATION WHERE ID=@id",
                database,
                transaction)
            { CommandTimeout = 5 };
            command.Parameters.Add("@id", FbDbType.Integer).Value = station;
            await using FbDataReader r = await command.ExecuteReaderAsync(cancellation);
            if (!await r.ReadAsync(cancellation))
            {
                throw new InvalidOperationException(
                    "The station's printer configuration was not found.");
            }
            string name = S(0), kick = S(4), cut = S(5);
            int type = Convert.ToInt32(r.GetValue(1));
            int port = Convert.ToInt32(r.GetValue(2));
            bool paper = Convert.ToInt32(r.GetValue(3)) == 1;
            // A null PRINTERLOGO counts as off; only the value 1 turns the static layout on.
            bool staticLayout = !r.IsDBNull(6) && Convert.ToInt32(r.GetValue(6)) == 1;
            // twoLine is true only when PRINTLOGO1L holds 0; both null and 1 give false.
            bool twoLine = !r.IsDBNull(7) && Convert.ToInt32(r.GetValue(7)) == 0;
            var device = new ReceiptDevice(
                name,
                type,
                port,
                paper,
                kick,
                cut,
                staticLayout,
                twoLine);
            // Only transports 0 and 1 are accepted, and the check runs before any serial column is
            // read.
            if (device.VirtualPort is not (0 or 1))
            {
                throw new InvalidDataException(
                    "The station's receipt transport is invalid.");
            }
            if (device.VirtualPort is 1)
            {
                var serial = new SerialReceiptSettings(
                    I(8),
                    I(9),
                    I(10),
                    I(11),
                    I(12))
                {
                    FlowCode = r.IsDBNull(13) ? null : I(13)
                };
                serial.Validate();
                device = device with { Serial = serial };
            }
            // A second row means the station ID is not unique, so no device is returned.
            if (await r.ReadAsync(cancellation))
            {
                throw new InvalidDataException(
                    "The station's printer configuration is duplicated.");
            }
            return device;

            // Trims trailing blanks, such as the padding in fixed-width CHAR columns, from text
            // values.
            string S(int ordinal) => r.GetString(ordinal).TrimEnd();

            int I(int ordinal) => Convert.ToInt32(r.GetValue(ordinal));
        }
        catch (FbException)
        {
            // Database errors become an IOException, while validation errors and cancellation pass
            // through unchanged.
            throw new IOException(
                "The station's receipt printer settings could not be read.");
        }
    }

    /// <summary>
    /// Returns null when there is no envelope or no acknowledgement row; otherwise it returns the
    /// commit time and an optional apply report.
    /// </summary>
    private async Task<QueuedPartReceipt?> ReadSaleQueueReceipt(
        FbConnection db,
        FbTransaction tx,
        CommercialSaleEnvelope? e,
        SalePostingPart part,
        CancellationToken cancellation)
    {
        // A posting from the till itself has no queue envelope and so no acknowledgement.
        if (e is null) return null;
        await using FbCommand q = new("SELECT CLIENT_TARGET,SERVER_TARGET,PAYLOAD_HASH,NUMINV,COMMITTED_AT,APPLY_REPORT FROM GALAXY_SYNC_SALE_ACK WHERE CLIENT_ID=@client AND OPERATION_ID=@op AND PART=@part", db, tx) { CommandTimeout = 10 };
        q.Parameters.AddWithValue("@client", e.ClientId);
        q.Parameters.AddWithValue("@op", e.OperationId.ToString());
        q.Parameters.AddWithValue("@part", (short)part);
        await using FbDataReader r = await q.ExecuteReaderAsync(cancellation);
        if (!await r.ReadAsync(cancellation)) return null;
        // The row must match the envelope's target, payload hash and invoice, and this gateway's
        // queued server target, and it must have a commit time; any difference counts as a
        // conflict, not as a missing acknowledgement.
        if (r.GetString(0).TrimEnd() != e.TargetId
            || r.GetString(1).TrimEnd() != queuedServerTarget
            || r.GetString(2).TrimEnd() != e.PayloadHash
            || r.GetString(3).TrimEnd() != e.Posting.Receipt.Invoice
            || r.IsDBNull(4)) throw new SaleConflictException("A sale acknowledgement has different contents or destination.");
        // The stored timestamp is taken to be UTC.
        var committedAt = new DateTimeOffset(DateTime.SpecifyKind(
            r.GetDateTime(4), DateTimeKind.Utc));
        FinancialApplyReport? applyReport = r.IsDBNull(5)
            ? null
            : FinancialApplyReport.Read(r.GetString(5));
        if (await r.ReadAsync(cancellation)) throw new SaleConflictException("The sale acknowledgement is duplicated.");
        return new QueuedPartReceipt(committedAt, applyReport);
    }
}
