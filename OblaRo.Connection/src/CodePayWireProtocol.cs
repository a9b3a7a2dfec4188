/*
 * Builds the JSON requests sent to a CodePay terminal and turns its replies into CodePayHostReply
 * records. Payment, Query and Close check their inputs, put the business fields in a dictionary
 * and hand it to Envelope, which adds the topic, request id, app id and a millisecond timestamp.
 * On the way back, Read checks size, depth, duplicate names, field types and card masking before
 * copying fields out. ReadBoundReply runs Read and then matches the reply against the serialized
 * request it answers. ReadIdentity reads the terminal's serial, or its name, from a getInfo reply.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class CodePayWireProtocol
{
    public static string Payment(
        CodePayTerminalSettings settings,
        Guid operationId,
        string merchantOrder,
        string type,
        decimal amount,
        decimal tip,
        int cashier,
        string original = "",
        TenderKind kind = TenderKind.Card)
    {
        settings.Validate();
        // Only types "1", "2" and "3" pass, and every type other than "1" also needs a valid
        // original reference; the tip must be zero or more and strictly below the amount, so the
        // order amount is always positive.
        if ((type != "1" && type != "2" && type != "3") ||
            !CodePayValues.Reference(merchantOrder) ||
            cashier <= 0 ||
            (type != "1" && !CodePayValues.Reference(original)) ||
            amount <= 0 || tip < 0 || tip >= amount)
            throw new ArgumentException("The saved CodePay request is incomplete.");
        // The amount includes the tip: for amount 25.00 and tip 5.00, order_amount is built from
        // 20.00 and tip_amount from 5.00. Debit maps to card network "1" and every other tender
        // kind to "2".
        var business = new Dictionary<string, object?>
        {
            ["trans_type"] = type,
            ["merchant_order_no"] = merchantOrder,
            ["price_currency"] = "USD",
            ["order_amount"] = CodePayValues.Money(amount - tip),
            ["tip_amount"] = CodePayValues.Money(tip),
            ["pay_scenario"] = "SWIPE_CARD",
            ["card_network_type"] = kind == TenderKind.Debit ? "1" : "2",
            ["cashier"] = cashier.ToString(CultureInfo.InvariantCulture),
            ["on_screen_tip"] = false,
            ["receipt_print_mode"] = 0
        };
        // The original order is sent only for the types that the check above required it for.
        if (type != "1")
            business["orig_merchant_order_no"] = original;
        return Envelope(settings.AppId, "ecrhub.pay.order", operationId,
            business);
    }
    public static string Query(
        CodePayTerminalSettings settings,
        Guid operationId,
        string merchantOrder)
    {
        settings.Validate();
        if (!CodePayValues.Reference(merchantOrder))
            throw new ArgumentException("The original payment reference is required.");
        return Envelope(settings.AppId, "ecrhub.pay.query", operationId,
            new Dictionary<string, object?>
            {
                ["merchant_order_no"] = merchantOrder
            });
    }
    public static string Close(
        CodePayTerminalSettings settings,
        Guid requestId,
        string merchantOrder)
    {
        settings.Validate();
        if (!CodePayValues.Reference(merchantOrder))
            throw new ArgumentException("The original payment reference is required.");
        return Envelope(settings.AppId, "ecrhub.pay.close", requestId,
            new Dictionary<string, object?>
            {
                ["merchant_order_no"] = merchantOrder
            });
    }
    /// <summary>
    /// The id becomes request_id through CodePayValues.MerchantOrder; ReadBoundReply later compares
    /// a reply's request_id with the value in this JSON, so callers must keep the request string
    /// they sent.
    /// </summary>
    private static string Envelope(
        string appId,
        string topic,
        Guid id,
        object business) =>
        JsonSerializer.Serialize(new
        {
            topic,
            request_id = CodePayValues.MerchantOrder(id),
            app_id = appId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                .ToString(CultureInfo.InvariantCulture),
            api_version = "1.0",
            biz_data = business
        });

    /// <summary>
    /// verifiedSerial replaces whatever serial the reply carried, and the request binding (merchant
    /// order and trans type) comes from the sent request, not the reply, and only for
    /// ecrhub.pay.order requests.
    /// </summary>
    public static CodePayHostReply ReadBoundReply(
        string json, string requestJson, string verifiedSerial)
    {
        var reply = Read(json);
        using var doc = JsonDocument.Parse(requestJson);
        var root = doc.RootElement;
        var expectedTopic = root.GetProperty("topic").GetString()!;
        // A close reply arriving for an order request yields null rather than an error, so callers
        // must handle a null result.
        if (expectedTopic == "ecrhub.pay.order" &&
            reply.Topic == "ecrhub.pay.close")
        {
            return null;
        }
        // An empty topic or request_id in the reply skips that comparison; only a non-empty
        // mismatch throws.
        if ((reply.Topic.Length > 0 && reply.Topic != expectedTopic) ||
            (reply.RequestId.Length > 0 &&
             reply.RequestId != root.GetProperty("request_id").GetString()))
            throw new InvalidDataException(
                "CodePay callback does not match the original request.");
        var business = root.GetProperty("biz_data");
        return reply with
        {
            DeviceSerial = verifiedSerial,
            RequestBinding = expectedTopic == "ecrhub.pay.order"
                ? new CodePayRequestBinding(
                    business.GetProperty("merchant_order_no").GetString()!,
                    business.GetProperty("trans_type").GetString()!)
                : null
        };
    }

    public static CodePayHostReply Read(string json)
    {
        // Length is counted in UTF-16 characters; anything under 2 or over 65536 is rejected
        // before parsing.
        if (json.Length is < 2 or > 65536) throw new InvalidDataException(
            "CodePay response size is invalid.");
        using var outer = JsonDocument.Parse(json, new JsonDocumentOptions
            { MaxDepth = 12 });
        var root = outer.RootElement;
        // Unique also throws when the root is not an object.
        Unique(root);
        JsonDocument inner = null;
        try
        {
            // biz_data may be an object or a JSON string holding one; the string form is parsed
            // into a second document, which the finally block disposes once the fields are copied
            // out.
            var source = root.TryGetProperty("biz_data", out var businessValue)
                ? businessValue : default;
            if (source.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(source.GetString()))
            {
                var raw = source.GetString()!;
                inner = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 8 });
                source = inner.RootElement;
            }
            // A missing, null or blank-string biz_data is allowed, and Text then returns empty
            // strings for every business field.
            if (source.ValueKind == JsonValueKind.Object) Unique(source);
            else if (source.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.String or JsonValueKind.Null))
                throw new InvalidDataException("CodePay business response is invalid.");
            var rawCard = Text(source, "card_no", 64);
            // For card_no "************1234" the digits are "1234", so it passes with last4
            // "1234"; "4111111111111111" has sixteen digits and no mask character, so it throws.
            // Four or fewer digits pass even unmasked.
            var digits = string.Concat(rawCard.Where(char.IsAsciiDigit));
            // A fully plain card number is rejected.
            if (digits.Length > 4 && !rawCard.Contains('*') &&
                !rawCard.Contains('X') && !rawCard.Contains('x'))
                throw new InvalidDataException(
                    "Unexpected unmasked account data was rejected.");
            // Fewer than four digits leave last4 empty.
            var last4 = digits.Length >= 4 ? digits[^4..] : "";
            return new CodePayHostReply(
                CodePayDelivery.SdkResponse, "SDK response",
                Text(root, "topic", 64),
                Text(root, "request_id", 128),
                Text(root, "response_code", 32),
                SafeMessage(Text(root, "response_msg", 2048)),
                Text(source, "merchant_order_no", 32),
                Text(source, "orig_merchant_order_no", 32),
                Text(source, "trans_no", 255), Text(source, "trans_status", 16),
                Text(source, "trans_type", 16), Text(source, "price_currency", 3),
                Text(source, "order_amount", 32), Text(source, "tip_amount", 32),
                Text(source, "cashback_amount", 32),
                Text(source, "merchant_no", 64),
                Text(source, "pay_channel_terminal_id", 64), Text(source, "ref_no", 255),
                Text(source, "auth_code", 128), last4, Text(source, "pay_method_id", 40),
                Text(source, "entry_mode", 16), Text(source, "card_network_type", 16),
                "", Text(source, "pay_channel_merchant_id", 64));
        }
        finally { inner?.Dispose(); }
    }

    /// <summary>
    /// Extracts the terminal identity from an ecrhub.getInfo reply.
    /// </summary>
    public static string ReadIdentity(string json)
    {
        // Same guards as Read with a smaller size and depth limit; each failure throws with no
        // message.
        if (json.Length is < 2 or > 16384) throw new InvalidDataException();
        using var outer = JsonDocument.Parse(json,
            new JsonDocumentOptions { MaxDepth = 8 });
        var root = outer.RootElement;
        Unique(root);
        if (Text(root, "topic", 64) != "ecrhub.getInfo")
            throw new InvalidDataException();
        var code = Text(root, "response_code", 32);
        // A missing response code is accepted; otherwise only "0" or "000" counts as success.
        if (code.Length > 0 && code != "0" && code != "000")
            throw new InvalidDataException();
        if (!root.TryGetProperty("device_data", out var device))
            throw new InvalidDataException();
        // Throws unless device_data is an object with no duplicate names.
        Unique(device);
        var serial = Text(device, "device_sn", 64);
        // An empty device_sn falls back to device_name, which may itself be empty.
        return serial.Length > 0 ? serial : Text(device, "device_name", 64);
    }

    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("CodePay response must be an object.");
        // Names are compared ordinally, so "Topic" and "topic" are not duplicates.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name))
                throw new InvalidDataException(
                    "CodePay returned duplicate response fields.");
    }

    /// <summary>
    /// A missing value, a null value or a container that is not an object gives ""; a non-string
    /// value throws, as does a string over max characters or holding a control character other than
    /// newline, carriage return or tab.
    /// </summary>
    private static string Text(JsonElement root, string name, int max)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(name, out var value) ||
            value.ValueKind == JsonValueKind.Null) return "";
        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException(
                "CodePay returned an invalid field type.");
        var text = value.GetString()!;
        if (text.Length > max || text.Any(c => char.IsControl(c) &&
                c is not '\n' and not '\r' and not '\t'))
            throw new InvalidDataException(
                "CodePay returned an invalid field length or control character.");
        return text;
    }

    /// <summary>
    /// Matches 13 to 19 digits, each optionally followed by one space or hyphen, not touching other
    /// digits: "4111 1111 1111 1111" becomes the placeholder, while a 12-digit run is kept.
    /// </summary>
    private static string SafeMessage(string value) =>
        Regex.Replace(value,
            "(?<!\\d)(?:\\d[ -]?){12,18}\\d(?!\\d)", "[card number removed]");
}
