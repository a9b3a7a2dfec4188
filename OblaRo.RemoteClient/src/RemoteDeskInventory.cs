/*
 * Tracks the installed remote desktop program on this PC: its version, service state, numeric ID,
 * and a locally generated access credential that is encrypted to a bundled RSA public key and kept
 * in a protected file. RefreshAsync runs at most once per 60 seconds. It resets the reported
 * fields, probes the executable and service, then lets PrepareCredentialAsync move the stored
 * record through pending, applied and verified stages, writing the record both before and after
 * the native apply step. AddCredentialStatus copies the resulting state into a status dictionary,
 * and ReconcileAsync takes a recovery response and re-enters the apply path.
 * RemoteDeskProcessSafety separately checks that the listed processes are only the expected
 * executable started with --tray or --get-id.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using OblaRo.Remote;
namespace OblaRo.RemoteClient;
public sealed class RemoteDeskInventory
{
    /// <summary>
    /// dn is the folder holding remotedesk.protected; dp is the PC id written into each credential
    /// record and compared against it on every read.
    /// </summary>
    private string dn;
    private string dp;
    /// <summary>
    /// Earliest time RefreshAsync will do work again; ReconcileAsync resets it to default to force
    /// an immediate refresh.
    /// </summary>
    private DateTimeOffset next;
    /// <summary>
    /// Reported for recovery whenever the stored ciphertext is valid, while Ciphertext is only
    /// filled once the credential reaches VERIFIED.
    /// </summary>
    private string recoveryCiphertext = "";
    public RemoteDeskInventory(string stateFolder,string pcId)
    {
        dn=stateFolder;dp=pcId;
        Version="Not installed";Service="NOT_INSTALLED";Ciphertext="";
        CredentialState="PENDING";CredentialIssue="UNVERIFIED";
    }
    public string Id{get;private set;}="";public string Version{get;private set;}
    public string Service{get;private set;}="NOT_INSTALLED";public string Ciphertext{get;private set;}=""
    ;public string CredentialState{get;private set;}="PENDING";public string CredentialIssue{get;private set;}="UNVERIFIED";
    /// <summary>
    /// Every state other than VERIFIED, including PENDING and RECOVERY_REQUIRED, counts as needing
    /// review.
    /// </summary>
    public bool CredentialNeedsReview=>CredentialState!="VERIFIED";
    // OBLARO_PROGRAM_FILES names a Program Files folder where the system has none (Linux runs).
    public static string? FindExecutable()=>new[]
    {Environment.GetEnvironmentVariable("OBLARO_PROGRAM_FILES"),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}.
    Where(x=>!string.IsNullOrEmpty(x)).Select(x=>Path.Combine(x,"OblaRo RemoteDesk",
    "OblaRo RemoteDesk.exe")).FirstOrDefault(File.Exists);
    /// <summary>
    /// The secret entry always carries the recovery ciphertext, but the request entry carries its
    /// digest only in RECOVERY_REQUIRED state and is otherwise an empty string.
    /// </summary>
    public void AddCredentialStatus(IDictionary<string,string> status)
    {status["rustdesk_credential_version"]="2";
     status["rustdesk_credential_state"]=CredentialState;
     status["rustdesk_credential_issue"]=CredentialIssue;
     var cipherDigest=RemoteDeskCredentialPolicy.CiphertextSha256(recoveryCiphertext);
     status["rustdesk_secret"]=recoveryCiphertext;
     status["rustdesk_credential_sha256"]=cipherDigest;
     status["rustdesk_credential_request"]=CredentialState=="RECOVERY_REQUIRED"?
      cipherDigest:"";}
    public async Task RefreshAsync(CancellationToken token)
    {
        // The next slot is claimed before any work, so a refresh that throws still waits 60
        // seconds before trying again.
        if(next>DateTimeOffset.UtcNow)return;next=DateTimeOffset.UtcNow.AddSeconds(60);
        // Cleared up front so values from an earlier refresh are never reported after a later step
        // fails or returns early.
        Ciphertext="";recoveryCiphertext="";CredentialState="PENDING";CredentialIssue="UNVERIFIED";Id="";
        var executable=FindExecutable();
        if(executable==null){Version="Not installed";Service="NOT_INSTALLED";return;}
        try
        {
            Version=FileVersionInfo.GetVersionInfo(executable).FileVersion??"Unknown";
            Service=await WindowsRemoteEffects.ServiceStateAsync("OblaRo RemoteDesk",token);
            var identity=await RemoteIdentity.RunAsync(executable,["--get-id"],TimeSpan.FromSeconds(8),token);
            var value=Regex.Replace(identity.Output,@"\s+","");
            // The ID is accepted only on exit code 0 and 6 to 20 digits after whitespace removal;
            // otherwise it stays empty, which later blocks credential work.
            if(identity.Code==0&&Regex.IsMatch(value,"^[0-9]{6,20}$"))Id=value;
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested){throw;}
        catch{Service="UNKNOWN";}
        // Credential errors reset only the credential fields; Service and Id from the probe above
        // are kept, while a cancellation requested on the token still propagates.
        try{await PrepareCredentialAsync(executable,token);}
        catch(OperationCanceledException)when(token.IsCancellationRequested){throw;}
        catch{CredentialState="PENDING";Ciphertext="";}
    }
    public async Task<bool> ReconcileAsync(RemoteDeskCredentialRecovery response,
        CancellationToken token)
    {
        // Recovery is only taken when this client is in RECOVERY_REQUIRED and the service is
        // running.
        if(response==null||CredentialState!="RECOVERY_REQUIRED"||Service!="RUNNING")return false;
        var path=Path.Combine(dn,"remotedesk.protected");
        var existing=RemoteProtectedFile.Read<RemoteDeskCredential>(path);
        // The stored record must belong to this PC, hold neither a pending nor an applied
        // password, and match the response under RecoveryMatches.
        if(existing==null||existing.PcId!=dp||existing.PendingPassword!=null||
            existing.AppliedPassword!=null||!RemoteDeskCredentialPolicy.RecoveryMatches(
            response,dp,Id,existing.Ciphertext))return false;
        // Storing the recovered password as pending and then forcing a refresh sends it through
        // the apply path in PrepareCredentialAsync; the result is true only if that reaches
        // VERIFIED.
        RemoteProtectedFile.Write(path,existing with{PendingPassword=response.password,
            VerifiedRemoteDeskId=Id},false);
        next=default;await RefreshAsync(token);return CredentialState=="VERIFIED";
    }
    private async Task PrepareCredentialAsync(string? executable,CancellationToken token)
    {
        var path=Path.Combine(dn,"remotedesk.protected");
        var record=RemoteProtectedFile.Read<RemoteDeskCredential>(path);
        // A file that exists but cannot be read is left alone instead of being replaced by a fresh
        // credential.
        if(record==null&&File.Exists(path))return;
        if(record!=null&&record.PcId!=dp)return;
        if(record==null)
        {
            // Generate one local high-entropy credential and encrypt it to the bundled public key.
            if(Service!="RUNNING"||Id.Length==0)return;
            using var rsa=RSA.Create();
            rsa.ImportFromPem(await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory,
                "remotedesk-public.pem"),token));
            // 24 random bytes give a 48-character hex password; the encrypted plaintext is the PC
            // id, a bar, then that password.
            var generated=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            byte[]? bytes=Encoding.UTF8.GetBytes(dp+"|"+generated);
            string? encrypted;
            try
            {
                encrypted=Convert.ToBase64String(rsa.Encrypt(bytes,RSAEncryptionPadding.OaepSHA256));
            }
            finally
            {
                // The plaintext buffer is zeroed even if encryption throws.
                CryptographicOperations.ZeroMemory(bytes);
            }
            record=new(dp,encrypted,generated){VerifiedRemoteDeskId=Id};
            RemoteProtectedFile.Write(path,record,false);
        }
        // A stored ciphertext whose digest is not 64 characters stops processing before anything
        // is reported.
        if(!ValidCipher(record.Ciphertext))return;
        recoveryCiphertext=record.Ciphertext;
        if(Service!="RUNNING"||Id.Length==0)return;
        // If the ID has changed since the last verification, the credential is neither reapplied
        // nor verified.
        if(record.VerifiedRemoteDeskId is {Length:>0}&&record.VerifiedRemoteDeskId!=Id)
        {CredentialIssue="CONFIGURATION_CHANGED";return;}
        var passwordToApply=record.PendingPassword??record.AppliedPassword;
        // A record with no password to apply needs server recovery through ReconcileAsync.
        if(passwordToApply==null)
        {CredentialState="RECOVERY_REQUIRED";
         CredentialIssue="LEGACY_RECOVERY_REQUIRED";return;}
        if(!RemoteDeskCredentialPolicy.ValidPassword(passwordToApply))return;
        // An already verified record with nothing pending is re-checked instead of reapplied;
        // CredentialIssue is set before each step, so an early return leaves it naming the step
        // that failed.
        if(record.VerificationVersion==2&&record.PendingPassword==null)
        {
            CredentialIssue="CONFIGURATION_READ_FAILED";
            var currentFingerprint=await NativeFingerprintAsync(token);
            if(currentFingerprint.Length!=64)return;
            var fingerprintMatches=RemoteDeskCredentialPolicy.SameDigest(
                record.VerifiedConfigurationSha256,currentFingerprint);
            CredentialIssue="NATIVE_APPLY_UNCONFIRMED";
            // The options check runs only when the fingerprint already matches.
            var optionsConfirmed=fingerprintMatches&&
                await RemoteDeskCredentialPolicy.OptionsConfirmedAsync(
                    (args,ct)=>RunAsync(executable,args,ct),token);
            if(RemoteDeskCredentialPolicy.Disposition(record.VerificationVersion,
                    false,record.VerifiedRemoteDeskId,Id,record.VerifiedConfigurationSha256,
                    currentFingerprint,optionsConfirmed)==RemoteDeskCredentialDisposition.Verified)
            {
                Ciphertext=record.Ciphertext;CredentialState="VERIFIED";
                CredentialIssue=""
                ;
            }
            else CredentialIssue="CONFIGURATION_CHANGED";
            return;
        }
        // Persist the change intent before native execution.
        record=record with{PendingPassword=passwordToApply,
            VerificationVersion=0,
            VerifiedRemoteDeskId=Id,VerifiedConfigurationSha256=null};
        RemoteProtectedFile.Write(path,record,false);
        CredentialIssue="NATIVE_APPLY_UNCONFIRMED";
        if(!await RemoteDeskCredentialPolicy.ApplyAsync(passwordToApply,
            (args,ct)=>RunAsync(executable,args,ct),token))return;
        CredentialIssue="NATIVE_IDENTITY_UNCONFIRMED";
        // After applying, the ID must read back unchanged and the service must still be running
        // before the configuration is fingerprinted.
        var identity=await RunAsync(executable,["--get-id"],token);
        var nativeVerified=identity.exit==0&&
            Regex.Replace(identity.output,@"\s+","")==Id;
        if(nativeVerified)
            nativeVerified=await WindowsRemoteEffects.ServiceStateAsync(
                "OblaRo RemoteDesk",token)=="RUNNING";
        if(!nativeVerified)return;
        CredentialIssue="CONFIGURATION_READ_FAILED";
        var verifiedDigest=await NativeFingerprintAsync(token);
        if(verifiedDigest.Length!=64)return;
        // Moving the password from pending to applied at version 2 sends later refreshes into the
        // re-check branch.
        record=record with{PendingPassword=null,AppliedPassword=passwordToApply,
            VerifiedRemoteDeskId=Id,VerifiedConfigurationSha256=verifiedDigest,
            VerificationVersion=2};
        RemoteProtectedFile.Write(path,record,false);Ciphertext=record.Ciphertext;
        CredentialState="VERIFIED";CredentialIssue="";
    }
    private static Task<(int exit,string output)> RunAsync(string executable,
        string[] arguments,CancellationToken token)=>RemoteIdentity.RunAsync(executable,
        arguments,TimeSpan.FromSeconds(8),token);
    /// <summary>
    /// Returns an empty string and sets PASSWORD_NOT_CONFIRMED when no password is configured;
    /// callers treat any length other than 64 as failure.
    /// </summary>
    private async Task<string> NativeFingerprintAsync(CancellationToken token)
    {
        var snapshot=await new WindowsRemoteDeskServiceEffects(dn)
            .ReadCredentialConfigurationAsync(token);
        if(!snapshot.PasswordPresent)
        {
            CredentialIssue="PASSWORD_NOT_CONFIRMED";
            return "";
        }
        return RemoteDeskCredentialPolicy.NativeFingerprint(snapshot.Identity,
            snapshot.Credential);
    }
    /// <summary>
    /// Valid when the digest helper yields a 64-character result.
    /// </summary>
    public static bool ValidCipher(string cipher)=>RemoteDeskCredentialPolicy
        .CiphertextSha256(cipher).Length==64;
}
public sealed record RemoteDeskServiceState(bool Present,string State,
    bool Owned,bool Automatic,bool Active);
public sealed record RemoteDeskRecoveryReport(string OperationId,DateTimeOffset At,
    string Stage,string Outcome,string Code,string BackupKey="");
public sealed record RemoteDeskProcessEvidence(int ProcessId,string ExecutablePath,
    string CommandLine);
public static class RemoteDeskProcessSafety
{
    [DllImport("shell32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern IntPtr CommandLineToArgvW(string commandLine,out int arguments);
    [DllImport("kernel32.dll")]private static extern IntPtr LocalFree(IntPtr memory);
    /// <summary>
    /// True only if at most 64 processes, each with a unique positive id and the expected path,
    /// have a command line of 1 to 8192 non-control characters that parses into exactly the
    /// expected executable plus --tray or --get-id; an empty sequence returns true.
    /// </summary>
    public static bool OnlyIdleHelpers(IEnumerable<RemoteDeskProcessEvidence> processes,
        string expectedExecutable)
    {
        var identities=new HashSet<int>();var count=0;
        foreach(var process in processes)
        {
            if(++count>64||process.ProcessId<=0||!identities.Add(process.ProcessId)||
                !string.Equals(process.ExecutablePath,expectedExecutable,
                    StringComparison.OrdinalIgnoreCase)||process.CommandLine.Length is<1 or>8192||
                process.CommandLine.Any(char.IsControl))return false;
            // Windows splits the command line; the returned block must be released with LocalFree,
            // done in the finally.
            var argv=CommandLineToArgvW(process.CommandLine,out var argc);
            if(argv==IntPtr.Zero)return false;
            try
            {
                if(argc!=2)return false;
                // argv is an array of string pointers, so the second argument is read at an offset
                // of one pointer size.
                var executable=Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv));
                var mode=Marshal.PtrToStringUni(
                    Marshal.ReadIntPtr(argv,IntPtr.Size));
                if(!string.Equals(executable,expectedExecutable,
                    StringComparison.OrdinalIgnoreCase)||mode is not ("--tray" or "--get-id"))
                    return false;
            }
            finally{LocalFree(argv);}
        }
        return true;
    }
}
