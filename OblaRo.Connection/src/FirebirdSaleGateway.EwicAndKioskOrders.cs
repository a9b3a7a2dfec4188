using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public sealed partial class FirebirdSaleGateway : IAccountPaymentGateway, ICatalogItemGateway,
    ICommercialCloseGateway, ICommercialSaleGateway, IPaidOutGateway, ICommercialRecoveryGateway,
    ILegacyNamedOrderGateway, IStationMaintenanceGateway
{
    public async Task<IReadOnlyList<string>> DownloadEwicAplAsync(EwicProgram program,
        IProgress<string> progress, CancellationToken cancellation)
    {
        string site, user, password, directory;
        await using (FbConnection db = NewConnection(main))
        {
            await db.OpenAsync(cancellation);
            await using FbCommand command = new("SELECT EWICVENDOR,EWICBINCARD,EWICURL,EWICUSER,EWICPASS,EWICREMDIR "
                + "FROM EWICSETUP WHERE ID=@id", db);
            command.Parameters.Add("@id", FbDbType.Integer).Value = program.Id;
            await using var reader = await command.ExecuteReaderAsync(cancellation);
            if (!await reader.ReadAsync(cancellation))
                throw new InvalidOperationException("The eWIC program no longer exists in BackOffice.");
            // The vendor and BIN list are compared with what the caller loaded, so credentials are
            // not used for a program that was edited meanwhile.
            if (Text(reader, 0) != program.VendorId.Trim() || Text(reader, 1) != program.BinList.Trim())
                throw new InvalidOperationException("The eWIC program changed. Reopen APL Download.");
            site = reader.GetString(2); user = reader.GetString(3);
            password = reader.GetString(4); directory = reader.GetString(5);
        }
        if (string.IsNullOrWhiteSpace(site))
            throw new InvalidOperationException("Set the APL download address in BackOffice first.");
        // The saved site may contain just the hostname.
        if (!site.Contains("://", StringComparison.Ordinal)) site = "ftp://" + site;
        // Credentials embedded in the address are refused; only the separate user and password
        // fields are used.
        if (!Uri.TryCreate(site, UriKind.Absolute, out Uri? configured)
            || configured.Scheme is not ("ftp" or "http" or "https") || configured.UserInfo.Length > 0)
            throw new InvalidOperationException(
                "The APL address must use FTP, HTTP or HTTPS. Enter credentials in their separate fields.");
        Uri baseUri = directory.Length == 0 ? configured
            : new Uri(new Uri(configured.AbsoluteUri.TrimEnd('/') + "/"), directory.TrimStart('/'));
        // A relative directory containing "../" or an absolute URI could move the request to
        // another host or scheme, so the result is checked against the configured server.
        if (baseUri.Host != configured.Host || baseUri.Scheme != configured.Scheme)
            throw new InvalidOperationException("The remote directory must belong to the configured APL server.");
        string destination = Path.GetFullPath("C:\\OblaRo\\APL");
        Directory.CreateDirectory(destination);
        if (baseUri.Scheme is "http" or "https")
        {
            using HttpClient client = new() { Timeout = TimeSpan.FromMinutes(3) };
            progress.Report("Downloading APL…");
            try
            {
                await using var input = await client.GetStreamAsync(baseUri, cancellation);
                return new[] { await SaveAplDownload(input, destination,
                    Path.GetFileName(Uri.UnescapeDataString(baseUri.AbsolutePath)), cancellation) };
            }
            catch (HttpRequestException)
            {
                throw new IOException("The APL server did not provide the file. Check its download settings in BackOffice.");
            }
        }
        List<string> files = [];
        try
        {
            // A path with an extension and no trailing slash is treated as a single file; anything
            // else is listed as a directory.
            if (Path.HasExtension(baseUri.AbsolutePath) && !baseUri.AbsolutePath.EndsWith('/'))
            {
                // A configured file download needs no directory listing.
                files.Add(await DownloadFtpApl(baseUri, user, password, destination, cancellation));
                return files;
            }
            FtpWebRequest listRequest = CreateAplFtpRequest(baseUri, user, password, WebRequestMethods.Ftp.ListDirectory);
            using var registration = cancellation.Register(listRequest.Abort);
            using var response = (FtpWebResponse)await listRequest.GetResponseAsync();
            using var listing = new StreamReader(response.GetResponseStream());
            List<string> names = [];
            for (string? name; (name = await listing.ReadLineAsync(cancellation)) is not null;)
            {
                // At most 100 accepted names are collected; a larger folder stops the download
                // rather than fetching an arbitrary subset.
                if (names.Count == 100)
                    throw new IOException("The APL folder contains too many files. Configure a specific download file.");
                string trimmed = name.Trim();
                // Only plain file names with an APL-related extension are kept; blank lines, paths
                // and other files in the listing are skipped.
                if (trimmed.Length == 0 || Path.GetFileName(trimmed) != trimmed
                    || trimmed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    || !new[] { ".apl", ".txt", ".zip", ".aplnj", ".aplnyc" }
                        .Contains(Path.GetExtension(trimmed), StringComparer.OrdinalIgnoreCase)) continue;
                names.Add(trimmed);
            }
            // Download the listed files one at a time.
            foreach (string name in names)
            {
                progress.Report("Downloading " + name + "…");
                files.Add(await DownloadFtpApl(new Uri(
                        new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/"),
                        Uri.EscapeDataString(name)),
                    user, password, destination, cancellation));
            }
        }
        catch (WebException)
        {
            // Aborting a request on cancellation surfaces as a WebException, so cancellation is
            // rethrown as such rather than reported as a configuration problem.
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("The APL download failed. Check the saved server, directory and credentials in BackOffice.");
        }
        // An empty folder, or one whose names were all filtered out, is an error rather than an
        // empty success.
        if (files.Count == 0) throw new IOException("No APL file was found at the configured address.");
        return files;
    }
    static FtpWebRequest CreateAplFtpRequest(Uri uri, string user, string password, string method)
    {
        var request = (FtpWebRequest)WebRequest.Create(uri);
        request.Method = method;
        // A blank user name logs in as "anonymous" with the saved password.
        request.Credentials = new NetworkCredential(string.IsNullOrWhiteSpace(user) ? "anonymous" : user, password);
        request.UseBinary = true; request.UsePassive = true; request.KeepAlive = false;
        request.Timeout = 30_000; request.ReadWriteTimeout = 30_000;
        return request;
    }
    static async Task<string> DownloadFtpApl(Uri uri, string? user, string? password, string destination,
        CancellationToken cancellation)
    {
        long length;
        // SIZE is asked first so an oversized file is refused before any data is transferred; the
        // download response length is checked again because either value may be absent or -1.
        FtpWebRequest sizeRequest = CreateAplFtpRequest(uri, user!, password!, WebRequestMethods.Ftp.GetFileSize);
        using (var closing = cancellation.Register(sizeRequest.Abort))
        using (var size = (FtpWebResponse)await sizeRequest.GetResponseAsync())
            length = size.ContentLength;
        if (length > 104_857_600)
            throw new IOException("The APL file exceeds 100 MB.");
        FtpWebRequest request = CreateAplFtpRequest(uri, user!, password!, WebRequestMethods.Ftp.DownloadFile);
        using var registration = cancellation.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        if (response.ContentLength > 104_857_600)
            throw new IOException("The APL file exceeds 100 MB.");
        await using var input = response.GetResponseStream();
        return await SaveAplDownload(input, destination,
            Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)), cancellation);
    }
    static async Task<string> SaveAplDownload(Stream input, string destination, string? name,
        CancellationToken cancellation)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new IOException("The APL download needs a valid file name.");
        string path = Path.GetFullPath(Path.Combine(destination, name));
        // The combined path must stay inside the APL folder; a name that resolves elsewhere is
        // rejected even after the file-name checks.
        if (!path.StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new IOException("The APL file name is invalid.");
        // Writing to a unique temporary name and moving it into place means a failed, cancelled or
        // oversized download never replaces an earlier good APL file; the finally block removes
        // the partial file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".download";
        try
        {
            await using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[81_920];
                long total = 0;
                // The byte count is enforced while streaming because the size reported by the
                // server, if any, cannot be relied on; the limit is 104,857,600 bytes (100 × 1024
                // × 1024).
                while (await input.ReadAsync(buffer, cancellation) is > 0 and var count)
                {
                    if ((total += count) > 104_857_600)
                        throw new IOException("The APL download exceeds 100 MB.");
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                }
                // An empty file is rejected so it never replaces a previous APL file.
                if (total == 0) throw new IOException("The APL download is empty.");
            }
            File.Move(temporary, path, overwrite: true);
            return path;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public async Task PersistEwicAsync(EwicPaymentOperation operation, int station,
        CancellationToken cancellation = default)
    {
        if (!Online) throw new InvalidOperationException("Connect to the server to save the approved eWIC record.");
        if (operation.TargetId != TargetId)
            throw new SaleConflictException("This eWIC payment belongs to a different saved server connection.");
        IReadOnlyList<SaleSqlInsert> rows = EwicRows(operation, station);
        await using FbConnection db = NewConnection(main);
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Wait
                | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion,
            WaitTimeout = TimeSpan.FromSeconds(5),
            LockTables = new Dictionary<string, FbTransactionBehavior>
            {
                ["EWICTRANS"] = FbTransactionBehavior.Protected | FbTransactionBehavior.LockWrite,
            },
        });
        // The protected write lock on EWICTRANS serialises concurrent recorders, so the
        // compare-then-insert in StageEwic cannot let two registers both see the record as missing
        // and insert it twice.
        await StageEwic(db, tx, rows, cancellation);
        // Once COMMIT has been sent it is not cancelled; an interrupted
        // acknowledgement is reported so the record can be retried.
        try { await tx.CommitAsync(CancellationToken.None); }
        catch (FbException)
        {
            throw new IOException("The eWIC database acknowledgement was interrupted. The terminal payment is saved; retry recording it without charging again.");
        }
    }
    static IReadOnlyList<SaleSqlInsert> EwicRows(EwicPaymentOperation operation, int station)
    {
        // Station is limited to 1–99, matching the two-character STATION parameter used when
        // looking the record up.
        if (operation.State != EwicPaymentState.Applied || operation.Response is null || station is < 1 or > 99)
            throw new InvalidOperationException("Only applied, confirmed eWIC approvals can be recorded on the server.");
        EwicPayments.ValidateRequest(operation);
        EwicPayments.ValidateApproval(operation, operation.Response);
        EwicPaymentResponse response = operation.Response;
        DateTimeOffset at = operation.CreatedAt;
        // One approval row, then one row per approved item. Every row carries the same columns
        // (the comparison below needs one field list), keyed by invoice, station and terminal
        // reference so the rows of one approval are found together.
        string stationText = station.ToString("00", CultureInfo.InvariantCulture);
        DateTime day = new(at.Year, at.Month, at.Day);
        string time = at.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        SaleSqlInsert Row(int cashier, decimal amount, string approval, string customer, string expires, string program,
            string upc, string method, double total) => new("EWICTRANS", [
            sql("INVOICE", operation.Invoice), sql("STATION", stationText), sql("REF", response.Payment.Reference),
            sql("CASHIER", cashier), sql("AMOUNT", amount), sql("APPNO", approval), sql("CUSTNO", customer),
            sql("CUSTEXTIME", expires), sql("PROGRAM", program), sql("DATE_", day), sql("TIMING", time),
            sql("UPC", upc), sql("DEPART", "0"), sql("METHOD", method), sql("PROCTOT", total), sql("MAKETOT", total)]);
        return new[] { Row(operation.Cashier, response.Payment.ApprovedAmount, response.Payment.Authorization, operation.LastFour,
                response.Expires?.ToString("MMyy", CultureInfo.InvariantCulture) ?? "", operation.Program.Description, "", "", 0.0) }
            .Concat(response.Items.Select(x => Row(0, 0m, "", "", "", "", x.Upc, x.Indicator, x.Amount == 0 ? 0.0 : (double)-x.Amount)))
            .ToArray();
#if LEGACY_SCHEMA // another version's eWIC response shape (Summary, Customer, RecognitionValue)
        EwicPaymentResponse response = operation.Response;
        DateTimeOffset at = operation.CreatedAt;
        return new SaleSqlInsert[] { new("A", null, new List<SaleSqlValue>
        {
            sql("TRANSACT", operation.RememberedTransactionNumber!.Value), sql("INVOICE", operation.Invoice),
            sql("STATION", station), sql("CASHIER", operation.Cashier),
            sql("AMOUNT", EwicApprovalAmounts.Money(response.Summary.PaymentAmount)),
            sql("REF", response.Summary.ReferenceNumber), sql("PO", response.Summary.VoucherNumber),
            sql("PERSONNAME", EwicApprovalAmounts.CustomerName(response.Customer)), sql("APPNO", response.Summary.ApprovalCode),
            sql("CUSTNO", response.Summary.AccountNumber), sql("CUSTEXTIME", response.Summary.ExpirationDate),
            sql("CASHBACK", EwicApprovalAmounts.Money(response.Summary.CashBackAmount)),
            sql("FS_FI_Adjust", response.Summary.FsFiAdjustReason), sql("FNS_NUM", operation.FnsStoreNumber),
            sql("PROGRAM", EwicApprovalAmounts.Program(operation.Program)),
            sql("DATE_", new DateTime(at.Year, at.Month, at.Day)), sql("TIMING", at.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
        })
        }.Concat(operation.Basket.Items.Select(x => new SaleSqlInsert("S", null, new SaleSqlValue[]
        {
            sql("UPC", x.RecognitionValue), sql("DEPART", "0"), sql("METHOD", x.Method),
            sql("PROCTOT", x.NetAmount == 0 ? 0.0 : (double)-x.NetAmount),
            sql("MAKETOT", x.NetAmount == 0 ? 0.0 : (double)-x.NetAmount),
            sql("VUPC", null),
            sql("TAX1LESSEXPCURRENT", x.EligibleAmount == 0 ? 0.0 : (double)-x.EligibleAmount),
        }))).ToArray();
#endif
    }
    static async Task<FirebirdPostingComparison> CompareEwic(FbConnection db, FbTransaction tx,
        IReadOnlyList<SaleSqlInsert> expected, CancellationToken cancellation)
    {
        // The first expected row is the "A" header; its INVOICE, STATION and REF values identify
        // the approval's rows.
        IReadOnlyList<SaleSqlValue> key = expected[0].Values;
        string columns = string.Join(",", key.Select(x => "\"" + x.Column + "\""));
        // Reading one row more than expected lets the comparison detect extra rows under the same
        // invoice, station and reference instead of treating them as a match.
        await using FbCommand command = new("SELECT FIRST " + (expected.Count + 1).ToString(CultureInfo.InvariantCulture)
            + " " + columns + " FROM EWICTRANS WHERE INVOICE=@invoice AND STATION=@station AND REF=@reference", db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@invoice", FbDbType.VarChar, 20).Value = key.Single(x => x.Column == "INVOICE").Value;
        command.Parameters.Add("@station", FbDbType.VarChar, 2).Value = key.Single(x => x.Column == "STATION").Value;
        command.Parameters.Add("@reference", FbDbType.VarChar, 20).Value = key.Single(x => x.Column == "REF").Value;
        List<IReadOnlyList<object>> actual = [];
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            object[] values = new object[reader.FieldCount];
            reader.GetValues(values);
            actual.Add(values);
        }
        // Both sides are sorted by their serialized values so the comparison does not depend on
        // the order rows were inserted or returned.
        return FirebirdPostingComparison.Compare(expected.OrderBy(x =>
            SerializePostingValues(x.Values.Select(v => v.Value)), StringComparer.Ordinal).ToArray(),
            actual.OrderBy(SerializePostingValues, StringComparer.Ordinal).ToArray());
    }
    static async Task StageEwic(FbConnection db, FbTransaction tx,
        IReadOnlyList<SaleSqlInsert> expected, CancellationToken cancellation)
    {
        FirebirdPostingComparison comparison = await CompareEwic(db, tx, expected, cancellation);
        // An identical existing record means an earlier attempt already committed, so a retry
        // succeeds without inserting duplicates.
        if (comparison.Result == CommercialReviewResult.Matching) return;
        // A partial or different record is never overwritten or completed; it is left for
        // reconciliation and the card must not be charged again.
        if (comparison.Result != CommercialReviewResult.Missing)
            throw new SaleConflictException("EWICTRANS contains a different or partial record for this eWIC approval. Preserve it for reconciliation; do not charge again.");
        foreach (SaleSqlInsert row in expected)
            await Insert(db, tx, row, cancellation);
    }
    static async Task<bool> HasKioskOrderSchema(FbConnection db, FbTransaction tx, CancellationToken cancellation)
    {
        await using FbCommand command = new("SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GALAXY_KIOSK_ORDER'", db, tx)
        { CommandTimeout = 5 };
        // The table exists when RDB$RELATIONS holds exactly one row with that name.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellation), CultureInfo.InvariantCulture) == 1;
    }
    /// <summary>
    /// Creates the shared kiosk order table when it is missing.
    /// </summary>
    public async Task EnsureKioskOrderSchemaAsync(CancellationToken cancellation = default)
    {
        await using FbConnection db = NewConnection(NamedOrderAddress());
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = db.BeginTransaction();
        if (!await HasKioskOrderSchema(db, tx, cancellation))
        {
            await using FbCommand command = new(KioskOrderSchemaSql, db, tx) { CommandTimeout = 15 };
            await command.ExecuteNonQueryAsync(cancellation);
        }
        await tx.CommitAsync(CancellationToken.None);
    }
    public async Task VerifyKioskOrderSchemaAsync(CancellationToken cancellation = default)
    {
        await using FbConnection db = NewConnection(NamedOrderAddress());
        await db.OpenAsync(cancellation);
        await using FbTransaction tx = ReadTransaction(db);
        if (!await HasKioskOrderSchema(db, tx, cancellation))
            throw new InvalidOperationException("Shared kiosk orders have not been prepared. Ask a team member to finish setup.");
        // Selecting every expected column fails if the table exists with a different shape; no row
        // is needed.
        await using FbCommand command = new(
            "SELECT FIRST 1 ORDER_NAME,ORDER_NO,SAVE_ID,SOURCE_HASH,PAYLOAD_HASH,PAYLOAD FROM GALAXY_KIOSK_ORDER",
            db, tx) { CommandTimeout = 5 };
        await using var reader = await command.ExecuteReaderAsync(cancellation);
    }
    /// <summary>
    /// Kiosk names are 19 characters: 'K', three digits, '-', then 14 hex digits, e.g.
    /// "K012-00a1b2c3d4e5f6".
    /// </summary>
    static bool KioskReference(string name) =>
        name.Length == 19 && name[0] == 'K' && name[4] == '-'
        && name.Substring(1, 3).All(char.IsDigit)
        && name.Substring(5).All(Uri.IsHexDigit);
    static async Task<LegacyNamedOrder> RestoreKioskOrder(FbConnection db, FbTransaction tx,
        LegacyNamedOrder order, bool kitchen, CancellationToken cancellation)
    {
        if (!await HasKioskOrderSchema(db, tx, cancellation))
        {
            // An ordinary named order can be restored without the table, but a kiosk-shaped name
            // needs its stored details.
            if (KioskReference(order.Origin.Name))
                throw new InvalidOperationException("Ask a team member to finish preparing shared kiosk orders on this register.");
            return order;
        }
        await using FbCommand command = new("SELECT ORDER_NO,SOURCE_HASH,PAYLOAD_HASH,PAYLOAD FROM GALAXY_KIOSK_ORDER WHERE ORDER_NAME=@name", db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@name", FbDbType.VarChar, 20).Value = order.Origin.Name;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        if (!await reader.ReadAsync(cancellation))
        {
            if (KioskReference(order.Origin.Name)) throw new InvalidDataException("The complete kiosk order details are missing. Ask a team member to review this order.");
            return order;
        }
        // A different order number or source hash means another register resaved the order after
        // it was loaded.
        if (reader.GetInt32(0) != order.Origin.Number || reader.GetString(1) != order.Origin.SourceHash)
            throw new SaleConflictException("The saved order changed at another register. Review its details before charging it.");
        SaleSnapshot snapshot = KioskOrders.Decode(reader.GetString(3), reader.GetString(2), order.Origin.Rows);
        // When not sending to the kitchen, kitchen and bar counts are cleared so restoring does
        // not reprint tickets.
        DetailLine[] lines = snapshot.Lines.Select(x => kitchen ? x : x with { Kitchen = 0, Bar = 0 }).ToArray();
        return order with { Lines = lines, KioskSnapshot = snapshot };
    }
    static async Task WriteKioskOrder(FbConnection db, FbTransaction tx, LegacyOrderSaveCommand saved,
        string sourceHash, CancellationToken cancellation)
    {
        if (!await HasKioskOrderSchema(db, tx, cancellation))
        {
            if (saved.Sale.Header.KioskOrder)
                throw new InvalidOperationException("Shared kiosk orders have not been prepared on the server. Your order remains on this screen.");
            return;
        }
        // The previous entry is always removed first, so an order that is no longer a kiosk order
        // leaves no stale row and a resave does not collide on ORDER_NAME.
        await DeleteKioskOrder(db, tx, saved.Original.Name, cancellation, true);
        if (!saved.Sale.Header.KioskOrder) return;
        string payload = KioskOrders.Encode(saved.Sale);
        await using FbCommand command = new("INSERT INTO GALAXY_KIOSK_ORDER (ORDER_NAME,ORDER_NO,SAVE_ID,SOURCE_HASH,PAYLOAD_HASH,PAYLOAD) VALUES (@name,@number,@id,@source,@hash,@payload)", db, tx)
        { CommandTimeout = 5 };
        command.Parameters.Add("@name", FbDbType.VarChar, 20).Value = saved.Original.Name;
        command.Parameters.Add("@number", FbDbType.Integer).Value = saved.Original.Number;
        command.Parameters.Add("@id", FbDbType.VarChar, 36).Value = saved.Id.ToString();
        command.Parameters.Add("@source", FbDbType.VarChar, 64).Value = sourceHash;
        command.Parameters.Add("@hash", FbDbType.VarChar, 64).Value = CommercialSaleRules.Fingerprint(payload);
        command.Parameters.Add("@payload", FbDbType.Text).Value = payload;
        await command.ExecuteNonQueryAsync(cancellation);
    }
    static async Task DeleteKioskOrder(FbConnection db, FbTransaction tx, string name, CancellationToken cancellation, bool schemaKnown = false)
    {
        // Without the table there is nothing to delete; callers that already checked pass
        // schemaKnown to skip the query.
        if (!schemaKnown && !await HasKioskOrderSchema(db, tx, cancellation)) return;
        await using FbCommand command = new("DELETE FROM GALAXY_KIOSK_ORDER WHERE ORDER_NAME=@name", db, tx) { CommandTimeout = 5 };
        command.Parameters.Add("@name", FbDbType.VarChar, 20).Value = name;
        await command.ExecuteNonQueryAsync(cancellation);
    }
}
