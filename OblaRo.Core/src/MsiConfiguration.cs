/*
 * Loads MSI.DAT from disk, detects its text encoding and parses the tagged station settings. A
 * SHA-256 fingerprint of the raw bytes is kept. EnsureUnchangedAsync re-reads the file and
 * compares that fingerprint, so edits made after loading are detected.
 */
namespace OblaRo.Core;

public sealed record MsiInstallation(string FilePath,string Fingerprint,MsiConfiguration Configuration)
{
    public static async Task<MsiInstallation> ReadAsync(string path,CancellationToken cancellation=default)
    {
        // Surrounding whitespace and quotes are removed, so a pasted quoted path still resolves.
        var fullPath=Path.GetFullPath(path.Trim().Trim('"'));
        if(!Path.GetFileName(fullPath).Equals("MSI.DAT",StringComparison.OrdinalIgnoreCase))throw new FormatException("Select a file named MSI.DAT.");
        await using var stream=new FileStream(fullPath,FileMode.Open,FileAccess.Read,FileShare.Read,4096,FileOptions.SequentialScan|FileOptions.Asynchronous);
        // Limits the file to between 1 byte and 1 MiB, which also keeps the checked int cast from
        // overflowing.
        if(stream.Length<=0||stream.Length>1048576)throw new FormatException("Invalid MSI.DAT file size.");
        var bytes=new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes,cancellation);
        // A UTF-16 byte order mark is skipped by its 2 bytes. Otherwise strict UTF-8 is tried, and
        // invalid sequences fall back to code page 1252, which needs the provider registered
        // first.
        string text;if(bytes.AsSpan().StartsWith(System.Text.Encoding.Unicode.Preamble))text=System.Text.Encoding.Unicode.GetString(bytes,2,bytes.Length-2);
        else if(bytes.AsSpan().StartsWith(System.Text.Encoding.BigEndianUnicode.Preamble))text=System.Text.Encoding.BigEndianUnicode.GetString(bytes,2,bytes.Length-2);
        else
        {
            try{text=new System.Text.UTF8Encoding(false,true).GetString(bytes).TrimStart('\uFEFF');}
            catch(System.Text.DecoderFallbackException){System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);text=System.Text.Encoding.GetEncoding(1252).GetString(bytes);}
        }
        // A NUL character here means binary content or UTF-16 without a byte order mark.
        if(text.Contains('\0'))throw new FormatException("MSI.DAT must contain a text configuration.");
        return new(fullPath,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),MsiConfiguration.Parse(text));
    }
    public async Task EnsureUnchangedAsync(CancellationToken cancellation=default)
    {
        // Re-reading also re-parses, so a file edited into an invalid state throws a parse error
        // instead of a fingerprint mismatch.
        var current=await ReadAsync(FilePath,cancellation);
        if(current.Fingerprint!=Fingerprint)throw new IOException("MSI.DAT has changed. Reload and verify the configuration.");
    }
}

public sealed record MsiConfiguration(
    string Database,string SalesDatabase,int Station,string Status,
    string RemoteDatabase,string RemoteSalesDatabase,bool SocketServer)
{
    public string LogServer{get;init;}="";
    public string LogClient{get;init;}="";
    public string IpServer{get;init;}="";
    public string PartnerId{get;init;}="";

    public static MsiConfiguration Parse(string contents)
    {
        string Get(string key)
        {
            // Only the first occurrence is used, and matching is case-sensitive. The closing
            // bracket keeps "<DB>" from matching "<DBSALE>".
            var start=contents.IndexOf("<"+key+">",StringComparison.Ordinal);
            if(start<0)return "";
            // Skips the opening tag: for DB, 2 + 2 = 4 characters of "<DB>".
            start+=key.Length+2;
            var end=contents.IndexOf("</"+key+">",start,StringComparison.Ordinal);
            if(end<0)throw new FormatException("Incomplete tag: "+key);
            return contents[start..end].Trim();
        }
        // A missing STATION tag yields an empty string, which fails parsing and throws.
        if(!int.TryParse(Get("STATION"),out var station)||station<0)throw new FormatException("Invalid STATION.");
        var status=Get("STATUS");
        if(status is not("ONLINE" or "OFFLINE"))throw new FormatException("Invalid STATUS.");
        if(string.IsNullOrWhiteSpace(Get("DB"))||string.IsNullOrWhiteSpace(Get("DBSALE")))throw new FormatException("DB/DBSALE are required.");
        // SOCKETSERVER is true only for the exact value "1"; any other value, or a missing tag,
        // gives false.
        return new(Get("DB"),Get("DBSALE"),station,status,Get("RDB"),Get("RDBSALE"),Get("SOCKETSERVER")=="1"){LogServer=Get("LOGSERVER"),LogClient=Get("LOGCLIENT"),IpServer=Get("IPSERVER"),PartnerId=Get("IDPARTNET")};
    }
}
