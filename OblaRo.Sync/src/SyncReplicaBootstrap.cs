/*
 * Builds a local Firebird replica ("DB") from the server catalog ("RDB"). Unless it runs in direct
 * snapshot mode, it also reads the retained change queue ("LOGSERVER"). EnsureInitializedAsync
 * works in two phases. First, every catalog table is read under read locks, the queued changes are
 * replayed over it, the result must match EqualsSnapshot, and the table is staged to disk. Second,
 * one locked write transaction compares, inserts, saves pictures, records the queue head and
 * commits; the stamp file is written only after that commit. ReplaceEmployeeAsync is a separate
 * path that clears and reloads EMPLOYEE only, and the static helpers serve both paths.
 */
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.Core;

namespace OblaRo.Sync;

// Performs the one safety-sensitive first download. It reads the retained
// server queue and its catalog newly, replays those rows, compares that result
// with the server, and copies only when they are identical. Existing different
// rows are preserved and reported for review.
internal sealed class SyncReplicaBootstrap
{
    private readonly SyncRuntimeConfiguration configuration;
    private readonly Action<SyncClientProgress> progress;
    /// <summary>
    /// When not null, this replaces configuration.InitialReplicaImageDirectory for the whole run.
    /// </summary>
    private readonly string? initialImageDirectory;
    /// <summary>
    /// In this mode the queue is never read, so the recorded head stays 0. EMPLOYEE is copied as
    /// well, and the destination tables are cleared before inserting.
    /// </summary>
    private readonly bool directRdbSnapshotOnly;
    /// <summary>
    /// Written only after the destination commit. Version must be 1, Identity must equal the
    /// current DB/RDB pair, and Head is the queue id stored in LOGSERVER.
    /// </summary>
    private sealed record BootstrapStamp(int Version,string Identity,long Head,DateTimeOffset CompletedAt);
    internal static readonly string[] Tables=InitialCatalogPolicy.Tables;
    /// <summary>
    /// The table list used in direct mode: the normal catalog tables plus EMPLOYEE.
    /// </summary>
    internal static readonly string[] DirectTables=[..InitialCatalogPolicy.Tables,"EMPLOYEE"];
    public SyncReplicaBootstrap(SyncRuntimeConfiguration configuration,Action<SyncClientProgress> progress,string? initialImageDirectory=null,bool directRdbSnapshotOnly=false)
    {this.configuration=configuration;this.progress=progress;this.initialImageDirectory=initialImageDirectory;this.directRdbSnapshotOnly=directRdbSnapshotOnly;}
    /// <summary>
    /// Returns the replication head: either an existing positive local head, or the id of the last
    /// queue change read, which is 0 when the queue is empty or in direct mode.
    /// </summary>
    internal async Task<long> EnsureInitializedAsync(CancellationToken cancellation)
    {
        string imageDirectory=initialImageDirectory??configuration.InitialReplicaImageDirectory;
        await using var destination=SyncFirebird.Connection(configuration,"DB");
        await destination.OpenAsync(cancellation);
        // A null head means LOGSERVER has no row, and 0 means a row exists but the replica is not
        // yet initialized. The comparison with 0 is false for null, so only a positive head
        // returns early.
        long? localHead;
        await using(var marker=SyncFirebird.Transaction(destination,false,"LOGSERVER"))
            localHead=await OptionalMarker(destination,marker,cancellation);
        if(localHead>0)return localHead.Value;
        // Combining both addresses gives each DB/RDB pair its own stamp file.
        var identity=$"{SyncFirebird.Identity(configuration.Address("DB"))}-{SyncFirebird.Identity(configuration.Address("RDB"))}";
        var stampPath=Path.Combine(Path.GetFullPath(configuration.WorkingDirectory),$"bootstrap-{identity}.json");
        if(File.Exists(stampPath))
        {
            var stamp=await SyncDurableFiles.ReadJsonAsync<BootstrapStamp>(stampPath,cancellation);
            // Code reaches this check only when the head is null or 0, so it passes only when the
            // head is 0 and stamp.Head is 0. In that case 0 is returned without copying again. For
            // example, a stamp with Head 500 against a local head of 0 throws.
            if(stamp.Version!=1||stamp.Identity!=identity||stamp.Head<0||localHead is null
               ||localHead.Value<stamp.Head)
                throw new SyncReviewException("The replica initialization record disagrees with its database position. Review the restored installation.");
            return localHead.Value;
        }
        if(directRdbSnapshotOnly)await new SyncModifierExtraAddons(configuration).PrepareAsync(cancellation);
        // Complete is called only after the commit. Any earlier exception disposes the session
        // without completing it.
        using var debugSession=new SyncDebugSession(new SyncDebugStore(Path.Combine(configuration.WorkingDirectory,"sync-debug.sqlite")),
            $"BOOTSTRAP:{identity}","Initial catalog","","sclient",configuration.Installation.Configuration.Station);
        await using var rdb=SyncFirebird.Connection(configuration,"RDB");
        await rdb.OpenAsync(cancellation);
        var tables=directRdbSnapshotOnly?DirectTables:Tables;
        progress(new SyncClientProgress(0,"Initializing","","",
            directRdbSnapshotOnly?"Preparing the authoritative RDB extraction of 17 catalog tables plus EMPLOYEE access."
                :"Preparing the first download of the 17 main tables from the remote server. Existing local rows will be compared, never overwritten.",
            0,tables.Length));
        // This installation check is repeated before reading, after reading and before recording
        // the head.
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        // In direct mode the connection and transaction are both null, so the paging loop below
        // never runs and the head stays 0.
        await using var server=directRdbSnapshotOnly?null:SyncFirebird.Connection(configuration,"LOGSERVER");
        if(server is not null)await server.OpenAsync(cancellation);
        await using var serverTransaction=server is null?null:SyncFirebird.Transaction(server,false,"LOGSQL");
        var retained=new List<SyncQueueChange>();
        // The after variable is the paging cursor, and it also becomes the recorded head. It
        // advances past every change, including changes for tables that are not copied.
        long after=0,retainedBytes=0,downloaded=0;
        const int serverPageSize=25;
        while(server is not null&&serverTransaction is not null)
        {
            var page=await SyncClientEngine.ReadChangesAsync(server,serverTransaction,after,serverPageSize,cancellation);
            foreach(var change in page)
            {
                if(tables.Contains(change.Table,StringComparer.Ordinal))
                {
                    // Size is counted in Xml string characters. Both limits are checked before the
                    // change is added, so at most 100,000 changes are kept.
                    retainedBytes+=change.Xml.Length;
                    // Keep one complete small catalog in memory; beyond the bounded size or
                    // population, leave the durable retained queue for an explicit snapshot.
                    if(retainedBytes>32L*1024*1024||retained.Count>=100_000)
                        throw new SyncReviewException("The retained catalog queue is too large for automatic initial verification. Prepare a verified catalog snapshot before initializing this replica.");
                    retained.Add(change);
                }
                after=change.Id;
            }
            // A short page ends the loop. For example, 60 changes are read as pages of 25, 25 and
            // 10, while exactly 50 changes need one extra, empty read.
            if(page.Count<serverPageSize)break;
        }
        // The queue was read on a different connection and transaction, so the replay comparison
        // below is what proves the two views agree.
        await using var sourceTransaction=CatalogTransaction(rdb,false,tables);
        using var staged=new SyncCatalogStage(configuration.WorkingDirectory);
        var sourceTables=tables;
        foreach(var table in sourceTables)
        {
            cancellation.ThrowIfCancellationRequested();
            var serverColumns=await SyncFirebird.ColumnsAsync(rdb,sourceTransaction,table,cancellation);
            // Computed fields are dropped, and so are RESTCFG_ and QR_ fields on SETUP and
            // STATION. The same filter is applied to the destination columns later.
            var schema=serverColumns.Where(c=>!c.Computed&&!((table=="SETUP"||table=="STATION")
                &&(c.Name.StartsWith("RESTCFG_",StringComparison.Ordinal)||c.Name.StartsWith("QR_",StringComparison.Ordinal)))).ToArray();
            progress(new SyncClientProgress(0,"Downloading",table,"","Downloading a table batch from the remote server.",0,0));
            var values=await ReadRows(rdb,sourceTransaction,table,schema,cancellation,count=>
                progress(new SyncClientProgress(0,"Downloading",table,"","Downloading a table batch from the remote server.",count,0)));
            downloaded+=values.Count;
            progress(new SyncClientProgress(0,"Downloaded",table,"",$"Remote table downloaded: {values.Count} records.",
                values.Count,values.Count));
            // Declared unique keys come first. If none fit this schema, ChooseKeys derives them
            // from the schema and the downloaded rows.
            var keys=await KeyColumns(rdb,sourceTransaction,table,schema,cancellation,true);
            if(keys.Length==0)keys=SyncCatalogState.ChooseKeys(schema,values);
            var state=new SyncCatalogState(table,schema,keys,values);
            // Changes are replayed in the order they were read. A review error is rethrown with
            // the table and queue id added, and the field is kept.
            foreach(var change in retained.Where(x=>x.Table==table))
                try{state.Replay(change);}
                catch (SyncReviewException ex){throw new SyncReviewException(ex.Message){Table=table,Field=ex.Field,QueueId=change.Id};}
            // Nothing has been written locally at this point, so a mismatch leaves the destination
            // untouched.
            if(!state.EqualsSnapshot())throw new SyncReviewException("The server catalog and retained queue have not reached the same state. Wait for BackOffice to finish its changes, then retry initialization."){Table=table};
            // The destination phase reads every table back from this stage. The stage is disposed
            // when the method exits.
            staged.Write(table,schema,keys,values);
        }
        // Both read transactions wrote nothing, so they are rolled back before the write phase
        // begins.
        await sourceTransaction.RollbackAsync(cancellation);
        if(serverTransaction is not null)await serverTransaction.RollbackAsync(cancellation);
        retained.Clear();
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        // This runs before the destination columns are read, so that if the server SETUP carries
        // INVOICE_CLOUD_KEY, that column is present locally and writable.
        if(staged.Read("SETUP").Schema.Any(c=>c.Name=="INVOICE_CLOUD_KEY"))
            await SyncSetupSchema.EnsureAsync(destination,"SETUP","UPDATE",
                "<INVOICE_CLOUD_KEY></INVOICE_CLOUD_KEY>",cancellation);
        // These tables are locked for writing. Direct mode also locks the product initialization
        // tables and SEQ, and a given picture folder adds SEQ. CatalogTransaction always adds
        // LOGSERVER for writes.
        IEnumerable<string> destinationTables=directRdbSnapshotOnly
            ?[..sourceTables,.. InitialCatalogPolicy.ProductInitializationTables,"SEQ"]
            :imageDirectory is not null
            ?[..sourceTables,"SEQ"]:sourceTables;
        // Protected write locks with a 5 second wait keep other writers out of every listed table
        // until the commit or rollback.
        await using var destinationTransaction=CatalogTransaction(destination,true,destinationTables);
        // The local replication position must not have moved since it was first read.
        if(await OptionalMarker(destination,destinationTransaction,cancellation)!=localHead)
            throw new SyncReviewException("The replica initialization position changed while its catalogs were being opened.");
        // Clearing happens inside this transaction. The comparison below then sees empty tables,
        // so every staged row is inserted.
        if(directRdbSnapshotOnly)await ReplaceDirectDestinationAsync(destination,destinationTransaction,sourceTables,progress,cancellation);
        var initializedTables=0;
        foreach(var table in sourceTables)
        {
            cancellation.ThrowIfCancellationRequested();
            var (schema,keys,originalRows) = staged.Read(table);
            var destinationColumns=await SyncFirebird.ColumnsAsync(destination,destinationTransaction,table,cancellation);
            var writable=destinationColumns.Where(c=>!c.Computed&&!((table=="SETUP"||table=="STATION")
                &&(c.Name.StartsWith("RESTCFG_",StringComparison.Ordinal)||c.Name.StartsWith("QR_",StringComparison.Ordinal)))).ToArray();
            // Projection fits the staged rows to the writable destination columns. Extra.Fields
            // pairs each extra destination column with a parameter whose value is appended to
            // every inserted row.
            var projected=SyncCatalogProjection.Project(table,schema,writable,keys,originalRows);
            schema=projected.Schema;
            var rows=projected.Rows;
            var model=new SyncCatalogState(table,schema,keys,rows);
            // Check the destination's current rows before the first insert, so a
            // destination row missing from the server can still be preserved.
            var existing=new SyncCatalogState(table,schema,keys,
                await ReadRows(destination,destinationTransaction,table,schema,cancellation));
            // Every existing destination row must match the server model by key and by SameRow. A
            // local row whose key is absent from the model also stops initialization, and no row
            // of this table has been inserted yet.
            foreach(var pair in existing.Original)
                if(!model.Original.TryGetValue(pair.Key,out var modelRow)||!SyncCatalogState.SameRow(pair.Value,modelRow))
                    throw new SyncReviewException("An existing local catalog row differs from the server. Initialization preserved it and requires review."){Table=table};
            // Only keys absent locally are inserted, and identical rows are left as they are. For
            // example, 10 server rows and 4 identical local rows give 6 inserts.
            var missing=model.Original.Where(pair=>!existing.Original.ContainsKey(pair.Key)).Select(pair=>pair.Value).ToArray();
            var extra=projected.Extra.Fields;
            // The extra values are appended in the same order as their columns, so each row lines
            // up with the insert columns.
            var insertSchema=schema.Concat(extra.Select(x=>x.Column)).ToArray();
            var inserted=await InsertRows(destination,destinationTransaction,table,insertSchema,
                missing.Select(row=>row.Concat(extra.Select(x=>x.Parameter.Value)).ToArray()).ToArray(),
                cancellation,count=>progress(new SyncClientProgress(0,"Initializing",table,"","Applying a prepared table batch locally.",count,missing.Length)));
            if(inserted>0)
            {
                // After inserting, the table is read again and must equal the model exactly in
                // count and content. This catches concurrent writers and any changes made by
                // triggers.
                var finalRows=await ReadRows(destination,destinationTransaction,table,schema,cancellation);
                var destinationModel=new SyncCatalogState(table,schema,keys,finalRows);
                if(destinationModel.Original.Count!=model.Original.Count ||
                    destinationModel.Original.Any(x=>!model.Original.TryGetValue(x.Key,out var expected)||!SyncCatalogState.SameRow(x.Value,expected)))
                    throw new SyncReviewException("The local catalog changed while initial rows were staged. Initialization was rolled back."){Table=table};
            }
            SyncTransactionTrace.Record("Prepared",table,"",
                "Initial catalog rows compared and staged against destination fields.","");
            progress(new SyncClientProgress(0,"Initializing",table,"","Catalog checked and staged.",++initializedTables,tables.Length));
        }
        // Pictures are saved only when ITEM_IMAGE is copied and both NAMEFILE and BINARY_IMG
        // survived projection. Rows with a null or empty image are skipped.
        if (Array.IndexOf(tables, "ITEM_IMAGE") >= 0)
        {
            var image = staged.Read("ITEM_IMAGE");
            int nameIndex = Array.FindIndex(image.Schema,
                x => x.Name == "NAMEFILE");
            int binaryIndex = Array.FindIndex(image.Schema,
                x => x.Name == "BINARY_IMG");
            string? finalDirectory = null;
            if (nameIndex >= 0 && binaryIndex >= 0)
            {
                foreach (var row in image.Rows)
                {
                    if (row[binaryIndex] is not byte[] bytes || bytes.Length == 0)
                        continue;
                    // The folder is resolved once, at the first non-empty image: either the given
                    // folder or the one returned by SyncCatalogImages inside this transaction.
                    finalDirectory ??= imageDirectory ??
                        await SyncCatalogImages.DirectoryAsync(
                            destination, destinationTransaction, cancellation);
                    await LocalCatalogImageStore.SaveAsync(
                        finalDirectory,
                        Convert.ToString(row[nameIndex])!.Trim(),
                        bytes, cancellation);
                }
            }
        }
        // The picture folder is assigned inside the catalog transaction, so a
        // later failure rolls the assignment back.
        if (imageDirectory is not null)
        {
            await using var assignImages = SyncFirebird.Command(destination,
                destinationTransaction,
                "UPDATE SETUP SET IMAGE_PATH=@path");
            assignImages.Parameters.Add("@path", FbDbType.VarChar).Value = imageDirectory;
            // Exactly one SETUP row must be updated. Zero rows or several rows stop initialization
            // before the commit.
            if (await assignImages.ExecuteNonQueryAsync(cancellation) != 1)
                throw new SyncReviewException(
                    "The new replica picture folder could not be assigned.");
        }
        // This runs after all inserts and in the same transaction, so the counters are raised
        // against the copied rows.
        await FreshReplicaSequences.RaiseCatalogCountersAsync(destination, destinationTransaction,
            tables, cancellation);
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        // With no marker row, one row is inserted. A row still holding 0 is updated only if it is
        // still 0. Either way exactly one row must change.
        await using(var record=SyncFirebird.Command(destination,destinationTransaction,
            localHead is null?"INSERT INTO LOGSERVER(RECNO) VALUES(@head)":"UPDATE LOGSERVER SET RECNO=@head WHERE RECNO=0"))
        {
            // In direct mode after is 0, so RECNO stays 0 and a later run relies on the stamp
            // file.
            record.Parameters.Add("@head",FbDbType.BigInt).Value=after;
            if(await record.ExecuteNonQueryAsync(cancellation)!=1)throw new SyncReviewException("The initial replication position could not be recorded exactly once.");
        }
        await destinationTransaction.CommitAsync(cancellation);
        debugSession.Complete("Committed","","");
        // The stamp is written after the commit and without the caller's token, so a cancellation
        // at this point does not skip it. If the process stops before the stamp, a rerun finds
        // head 0 and no stamp. It then compares again, finds identical rows and inserts nothing.
        await SyncDurableFiles.WriteJsonAsync(stampPath,new BootstrapStamp(1,identity,after,
            DateTimeOffset.UtcNow),CancellationToken.None);
        progress(new SyncClientProgress(after,"Initialized","","",
            $"Initial download completed: {tables.Length} tables and {downloaded} records committed.",tables.Length,tables.Length));
        return after;
    }

