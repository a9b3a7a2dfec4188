/*
 * Validates shelf-sign records and expands them into a print list. Hand-edited signs and signs
 * built from catalog items both pass through Normalize, which trims and length-checks text,
 * rewrites money values with two decimals and checks MM/dd/yyyy dates. Price accepts either one
 * amount or a quantity/total offer. PrintCopies normalizes the signs that have copies, checks the
 * job size and expiry, then repeats each sign once per copy.
 */
using System.Globalization;

namespace OblaRo.Core;

/// <summary>
/// Every field except ShowRegularPrice and Copies holds display text. A sign with zero Copies is
/// skipped by PrintCopies.
/// </summary>
public sealed record CatalogSign(
   Guid Id, string Barcode, string Description, string Price, string RegularPrice = "", string Note = "",
   string Starting = "", string Ending = "", string Measure = "EA", string Picture = "",
   string MinimumPurchase = "", string LimitQuantity = "", string UnitSize = "", string Special = "",
   bool ShowRegularPrice = false, string Color = "ORANGE", int Copies = 0);

public sealed record CatalogSignBook(int Revision, IReadOnlyList<CatalogSign> Signs);

public sealed record CatalogSignOffer(
   string Price, string Starting = "", string Ending = "", string MinimumPurchase = "", string LimitQuantity = "");

