/*
 * Turns raw point-of-sale input into typed values: keypad digits into display text, payment digits
 * and a price; an ID barcode into birth and expiration dates; and loyalty search text into a card,
 * phone or name search. It also applies the selected customer's percentage discount to a sale line
 * and recalculates that line through Pos01Calculator. All members are static or records, so
 * nothing is shared between calls.
 */
namespace OblaRo.Core;

/// <summary>Maps a terminal keypad entry to a displayed value, payment digits or a requested price.</summary>
public static class PosCodeInput
{
   /// <summary>Formats digits for visible terminal feedback.</summary>
   public static string Display(string digits)
   {
      RequireDigits(digits);
      // Amount entries are read as cents, so "1234" shows as "12.34"; other entries are echoed
      // unchanged.
      return IsAmount(digits) ? (decimal.Parse(digits, System.Globalization.CultureInfo.InvariantCulture) / 100).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : digits;
   }

   public static string PaymentDigits(string digits)
   {
      RequireDigits(digits);
      // An empty result marks entries that are not amounts, and RequestedPrice relies on it.
      return IsAmount(digits) ? digits : "";
   }

   public static decimal? RequestedPrice(string digits)
   {
      var payment = PaymentDigits(digits);
      if (payment.Length == 0) return null;
      var price = decimal.Parse(payment, System.Globalization.CultureInfo.InvariantCulture) / 100m;
      return price > 0 ? price : null;
   }

   /// <summary>
   /// An amount has one to seven digits, and a leading zero is accepted only in a three-digit entry
   /// other than "000". So "050" is 0.50, while "05" and "000" are echoed as entered.
   /// </summary>
   private static bool IsAmount(string digits) => digits.Length is > 0 and < 8 && (digits[0] != '0' || digits.Length == 3 && digits != "000");

   private static void RequireDigits(string digits)
   {
      // An empty string passes this check, so each caller must handle it. In practice IsAmount
      // treats it as a non-amount.
      if (digits is null || digits.Length > 17 || digits.Any(static x => x is < '0' or > '9')) throw new ArgumentException("The item input must contain at most seventeen digits.", nameof(digits));
   }
}

/// <summary>The selected customer's discount fields.</summary>
public sealed record PosCustomer(int Id, string Name, string Address, decimal DiscountPercent);

/// <summary>Applies the ordinary selected-customer discount to one newly added eligible business line.</summary>
public static class CustomerDiscount
{
   public static void Validate(PosCustomer customer)
   {
      // Rejects a zero ID, a blank name or a percentage outside 0–100.
      if (customer.Id == 0 || string.IsNullOrWhiteSpace(customer.Name) || customer.DiscountPercent is < 0 or > 100) throw new InvalidOperationException("The customer has an invalid ID, name or discount percentage.");
   }

   public static DetailLine Apply(DetailLine line, SaleHeader header)
   {
      var customer = header.Customer;
      // Ineligible lines are returned unchanged, so Validate only runs for a customer whose
      // discount is positive.
      if (customer is null || customer.DiscountPercent <= 0 || line.Borrador != Borrador.Line || DepartmentCash.IsMovement(line) || line.DepartmentCoupon) return line;
      Validate(customer);
      // The discount applies to the net quantity. For example, Vprice 2.50, Cant 4, Tweight 0 and
      // 10% give 1.00 before Numeric is applied with 5.
      return Pos01Calculator.CalculateLine(line with { Discountp = customer.DiscountPercent, Discamt = Pos01Calculator.Numeric(line.Vprice * (line.Cant - line.Tweight) * customer.DiscountPercent / 100, 5) }, header);
   }
}

/// <summary>Identity birth and expiration dates read from a U.S. driver license barcode.</summary>
public sealed record PosIdDates(DateOnly BirthDate, DateOnly ExpirationDate);

/// <summary>Reads the birth and expiration dates from an AAMVA PDF417 scan.</summary>
public static class PosIdBarcode
{
   public const int MaximumLength = 8192;

