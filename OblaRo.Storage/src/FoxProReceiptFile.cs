/*
 * Reads legacy FoxPro DBF tables without modifying them: DETSALE.DBF sale lines for a receipt
 * return, LOTTERY.DBF ticket inventory, ST-*.DBF suspended sales, and TICKET.DBF rows with their
 * FPT memo text. Every entry point opens its file shared for reading, checks the 32-byte header
 * against the file length, parses the field descriptors with Fields and picks a text encoding from
 * the code-page byte before reading fixed-size records. Values come out through Text, Number and
 * date helpers, which look up each field's bits in the _NULLFLAGS column through Field.VariableBit
 * and Field.NullBit. The lottery and suspension readers hash the whole file first so their results
 * can be tied to the exact bytes read. The two ticket readers share TicketLayout: one pages
 * matching rows backwards, and the other re-reads a chosen row and rejects it if it no longer
 * matches the summary the caller holds.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>
/// The instance is bound to one DETSALE.DBF path and serves ReadAsync; the other readers are static
/// and take their own paths.
/// </summary>
public sealed class FoxProReceiptFile : ILocalReceiptSource
{
    private readonly string path;

    public FoxProReceiptFile(string filePath)
    {
        // The full path is resolved once here, so later reads do not depend on the current
        // directory.
        path = Path.GetFullPath(filePath);
        // The file name is compared case-insensitively; any other file name is refused before
        // anything is opened.
        if (!Path.GetFileName(path).Equals("DETSALE.DBF", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Select the original DETSALE.DBF receipt file.");
    }

    /// <summary>
    /// Returns every DETSALE line whose NUMINV equals the normalized reference, or null when none
    /// match or the file or folder is missing. Data problems surface as InvalidDataException; a
    /// local 10-second timeout and sharing conflicts surface as IOException.
    /// </summary>
    public async Task<ReturnReceipt?> ReadAsync(string reference, CancellationToken cancellation = default)
    {
        // Matching below is ordinal, so the reference must be in the same normalized form as the
        // stored NUMINV text.
        var invoice = ReceiptReturn.Reference(reference);
        // The linked source cancels on either the caller's token or the timeout; the catch filter
        // on cancellation.IsCancellationRequested tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var token = timeout.Token;
        try
        {
            // FileShare.Read makes the open fail while another process holds the file for writing;
            // that IOException becomes the "in use" message in the last catch.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var start = new byte[32];
            await stream.ReadExactlyAsync(start, token);
            // Byte 0 is the DBF version signature, and only the listed values are accepted.
            if (start[0] != 0x03 && start[0] is not (>= 0x30 and <= 0x32) and not 0xF5) throw new InvalidDataException("The original receipt file uses an unsupported DBF format.");
            var count = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4, 4));
            var headSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(8, 2));
            var recordSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(10, 2));
            // The sum is computed in ulong so a large count times recordSize cannot wrap. Example:
            // 1000 records of 100 bytes with a 500-byte header need a file of at least 100,500
            // bytes.
            if (headSize < 33 || recordSize < 2 || headSize + (ulong)count * recordSize > (ulong)stream.Length) throw new InvalidDataException("The original receipt file is incomplete.");
            // The header buffer keeps the first 32 bytes so that Fields can index field
            // descriptors from absolute offset 32.
            var header = new byte[headSize]; start.CopyTo(header, 0);
            await stream.ReadExactlyAsync(header.AsMemory(32), token);
            var fields = Fields(header, recordSize);
            var encoding = TextEncoding(start[29]);
            // This is null when the table has no nullable or variable-length fields; Fields
            // already refuses tables that need the flags column but lack it.
            var nulls = fields.Values.SingleOrDefault(x => x.Name.Equals("_NULLFLAGS", StringComparison.OrdinalIgnoreCase));
            var required = new[] { "NUMINV", "ID", "DESCRIP", "BARCODE", "QTY", "PRICE", "PRICEEXT", "TAXVALUE" };
            if (required.Any(x => !fields.ContainsKey(x))) throw new InvalidDataException("DETSALE is missing required receipt fields.");
            var optional = new[] { "CANT", "QTYMULTI", "DELI" };
            // The three package and weight fields must be present together or not at all, so a
            // table with only some of them is refused.
            var hasQuantity = optional.All(fields.ContainsKey);
            if (!hasQuantity && optional.Any(fields.ContainsKey)) throw new InvalidDataException("DETSALE is missing part of its original weight/package quantity fields.");
            var record = new byte[recordSize];
            var matches = new List<ReceiptSaleLine>();
            // Records are read strictly in order, which matches the SequentialScan hint on the
            // stream.
            for (uint row = 0; row < count; row++)
            {
                token.ThrowIfCancellationRequested();
                await stream.ReadExactlyAsync(record, token);
                // Records marked deleted are skipped, and any marker other than the active one is
                // treated as corruption.
                if (record[0] == 0x2A) continue;
                if (record[0] != 0x20) throw new InvalidDataException("The receipt file contains an invalid record marker.");
                // A null invoice number skips the row here, because Text would otherwise throw on
                // it.
                if (IsNull(record, fields["NUMINV"], nulls)) continue;
                if (!Text(record, fields["NUMINV"], nulls, encoding).Equals(invoice, StringComparison.Ordinal)) continue;
                var productId = Number(record, fields["ID"], nulls);
                // The product ID must be a whole number within int range before the cast below.
                if (productId != decimal.Truncate(productId) || productId < int.MinValue || productId > int.MaxValue) throw new InvalidDataException("The receipt has an invalid product ID.");
                decimal? quantityPerPackage = null;
                int? weightSale = null;
                if (hasQuantity)
                {
                    var packages = Number(record, fields["CANT"], nulls);
                    var multiplier = Number(record, fields["QTYMULTI"], nulls);
                    var magnitude = Math.Abs(multiplier);
                    // The multiplier may be negative, but its magnitude must be a whole number
                    // from 1 to 32767.
                    if (magnitude < 1m || magnitude > 32767m || multiplier != decimal.Truncate(multiplier)) throw new InvalidDataException("The receipt has an invalid original package size.");
                    // Example: CANT 2 with QTYMULTI 12 gives a quantity per package of 24.
                    quantityPerPackage = packages * multiplier;
                    var weight = Number(record, fields["DELI"], nulls);
                    // DELI must be a whole number from 0 to 32767 so the int cast keeps its value.
                    if (weight != decimal.Truncate(weight) || weight < 0 || weight > 32767) throw new InvalidDataException("The receipt has an invalid weight-sale indicator.");
                    weightSale = (int)weight;
                }
                // Line numbers start at 1 and follow the file order of the matching records,
                // whatever row each record came from.
                matches.Add(new ReceiptSaleLine(matches.Count + 1, (int)productId, Text(record, fields["DESCRIP"], nulls, encoding), Text(record, fields["BARCODE"], nulls, encoding),
                    Number(record, fields["QTY"], nulls), Number(record, fields["PRICE"], nulls), Number(record, fields["PRICEEXT"], nulls), Number(record, fields["TAXVALUE"], nulls),
                    quantityPerPackage, weightSale));
            }
            // No matching line gives null, which is the same result as a missing file.
            return matches.Count == 0 ? null : new ReturnReceipt(invoice, matches);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (InvalidDataException) { throw; }
        // ReadExactlyAsync can report a truncated original table with EndOfStreamException.
        // Normalize it to the file-validation contract.  Cancellation caused by the caller
        // is intentionally allowed to propagate; only the local timeout is converted.
        catch (EndOfStreamException ex) { throw new InvalidDataException("The original receipt file is incomplete.", ex); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("Reading the original receipt file timed out. Try again."); }
        catch (IOException ex) { throw new IOException("The original receipt file is unavailable or in use. Try again when the other application finishes saving.", ex); }
    }

    /// <summary>
    /// Describes one column: Offset counts from the start of a record, including the
    /// deletion-marker byte, and the two bit numbers index into the _NULLFLAGS column when they are
    /// set.
    /// </summary>
    private sealed record Field(string Name, char Type, int Offset, int Length, int? VariableBit, int? NullBit);

    /// <summary>
    /// Walks the 32-byte field descriptors that follow the file header and lays them out in order,
    /// checking that the total matches recordSize exactly.
    /// </summary>
    private static Dictionary<string, Field> Fields(byte[] header, int recordSize)
    {
        var fields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
        // Offset 1 skips the deletion-marker byte at the start of every record.
        var offset = 1;
        var flags = 0;
        var terminated = false;
        for (var pos = 32; pos < header.Length; pos += 32)
        {
            // The descriptor list must end with a terminator byte; running off the header without
            // one is refused at the final check.
            if (header[pos] == 0x0D) { terminated = true; break; }
            // A partial descriptor at the end of the header is refused before any of its bytes are
            // read.
            if (pos + 32 > header.Length) throw new InvalidDataException("Invalid DBF field header.");
            // Names are NUL-padded to 11 ASCII bytes and stored in upper case, and the dictionary
            // also compares them case-insensitively.
            var name = Encoding.ASCII.GetString(header, pos, 11).TrimEnd('\0').ToUpperInvariant();
            var type = (char)header[pos + 11];
            var length = header[pos + 16];
            // A field that would extend past the record is refused. Example: with recordSize 20
            // and offset 15, a 6-byte field fails.
            if (name.Length == 0 || length == 0 || offset + length > recordSize) throw new InvalidDataException("Invalid DBF field layout.");
            // Flag bits are handed out in descriptor order: a variable-length field takes one bit
            // and a nullable field takes another. A nullable 'V' field that comes first gets
            // VariableBit 0 and NullBit 1.
            int? variableBit = type is 'Q' or 'V' ? flags++ : null;
            int? nullBit = (header[pos + 18] & 0x02) == 0 ? null : flags++;
            if (!fields.TryAdd(name, new Field(name, type, offset, length, variableBit, nullBit))) throw new InvalidDataException("Duplicate DBF field names.");
            offset += length;
        }
        // The field lengths plus the marker byte must add up to recordSize exactly.
        if (!terminated || offset != recordSize) throw new InvalidDataException("The DBF header does not match its record size.");
        // Every flag bit handed out must fit inside _NULLFLAGS. Example: 9 bits need a flags field
        // of at least 2 bytes.
        if (flags > 0 && (!fields.TryGetValue("_NULLFLAGS", out var field) || field.Length * 8 < flags)) throw new InvalidDataException("The DBF variable-length/null field flags are missing.");
        return fields;
    }

    /// <summary>
    /// Maps the header's code-page byte to a Windows or OEM code page; any value not in the list is
    /// refused.
    /// </summary>
    private static Encoding TextEncoding(byte codePage)
    {
        // Registering the provider is what makes code pages 437, 850 and 1252 available through
        // Encoding.GetEncoding on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var page = codePage switch
        {
            0x00 or 0x03 or 0x57 => 1252,
            0x01 => 437,
            0x02 => 850,
            _ => throw new InvalidDataException($"Unsupported original receipt code page: {codePage:X2}.")
        };
        // With exception fallbacks, bytes the code page cannot map raise an exception instead of
        // turning into replacement characters.
        return Encoding.GetEncoding(page, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    /// <summary>
    /// Reads one bit of the _NULLFLAGS column from a record. Example: bit 10 reads byte 1 of that
    /// column with mask 1 &lt;&lt; 2.
    /// </summary>
    private static bool Bit(byte[] row, Field? flags, int bit)
    {
        if (flags is null || bit / 8 >= flags.Length) throw new InvalidDataException("Invalid DBF field flags.");
        return (row[flags.Offset + bit / 8] & 1 << bit % 8) != 0;
    }
    /// <summary>
    /// A field without a NullBit is never null, so the flags column is not consulted for it.
    /// </summary>
    private static bool IsNull(byte[] row, Field field, Field? flags) => field.NullBit is { } bit && Bit(row, flags, bit);
    /// <summary>
    /// Decodes a character or varchar field and trims trailing spaces and NULs; a null value is
    /// refused rather than returned as empty.
    /// </summary>
    private static string Text(byte[] row, Field field, Field? flags, Encoding encoding)
    {
        if (IsNull(row, field, flags)) throw new InvalidDataException($"The original receipt contains an empty {field.Name} value.");
        if (field.Type is not 'C' and not 'V') throw new InvalidDataException($"Unsupported receipt text field: {field.Name}.");
        var length = field.Length;
        // When a varchar's flag bit is set, the last byte of the field holds the used length.
        // Example: a 10-byte field whose last byte is 4 decodes 4 bytes, and a stored length of 10
        // or more is refused.
        if (field.VariableBit is { } bit && Bit(row, flags, bit))
        {
            length = row[field.Offset + field.Length - 1];
            if (length >= field.Length) throw new InvalidDataException("Invalid Varchar length in the receipt.");
        }
        return encoding.GetString(row, field.Offset, length).TrimEnd(' ', '\0');
    }
    /// <summary>
    /// Converts the supported numeric field types to decimal and refuses null values, other types
    /// and unexpected widths.
    /// </summary>
    private static decimal Number(byte[] row, Field field, Field? flags)
    {
        if (IsNull(row, field, flags)) throw new InvalidDataException($"The original receipt contains an empty {field.Name} value.");
        var bytes = row.AsSpan(field.Offset, field.Length);
        // An 'I' field is a 4-byte little-endian integer.
        if (field.Type == 'I' && field.Length == 4) return BinaryPrimitives.ReadInt32LittleEndian(bytes);
        if (field.Type == 'Y' && field.Length == 8)
            return BinaryPrimitives.ReadInt64LittleEndian(bytes) / 10_000m;
        if (field.Type == 'B' && field.Length == 8)
        {
            // A 'B' field holds the raw bits of a double; values outside the decimal range, and
            // NaN or infinity, overflow and are refused.
            var value = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(bytes));
            try { return (decimal)value; }
            catch (OverflowException ex) { throw new InvalidDataException("Invalid numeric receipt value.", ex); }
        }
        if (field.Type is 'F' or 'N')
        {
            var text = Encoding.ASCII.GetString(bytes).Trim();
            // An all-blank numeric text field counts as zero, not as null.
            if (text.Length == 0) return 0;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
        }
        throw new InvalidDataException($"Invalid numeric receipt field: {field.Name}.");
    }
    /// <summary>
    /// Imports the whole lottery inventory and returns it together with the SHA-256 of the file's
    /// bytes. Any bad or duplicate row fails the entire import, and no partial list is returned.
    /// </summary>
    public static async Task<(IReadOnlyList<LotteryTicket> Tickets, string Hash)> ReadLotteryAsync(string path, CancellationToken cancellation = default)
    {
        path = Path.GetFullPath(path);
        if (!Path.GetFileName(path).Equals("LOTTERY.DBF", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Select LOTTERY.DBF.");
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The 256 MB cap bounds the hashing pass, and the 1,000,000-record cap below bounds the
        // list that is built.
        if (stream.Length > 256L * 1024 * 1024) throw new InvalidDataException("The original lottery inventory is too large to import in one operation.");
        // Hashing reads the stream to its end, so the position must go back to 0 before the header
        // is read.
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
        stream.Position = 0;
        var start = new byte[32];
        await stream.ReadExactlyAsync(start, cancellation);
        if (start[0] != 0x03 && start[0] is not (>= 0x30 and <= 0x32) and not 0xF5) throw new InvalidDataException("Unsupported LOTTERY.DBF format.");
        var count = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4, 4));
        var headSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(8, 2));
        var recordSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(10, 2));
        if (count > 1_000_000 || headSize < 33 || recordSize < 2 || headSize + (ulong)count * recordSize > (ulong)stream.Length) throw new InvalidDataException("The original lottery inventory is incomplete.");
        var header = new byte[headSize]; start.CopyTo(header, 0);
        await stream.ReadExactlyAsync(header.AsMemory(32), cancellation);
        var fields = Fields(header, recordSize);
        var encoding = TextEncoding(start[29]);
        // GetValueOrDefault is enough here because the dictionary already rejects duplicate names.
        var nulls = fields.GetValueOrDefault("_NULLFLAGS");
        if (new[] { "NGAMES", "NROUTE", "LOTE", "DESCRIP", "MVALUE", "ONHAND", "SQTY", "CDATE", "SDATE" }.Any(x => !fields.ContainsKey(x))) throw new InvalidDataException("LOTTERY.DBF is missing required inventory fields.");
        var row = new byte[recordSize];
        // Text trims only trailing characters; the extra Trim also removes leading spaces.
        string T(string name) => Text(row, fields[name], nulls, encoding).Trim();
        decimal N(string name) => Number(row, fields[name], nulls);
        // Unlike Text and Number, this helper returns null for a null, blank or all-zero date
        // instead of throwing.
        DateTime? D(string name)
        {
            var field = fields[name];
            if (IsNull(row, field, nulls)) return null;
            if (field.Type != 'D' || field.Length != 8) throw new InvalidDataException("Invalid lottery date field.");
            var text = Encoding.ASCII.GetString(row, field.Offset, field.Length).Trim();
            if (text.Length == 0 || text == "00000000") return null;
            return DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new InvalidDataException("Invalid lottery date.");
        }
        var tickets = new List<LotteryTicket>(); var seen = new HashSet<string>();
        for (uint index = 0; index < count; index++)
        {
            await stream.ReadExactlyAsync(row, cancellation);
            if (row[0] == 0x2A) continue;
            if (row[0] != 0x20) throw new InvalidDataException("Invalid lottery record marker.");
            // ONHAND and SQTY must each be 0 or 1 and add up to 1, so every ticket is either
            // available or sold, and availability is taken from ONHAND.
            var available = N("ONHAND"); var sold = N("SQTY");
            if (available is not (0m or 1m) || sold is not (0m or 1m) || available + sold != 1m) throw new InvalidDataException("An original ticket has inconsistent available/sold counts. Review it before importing.");
            var ticket = new LotteryTicket(T("NGAMES"), T("NROUTE"), T("LOTE"), T("DESCRIP"), N("MVALUE"), D("CDATE"), D("SDATE"), available == 1m);
            // The ticket is validated before its Code is checked for duplicates, so a rejected
            // ticket fails on its own terms first.
            LotteryInventory.Validate(ticket);
            // Two records with the same Code fail the whole import instead of one replacing the
            // other.
            if (!seen.Add(ticket.Code)) throw new InvalidDataException("The original lottery inventory has duplicate ticket numbers.");
            tickets.Add(ticket);
        }
        return (tickets.AsReadOnly(), hash);
    }

    // Reads one original ST-*.DBF file without modifying it.  Only the sale-detail cursor
    // fields are accepted; files with other columns are refused.
    private static readonly IReadOnlyDictionary<string, Type> DetailFieldTypes = typeof(DetailLine).GetProperties()
        .Where(x => x.Name is not "LineId" and not "DepartmentCash" and not "DepartmentCoupon" and not "CreditPrice"
            and not "CreditPriceBase" and not "AgeAuthorizedAt" and not "ModifierRootId" and not "ModifierParentId" and not "ModifierOptionKey" and not "ModifierRemovedByEdit"
            and not "RestaurantGuest" and not "KitchenDisplayKitchen" and not "KitchenDisplayBar")
        .ToDictionary(x => x.Name, x => x.PropertyType, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive matching lets the value keys bind to DetailLine properties regardless of
    /// letter case.
    /// </summary>
    private static readonly JsonSerializerOptions DetailJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Turns one suspended-sale file into DetailLine rows by converting each column to the matching
    /// property type and passing the values through JSON into DetailLine.
    /// </summary>
    public static async Task<OriginalSuspension> ReadSuspensionAsync(string filePath, CancellationToken cancellation = default)
    {
        var fullPath = Path.GetFullPath(filePath);
        var filename = Path.GetFileName(fullPath);
        // The length limits keep a non-empty identifier between "ST-" and ".DBF": 3 plus 4
        // characters is 7, so at least 8 are required.
        if (!filename.StartsWith("ST-", StringComparison.OrdinalIgnoreCase) || !filename.EndsWith(".DBF", StringComparison.OrdinalIgnoreCase) || filename.Length is < 8 or > 87 || filename.Any(char.IsControl))
            throw new ArgumentException("Choose an original ST-*.DBF suspended sale.");
        await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The 64 MB cap bounds the hashing pass; the stream is rewound after hashing so the header
        // can be read from byte 0.
        if (stream.Length > 64L * 1024 * 1024) throw new InvalidDataException("The original suspension is too large.");
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
        stream.Position = 0;
        var start = new byte[32];
        await stream.ReadExactlyAsync(start, cancellation);
        if (start[0] != 0x03 && start[0] is not (>= 0x30 and <= 0x32) and not 0xF5) throw new InvalidDataException("Unsupported suspended-sale DBF format.");
        var count = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4, 4));
        var headSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(8, 2));
        var recordSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(10, 2));
        // An empty suspension is refused, as is one with more than 10,000 records.
        if (count is 0 or > 10_000 || headSize < 33 || recordSize < 2 || headSize + (ulong)count * recordSize > (ulong)stream.Length)
            throw new InvalidDataException("The original suspended sale is incomplete or has too many rows.");
        var header = new byte[headSize]; start.CopyTo(header, 0);
        await stream.ReadExactlyAsync(header.AsMemory(32), cancellation);
        var fields = Fields(header, recordSize);
        var encoding = TextEncoding(start[29]);
        var nulls = fields.GetValueOrDefault("_NULLFLAGS");
        // The column set must match exactly: every expected property must be present, and no
        // column other than _NULLFLAGS may be added. Only the first eight missing names are listed
        // in the message.
        var missing = DetailFieldTypes.Keys.Where(x => !fields.ContainsKey(x)).ToArray();
        if (missing.Length != 0) throw new InvalidDataException("The original suspension is missing cursor fields: " + string.Join(", ", missing.Take(8)) + ".");
        if (fields.Keys.Any(name => name != "_NULLFLAGS" && !DetailFieldTypes.ContainsKey(name))) throw new InvalidDataException("The original suspension includes unknown fields. Review its cursor version before importing.");
        var record = new byte[recordSize];
        var rows = new List<DetailLine>();
        for (uint index = 0; index < count; index++)
        {
            await stream.ReadExactlyAsync(record, cancellation);
            if (record[0] == 0x2A) continue;
            if (record[0] != 0x20) throw new InvalidDataException("The original suspension contains an invalid record marker.");
            var values = new Dictionary<string, object?>();
            // The declared property type chooses the decoder: string goes through Text, DateOnly?
            // is parsed from YYYYMMDD, and int and decimal go through Number. Any other type is
            // refused.
            foreach (var (name, type) in DetailFieldTypes)
            {
                var field = fields[name];
                object? value;
                if (type == typeof(string)) value = Text(record, field, nulls, encoding);
                else if (type == typeof(DateOnly?))
                {
                    if (field.Type != 'D' || field.Length != 8) throw new InvalidDataException("Invalid original date field: " + name);
                    // A null or blank date, or one stored as all zeros, becomes null rather than
                    // an error.
                    var text = IsNull(record, field, nulls) ? "" : Encoding.ASCII.GetString(record, field.Offset, field.Length).Trim();
                    if (text.Length == 0 || text == "00000000") value = null;
                    else if (DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) value = date;
                    else throw new InvalidDataException("Invalid original suspension date: " + name);
                }
                else
                {
                    var number = Number(record, field, nulls);
                    if (type == typeof(int))
                    {
                        // Integer properties need a whole number within int range.
                        if (number != decimal.Truncate(number) || number < int.MinValue || number > int.MaxValue) throw new InvalidDataException("Invalid original integer field: " + name);
                        value = (int)number;
                    }
                    else if (type == typeof(decimal)) value = number;
                    else throw new InvalidDataException("Unsupported original cursor field: " + name);
                }
                values.Add(name, value);
            }
            // The line ID comes from the upper-cased path, the file hash and the record index,
            // counting deleted records. Re-reading an unchanged file therefore gives the same IDs,
            // and any change to the file's bytes gives new ones.
            var lineBytes = SHA256.HashData(Encoding.UTF8.GetBytes(fullPath.ToUpperInvariant() + "/" + hash + "/" + index));
            values.Add(nameof(DetailLine.LineId), new Guid(lineBytes.AsSpan(0, 16)));
            // A round trip through JSON fills DetailLine from the name-to-value dictionary; a null
            // result is refused.
            rows.Add(JsonSerializer.Deserialize<DetailLine>(JsonSerializer.Serialize(values), DetailJson) ?? throw new InvalidDataException("The original suspended item could not be decoded."));
        }
        // The name is the file name without "ST-" and ".DBF". Example: ST-1234.DBF gives 1234.
        var suspension = new OriginalSuspension(fullPath, hash, filename[3..^4], rows.AsReadOnly());
        OriginalSuspensions.Validate(suspension);
        return suspension;
    }

    /// <summary>
    /// Returns up to 60 matching tickets, scanning from the newest record backwards. The
    /// continuation value is the record number of the last ticket returned, and it is set only when
    /// a 61st match proves more exist; passing it back as beforeRecord starts the next page just
    /// before that ticket.
    /// </summary>
    public static async Task<OriginalTicketPage> ListOriginalTicketsAsync(string file, string number = "", DateOnly? day = null, int? beforeRecord = null, CancellationToken cancellation = default)
    {
        var search = OriginalTicketText.SearchNumber(number);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        // The stream is opened outside the try, and the finally block disposes it once the layout
        // has been read.
        var stream = OpenTicketFile(file);
        try
        {
            var layout = await TicketLayout.Read(stream, token);
            var rows = new List<OriginalTicketSummary>(60);
            var row = new byte[layout.RecordSize];
            // Records are read in blocks of up to 128 so the backward scan seeks once per block
            // instead of once per row.
            const int readAhead = 128;
            var block = new byte[readAhead * layout.RecordSize];
            // beforeRecord is exclusive and clamped to the record count; null starts after the
            // last record.
            var start = Math.Min(beforeRecord ?? layout.Count, layout.Count);
            if (start < 0) throw new ArgumentOutOfRangeException(nameof(beforeRecord));
            while (start > 0)
            {
                // Example: with 300 records and no beforeRecord, the first block covers records
                // 172 to 299, the next covers 44 to 171, and the last covers 0 to 43.
                var first = Math.Max(0, start - readAhead);
                var count = start - first;
                stream.Position = layout.HeaderSize + (long)first * layout.RecordSize;
                await stream.ReadExactlyAsync(block.AsMemory(0, count * layout.RecordSize), token);
                // Each block is scanned from its highest record down, so results stay in
                // descending record order across blocks.
                for (var offset = count - 1; offset >= 0; offset--)
                {
                    token.ThrowIfCancellationRequested();
                    block.AsSpan(offset * layout.RecordSize, layout.RecordSize).CopyTo(row);
                    // Deleted rows are skipped here, and Matches rejects any other marker that is
                    // not the active one.
                    if (row[0] == 0x2A || !layout.Matches(row, search, day)) continue;
                    var summary = layout.Summary(row, first + offset);
                    // The 61st match is found before the page returns, and it is left off the
                    // page.
                    if (rows.Count == 60)
                        return new OriginalTicketPage(rows, rows[^1].Record);
                    rows.Add(summary);
                }
                start = first;
            }
            // Reaching record 0 means no older match remains, so no continuation is given.
            return new OriginalTicketPage(rows, null);
        }
        finally { await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Returns the formatted memo text of the ticket the caller selected, after checking that its
    /// row still produces the same summary.
    /// </summary>
    public static async Task<string> ReadOriginalTicketAsync(string file, OriginalTicketSummary expected, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        var token = timeout.Token;
        var stream = OpenTicketFile(file);
        try
        {
            var layout = await TicketLayout.Read(stream, token);
            // A record number outside the current table means the file changed since the list was
            // built.
            if (expected.Record < 0 || expected.Record >= layout.Count) throw new SaleConflictException("The original ticket list changed. Refresh it and select the ticket again.");
            stream.Position = layout.HeaderSize + (long)expected.Record * layout.RecordSize;
            var row = new byte[layout.RecordSize];
            await stream.ReadExactlyAsync(row, token);
            // Summary is rebuilt from the current bytes, including a SHA-256 of the whole row, and
            // compared with expected, so any edit to the row, or a deleted row, is reported as a
            // conflict.
            if (row[0] != 0x20 || layout.Summary(row, expected.Record) != expected) throw new SaleConflictException("The original ticket changed. Refresh the list and select it again.");
            var memoField = layout.Fields["GTICKET"];
            // GTICKET must be a 4-byte memo field, and its little-endian value is the block number
            // in the sibling .FPT file.
            if (memoField.Type != 'M' || memoField.Length != 4 || IsNull(row, memoField, layout.Nulls)) throw new InvalidDataException("The original ticket memo reference is invalid.");
            var block = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(memoField.Offset, 4));
            // The memo file is the table's path with its extension changed to .FPT.
            await using var memo = new FileStream(Path.ChangeExtension(Path.GetFullPath(file), ".FPT"), FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.RandomAccess);
            if (memo.Length < 512 || block == 0) throw new InvalidDataException("The original ticket text is missing.");
            var head = new byte[8];
            await memo.ReadExactlyAsync(head, token);
            // The memo header stores its block size as a big-endian value at bytes 6 and 7.
            // Example: block 8 with a 64-byte block size starts at offset 512.
            var blockSize = BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(6, 2));
            var offset = (long)block * blockSize;
            // The block must start at or after the 512-byte header and leave room for its 8-byte
            // block header.
            if (blockSize == 0 || offset < 512 || offset > memo.Length - 8) throw new InvalidDataException("The original ticket memo position is invalid.");
            memo.Position = offset;
            await memo.ReadExactlyAsync(head, token);
            var type = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(0, 4));
            var size = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(4, 4));
            // Only memo blocks of type 1 are accepted. The big-endian length must be between 1
            // byte and 256 KB and must fit within the file.
            if (type != 1 || size == 0 || size > 256 * 1024 || offset + 8 + size > memo.Length) throw new InvalidDataException("The original ticket text is incomplete or unsupported.");
            var bytes = new byte[size];
            await memo.ReadExactlyAsync(bytes, token);
            return OriginalTicketText.Format(layout.Encoding.GetString(bytes));
        }
        finally { await stream.DisposeAsync(); }
    }

    /// <summary>
    /// Accepts only a file named TICKET.DBF and opens it for random access, because both ticket
    /// readers seek to computed record offsets.
    /// </summary>
    private static FileStream OpenTicketFile(string file)
    {
        var path = Path.GetFullPath(file);
        if (!Path.GetFileName(path).Equals("TICKET.DBF", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Select the original TICKET.DBF file.");
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.RandomAccess);
    }
    /// <summary>
    /// Holds the parsed TICKET.DBF header so that paging and single-ticket reads decode rows the
    /// same way.
    /// </summary>
    private sealed record TicketLayout(int Count, int HeaderSize, int RecordSize, Dictionary<string, Field> Fields, Field? Nulls, Encoding Encoding)
    {
        public static async Task<TicketLayout> Read(FileStream stream, CancellationToken token)
        {
            var start = new byte[32];
            await stream.ReadExactlyAsync(start, token);
            var count = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4, 4));
            var headSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(8, 2));
            var recordSize = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(10, 2));
            // This check accepts a narrower set of version signatures than the other readers.
            // Capping the count at int.MaxValue makes the int cast below exact.
            if (start[0] is not (>= 0x30 and <= 0x32 or 0xF5) || count > int.MaxValue || headSize < 33 || recordSize < 2 || headSize + (long)count * recordSize > stream.Length)
                throw new InvalidDataException("The original ticket table is incomplete or uses an unsupported format.");
            var header = new byte[headSize]; start.CopyTo(header, 0);
            await stream.ReadExactlyAsync(header.AsMemory(32), token);
            var fields = OblaRo.Storage.FoxProReceiptFile.Fields(header, recordSize);
            if (new[] { "NUMFAC", "TYPEDOC", "XDATE", "XTIME", "TOTAL", "GTICKET" }.Any(x => !fields.ContainsKey(x))) throw new InvalidDataException("The original ticket table is missing required fields.");
            return new((int)count, headSize, recordSize, fields, fields.GetValueOrDefault("_NULLFLAGS"), TextEncoding(start[29]));
        }

        /// <summary>
        /// XDATE must be a non-null 8-byte date field; a blank date returns null, and text that is
        /// not a valid YYYYMMDD date is refused.
        /// </summary>
        DateOnly? Day(byte[] row)
        {
            var field = Fields["XDATE"];
            if (field.Type != 'D' || field.Length != 8 || IsNull(row, field, Nulls)) throw new InvalidDataException("The original ticket date is invalid.");
            var text = Encoding.ASCII.GetString(row, field.Offset, 8).Trim();
            return text.Length == 0 ? null : DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new InvalidDataException("The original ticket date is invalid.");
        }
        /// <summary>
        /// A row with a blank NUMFAC never matches. An empty number matches any ticket, and the day
        /// filter applies only when a day is given.
        /// </summary>
        public bool Matches(byte[] row, string number, DateOnly? day)
        {
            if (row[0] != 0x20) throw new InvalidDataException("The original ticket record is incomplete.");
            var ticketNumber = Text(row, Fields["NUMFAC"], Nulls, Encoding).Trim();
            return ticketNumber.Length > 0 && (number.Length == 0 || ticketNumber == number) && (!day.HasValue || Day(row) == day);
        }
        /// <summary>
        /// The summary includes a SHA-256 of the raw row, so ReadOriginalTicketAsync can tell
        /// whether the row changed between listing and reading.
        /// </summary>
        public OriginalTicketSummary Summary(byte[] row, int record)
        {
            if (row[0] != 0x20) throw new InvalidDataException("The original ticket record is incomplete.");
            var number = Text(row, Fields["NUMFAC"], Nulls, Encoding);
            var type = Text(row, Fields["TYPEDOC"], Nulls, Encoding);
            var time = Text(row, Fields["XTIME"], Nulls, Encoding);
            // Control characters in the identification texts are refused before the summary is
            // built.
            if (number.Any(char.IsControl) || type.Any(char.IsControl) || time.Any(char.IsControl)) throw new InvalidDataException("The original ticket identification is invalid.");
            return new OriginalTicketSummary(record, Convert.ToHexString(SHA256.HashData(row)), number, type, Day(row), time,
                Number(row, Fields["TOTAL"], Nulls));
        }
    }
}
