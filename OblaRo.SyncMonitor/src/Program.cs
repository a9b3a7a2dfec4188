/*
 * Starts the monitor. A self-check run tests activation and form construction without showing any
 * window. A later launch forwards its arguments to the running owner and exits, while the owner
 * shows the monitor form and routes forwarded requests into it.
 */
namespace OblaRo.SyncMonitor;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Contains("--self-check"))
        {
            MonitorInstance.SelfCheck();
            using var form = new MonitorForm([]);
            // Force a layout pass without making a visible window.
            form.PerformLayout();
            if (form.Visible || Application.OpenForms.Count != 0)
                throw new InvalidOperationException(
                    "Monitor validation must not show a window.");
            Console.WriteLine(
                "PASS: standalone monitor constructs and lays out without " +
                "showing UI, opening a database connection, starting workers " +
                "or opening OblaRo.");
            return;
        }
        using var instance = new MonitorInstance();
        if (!instance.IsOwner)
        {
            instance.NotifyAsync(args).GetAwaiter().GetResult();
            return;
        }
        using var monitor = new MonitorForm(args);
        // Listening starts only once the form is shown, so its handle exists for BeginInvoke,
        // which moves each request from the pipe thread onto the UI thread.
        monitor.Shown += (_, _) => instance.Listen(request =>
        {
            if (!monitor.IsDisposed && monitor.IsHandleCreated)
                monitor.BeginInvoke(() => monitor.ActivateRequest(request));
        });
        Application.Run(monitor);
    }
}