   public static bool TryRead(string? raw, out PosIdDates? dates, out string error)
   {
      dates = null;
      error = "Scan the PDF417 barcode on the back of the ID again, or enter the birth date manually.";
      // Anything shorter than 22 characters cannot hold both date fields.
      if (raw is null || raw.Length < 22) return false;
      // Strips NUL, STX, ETX and spaces from the ends, then uppercases the text so that the
      // ordinal key searches match.
      var text = raw.Trim('\0', '\u0002', '\u0003', ' ').ToUpperInvariant();
      if (text.StartsWith("]L0", StringComparison.Ordinal)) text = text[3..];
      if (!text.Contains("DBB", StringComparison.Ordinal) || !text.Contains("DBA", StringComparison.Ordinal))
      {
         error = "The ID scan is incomplete. Birth date and expiration date are required.";
         return false;
      }
      if (!TryDate(text, "DBB", out var birth) || !TryDate(text, "DBA", out var expiration) || expiration < birth)
      {
         error = "The ID contains an invalid birth date or expiration date. Scan it again.";
         return false;
      }
      dates = new(birth, expiration);
      // Clears the error message and returns true.
      return (error = "") is "";
   }

   private static bool TryDate(string text, string key, out DateOnly date)
   {
      date = default;
      var index = text.IndexOf(key, StringComparison.Ordinal);
      // A key that appears twice is ambiguous, so it is rejected.
      if (index < 0 || text.IndexOf(key, index + key.Length, StringComparison.Ordinal) >= 0) return false;
      var start = index + key.Length;
      // Exactly eight digits must follow the key. A ninth digit makes the field too long.
      if (text.Length < start + 8 || (text.Length > start + 8 && char.IsAsciiDigit(text[start + 8]))) return false;
      var value = text.AsSpan(start, 8);
      foreach (var c in value) if (!char.IsAsciiDigit(c)) return false;
      // MMddyyyy is tried first. "19900102" fails it because 19 is not a month, then parses as
      // yyyyMMdd.
      return DateOnly.TryParseExact(value, "MMddyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date)
         || DateOnly.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
   }

   /// <summary>
   /// Returns 0 while more data is needed, -1 for a bad header or directory, and otherwise the end
   /// of the furthest subfile. For example, one subfile gives a declared length of 31; an entry
   /// with offset 31 and length 100 returns 131.
   /// </summary>
   internal static int FrameLength(string value)
   {
      if (value.Length < 21) return 0;
      if (!value.StartsWith("@\n\u001E\rANSI ", StringComparison.Ordinal)
         || !value.AsSpan(9, 12).ToArray().All(char.IsAsciiDigit)
         || !int.TryParse(value.AsSpan(19, 2), out var subfiles)
         || subfiles is < 1 or > 20)
         return -1;
      var declared = 21 + subfiles * 10;
      if (value.Length < declared) return 0;
      var end = declared;
      for (var i = 0; i < subfiles; i++)
      {
         var entry = 21 + i * 10;
         // Each 10-character directory entry holds a 4-digit offset at position 2 and a 4-digit
         // length at position 6.
         if (!int.TryParse(value.AsSpan(entry + 2, 4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var offset)
            || !int.TryParse(value.AsSpan(entry + 6, 4), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var length)
            || offset < declared || length < 3 || offset + length > MaximumLength)
            return -1;
         end = Math.Max(end, offset + length);
      }
      return end;
   }
}

public enum LoyaltySearchKind { Card, Phone, Name }

public sealed record LoyaltySearch(LoyaltySearchKind Kind, string Value)
{
   public static LoyaltySearch? Parse(string input)
   {
      // Digits are collected from anywhere in the text. Twelve digits make a card search, ten a
      // phone search, and none a name search; any other count returns null.
      var trimmed = input.Trim();
      if (trimmed.Length == 0) return null;
      if (trimmed.Length > 64) throw new ArgumentException("Enter up to 64 characters.");
      var digits = new string(trimmed.Where(static x => x is >= '0' and <= '9').ToArray());
      return digits.Length switch
      {
         12 => new(LoyaltySearchKind.Card, digits),
         10 => new(LoyaltySearchKind.Phone, digits),
         0 => new(LoyaltySearchKind.Name, trimmed.ToUpperInvariant()),
         _ => null
      };
   }
}

/// <summary>The profile selected for a card, phone number or visible name search.</summary>
public sealed record LoyaltyMember(int Id, string Name, string Phone, string Card);

/// <summary>Earning factor and excluded departments read from the loyalty configuration.</summary>
public sealed record LoyaltyTerms(decimal EarningFactor, IReadOnlyList<int> ExcludedDepartmentIds);

/// <summary>The member, the terms and the balance observed when the member was checked.</summary>
public sealed record LoyaltySelection(LoyaltyMember Member, LoyaltyTerms Terms, decimal? ObservedBalance, DateTimeOffset CheckedAt);