    // Client-only repair. There is no LOGSERVER record and no outbound replay.
    // Only the employee table is read from the server catalog.
    internal static async Task<int> ReplaceEmployeeAsync(
        SyncRuntimeConfiguration configuration,
        Action<SyncClientProgress> progress,CancellationToken cancellation)
    {
        // Returns the number of server EMPLOYEE rows. The read transaction is rolled back before
        // the separate write transaction opens, so the server lock is not held during the local
        // replacement.
        configuration.Validate();
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        await using var source=SyncFirebird.Connection(configuration,"RDB");
        await source.OpenAsync(cancellation);
        await using var sourceTransaction=CatalogTransaction(source,false,["EMPLOYEE"]);
        var serverColumns=await SyncFirebird.ColumnsAsync(source,sourceTransaction,"EMPLOYEE",cancellation);
        // Computed fields are not writable.
        var columns=serverColumns.Where(x=>!x.Computed).ToArray();
        var rows=await ReadRows(source,sourceTransaction,"EMPLOYEE",columns,cancellation,
            count=>progress(new SyncClientProgress(0,"Downloading","EMPLOYEE","",
                "Downloading employee access from the server.",count,0)));
        var keys=await KeyColumns(source,sourceTransaction,"EMPLOYEE",columns,cancellation,true);
        if(keys.Length==0)keys=SyncCatalogState.ChooseKeys(columns,rows);
        await sourceTransaction.RollbackAsync(cancellation);
        await configuration.Installation.EnsureUnchangedAsync(cancellation);

        await using var destination=SyncFirebird.Connection(configuration,"DB");
        await destination.OpenAsync(cancellation);
        // SEQ is locked because the counters are raised later in this same transaction.
        await using var destinationTransaction=CatalogTransaction(destination,true,["EMPLOYEE","SEQ"]);
        // All local EMPLOYEE rows are deleted with their triggers inactive, then every server row
        // is inserted. A failure before the commit rolls back the deletion too.
        await ResetDestinationTablesAsync(destination,destinationTransaction,["EMPLOYEE"],cancellation);
        // Existing rows are not merged or preserved.
        var writable=(await SyncFirebird.ColumnsAsync(destination,destinationTransaction,"EMPLOYEE",cancellation)).Where(x=>!x.Computed).ToArray();
        var projected=SyncCatalogProjection.Project("EMPLOYEE",columns,writable,keys,rows);
        var extra=projected.Extra.Fields;
        var insertSchema=projected.Schema.Concat(extra.Select(x=>x.Column)).ToArray();
        await InsertRows(destination,destinationTransaction,"EMPLOYEE",insertSchema,
            projected.Rows.Select(row=>row.Concat(extra.Select(x=>x.Parameter.Value)).ToArray()).ToArray(),
            cancellation,count=>progress(new SyncClientProgress(0,"Replacing","EMPLOYEE","",
                "Replacing local employee access with the server records.",count,rows.Count)));
        await FreshReplicaSequences.RaiseCatalogCountersAsync(
            destination,destinationTransaction,["EMPLOYEE"],cancellation);
        await configuration.Installation.EnsureUnchangedAsync(cancellation);
        await destinationTransaction.CommitAsync(cancellation);
        progress(new SyncClientProgress(0,"EmployeeCompleted","EMPLOYEE","",
            $"EMPLOYEE completed: {rows.Count} server records committed locally.",rows.Count,rows.Count));
        return rows.Count;
    }

