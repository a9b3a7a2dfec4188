/*
 * Validates and normalizes catalog edits before they are applied: barcode generation and
 * preparation, alternate-barcode lists, classification requests, family price copies and opening
 * stock. The barcode helpers trim, pad or cut codes according to flags in the rule records.
 * Normalize sorts and checks alternate lists, and Fingerprint and SameEdit compare those
 * normalized lists. Family price checks normalize items through CatalogItemRules, and opening
 * stock checks build the resulting balance with After. Each validator signals failure by throwing.
 */
using System.Globalization;
using System.Text.Json;

namespace OblaRo.Core;

public static class CatalogBarcodeRules {
  /// <summary>
  /// Pads the item number to eight digits, e.g. 1234 becomes "00001234", then applies the optional
  /// expansion and check-digit removal; the range check keeps D8 output at exactly eight
  /// characters.
  /// </summary>
  public static string Generate(int itemId, CatalogBarcodeGeneration rules) {
    if (itemId is < 1 or > 99_999_999) throw new ArgumentException("Automatic barcodes require an item number of up to eight digits. Enter a barcode instead.");
    var code = itemId.ToString("D8", CultureInfo.InvariantCulture);
    if (rules.UpceToUpca) code = PosBarcode.ExpandUpce(code);
    // Cuts only a code of exactly twelve characters; codes of any other length pass unchanged.
    if (rules.RemoveUpcaCheck && code.Length == 12) code = code[..11];
    return code;
  }
  /// <summary>
  /// RemoveHead drops the first character after trimming, so " A0123 " becomes "0123" before
  /// Prepare applies the shared rules.
  /// </summary>
  public static string PreparePrimary(string input, BarcodeRules rules) {
    var value = input.Trim();
    if (rules.RemoveHead && value.Length > 0) value = value[1..].Trim();
    return Prepare(value, rules);
  }
  public static string Prepare(string input, BarcodeRules rules) {
    var value = input.Trim();
    // The length limit applies to the trimmed input before any rule changes it, not to the result.
    if (value.Length is < 1 or > 16 || value.Any(char.IsControl)) throw new ArgumentException("Enter a barcode of up to sixteen characters.");
    if (rules.UpceToUpca) value = PosBarcode.ExpandUpce(value);
    if (rules.RemoveUpcaCheck && value.Length == 12) value = value[..11];
    if (rules.Ean13 && value.Length == 13) value = value[..12];
    // Leading zeros are stripped only when both flags are set; with Ean13 off, an all-zero code
    // ends up empty and is rejected below.
    if (rules.RemoveUpcaCheck && rules.RemoveZero) value = value.TrimStart('0');
    if (rules.Ean13) {
      // Pads to thirteen digits, e.g. "12345" becomes "0000000012345"; the next step keeps only
      // the last thirteen characters of longer codes.
      value = value.PadLeft(13, '0');
      if (value.Length > 13) value = value[^13..];
      // A code starting with the three-character Flag keeps its first eight characters and has the
      // last five replaced with zeros.
      if (rules.Flag.Trim().Length == 3 && value.StartsWith(rules.Flag.Trim(), StringComparison.Ordinal)) value = value[..8] + "00000";
    }
    if (value.Length == 0) throw new ArgumentException("The configured barcode rules leave an empty code.");
    return value;
  }
  public static IReadOnlyList<CatalogBarcode> Normalize(IReadOnlyList<CatalogBarcode> values) {
    if (values.Count > 1000) throw new ArgumentException("Review this unusually large barcode list before editing.");
    // Trimming and ordinal sorting make the result independent of input order and surrounding
    // whitespace.
    var ordered = values.Select(x => x with { Code = x.Code.Trim() }).OrderBy(x => x.Code, StringComparer.Ordinal).ToArray();
    if (ordered.Any(x => x.Code is not { Length: >= 1 and <= 16 } || x.Code.Any(char.IsControl) || x.Presentation is < 0 or > 5))
      throw new ArgumentException("Alternate barcodes use up to sixteen characters and a presentation from zero to five.");
    // Duplicates are detected after trimming, so "123" and " 123" collide.
    if (ordered.Select(x => x.Code).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
      throw new ArgumentException("An alternate barcode appears more than once.");
    return Array.AsReadOnly(ordered);
  }
  /// <summary>
  /// Normalizes first, so the same codes in a different order give the same fingerprint; an invalid
  /// list throws instead.
  /// </summary>
  public static string Fingerprint(IReadOnlyList<CatalogBarcode> values) => CommercialSaleRules.Fingerprint(Normalize(values));
  /// <summary>
  /// Two nulls count as the same edit; otherwise both the before and desired lists must match by
  /// fingerprint.
  /// </summary>
  public static bool SameEdit(CatalogBarcodeEdit? left, CatalogBarcodeEdit? right) => left is null ? right is null : right is not null && Fingerprint(left.Before) == Fingerprint(right.Before) && Fingerprint(left.Desired) == Fingerprint(right.Desired);
  public static void Validate(CatalogItem item, CatalogBarcodeEdit edit) {
    Normalize(edit.Before);
    var desired = Normalize(edit.Desired);
    if (desired.Any(x => x.Code == item.Text("BARCODE"))) throw new ArgumentException("The primary barcode is already assigned to this item.");
    // Presentations 2 to 5 need a nonzero UNITSALE field on the item, e.g. presentation 3 reads
    // "UNITSALE3"; presentations 0 and 1 need none.
    if (desired.Any(x => x.Presentation > 1 && item.Number("UNITSALE" + x.Presentation) == 0m))
      throw new ArgumentException("Choose a configured item presentation for each alternate barcode.");
  }
}
public sealed record CatalogClassificationOperation(
  Guid OperationId, string TargetId, int Station, int Cashier, string Field, string Endpoint,
  string OrganizationId, string StoreId, string PayloadJson, int SchemaVersion, bool Completed = false, int? AssignedId = null) {
  public void Validate() {
    // TargetId must be 64 hexadecimal characters, and a completed operation must carry a positive
    // AssignedId.
    if (OperationId == Guid.Empty || TargetId.Length != 64 || TargetId.Any(x => !char.IsAsciiHexDigit(x))
      || Station is < 1 or > 99 || Cashier is < 1 or > 32_767 || Field is not ("DPTO" or "SECTION" or "CATEGORY" or "FAMILY" or "VENDOR" or "SELECTION" or "MIX" or "KDS" or "ADDPLUSTAX")
      || string.IsNullOrWhiteSpace(OrganizationId) || string.IsNullOrWhiteSpace(StoreId)
      || PayloadJson.Length is < 2 or > 65_536 || SchemaVersion is < 1 or > 3 || Completed && AssignedId is not > 0)
      throw new ArgumentException("The classification request has an invalid identity or payload.");
    if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
      throw new ArgumentException("Use the BackOffice service address without credentials or query parameters.");
    // Malformed JSON makes Parse throw JsonException rather than ArgumentException; the document
    // is disposed on exit.
    using var document = JsonDocument.Parse(PayloadJson);
    if (document.RootElement.ValueKind is not JsonValueKind.Object) throw new ArgumentException("The classification details must be an object.");
  }
}
public sealed record CatalogFamilyPrices(IReadOnlyList<CatalogItem> Before);
public static class CatalogFamilyPriceRules {
  public static IReadOnlyList<string> CopiedFields { get; } = Array.AsReadOnly(new[] { "COST", "PRICE1", "CASEQTY", "CASECOST" });
  /// <summary>
  /// Starts from the normalized target and overwrites only the four copied fields with the source's
  /// text values.
  /// </summary>
  public static CatalogItem Apply(CatalogItem source, CatalogItem target) {
    var desired = CatalogItemRules.Normalize(target);
    foreach (var field in CopiedFields) desired = desired.Set(field, source.Text(field));
    return desired;
  }
  public static void Validate(CatalogItem source, CatalogFamilyPrices selection) {
    source = CatalogItemRules.Normalize(source);
    // The source needs a positive id and family, and the selection must hold 1 to 1000 items with
    // distinct ids.
    if (source.Id <= 0 || source.Number("FAMILY") <= 0 || selection.Before.Count is < 1 or > 1000
      || selection.Before.Select(x => x.Id).Distinct().Count() != selection.Before.Count)
      throw new ArgumentException("Choose one or more distinct items from the same family.");
    foreach (var original in selection.Before) {
      var item = CatalogItemRules.Normalize(original);
      if (item.Id <= 0 || item.Id == source.Id || item.Number("FAMILY") != source.Number("FAMILY"))
        throw new ArgumentException("Family price changes must use other items in the source item's family.");
      Apply(source, item);
    }
  }
  /// <summary>
  /// Sorts both lists by Id before comparing fingerprints, so selection order does not matter;
  /// lists of different length compare unequal.
  /// </summary>
  public static bool Same(CatalogFamilyPrices? left, CatalogFamilyPrices? right) => left is null
    ? right is null
    : right is not null && left.Before.OrderBy(x => x.Id).Select(CatalogItemRules.Fingerprint).SequenceEqual(right.Before.OrderBy(x => x.Id).Select(CatalogItemRules.Fingerprint));
}
public sealed record CatalogInitialStock(decimal Quantity, DateTime At);
public static class CatalogInitialStockRules {
  public static void Validate(CatalogItem item, CatalogInitialStock stock) {
    // The quantity must lie above zero and up to 99,999.99, and it must survive two-decimal
    // Numeric unchanged. The time must be set and already equal its LocalSecond form.
    if (stock.Quantity <= 0 || stock.Quantity > 99_999.99m || stock.Quantity != Pos01Calculator.Numeric(stock.Quantity, 2)
      || stock.At == default || stock.At != EmployeeClockRules.LocalSecond(stock.At))
      throw new ArgumentException("Opening stock must have a positive quantity with up to two decimals and a valid date.");
    InventoryAdjustmentRules.ValidateBalance(After(item, stock));
  }
  /// <summary>
  /// Quantity fills the first and sixth values, and the last is quantity times PRICE1 through
  /// Numeric to two places, e.g. 3 × 2.50 gives 7.50.
  /// </summary>
  public static InventoryBalance After(CatalogItem item, CatalogInitialStock stock) => new(
    stock.Quantity, 0m, 0m, 0m, 0m, stock.Quantity, Pos01Calculator.Numeric(stock.Quantity * item.Number("PRICE1"), 2));
}
