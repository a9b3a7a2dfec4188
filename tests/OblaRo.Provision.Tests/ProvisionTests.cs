using System.Diagnostics;
using System.Text.Json;
using OblaRo.Core;

namespace OblaRo.Provision.Tests;

/// <summary>
/// Each test gets its own scratch folder, which is removed when the test is disposed.
/// </summary>
public sealed class ProvisionTests : IDisposable
{
    private readonly Scratch scratch = new();
    public void Dispose() => scratch.Dispose();

    /// <summary>
    /// The expected company name depends on the seed mode, so both seeds must still produce the
    /// three databases and a readable MSI.DAT.
    /// </summary>
    [Theory]
    [InlineData("Minimal", "Corner Store")]
    [InlineData("Catalogs", "Store")]
    public async Task ServerInstallCreatesTheThreeDatabasesAndAnMsiDatThatReadsBack(string seed, string company)
    {
        var request = scratch.Request(seed: seed);
        var paths = scratch.Paths(request);
        var provisioner = new Provisioner(new RunningServer(), new TemplateDatabaseBuilder(), new ScratchCredentials(scratch.Root), new LocalIntegration());

        var result = await provisioner.InstallAsync(request, paths, default);

        Assert.True(result.Success);
        var installation = await MsiInstallation.ReadAsync(result.MsiFile);
        Assert.Equal((1, "ONLINE", true, "P-1"), (installation.Configuration.Station, installation.Configuration.Status,
            installation.Configuration.SocketServer, installation.Configuration.PartnerId));
        // DB, DBSALE and LOGSERVER must resolve to the main, sales and log database files, in that
        // order.
        var targets = FirebirdConnectionPlan.Build(installation.Configuration, request.InstallationDirectory, false)
            .ToDictionary(x => x.Name, x => x.Address);
        Assert.Equal([paths.MainDatabase, paths.SalesDatabase, paths.LogDatabase],
            new[] { "DB", "DBSALE", "LOGSERVER" }.Select(x => targets[x].Database));
        Assert.Equal(company, Scratch.Scalar(targets["DB"], "SELECT DESCRIP FROM COMPANY"));
        // The administrator row keeps its name and PIN as given in the request.
        Assert.Equal("Owner|1234", Scratch.Scalar(targets["DB"], "SELECT DESCRIP || '|' || PWD FROM EMPLOYEE"));
        // Both station rows 0 and 1 must exist, not only the one named in the request.
        Assert.Equal(2, Convert.ToInt32(Scratch.Scalar(targets["DB"], "SELECT COUNT(*) FROM STATION WHERE ID IN (0, 1)")));
        Assert.Equal(1, Convert.ToInt32(Scratch.Scalar(targets["DB"], "SELECT COUNT(*) FROM SEQ")));
        Assert.Equal(0, Convert.ToInt32(Scratch.Scalar(targets["DBSALE"], "SELECT COUNT(*) FROM HEADSALE")));
        Assert.Equal(0, Convert.ToInt32(Scratch.Scalar(targets["LOGSERVER"], "SELECT COUNT(*) FROM LOGSQL")));
        Assert.True(File.Exists(Path.Combine(request.InstallationDirectory, "JPG", "placeholder.png")));
        Assert.True(File.Exists(Path.Combine(request.ProgramDirectory, "installation.json")));
        // A successful install leaves no directory matching .oblaro-new-* behind.
        Assert.Empty(Directory.GetDirectories(request.InstallationDirectory, ".oblaro-new-*"));
    }