    /// <summary>
    /// Clears the product initialization tables and every copied table inside the caller's write
    /// transaction, before any staged row is inserted.
    /// </summary>
    private static async Task ReplaceDirectDestinationAsync(
        FbConnection connection, FbTransaction transaction,
        IReadOnlyList<string> tables, Action<SyncClientProgress> progress,
        CancellationToken cancellation)
    {
        // Child tables are reset before their parents to preserve FK direction.
        var reset=InitialCatalogPolicy.ProductInitializationTables.Concat(Enumerable.Reverse(tables)).Distinct(StringComparer.Ordinal).ToArray();
        await ResetDestinationTablesAsync(connection,transaction,reset,cancellation);
        progress(new SyncClientProgress(0,"Replacing","","",
            "Old local catalog and employee access were cleared inside the protected transaction.",0,tables.Count));
    }

    // Disable user triggers per cleared table and re-enable them in the same
    // transaction.
    private static async Task ResetDestinationTablesAsync(
        FbConnection connection, FbTransaction transaction,
        IReadOnlyList<string> reset, CancellationToken cancellation)
    {
        // Only active, non-system triggers attached to a table being cleared are collected. Their
        // names are passed through Identifier before being placed in the ALTER statement.
        var resetSet=reset.ToHashSet(StringComparer.Ordinal);
        var triggers=new List<string>();
        await using(var read=SyncFirebird.Command(connection,transaction,
            "SELECT TRIM(RDB$TRIGGER_NAME),TRIM(RDB$RELATION_NAME) FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND COALESCE(RDB$TRIGGER_INACTIVE,0)=0 AND RDB$RELATION_NAME IS NOT NULL"))
        {
            await using var reader=await read.ExecuteReaderAsync(cancellation);
            while(await reader.ReadAsync(cancellation))
                if(resetSet.Contains(reader.GetString(1)))
                    triggers.Add(SyncFirebird.Identifier(reader.GetString(0)));
        }
        // All triggers are disabled before the first delete and re-enabled only after the last
        // one, so no trigger fires on a cleared row.
        foreach(var trigger in triggers)
        {
            await using var disable=SyncFirebird.Command(connection,transaction,"ALTER TRIGGER "+trigger+" INACTIVE");
            await disable.ExecuteNonQueryAsync(cancellation);
        }
        foreach(var table in reset)
        {
            await using var delete=SyncFirebird.Command(connection,transaction,
                "DELETE FROM "+SyncFirebird.Quote(SyncFirebird.Identifier(table)));
            await delete.ExecuteNonQueryAsync(cancellation);
        }
        foreach(var trigger in triggers)
        {
            await using var enable=SyncFirebird.Command(connection,transaction,"ALTER TRIGGER "+trigger+" ACTIVE");
            await enable.ExecuteNonQueryAsync(cancellation);
        }
    }

