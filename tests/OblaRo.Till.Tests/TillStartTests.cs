using System.Reflection;
using OblaRo.Wpf;

namespace OblaRo.Till.Tests;

/// <summary>
/// The till's start switches that run without WPF. Main itself names App, so its JIT needs PresentationFramework
/// and cannot run here; --verify-poslink's body (Program.VerifyPosLink) and the kiosk start are called directly.
/// </summary>
[Collection("Till start")]
public sealed class TillStartTests
{
    static int VerifyPosLink() => (int)typeof(Program)
        .GetMethod("VerifyPosLink", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void ThePosLinkLibrariesBesideTheTillAreVerified() => Assert.Equal(0, VerifyPosLink());

    [Fact]
    public void AMissingPosLinkLibraryFailsTheCheck()
    {
        string library = Path.Combine(AppContext.BaseDirectory, "POSLinkUart.dll"), aside = library + ".aside";
        File.Move(library, aside);
        try { Assert.Equal(1, VerifyPosLink()); }
        finally { File.Move(aside, library); }
    }

    [Fact]
    public void AKioskStationWithoutItsKioskHostExitsWithThree()
    {
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "Kiosk", "OblaRo.JALTAVIK.exe")));
        Assert.Equal(3, StationModeRouter.StartKiosk());
    }

    [Fact]
    public void ASchemaUpdateWithoutTheSetupLeaseIsLeftPendingWithItsReport()
    {
        // The lease is a Windows mutex and event handed over by the setup; without one the run stops before any work.
        Assert.Null(Environment.GetEnvironmentVariable("OBLARO_SETUP_LEASE_V1"));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { Assert.Equal(3, SchemaMaintenanceHost.Run()); }
        finally { Console.SetOut(console); }
        var report = System.Text.Json.JsonSerializer.Deserialize<SchemaMaintenanceHost.Report>(output.ToString())!;
        Assert.Equal(("Pending", "SETUP_LEASE_UNAVAILABLE", false, null), (report.State, report.Code, report.Complete, report.EvidencePath));
        Assert.Empty(report.Targets);
    }

    [Fact]
    public async Task ASaleCommandBeforeTheWorkspaceIsOpenedIsRefused()
    {
        // Opening it (InitializeAsync) takes the ownership from the WPF App; the commands behind it cannot run here.
        var workspace = new PracticeSaleWorkspace();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(workspace.SuspendAsync);
        Assert.Equal("Reopen the sale workspace before continuing.", refused.Message);
    }
}

/// <summary>The missing-library check moves a library of the test's own folder aside, so no other test runs then.</summary>
[CollectionDefinition("Till start", DisableParallelization = true)]
public sealed class TillStartCollection;
