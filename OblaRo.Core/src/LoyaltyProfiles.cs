/*
 * Cleans up and checks loyalty member records. Normalize trims every text field, uppercases all of
 * them except phone and email, and drops the time from dates. Validate enforces the identity rules
 * and field lengths, and treats a null previous record as a new member. SameDetails compares two
 * profiles while ignoring their Id.
 */
namespace OblaRo.Core;

public sealed record LoyaltyProfile(
    int Id,
    string Name,
    string Phone,
    string Card,
    string Street = "",
    string City = "",
    string State = "",
    string Zip = "",
    string Country = "",
    string Email = "",
    DateTime? Birthday = null,
    DateTime? CreatedOn = null);

public static class LoyaltyProfiles
{
    public static LoyaltyProfile Normalize(LoyaltyProfile value)
    {
        LoyaltyProfile normalized = value with {
            Name = value.Name.Trim().ToUpperInvariant(),
            Phone = value.Phone.Trim(),
            Card = value.Card.Trim().ToUpperInvariant(),
            Street = value.Street.Trim().ToUpperInvariant(),
            City = value.City.Trim().ToUpperInvariant(),
            State = value.State.Trim().ToUpperInvariant(),
            Zip = value.Zip.Trim().ToUpperInvariant(),
            Country = value.Country.Trim().ToUpperInvariant(),
            Email = value.Email.Trim()
        };
        // Birthday and CreatedOn become midnight of the same day, so 14:30 on a date normalizes to
        // 00:00.
        return normalized with {
            Birthday = value.Birthday?.Date,
            CreatedOn = value.CreatedOn?.Date
        };
    }

    public static void Validate(LoyaltyProfile desired, LoyaltyProfile? before)
    {
        // A new member needs Id 0 and a joining date, and an edit must keep its existing nonzero
        // Id.
        if (desired.Id < 0 || (before is not null && (desired.Id != before.Id || desired.Id == 0)) ||
            (before is null && (desired.Id != 0 || desired.CreatedOn is null))) {
            throw new ArgumentException("The loyalty member identity is invalid.");
        }
        // Lengths are checked on the values as given, so untrimmed text can fail a limit that its
        // normalized form would pass.
        Text(desired.Name, 40, "Name", true);
        Text(desired.Street, 40, "Street");
        Text(desired.City, 20, "City");
        Text(desired.State, 3, "State");
        Text(desired.Zip, 14, "ZIP");
        Text(desired.Country, 20, "Country");
        Text(desired.Email, 100, "Email");
        Text(desired.Card, 20, "Loyalty card");
        // Only new members get the ten-digit phone check, and edits are instead held to the stored
        // phone.
        if (before is null &&
            (desired.Phone.Length != 10 || desired.Phone.Any(c => c is < '0' or > '9'))) {
            throw new ArgumentException("Enter the member's 10-digit telephone number.");
        }
        if (before is not null && (desired.Phone != before.Phone || desired.Card != before.Card ||
            desired.CreatedOn != before.CreatedOn)) {
            throw new InvalidOperationException(
                "Telephone, loyalty card and joining date stay unchanged when editing an existing member.");
        }
    }

    private static void Text(string value, int length, string name, bool required = false)
    {
        if (value is null || value.Length > length || value.Any(char.IsControl) ||
            required && string.IsNullOrWhiteSpace(value)) {
            // A required field reads, for example, "Name must contain 1 to 40 characters", while
            // optional fields say "up to".
            throw new ArgumentException($"{name} must contain {(required ? "1 to " : "up to ")}{length} characters.");
        }
    }

    public static bool SameDetails(LoyaltyProfile left, LoyaltyProfile right)
        => left == right with { Id = left.Id };
}
