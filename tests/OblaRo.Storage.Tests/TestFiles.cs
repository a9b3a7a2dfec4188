using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace OblaRo.Storage.Tests;

/// <summary>A temporary folder under the system temp path, removed when the test ends.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps tests running in parallel apart.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "oblaro-storage-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Pooled SQLite connections keep their file handles open, which would block the delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Cleanup failures are swallowed so they never fail the test.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>One DBF column: name, type letter and width in bytes.</summary>
public sealed record DbfField(string Name, char Type, int Length, bool Nullable = false);

/// <summary>Writes small FoxPro tables in the layout the readers expect.</summary>
public static class Dbf
{
    public static void Write(string path, IReadOnlyList<DbfField> fields, IEnumerable<(char Flag, object?[] Values)> rows,
        byte version = 0x30, byte codePage = 0x03)
    {
        var list = rows.ToList();
        // A 32-byte file header, 32 bytes per field descriptor and one terminator byte: three
        // fields give 129.
        int headerSize = 32 + 32 * fields.Count + 1;
        // One leading flag byte per record plus the field widths: widths 10 and 4 give 15.
        int recordSize = 1 + fields.Sum(x => x.Length);
        var bytes = new List<byte>();
        var head = new byte[32];
        head[0] = version;
        head[1] = 124; head[2] = 1; head[3] = 1;
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), (uint)list.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(8), (ushort)headerSize);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)recordSize);
        head[29] = codePage;
        bytes.AddRange(head);
        foreach (var field in fields)
        {
            var descriptor = new byte[32];
            // Names must fit before offset 11, where the type letter goes.
            Encoding.ASCII.GetBytes(field.Name).CopyTo(descriptor, 0);
            descriptor[11] = (byte)field.Type;
            // Widths above 255 do not fit in this byte.
            descriptor[16] = (byte)field.Length;
            descriptor[18] = (byte)(field.Nullable ? 2 : 0);
            bytes.AddRange(descriptor);
        }
        // Terminates the field descriptors.
        bytes.Add(0x0D);
        foreach (var (flag, values) in list)
        {
            // The row's flag becomes the record's first byte (in DBF, ' ' marks a live record and
            // '*' a deleted one).
            bytes.Add((byte)flag);
            for (int i = 0; i < fields.Count; i++) bytes.AddRange(Value(fields[i], values[i]));
        }
        // End-of-file marker.
        bytes.Add(0x1A);
        System.IO.File.WriteAllBytes(path, bytes.ToArray());
    }

    private static byte[] Value(DbfField field, object? value)
    {
        var result = new byte[field.Length];
        switch (field.Type)
        {
            case 'I':
                BinaryPrimitives.WriteInt32LittleEndian(result, Convert.ToInt32(value, CultureInfo.InvariantCulture));
                break;
            case 'Y':
                // Currency is stored as an int64 in ten-thousandths, so 2.50 is stored as 25000.
                // Digits past the fourth decimal are dropped.
                BinaryPrimitives.WriteInt64LittleEndian(result, (long)(Convert.ToDecimal(value, CultureInfo.InvariantCulture) * 10_000m));
                break;
            case 'N' or 'F':
                // Numbers are right-aligned text: 2.5 in width 8 becomes "     2.5". Text longer
                // than the width makes CopyTo throw.
                Encoding.ASCII.GetBytes(Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture).PadLeft(field.Length)).CopyTo(result, 0);
                break;
            case 'D':
                // Any value that is not a DateTime is written as eight blanks.
                Encoding.ASCII.GetBytes(value is DateTime day ? day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : "        ").CopyTo(result, 0);
                break;
            case 'L':
                result[0] = (byte)((bool)value! ? 'T' : 'F');
                break;
            default:
                // Null becomes blanks, and longer text is cut to the width.
                Encoding.Latin1.GetBytes(((string?)value ?? "").PadRight(field.Length)[..field.Length]).CopyTo(result, 0);
                break;
        }
        return result;
    }
}
