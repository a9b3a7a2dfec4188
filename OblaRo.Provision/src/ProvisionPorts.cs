/*
 * Turns a provisioning request and a detected installation into file contents for the caller to
 * write, and registers a per-user startup command. The Windows store produces DPAPI-NG-protected
 * credential blobs, an unencrypted active-connection pointer and, optionally, a replica completion
 * stamp. It refuses any target path that already exists. The Firebird connection plan, the working
 * directory and the bootstrap record all come from the installation's file path and configuration,
 * so repeated calls with the same inputs build the same data. Every secret passes through Protect,
 * which wipes the plaintext buffer afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using OblaRo.Core;
using OblaRo.Sync;

namespace OblaRo.Provision;
public sealed record ProtectedProvisionFile(string Path, byte[] Bytes);
public interface IProvisionCredentialStore {
    ProtectedProvisionFile Prepare(ProvisionRequest request, MsiInstallation installation);
    /// <summary>
    /// These defaults let a store without synchronization support return no files and report
    /// startup as already configured.
    /// </summary>
    IReadOnlyList<ProtectedProvisionFile> PrepareSynchronization(ProvisionRequest request, MsiInstallation installation, string sqlite, long? initialReplicaHead = null) => [];
    bool ConfigureStartup(ProvisionRequest request, MsiInstallation installation, string sqlite) => true;
}
public sealed class WindowsProvisionCredentialStore : IProvisionCredentialStore {
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling=true)]
    private static extern int NCryptCreateProtectionDescriptor(string descriptor, uint flags, out IntPtr result);
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", ExactSpelling=true)]
    private static extern int NCryptCloseProtectionDescriptor(IntPtr descriptor);
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", ExactSpelling=true)]
    private static extern int NCryptProtectSecret(IntPtr descriptor, uint flags, byte[] clear, uint clearLength, IntPtr allocator, IntPtr window, out IntPtr encrypted, out uint encryptedLength);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", ExactSpelling=true)] private static extern IntPtr LocalFree(IntPtr memory);
    private static string CredentialDirectory => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "Connections");
    public ProtectedProvisionFile Prepare(ProvisionRequest request, MsiInstallation installation) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var targets = FirebirdConnectionPlan.Build(installation.Configuration, System.IO.Path.GetDirectoryName(installation.FilePath), false);
        // The hash covers the upper-cased path, so different casings of one path give the same
        // key, plus the fingerprint and the serialized targets; changing any of these yields a new
        // hex file name.
        var key = "firebird-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(installation.FilePath.ToUpperInvariant() + installation.Fingerprint + JsonSerializer.Serialize(targets))));
        var path = System.IO.Path.Combine(CredentialDirectory, key + ".protected");
        // AssertMissing stops an existing credential file from being replaced. The payload is a
        // two-element JSON array of user and password, encrypted before it is returned.
        ProvisionValidation.AssertMissing(path); return new(path, Protect(JsonSerializer.SerializeToUtf8Bytes(new[] { request.User, request.Password })));
    }
    public IReadOnlyList<ProtectedProvisionFile> PrepareSynchronization(ProvisionRequest request, MsiInstallation installation, string sqlite, long? initialReplicaHead=null) {
        var bootstrap = Bootstrap(request, installation, sqlite);
        var path = System.IO.Path.Combine(CredentialDirectory, bootstrap.ConnectionKey + ".protected");
        // Neither the encrypted bootstrap nor the active pointer may exist yet.
        ProvisionValidation.AssertMissing(path); ProvisionValidation.AssertMissing(bootstrap.ActivePath);
        // The first file is the whole bootstrap, including the password, encrypted. The second
        // holds only the connection key as plain UTF-8 at ActivePath.
        var files=new List<ProtectedProvisionFile>{new(path,Protect(JsonSerializer.SerializeToUtf8Bytes(bootstrap))),new(bootstrap.ActivePath,System.Text.Encoding.UTF8.GetBytes(bootstrap.ConnectionKey))};
        // Single throws unless the plan has exactly one target named DB and one named RDB. The
        // stamp is added only when a replica head is given, and it is placed inside the working
        // directory.
        if (initialReplicaHead is { } value) { var stamp = FreshReplicaBootstrap.CompletionStamp(bootstrap.Targets.Single(x => x.Name == "DB").Address, bootstrap.Targets.Single(x => x.Name == "RDB").Address, value); var stampPath = System.IO.Path.Combine(bootstrap.WorkingDirectory, stamp.FileName); ProvisionValidation.AssertMissing(stampPath); files.Add(new(stampPath, stamp.Bytes)); }
        return files;
    }
    public bool ConfigureStartup(ProvisionRequest request, MsiInstallation installation, string sqlite) {
        if (!OperatingSystem.IsWindows()) return false;
        try {
            var bootstrap = Bootstrap(request, installation, sqlite);
            // Any mode other than Server, including Register, selects the client executable.
            var role = request.Mode == "Server" ? "ssocket" : "sclient";
            var executable = System.IO.Path.Combine(request.ProgramDirectory, "Sync", role, role + ".exe");
            ProvisionValidation.AssertNoReparse(executable);
            // The command line wraps the path in double quotes, so a path containing one is
            // rejected.
            if (!File.Exists(executable) || executable.Contains('"')) return false;
            Directory.CreateDirectory(bootstrap.WorkingDirectory); ProvisionValidation.AssertNoReparse(bootstrap.WorkingDirectory);
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            // An existing value is never overwritten; the call succeeds only if it already equals
            // this exact command. A newly written value is read back to confirm it. An
            // InstallationKey shorter than 16 characters throws, and the catch turns that into
            // false.
            var name="OblaRoSync-" + bootstrap.InstallationKey[..16];var command="\""+executable+"\" --connection "+bootstrap.ConnectionKey; var existing=key.GetValue(name); if(existing is not null) return Equals(existing,command); key.SetValue(name,command,Microsoft.Win32.RegistryValueKind.String); return Equals(key.GetValue(name),command);
        } catch { return false; }
    }
    /// <summary>
    /// The working directory is named from a fingerprint of the upper-cased path alone, so it stays
    /// the same when the fingerprint or the targets change. The JPG image directory is set only in
    /// Register mode.
    /// </summary>
    private static SyncBootstrap Bootstrap(ProvisionRequest request,MsiInstallation installation,string sqlite)=>new(installation.FilePath, installation.Fingerprint, FirebirdConnectionPlan.Build(installation.Configuration, System.IO.Path.GetDirectoryName(installation.FilePath), false), request.User, request.Password, System.IO.Path.Combine(SyncBootstrap.StateRoot,CommercialSaleRules.Fingerprint(new{Path=installation.FilePath.ToUpperInvariant()}))){SaleStorePath=sqlite,DataCharset="UTF8",InitialReplicaImageDirectory=request.Mode=="Register"?System.IO.Path.Combine(request.InstallationDirectory,"JPG"):null};
    /// <summary>
    /// A nonzero status, a null output, or a length of zero or above 1,048,576 throws. The finally
    /// block wipes the caller's plaintext array even on failure, so callers must pass a buffer they
    /// no longer need. It then frees the native output and the descriptor.
    /// </summary>
    private static byte[] Protect(byte[] bytes){IntPtr d=IntPtr.Zero,p=IntPtr.Zero;uint n;try{if(NCryptCreateProtectionDescriptor("LOCAL=user",0,out d)!=0||NCryptProtectSecret(d,64,bytes,checked((uint)bytes.Length),IntPtr.Zero,IntPtr.Zero,out p,out n)!=0||p==IntPtr.Zero||n is >1_048_576 or 0)throw new CryptographicException();var output=new byte[checked((int)n)];System.Runtime.InteropServices.Marshal.Copy(p,output,0,output.Length);return output;}finally{CryptographicOperations.ZeroMemory(bytes);if(p!=IntPtr.Zero)LocalFree(p);if(d!=IntPtr.Zero)NCryptCloseProtectionDescriptor(d);}}
}
/// <summary>
/// Checking a request is a separate step from building the template database into the given paths.
/// </summary>
public interface ITemplateDatabaseBuilder { Task ValidateAsync(ProvisionRequest request, CancellationToken cancellation=default); Task BuildAsync(ProvisionRequest request,ProvisionPaths paths,CancellationToken cancellation=default); }
/// <summary>
/// Both steps take the same request and each returns a RuntimePreparation.
/// </summary>
public interface IRuntimePreparer { Task<RuntimePreparation> PreflightAsync(ProvisionRequest request,CancellationToken cancellation=default); Task<RuntimePreparation> PrepareAsync(ProvisionRequest request,CancellationToken cancellation=default); }
