/*
 * Entry point that hands "ssocket" and the arguments to SyncHost.RunAsync, whose integer result
 * becomes the process exit code.
 */
namespace OblaRo.SyncHost;

internal static class Program
{
    private static Task<int> Main(string[] args) => SyncHost.RunAsync("ssocket", args);
}
