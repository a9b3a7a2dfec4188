/*
 * Turns an installation draft into the tag-wrapped text of an MSI.DAT file and creates that file
 * once. Serialize checks the draft and works out each database address, and CreateAsync encodes
 * the text as Windows-1252, writes it to a temporary file and moves it into place without
 * overwriting. The file is then read back. EwicProgram checks eWIC setups and picks the single
 * enabled setup whose BIN list holds a given card BIN.
 */
using System.Text;
using System.Globalization;

namespace OblaRo.Core;

/// <summary>
/// Address adds the server prefix for remote modes and for a port other than 3050. A local install
/// on 3050 gets the bare path. A colon after index 1 is rejected, so "C:\DAT\X.FDB" passes (colon
/// at 1) but "srv:C:\X.FDB" fails (colon at 3).
/// </summary>
public sealed record JaltaVikDraft(JaltaVikMode Mode,string InstallationFolder,string Host,int Port,string Database,string SalesDatabase,string LogServer,int Station,string PartnerId){public int LocalPort{get;init;}=3050;public bool IsRemote=>Mode is JaltaVikMode.NetworkClient or JaltaVikMode.SyncServer or JaltaVikMode.ReplicatedStation;public bool IsDemo=>Mode is JaltaVikMode.LiquorDemo or JaltaVikMode.SupermarketDemo or JaltaVikMode.TobaccoDemo;public string Serialize(){if(!Enum.IsDefined(Mode))throw new FormatException("Select an installation mode.");if(Station<0)throw new FormatException("Station cannot be negative.");var root=Path.GetFullPath(InstallationFolder);if(Port is<1 or>65535||LocalPort is<1 or>65535)throw new FormatException("Invalid server port.");if(IsRemote&&string.IsNullOrWhiteSpace(Host))throw new FormatException("This mode requires a server name or IP.");var host=IsRemote?Host.Trim():"127.0.0.1";string Address(string value){var a=new FirebirdAddress(host,Port,value.Trim());a.Validate();if(a.Database.IndexOf(':')>1)throw new FormatException("Do not repeat the server in the database path. Use the separate server field.");return !IsRemote&&Port==3050?a.Database:a.Server+":"+a.Database;}
// Only a LocalPort other than 3050 adds the loopback server prefix, so the default gives just
// root\DAT\name.
string Local(string name)=>(LocalPort!=3050?new FirebirdAddress("127.0.0.1",LocalPort,name).Server+":":"")+Path.Combine(root,"DAT",name);
var db=Database.Trim();var sale=SalesDatabase.Trim();var log=LogServer.Trim();
// Demo modes ignore the entered paths and use the bundled files under DAT. LOGSERVER is blanked,
// so the check below never fires for them.
if(IsDemo){var name=Mode==JaltaVikMode.LiquorDemo?"LIQUORDB":Mode==JaltaVikMode.SupermarketDemo?"SUPERMARKETDB":"TOBACCODB";db=Path.Combine(root,"DAT",name+".FDB");sale=Path.Combine(root,"DAT","DATASALE.FDB");log="";}
// This runs after the demo override, so it only sees the final log value.
if(Mode is JaltaVikMode.Server or JaltaVikMode.SyncServer or JaltaVikMode.ReplicatedStation&&log.Length==0)throw new FormatException("This mode requires LOGSERVER.");
var entries=new List<(string,string)>();
// A replicated station works on local copies and starts OFFLINE. The server addresses go into the
// R-prefixed keys, and LOGCLIENT stays empty.
if(Mode==JaltaVikMode.ReplicatedStation)entries.AddRange([("DB",Local("DATABLANK.FDB")),("DBSALE",Local("DATASALE.FDB")),("LOGCLIENT",""),("STATION",Station.ToString(CultureInfo.InvariantCulture)),("STATUS","OFFLINE"),("IPSERVER",host),("RDB",Address(db)),("RDBSALE",Address(sale)),("LOGSERVER",Address(log)),("IDPARTNET",PartnerId.Trim())]);
else {entries.AddRange([("DB",Address(db)),("DBSALE",Address(sale)),("LOGSERVER",log.Length==0?"":Address(log)),("STATION",(IsDemo?1:Station).ToString(CultureInfo.InvariantCulture))]);if(IsDemo)entries.AddRange([("IDPARTNET",PartnerId.Trim()),("STATUS","ONLINE")]);else entries.AddRange([("STATUS","ONLINE"),("SOCKETSERVER",Mode==JaltaVikMode.SyncServer?"1":"0"),("IDPARTNET",PartnerId.Trim())]);}
// Values are wrapped as <KEY>value</KEY> and joined in list order with no separator, so an angle
// bracket or line break would corrupt the layout.
if(entries.Any(x=>x.Item2.IndexOfAny(['<','>','\0','\r','\n'])>=0))throw new FormatException("Values cannot contain tags or line breaks.");return string.Concat(entries.Select(x=>$"<{x.Item1}>{x.Item2}</{x.Item1}>"));}
/// <summary>
/// Each access serializes again and parses the result, so validation errors surface here too.
/// </summary>
public MsiConfiguration Configuration=>MsiConfiguration.Parse(Serialize());}

