/*
 * Runs the client either as a Windows service or as a one-shot command, chosen by a single
 * argument. With --service, Main hands Run to the service dispatcher. Run registers Control,
 * reports status through Report and blocks on the agent until the agent ends or the shared
 * stopping token is cancelled. --inventory prints facts as JSON, and --configure passes bounded
 * standard input to the agent.
 */
using System.Runtime.InteropServices;

namespace OblaRo.RemoteClient;

static class ServiceHost
{
    /// <summary>
    /// Delegates handed to native code are kept in static fields so the garbage collector cannot
    /// reclaim them while Windows still calls them.
    /// </summary>
    private static readonly ServiceMain main = Run;
    private static readonly Handler handler = Control;
    private static readonly CancellationTokenSource stopping = new();
    private static readonly object gate = new();
    private static nint handle;
    private static uint checkpoint;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartServiceCtrlDispatcher(Entry[] table);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint RegisterServiceCtrlHandler(string name, Handler handler);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceStatus(nint handle, ref Status status);

    private static void Report(uint state, uint exit = 0)
    {
        // Control runs on the dispatcher thread while Run runs on the service thread, so the lock
        // keeps checkpoint increments and status calls in order.
        lock (gate)
        {
            // Only the running state accepts stop and shutdown. The pending states carry a 30
            // second hint and a rising checkpoint, for example 1 for start pending and then 2 for
            // a later stop pending.
            var status = new Status
            {
                Type = 0x10,
                State = state,
                Accepted = state is 4u ? 5u : 0u,
                ExitCode = exit,
                Hint = state is 2u or 3u ? 30000u : 0,
                Checkpoint = state is 2u or 3u ? ++checkpoint : 0
            };
            SetServiceStatus(handle, ref status);
        }
    }

    private static void Control(uint control)
    {
        // Stop and shutdown both report stop pending before cancelling, so Windows waits while the
        // agent winds down.
        if (control is 1 or 5)
        {
            Report(3);
            stopping.Cancel();
        }
    }

    private static void Run(uint count, nint args)
    {
        handle = RegisterServiceCtrlHandler("GalaxyRemoteClient", handler);
        // Without a handle no status can be reported, so the agent is never started.
        if (handle == 0) return;
        Report(2);
        try
        {
            Report(4);
            StandaloneAgent.RunAsync(stopping.Token).GetAwaiter().GetResult();
            Report(1);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Cancellation counts as a normal stop only when a stop request caused it. Other
            // failures are logged and reported with exit code 1.
            Report(1);
        }
        catch
        {
            new AgentLog(Path.Combine(StandaloneAgent.Folder, "agent.log"))
                .Write("SERVICE_FAILED");
            Report(1, 1);
        }
    }

    private static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitOperatingSystem ||
            Environment.OSVersion.Version.Build < 17763) return 2;
        if (args.SequenceEqual(["--inventory"]))
        {
            var facts = new Dictionary<string, string>
            {
                ["remote_version"] = StandaloneAgent.ClientVersion
            };
            PosApplicationInventory.ReadConfigured(StandaloneAgent.Folder).AddTo(facts);
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(facts));
            return 0;
        }
        if (args.SequenceEqual(["--service"]))
        {
            // The dispatcher table must end with an entry whose name and function are both null.
            Entry[] table =
            [
                new() { Name = "GalaxyRemoteClient", Main = main },
                new() { Name = null!, Main = null! }
            ];
            return StartServiceCtrlDispatcher(table) ? 0 : 1;
        }
        if (args.SequenceEqual(["--configure"]))
        {
            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // One slot beyond the 8192 limit reveals oversized input: reading 8193 characters
                // fills the buffer and returns 2. The 30 second limit also covers configuring.
                var input = new char[8193];
                var count = 0;
                while (count < input.Length)
                {
                    var read = await Console.In.ReadAsync(input.AsMemory(count), limit.Token);
                    if (read == 0) break;
                    count += read;
                }

                if (count > 8192) return 2;
                await StandaloneAgent.ConfigureAsync(new string(input, 0, count), limit.Token);
                Array.Clear(input);
                return 0;
            }
            catch
            {
                return 1;
            }
        }

        return 2;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ServiceMain(uint count, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void Handler(uint control);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Entry
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        public ServiceMain Main;
    }

    private struct Status
    {
        public uint Type, State, Accepted, ExitCode, Specific, Checkpoint, Hint;
    }
}
