/*
 * Reads, checks, writes and hashes a restaurant's central configuration, which travels as an
 * uppercase hex string of UTF-8 JSON plus a SHA-256 hash. Read and ReadBaseline run the same
 * chain. Decode checks the envelope and the hash, and ReadExact rejects repeated property names
 * and deserializes strictly. Each then checks its own identity fields before ValidateContent
 * checks areas, tables and floor geometry against each other. Encode produces the hex and hash
 * that Decode accepts, and FunctionalHash digests a valid document while ignoring its top-level
 * revision.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Core;



public static class RestaurantCentralConfiguration {
    /// <summary>
    /// Shared cap on JSON bytes: the default for ReadExact, the bound on Encode output, and half of
    /// Decode's maximum hex length, since two hex characters make one byte.
    /// </summary>
    public const int MaximumBytes = 2_000_000;
    private const int MaximumCatalogEntries = 10_000;
    private const int MaximumFloorTables = 500;
    private const int MaximumAreas = 200;
    private const int MaximumFloorObjects = 200;

    /// <summary>
    /// A new options instance is built on every call. It uses Web defaults (camelCase names) but
    /// requires exact-case names, rejects unknown members, and enforces required and non-nullable
    /// members. Depth 32 matches the reader in ReadExact.
    /// </summary>
    public static JsonSerializerOptions JsonOptions() =>
        new(JsonSerializerDefaults.Web) {
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
            RespectNullableAnnotations = true,
            MaxDepth = 32
        };

    /// <summary>
    /// A caller may raise the limit to at most 4,500,000 bytes and never below 1. Empty input is
    /// always rejected.
    /// </summary>
    public static T ReadExact<T>(ReadOnlySpan<byte> bytes, int maximumBytes = MaximumBytes) {
        if (maximumBytes is < 1 or > 4_500_000 || bytes.Length == 0 || bytes.Length > maximumBytes)
            throw new InvalidDataException("Configuration JSON exceeds its limit.");
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = 32 });
        // The first pass only walks tokens. Each open object pushes its own ordinal set of names,
        // so one name may appear in two different objects. A second occurrence within one object
        // throws before the deserializer sees the data.
        var objects = new Stack<HashSet<string>>();
        while (reader.Read()) {
            if (reader.TokenType == JsonTokenType.StartObject)
                objects.Push(new HashSet<string>(StringComparer.Ordinal));
            else if (reader.TokenType == JsonTokenType.EndObject)
                objects.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName && !objects.Peek().Add(reader.GetString()!))
                throw new InvalidDataException("Configuration JSON repeats a property identity.");
        }
        // In the second pass the strict options do the mapping, and a JSON null at the root counts
        // as missing.
        return JsonSerializer.Deserialize<T>(bytes, JsonOptions()) ??
            throw new InvalidDataException("Configuration JSON is missing.");
    }

    public static byte[] Decode(string hex, string hash) {
        // The hex must be even-length uppercase digits. The hash must be 64 hex digits in either
        // case, which Convert.FromHexString accepts.
        if (string.IsNullOrEmpty(hex) || hex.Length > MaximumBytes * 2 || hex.Length % 2 != 0 ||
            !hex.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F') || string.IsNullOrEmpty(hash) || hash.Length != 64 ||
            !hash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid restaurant configuration envelope.");
        var bytes = Convert.FromHexString(hex);
        // The digest of the decoded bytes is compared in constant time with the supplied hash.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(bytes), Convert.FromHexString(hash)))
            throw new InvalidDataException("Restaurant configuration hash does not match its original bytes.");
        return bytes;
    }

    public static RestaurantCentralDocument Read(string hex, string hash) {
        var document = ReadExact<RestaurantCentralDocument>(Decode(hex, hash));
        Validate(document);
        return document;
    }

    public static RestaurantCentralBaseline ReadBaseline(string hex, string hash) {
        var document = ReadExact<RestaurantCentralBaseline>(Decode(hex, hash));
        // A baseline needs format 1, a station from 1 to 99 and a local revision of at most 36
        // characters instead of GUID identities. It then gets the same content checks as a full
        // document.
        if (document.Format != 1 || document.Station is < 1 or > 99 ||
            !Id(document.LocalRevision, 36))
            throw new InvalidDataException("Invalid original restaurant baseline.");
        ValidateContent(document.TaxMask, document.Areas, document.Tables, document.Layout);
        return document;
    }

    public static (string Hex, string Hash) Encode<T>(T document) {
        // The same strict options are used here, so Encode output read back through Decode and
        // ReadExact round-trips. The hash is lowercased, and Decode accepts either case.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions());
        if (bytes.Length > MaximumBytes || bytes.Length == 0)
            throw new InvalidDataException("Restaurant configuration exceeds its limit.");
        return (Convert.ToHexString(bytes), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }

    public static void Validate(RestaurantCentralDocument doc) {
        // Identity requires format 1 and three non-empty GUIDs in hyphenated D form.
        if (doc is null || doc.Format != 1 ||
            !GuidId(doc.OrganizationId) || !GuidId(doc.StoreId) || !GuidId(doc.Revision))
            throw new InvalidDataException("Invalid restaurant configuration identity.");
        ValidateContent(doc.TaxMask, doc.Areas, doc.Tables, doc.Layout);
    }

    private static void ValidateContent(
        int taxMask, RestaurantCentralArea[] areas, RestaurantCentralTable[] tables,
        RestaurantCentralLayout layout) {
        // A tax mask from 0 to 31 allows any combination of five tax bits.
        if (taxMask is < 0 or > 31 || areas is null || areas.Length > MaximumAreas ||
            tables is null || tables.Length > MaximumCatalogEntries || layout?.Areas is null ||
            layout.Areas.Count > MaximumAreas)
            throw new InvalidDataException("Restaurant configuration exceeds its bounds.");
        // Area ids are unique by ordinal comparison, which is also why the Single lookup below
        // finds exactly one match.
        var areaIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var area in areas) {
            if (area is null || !Id(area.Id, 64) || !Name(area.Name) || !areaIds.Add(area.Id))
                throw new InvalidDataException("Area identity or name is invalid.");
        }
        var tableIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var table in tables) {
            // A live table may not sit in a deleted area, but a deleted table may stay in one.
            if (table is null || !Id(table.Id, 64) || !tableIds.Add(table.Id) || !Name(table.Name) ||
                !areaIds.Contains(table.AreaId) || table.Seats is < 1 or > 99 ||
                (!table.Deleted && areas.Single(a => a.Id == table.AreaId).Deleted))
                throw new InvalidDataException("Table identity, capacity or area is invalid.");
        }
        // Every active area needs a layout entry, and no layout entry may name a deleted or
        // unknown area.
        if (!areas.Where(a => !a.Deleted).Select(a => a.Id).ToHashSet(StringComparer.Ordinal)
            .SetEquals(layout.Areas.Keys))
            throw new InvalidDataException("The layout must identify exactly the active areas.");
        // Each floor is 1,000 units wide and Height units tall, and all positions are centers.
        foreach (var (areaId, geometry) in layout.Areas) {
            if (geometry is null || !double.IsFinite(geometry.Height) || geometry.Height is < 400 or > 20_000 ||
                geometry.Tables is null || geometry.Tables.Length > MaximumFloorTables ||
                geometry.Objects is null || geometry.Objects.Length > MaximumFloorObjects)
                throw new InvalidDataException("Floor dimensions are invalid.");
            // Only this area's live tables must be placed, each once and with exactly one chair
            // per seat.
            var expected = tables.Where(t => !t.Deleted && t.AreaId == areaId)
                .ToDictionary(t => t.Id, StringComparer.Ordinal);
            var placed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in geometry.Tables) {
                if (entry is null || !placed.Add(entry.Id) || !expected.TryGetValue(entry.Id, out var table) ||
                    !Finite(entry.X, entry.Y, entry.Scale) || entry.Scale is < .2 or > 2 ||
                    (entry.Round && entry.Rectangle) || entry.Chairs is null || entry.Chairs.Length != table.Seats)
                    throw new InvalidDataException("Floor table differs from its original catalog identity.");
                // Table half-extents grow with scale only above 1; smaller scales keep the full
                // footprint. Example: a rectangle at scale 1.5 has half-width 165, so X must lie
                // from 165 to 835.
                var halfWidth = (entry.Rectangle ? 110 : 70) * Math.Max(1, entry.Scale);
                var halfHeight = 70 * Math.Max(1, entry.Scale);
                if (entry.X < halfWidth || entry.X > 1_000 - halfWidth || entry.Y < halfHeight ||
                    entry.Y > geometry.Height - halfHeight)
                    throw new InvalidDataException("Table lies outside the floor.");
                // Chair offsets are relative to the table center and limited to ±220, but the
                // chair's absolute position must still lie on the floor.
                foreach (var chair in entry.Chairs) {
                    if (chair is null || !Finite(chair.X, chair.Y, chair.Scale) ||
                        Math.Abs(chair.X) > 220 || Math.Abs(chair.Y) > 220 ||
                        chair.Scale is < .2 or > 2 || chair.Angle is not (0 or 90))
                        throw new InvalidDataException("Chair geometry is invalid.");
                    // Example: chair scale 1.5 gives a half-size of 30, and any scale up to 1
                    // gives 10.
                    var chairHalf = chair.Scale > 1 ? 20 * chair.Scale : 10;
                    if (entry.X + chair.X < chairHalf || entry.X + chair.X > 1_000 - chairHalf ||
                        entry.Y + chair.Y < chairHalf || entry.Y + chair.Y > geometry.Height - chairHalf)
                        throw new InvalidDataException("Chair lies outside the floor.");
                }
            }
            // Together with the TryGetValue lookup above, this means the placed set holds exactly
            // the live tables.
            if (!placed.SetEquals(expected.Keys))
                throw new InvalidDataException("The floor must retain all active table identities.");
            foreach (var item in geometry.Objects) {
                // Object ids go into the same set as table ids, so an object may not reuse a table
                // id on that floor.
                if (item is null || !Id(item.Id, 64) || !placed.Add(item.Id) || item.Label is null || item.Label.Length > 40 ||
                    item.Label.Any(char.IsControl) ||
                    item.Shape is not ("rectangle" or "square" or "circle" or "capsule" or "wall") ||
                    !Finite(item.X, item.Y, item.Width, item.Height, item.Scale) ||
                    item.Width is < 10 or > 600 || item.Height is < 10 or > 600 ||
                    item.Scale is < .2 or > 2 || item.Angle is not (0 or 90 or 180 or 270) ||
                    ((item.Shape is "square" or "circle") && item.Width != item.Height))
                    throw new InvalidDataException("Decorative floor object is invalid.");
                // Quarter turns swap width and height, and each extent gets a 4-unit margin.
                // Example: width 200, height 50, scale 1 and angle 90 give halfX 29 and halfY 104.
                var seesaw = item.Angle is 90 or 270;
                var halfX = (seesaw ? item.Height : item.Width) * item.Scale / 2 + 4;
                var halfY = (seesaw ? item.Width : item.Height) * item.Scale / 2 + 4;
                if (item.X < halfX || item.X > 1_000 - halfX || item.Y < halfY ||
                    item.Y > geometry.Height - halfY)
                    throw new InvalidDataException("Decorative object lies outside the floor.");
            }
        }
    }

    public static string FunctionalHash(RestaurantCentralDocument doc) {
        // Validation runs first, so only valid documents are hashed.
        Validate(doc);
        var element = JsonSerializer.SerializeToElement(doc, JsonOptions());
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered output is flushed into the
        // stream.
        using (var writer = new Utf8JsonWriter(stream)) WriteCanonical(writer, element, root: true);
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// In canonical form, object properties are sorted by ordinal name, and revision is dropped
    /// only at the root. Documents that differ only in revision therefore hash alike, while array
    /// order and scalar text stay as serialized.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value, bool root = false) {
        if (value.ValueKind == JsonValueKind.Object) {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().Where(p => !root || p.Name != "revision")
                .OrderBy(p => p.Name, StringComparer.Ordinal)) {
                writer.WritePropertyName(property.Name);
                WriteCanonical(writer, property.Value);
            }
            writer.WriteEndObject();
        } else if (value.ValueKind == JsonValueKind.Array) {
            writer.WriteStartArray();
            foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item);
            writer.WriteEndArray();
        } else {
            value.WriteTo(writer);
        }
    }

    public static bool GuidId(string value) =>
        Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty;
    /// <summary>
    /// An id is non-blank, has no control characters and is at most length characters long.
    /// </summary>
    private static bool Id(string value, int length = 64) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= length && !value.Any(char.IsControl);
    /// <summary>
    /// A name is capped at 40 characters and may not have leading or trailing whitespace.
    /// </summary>
    private static bool Name(string value) => Id(value, 40) && value == value.Trim();
    private static bool Finite(params double[] values) => values.All(double.IsFinite);
}
