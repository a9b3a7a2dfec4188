/*
 * The --recording-worker flag runs the stdin/stdout recording worker directly. Otherwise the
 * program needs Windows 10.0.19041 or later, a non-zero session and exactly one of two flags, and
 * it opens at most one SupportWindow per user.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace OblaRo.Support;
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--recording-worker") return NativeRecordingWorker.RunAsync().GetAwaiter().GetResult();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) ||
            System.Diagnostics.Process.GetCurrentProcess().SessionId == 0 ||
            args.Length != 1 || args[0] is not ("--request-support" or "--recording-request")) return 2;
        using var identity = WindowsIdentity.GetCurrent();
        // The mutex name includes the user's SID, so a second launch by the same user in this
        // session returns 0.
        using var mutex = new Mutex(true, @"Local\OblaRo.Support." + identity.User!.Value, out var owner);
        if (!owner) return 0;
        try
        {
            var application = new Application();
            // UI exceptions are logged and marked handled so the window keeps running.
            application.DispatcherUnhandledException += (_, e) =>
            {
                SupportClient.Event(null, "ui_error", e.Exception);
                e.Handled = true;
            };
            return application.Run(new SupportWindow(args[0] == "--recording-request"));
        }
        catch (Exception exception)
        {
            SupportClient.Event(null, "helper_failed", exception);
            return 1;
        }
        finally
        {
            // Reached only by the process that owns the mutex, because non-owners returned
            // earlier.
            mutex.ReleaseMutex();
        }
    }
}