public static class CatalogSignRules {
   static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
   /// <summary>
   /// Examples: " 4.5" becomes "4.50", "3/5" becomes "3/5.00", and empty input becomes "0.00". The
   /// length is checked again after formatting, because "999/999999" is 10 characters on input but
   /// 13 once formatted.
   /// </summary>
   public static string Price(string value) {
      value = value.Trim();
      // Only digits, '.' and '/' pass, so minus signs, commas and spaces inside the value are
      // rejected here.
      if (value.Length > 12 || value.Any(x => x is (< '0' or > '9') and not '.' and not '/'))
         throw new ArgumentException("Enter a price, or a quantity and price such as 3/5.00.");
      var parts = value.Split('/');
      if (parts.Length > 2) throw new ArgumentException("Use one slash for an offer such as 3/5.00.");
      if (parts.Length == 1) return Money(value.Length == 0 ? "0" : value).ToString("0.00", Invariant);
      if (!int.TryParse(parts[0], NumberStyles.None, Invariant, out var quantity) || quantity is < 1 or > 999)
         throw new ArgumentException("Offer quantity must be between 1 and 999.");
      var total = Money(parts[1]);
      if (total <= 0) throw new ArgumentException("An offer must have a positive total.");
      var result = quantity.ToString(Invariant) + "/" + total.ToString("0.00", Invariant);
      return result.Length > 12 ? throw new ArgumentException("The sign price can contain up to twelve characters.") : result;
   }
   /// <summary>
   /// AllowDecimalPoint alone excludes signs, thousands separators and exponents, and the range
   /// stops at 99,999,999.99.
   /// </summary>
   static decimal Money(string value) {
      if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, Invariant, out var amount)
         || amount < 0 || amount > 99_999_999.99m || amount != Pos01Calculator.Numeric(amount, 2))
            throw new ArgumentException("Enter an amount with up to two decimal places.");
      return amount;
   }
   public static CatalogSign Normalize(CatalogSign sign) {
      string Text(string value, int max, string title) {
         value = value.Trim();
         return value.Length > max || value.Any(char.IsControl) ? throw new ArgumentException(title + " is too long or contains an invalid character.") : value;
      }
      // An empty or blank date stays empty, which means there is no promotion period.
      string Date(string value) => value.Trim().Length == 0 ? ""
         : DateOnly.TryParseExact(value.Trim(), "MM/dd/yyyy", Invariant, DateTimeStyles.None, out var day)
            ? day.ToString("MM/dd/yyyy", Invariant) : throw new ArgumentException("Use MM/DD/YYYY for sign dates.");
      // An empty Id is rejected with the same message as an out-of-range copy count.
      if (sign.Id == Guid.Empty || sign.Copies is < 0 or > 99) throw new ArgumentException("Choose zero to 99 copies per sign.");
      // RegularPrice and MinimumPurchase go through Money rather than Price, so they cannot hold a
      // slash offer. When blank they stay empty instead of becoming "0.00".
      var result = sign with {
         Barcode = Text(sign.Barcode, 16, "Barcode"), Description = Text(sign.Description, 50, "Description"),
         Price = Price(sign.Price), RegularPrice = sign.RegularPrice.Trim().Length == 0 ? ""
            : Money(sign.RegularPrice.Trim()).ToString("0.00", Invariant),
         Note = Text(sign.Note, 100, "Note"), Starting = Date(sign.Starting), Ending = Date(sign.Ending),
         Measure = Text(sign.Measure, 12, "Measure"), Picture = Text(sign.Picture, 512, "Picture path"),
         MinimumPurchase = sign.MinimumPurchase.Trim().Length == 0 ? ""
            : Money(sign.MinimumPurchase.Trim()).ToString("0.00", Invariant),
         LimitQuantity = Text(sign.LimitQuantity, 12, "Quantity limit"), UnitSize = Text(sign.UnitSize, 20, "Package size"),
         Special = Text(sign.Special, 30, "Special title"), Color = Text(sign.Color, 12, "Color")
      };
      if (result.Description.Length == 0) throw new ArgumentException("Enter the sign description.");
      // This compares the two booleans, so it throws when exactly one of the dates is empty.
      if (result.Starting.Length == 0 != (result.Ending.Length == 0)) throw new ArgumentException("Enter both promotion dates or leave both empty.");
      // Equal starting and ending dates are allowed.
      if (result.Starting.Length > 0 && Day(result.Starting) > Day(result.Ending))
         throw new ArgumentException("The ending date must follow the starting date.");
      if (result.LimitQuantity.Length > 0 && (!int.TryParse(result.LimitQuantity, NumberStyles.None, Invariant, out var limit) || limit <= 0))
         throw new ArgumentException("Quantity limit must be a positive whole number.");
      return result;
   }
   /// <summary>
   /// Throws on text that is not in the exact format. The callers pass only dates that Normalize
   /// has already produced.
   /// </summary>
   public static DateOnly Day(string value) => DateOnly.ParseExact(value, "MM/dd/yyyy", Invariant, DateTimeStyles.None);
   /// <summary>
   /// Offer fields override the item's price and dates. Without an offer, Price and RegularPrice
   /// are both PRICE1. DELI equal to 1 forces "LB", and a measure code beyond the table falls back
   /// to "EA".
   /// </summary>
   public static CatalogSign FromItem(CatalogItem item, string imageDirectory, CatalogSignOffer? offer = null) {
      string[] Measures = ["EA", "EA", "CP", "KIT", "LB", "OZ", "BTL", "CT", "BOX"];
      string[] Volumes = ["", "OZ", "LB", "FL.OZ", "PINT", "QUART", "GALLON", "ML", "LT", "CT"];
      var measure = (int)item.Number("MEASURE");
      var volumeUnit = (int)item.Number("UNIT");
      // Example: CASEQTY 12, VOLUMEN 16.9 and UNIT 1 give "12x16.90OZ", and VOLUMEN 0 gives
      // "12xNONE". Normalize then limits this text to 20 characters.
      var unit = item.Number("CASEQTY").ToString("0", Invariant) + (item.Number("VOLUMEN") == 0 ? "xNONE"
         : "x" + item.Number("VOLUMEN").ToString("0.00", Invariant) + (volumeUnit < Volumes.Length ? Volumes[volumeUnit] : ""));
      return Normalize(new CatalogSign(Guid.NewGuid(), item.Text("BARCODE"), item.Text("DESCRIP"), offer?.Price ?? item.Text("PRICE1"),
         item.Text("PRICE1"), "", offer?.Starting ?? "", offer?.Ending ?? "", item.Number("DELI") == 1 ? "LB"
         : measure < Measures.Length ? Measures[measure] : "EA", item.Text("IMAGE_PATH").Length == 0 ? ""
            : Path.Combine(imageDirectory, item.Text("IMAGE_PATH")), offer?.MinimumPurchase ?? "",
         offer?.LimitQuantity ?? "", unit));
   }
   public static IReadOnlyList<CatalogSign> PrintCopies(IEnumerable<CatalogSign> signs, DateOnly today) {
      // Signs with zero copies are dropped before Normalize, so a bad sign that is not being
      // printed cannot block the job.
      var selected = signs.Where(x => x.Copies > 0).Select(Normalize).ToArray();
      var copies = selected.Sum(x => x.Copies);
      if (copies is < 1 or > 200) throw new ArgumentException("Choose between 1 and 200 sign copies for this print job.");
      // A promotion ending today can still print; only ending dates before today are rejected.
      if (selected.Any(x => x.Ending.Length > 0 && Day(x.Ending) < today))
         throw new ArgumentException("A selected promotion has expired. Review its price and dates before printing.");
      // The same record instance repeats Copies times, in the order of the input.
      return [.. selected.SelectMany(x => Enumerable.Repeat(x, x.Copies))];
   }
}
