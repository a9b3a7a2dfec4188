/*
 * Carries catalog pictures from the server into the local store during synchronization.
 * DownloadAsync handles an ITEM_IMAGE queue change: it takes the picture from the local picture
 * folder when a valid copy is there, otherwise reads it from the server database, and records the
 * folder it resolved. ApplyAsync later writes those bytes into the local ITEM_IMAGE table and the
 * picture folder inside the caller's transaction. Before writing, it checks that the folder is
 * still the one DownloadAsync saw, and DirectoryAsync supplies that folder to both.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

internal sealed record SyncCatalogImage(string Name,byte[] Bytes,string Directory);
internal static class SyncCatalogImages
{
    internal static async Task<SyncCatalogImage?> DownloadAsync(SyncRuntimeConfiguration configuration,FbConnection local,SyncQueueChange change,CancellationToken cancellation)
    {
        // Deletes return null, so nothing is fetched. Any action other than insert or update is
        // rejected.
        if(change.Table!="ITEM_IMAGE"||change.Action=="DELETE")return null;if(change.Action is not("INSERT"or"UPDATE"))throw new IOException("The picture notification action is unsupported.");
        if(!SyncLegacyPayload.Tags(change.Xml).TryGetValue("NAMEFILE",out var value))throw new IOException("The picture notification has no file name.");string name=CatalogItemImageRules.NormalizeName(value),directory="",path="";
        await using(var tx=SyncFirebird.Transaction(local,false))directory=await DirectoryAsync(local,tx,cancellation);path=CatalogItemImageRules.ResolveFile(directory,name);
        // A local file of 1 to 5242880 bytes (5 MiB) that passes validation avoids reading the
        // server. A file that fails validation is ignored and the server copy is used instead.
        if(LocalProductPhotoFile.IsLocal(path)&&File.Exists(path)){var info=new FileInfo(path);if(info.Length is>0 and<=5242880){var cached=await File.ReadAllBytesAsync(path,cancellation);try{CatalogItemImageRules.ValidateBytes(name,cached);return new(name,cached,directory);}catch(InvalidOperationException){}}}
        // FIRST 2 lets the reader detect a second match, since names are compared
        // case-insensitively.
        await using var source=SyncFirebird.Connection(configuration,"RDB");await source.OpenAsync(cancellation);await using var sourceTx=SyncFirebird.Transaction(source,false);await using var command=SyncFirebird.Command(source,sourceTx,"SELECT FIRST 2 BINARY_IMG FROM ITEM_IMAGE WHERE UPPER(NAMEFILE)=UPPER(@name) AND OCTET_LENGTH(BINARY_IMG) BETWEEN 1 AND @limit");
        command.Parameters.Add("@name",FbDbType.VarChar,25).Value=name;command.Parameters.Add("@limit",FbDbType.Integer).Value=5242880;await using var reader=await command.ExecuteReaderAsync(cancellation);
        // A missing row or a non-binary value is reported as not yet available. A second row means
        // the name is ambiguous.
        var exists=await reader.ReadAsync(cancellation);object? found=exists?reader.GetValue(0):null;if(!exists||found is not byte[] bytes)throw new IOException("The server picture is not available yet.");if(await reader.ReadAsync(cancellation))throw new IOException("The server picture name is ambiguous.");
        CatalogItemImageRules.ValidateBytes(name,bytes);return new(name,bytes,directory);
    }
    internal static async Task<string> DirectoryAsync(FbConnection db,FbTransaction tx,CancellationToken cancellation)
    {
        await using var command=SyncFirebird.Command(db,tx,"SELECT FIRST 2 IMAGE_PATH FROM SETUP");await using var reader=await command.ExecuteReaderAsync(cancellation);
        // SETUP must hold exactly one row with a non-null IMAGE_PATH. The trimmed path must also
        // be local and must exist.
        if(!await reader.ReadAsync(cancellation)||reader.IsDBNull(0))throw new IOException("Configure the local picture folder first.");var directory=reader.GetString(0).Trim();
        if(await reader.ReadAsync(cancellation)||!LocalProductPhotoFile.IsLocal(directory)||!Directory.Exists(directory))throw new IOException("The configured local picture folder is unavailable.");return directory;
    }
    internal static async Task ApplyAsync(FbConnection db,FbTransaction tx,SyncCatalogImage image,CancellationToken cancellation)
    {
        var directory=await DirectoryAsync(db,tx,cancellation);
        // Full paths are compared ignoring case, so the download folder and the apply folder must
        // resolve to the same place.
        if(!string.Equals(Path.GetFullPath(directory),Path.GetFullPath(image.Directory),StringComparison.OrdinalIgnoreCase))throw new IOException("The local picture folder changed during synchronization.");
        await using var existing=SyncFirebird.Command(db,tx,"SELECT FIRST 2 NAMEFILE FROM ITEM_IMAGE WHERE UPPER(NAMEFILE)=UPPER(@name)");existing.Parameters.Add("@name",FbDbType.VarChar,25).Value=image.Name;
        // Looks up the name case-insensitively and keeps the stored spelling. An update then
        // targets the existing row by its exact name instead of inserting a near-duplicate.
        string? savedName=null;await using(var reader=await existing.ExecuteReaderAsync(cancellation)){if(await reader.ReadAsync(cancellation))savedName=reader.GetString(0).Trim();
            if(savedName!=null&&await reader.ReadAsync(cancellation))throw new IOException("The local picture name is ambiguous.");}
        await using var save=SyncFirebird.Command(db,tx,savedName==null?"INSERT INTO ITEM_IMAGE(NAMEFILE,BINARY_IMG) VALUES(@name,@bytes)":"UPDATE ITEM_IMAGE SET BINARY_IMG=@bytes WHERE NAMEFILE=@name");
        save.Parameters.Add("@name",FbDbType.VarChar,25).Value=savedName??image.Name;save.Parameters.Add("@bytes",FbDbType.Binary).Value=image.Bytes;
        // Exactly one affected row is required. The picture file is written only after the row has
        // been saved.
        if(await save.ExecuteNonQueryAsync(cancellation)!=1)throw new IOException("The local picture could not be saved uniquely.");
        await LocalCatalogImageStore.SaveAsync(directory,savedName??image.Name,image.Bytes,cancellation);
    }
}