    /// <summary>
    /// Opens a read-committed, record-version transaction that waits up to 5 seconds for the table
    /// reservations. Each listed table gets a protected read or write lock, and write transactions
    /// also lock LOGSERVER. ToDictionary throws if a table name appears twice.
    /// </summary>
    private static FbTransaction CatalogTransaction(FbConnection connection,bool write,IEnumerable<string> tables)
    {
        var locks=tables.ToDictionary(x=>x,_=>(write?FbTransactionBehavior.LockWrite:FbTransactionBehavior.LockRead)|
            FbTransactionBehavior.Protected);
        if(write)locks["LOGSERVER"]=FbTransactionBehavior.LockWrite|FbTransactionBehavior.Protected;
        return connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior=(write?FbTransactionBehavior.Write:FbTransactionBehavior.Read)|
                FbTransactionBehavior.ReadCommitted|FbTransactionBehavior.RecVersion|FbTransactionBehavior.Wait,
            WaitTimeout=TimeSpan.FromSeconds(5),
            LockTables=locks
        });
    }

    // A query or connection failure is never mistaken for a missing marker.
    private static async Task<long?> OptionalMarker(FbConnection connection,FbTransaction transaction,CancellationToken cancellation)
    {
        // Returns null only when the table has no row. A NULL value, a negative value or a second
        // row throws instead of being treated as uninitialized.
        await using var command=SyncFirebird.Command(connection,transaction,"SELECT RECNO FROM LOGSERVER");
        await using var reader=await command.ExecuteReaderAsync(cancellation);
        if(!await reader.ReadAsync(cancellation))return null;
        if(reader.IsDBNull(0))throw new SyncReviewException("The local replication position is NULL.");
        var value=Convert.ToInt64(reader.GetValue(0),CultureInfo.InvariantCulture);
        if(value<0||await reader.ReadAsync(cancellation))
            throw new SyncReviewException("The local replication position must contain exactly one nonnegative value.");
        return value;
    }

    /// <summary>
    /// Reads the segments of active unique indexes, ordered by index name and then by position.
    /// Only the first index by name is used: reading stops at the first row of the next index.
    /// </summary>
    internal static async Task<string[]> KeyColumns(FbConnection connection,FbTransaction transaction,string table,IReadOnlyList<SyncColumn> columns,CancellationToken cancellation,bool declaredOnly=false)
    {
        await using var command=SyncFirebird.Command(connection,transaction,
            "SELECT TRIM(i.RDB$INDEX_NAME),TRIM(s.RDB$FIELD_NAME)\nFROM RDB$INDICES i JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=i.RDB$INDEX_NAME\nWHERE i.RDB$RELATION_NAME=@table AND i.RDB$UNIQUE_FLAG=1 AND COALESCE(i.RDB$INDEX_INACTIVE,0)=0\nORDER BY i.RDB$INDEX_NAME,s.RDB$FIELD_POSITION");
        command.Parameters.Add("@table",FbDbType.VarChar,63).Value=table;
        await using var reader=await command.ExecuteReaderAsync(cancellation);
        var result=new List<string>();string? selected=null;
        while(await reader.ReadAsync(cancellation))
        {
            var name=reader.GetString(0);
            if(selected is not null&&name!=selected)break;selected=name;
            result.Add(SyncFirebird.Identifier(reader.GetString(1)));
        }
        // The chosen index is accepted only if all of its fields are among the given columns. For
        // example, if the first index's only field was filtered out, the next index is not tried.
        // With declaredOnly the result is empty; otherwise the first column is used.
        if(result.Count>0&&result.All(x=>columns.Any(c=>c.Name==x)))return result.ToArray();
        if(declaredOnly)return[];
        if(columns.Count==0)
            throw new SyncReviewException("The initial catalog has no writable fields."){Table=table};
        return [columns[0].Name];
    }
    /// <summary>
    /// Returns true when a row with the same primary key as the prepared insert already exists.
    /// Only key fields are compared. A table without a primary key always gives false.
    /// </summary>
    internal static async Task<bool> IdenticalInsertExists(
        FbConnection connection,FbTransaction transaction,string table,
        IReadOnlyList<SyncColumn> schema,FbCommand insert,CancellationToken cancellation)
    {
        // Resumption cannot trust a local count or blindly duplicate a
        // primary-key row. Only an identical existing key may be accepted.
        var keyNames=await SyncInsertIdentity.PrimaryKey(connection,transaction,table,cancellation);
        if(keyNames.Length==0)return false;
        await using var command=SyncFirebird.Command(connection,transaction,"");
        var terms=new List<string>();
        foreach(var name in keyNames)
        {
            // Key values are matched by SourceColumn. SingleOrDefault throws if two parameters
            // share the same source column.
            var value=insert.Parameters.Cast<FbParameter>()
                .SingleOrDefault(p=>p.SourceColumn==name);
            // A missing key is never turned into a guess.
            if(value is null)throw new SyncReviewException("Operation ignored: an INSERT primary key is missing."){Table=table,Field=name};
            var parameter=value;
            // Type, size, precision and scale are copied onto a fresh parameter so the key value
            // is bound the same way as in the insert.
            var copy=new FbParameter("@k"+terms.Count,parameter.FbDbType)
            { Value=parameter.Value,Size=parameter.Size,
                Precision=parameter.Precision,Scale=parameter.Scale };
            command.Parameters.Add(copy);
            // IS NOT DISTINCT FROM lets a NULL key value match a stored NULL.
            terms.Add($"{SyncFirebird.Quote(name)} IS NOT DISTINCT FROM {copy.ParameterName}");
        }
        command.CommandText="SELECT FIRST 1 1 FROM "+SyncFirebird.Quote(table)
            +" WHERE "+string.Join(" AND ",terms);
        return await command.ExecuteScalarAsync(cancellation) is not null;
    }

    /// <summary>
    /// Reads every row with the columns in the given order and fails rather than return part of a
    /// table. Progress is reported every 250 rows and once more at the end.
    /// </summary>
    internal static async Task<IReadOnlyList<object[]>> ReadRows(FbConnection connection,FbTransaction transaction,string table,IReadOnlyList<SyncColumn> columns,CancellationToken cancellation,Action<int>? report=null)
    {
        await using var command=SyncFirebird.Command(connection,transaction,"SELECT "+string.Join(",",columns.Select(x=>SyncFirebird.Quote(x.Name)))+" FROM "+SyncFirebird.Quote(table));
        await using var reader=await command.ExecuteReaderAsync(cancellation);
        var rows=new List<object[]>();var estimate=0L;
        while(await reader.ReadAsync(cancellation))
        {
            var row=new object[columns.Count];
            for(var i=0;i<row.Length;i++)
            {
                var value=reader.GetValue(i);
                // An oversized value fails loudly instead of producing a
                // partial table.
                if(value is byte[] binary&&binary.Length>8388608)
                    throw new SyncReviewException("An initial catalog value is too large."){Table=table,Field=columns[i].Name};
                // Trailing spaces are removed only from type 14, which ParameterType binds as
                // Char.
                row[i]=value is string text&&columns[i].Type==14?text.TrimEnd():value;
                // Each value costs 32 plus 2 per string character, its byte length, or 16
                // otherwise. For example, a row holding "ABC" and one integer adds 38 + 48 = 86.
                estimate+=32+(value as string is {} stringValue?stringValue.Length*2L:
                    value as byte[] is {} raw?raw.Length:16);
            }
            // Both limits are checked before adding the row, so at most 100,000 rows are returned.
            if(rows.Count>=100_000||estimate>96L*1024*1024)
                throw new SyncReviewException("The initial catalog exceeds the bounded automatic copy size. Prepare a verified replica snapshot."){Table=table};
            rows.Add(row);
            if(rows.Count%250==0)report?.Invoke(rows.Count);
        }
        report?.Invoke(rows.Count);
        return rows;
    }

    /// <summary>
    /// Returns the table's row count, rejecting any count above 100,000 with the same bounded-size
    /// review error.
    /// </summary>
    private static async Task<int> CountRows(FbConnection connection,FbTransaction transaction,string table,CancellationToken cancellation)
    {
        await using var command=SyncFirebird.Command(connection,transaction,"SELECT COUNT(*) FROM "+SyncFirebird.Quote(table));
        var total=Convert.ToInt64(await command.ExecuteScalarAsync(cancellation),CultureInfo.InvariantCulture);
        if(total is<0 or>100_000)throw new SyncReviewException("The initial catalog exceeds the bounded automatic copy size. Prepare a verified replica snapshot."){Table=table};
        return (int)total;
    }

    /// <summary>
    /// Prepares one parameterized INSERT and executes it per row. Row values are assigned by
    /// position, so every row must match the column order and count. Each execution must affect
    /// exactly one row, and empty input reports 0 without preparing.
    /// </summary>
    private static async Task<int> InsertRows(FbConnection connection,FbTransaction transaction,string table,IReadOnlyList<SyncColumn> columns,IReadOnlyList<object[]> rows,CancellationToken cancellation,Action<int>? report=null)
    {
        if(rows.Count==0){report?.Invoke(0);return 0;}
        await using var command=SyncFirebird.Command(connection,transaction,"INSERT INTO "+SyncFirebird.Quote(table)+" ("+string.Join(",",columns.Select(x=>SyncFirebird.Quote(x.Name)))+") VALUES ("+string.Join(",",columns.Select((_,i)=>"@v"+i))+")");
        for(var i=0;i<columns.Count;i++)
        {
            var column=columns[i];var type=ParameterType(column);var parameter=new FbParameter("@v"+i,type);
            if(type is FbDbType.Char or FbDbType.VarChar)parameter.Size=column.Length;
            // A precision of 0 is replaced by 18. Scale is taken from the column as it is.
            if(type==FbDbType.Decimal){parameter.Precision=(byte)(column.Precision>0?column.Precision:18);parameter.Scale=(byte)column.Scale;}
            command.Parameters.Add(parameter);
        }
        await command.PrepareAsync(cancellation);
        var copied=0;
        foreach(var row in rows)
        {
            cancellation.ThrowIfCancellationRequested();
            for(var i=0;i<row.Length;i++)command.Parameters[i].Value=row[i];
            if(await command.ExecuteNonQueryAsync(cancellation)!=1)throw new SyncReviewException("An initial catalog row was not inserted exactly once."){Table=table};
            if(++copied%250==0)report?.Invoke(copied);
        }
        report?.Invoke(copied);return copied;
    }

    /// <summary>
    /// Types 7, 8 and 16 bind as SmallInt, Integer and BigInt only with scale 0 and subtype 0;
    /// otherwise they bind as Decimal. Type 261 is Text for subtype 1 and Binary for any other
    /// subtype. Any other code stops the copy with a review error naming the field.
    /// </summary>
    private static FbDbType ParameterType(SyncColumn column)=>column.Type switch
    {
        7 when column.Scale==0&&column.Subtype==0=>FbDbType.SmallInt,
        8 when column.Scale==0&&column.Subtype==0=>FbDbType.Integer,
        16 when column.Scale==0&&column.Subtype==0=>FbDbType.BigInt,
        7 or 8 or 16=>FbDbType.Decimal,
        10=>FbDbType.Float,27=>FbDbType.Double,12=>FbDbType.Date,13=>FbDbType.Time,35=>FbDbType.TimeStamp,
        14=>FbDbType.Char,37=>FbDbType.VarChar,23=>FbDbType.Boolean,
        261=>column.Subtype==1?FbDbType.Text:FbDbType.Binary,
        _=>throw new SyncReviewException("An initial catalog field type is not supported."){Field=column.Name}
    };
}
