/*
 * Stores support device-check requests received from the server as protected files, one per
 * request id, and tracks them in memory. The folder is created and restricted on first use.
 * Receive validates and saves a request, or confirms that a stored copy still matches it. Next
 * returns the oldest valid request held in memory for the current PC and partner that the caller
 * reports as not yet submitted. ValidateSubmission rereads the stored file to check a report
 * against it. One lock guards the dictionary, the prepared flag and the files.
 */
using OblaRo.Remote;
using System.Security.AccessControl;
using System.Security.Principal;

namespace OblaRo.RemoteClient;

internal sealed class SupportDeviceCheckInbox(string root)
{
    private readonly string folder=Path.Combine(root,"Support","DeviceChecks");
    private readonly object gate=new();
    private readonly Dictionary<string,Saved> active=new(StringComparer.Ordinal);
    private bool prepared;
    /// <summary>
    /// ParseExact with "D" throws on any other id format. The file name is the id in "N" form (32
    /// hex digits, no hyphens).
    /// </summary>
    private string PathFor(string id)=>Path.Combine(folder,Guid.ParseExact(id,"D").ToString("N")+".protected");
    private static Saved Read(string path)
    {
        // Reparse points, such as symbolic links, are refused. The stored id must also re-derive
        // this file's name, so a file saved under another id is rejected.
        if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Invalid support request storage.");
        var saved=RemoteProtectedFile.Read<Saved>(path)??throw new InvalidDataException("Invalid support request storage.");
        if(!SupportDeviceCheckRules.IsId(saved.Request.requestId)||Path.GetFileNameWithoutExtension(path)!=Guid.ParseExact(saved.Request.requestId,"D").ToString("N"))throw new InvalidDataException("Invalid support request storage identity.");
        return saved;
    }
    internal void Receive(RemoteSettings settings,SupportDeviceCheck? request,long now)
    {
        if(request is null)return;
        if(!SupportDeviceCheckRules.Valid(request,now,false))throw new InvalidDataException("Invalid support device request.");
        if(string.IsNullOrWhiteSpace(settings.PcId)||string.IsNullOrWhiteSpace(settings.PartnerId))throw new InvalidDataException("Approved support identity is unavailable.");
        lock(gate)
        {
            // The folder is created and locked down once per instance, on the first Receive.
            if(!prepared)
            {
                var directory=Directory.CreateDirectory(folder);
                if((directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Invalid support request folder.");
                // Off Windows there are no ACLs; an owner-only folder mode stands in for them.
                if(!OperatingSystem.IsWindows())File.SetUnixFileMode(folder,UnixFileMode.UserRead|UnixFileMode.UserWrite|UnixFileMode.UserExecute);else{
                var security=new DirectorySecurity();
                // Inherited rules are removed and not copied. This leaves only LocalSystem and
                // Administrators with full control, inherited by subfolders and files.
                security.SetAccessRuleProtection(true,false);
                foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                directory.SetAccessControl(security);
                }
                prepared=true;
            }
            var path=PathFor(request.requestId);
            // A repeat delivery is accepted only if the stored request, PC and partner are equal
            // by record value. It is then re-added to memory without rewriting the file.
            if(File.Exists(path))
            {
                var existing=Read(path);
                if(existing.Request!=request||existing.PcId!=settings.PcId||existing.PartnerId!=settings.PartnerId)throw new InvalidDataException("The support request identity changed.");
                active[request.requestId]=existing;
                return;
            }
            var value=new Saved(request,settings.PcId,settings.PartnerId);
            RemoteProtectedFile.Write(path,value,true);
            active[request.requestId]=value;
        }
    }
    internal SupportDeviceCheck? Next(RemoteSettings settings,Func<string,string,bool> submitted,long now)
    {
        lock(gate)
        {
            // Expired entries (expiresAt <= now) leave memory only; their files stay on disk.
            foreach(var expired in active.Where(x=>x.Value.Request.expiresAt<=now).Select(x=>x.Key).ToArray())active.Remove(expired);
            foreach(var saved in active.Values.OrderBy(x=>x.Request.createdAt))
            {
                if(saved.PcId!=settings.PcId||saved.PartnerId!=settings.PartnerId||!SupportDeviceCheckRules.Valid(saved.Request,now,false))continue;
                // Returns the first entry in createdAt order that the callback reports as
                // unsubmitted, or null if there is none.
                if(!submitted(saved.Request.requestId,settings.PcId))return saved.Request;
            }
            return null;
        }
    }
    internal void ValidateSubmission(RemoteSettings settings,string requestId,SupportDeviceHealthReport report)
    {
        // Unlike Next, this reads from disk, so it does not depend on the in-memory set.
        if(!SupportDeviceCheckRules.IsId(requestId))throw new InvalidDataException("Invalid support request identity.");
        lock(gate)
        {
            var path=PathFor(requestId);
            if(!File.Exists(path))throw new InvalidDataException("The support request was not received from the server.");
            var saved=Read(path);
            if(saved.PcId!=settings.PcId||saved.PartnerId!=settings.PartnerId||!SupportDeviceCheckRules.CapturedFor(saved.Request,report))throw new InvalidDataException("The support request does not match this capture.");
        }
    }
    /// <summary>
    /// The persisted form: the request plus the PC and partner ids it was received for.
    /// </summary>
    internal sealed record Saved(SupportDeviceCheck Request,string PcId,string PartnerId);
}
