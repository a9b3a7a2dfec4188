// Stand-in for the support gateway that the remote-support agent relays support cases to.
// Written from the agent's calls in 009 SupportGatewayClient; it keeps in memory what those calls
// create: callback cases (one per requestId), their state, recording requests, consents, capture
// events, uploaded recordings (their SHA-256) and stored device-health reports. A station is bound
// to the first device token it uses. Routes under /admin stand for the support desk.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.Stubs.SupportGateway;

public static class GatewayServer
{
    sealed class Case
    {
        public required string CaseId, RequestId, PcId;
        public required JsonObject Details;
        public string State = "queued";
        public JsonObject? Pending;
        public string? AuthorizedCapture;
        public long AuthorizedUntil;
        public readonly List<string> Events = [];
        public string? RecordingSha256;
    }

    sealed class Store
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, string> Tokens = new();       // pcId -> bearer
        public readonly Dictionary<string, Case> Cases = new();          // caseId -> case
        public readonly Dictionary<string, JsonObject> Reports = new();  // reportId -> stored report
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static IResult Error(int status, string code) => Results.Json(new { code }, statusCode: status);
    static string Sha256(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var store = new Store();
        const string root = "/remotedesk/api/support";

        // The station named in x-support-pc-id, when its bearer token is the one it first used.
        string? Station(HttpContext context)
        {
            var pcId = context.Request.Headers["x-support-pc-id"].ToString();
            var header = context.Request.Headers.Authorization.ToString();
            if (pcId.Length == 0 || !header.StartsWith("Bearer ") || header.Length < 40) return null;
            lock (store.Gate)
            {
                if (!store.Tokens.TryAdd(pcId, header)) return store.Tokens[pcId] == header ? pcId : null;
                return pcId;
            }
        }

        JsonObject CaseAnswer(Case value) => new()
            { ["caseId"] = value.CaseId, ["state"] = value.State, ["detailsAccepted"] = true };

        IResult CreateOrRevise(HttpContext context, JsonObject body, bool revise)
        {
            var pcId = Station(context);
            if (pcId is null) return Error(401, "DEVICE_APPROVAL_REQUIRED");
            var requestId = (string?)body["requestId"];
            if (!Guid.TryParse(requestId, out _) || (string?)body["pcId"] != pcId ||
                string.IsNullOrWhiteSpace((string?)body["name"]) || string.IsNullOrWhiteSpace((string?)body["phone"]) ||
                (bool?)body["acceptedSessionRecording"] != true || (bool?)body["audioConsent"] != true ||
                (string?)body["callbackLanguage"] is not ("es" or "en"))
                return Error(400, "SUPPORT_REQUEST_INVALID");
            lock (store.Gate)
            {
                var existing = store.Cases.Values.FirstOrDefault(x => x.RequestId == requestId && x.PcId == pcId);
                if (revise)
                {
                    if (existing is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
                    existing.Details = (JsonObject)body.DeepClone();
                    return Results.Json(CaseAnswer(existing));
                }
                // A repeated requestId is the same case, never a second one.
                if (existing is null)
                {
                    existing = new Case { CaseId = Guid.NewGuid().ToString(), RequestId = requestId!, PcId = pcId, Details = (JsonObject)body.DeepClone() };
                    store.Cases[existing.CaseId] = existing;
                }
                return Results.Json(CaseAnswer(existing));
            }
        }

        Case? Owned(HttpContext context, string caseId)
        {
            var pcId = Station(context);
            lock (store.Gate)
                return pcId is not null && store.Cases.TryGetValue(caseId, out var value) && value.PcId == pcId ? value : null;
        }

        app.MapPost(root + "/cases", (HttpContext c, JsonObject body) => CreateOrRevise(c, body, false));
        app.MapPost(root + "/cases/revise", (HttpContext c, JsonObject body) => CreateOrRevise(c, body, true));
        app.MapGet(root + "/cases/{caseId}", (HttpContext c, string caseId) =>
        {
            var value = Owned(c, caseId);
            if (value is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
            lock (store.Gate) return Results.Json(new { caseId, state = value.State });
        });
        app.MapPost(root + "/cases/{caseId}/retry", (HttpContext c, string caseId) =>
        {
            var value = Owned(c, caseId);
            if (value is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
            lock (store.Gate)
            {
                // A case that could not call is queued again; an active or finished one stays as it is.
                if (value.State is "configuration_required" or "call_failed") value.State = "queued";
                return Results.Json(new { caseId, state = value.State });
            }
        });

        app.MapGet(root + "/devices/{pcId}/pending", (HttpContext c, string pcId) =>
        {
            if (Station(c) != pcId) return Error(401, "DEVICE_APPROVAL_REQUIRED");
            lock (store.Gate)
            {
                var pending = store.Cases.Values.Where(x => x.PcId == pcId && x.Pending is not null &&
                    (long)x.Pending["expiresAt"]! > Now && x.AuthorizedCapture is null).Select(x => x.Pending!.DeepClone()).FirstOrDefault();
                return Results.Json(new JsonObject { ["pending"] = pending });
            }
        });

        bool SameCommand(Case value, string? commandId, string? capability) =>
            value.Pending is not null && (string?)value.Pending["commandId"] == commandId && (string?)value.Pending["capability"] == capability;

        app.MapPost(root + "/cases/{caseId}/consent", (HttpContext c, string caseId, JsonObject body) =>
        {
            var value = Owned(c, caseId);
            if (value is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
            lock (store.Gate)
            {
                if (!SameCommand(value, (string?)body["commandId"], (string?)body["capability"]) || (long)value.Pending!["expiresAt"]! <= Now)
                    return Error(409, "SUPPORT_RECORDING_NOT_PENDING");
                var captureId = (string?)body["captureId"];
                if ((bool?)body["consented"] != true || !Guid.TryParse(captureId, out _))
                {
                    value.Pending = null;
                    return Results.Json(new { authorized = false });
                }
                value.AuthorizedCapture = captureId;
                value.AuthorizedUntil = Now + 15 * 60_000;
                return Results.Json(new { authorized = true, expiresAt = value.AuthorizedUntil });
            }
        });

        app.MapPost(root + "/cases/{caseId}/events", (HttpContext c, string caseId, JsonObject body) =>
        {
            var value = Owned(c, caseId);
            if (value is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
            lock (store.Gate)
            {
                if (!SameCommand(value, (string?)body["commandId"], (string?)body["capability"]) || (string?)body["captureId"] != value.AuthorizedCapture)
                    return Error(409, "SUPPORT_RECORDING_NOT_AUTHORIZED");
                value.Events.Add((string?)body["state"] ?? "");
                return Results.Json(new { ok = true });
            }
        });

        app.MapPut(root + "/cases/{caseId}/recording", async (HttpContext c, string caseId) =>
        {
            var value = Owned(c, caseId);
            if (value is null) return Error(404, "SUPPORT_CASE_NOT_FOUND");
            var captureId = c.Request.Headers["x-support-capture-id"].ToString();
            lock (store.Gate)
                if (!SameCommand(value, c.Request.Headers["x-support-command-id"], c.Request.Headers["x-support-capability"]) ||
                    captureId != value.AuthorizedCapture || value.AuthorizedUntil <= Now)
                    return Error(403, "SUPPORT_RECORDING_NOT_AUTHORIZED");
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            if (body.Length > 25 * 1024 * 1024) return Error(413, "SUPPORT_RECORDING_TOO_LARGE");
            var sha256 = Sha256(body.ToArray());
            lock (store.Gate) value.RecordingSha256 = sha256;
            return Results.Json(new { ok = true, state = "uploaded", caseId, captureId, sha256 });
        });

        app.MapPost(root + "/device-health", (HttpContext c, JsonObject body) =>
        {
            var pcId = Station(c);
            if (pcId is null || (string?)body["pcId"] != pcId) return Error(401, "DEVICE_APPROVAL_REQUIRED");
            var json = (string?)body["reportJson"];
            var sha256 = (string?)body["sha256"];
            if (json is null || sha256 != Sha256(Encoding.UTF8.GetBytes(json))) return Error(400, "SUPPORT_REPORT_HASH_MISMATCH");
            string? reportId;
            try { reportId = (string?)JsonNode.Parse(json)?["reportId"]; }
            catch (JsonException) { return Error(400, "SUPPORT_REPORT_INVALID"); }
            if (!Guid.TryParse(reportId, out _)) return Error(400, "SUPPORT_REPORT_INVALID");
            var requestId = (string?)body["requestId"];
            if (requestId is not null && requestId != reportId) return Error(400, "SUPPORT_REQUEST_MISMATCH");
            lock (store.Gate)
            {
                // The same report may be stored again only with the same content.
                if (store.Reports.TryGetValue(reportId!, out var stored) && (string?)stored["sha256"] != sha256)
                    return Error(409, "SUPPORT_REPORT_IDENTITY_CONFLICT");
                var answer = new JsonObject { ["stored"] = true, ["reportId"] = reportId, ["pcId"] = pcId, ["sha256"] = sha256 };
                if (requestId is not null) { answer["requestId"] = requestId; answer["requestState"] = "completed"; }
                if ((string?)body["displayState"] is { } display) answer["displayState"] = display;
                store.Reports[reportId!] = answer;
                return Results.Json(answer);
            }
        });

        // Support desk: move a case on, ask a station for a recording, inspect what was stored.
        app.MapPost("/admin/cases/{caseId}/state", (string caseId, JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (!store.Cases.TryGetValue(caseId, out var value)) return Results.NotFound();
                value.State = (string?)body["state"] ?? value.State;
                return Results.Ok();
            }
        });
        app.MapPost("/admin/cases/{caseId}/recording-request", (string caseId, JsonObject body) =>
        {
            lock (store.Gate)
            {
                if (!store.Cases.TryGetValue(caseId, out var value)) return Results.NotFound();
                value.AuthorizedCapture = null;
                value.Pending = new JsonObject
                {
                    ["caseId"] = caseId, ["commandId"] = Guid.NewGuid().ToString(), ["expiresAt"] = Now + 10 * 60_000,
                    ["maxSeconds"] = (int?)body["maxSeconds"] ?? 300, ["consentRequired"] = true,
                    ["capability"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()
                };
                return Results.Json(value.Pending.DeepClone());
            }
        });
        app.MapGet("/admin/cases", () =>
        {
            lock (store.Gate)
                return Results.Json(new JsonArray([.. store.Cases.Values.Select(x => (JsonNode)new JsonObject
                {
                    ["caseId"] = x.CaseId, ["requestId"] = x.RequestId, ["pcId"] = x.PcId, ["state"] = x.State,
                    ["details"] = x.Details.DeepClone(), ["events"] = new JsonArray([.. x.Events.Select(e => (JsonNode)e)]),
                    ["recordingSha256"] = x.RecordingSha256
                })]));
        });
        app.MapGet("/admin/reports", () => { lock (store.Gate) return Results.Json(new JsonArray([.. store.Reports.Values.Select(x => x.DeepClone())])); });
        return app;
    }
}
