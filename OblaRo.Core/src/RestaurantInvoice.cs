/*
 * Builds a camelCase JSON invoice with an HMAC-SHA256 token and a separate SHA-256 identity
 * digest, checks a store receipt against both, and renders the confirmed link as ESC/POS QR
 * printer bytes. Create produces the publication, and Confirm must later be called on it with the
 * same invoice data and the receipt. Confirm returns the link only after the receipt, the invoice
 * and the printable URL all pass their checks. Any mismatch throws.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Core;

public sealed record RestaurantInvoiceData(int Format, Guid SaleId, Guid CheckId, long Revision, int Station, string TableId, string TableName, string CheckName, int? Guest, string GuestName, long SubtotalCents, long TotalCents, string Report, string Currency = "USD");

public sealed record RestaurantInvoicePublication(string Json, string Token, string InvoiceDigest) {
  public override string ToString() => "Restaurant invoice publication";

  public static RestaurantInvoicePublication Create(RestaurantInvoiceData invoice, string stationKey) {
    // The key must be "rpt_" plus exactly 64 lowercase hex digits, for 68 characters in all. The
    // whole string, prefix included, is used as the HMAC key.
    if (stationKey.Length != 68 || !stationKey.StartsWith("rpt_", StringComparison.Ordinal) || !stationKey[4..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) throw new ArgumentException("The original restaurant station connection is required.");
    string json = JsonSerializer.Serialize(invoice, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    // The token is 64 lowercase hex characters. The fragment check in Commands depends on that
    // length and case.
    string token = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(stationKey), Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    return new(json, token, Digest(invoice));
  }

  public static string Digest(RestaurantInvoiceData invoice) {
    static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
    using MemoryStream bytes = new();
    // Each field is written as a 4-byte big-endian byte length followed by its UTF-8 bytes.
    // Without the length, "ab","c" and "a","bc" would hash the same.
    void Field(string value) { byte[] raw = Encoding.UTF8.GetBytes(value); Span<byte> length = stackalloc byte[4]; System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, raw.Length); bytes.Write(length); bytes.Write(raw); }
    // This label ends in a NUL and starts every digest input. Changing it, the field order or any
    // number format changes every digest.
    bytes.Write(Encoding.UTF8.GetBytes("OblaRo.RestaurantInvoice.Identity.v1\0"));
    // A missing guest becomes the text "null", which no formatted integer can equal.
    foreach (string part in new[] { Number(invoice.Format), invoice.SaleId.ToString("D"), invoice.CheckId.ToString("D"), Number(invoice.Revision), Number(invoice.Station), invoice.TableId, invoice.TableName, invoice.CheckName, invoice.Guest is { } guest ? Number(guest) : "null", invoice.GuestName, Number(invoice.SubtotalCents), Number(invoice.TotalCents), invoice.Report, invoice.Currency }) Field(part);
    return Convert.ToHexString(SHA256.HashData(bytes.ToArray())).ToLowerInvariant();
  }

  public string Confirm(JsonElement receipt, RestaurantInvoiceData invoice, string marketStoreId) {
    // A missing property or a wrong JSON kind throws from GetProperty or GetInt32 before
    // InvalidDataException is reached. The guest comparison uses nullable equality, so null
    // matches only null.
    if (Digest(invoice) != InvoiceDigest || !Guid.TryParseExact(marketStoreId, "D", out Guid store) || store == Guid.Empty || receipt.GetProperty("format").GetInt32() != 1 || receipt.GetProperty("environment").GetString() != "sandbox" || receipt.GetProperty("livePaymentsEnabled").GetBoolean() || receipt.GetProperty("posPaymentApplied").GetBoolean() || !Guid.TryParseExact(receipt.GetProperty("storeId").GetString(), "D", out Guid confirmedStore) || confirmedStore != store || !Guid.TryParseExact(receipt.GetProperty("deviceId").GetString(), "D", out Guid device) || device == Guid.Empty || receipt.GetProperty("saleId").GetGuid() != invoice.SaleId || receipt.GetProperty("checkId").GetGuid() != invoice.CheckId || receipt.GetProperty("revision").GetInt64() != invoice.Revision || receipt.GetProperty("totalCents").GetInt64() != invoice.TotalCents || receipt.GetProperty("currency").GetString() != invoice.Currency || (receipt.GetProperty("guest").ValueKind == JsonValueKind.Null ? (int?)null : receipt.GetProperty("guest").GetInt32()) != invoice.Guest || receipt.GetProperty("invoiceDigest").GetString() != InvoiceDigest) throw new InvalidDataException("The original invoice and online store were not confirmed. No payment was applied.");
    string url = receipt.GetProperty("url").GetString() ?? "";
    if (url != "https://market.restaurant-orders.example/restaurant-invoice#" + Token) throw new InvalidDataException("The original invoice link was not confirmed.");
    // This call is made only so the URL goes through Commands' validation. The bytes it returns
    // are discarded.
    RestaurantInvoiceQr.Commands(url, 0);
    return url;
  }
}

public static class RestaurantInvoiceQr {
  public static byte[] Commands(string url, int printerModel) {
    if (printerModel != 0) throw new NotSupportedException("Restaurant QR printing requires an ESC/POS model 0 printer.");
    // The fragment must be "#" plus 64 lowercase hex digits, 65 characters, matching the token's
    // form.
    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" || uri.Host != "market.restaurant-orders.example" || uri.AbsolutePath != "/restaurant-invoice" || uri.Port != 443 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length != 65 || !uri.Fragment[1..].All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) throw new ArgumentException("The restaurant invoice link is invalid.");
    byte[] payload = Encoding.UTF8.GetBytes(uri.AbsoluteUri);
    // The ESC/POS store-data length counts the three bytes 49, 80, 48 plus the payload. The fixed
    // link is 124 bytes, so frame is 127, giving pL 127 and pH 0.
    int frame = payload.Length + 3;
    List<byte> commands = new();
    commands.AddRange(new byte[] { 27, 69, 1 });
    commands.AddRange(Encoding.ASCII.GetBytes("\nTEST / SANDBOX - NO REAL CHARGES\n"));
    commands.AddRange(new byte[] { 27, 69, 0 });
    // This centers the output (ESC a 1) and selects QR model 2.
    commands.AddRange(new byte[] { 27, 97, 1, 29, 40, 107, 4, 0, 49, 65, 50, 0 });
    // This sets the QR module size to 5.
    commands.AddRange(new byte[] { 29, 40, 107, 3, 0, 49, 67, 5 });
    // This selects error-correction level M.
    commands.AddRange(new byte[] { 29, 40, 107, 3, 0, 49, 69, 49 });
    commands.AddRange(new byte[] { 29, 40, 107, (byte)(frame & 0xff), (byte)(frame >> 8), 49, 80, 48 });
    commands.AddRange(payload);
    // This prints the stored symbol, feeds two lines and restores left alignment (ESC a 0).
    commands.AddRange(new byte[] { 29, 40, 107, 3, 0, 49, 81, 48, 10, 10, 27, 97, 0 });
    commands.AddRange(Encoding.ASCII.GetBytes("SCAN FOR THIS TABLE / CHECK / GUEST\nNMI TEST ACCOUNT - POS CHECK UNCHANGED\n\n\n"));
    return commands.ToArray();
  }
}
