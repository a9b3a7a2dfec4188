/*
 * Builds ECR Hub JSON requests for paying, querying and closing an order, all in one envelope with
 * topic, request id, app id, timestamp and biz_data. Replies are parsed under strict limits: a
 * bounded size and depth, objects with no duplicate names, string-only fields with length caps and
 * no stray control characters, and card numbers that must arrive masked. ReadBoundReply ties a
 * parsed reply to the request JSON that caused it. ReadIdentity takes the device serial from a
 * getInfo reply. CodePayCancelGate allows one cancel of one reference, and only after the start
 * was accepted. It also reads newline-ended control frames with a length limit.
 */
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Connection;

public static class CodePayWireProtocol
{
    public static string Payment(CodePayTerminalSettings settings, Guid operationId, string merchantOrder, string type, decimal amount, decimal tip, int cashier, string original = "", TenderKind kind = TenderKind.Credit)
    {
        settings.Validate();
        // Type "1" needs no original reference, while "2" and "3" must name one. The tip must be
        // at least zero and below the amount, because the order amount is sent without the tip.
        // For example, amount 20 and tip 5 send order_amount for 15 and tip_amount for 5.
        if ((type is not ("1" or "2" or "3")) || !CodePayValues.Reference(merchantOrder) || cashier <= 0 || (type != "1" && !CodePayValues.Reference(original)) || amount <= 0 || tip < 0 || tip >= amount)
            throw new ArgumentException("The saved CodePay request is incomplete.");
        var business = new Dictionary<string, object?>
        {
            ["trans_type"] = type,
            ["merchant_order_no"] = merchantOrder,
            ["price_currency"] = "USD",
            ["order_amount"] = CodePayValues.Money(amount - tip),
            ["tip_amount"] = CodePayValues.Money(tip),
            ["pay_scenario"] = "SWIPE_CARD",
            ["card_network_type"] = kind == TenderKind.Debit ? "1" : "2",
            ["cashier"] = cashier.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["on_screen_tip"] = false,
            ["receipt_print_mode"] = 0,
        };
        // The original order reference is added only for types other than "1", which matches the
        // validation above.
        if (type != "1") business["orig_merchant_order_no"] = original;
        return Envelope(settings.AppId, "ecrhub.pay.order", operationId, business);
    }

    public static string Query(CodePayTerminalSettings settings, Guid operationId, string merchantOrder)
    {
        settings.Validate();
        if (!CodePayValues.Reference(merchantOrder)) throw new ArgumentException("The original payment reference is required.");
        return Envelope(settings.AppId, "ecrhub.pay.query", operationId, new Dictionary<string, object?> { ["merchant_order_no"] = merchantOrder });
    }

    /// <summary>
    /// The envelope id comes from requestId, and the body names the order to close by its merchant
    /// reference.
    /// </summary>
    public static string Close(CodePayTerminalSettings settings, Guid requestId, string merchantOrder)
    {
        settings.Validate();
        if (!CodePayValues.Reference(merchantOrder)) throw new ArgumentException("The original payment reference is required.");
        return Envelope(settings.AppId, "ecrhub.pay.close", requestId, new Dictionary<string, object?> { ["merchant_order_no"] = merchantOrder });
    }

    private static string Envelope(string appId, string topic, Guid id, object business)
    {
        // request_id comes from the Guid through CodePayValues.MerchantOrder. The timestamp is the
        // Unix time in milliseconds, written with invariant digits.
        var root = new
        {
            topic,
            request_id = CodePayValues.MerchantOrder(id),
            app_id = appId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            version = "1.0",
            biz_data = business,
        };
        return JsonSerializer.Serialize(root);
    }