public static class MsiInstallationWriter
{
    public static async Task<MsiInstallation> CreateAsync(string path,JaltaVikDraft draft,CancellationToken cancellation=default)
    {
        var fullPath=Path.GetFullPath(path.Trim().Trim('"'));
        if(!Path.GetFileName(fullPath).Equals("MSI.DAT",StringComparison.OrdinalIgnoreCase))throw new FormatException("The file must be named MSI.DAT.");
        // The file's folder must equal the installation folder after the trailing separator is
        // trimmed ("C:\App\" becomes "C:\App"). This keeps the DAT paths built by Serialize beside
        // the new file.
        if(!Path.GetDirectoryName(fullPath)!.Equals(Path.GetFullPath(draft.InstallationFolder).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new FormatException("The installation folder must match the new MSI.DAT folder.");
        if(File.Exists(fullPath))throw new IOException("MSI.DAT already exists. Load it; it will not be overwritten.");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The exception fallbacks make characters that Windows-1252 cannot hold throw instead of
        // being saved as replacement characters.
        var encoding=Encoding.GetEncoding(1252,EncoderFallback.ExceptionFallback,DecoderFallback.ExceptionFallback);
        byte[] bytes;
        try{bytes=encoding.GetBytes(draft.Serialize());}catch(EncoderFallbackException){throw new FormatException("These characters cannot be saved in the configured Windows text format.");}
        if(bytes.Length>1_048_576)throw new FormatException("Configuration is too large.");
        // The temporary file sits in the target folder so the move stays on the same volume.
        var temporary=Path.Combine(Path.GetDirectoryName(fullPath)!,".msi-"+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            // Flush(true) pushes the bytes to disk before the move makes the file visible under
            // its final name.
            await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough|FileOptions.Asynchronous)){await file.WriteAsync(bytes,cancellation);await file.FlushAsync(cancellation);file.Flush(true);}
            cancellation.ThrowIfCancellationRequested();
            // Passing false makes the move throw if MSI.DAT appeared after the earlier existence
            // check.
            File.Move(temporary,fullPath,false);
            // The read-back ignores cancellation because the file already exists once the move
            // succeeds.
            return await MsiInstallation.ReadAsync(fullPath,CancellationToken.None);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}

public sealed record EwicProgram(int Id,string Description,string VendorId,string BinList,bool Enabled)
{
    /// <summary>
    /// "123456; 654321;" yields ["123456","654321"]. Blank pieces are dropped and spaces are
    /// trimmed.
    /// </summary>
    public string[] Bins=>BinList.Split(';',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
    public static EwicProgram Resolve(IEnumerable<EwicProgram> programs,string bin)
    {
        // A BIN must be exactly six ASCII digits before any setup is searched.
        if(bin.Length!=6||bin.Any(c=>!char.IsAsciiDigit(c)))throw new InvalidOperationException("PINPAD did not return a valid six-digit eWIC BIN.");
        var match=programs.Where(p=>p.Enabled&&p.Bins.Contains(bin,StringComparer.Ordinal)).ToArray();
        // Both zero and several matches fail, so a duplicate BIN across enabled setups is never
        // resolved silently.
        if(match.Length!=1)throw new InvalidOperationException(match.Length==0?"No enabled eWIC APL Setup matches BIN "+bin+". Configure it in BackOffice.":"More than one enabled eWIC APL Setup matches BIN "+bin+". Correct the duplicate configuration.");
        return match[0];
    }
    public void Validate()
    {
        // A setup needs a positive Id, a Vendor ID of 1 to 6 characters and at least one BIN.
        // Every BIN must be six digits, and none may repeat.
        if(Id<=0||VendorId.Length is<1 or>6||Bins.Length==0||Bins.Any(b=>b.Length!=6||b.Any(c=>!char.IsAsciiDigit(c)))||Bins.Distinct().Count()!=Bins.Length)throw new InvalidOperationException("eWIC APL Setup needs a Vendor ID and a unique list of six-digit BINs separated by semicolons.");
    }
}
public sealed record EwicCategory(string Category,string Subcategory,string Name,string SubName,string Unit);
