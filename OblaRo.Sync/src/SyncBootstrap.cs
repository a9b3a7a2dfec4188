/*
 * Holds a saved synchronization connection. It reads that connection from per-user encrypted files
 * under local application data and turns it into a validated runtime configuration. LoadProtected
 * checks the key's shape, decrypts the JSON with NCryptUnprotectSecret and recomputes the
 * connection key to confirm the file still matches its name. ResolveAsync rereads the MSI
 * installation and stops if its fingerprint has moved. It then builds the Firebird plan, where
 * PreserveDatabaseTargetCase may swap in the path casing saved by another connection of the same
 * installation. AtomicText replaces a file through a temporary copy.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Sync;

public sealed record SyncBootstrap(string MsiPath,string Fingerprint,IReadOnlyList<FirebirdTarget> Targets,string User,string Password,string WorkingDirectory)
{
    public string? SaleStorePath { get; init; }
    public string? InitialReplicaImageDirectory { get; init; }
    public string DataCharset { get; init; } = "WIN1252";
    /// <summary>
    /// Identifies the installation by the SHA-256 of the upper-cased absolute MSI path, as 64
    /// uppercase hex characters, so different spellings or casings of one path give one key.
    /// ActivePath, ClientId and CloseoutConfigurationKey are all derived from it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string InstallationKey=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(MsiPath).ToUpperInvariant())));
    /// <summary>
    /// Password and WorkingDirectory are left out, so changing only those keeps the same key.
    /// LoadProtected recomputes this value to check a decrypted file against the key it was loaded
    /// by.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string ConnectionKey=>"sync-"+CommercialSaleRules.Fingerprint(new{MsiPath,Fingerprint,Targets,User});
    public static string StateRoot=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OblaRo","Sync");
    [System.Text.Json.Serialization.JsonIgnore] public string ActivePath=>Path.Combine(StateRoot,InstallationKey+".active");
    public string StatusPath(string role)=>Path.Combine(WorkingDirectory,role+"-status.json");
    public string ClientId(int station)=>CommercialSaleRules.Fingerprint(new{Environment.MachineName,InstallationKey,station});
    [System.Text.Json.Serialization.JsonIgnore] public string CloseoutConfigurationKey=>"closeout-"+InstallationKey;
    /// <summary>
    /// Returns null when no closeout file exists. It throws for any version other than 2, or when a
    /// present client or server section fails validation.
    /// </summary>
    public SyncCloseoutConfiguration? ReadCloseoutConfiguration(){var path=ProtectedPath(CloseoutConfigurationKey);if(!File.Exists(path))return null;var configuration=ReadProtected<SyncCloseoutConfiguration>(path);if(configuration.Version!=2)throw new InvalidDataException("The closeout queue configuration version is unsupported.");configuration.Client?.Validate();configuration.Server?.Validate();return configuration;}
    static string ProtectedPath(string key)=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OblaRo","Connections",key+".protected");
    public async Task<SyncRuntimeConfiguration> ResolveAsync(CancellationToken cancellation)
    {
        var current=await MsiInstallation.ReadAsync(MsiPath,cancellation);
        if(current.Fingerprint!=Fingerprint)throw new InvalidDataException("MSI.DAT changed. Verify the connection in OblaRo before restarting synchronization.");
        var plan=PreserveDatabaseTargetCase(FirebirdConnectionPlan.Build(current.Configuration,Path.GetDirectoryName(current.FilePath)!,false));
        var runtime=new SyncRuntimeConfiguration(current,plan,User,Password,Path.GetDirectoryName(current.FilePath)!,WorkingDirectory){InitialReplicaImageDirectory=InitialReplicaImageDirectory,DataCharset=DataCharset};runtime.Validate();return runtime;
    }
    public IReadOnlyList<FirebirdTarget> PreserveDatabaseTargetCase(IReadOnlyList<FirebirdTarget> targets)
    {
        var configuration=ReadCloseoutConfiguration();
        // The logical target id comes from the first server peer and falls back to the client
        // peer. With neither present there is nothing to align, so the targets come back
        // unchanged.
        var logical=configuration?.Server?.Peers.FirstOrDefault()?.ServerTargetId??configuration?.Client?.Peer.TargetId;
        if(logical==null||SyncDatabasePathCase.TargetId(targets)==logical)return targets;
        // Scans every saved sync connection in the Connections folder. Files from another
        // installation, or files that cannot be read, decrypted or parsed, are skipped, and the
        // first one that yields a preserved list wins.
        foreach(var file in Directory.EnumerateFiles(Path.GetDirectoryName(ProtectedPath(ConnectionKey))!,"sync-*.protected"))
        {
            try
            {
                var saved=LoadProtected(Path.GetFileNameWithoutExtension(file));
                if(saved.InstallationKey!=InstallationKey)continue;
                var preserved=SyncDatabasePathCase.Preserve(targets,saved.Targets,logical);
                if(preserved!=null)return preserved;
            }
            catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or CryptographicException or JsonException or ArgumentException or InvalidOperationException){}
        }
        return targets;
    }
    public static SyncBootstrap LoadProtected(string key)
    {
        // The key must be "sync-" followed only by hex digits, 5 + 64 = 69 characters in all. This
        // is the shape ConnectionKey would produce for a 64-digit fingerprint.
        if(!OperatingSystem.IsWindows()||key.Length!=69||!key.StartsWith("sync-",StringComparison.Ordinal)||key[5..].AsSpan().ContainsAnyExcept("0123456789ABCDEFabcdef"))throw new InvalidDataException("Invalid synchronization connection.");
        var data=ReadProtected<SyncBootstrap>(ProtectedPath(key));if(!data.ConnectionKey.Equals(key,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The synchronization connection identity changed.");return data;
    }
    static T ReadProtected<T>(string path)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Synchronization settings require Windows user protection.");
        // Files of zero bytes or over 1048576 bytes (1 MiB) are rejected before reading. The
        // decrypted length is held to the same bound below.
        var length=new FileInfo(path).Length;if(length is <=0 or >1048576)throw new InvalidDataException("Invalid synchronization connection size.");var encrypted=File.ReadAllBytes(path);
        var data=IntPtr.Zero;uint length2=0;byte[]? plain=null;
        try
        {
            if(NCryptUnprotectSecret(IntPtr.Zero,0x40,encrypted,(uint)encrypted.Length,IntPtr.Zero,IntPtr.Zero,out data,out length2)!=0||data==IntPtr.Zero||length2 is>1048576 or 0)throw new CryptographicException("The synchronization connection cannot be decrypted for this Windows user.");
            // checked guards the uint-to-int cast. The 1 MiB bound above already keeps the value
            // within int range.
            plain=new byte[checked((int)length2)];Marshal.Copy(data,plain,0,plain.Length);var bootstrap=JsonSerializer.Deserialize<T>(plain)??throw new InvalidDataException("Invalid synchronization connection.");
            return bootstrap;
        }
        finally
        {
            if(plain!=null)CryptographicOperations.ZeroMemory(plain);
            // Both the managed copy and the native buffer of the decrypted JSON, which can include
            // the password, are overwritten with zeros in finally. This happens even when
            // deserialization throws, and the native buffer is then released with LocalFree.
            if(data!=IntPtr.Zero){for(long i=0;i<length2;i++)Marshal.WriteByte(data,(int)i,0);LocalFree(data);}
        }
    }
    [DllImport("ncrypt.dll",ExactSpelling=true)] static extern int NCryptUnprotectSecret(IntPtr descriptor,uint flags,byte[] protectedBlob,uint blobLength,IntPtr allocator,IntPtr window,out IntPtr data,out uint dataLength);
    [DllImport("kernel32.dll",ExactSpelling=true)] static extern IntPtr LocalFree(IntPtr memory);
    public static void AtomicText(string path,string value,bool durable=true)
    {
        // The temporary name adds a random GUID beside the target, and CreateNew fails rather than
        // reuse an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // File.Move with overwrite replaces the target in one step, so readers see either the old
        // text or the new text. If writing or the move fails, finally removes the leftover temp
        // file. With durable true, Flush pushes the bytes through to disk before the move.
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){var bytes=Encoding.UTF8.GetBytes(value);stream.Write(bytes);stream.Flush(durable);}File.Move(temp,path,true);}finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public override string ToString()=>"OblaRo synchronization connection";
}