    /// <summary>Parses and validates a callback for the original application and sale.</summary>
    public static CodePayHostReply ReadBoundReply(string json, string requestJson, string verifiedSerial)
    {
        // Read checks the reply's size, fields and card masking before any binding check.
        var reply = Read(json);
        using var request = JsonDocument.Parse(requestJson);
        var root = request.RootElement;
        var topic = root.GetProperty("topic").GetString();
        // A cancellation accepted by the SDK can later return its own close
        // callback; keep polling the original payment instead of misrouting it.
        if (topic == "ecrhub.pay.order" && reply.Topic == "ecrhub.pay.close") return null;
        // Since && binds tighter than ||, an empty topic or request_id in the reply is accepted.
        // Only a non-empty value that differs from the request throws.
        if (reply.Topic.Length > 0 && reply.Topic != topic || reply.RequestId.Length > 0 && reply.RequestId != root.GetProperty("request_id").GetString())
            throw new InvalidDataException("CodePay callback does not match the original request.");
        var business = root.GetProperty("biz_data");
        // The device serial comes from the verified caller, not from the reply. The binding is
        // taken from the request's biz_data, and only for pay orders.
        return reply with
        {
            DeviceSerial = verifiedSerial,
            RequestBinding = topic == "ecrhub.pay.order" ? new CodePayRequestBinding(business.GetProperty("merchant_order_no").GetString(), business.GetProperty("trans_type").GetString()) : null,
        };
    }

