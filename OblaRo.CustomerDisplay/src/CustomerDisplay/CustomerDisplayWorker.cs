/*
 * Runs as a command-line helper that a parent process drives through standard input and output,
 * using tab-separated lines with Base64-encoded text fields. Main picks a mode from its arguments:
 * component verification, display-queue preparation, a display health check, a drawer sensor
 * monitor, a printer probe, or a long-running customer-display session. The session opens the
 * display in one of two ways. It uses POS for .NET, reached entirely through reflection, for the
 * text layout, or an SDK channel for the colour layout. It takes a named mutex so that one process
 * drives a given display, then answers PING and FRAME lines until its input ends. Watchdog threads
 * end the process when the parent stops writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OblaRo.Devices;
using Microsoft.Win32;

namespace OblaRo.CustomerDisplay {
    /// <summary>
    /// Reads a printer's drawer sensor on request. The parent sends one "READ" line per reading and
    /// gets back "SIGNAL\tHIGH" or "SIGNAL\tLOW". Any problem ends the loop with an "ERROR" line
    /// and exit code 1.
    /// </summary>
    static class DrawerMonitor {
        [DllImport("SiiRpd1Api.dll", EntryPoint = "RpOpenMonPrinterW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int Open(int type, string name);

        [DllImport("SiiRpd1Api.dll", EntryPoint = "RpGetStatus", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int Get(int handle, out uint status);

        [DllImport("SiiRpd1Api.dll", EntryPoint = "RpCloseMonPrinter", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        static extern int Close(int handle);

        /// <summary>
        /// encodedName is Base64 of a UTF-8 printer name. A closed input stream ends the run with
        /// 0, while a malformed request, a changed connection or a failed read ends it with 1.
        /// </summary>
        internal static int Run(string encodedName) {
            // The heartbeat starts at launch, so a parent that never sends a line also trips the
            // watchdog below.
            long heartbeat = Stopwatch.GetTimestamp();
            new Thread(delegate() {
                while (true) {
                    Thread.Sleep(1000);
                    // If more than 12 seconds pass without an input line, the process exits with
                    // code 4, even while the main thread is blocked in ReadLine.
                    if ((Stopwatch.GetTimestamp() - Interlocked.Read(ref heartbeat)) / (double)Stopwatch.Frequency > 12) Environment.Exit(4);
                }
            }) { IsBackground = true }.Start();
            // -1 marks "not opened", so the finally block closes only a handle that Open actually
            // returned.
            int handle = -1;
            try {
                Console.InputEncoding = Encoding.UTF8;
                Console.OutputEncoding = new UTF8Encoding(false);
                string requested = Encoding.UTF8.GetString(Convert.FromBase64String(encodedName));
                SeikoUsbPrinter.Queue printer = SeikoUsbPrinter.Resolve(requested, false, false);
                // Hyphens and spaces are removed before the case-insensitive compare, so the
                // driver name matches whether it is written with or without them.
                if (!printer.Driver.Replace("-", "").Replace(" ", "").Equals("SIIRPD10", StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException("The installed printer driver does not expose the supported drawer sensor reader.");
                }
                handle = Open(2, printer.Name);
                if (handle < 0) throw new InvalidOperationException("The Seiko status monitor is unavailable (" + handle + ").");
                // The first line confirms readiness and echoes the resolved name and driver in
                // Base64, because either may contain tabs or non-ASCII text.
                Console.WriteLine("READY\t" + Encode(printer.Name) + "\t" + Encode(printer.Driver));
                string line;
                while ((line = Console.ReadLine()) != null) {
                    // The timestamp is refreshed before validation, so even a rejected line counts
                    // as a sign that the parent is alive.
                    Interlocked.Exchange(ref heartbeat, Stopwatch.GetTimestamp());
                    if (line != "READ") throw new InvalidOperationException("Invalid drawer sensor request.");
                    // The queue is resolved again on every request, and a different name, driver
                    // or port aborts the run. This makes the parent start a new monitor instead of
                    // reading through a stale handle.
                    SeikoUsbPrinter.Queue current = SeikoUsbPrinter.Resolve(requested, false, false);
                    if (current.Name != printer.Name || current.Driver != printer.Driver || current.Port != printer.Port) {
                        throw new InvalidOperationException("The printer connection changed. Reconnecting the drawer monitor.");
                    }
                    int result = Get(handle, out uint status);
                    // A non-zero API result, or a set top bit in the status word, counts as a
                    // failed reading.
                    if (result != 0 || (status & 0x80000000) != 0) throw new InvalidOperationException("The printer did not return a drawer sensor reading (" + result + ").");
                    // The sensor level comes from a single status bit. For example, a status of
                    // 0x00008000 reports HIGH, and 0x00000000 reports LOW.
                    Console.WriteLine((status & 0x8000) != 0 ? "SIGNAL\tHIGH" : "SIGNAL\tLOW");
                }
                return 0;
            } catch (Exception ex) {
                Console.WriteLine("ERROR\t" + Encode(ex.Message));
                return 1;
            } finally {
                if (handle >= 0) try { Close(handle); } catch {}
            }
        }
        static string Encode(string value) {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
    }

    static class Program {
        /// <summary>
        /// Holds the POS for .NET LineDisplay instance, which is reached through reflection. It
        /// stays null in colour mode, because Open returns before creating one.
        /// </summary>
        static object display;
        /// <summary>
        /// A named mutex keyed to the display's hardware path. It is created and released on the
        /// main thread, as mutex ownership requires.
        /// </summary>
        static Mutex deviceLock;
        static bool ownsLock;
        /// <summary>
        /// The watchdog timestamp is set when the type is initialised, so the 20-second limit also
        /// covers startup before the first request.
        /// </summary>
        static long lastRequest = Stopwatch.GetTimestamp();
        /// <summary>
        /// Names the step in progress. It is prefixed to the ERROR reply, and the catch block
        /// compares it to decide whether to add a driver hint.
        /// </summary>
        static string phase = "Detecting customer display";
        static string driverHint = "";
        /// <summary>
        /// A non-null layout selects the colour design, and Main tests it to choose between graphic
        /// sends and text calls.
        /// </summary>
        static SeikoGraphicLayout graphicLayout;
        static SeikoDisplayCommunication communication;
        /// <summary>
        /// Set only when standard input ends normally, so the standby screen is sent on a clean
        /// shutdown and not after a failure.
        /// </summary>
        static bool normalShutdown;

        static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--verify-components") {
                return SeikoComponentVerification.Run();
            }
            if (args.Length == 1 && args[0] == "--prepare-display-queues") {
                // The timer ends the process with code 124 if preparation takes longer than 12
                // seconds. Disposing it when the branch returns cancels it.
                using (new Timer(delegate(object _) { Environment.Exit(124); }, null, 12000, Timeout.Infinite)) {
                    try {
                        SeikoUsbPrinter.Queue[] prepared = SeikoUsbPrinter.PrepareDisplayQueues();
                        // Each prepared queue is configured with an empty requested name.
                        foreach (SeikoUsbPrinter.Queue queue in prepared) SeikoDisplaySetup.Ensure(queue.Name, "");
                        Reply("READY", prepared.Length == 0 ? "No unambiguous connected RP-F10 route is available. Connect the printer and use Detect / Configure DSP-A01 in Station Maintenance." : "Prepared " + prepared.Length + " native RP-F10 display connection(s). Receipt queues were retained.");
                        return 0;
                    } catch (Exception ex) {
                        Reply("ERROR", "Customer-display setup: " + ex.Message + " Use Detect / Configure DSP-A01 in Station Maintenance with the RP-F10 connected. Sales and receipt queues remain unchanged.");
                        return 1;
                    }
                }
            }
            if (args.Length == 2 && args[0] == "--display-health") {
                // The health check has 3 seconds to open the display channel, receive one response
                // and close it again, or the process exits with 124.
                using (new Timer(delegate(object _) { Environment.Exit(124); }, null, 3000, Timeout.Infinite)) {
                    try {
                        using (SeikoDisplayCommunication checker = new SeikoDisplayCommunication(SeikoUsbPrinter.Resolve(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])), false, true).Name)) checker.Confirm();
                        Reply("READY", "DSP-A01 communication confirmed.");
                        return 0;
                    } catch (Exception ex) {
                        Reply("ERROR", ex.Message);
                        return 1;
                    }
                }
            }
            if (args.Length == 2 && args[0] == "--drawer-monitor") {
                return DrawerMonitor.Run(args[1]);
            }
            if (args.Length == 2 && (args[0] == "--printer-probe" || args[0] == "--printer-prepare")) {
                try {
                    // "--printer-prepare" passes true as the second Resolve argument, and
                    // "--printer-probe" passes false. Both modes reply with the name, port and
                    // driver.
                    SeikoUsbPrinter.Queue queue = SeikoUsbPrinter.Resolve(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])), args[0] == "--printer-prepare", false);
                    Reply("PRINTER", queue.Name + " | " + queue.Port + " | driver=" + queue.Driver);
                    return 0;
                } catch (Exception ex) {
                    Reply("ERROR", ex.Message);
                    return 1;
                }
            }
            // The accepted forms are 5 arguments, 6 arguments ending in "--modern", or 8 arguments
            // with "--modern" at index 5 and "--store-base64" at index 6. Index 0 must be
            // "--logical-base64", index 2 "--printer-base64", and index 4 either "--via-rpf10" or
            // "--direct-usb". For example, a 7-argument call returns 2.
            if ((args.Length != 5 && (args.Length != 6 && (args.Length != 8 || args[6] != "--store-base64") || args[5] != "--modern")) || args[0] != "--logical-base64" || args[2] != "--printer-base64" || args[4] != "--via-rpf10" && args[4] != "--direct-usb") return 2;
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = new UTF8Encoding(false);
            new Thread(delegate() {
                while (true) {
                    Thread.Sleep(1000);
                    // The parent must send a PING or FRAME at least every 20 seconds, or this
                    // thread exits the process with code 4.
                    if ((Stopwatch.GetTimestamp() - Interlocked.Read(ref lastRequest)) / (double)Stopwatch.Frequency > 20) Environment.Exit(4);
                }
            }) { IsBackground = true, Name = "Display parent heartbeat" }.Start();
            try {
                string requested = Encoding.UTF8.GetString(Convert.FromBase64String(args[1]));
                // In direct USB mode the label stays "Direct USB" and printer stays null, so Open
                // searches for a single USB-connected display by itself.
                string detected = "Direct USB";
                string printer = null;
                if (args[4] == "--via-rpf10") {
                    SeikoUsbPrinter.Queue logical = SeikoUsbPrinter.Resolve(Encoding.UTF8.GetString(Convert.FromBase64String(args[3])), false, true);
                    detected = logical.Name;
                    // The route fails early, before any device is opened, if the resolved queue
                    // does not use the native driver.
                    if (!logical.NativeDriver) {
                        throw new InvalidOperationException("The RP-F10 is connected, but its native SII RP-F10/G10 customer-display queue is missing. Use Detect / Configure DSP-A01 in Station Maintenance. The receipt queue will be retained. Current receipt driver: " + logical.Driver + ".");
                    }
                    // The resolved queue's name and port are reported before configuration starts,
                    // so the parent learns the route even if a later step fails.
                    Console.WriteLine("PRINTER\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(logical.Name)) + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(logical.Port)));
                    phase = "Configuring the customer display internally";
                    // Ensure returns the hardware path that Open uses to pick the matching
                    // LineDisplay entry.
                    printer = SeikoDisplaySetup.Ensure(detected, requested);
                }
                // The detected printer name is passed as the graphics printer only in the 6 and 8
                // argument forms, which select the colour layout. The store name comes from the 8
                // argument form, otherwise "OblaRo".
                Open(requested, printer, args.Length >= 6 ? detected : null, args.Length == 8 ? Encoding.UTF8.GetString(Convert.FromBase64String(args[7])) : "OblaRo");
                // The READY detail names the layout by testing graphicLayout, which Open sets only
                // when a graphics printer was passed.
                Reply("READY", "DSP-A01 · POS for .NET · " + (graphicLayout == null ? "40 x 8" : "480 x 272 color") + " · " + detected);
                // Caches the eighth text row. PING rewrites it to prove that the line display
                // still responds, without disturbing the rest of the screen.
                string drawerLine = new string(' ', 40);
                string previous;
                while ((previous = Console.ReadLine()) != null) {
                    Interlocked.Exchange(ref lastRequest, Stopwatch.GetTimestamp());
                    if (previous == "PING") {
                        phase = "Checking display communication";
                        // In colour mode the ping is a response round trip on the SDK channel. In
                        // text mode it rewrites row 7 with the cached row.
                        if (communication != null) communication.Confirm(); else Call(display, "DisplayTextAt", 7, 0, drawerLine, 0);
                        Console.WriteLine("PONG");
                        continue;
                    }
                    string[] parts = previous.Split('\t');
                    long frameVersion;
                    // NumberStyles.None accepts digits only. For example, "FRAME\t42\t<base64>"
                    // passes, while "FRAME\t-1\t..." or " 42" throws and ends the session with
                    // exit code 1.
                    if (parts.Length != 3 || parts[0] != "FRAME" || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out frameVersion)) throw new InvalidOperationException("Invalid local display message.");
                    string frame = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                    if (!CustomerDisplayGraphicFrame.IsValid(frame)) throw new InvalidOperationException("Invalid display dimensions or characters.");
                    phase = "Updating customer display";
                    string[] graphics;
                    if (CustomerDisplayGraphicFrame.TryParse(frame, out graphics)) {
                        if (graphicLayout != null) SendGraphic(graphicLayout.Render(graphics));
                        else {
                            // In text mode, element 21 of the parsed graphic frame is drawn as a
                            // plain text frame at the top-left corner.
                            frame = graphics[21]; Call(display, "DisplayTextAt", 0, 0, frame, 0);
                            // With 40 columns, offset 280 = 7 × 40 starts row 7, and 40 characters
                            // cover that whole row, which is the row PING rewrites.
                            drawerLine = frame.Substring(280, 40);
                        }
                    } else {
                        // Colour mode opens no POS LineDisplay, so a plain text frame is drawn as
                        // text rows on the colour screen instead.
                        if (graphicLayout != null) SendGraphic(graphicLayout.RenderText(frame)); else Call(display, "DisplayTextAt", 0, 0, frame, 0);
                        drawerLine = frame.Substring(280, 40);
                        if (communication != null) communication.Confirm();
                    }
                    // The version string is echoed back exactly as received, so the parent can
                    // match each acknowledgement to the frame it sent.
                    Console.WriteLine("OK\t" + parts[1]);
                }
                normalShutdown = true;
                return 0;
            } catch (Exception ex) {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                if (phase == "Configuring the customer display internally") {
                    // An UnauthorizedAccessException or either of the two listed HResult values
                    // during internal configuration adds a hint to run the station maintenance
                    // detection.
                    if (ex is UnauthorizedAccessException || ex.HResult == -2147024891 || ex.HResult == -2147217405) {
                        driverHint = " Use Detect / Configure DSP-A01 in Station Maintenance once with the RP-F10 connected.";
                    }
                }
                // Both properties are read by reflection, so exceptions without them add nothing.
                // Exceptions that carry them, such as POS for .NET control exceptions, append both
                // codes to the message.
                object code = ex.GetType().GetProperty("ErrorCode")?.GetValue(ex);
                object extended = ex.GetType().GetProperty("ErrorCodeExtended")?.GetValue(ex);
                Reply("ERROR", phase + ": " + ex.Message + (code == null ? "" : " (" + code + ", " + extended + ")") + driverHint + " Receipt printing and sales remain independent.");
                return 1;
            } finally {
                // The standby screen needs both the colour layout and an open channel, and its
                // failure is ignored, so cleanup still continues.
                if (normalShutdown && communication != null && graphicLayout != null) {
                    try { communication.Send(graphicLayout.StandbyCommands()); } catch {}
                }
                // Each teardown step has its own try block, so a failure such as ClearText on a
                // device that was never enabled does not skip Release and Close.
                if (display != null) {
                    try { Call(display, "ClearText"); } catch {}
                    try { Set(display, "DeviceEnabled", false); } catch {}
                    try { Call(display, "Release"); } catch {}
                    try { Call(display, "Close"); } catch {}
                }
                if (communication != null) communication.Dispose();
                // The mutex is released only when WaitOne granted it, because releasing a mutex
                // the thread does not own throws.
                if (ownsLock) deviceLock.ReleaseMutex();
                if (deviceLock != null) deviceLock.Dispose();
            }
        }

        static void SendGraphic(byte[] bytes) {
            // The channel exists only after Open has confirmed it in colour mode, so graphics fail
            // with a clear message otherwise.
            if (communication == null) throw new InvalidOperationException("The display response channel is unavailable.");
            communication.Send(bytes);
        }

        /// <summary>
        /// Chooses a LineDisplay entry, takes the per-device mutex, and then either prepares the
        /// colour channel and returns, or opens, claims and enables the POS for .NET device in 40 ×
        /// 8 text mode. phase is updated before each step, so a failure names the step.
        /// </summary>
        static void Open(string logical, string hardwarePath, string graphicsPrinter, string company) {
            Assembly posNet = Assembly.LoadWithPartialName("Microsoft.PointOfService");
            if (posNet == null) throw new InvalidOperationException("The POS for .NET display component is missing. Install it with OblaRo device setup; receipt printing remains independent.");
            Type explorerType = posNet.GetType("Microsoft.PointOfService.PosExplorer", true);
            object explorer = Activator.CreateInstance(explorerType);
            object info;
            if (hardwarePath != null) {
                // A known hardware path must match exactly one display entry, ignoring case.
                // SingleOrDefault also throws if several entries share the path.
                info = ((IEnumerable)Call(explorer, "GetDevices", "LineDisplay")).Cast<object>()
                    .SingleOrDefault(d => IsSeiko(d) && string.Equals(Convert.ToString(Get(d, "HardwarePath")), hardwarePath, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("The internal display connection was not found. OblaRo will retry automatically.");
            } else if (!string.IsNullOrWhiteSpace(logical)) {
                info = Call(explorer, "GetDevice", "LineDisplay", logical)
                    ?? throw new InvalidOperationException("The POS for .NET logical display name was not found.");
                if (!IsSeiko(info)) throw new InvalidOperationException("The logical name must identify a DSP-A01 LineDisplay.");
            } else {
                // Without a path or logical name, exactly one display entry that has a hardware
                // path must exist. Zero or several entries stop the run with guidance.
                object[] SII = ((IEnumerable)Call(explorer, "GetDevices", "LineDisplay")).Cast<object>()
                    .Where(d => IsSeiko(d) && !string.IsNullOrWhiteSpace(Convert.ToString(Get(d, "HardwarePath")))).ToArray();
                if (SII.Length == 0) throw new InvalidOperationException("No direct USB display connection is available. For the screen attached to an RP-F10, select station printer type 2.");
                if (SII.Length != 1) throw new InvalidOperationException("Several DSP-A01 connections are configured. Select station printer type 2 to detect the screen attached to its RP-F10.");
                info = SII[0];
            }
            string donglePath = Convert.ToString(Get(info, "HardwarePath"), CultureInfo.InvariantCulture);
            // Entries without a hardware path all fall back to one fixed text, so they share a
            // single lock.
            if (string.IsNullOrWhiteSpace(donglePath)) donglePath = "DSP-A01";
            // Hashing the upper-cased path gives a fixed-length hex name with no backslashes,
            // which mutex names only allow in the Local\ prefix. It also makes paths that differ
            // only in case share a lock.
            using (SHA256 hash = SHA256.Create()) donglePath = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(donglePath.ToUpperInvariant()))).Replace("-", "");
            deviceLock = new Mutex(false, @"Local\OblaRo-DSP-A01-" + donglePath);
            // WaitOne(0) does not wait. An abandoned mutex still passes ownership to this thread,
            // so that case counts as owned.
            try { ownsLock = deviceLock.WaitOne(0); }
            catch (AbandonedMutexException) { ownsLock = true; }
            if (!ownsLock) throw new InvalidOperationException("This DSP-A01 is already in use by another OblaRo window.");
            // The colour path opens no LineDisplay, which is why display stays null and teardown
            // skips the POS calls.
            if (graphicsPrinter != null) {
                phase = "Preparing the modern display design";
                graphicLayout = SeikoGraphicLayout.Prepare(graphicsPrinter, company);
                phase = "Confirming communication with the physical display";
                communication = new SeikoDisplayCommunication(graphicsPrinter); communication.Confirm();
                return;
            }
            display = Call(explorer, "CreateInstance", info);
            phase = "Opening the display connection"; Call(display, "Open");
            // Claim waits up to 1000 ms for exclusive access to the device.
            phase = "Claiming the display connection"; Call(display, "Claim", 1000);
            phase = "Setting the customer display layout"; Set(display, "ScreenMode", 5);
            phase = "Activating the customer display"; Set(display, "DeviceEnabled", true);
            // Reading the dimensions back after setting screen mode 5 confirms that the device
            // really switched to 40 columns by 8 rows.
            if (Convert.ToInt32(Get(display, "DeviceColumns"), CultureInfo.InvariantCulture) != 40 || Convert.ToInt32(Get(display, "DeviceRows"), CultureInfo.InvariantCulture) != 8) throw new InvalidOperationException("DSP-A01 did not accept the 40 x 8 screen mode.");
            Set(display, "CursorUpdate", false);
            phase = "Clearing the customer display"; Call(display, "ClearText");
        }

        static bool IsSeiko(object device) {
            // Hyphens and spaces are removed from the service object name before a
            // case-insensitive substring search. This way, spellings that differ only in those
            // characters still match.
            return (Convert.ToString(Get(device, "ServiceObjectName"), CultureInfo.InvariantCulture) ?? "").Replace("-", "").Replace(" ", "").IndexOf("DSPA01", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Returns null when the property does not exist, and callers treat that as an empty value.
        /// </summary>
        static object Get(object target, string property) { return target.GetType().GetProperty(property)?.GetValue(target); }
        static void Set(object target, string property, object value) { target.GetType().GetProperty(property).SetValue(target, value); }
        /// <summary>
        /// Finds the single public method whose name, parameter count and argument types fit. An
        /// int argument also fits an enum parameter and is converted with Enum.ToObject before the
        /// invoke. For example, Claim with 1000 selects Claim(int). Zero or several matches throw,
        /// and a null argument never matches.
        /// </summary>
        static object Call(object target, string name, params object[] values) {
            MethodInfo method = target.GetType().GetMethods().Single(x => x.Name == name && x.GetParameters().Length == values.Length && x.GetParameters().Select((p, i) => p.ParameterType.IsInstanceOfType(values[i]) || (p.ParameterType.IsEnum && values[i] is int)).All(ok => ok));
            ParameterInfo[] parameters = method.GetParameters();
            return method.Invoke(target, values.Select((v, i) => parameters[i].ParameterType.IsEnum ? Enum.ToObject(parameters[i].ParameterType, v) : v).ToArray());
        }
        /// <summary>
        /// Writes "STATE\t" followed by the Base64 of the UTF-8 detail, so messages can hold tabs
        /// or line breaks without breaking the line protocol.
        /// </summary>
        static void Reply(string state, string detail) { Console.WriteLine(state + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(detail))); }
    }

    /// <summary>
    /// Checks the runtime prerequisites one by one and prints a single JSON line listing every
    /// result. It exits with 0 only if all checks pass.
    /// </summary>
    static class SeikoComponentVerification {
        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr module);

        internal sealed class Check { public bool Ready { get; set; } public string Name { get; set; } = ""; public string Detail { get; set; } = ""; }

        internal static int Run() {
            using (new Timer(delegate(object _) { Environment.Exit(124); }, null, 12000, Timeout.Infinite)) {
                List<Check> checks = new List<Check>();
                // Runs one check and records it as ready, or records the exception type and
                // HResult as eight hex digits, so a failing check never stops the later ones.
                Action<string, Action> add = delegate(string name, Action action) {
                    try { action(); checks.Add(new Check { Name = name, Ready = true, Detail = "Verified" }); }
                    catch (Exception ex) { checks.Add(new Check { Name = name, Ready = false, Detail = "Unavailable: " + ex.GetType().Name + " (0x" + ex.HResult.ToString("X8") + ")" }); }
                };
                add("Process64", delegate(){ if (!Environment.Is64BitProcess) throw new BadImageFormatException(); });
                add("PosNetAssembly", delegate(){ if (Assembly.LoadWithPartialName("Microsoft.PointOfService")?.GetType("Microsoft.PointOfService.PosExplorer") == null) throw new FileNotFoundException(); });
                // The provider query fills this array before the service check reads it. If the
                // query fails, the array stays empty and the service check fails as well.
                string[] services = new string[0];
                add("PosNetProvider", delegate() {
                    using (ManagementObjectSearcher search = new ManagementObjectSearcher(@"\\.\root\MicrosoftPointOfService", "SELECT Name FROM ServiceObject WHERE Type='LineDisplay'")) {
                        // The WMI query is limited to 3 seconds, keeping it within the overall
                        // 12-second limit.
                        search.Options.Timeout = TimeSpan.FromSeconds(3);
                        using (ManagementObjectCollection results = search.Get()) {
                            List<string> names = new List<string>();
                            // Each result object is disposed after its name is read, and a missing
                            // name becomes an empty string.
                            foreach (ManagementObject result in results) using (result) names.Add(Convert.ToString(result["Name"]) ?? "");
                            services = names.ToArray();
                        }
                    }
                });
                add("SeikoDisplayService", delegate() { if (!services.Contains("DSP-A01 Line Display", StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException(); });
                string root = SeikoRuntime.SeikoRuntimeDirectory();
                add("SeikoSdk", delegate(){ if (Assembly.LoadFrom(Path.Combine(root, "SDK", "SPSWL_Cls.dll")).GetType("SII.SDK.PrinterDevice.DisplayAPI") == null) throw new TypeLoadException(); });
                add("SeikoDisplayAssembly", delegate() { Assembly.LoadFrom(Path.Combine(root, "POS for .NET", "SPSWN_Dsp.dll")).GetTypes(); });
                add("CommunicationApi", delegate() { LoadNative(Path.Combine(Environment.SystemDirectory, "SPSWL_API.dll")); });
                add("CommunicationSdk", delegate() { LoadNative(Path.Combine(Environment.SystemDirectory, "SPSWL_SDK.dll")); });
                add("DisplayText64", delegate() { LoadNative(Path.Combine(root, "POS for .NET", "SPSWL_Txt64.dll")); });
                add("PrinterDriver", delegate() {
                    // The 64-bit registry view is opened explicitly, so the lookup does not depend
                    // on the process's bitness.
                    using (RegistryKey root64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = root64.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\SII RP-F10/G10")) if (key == null) throw new FileNotFoundException();
                });
                add("CommunicationMonitor", delegate() {
                    using (RegistryKey root64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = root64.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\SII GEN Language Monitor")) if (!string.Equals(Convert.ToString(key?.GetValue("Driver")), "SPSWD_LM.dll", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
                    LoadNative(Path.Combine(Environment.SystemDirectory, "SPSWD_LM.dll"));
                });
                bool ready = checks.All(check => check.Ready);
                // PosNetReady covers only the checks whose names start with "PosNet", namely the
                // assembly and the provider query.
                bool posNetReady = checks.Where(check => check.Name.StartsWith("PosNet", StringComparison.Ordinal)).All(check => check.Ready);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Console.WriteLine(serializer.Serialize(new { Version = 1, Ready = ready, PosNetReady = posNetReady, Checks = checks }));
                return ready ? 0 : 1;
            }
        }

        /// <summary>
        /// Proves that a native DLL and its dependencies can be loaded by loading it and freeing it
        /// straight away.
        /// </summary>
        static void LoadNative(string path) {
            // The existence check reports a missing file as FileNotFoundException before trying to
            // load it.
            if (!File.Exists(path)) throw new FileNotFoundException();
            IntPtr module = LoadLibraryEx(path, IntPtr.Zero, 0x00000008);
            // A failed load reports the Windows error code through Win32Exception.
            if (module == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            FreeLibrary(module);
        }
    }

    /// <summary>
    /// Wraps an SDK display API object that is reached only through reflection. Each send is paired
    /// with a response request, so delivery is confirmed.
    /// </summary>
    sealed class SeikoDisplayCommunication : IDisposable {
        readonly object api;
        /// <summary>
        /// A 4-bit counter, advanced on every send, that tags each response request.
        /// </summary>
        byte token;

        internal SeikoDisplayCommunication(object api) {
            this.api = api;
        }

        internal SeikoDisplayCommunication(string printer) {
            Assembly sii = Assembly.LoadFrom(Path.Combine(SeikoRuntime.SeikoRuntimeDirectory(), "SDK", "SPSWL_Cls.dll"));
            api = Activator.CreateInstance(sii.GetType("SII.SDK.PrinterDevice.DisplayAPI", true));
            // If opening the monitor fails, Dispose runs a close attempt before the exception is
            // rethrown, so a half-opened channel is not left behind.
            try { Invoke("OpenMonPrinter", Enum.Parse(sii.GetType("SII.SDK.PrinterDevice.OpenType", true), "TYPE_DISPLAY"), printer); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// An empty command array skips the data transfer and performs only the response round
        /// trip.
        /// </summary>
        internal void Confirm() { Send(new byte[0]); }

        internal void Send(byte[] commands) {
            // The counter wraps within 0–15. Starting from 0 it yields 1, and after 15 it yields
            // 0, because 16 & 0x0f = 0.
            token = (byte)((token + 1) & 0x0f);
            // Commands are sent with a 1000 ms timeout, and the response is awaited for up to 1500
            // ms.
            if (commands.Length != 0) Invoke("DirectIOEx", commands, 1000);
            Invoke("GetResponseRequest", (int)token, 1500);
        }

        void Invoke(string method, params object[] args) {
            // The method is matched by name and parameter count only. Its result must convert to
            // the text "SUCCESS", and any other value becomes an IOException that names the
            // result.
            object result = api.GetType().GetMethods().Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(api, args);
            if (Convert.ToString(result) != "SUCCESS") throw new IOException("DSP-A01 communication: " + result + ". Check the screen's power and USB connection to the printer.");
        }

        public void Dispose() {
            // Errors while closing are ignored, so Dispose can run after a failed open and from
            // finally blocks.
            try { Invoke("CloseMonPrinter"); } catch {}
        }
    }
}
