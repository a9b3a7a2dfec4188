/*
 * Talks to the support gateway over HTTP for one PC: it opens and revises support cases, reads
 * case status, stores device health reports, fetches the pending capture command, and reports
 * consent, capture events and the recording. Every call goes through Send, which adds the device's
 * bearer token and PC id and turns a failed status into SupportGatewayException. PendingAsync
 * returns a SupportPending, and ConsentAsync, EventAsync and UploadAsync take it to address the
 * case and command. Health reports and recordings are hashed with SHA-256 locally, and they only
 * count as stored once the gateway echoes the hash and ids back.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Remote;

/// <summary>
/// Command the gateway holds for this PC; caseId, commandId and capability are echoed into the
/// consent, event and upload requests.
/// </summary>
public sealed record SupportPending(string caseId,string commandId,long expiresAt,int maxSeconds,bool consentRequired,string capability);
/// <summary>
/// CreateAsync and ReviseAsync read only requestId, name, phone, issue, storeName, audioConsent and
/// language from this.
/// </summary>
public sealed record SupportLocalRequest(string action,string? caseId=null,string? name=null,string? phone=null,string? issue=null,string? requestId=null,bool consented=false,string? captureId=null,long bytes=0,string? state=null,string? storeName=null,bool audioConsent=false,long captureWindow=0)
{
    public string? language{get;init;}
    public SupportDeviceHealthReport? diagnosticReport{get;init;}
    public string? diagnosticDisplayState{get;init;}
}

public sealed class SupportGatewayClient : IDisposable
{
    private readonly HttpClient client;
    /// <summary>
    /// HttpClient(handler) disposes the handler with the client, so a supplied handler ends at
    /// Dispose and its own redirect setting applies. The base address ends in a slash, so
    /// "api/support/cases" resolves to ".../remotedesk/api/support/cases". An unset or empty
    /// variable falls back to the default.
    /// </summary>
    public SupportGatewayClient(HttpMessageHandler? handler=null)
    {client=new HttpClient(handler ?? new HttpClientHandler{AllowAutoRedirect=false})
        // OBLARO_SUPPORT_GATEWAY_URL points the agent at another gateway (a test gateway on this machine).
        {BaseAddress=new Uri(Environment.GetEnvironmentVariable("OBLARO_SUPPORT_GATEWAY_URL") is {Length:>0} gateway
            ? gateway : "https://support-gateway.example/remotedesk/"),Timeout=TimeSpan.FromSeconds(40),MaxResponseContentBufferSize=128*1024};}

    /// <summary>
    /// Command headers are sent only when pending is given, and only UploadAsync does that, always
    /// with a captureId.
    /// </summary>
    private async Task<JsonElement> Send(RemoteSettings settings,HttpMethod method,string route,HttpContent? content,
        CancellationToken token,SupportPending? pending=null,string? captureId=null)
    {
        using var request=new HttpRequestMessage(method,$"api/support/{route}"){Content=content};
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",settings.DeviceToken);
        request.Headers.Add("x-support-pc-id",settings.PcId);
        if(pending!=null){request.Headers.Add("x-support-command-id",pending.commandId);
            request.Headers.Add("x-support-capability",pending.capability);
            request.Headers.Add("x-support-capture-id",captureId!);}
        using var response=await client.SendAsync(request,token);
        if(!response.IsSuccessStatusCode)
        {
            var code="SUPPORT_UNAVAILABLE";
            // The gateway's code is kept only if it is 1 to 80 characters of A–Z, 0–9 or
            // underscore: "RATE_LIMITED" passes, "bad-code" leaves SUPPORT_UNAVAILABLE. An
            // unreadable body is ignored, but cancellation still propagates.
            try{var error=await response.Content.ReadFromJsonAsync<JsonElement>(SupportProtocol.Json,token);
                if(error.ValueKind==JsonValueKind.Object&&error.TryGetProperty("code",out var c)&&
                   c.ValueKind==JsonValueKind.String&&c.GetString() is {Length:>0 and <=80} value&&
                   value.All(ch=>ch is >='A' and <='Z' or >='0' and <='9' or '_'))code=value;}catch(JsonException){}
            throw new SupportGatewayException(response.StatusCode,code);
        }
        return await response.Content.ReadFromJsonAsync<JsonElement>(SupportProtocol.Json,token);
    }
    /// <summary>
    /// acceptedSessionRecording is always sent as true. ReviseAsync sends the same body to a
    /// different route.
    /// </summary>
    public Task<JsonElement> CreateAsync(RemoteSettings s,SupportLocalRequest r,CancellationToken t)
        =>Send(s,HttpMethod.Post,"cases",JsonContent.Create(new
            {requestId=r.requestId,pcId=s.PcId,name=r.name,phone=r.phone,issue=r.issue,
            storeName=r.storeName,acceptedSessionRecording=true,audioConsent=r.audioConsent,
            callbackLanguage=SupportCallbackLanguage.Normalize(r.language)}),t);
    public Task<JsonElement> ReviseAsync(RemoteSettings s,SupportLocalRequest r,CancellationToken t)
        =>Send(s,HttpMethod.Post,"cases/revise",JsonContent.Create(new
            {requestId=r.requestId,pcId=s.PcId,name=r.name,phone=r.phone,issue=r.issue,
            storeName=r.storeName,acceptedSessionRecording=true,audioConsent=r.audioConsent,
            callbackLanguage=SupportCallbackLanguage.Normalize(r.language)}),t);
    /// <summary>
    /// Escaping keeps the id in one path segment: "a/b" becomes "a%2Fb".
    /// </summary>
    public Task<JsonElement> StatusAsync(RemoteSettings s,string caseId,CancellationToken t)
        =>Send(s,HttpMethod.Get,$"cases/{Uri.EscapeDataString(caseId)}",null,t);
    public Task<JsonElement> RetryConfigurationAsync(RemoteSettings s,string caseId,CancellationToken t)
        =>Send(s,HttpMethod.Post,$"cases/{Uri.EscapeDataString(caseId)}/retry",null,t);
    public async Task StoreDeviceHealthAsync(RemoteSettings settings,SupportDeviceHealthReport report,
        string sha256,CancellationToken token,string? requestId=null,string? displayState=null)
    {
        // displayState needs a requestId, and a requestId must be a valid id equal to the report's
        // own reportId.
        if(!SupportDeviceCheckRules.ValidDisplayState(displayState)||(displayState is not null&&requestId is null)||
           (requestId is not null&&(!SupportDeviceCheckRules.IsId(requestId)||requestId!=report.reportId)))
            throw new InvalidDataException("Invalid support request correlation.");
        // The report is serialized again and must hash to the given value. The comparison is
        // against lowercase hex, so an uppercase sha256 fails here.
        var bytes=SupportDiagnostics.Serialize(report);
        if(!SupportDiagnostics.IsSha256(sha256)||
           Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()!=sha256)
            throw new InvalidDataException("Support report identity does not match its saved content.");
        // The exact serialized text is sent, not the object, so the gateway receives the same
        // bytes that were hashed.
        var canonical=Encoding.UTF8.GetString(bytes);
        var body=new Dictionary<string,object?>{["pcId"]=settings.PcId,["reportJson"]=canonical,
            ["sha256"]=sha256};
        // Optional keys are left out entirely rather than sent as null.
        if(requestId is not null)body["requestId"]=requestId;
        if(displayState is not null)body["displayState"]=displayState;
        using var content=JsonContent.Create(body,options:SupportProtocol.Json);
        var response=await Send(settings,HttpMethod.Post,"device-health",content,token);
        // Storage counts only if stored is true and reportId, pcId and sha256 are echoed. With a
        // requestId, the request must also read completed, and any displayState must be echoed.
        if(response.ValueKind!=JsonValueKind.Object||!response.TryGetProperty("stored",out var ok)||
           ok.ValueKind!=JsonValueKind.True||!FieldEquals(response,"reportId",report.reportId)||
           !FieldEquals(response,"pcId",settings.PcId)||!FieldEquals(response,"sha256",sha256)||
           (requestId is not null&&(!FieldEquals(response,"requestId",requestId)||!FieldEquals(response,"requestState","completed")))||
           (displayState is not null&&!FieldEquals(response,"displayState",displayState)))
            throw new InvalidDataException("Storage of the original support report was not confirmed.");
    }
    public async Task<SupportPending?> PendingAsync(RemoteSettings s,CancellationToken t)
    {var raw=await Send(s,HttpMethod.Get,$"devices/{Uri.EscapeDataString(s.PcId)}/pending",null,t);
        if(raw.ValueKind==JsonValueKind.Null)return null;
        // The gateway may return the command bare or wrapped in "pending". A null at either level
        // means nothing is pending.
        if(raw.TryGetProperty("pending",out var wrapped))raw=wrapped;
        return raw.ValueKind==JsonValueKind.Null?null:raw.Deserialize<SupportPending>(SupportProtocol.Json);}
    public Task<JsonElement> ConsentAsync(RemoteSettings s,SupportPending p,string captureId,bool consented,CancellationToken t)
        =>Send(s,HttpMethod.Post,$"cases/{Uri.EscapeDataString(p.caseId)}/consent",
            JsonContent.Create(new {pcId=s.PcId,commandId=p.commandId,capability=p.capability,
            captureId,consented}),t);
    public Task<JsonElement> EventAsync(RemoteSettings s,SupportPending p,string captureId,string state,CancellationToken t)
        =>Send(s,HttpMethod.Post,$"cases/{Uri.EscapeDataString(p.caseId)}/events",
            JsonContent.Create(new {pcId=s.PcId,commandId=p.commandId,capability=p.capability,
            captureId,state,message=$"Native support capture: {state}"}),t);
    public async Task UploadAsync(RemoteSettings s,SupportPending p,string captureId,Stream stream,CancellationToken t)
    {
        // Only the bytes from the current position onward are checked and sent, at most 25 MiB
        // (26,214,400).
        if(!stream.CanSeek||stream.Length-stream.Position>25*1024*1024)
            throw new InvalidDataException("Invalid support upload stream.");
        var start=stream.Position;var signature=new byte[12];
        // The first 12 bytes pick the content type. ReadExactlyAsync throws if fewer remain.
        await stream.ReadExactlyAsync(signature,t);
        // Rewinding after the sniff and again after hashing makes the hash and the upload cover
        // the same byte range.
        stream.Position=start;
        var contentType=SupportProtocol.VideoContentType(signature)
            ??throw new InvalidDataException("Unsupported recording format.");
        var hash=Convert.ToHexString(await SHA256.HashDataAsync(stream,t)).ToLowerInvariant();
        stream.Position=start;
        // Disposing StreamContent also disposes the caller's stream when this method returns.
        using var content=new StreamContent(stream);
        content.Headers.ContentType=new MediaTypeHeaderValue(contentType);
        // Passing the pending command and captureId adds the command headers for this upload.
        var accepted=await Send(s,HttpMethod.Put,$"cases/{Uri.EscapeDataString(p.caseId)}/recording",content,t,p,captureId);
        // The gateway must echo state uploaded, the case, the capture and the locally computed
        // hash, or the upload is rejected.
        if(accepted.ValueKind!=JsonValueKind.Object||!accepted.TryGetProperty("ok",out var ok)||
           ok.ValueKind!=JsonValueKind.True||!HasStringValue(accepted,"state","uploaded")||
           !HasStringValue(accepted,"caseId",p.caseId)||!HasStringValue(accepted,"captureId",captureId)||
           !HasStringValue(accepted,"sha256",hash))
            throw new InvalidDataException("Support recording storage was not confirmed for the original capture.");
    }
    public void Dispose() =>client.Dispose();
    /// <summary>
    /// The property must be a JSON string that matches exactly. A number such as 123, or a missing
    /// key, fails.
    /// </summary>
    internal static bool FieldEquals(JsonElement root,string field,string expected)
        =>root.TryGetProperty(field,out var value)&&value.ValueKind==JsonValueKind.String&&
            string.Equals(value.GetString(),expected,StringComparison.Ordinal);
    /// <summary>
    /// Same test as FieldEquals: an exact ordinal match on a string-typed property.
    /// </summary>
    internal static bool HasStringValue(JsonElement root,string key,string value)=>
        root.TryGetProperty(key,out var actual)&&actual.ValueKind==JsonValueKind.String&&
        string.Equals(actual.GetString(),value,StringComparison.Ordinal);
}
