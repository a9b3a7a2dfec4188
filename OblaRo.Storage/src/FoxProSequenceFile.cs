/*
 * Reads the next invoice and closeout numbers, and optionally the next store-credit number, from
 * the single active record of a legacy DBF table. It checks the fixed 32-byte header, then walks
 * the 32-byte field descriptors to find the byte offset of each wanted integer field inside a
 * record, and finally scans the records for the one not marked deleted. A missing file or
 * directory returns a zero sequence instead of failing, while any layout or value problem throws
 * InvalidDataException. All reads share one token that ends when the caller cancels or after ten
 * seconds.
 */
using System.Buffers.Binary;
using System.Text;
using OblaRo.Core;

namespace OblaRo.Storage;

/// <summary>
/// Reads the two counters still required while coexisting with the original POS.
/// </summary>
public static class FoxProSequenceFile
{
    public static async Task<LegacyPosSequence> ReadAsync(
        string path, int station, CancellationToken cancellation = default, bool storeCredit = false)
    {
        // Station numbers run from 1 to 99; a record whose STATION field is nonzero must equal
        // this value.
        if (station is < 1 or > 99)
            throw new ArgumentOutOfRangeException(nameof(station));
        if (!Path.GetFileName(path).Equals("nsec.dbf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Select the installation's NSEC.DBF file.");

        // Linking to the caller's token means either the caller or the ten-second limit can stop
        // the reads below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));

        FileStream stream;
        try
        {
            // FileShare.Read lets other readers open the file alongside this one, but the open
            // fails if another handle already has write access. Only the two not-found cases are
            // turned into a zero result.
            stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.Asynchronous);
        }
        catch (FileNotFoundException) { return new(0, 0); }
        catch (DirectoryNotFoundException) { return new(0, 0); }
        // Handing the stream to await using here disposes it on every exit after a successful
        // open.
        await using var file = stream;

        var start = new byte[32];
        await file.ReadExactlyAsync(start, timeout.Token);
        if (start[0] is not (3 or 0x30 or 0x31 or 0x32))
            throw new InvalidDataException("The original sequence file has an unsupported DBF format.");

        // Header layout: record count at byte 4, header length at byte 8 and record length at byte
        // 10, all little-endian. With count 2, dataOffset 296 and recordLength 20, the file must
        // be at least 336 bytes. The long cast keeps the product from overflowing.
        uint count = BinaryPrimitives.ReadUInt32LittleEndian(start.AsSpan(4));
        ushort dataOffset = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(8));
        ushort recordLength = BinaryPrimitives.ReadUInt16LittleEndian(start.AsSpan(10));
        if (count == 0 || count > 100 || dataOffset < 33 || recordLength < 9
            || dataOffset + (long)count * recordLength > file.Length)
            throw new InvalidDataException("The original sequence file is incomplete or has an unexpected size.");

        // The bytes between the fixed header and dataOffset hold the field descriptors, 32 bytes
        // each, ended by a byte of 13.
        var header = new byte[dataOffset - 32];
        await file.ReadExactlyAsync(header, timeout.Token);
        var fields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Field offsets start at 1 because byte 0 of each record is the deletion marker checked
        // below.
        int offset = 1;
        bool terminator = false;
        for (int descriptor = 0; descriptor < header.Length; descriptor += 32)
        {
            if (header[descriptor] == 13)
            {
                terminator = true;
                break;
            }
            if (descriptor + 32 > header.Length)
                throw new InvalidDataException("Invalid sequence field descriptor.");
            // The name is the first 11 descriptor bytes, cut at the first NUL and upper-cased so
            // lookups ignore case.
            string name = System.Text.Encoding.ASCII.GetString(header, descriptor, 11).Split('\0')[0].Trim().ToUpperInvariant();
            byte length = header[descriptor + 16];
            char kind = (char)header[descriptor + 11];
            // Widths accumulate into offsets: a 10-byte field followed by INVOICE puts INVOICE at
            // offset 11 and the next field at 15.
            if (length == 0 || offset + length > recordLength)
                throw new InvalidDataException("Invalid sequence record layout.");
            if (name is "INVOICE" or "CLOSEOUT" or "STATION"
                || (storeCredit && name == "NSCREDIT"))
            {
                // Each wanted field must be a 4-byte 'I' field with bit value 2 of its flag byte
                // clear, and it must appear only once, because TryAdd fails on a repeat.
                if (kind != 'I' || length != 4 || (header[descriptor + 18] & 2) != 0
                    || !fields.TryAdd(name, offset))
                    throw new InvalidDataException("The sequence field does not use the required integer format.");
            }
            offset += length;
        }
        // The descriptor list must end with the terminator, and the field widths must add up
        // exactly to the record length.
        if (!terminator || offset != recordLength
            || !fields.ContainsKey("INVOICE") || !fields.ContainsKey("CLOSEOUT"))
            throw new InvalidDataException("INVOICE and CLOSEOUT are required in the original sequence file.");
        if (storeCredit && !fields.ContainsKey("NSCREDIT"))
            throw new InvalidDataException("NSCREDIT is missing from the original sequence file.");

        var record = new byte[recordLength];
        LegacyPosSequence? current = null;
        for (int row = 0; row < count; row++)
        {
            await file.ReadExactlyAsync(record, timeout.Token);
            // Rows marked '*' are skipped. Any other marker except a space, or a second active
            // row, is rejected.
            if (record[0] == '*') continue;
            if (record[0] != ' ' || current is not null)
                throw new InvalidDataException("The original sequence file must contain one active record.");
            // Reads a 4-byte little-endian integer at the field's mapped offset in the record
            // buffer that was just read.
            int integer(string name)
                => BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(fields[name], 4));
            // A STATION value of zero is accepted for any station.
            if (fields.ContainsKey("STATION") && integer("STATION") != 0 && integer("STATION") != station)
                throw new InvalidDataException("The original sequence file belongs to another station.");
            current = new(integer("INVOICE"), integer("CLOSEOUT"));
            if (storeCredit)
            {
                int nextCredit = integer("NSCREDIT");
                if (nextCredit is < 0 or > 1_000_000)
                    throw new InvalidDataException("The original store credit sequence is invalid.");
                current = current with { NextStoreCredit = nextCredit };
            }
            if (current.Invoice is < 0 or > 99_999_999 || current.Closeout < 0)
                throw new InvalidDataException("The original sequence contains an invalid number.");
        }
        // If every row is marked deleted, no record is active and the method throws.
        return current ?? throw new InvalidDataException("The original sequence file has no active record.");
    }
}
