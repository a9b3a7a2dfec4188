/*
 * Checks a request to create one catalog classification record and turns it into a write for the
 * BackOffice session's organization and store. The checks run in a fixed order: the form schema
 * version, the saved request identifier, the session's permission and token, and the store
 * identity come first, then the payload keys, each value, the code and the description. Each key
 * must be on the classification's space-separated allow-list in Fields. Values are normalized to
 * JSON elements and kept in an ordinal sorted map, so the serialized body does not depend on the
 * payload's key order. Any failed check throws, so a write is returned only when every check has
 * passed.
 */
using System.Globalization;
using System.Text.Json;

namespace OblaRo.Core;

public static class CatalogMaintenancePayload
{
    /// <summary>Allowed business fields per classification; any other field is rejected.</summary>
    private static readonly IReadOnlyDictionary<string, string> Fields =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["DPTO"] = "code name food_stamp wic tax_table age_check tax1 tax2 tax3 tax4 tax5 pos picture view_pos kitchen1 kitchen2",
            ["SECTION"] = "code name department_key picture markup_default no_point charge_hour percent view_pos hour_start hour_start_2 hour_end hour_end_2 pos",
            ["CATEGORY"] = "code name", ["FAMILY"] = "code name", ["SELECTION"] = "code name",
            ["VENDOR"] = "code name street city state zip country telephone fax email contact_name contact_phone date_created vendor_type status terms account_number credit_limit interface_id",
            ["ADDPLUSTAX"] = "code name tare", ["KDS"] = "code name price unit",
            ["MIX"] = "code description regular_price quantity offer_price discount_amount margin_percent purchase_limit start_date end_date minimum_purchase loyalty"
        };

    public static CatalogMaintenanceWrite PrepareCreate(
        CatalogMaintenanceSession session, string field, Guid recordId,
        IReadOnlyDictionary<string, object> payload, int schemaVersion)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(payload);
        var definition = CatalogMaintenanceDefinitions.Require(field);
        if (schemaVersion != definition.SchemaVersion)
        {
            throw new ArgumentException("The classification form version does not match BackOffice.");
        }

        // The request must carry the identifier it was saved with.
        if (recordId == Guid.Empty)
        {
            throw new ArgumentException("Keep the saved request identifier for this classification.");
        }
        if (!session.Allows(field) || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            throw new CatalogMaintenanceException("A current BackOffice supervisor permission is required for this classification.");
        }
        if (!Guid.TryParse(session.OrganizationId, out var organizationId) || organizationId == Guid.Empty
            || !Guid.TryParse(session.StoreId, out var storeId) || storeId == Guid.Empty)
        {
            throw new CatalogMaintenanceException("The BackOffice session has no valid store identity.");
        }

        // Fields is indexed only after Require has accepted the field name, and the same name
        // selects the allow-list.
        var allowed = Fields[field].Split(' ', StringSplitOptions.None).ToHashSet(StringComparer.Ordinal);
        // A payload must have between 1 and 40 entries, and a single unknown key rejects the whole
        // request.
        if (payload.Count is 0 or > 40 || payload.Keys.Any(key => !allowed.Contains(key)))
        {
            throw new ArgumentException("The classification contains unsupported fields.");
        }

        // Own copy with deterministic ordinal ordering, so identical input always produces an
        // identical serialized body.
        var data = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var (key, value) in payload)
        {
            // JsonElement values pass through unchanged and any other value is serialized first,
            // so a null value becomes a JSON null and is accepted as a flag-like scalar.
            var element = value as JsonElement? ?? JsonSerializer.SerializeToElement(value);
            if (element.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Undefined
                || element.ValueKind == JsonValueKind.String && (element.GetString()!.Length > 200 || element.GetString()!.Any(char.IsControl))
                || element.ValueKind == JsonValueKind.Number && !element.TryGetDecimal(out _))
            {
                throw new ArgumentException("Classification values must be plain text, numbers or flags.");
            }
            // Clone keeps the stored element usable after any JsonDocument behind the caller's
            // element is disposed.
            data.Add(key, element.Clone());
        }
        if (!data.TryGetValue("code", out var codeElement))
        {
            throw new ArgumentException("The classification code is missing.");
        }
        // The code must be an unsigned integer with no sign or whitespace. For example, "12" and
        // 12.0 both give 12, while 12.5 and "-3" are rejected. When the classification has a
        // server-assigned code it must be exactly 0; otherwise it must be greater than 0.
        if (!int.TryParse(codeElement.ValueKind == JsonValueKind.String
                ? codeElement.GetString()
                : codeElement.ValueKind == JsonValueKind.Number && codeElement.TryGetDecimal(out var number)
                  && decimal.Truncate(number) == number
                    ? number.ToString("0", CultureInfo.InvariantCulture)
                    : null, NumberStyles.None, CultureInfo.InvariantCulture, out var sourceKey)
            || (definition.AutoAssignSourceKey ? sourceKey != 0 : sourceKey <= 0))
        {
            throw new ArgumentException(definition.AutoAssignSourceKey
                ? "New classifications must wait for the server-assigned code."
                : "Enter a positive Mix & Match code.");
        }
        // Mix & Match records carry their label in "description", and every other classification
        // uses "name".
        var descriptionField = field == "MIX" ? "description" : "name";
        // Description limits by classification: 30 for DPTO and KDS, 40 for VENDOR, 20 for
        // ADDPLUSTAX and 25 otherwise. For example, a 41-character vendor name is rejected.
        var maxLength = field switch { "DPTO" or "KDS" => 30, "VENDOR" => 40, "ADDPLUSTAX" => 20, _ => 25 };
        if (!data.TryGetValue(descriptionField, out var text) || text.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(text.GetString()) || text.GetString()!.Length > maxLength)
        {
            throw new ArgumentException("Enter a classification description within its length limit.");
        }

        var json = JsonSerializer.Serialize(data);
        // The limit counts characters of the serialized JSON text, not bytes.
        if (json.Length > 65_536)
        {
            throw new ArgumentException("The classification details are too large.");
        }
        // The record identifier is written in hyphenated "D" form, and every write built here is
        // an upsert marked as new.
        return new(session.OrganizationId, session.StoreId, definition.Entity, "upsert", recordId.ToString("D"),
            json, definition.AutoAssignSourceKey, IsNew: true);
    }
}
