using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Connection;

public static partial class FirebirdCompatibleInsert
{
    /// <summary>
    /// Converts a value to the destination field's type. A value that does not fit the field
    /// (too long, out of range, not convertible) fails the row with a Schema error.
    /// </summary>
    private static SaleSqlValue ConvertValue(string table, FirebirdDestinationField field, object value)
    {
        if (TryConvert(field, value, out var converted)) return converted;
        throw Error(table, field.Name, "The value does not fit the existing database field.");
    }

    /// <summary>
    /// Queued rows: a value that does not fit the destination field is replaced by the field's
    /// empty value and the field name is reported through <paramref name="normalized"/>.
    /// </summary>
    private static SaleSqlValue NormalizeValue(string table, FirebirdDestinationField field, object value, Action<string>? normalized)
    {
        if (TryConvert(field, value, out var converted)) return converted;
        normalized?.Invoke(field.Name);
        SyncTransactionTrace.Record("Schema", table, field.Name, "INVALID VALUE → TYPE DEFAULT", "");
        // The empty value is converted strictly, so if even it does not fit, the row fails with a
        // Schema error.
        return ConvertValue(table, field, EmptyValue(table, field));
    }

    private static bool TryConvert(FirebirdDestinationField field, object value, out SaleSqlValue result)
    {
        result = null!;
        if (value is null or DBNull)
        {
            // NULL never fits a required field. NormalizeValue then falls back to the field's
            // empty value.
            if (field.Required) return false;
            result = new SaleSqlValue(field.Name, DbType(field), DBNull.Value, field.Length, (byte)field.Precision, (byte)field.Scale);
            return true;
        }
        try
        {
            object converted;
            switch (field.Type)
            {
                // Integer fields with scale 0: Whole rejects fractional input before the range
                // conversion.
                case 7 when field.Scale == 0: converted = Convert.ToInt16(Whole(value), CultureInfo.InvariantCulture); break;
                case 8 when field.Scale == 0: converted = Convert.ToInt32(Whole(value), CultureInfo.InvariantCulture); break;
                case 16 when field.Scale == 0: converted = Convert.ToInt64(Whole(value), CultureInfo.InvariantCulture); break;
                case 7 or 8 or 16:
                {
                    // For scaled numerics a bool counts as 1 or 0.
                    var number = Convert.ToDecimal(value is bool b ? (b ? 1 : 0) : value, CultureInfo.InvariantCulture);
                    // Scaled numerics keep their digits: a value with more decimals than the field
                    // or more integer digits than its precision does not fit.
                    if (decimal.Round(number, field.Scale) != number) return false;
                    // Precision 0 is taken as 18. For NUMERIC(5,2) the limit is 10^3: 999.99 fits,
                    // 1000.00 does not, and 1.234 fails the scale check.
                    var precision = field.Precision > 0 ? field.Precision : 18;
                    if (Math.Abs(number) >= (decimal)Math.Pow(10, precision - field.Scale)) return false;
                    converted = number;
                    break;
                }
                case 10 or 27: converted = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case 23: converted = Convert.ToBoolean(value, CultureInfo.InvariantCulture); break;
                case 14 or 37:
                {
                    // Dates become yyyy-MM-dd and other formattable values use invariant text, so
                    // the length check sees the stored text.
                    var text = value switch
                    {
                        string s => s,
                        DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                        _ => value.ToString() ?? ""
                    };
                    // A length of 0 skips the length check.
                    if (field.Length > 0 && text.Length > field.Length) return false;
                    converted = text;
                    break;
                }
                // Only the date part is kept.
                case 12: converted = Convert.ToDateTime(value, CultureInfo.InvariantCulture).Date; break;
                case 35: converted = Convert.ToDateTime(value, CultureInfo.InvariantCulture); break;
                case 13: converted = value is TimeSpan t ? t : value is DateTime dt ? dt.TimeOfDay : TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture); break;
                case 261 when field.Subtype == 1: converted = Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; break;
                // Bytes pass as they are; any other value is stored as its text in UTF-8.
                case 261: converted = value as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""); break;
                // Unknown type codes never fit: the row fails or is normalized.
                default: return false;
            }
            // Only CHAR and VARCHAR carry a length, and precision is capped at 18.
            result = new SaleSqlValue(field.Name, DbType(field), converted, field.Type is 14 or 37 ? field.Length : 0, (byte)Math.Min(field.Precision, 18), (byte)field.Scale);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        {
            // Only format, cast and overflow errors mean "does not fit"; any other exception
            // propagates.
            return false;
        }
    }

    // Whole numbers only: 2.5 does not fit an integer field.
    private static object Whole(object value)
    {
        if (value is bool b) return b ? 1 : 0;
        if (value is decimal or double or float)
        {
            var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            // 2.5 throws, which TryConvert reads as not fitting; 3.0 passes as 3.
            if (decimal.Truncate(number) != number) throw new FormatException();
            return number;
        }
        return value;
    }

    /// <summary>
    /// Scaled integer types go as Decimal. Any type code not listed is sent as VarChar.
    /// </summary>
    private static FbDbType DbType(FirebirdDestinationField field) => field.Type switch
    {
        7 or 8 or 16 when field.Scale != 0 => FbDbType.Decimal,
        7 => FbDbType.SmallInt,
        8 => FbDbType.Integer,
        16 => FbDbType.BigInt,
        10 => FbDbType.Float,
        27 => FbDbType.Double,
        23 => FbDbType.Boolean,
        12 => FbDbType.Date,
        13 => FbDbType.Time,
        35 => FbDbType.TimeStamp,
        14 => FbDbType.Char,
        261 => field.Subtype == 1 ? FbDbType.Text : FbDbType.Binary,
        _ => FbDbType.VarChar
    };
}