    public static CodePayHostReply Read(string json)
    {
        // This caps the reply at 2 to 65536 characters before parsing.
        if (json.Length < 2 || json.Length > 65536) throw new InvalidDataException("CodePay response size is invalid.");
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        // The top level must be an object with no repeated property names.
        Unique(root);
        // The SDK returns biz_data as a nested JSON string. Accept that exact
        // wire shape, but keep strict uniqueness and bounds at each layer.
        JsonDocument? nested = null;
        try
        {
            // If biz_data is missing, the default element is Undefined, and Text then returns ""
            // for every business field.
            var value = root.TryGetProperty("biz_data", out var v) ? v : default;
            // A biz_data string is parsed as nested JSON. An empty or blank string stays a String,
            // so Text returns "" for each business field.
            if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                var raw = value.GetString()!;
                // The nested document stays open until the finally block, because value points
                // into it.
                nested = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 8 });
                value = nested.RootElement;
            }
            if (value.ValueKind == JsonValueKind.Object) Unique(value);
            else if (value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null or JsonValueKind.String))
                throw new InvalidDataException("CodePay business response is invalid.");
            // A card number with more than four digits must contain '*', 'X' or 'x'. For example,
            // "411111******1111" passes with last4 "1111", but a plain 16-digit number throws.
            var retained = Text(value, "card_no", 64);
            var digits = new string(retained.Where(char.IsAsciiDigit).ToArray());
            if (digits.Length > 4 && !retained.Contains('*') && !retained.Contains('X') && !retained.Contains('x'))
                throw new InvalidDataException("Unexpected unmasked account data was rejected.");
            // With fewer than four digits, last4 is empty.
            var last4 = digits.Length >= 4 ? digits[^4..] : "";
            return new CodePayHostReply(
                CodePayDelivery.Received, "SDK response", Text(root, "topic", 64), Text(root, "request_id", 128), Text(root, "response_code", 32),
                SafeMessage(Text(root, "response_msg", 2048)), Text(value, "merchant_order_no", 32), Text(value, "orig_merchant_order_no", 32),
                Text(value, "trans_no", 255), Text(value, "trans_status", 16), Text(value, "trans_type", 16), Text(value, "price_currency", 3),
                Text(value, "order_amount", 32), Text(value, "tip_amount", 32), Text(value, "cashback_amount", 32), Text(value, "merchant_no", 64),
                Text(value, "pay_channel_terminal_id", 64), Text(value, "ref_no", 255), Text(value, "auth_code", 128), last4, Text(value, "pay_method_id", 40),
                Text(value, "entry_mode", 16), Text(value, "card_network_type", 16), "", Text(value, "pay_channel_merchant_id", 64));
        }
        finally { nested?.Dispose(); }
    }

    public static string ReadIdentity(string json)
    {
        // Identity replies get a smaller size cap of 16384 characters and depth 8, and every
        // failure throws without a message.
        if (json.Length < 2 || json.Length > 16384) throw new InvalidDataException();
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        Unique(root);
        if (Text(root, "topic", 64) != "ecrhub.getInfo") throw new InvalidDataException();
        var code = Text(root, "response_code", 32);
        // A missing response_code is accepted; otherwise only "0" or "000" is.
        if (code.Length > 0 && code is not ("0" or "000")) throw new InvalidDataException();
        if (!root.TryGetProperty("device_data", out var device)) throw new InvalidDataException();
        Unique(device);
        var serial = Text(device, "device_sn", 64);
        // If device_sn is empty, device_name is returned instead, and it may also be "".
        return serial.Length > 0 ? serial : Text(device, "device_name", 64);
    }

    private static void Unique(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("CodePay response must be an object.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in value.EnumerateObject()) if (!names.Add(item.Name)) throw new InvalidDataException("CodePay returned duplicate response fields.");
    }

    private static string Text(JsonElement root, string name, int max)
    {
        // A parent that is not an object, a missing field and a JSON null all give "". Any other
        // non-string value throws, as does text longer than max or holding control characters
        // other than tab, CR and LF.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return "";
        if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException("CodePay returned an invalid field type.");
        var text = value.GetString()!;
        if (text.Length > max || text.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw new InvalidDataException("CodePay returned an invalid field length or control character.");
        return text;
    }

    /// <summary>
    /// This replaces runs of 13 to 19 digits, with one optional space or hyphen between digits. The
    /// lookarounds stop a match inside a longer digit run, so "4111 1111 1111 1111" is masked while
    /// 12 digits or 20 digits are left as they are.
    /// </summary>
    private static string SafeMessage(string value) => System.Text.RegularExpressions.Regex.Replace(value, "(?<!\\d)(?:\\d[ -]?){12,18}\\d(?!\\d)", "[card number removed]");
}

/// <summary>
/// There are three flags under one lock. Ready opens the gate unless it is complete. TryRequest
/// returns true once, only while the gate is open, and only for the exact reference. Complete
/// closes the gate for good.
/// </summary>
public sealed class CodePayCancelGate
{
    private readonly object sync = new();
    private bool ready;
    private bool requested;
    private bool complete;
    public CodePayCancelGate(string reference) { if (!CodePayValues.Reference(reference)) throw new ArgumentException("Original reference required."); Reference = reference; }
    public string Reference { get; }
    /// <summary>Enables cancellation only after the full start command was accepted.</summary>
    public bool Ready() { lock (sync) { if (complete) return false; ready = true; return true; } }
    /// <summary>
    /// After the first success, requested stays true, so later calls return false even with the
    /// same reference.
    /// </summary>
    public bool TryRequest(string target) { lock (sync) { if (!ready || requested || complete || target != Reference) return false; requested = true; return true; } }
    /// <summary>
    /// Clearing ready means a later TryRequest fails, and complete makes every later Ready return
    /// false.
    /// </summary>
    public void Complete() { lock (sync) { complete = true; ready = false; } }

    /// <summary>
    /// It reads one character at a time, so nothing after the newline is taken from the reader. It
    /// throws on end of stream, even when part of a line has been read.
    /// </summary>
    public static async Task<string> ReadLineAsync(TextReader reader, int limit)
    {
        var line = new StringBuilder(); var one = new char[1];
        // A line of up to limit characters, counting a trailing CR, is accepted. With limit 3,
        // "abc\n" returns "abc", but "abc\r\n" throws, because the CR makes the length 4.
        while (line.Length <= limit)
        {
            if (await reader.ReadAsync(one.AsMemory()) == 0) throw new EndOfStreamException();
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append(one[0]);
        }
        throw new InvalidDataException("CodePay control frame exceeded its limit.");
    }
}
