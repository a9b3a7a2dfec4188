/*
 * Decides at startup whether this station runs the WPF till or the kiosk host, and starts the
 * kiosk process when needed. Read finds the connection from the default MSI path, then asks the
 * POS catalog whether the station is a kiosk. Any failure leaves the WPF host in place. StartKiosk
 * passes that same MSI path on to the separate executable.
 */
using OblaRo.Connection;
using OblaRo.Core;

namespace OblaRo.Wpf;

internal static class StationModeRouter
{
    internal static StationMode Read()
    {
        try
        {
            // One 12-second token covers both the connection read and the kiosk query, so the two
            // calls share a single time budget.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var connection = OriginalLoginConnection
                .ReadAsync(OriginalPosSession.DefaultMsiPath(), timeout.Token)
                .GetAwaiter()
                .GetResult();
            // Single throws unless exactly one target is named DB, and that exception ends in the
            // catch, which returns Normal.
            var admin = new FirebirdPosCatalog(
                connection.Targets.Single(x => x.Name == "DB").Address,
                connection.Credentials)
                .IsKioskAsync(connection.Station, timeout.Token)
                .GetAwaiter()
                .GetResult();
            return admin ? StationMode.Kiosk : StationMode.Normal;
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceWarning(
                $"Station mode could not be confirmed; keeping the WPF host: {exception.GetType().Name}");
            return StationMode.Normal;
        }
    }

    internal static int StartKiosk()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "Kiosk");
        var executable = Path.Combine(directory, "OblaRo.JALTAVIK.exe");
        if (!File.Exists(executable))
        {
            System.Diagnostics.Trace.TraceError($"The Kiosk host is missing: {executable}");
            // Exit code 3 means the kiosk host is missing. A return of 0 only means the process
            // was started, because nothing waits for it.
            return 3;
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo(executable)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        var msi = OriginalPosSession.DefaultMsiPath();
        startInfo.Environment["OBLARO_MSI_PATH"] = msi;
        System.Diagnostics.Process.Start(startInfo);
        return 0;
    }
}

/// <summary>Which host the station runs: the WPF till or the attendant kiosk.</summary>
internal enum StationMode { Normal, Kiosk }