    [Fact]
    public async Task RegisterInstallCopiesTheServersCatalogIntoItsLocalDatabase()
    {
        // A register install needs an installed server first, because it copies that server's
        // catalog.
        var server = scratch.Request();
        var serverPaths = scratch.Paths(server);
        await new Provisioner(new RunningServer(), new TemplateDatabaseBuilder(), new ScratchCredentials(scratch.Root), new LocalIntegration())
            .InstallAsync(server, serverPaths, default);
        var register = new ProvisionRequest
        {
            Mode = "Register", SeedMode = "Catalogs", Station = 1, PartnerId = "P-1",
            ProgramDirectory = Path.Combine(scratch.Root, "register-program"), InstallationDirectory = Path.Combine(scratch.Root, "register"),
            ServerHost = "127.0.0.1", ServerPort = Scratch.Port, ServerDatabaseDirectory = Path.GetDirectoryName(serverPaths.MainDatabase)!,
            User = "SYSDBA", Password = Scratch.Password, LocalPort = Scratch.Port, BundleDirectory = Scratch.Bundle
        };

        // The register uses its own credentials folder under the same scratch root.
        var result = await new Provisioner(new RunningServer(), new TemplateDatabaseBuilder(),
            new ScratchCredentials(Path.Combine(scratch.Root, "register-user")), new LocalIntegration()).InstallAsync(register, scratch.Paths(register), default);

        var installation = await MsiInstallation.ReadAsync(result.MsiFile);
        var targets = FirebirdConnectionPlan.Build(installation.Configuration, register.InstallationDirectory, false).ToDictionary(x => x.Name, x => x.Address);
        Assert.Equal("OFFLINE", installation.Configuration.Status);
        // RDB names the server's main database, while DB is the local copy holding the company
        // name copied from the server's catalog.
        Assert.Equal(serverPaths.MainDatabase, targets["RDB"].Database);
        Assert.Equal("Corner Store", Scratch.Scalar(targets["DB"], "SELECT DESCRIP FROM COMPANY"));
    }

    [Fact]
    public async Task FailedInstallLeavesNoDatabasesOrSettingsBehind()
    {
        var request = scratch.Request();
        var paths = scratch.Paths(request);
        // With fail set, the credentials step throws CryptographicException, and the install must
        // undo everything it had already written.
        var provisioner = new Provisioner(new RunningServer(), new TemplateDatabaseBuilder(), new ScratchCredentials(scratch.Root, fail: true), new LocalIntegration());

        await Assert.ThrowsAsync<System.Security.Cryptography.CryptographicException>(() => provisioner.InstallAsync(request, paths, default));

        // No file may remain in the installation directory, not even inside subfolders.
        Assert.Empty(Directory.GetFiles(request.InstallationDirectory, "*", SearchOption.AllDirectories));
        Assert.Empty(Directory.GetDirectories(request.InstallationDirectory, ".oblaro-new-*"));
        Assert.False(File.Exists(Path.Combine(request.ProgramDirectory, "installation.json")));
    }

