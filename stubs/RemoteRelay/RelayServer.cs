// Stand-in for the cloud relay ("Remote Administration") that the remote-support agent pairs
// with and polls. Written from the agent's calls in 009 RemoteGatewayClient, RemotePresenceClient
// and 010 RemoteRequestChannel; it keeps in memory the state those calls create: pairing codes,
// devices and their tokens, web approvals, the last status and acks, queued commands, presence
// pings and the request-channel sockets. Routes under /admin stand for the web console.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.Stubs.RemoteRelay;

public static class RelayServer
{
    sealed class Device
    {
        public required string PcId;
        public required string PartnetId;
        public required string Token;
        public string? AttemptId;
        public bool Approved;
        public long SessionUntil;
        public readonly List<JsonObject> Commands = [];
        public readonly List<JsonObject> Results = [];
        public JsonObject? Status;
        public string? PresenceToken;
        public long PresenceExpires;
        public int Pings;
        public WebSocket? Requests;
        public int Polls;
        public JsonObject? SupportRecording, SupportDeviceCheck;
    }

    sealed class State
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, string> Codes = new();   // code -> partnet
        public readonly Dictionary<string, Device> Devices = new(); // pcId -> device
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static JsonNode? Live(JsonObject? request) => request?["expiresAt"]?.GetValue<long>() > Now ? request.DeepClone() : null;
    static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>
    /// A station that lost its RemoteDesk password asks for it with the digest of the sealed copy
    /// it sent; the relay opens that copy with its private key (remotedesk-private.pem beside the
    /// relay) and answers with the password when the copy names this station.
    /// </summary>
    static JsonObject? Recovery(Device device)
    {
        string? request = (string?)device.Status?["rustdesk_credential_request"], secret = (string?)device.Status?["rustdesk_secret"],
            remoteDeskId = (string?)device.Status?["rustdesk_id"];
        if (string.IsNullOrEmpty(request) || string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(remoteDeskId)) return null;
        try
        {
            var sealedBytes = Convert.FromBase64String(secret);
            if (!Convert.ToHexString(SHA256.HashData(sealedBytes)).Equals(request, StringComparison.OrdinalIgnoreCase)) return null;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "remotedesk-private.pem")));
            var parts = Encoding.UTF8.GetString(rsa.Decrypt(sealedBytes, RSAEncryptionPadding.OaepSHA256)).Split('|');
            return parts.Length == 2 && parts[0] == device.PcId
                ? new JsonObject { ["pcId"] = device.PcId, ["remoteDeskId"] = remoteDeskId, ["ciphertextSha256"] = request, ["password"] = parts[1] }
                : null;
        }
        catch (Exception error) when (error is FormatException or CryptographicException or IOException) { return null; }
    }

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseWebSockets();
        var state = new State();

        Device? Authorized(HttpContext context, string pcId)
        {
            var header = context.Request.Headers.Authorization.ToString();
            lock (state.Gate)
                return state.Devices.TryGetValue(pcId, out var device) && header == "Bearer " + device.Token ? device : null;
        }

        // Web console: a pairing code for a Partnet, shown to the installer.
        app.MapPost("/admin/pairing-codes", (JsonObject body) =>
        {
            var partnet = (string?)body["partnetId"];
            if (string.IsNullOrWhiteSpace(partnet)) return Results.BadRequest();
            var code = Random(12).ToUpperInvariant();
            lock (state.Gate) state.Codes[code] = partnet;
            return Results.Json(new { code });
        });

        app.MapPost("/remotedesk/api/devices/pair", (JsonObject body) =>
        {
            string? code = (string?)body["code"], pcId = (string?)body["pcId"], partnet = (string?)body["partnetId"], attempt = (string?)body["attemptId"];
            if (code is null || pcId is null || partnet is null || attempt is null) return Results.BadRequest();
            lock (state.Gate)
            {
                // A retried attempt gets the grant it already has.
                if (state.Devices.TryGetValue(pcId, out var known) && known.AttemptId == attempt && known.PartnetId == partnet)
                    return Results.Json(new { deviceToken = known.Token, partnetId = known.PartnetId });
                if (!state.Codes.Remove(code, out var owner) || owner != partnet) return Results.StatusCode(403);
                var device = new Device { PcId = pcId, PartnetId = partnet, Token = Random(32), AttemptId = attempt, Approved = true };
                state.Devices[pcId] = device;
                return Results.Json(new { deviceToken = device.Token, partnetId = device.PartnetId });
            }
        });

        app.MapPost("/remotedesk/api/devices/discover", (HttpContext context, JsonObject body) =>
        {
            string? pcId = (string?)body["pcId"], partnet = (string?)body["partnetId"];
            var header = context.Request.Headers.Authorization.ToString();
            if (pcId is null || partnet is null || !header.StartsWith("Bearer ") || header.Length < 40) return Results.BadRequest();
            lock (state.Gate)
            {
                // First contact registers the station with the token it made; approval happens on the web.
                if (!state.Devices.TryGetValue(pcId, out var device))
                    state.Devices[pcId] = device = new Device { PcId = pcId, PartnetId = partnet, Token = header[7..] };
                else if (header != "Bearer " + device.Token) return Results.StatusCode(401);
                device.Status = body["status"]?.DeepClone() as JsonObject;
                return Results.Json(new { approved = device.Approved, partnetId = device.PartnetId });
            }
        });

        app.MapPost("/admin/devices/{pcId}/approve", (string pcId) =>
        {
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pcId, out var device)) return Results.NotFound();
                device.Approved = true;
                return Results.Ok();
            }
        });

        app.MapPost("/remotedesk/api/devices/{pcId}/presence", (HttpContext context, string pcId) =>
        {
            var device = Authorized(context, pcId);
            if (device is null) return Results.StatusCode(401);
            lock (state.Gate)
            {
                if (!device.Approved) return Results.NotFound();
                device.PresenceToken = Random(32);
                device.PresenceExpires = Now + 10 * 60_000;
                return Results.Json(new
                {
                    enabled = true, url = $"ws://{context.Request.Host}/v1/device", token = device.PresenceToken,
                    expiresAt = device.PresenceExpires, heartbeatSeconds = 15
                });
            }
        });

        app.Map("/v1/device", async context =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            Device? device;
            lock (state.Gate)
                device = state.Devices.Values.FirstOrDefault(x => x.PresenceToken is not null &&
                    header == "Bearer " + x.PresenceToken && x.PresenceExpires > Now);
            if (device is null || !context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 401; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try { result = await socket.ReceiveAsync(buffer, context.RequestAborted); }
                catch { break; }
                if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage) break;
                using var ping = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                if (ping.RootElement.GetProperty("type").GetString() != "ping") break;
                var seq = ping.RootElement.GetProperty("seq").GetInt32();
                lock (state.Gate) device.Pings++;
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "pong", seq }),
                    WebSocketMessageType.Text, true, context.RequestAborted);
            }
        });

        app.Map("/remotedesk/api/devices/{pcId}/requests", async (HttpContext context, string pcId) =>
        {
            var device = Authorized(context, pcId);
            if (device is null || !device.Approved || !context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 401; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            lock (state.Gate) device.Requests = socket;
            var buffer = new byte[256];
            try
            {
                while (socket.State == WebSocketState.Open &&
                       (await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch { }
            finally { lock (state.Gate) if (device.Requests == socket) device.Requests = null; }
        });

        app.MapPost("/remotedesk/api/devices/{pcId}/poll", (HttpContext context, string pcId, JsonObject body) =>
        {
            var device = Authorized(context, pcId);
            if (device is null) return Results.StatusCode(401);
            lock (state.Gate)
            {
                if (!device.Approved) return Results.StatusCode(403);
                device.Polls++;
                device.Status = body["status"]?.DeepClone() as JsonObject;
                // Acknowledged commands leave the queue and their results are kept for the console.
                foreach (var ack in body["acks"]?.AsArray() ?? [])
                {
                    var id = (string?)ack?["command_id"];
                    if (id is null) continue;
                    device.Results.RemoveAll(x => (string?)x["command_id"] == id);
                    device.Results.Add((JsonObject)ack!.DeepClone());
                    device.Commands.RemoveAll(x => (string?)x["command_id"] == id);
                }
                var active = device.SessionUntil > Now;
                return Results.Json(new JsonObject
                {
                    ["active"] = active,
                    ["expiresAt"] = active ? device.SessionUntil : null,
                    ["commands"] = new JsonArray([.. (active ? device.Commands : []).Select(x => (JsonNode)x.DeepClone())]),
                    ["remoteDeskCredential"] = Recovery(device),
                    ["supportRecording"] = Live(device.SupportRecording),
                    ["supportDeviceCheck"] = Live(device.SupportDeviceCheck),
                });
            }
        });

        // Web console: queue a command; it opens a five-minute session and wakes the station.
        app.MapPost("/admin/devices/{pcId}/commands", async (string pcId, JsonObject body) =>
        {
            var text = (string?)body["texto"];
            if (string.IsNullOrEmpty(text)) return Results.BadRequest();
            WebSocket? wake;
            var id = Guid.NewGuid().ToString();
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pcId, out var device)) return Results.NotFound();
                device.SessionUntil = Math.Max(device.SessionUntil, Now + 5 * 60_000);
                device.Commands.Add(new JsonObject { ["command_id"] = id, ["destino_uuid"] = pcId, ["texto"] = text, ["expiresAt"] = device.SessionUntil });
                wake = device.Requests;
            }
            if (wake is { State: WebSocketState.Open })
                try { await wake.SendAsync(Encoding.UTF8.GetBytes("{\"type\":\"poll\"}"), WebSocketMessageType.Text, true, CancellationToken.None); } catch { }
            return Results.Json(new { command_id = id });
        });

        // Web console: a recording request as the support gateway issued it (caseId, commandId,
        // expiresAt, maxSeconds, consentRequired, capability); it rides on the polls until it expires.
        app.MapPost("/admin/devices/{pcId}/support-recording", (string pcId, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pcId, out var device)) return Results.NotFound();
                device.SupportRecording = body;
                return Results.Ok();
            }
        });

        // Web console: ask the station for a device report for a support case (caseId, optional
        // component, showStatus, refresh); it rides on the polls for five minutes.
        app.MapPost("/admin/devices/{pcId}/device-check", (string pcId, JsonObject body) =>
        {
            if (string.IsNullOrEmpty((string?)body["caseId"])) return Results.BadRequest();
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pcId, out var device)) return Results.NotFound();
                var now = Now;
                device.SupportDeviceCheck = new JsonObject
                {
                    ["requestId"] = Guid.NewGuid().ToString(), ["caseId"] = (string?)body["caseId"], ["expiresAt"] = now + 5 * 60_000,
                    ["createdAt"] = now, ["component"] = (string?)body["component"], ["showStatus"] = (bool?)body["showStatus"] ?? false,
                    ["refresh"] = (bool?)body["refresh"] ?? false
                };
                return Results.Json(device.SupportDeviceCheck.DeepClone());
            }
        });

        app.MapGet("/admin/devices/{pcId}", (string pcId) =>
        {
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pcId, out var device)) return Results.NotFound();
                return Results.Json(new JsonObject
                {
                    ["pcId"] = device.PcId, ["partnetId"] = device.PartnetId, ["approved"] = device.Approved,
                    ["polls"] = device.Polls, ["pings"] = device.Pings, ["requestChannel"] = device.Requests is { State: WebSocketState.Open },
                    ["status"] = device.Status?.DeepClone(),
                    ["pending"] = new JsonArray([.. device.Commands.Select(x => (JsonNode)x.DeepClone())]),
                    ["results"] = new JsonArray([.. device.Results.Select(x => (JsonNode)x.DeepClone())]),
                });
            }
        });
        app.MapGet("/admin/devices", () => { lock (state.Gate) return Results.Json(state.Devices.Keys.ToArray()); });
        return app;
    }
}
