/*
 * Builds the three Firebird databases DB, DBSALE and LOGSERVER from a bundle's template directory
 * and seeds the main one. ValidateAsync checks the manifest, file hashes, schema scripts and
 * catalog.json before BuildAsync creates any file. BuildAsync then creates each database not
 * already present, runs its schema script one statement at a time, and fills the main database
 * inside one transaction. Depending on request.Mode and request.SeedMode, seeding is either a
 * catalog import or a minimal set of default rows, followed by the owner, stations, SETUP paths
 * and the SEQ row. Checks then confirm that product-related tables hold consistent starting rows
 * and that every other table is empty. Private helpers read column metadata from Firebird system
 * tables and build typed, parameterized INSERT commands from it.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace OblaRo.Provision;

public sealed class TemplateDatabaseBuilder : ITemplateDatabaseBuilder
{
    /// <summary>
    /// Shared by manifest and catalog parsing; case-insensitive matching lets JSON keys such as
    /// "files" bind to the record properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Order matters: BuildAsync pairs indexes 0, 1 and 2 with the main, sales and log database
    /// paths, and each name prefixes its "&lt;name&gt;.schema.sql" template.
    /// </summary>
    private static readonly string[] SchemaNames = ["DB", "DBSALE", "LOGSERVER"];
    /// <summary>
    /// Ordinal set of table names that catalog.json must contain exactly; it also decides which
    /// tables AssertNoTransactions lets keep rows and which triggers ImportCatalog pauses.
    /// </summary>
    private static readonly HashSet<string> SeedTables =
        new(InitialDataPolicy.Tables, StringComparer.Ordinal);

    private sealed record TemplateFile(string Name, string Sha256);
    private sealed record TemplateManifest(int Version, TemplateFile[] Files);
    private sealed record SeedColumn(string Name, string Type);
    /// <summary>
    /// Rows are positional: element i of each row belongs to Columns[i], and ValidateAsync rejects
    /// rows whose length differs from the column count.
    /// </summary>
    private sealed record SeedTable(string Name, SeedColumn[] Columns, JsonElement[][] Rows);
    private sealed record SeedData(int Version, SeedTable[] Tables);
    /// <summary>
    /// One table column as read by Columns from RDB$RELATION_FIELDS and RDB$FIELDS; Type holds the
    /// raw RDB$FIELD_TYPE code that InsertDefaults and CreateInsertCommand switch on.
    /// </summary>
    private sealed record Column(
        string Name,
        int Type,
        int Subtype,
        int Scale,
        bool Computed,
        bool Required,
        bool HasDefault);

    /// <summary>
    /// Fails with InvalidTemplate on the first problem and opens no database connection of its own;
    /// BuildAsync calls it first, so a bad bundle is rejected before any Firebird file exists.
    /// </summary>
    public async Task ValidateAsync(ProvisionRequest request, CancellationToken cancellation = default)
    {
        var templates = Path.Combine(request.BundleDirectory, "templates");
        ProvisionValidation.AssertNoReparse(templates);
        var manifest = JsonSerializer.Deserialize<TemplateManifest>(
            await File.ReadAllTextAsync(Path.Combine(templates, "manifest.json"), cancellation), Json);
        // Exactly four entries are required, matching the four names in the expected set below.
        if (manifest is null || manifest.Version != 1 || manifest.Files is null ||
            manifest.Files.Length != 4)
        {
            throw InvalidTemplate();
        }

        // Names are removed as they are seen, so a duplicate entry fails its second Remove; with
        // four entries and four names, getting through the loop means each file appeared exactly
        // once. Example: if DB.schema.sql is listed twice, the second Remove returns false and
        // validation fails.
        var expected = SchemaNames.Select(x => x + ".schema.sql")
            .Append("catalog.json")
            .ToHashSet(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            // The digest must be exactly 64 hex digits in either case; a null digest is matched as
            // an empty string and fails.
            if (!expected.Remove(file.Name) || !Regex.IsMatch(file.Sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z"))
                throw InvalidTemplate();
            var path = Path.Combine(templates, file.Name);
            ProvisionValidation.AssertNoReparse(path);
            await using var stream = File.OpenRead(path);
            // Convert.ToHexString produces uppercase, so the comparison ignores case in order to
            // accept lowercase digests from the manifest.
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation))
                .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw InvalidTemplate();
            }
        }

        // Parse all authored scripts before allowing bootstrap to continue.
        foreach (var db in SchemaNames)
        {
            var sql = await File.ReadAllTextAsync(Path.Combine(templates, db + ".schema.sql"), cancellation);
            // Scripts that mention external data sources, database creation, a CONNECT followed by
            // a quote, or the listed file functions are refused before parsing.
            if (Regex.IsMatch(sql,
                "\\b(?:ON\\s+EXTERNAL\\s+DATA\\s+SOURCE|CREATE\\s+DATABASE|CONNECT\\s+['\"']|FILE_CREATE|FILE_WRITE)\\b",
                RegexOptions.IgnoreCase)) throw InvalidTemplate();
            var script = new FbScript(sql);
            script.Parse();
            // A script that parses to no statements is treated as invalid.
            if (script.Results.Count == 0) throw InvalidTemplate();
        }

        var catalog = await ReadCatalog(templates, cancellation);
        // SetEquals ignores duplicates, so the distinct count is compared as well: a catalog that
        // lists one table twice passes SetEquals but has fewer distinct names than entries, and
        // fails.
        if (!SeedTables.SetEquals(catalog.Tables.Select(x => x.Name)) ||
            catalog.Tables.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != catalog.Tables.Length)
            throw InvalidTemplate();
        foreach (var table in catalog.Tables)
        {
            // Column names must be unique uppercase identifiers because ImportCatalog quotes them
            // into an INSERT, and every row needs one value per column. Column type strings are
            // not checked here; ImportCatalog's conversion deals with them.
            if (!SeedTables.Contains(table.Name) || table.Columns.Length == 0 ||
                table.Columns.Select(x => x.Name).Distinct(StringComparer.Ordinal).Count() != table.Columns.Length ||
                table.Columns.Any(x => !Identifier(x.Name)) ||
                table.Rows.Any(x => x.Length != table.Columns.Length))
            {
                throw InvalidTemplate();
            }
        }
        // A register provisioned from catalogs also has its remote source validated; the photo
        // library is validated in every mode.
        if (request.Mode == "Register" && request.SeedMode == "Catalogs")
            await InitialReplica.ValidateRemoteAsync(request, cancellation);
        await PhotoLibrary.ValidateAsync(request, cancellation);
    }

    /// <summary>
    /// No main-database seed row is committed until the final CommitAsync, so an exception before
    /// that point leaves those inserts uncommitted. Databases created earlier in the loop still
    /// remain on disk.
    /// </summary>
    public async Task BuildAsync(ProvisionRequest request, ProvisionPaths paths, CancellationToken cancellation = default)
    {
        ProvisionProgress.Report("Templates", null, 0, 0);
        // Validate before creating or appending to any Firebird file.
        await ValidateAsync(request, cancellation);
        var targets = new[] { paths.MainDatabase, paths.SalesDatabase, paths.LogDatabase };
        for (var file = 0; file < targets.Length; file++)
        {
            // Databases listed as existing are left untouched; any other target must not exist
            // yet.
            if (paths.ExistingDatabaseNames.Contains(Path.GetFileName(targets[file]))) continue;
            ProvisionValidation.AssertMissing(targets[file]);
            var target = ConnectionString(request, targets[file]);
            var name = SchemaNames[file];
            ProvisionProgress.Report("DatabaseCreate", name, 0, 0);
            // Creates the file with 8192-byte pages, forced writes on, and no overwrite of an
            // existing file.
            await FbConnection.CreateDatabaseAsync(target, 8192, true, false, cancellation);
            await using var db = new FbConnection(target);
            await db.OpenAsync(cancellation);
            // The ISQL tokenizer handles terminators, comments, and quoting so that each
            // statement can be executed one at a time.
            var schema = await File.ReadAllTextAsync(
                Path.Combine(request.BundleDirectory, "templates", name + ".schema.sql"), cancellation);
            var script = new FbScript(schema);
            script.Parse();
            var statementNumber = 0;
            ProvisionProgress.Report("Schema", name, 0, script.Results.Count);
            foreach (var item in script.Results)
            {
                statementNumber++;
                var text = item.Text.Trim();
                // ISQL client directives are skipped: the dialect comes from the connection
                // string, and each statement gets its own commit below.
                if (Regex.IsMatch(text, "\\A(?:SET\\s+SQL\\s+DIALECT|SET\\s+TERM|SET\\s+AUTODDL|COMMIT|QUIT|EXIT)\\b",
                    RegexOptions.IgnoreCase)) continue;
                // Each statement runs and commits in its own transaction, so objects created by
                // earlier statements are in place for later ones.
                await using var transaction = db.BeginTransaction();
                await using var command = new FbCommand(text, db, transaction) { CommandTimeout = 60 };
                try { await command.ExecuteNonQueryAsync(cancellation); }
                catch (FbException exception)
                {
                    // The step number counts from 1 over all parsed statements, including skipped
                    // directives, so it matches the statement's position in the script.
                    throw new ProvisionException("SchemaCreationFailed",
                        $"The new {name} schema could not be created (step {statementNumber}, code {exception.ErrorCode}).");
                }
                await transaction.CommitAsync(cancellation);
                // Progress is reported every 20 statements and once more after the loop with the
                // full count.
                if (statementNumber % 20 == 0)
                {
                    ProvisionProgress.Report("Schema", name, statementNumber, script.Results.Count);
                }
            }
            ProvisionProgress.Report("Schema", name, script.Results.Count, script.Results.Count);
        }
        // When the main database already existed it is not seeded again; only the photos step
        // runs.
        if (paths.ExistingDatabaseNames.Contains(Path.GetFileName(paths.MainDatabase)))
        {
            await PhotoLibrary.SeedPhotosAsync(request, paths, cancellation);
            return;
        }
        await using var main = new FbConnection(ConnectionString(request, paths.MainDatabase));
        await main.OpenAsync(cancellation);
        // One transaction holds all seeding, the SEQ row and the validation queries, and it is
        // committed only after AssertNoTransactions passes.
        await using var seed = main.BeginTransaction();
        // Only server installations write company, owner, stations and SETUP paths; other modes go
        // straight to the counters and validation.
        if (request.Mode == "Server")
        {
            if (request.SeedMode == "Catalogs") await ImportCatalog(main, seed, request, cancellation);
            else await SeedMinimal(main, seed, request, cancellation);
            ProvisionProgress.Report("OwnerSettings", null, 0, 0);
            await SeedOwner(main, seed, request, cancellation);
            // SeedMinimal already wrote DESCRIP; this update additionally requires that exactly
            // one COMPANY row with ID 1 exists, otherwise InvalidTemplate.
            if (request.SeedMode == "Minimal")
            {
                await using var company = new FbCommand("UPDATE COMPANY SET DESCRIP=@name WHERE ID=1", main, seed);
                company.Parameters.AddWithValue("@name", request.StoreName);
                if (await company.ExecuteNonQueryAsync(cancellation) != 1) throw InvalidTemplate();
            }
            // A catalog import may leave PWDPOS empty, so a row with ID 1 is added only when the
            // table has no rows.
            if (await Count(main, seed, "PWDPOS", cancellation) == 0)
                await InsertDefaults(main, seed, "PWDPOS", new() { ["ID"] = 1 }, cancellation);
            await EnsureStation(main, seed, 0, cancellation);
            // Station 0 is always ensured as the server record, and a non-positive requested
            // station falls back to 1. For example, Station 7 yields records 0 and 7, and Station
            // 0 yields 0 and 1.
            await EnsureStation(main, seed, request.Station > 0 ? request.Station : 1, cancellation);
            // There is no WHERE clause, so every SETUP row is updated; the catalog path has
            // already required exactly one SETUP row.
            await using var setup = new FbCommand(
                "UPDATE SETUP SET IMAGE_PATH=@photos,IMAGE_PATH_LOCAL=@photos,IMAGE_PATH_HOST=@photos,PATH_DBSALE=@sales",
                main, seed);
            setup.Parameters.AddWithValue("@photos", Path.Combine(request.InstallationDirectory, "JPG"));
            setup.Parameters.AddWithValue("@sales", Path.Combine(request.InstallationDirectory, "DAT", "datasale.fdb"));
            await setup.ExecuteNonQueryAsync(cancellation);
            // The JPG folder is created beside the main database file, while SETUP stores the JPG
            // path under the installation directory.
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(paths.MainDatabase)!, "JPG"));
        }
        ProvisionProgress.Report("Counters", null, 0, 0);
        await SeedSequence(main, seed, cancellation);
        ProvisionProgress.Report("Validation", null, 0, 0);
        // Runs inside the seed transaction, so it sees the uncommitted rows inserted above.
        await AssertNoTransactions(main, seed, cancellation);
        ProvisionProgress.Report("CatalogCommit", null, 0, 0);
        await seed.CommitAsync(cancellation);
        await PhotoLibrary.SeedPhotosAsync(request, paths, cancellation);
    }

    /// <summary>
    /// Connects over loopback to request.LocalPort with pooling off; NoDatabaseTriggers keeps
    /// database-level triggers from firing on these connections.
    /// </summary>
    public static string ConnectionString(ProvisionRequest request, string database) =>
        new FbConnectionStringBuilder
        {
            DataSource = "127.0.0.1",
            Port = request.LocalPort,
            Database = database,
            UserID = request.User,
            Password = request.Password,
            Charset = "UTF8",
            Dialect = 3,
            Pooling = false,
            ConnectionTimeout = 15,
            NoDatabaseTriggers = true
        }.ConnectionString;

    private static async Task<SeedData> ReadCatalog(string directory, CancellationToken cancellation)
    {
        await using var stream = File.OpenRead(Path.Combine(directory, "catalog.json"));
        // Accepts files from 1 byte up to 128 MiB (134,217,728 bytes) before deserializing.
        if (stream.Length <= 0 || stream.Length > 128 * 1024 * 1024) throw InvalidTemplate();
        var value = await JsonSerializer.DeserializeAsync<SeedData>(stream, Json, cancellation);
        // Only the envelope is checked here; ValidateAsync checks the table and column content.
        if (value is null || value.Version != 1 || value.Tables is null) throw InvalidTemplate();
        return value;
    }
    /// <summary>
    /// Copies catalog.json rows into the main database within the caller's transaction. Triggers on
    /// seed tables, other than the product initializer, are paused during the copy and reactivated
    /// afterwards.
    /// </summary>
    private static async Task ImportCatalog(FbConnection db, FbTransaction tx,
        ProvisionRequest request, CancellationToken ct)
    {
        ProvisionProgress.Report("Catalog", null, 0, 0);
        var data = await ReadCatalog(Path.Combine(request.BundleDirectory, "templates"), ct);
        var coreTables = new List<string>();
        var productInitializerPresent = false;
        // Lists active user triggers with their tables; both columns are trimmed so they compare
        // exactly against the policy sets and pass Quote without padding.
        await using (var foreign = new FbCommand("""
            SELECT TRIM(RDB$TRIGGER_NAME),TRIM(RDB$RELATION_NAME) FROM RDB$TRIGGERS
            WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND COALESCE(RDB$TRIGGER_INACTIVE,0)=0
        """, db, tx))
        await using (var triggers = await foreign.ExecuteReaderAsync(ct))
        {
            while (await triggers.ReadAsync(ct))
            {
                // Triggers with no table name are skipped.
                if (triggers.IsDBNull(1)) continue;
                var name = triggers.GetString(0);
                var table = triggers.GetString(1);
                // The product initializer stays active during the copy, while other triggers on
                // seed tables are collected to be paused.
                if (InitialDataPolicy.IsProductInitializer(name, table))
                    productInitializerPresent = true;
                else if (SeedTables.Contains(table)) coreTables.Add(name);
            }
        }
        // A starting catalog containing products must supply its active initializer trigger.
        if (data.Tables.Any(table => table.Name == "ITEMS" && table.Rows.Length > 0) &&
            !productInitializerPresent)
        {
            throw new ProvisionException("ProductInitializationMissing",
                "The starting database is missing its active product initializer.");
        }
        // The pause runs inside the seed transaction and is reversed by the reactivation loop at
        // the end of this method.
        foreach (var name in coreTables)
        {
            await using var disable = new FbCommand("ALTER TRIGGER " + Quote(name) + " INACTIVE", db, tx);
            await disable.ExecuteNonQueryAsync(ct);
        }
        foreach (var table in data.Tables)
        {
            // EMPLOYEE rows are never imported; SeedOwner adds the administrator afterwards.
            if (table.Name == "EMPLOYEE") continue;
            // Parameter types come from the live schema rather than from the catalog's type
            // strings.
            var columns = await Columns(db, tx, table.Name, ct);
            await using var insert = CreateInsertCommand(db, tx, table.Name, columns,
                table.Columns.Select(x => x.Name).ToArray());
            var copied = 0;
            ProvisionProgress.Report("Catalog", table.Name, 0, table.Rows.Length);
            foreach (var sourceRow in table.Rows)
            {
                // Parameter i was created for catalog column i, so values are assigned by
                // position.
                for (var i = 0; i < table.Columns.Length; i++)
                {
                    var meta = table.Columns[i];
                    var json = sourceRow[i];
                    var parameter = insert.Parameters[i];
                    // JSON null becomes DBNull for any type. Binary values are Base64; dates,
                    // timestamps and times are parsed with invariant culture; all other values
                    // follow the JSON kind, with numbers read as decimal. An array or object value
                    // throws InvalidTemplate.
                    if (json.ValueKind == JsonValueKind.Null) parameter.Value = DBNull.Value;
                    else parameter.Value = meta.Type switch
                    {
                        "binary" => Convert.FromBase64String(json.GetString()!),
                        "date" or "timestamp" => DateTime.Parse(json.GetString()!,
                            System.Globalization.CultureInfo.InvariantCulture),
                        "time" => TimeSpan.Parse(json.GetString()!,
                            System.Globalization.CultureInfo.InvariantCulture),
                        _ => json.ValueKind switch
                        {
                            JsonValueKind.String => json.GetString()!,
                            JsonValueKind.Number => json.GetDecimal(),
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            _ => throw InvalidTemplate()
                        }
                    };
                }
                await insert.ExecuteNonQueryAsync(ct);
                copied++;
                // Progress is reported every 100 rows and at the last row; a table with no rows
                // reports only the initial 0.
                if (copied % 100 == 0 || copied == table.Rows.Length)
                    ProvisionProgress.Report("Catalog", table.Name, copied, table.Rows.Length);
            }
        }
        // After the copy, each of these tables must hold exactly one row.
        foreach (var required in new[] { "SETUP", "COMPANY", "TAXTABLE" })
            if (await Count(db, tx, required, ct) != 1) throw InvalidTemplate();
        foreach (var name in coreTables)
        {
            await using var enable = new FbCommand("ALTER TRIGGER " + Quote(name) + " ACTIVE", db, tx);
            await enable.ExecuteNonQueryAsync(ct);
        }
    }
    /// <summary>
    /// Fills the four base tables with rows whose ID is 1; InsertDefaults supplies zero, empty text
    /// or null for the other columns.
    /// </summary>
    private static async Task SeedMinimal(FbConnection db, FbTransaction tx, ProvisionRequest request, CancellationToken ct)
    {
        await InsertDefaults(db, tx, "COMPANY", new() { ["ID"] = 1, ["DESCRIP"] = request.StoreName, ["ENABLED"] = 1 }, ct);
        await InsertDefaults(db, tx, "SETUP", new() { ["ID"] = 1, ["FONTZISE"] = 10, ["TENDER"] = 1 }, ct);
        await InsertDefaults(db, tx, "TAXTABLE", new() { ["ID"] = 1, ["NAMETAX1"] = "TAX 1", ["NAMETAX2"] = "TAX 2" }, ct);
        await InsertDefaults(db, tx, "PWDPOS", new() { ["ID"] = 1 }, ct);
    }
    private static async Task SeedOwner(FbConnection db, FbTransaction tx, ProvisionRequest request, CancellationToken ct)
    {
        // Compute the next ID in-transaction so re-running never attempts to insert ID=0.
        await using var next = new FbCommand("SELECT COALESCE(MAX(ID),0)+1 FROM EMPLOYEE", db, tx);
        // An empty EMPLOYEE table gives ID 1; existing IDs 1 and 4 give 5.
        var employeeId = Convert.ToInt32(await next.ExecuteScalarAsync(ct));
        await InsertDefaults(db, tx, "EMPLOYEE", new()
        {
            ["ID"] = employeeId, ["DESCRIP"] = request.AdminName, ["PWD"] = request.AdminPin,
            ["POS"] = 1, ["BACKOFFICE"] = 1, ["OCCUPATION"] = 1
        }, ct);
    }
    /// <summary>
    /// Inserts a STATION row for the given ID only when none exists. Station 0 is named Server and
    /// any other station is named Register with two digits, so 3 becomes "Register 03".
    /// </summary>
    private static async Task EnsureStation(FbConnection db, FbTransaction tx, int station, CancellationToken ct)
    {
        // Server and the requested terminal id are distinct records in a catalog installation.
        await using var count = new FbCommand("SELECT COUNT(*) FROM STATION WHERE ID=@id", db, tx);
        count.Parameters.AddWithValue("@id", station);
        if (Convert.ToInt32(await count.ExecuteScalarAsync(ct)) == 0)
            await InsertDefaults(db, tx, "STATION", new()
            {
                ["ID"] = station,
                ["DESCRIP"] = station == 0 ? "Server" : $"Register {station:00}",
                ["PRICEDEF"] = 1
            }, ct);
    }
    /// <summary>
    /// Writes the single SEQ row; SEQ must be empty beforehand, otherwise InvalidTemplate.
    /// </summary>
    private static async Task SeedSequence(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        if (await Count(db, tx, "SEQ", ct) != 0) throw InvalidTemplate();
        var cols = await Columns(db, tx, "SEQ", ct);
        var values = new Dictionary<string, object?>();
        // Each non-computed SEQ column starts at 0. If a table with the same name as the column
        // has an ID column of type 7, 8 or 16, the column takes that table's MAX(ID) instead.
        // Example: a column named after a table whose IDs reach 250 stores 250, while a column
        // with no matching table stays 0.
        foreach (var c in cols.Where(c => !c.Computed))
        {
            values[c.Name] = 0;
            // POS uses one SEQ row for every registered numeric generator, not merely SEQ's
            // own ID field. Preserve current catalog IDs for relational transaction numbers.
            if ((await Columns(db, tx, c.Name, ct)).Any(x => x.Name == "ID" && x.Type is 7 or 8 or 16))
            {
                await using var max = new FbCommand("SELECT COALESCE(MAX(ID),0) FROM " + Quote(c.Name), db, tx);
                values[c.Name] = await max.ExecuteScalarAsync(ct);
            }
        }
        await Insert(db, tx, "SEQ", cols, values, ct);
    }

    /// <summary>
    /// Lists user tables that are not views, checks the product-related rows, then requires every
    /// remaining table to be empty.
    /// </summary>
    private static async Task AssertNoTransactions(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        var names = new List<string>();
        await using (var tables = new FbCommand("""
            SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS
            WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$VIEW_BLR IS NULL
        """, db, tx))
        await using (var reader = await tables.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
        }
        await AssertInitialProductRows(db, tx, names, ct);
        // The replica/product catalog is intentionally retained and synchronized; every other
        // initialized table must remain empty so Firebird storage is genuinely disposable.
        var emptyTables = names.Where(name => !SeedTables.Contains(name) &&
            !InitialDataPolicy.ProductInitializationTables.Contains(name) &&
            name is not ("EMPLOYEE" or "PWDPOS" or "SEQ")).ToArray();
        var checkedTables = 0;
        ProvisionProgress.Report("Validation", null, 0, emptyTables.Length);
        foreach (var table in emptyTables)
        {
            // FIRST 1 stops at the first row, so a non-null scalar means the table has data.
            await using var command = new FbCommand("SELECT FIRST 1 1 FROM " + Quote(table), db, tx);
            command.CommandTimeout = 60;
            if (await command.ExecuteScalarAsync(ct) != null)
                throw new ProvisionException("NonemptyTemplate", "The starting databases contain operational records.");
            ProvisionProgress.Report("Validation", null, ++checkedTables, emptyTables.Length);
        }
    }

    // Every product must have exactly one related row in each initialization table, with zero totals.
    private static async Task AssertInitialProductRows(FbConnection db, FbTransaction tx,
        List<string> tables, CancellationToken ct)
    {
        // Each initialization table must hold exactly as many rows as ITEMS.
        await using var productCount = new FbCommand("SELECT COUNT(*) FROM " + Quote("ITEMS"), db, tx);
        var products = Convert.ToInt32(await productCount.ExecuteScalarAsync(ct));
        foreach (var table in InitialDataPolicy.ProductInitializationTables)
        {
            ProvisionProgress.Report("Validation", table, 0, 3);
            // A missing initialization table is accepted only when there are no products.
            if (!tables.Contains(table))
            {
                if (products == 0) continue;
                throw InvalidTemplate();
            }
            await using (var count = new FbCommand("SELECT COUNT(*) FROM " + Quote(table), db, tx))
            {
                if (Convert.ToInt32(await count.ExecuteScalarAsync(ct)) != products)
                    throw InvalidProductRows();
            }
            ProvisionProgress.Report("Validation", table, 1, 3);
            // With zero products, the count check above has already shown that the table is empty.
            if (products == 0) continue;
            // ITEMS_AUDITPRICE links to products through ID_ITEMS; the other tables link through
            // ID.
            var itemColumn = table == "ITEMS_AUDITPRICE" ? "ID_ITEMS" : "ID";
            // Returns any key that occurs more than once or has no ITEMS row. With three products
            // and rows keyed 1, 1 and 2, the row count still matches, but key 1 appears twice and
            // fails.
            await using (var relation = new FbCommand($"""
                SELECT FIRST 1 r.{Quote(itemColumn)} FROM {Quote(table)} r
                LEFT JOIN ITEMS i ON i.ID=r.{Quote(itemColumn)}
                GROUP BY r.{Quote(itemColumn)},i.ID
                HAVING COUNT(*)<>1 OR i.ID IS NULL
            """, db, tx))
            {
                relation.CommandTimeout = 60;
                if (await relation.ExecuteScalarAsync(ct) != null) throw InvalidProductRows();
            }
            ProvisionProgress.Report("Validation", table, 2, 3);
            // ITEMS_AUDITPRICE only needs the one-row-per-product check.
            if (table == "ITEMS_AUDITPRICE")
            {
                ProvisionProgress.Report("Validation", table, 3, 3);
                continue;
            }
            var columns = await Columns(db, tx, table, ct);
            // Numeric non-computed columns must be 0; IS DISTINCT FROM also rejects NULL, which a
            // plain <> comparison would let through.
            var checks = columns
                .Where(c => !c.Computed && c.Name is not "ID" and not "DPTO" and not "SECTION" &&
                    c.Type is 7 or 8 or 10 or 16 or 27)
                .Select(c => "r." + Quote(c.Name) + " IS DISTINCT FROM 0")
                .ToList();
            // Department and section, where present, must match the related product.
            foreach (var owner in new[] { "DPTO", "SECTION" })
            {
                if (columns.Any(c => c.Name == owner))
                    checks.Add("r." + Quote(owner) + " IS DISTINCT FROM i." + Quote(owner));
            }
            // A table with nothing to check ends here, without the final progress report.
            if (checks.Count == 0) continue;
            // Finds any row that has no product or breaks one of the checks joined with OR.
            await using var zero = new FbCommand($"""
                SELECT FIRST 1 r.ID FROM {Quote(table)} r LEFT JOIN ITEMS i ON i.ID=r.ID
                WHERE i.ID IS NULL OR {string.Join(" OR ", checks)}
            """, db, tx);
            zero.CommandTimeout = 60;
            if (await zero.ExecuteScalarAsync(ct) != null) throw InvalidProductRows();
            ProvisionProgress.Report("Validation", table, 3, 3);
        }
    }
    /// <summary>
    /// Error raised for any product-initialization mismatch that AssertInitialProductRows finds.
    /// </summary>
    private static ProvisionException InvalidProductRows() => new("InvalidProductInitialization",
        "Initial products must have one related record each and zero starting balances and totals.");
    /// <summary>
    /// Adds a value to the caller's dictionary for each non-computed column that has no default and
    /// was not supplied, then inserts the row. Numeric codes get 0, CHAR and VARCHAR get an empty
    /// string, a required date or timestamp gets today, a required time gets midnight, and anything
    /// else gets NULL.
    /// </summary>
    private static async Task InsertDefaults(FbConnection db, FbTransaction tx, string table,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        var columns = await Columns(db, tx, table, ct);
        foreach (var column in columns.Where(c => !c.Computed && !c.HasDefault && !values.ContainsKey(c.Name)))
            values[column.Name] = column.Type switch
            {
                7 or 8 or 10 or 16 or 27 => 0,
                14 or 37 => "",
                12 or 35 when column.Required => DateTime.Today,
                13 when column.Required => TimeSpan.Zero,
                261 => DBNull.Value,
                _ => DBNull.Value
            };
        await Insert(db, tx, table, columns, values, ct);
    }
    private static async Task Insert(FbConnection db, FbTransaction tx, string table, Column[] schema,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        // The order of the dictionary keys fixes both the column list and the parameter indexes.
        var fields = values.Keys.ToArray();
        await using var command = CreateInsertCommand(db, tx, table, schema, fields);
        for (var i = 0; i < fields.Length; i++)
            command.Parameters[i].Value = values[fields[i]] ?? DBNull.Value;
        await command.ExecuteNonQueryAsync(ct);
    }
    private static FbCommand CreateInsertCommand(FbConnection db, FbTransaction tx, string table,
        Column[] schema, string[] fields)
    {
        // At least one field is required, and each must name a non-computed column of the table;
        // Quote also applies the identifier check to the table name and every field name.
        if (fields.Length == 0 || fields.Any(x => !schema.Any(s => s.Name == x && !s.Computed))) throw InvalidTemplate();
        // Parameters are named @p0, @p1 and so on in field order, which callers rely on when
        // filling them by index.
        var command = new FbCommand($"INSERT INTO {Quote(table)} ({string.Join(',', fields.Select(Quote))}) VALUES ({string.Join(',', fields.Select((_, i) => "@p" + i))})", db, tx);
        try
        {
            for (var i = 0; i < fields.Length; i++)
            {
                var source = schema.Single(x => x.Name == fields[i]);
                // Maps Firebird field type codes to provider types. A type-16 column with a
                // negative scale becomes Decimal, and a blob becomes Text only for subtype 1. Any
                // other code throws.
                var type = source.Type switch
                {
                    7 => FbDbType.SmallInt,
                    8 => FbDbType.Integer,
                    16 => source.Scale < 0 ? FbDbType.Decimal : FbDbType.BigInt,
                    10 => FbDbType.Float,
                    27 => FbDbType.Double,
                    12 => FbDbType.Date,
                    13 => FbDbType.Time,
                    35 => FbDbType.TimeStamp,
                    261 => source.Subtype == 1 ? FbDbType.Text : FbDbType.Binary,
                    14 => FbDbType.Char,
                    37 => FbDbType.VarChar,
                    _ => throw InvalidTemplate()
                };
                // Each parameter starts as DBNull until the caller sets it.
                command.Parameters.Add("@p" + i, type).Value = DBNull.Value;
            }
            return command;
        }
        catch
        {
            // Disposes the command when a type cannot be mapped, so the caller receives only a
            // fully built command.
            command.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Returns columns in field-position order, and an unknown table yields an empty array. NOT
    /// NULL and defaults count whether they are set on the column or on its domain.
    /// </summary>
    private static async Task<Column[]> Columns(FbConnection db, FbTransaction tx, string table, CancellationToken ct)
    {
        await using var command = new FbCommand("""
            SELECT TRIM(r.RDB$FIELD_NAME),f.RDB$FIELD_TYPE,COALESCE(f.RDB$FIELD_SUB_TYPE,0),
            COALESCE(f.RDB$FIELD_SCALE,0),CASE WHEN f.RDB$COMPUTED_BLR IS NULL THEN 0 ELSE 1 END,
            COALESCE(r.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0),
            CASE WHEN r.RDB$DEFAULT_SOURCE IS NOT NULL OR f.RDB$DEFAULT_SOURCE IS NOT NULL THEN 1 ELSE 0 END
            FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
            WHERE r.RDB$RELATION_NAME=@table ORDER BY r.RDB$FIELD_POSITION
        """, db, tx);
        command.Parameters.AddWithValue("@table", table);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<Column>();
        while (await reader.ReadAsync(ct)) result.Add(new(reader.GetString(0), Convert.ToInt32(reader[1]),
            Convert.ToInt32(reader[2]), Convert.ToInt32(reader[3]), Convert.ToInt32(reader[4]) == 1,
            Convert.ToInt32(reader[5]) == 1, Convert.ToInt32(reader[6]) == 1));
        return result.ToArray();
    }
    private static async Task<int> Count(FbConnection db, FbTransaction tx, string table, CancellationToken ct)
    {
        await using var command = new FbCommand("SELECT COUNT(*) FROM " + Quote(table), db, tx);
        var value = await command.ExecuteScalarAsync(ct);
        return Convert.ToInt32(value);
    }
    /// <summary>
    /// Allows an uppercase letter followed by up to 30 characters from A-Z, digits, _ or $, so at
    /// most 31 characters; lowercase names fail.
    /// </summary>
    private static bool Identifier(string name) =>
        Regex.IsMatch(name, "\\A[A-Z][A-Z0-9_$]{0,30}\\z");
    /// <summary>
    /// Only names that pass Identifier are concatenated into SQL; the double quotes make Firebird
    /// match them exactly as written.
    /// </summary>
    private static string Quote(string name)
    {
        if (!Identifier(name)) throw InvalidTemplate();
        return "\"" + name + "\"";
    }
    /// <summary>
    /// One shared error code and message for any bundle or template inconsistency.
    /// </summary>
    private static ProvisionException InvalidTemplate() =>
        new("InvalidTemplate", "The starting database package is invalid or incomplete.");
}