    [Theory]
    [InlineData("DBSALE.schema.sql", "InvalidTemplate")]
    [InlineData("manifest.json", "InvalidTemplate")]
    [InlineData("photos.zip", "InvalidPhotoLibrary")]
    public async Task BundleFilesMustMatchTheirManifests(string tampered, string code)
    {
        // The templates are copied into a private bundle so that tampering never touches
        // Scratch.Bundle, which other tests read.
        var bundle = Path.Combine(scratch.Root, "bundle");
        Directory.CreateDirectory(Path.Combine(bundle, "templates"));
        foreach (var file in Directory.GetFiles(Path.Combine(Scratch.Bundle, "templates")))
            File.Copy(file, Path.Combine(bundle, "templates", Path.GetFileName(file)));
        var path = Path.Combine(bundle, "templates", tampered);
        // The manifest is edited by swapping one listed name for another, while every other file
        // gets a single appended newline; either change alone must be refused.
        if (tampered == "manifest.json")
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"catalog.json\"", "\"DB.schema.sql\""));
        else
            File.AppendAllText(path, "\n");

        var error = await Assert.ThrowsAsync<ProvisionException>(() =>
            new TemplateDatabaseBuilder().ValidateAsync(scratch.Request(bundle: bundle)));

        Assert.Equal(code, error.Code);
    }

    [Fact]
    public void RegisterMsiWorksOfflineOnLocalCopiesAndNamesTheServerDatabases()
    {
        // SerializeMsi and Parse run without touching any database, so this test needs no running
        // server.
        var request = scratch.Request("Register", station: 4);
        var paths = scratch.Paths(request);

        var configuration = MsiConfiguration.Parse(Provisioner.SerializeMsi(request, paths));
        var targets = FirebirdConnectionPlan.Build(configuration, request.InstallationDirectory, false).ToDictionary(x => x.Name, x => x.Address);

        Assert.Equal((4, "OFFLINE", false), (configuration.Station, configuration.Status, configuration.SocketServer));
        Assert.Equal(new FirebirdAddress("127.0.0.1", Scratch.Port, paths.MainDatabase), targets["DB"]);
        // The server's databases are named DATABLANK.FDB and LOGSERVER.FDB inside
        // ServerDatabaseDirectory.
        Assert.Equal(new FirebirdAddress("backoffice", 3055, Path.Combine(request.ServerDatabaseDirectory, "DATABLANK.FDB")), targets["RDB"]);
        Assert.Equal(new FirebirdAddress("backoffice", 3055, Path.Combine(request.ServerDatabaseDirectory, "LOGSERVER.FDB")), targets["LOGSERVER"]);
    }

    /// <summary>
    /// The rows are empty input, an unknown mode, station 0 for a register, a PIN containing a
    /// letter, and an unknown flag. Every row must end with exit code 1 and the code InvalidInput.
    /// </summary>
    [Theory]
    [InlineData("--preflight", "")]
    [InlineData("--preflight", "{\"Mode\":\"Kiosk\"}")]
    [InlineData("--preflight", "{\"Mode\":\"Register\",\"SeedMode\":\"Minimal\",\"Station\":0,\"User\":\"SYSDBA\",\"Password\":\"secret-pw\"}")]
    [InlineData("--preflight", "{\"Mode\":\"Server\",\"SeedMode\":\"Minimal\",\"Station\":1,\"User\":\"SYSDBA\",\"Password\":\"secret-pw\",\"AdminName\":\"Owner\",\"StoreName\":\"S\",\"AdminPin\":\"12a4\"}")]
    [InlineData("--force", "{\"Mode\":\"Server\"}")]
    public async Task ProgramRefusesBadRequestsWithoutEchoingThem(string argument, string input)
    {
        // The built assembly runs as its own process, so the exit code and stdout tested are the
        // real ones.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(typeof(Provisioner).Assembly.Location);
        start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        await process.StandardInput.WriteAsync(input);
        // Closing stdin ends the input, so a program reading to the end of it is not left waiting.
        process.StandardInput.Close();
        // Stdout is read to its end before waiting for exit, so a full output pipe cannot block
        // the child process.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        using var result = JsonDocument.Parse(output);
        Assert.Equal((1, false, "InvalidInput"), (process.ExitCode, result.RootElement.GetProperty("Success").GetBoolean(),
            result.RootElement.GetProperty("Code").GetString()));
        // The password from the input must never appear in the output, even when the request is
        // refused.
        Assert.DoesNotContain("secret-pw", output);
    }

    /// <summary>
    /// A running 2.5.9 engine is reused, and a 3.0.11 engine is refused. Without an engine, an
    /// occupied port, a port other than 3050, or the password seven77 is refused. The password
    /// eight888 leads to a new installation.
    /// </summary>
    [Theory]
    [InlineData("2.5.9.27139", true, true, "masterkey", 3050, null)]
    [InlineData("3.0.11", true, true, "masterkey", 3050, "ExistingRuntimeUnavailable")]
    [InlineData(null, false, true, "masterkey", 3050, "PortInUse")]
    [InlineData(null, false, false, "masterkey", 3051, "CustomPortRequiresService")]
    [InlineData(null, false, false, "seven77", 3050, "NewRuntimeCredentials")]
    [InlineData(null, false, false, "eight888", 3050, null)]
    public void DatabaseServiceIsReusedOnlyWhenCompatibleAndInstalledOnlyOnAFreePort(
        string? engine, bool running, bool portOccupied, string password, int port, string? refusal)
    {
        var request = new ProvisionRequest { User = "SYSDBA", Password = password, LocalPort = port };
        var inventory = new RuntimeInventory(engine is null ? [] : [new RuntimeEngine(@"C:\Firebird", engine, running)], false, portOccupied);

        // When nothing is refused, an installation is required exactly when no engine was found.
        if (refusal is null)
            Assert.Equal(engine is null, RuntimePolicy.RequiresInstallation(request, inventory));
        else
            Assert.Equal(refusal, Assert.Throws<ProvisionException>(() => RuntimePolicy.RequiresInstallation(request, inventory)).Code);
    }
}
