using System.Diagnostics;
using System.Text;

namespace OblaRo.CustomerDisplay.Tests;

/// <summary>
/// A station for one test: the state folder the device stand-ins read and write
/// (OBLARO_DEVICE_STUBS) and the file registry Mono keeps for HKLM (MONO_REGISTRY_PATH), in a
/// temporary folder; Start runs the built helper under mono with them.
/// </summary>
sealed class Station : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "oblaro-display-" + Guid.NewGuid().ToString("N"));
    string State => Path.Combine(folder, "state");
    string Registry => Path.Combine(folder, "registry");

    public Station() { Directory.CreateDirectory(State); Directory.CreateDirectory(Registry); }

    public static string B64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    public static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

    /// <summary>POS for .NET line displays: service object, hardware path, logical name.</summary>
    public void LineDisplays(params string[] devices) => File.WriteAllLines(Path.Combine(State, "linedisplays.txt"), devices);

    /// <summary>Printers whose colour screen the display SDK reaches.</summary>
    public void ColourDisplays(params string[] printers) => File.WriteAllLines(Path.Combine(State, "colordisplays.txt"), printers);

    /// <summary>What reached the colour screen: each "LD1" command's operation and, for text, its characters.</summary>
    public List<string> ColourCommands()
    {
        var data = File.ReadAllBytes(Path.Combine(State, "colordisplay.bin"));
        var commands = new List<string>();
        for (var at = 0; at < data.Length;)
        {
            Assert.Equal(new byte[] { 0x1F, 0x4C, 0x44, 0x31 }, data[at..(at + 4)]);
            var payload = data[(at + 8)..(at + 8 + BitConverter.ToInt32(data, at + 4))];
            var operation = Encoding.ASCII.GetString(payload, 0, 3);
            // Text operands: x, y (two bytes each), colour (three bytes), then glyph codes.
            commands.Add(operation == "TXT" ? "TXT " + new string(payload[10..].Select(code => (char)(code & 0x7F)).ToArray()).Trim() : operation);
            at += 8 + payload.Length;
        }
        return commands;
    }

    public void Printers(params string[] queues) => File.WriteAllLines(Path.Combine(State, "printers.txt"), queues);

    /// <summary>A USB Monitor port of the spooler and, when connected, its device.</summary>
    public void UsbPort(string port, string deviceId, bool connected = true)
    {
        var key = Path.Combine(Registry, "LocalMachine", "system", "currentcontrolset", "control", "print", "monitors", "usb monitor", "ports", port.ToLowerInvariant());
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values>\n<value name=\"Device Id\" type=\"string\">{System.Security.SecurityElement.Escape(deviceId)}</value>\n</values>\n");
        if (connected) File.AppendAllText(Path.Combine(State, "usb.txt"), deviceId + "\n");
    }

    public void Unplug() => File.WriteAllText(Path.Combine(State, "usb.txt"), "");

    public void Drawer(string? level)
    {
        var path = Path.Combine(State, "drawer.txt");
        if (level is null) File.Delete(path); else File.WriteAllText(path, level + "\n");
    }

    public string[] Screen() => File.ReadAllText(Path.Combine(State, "screen.txt")).Split('\n');

    public string Under(params string[] parts) => Path.Combine([folder, .. parts]);

    /// <summary>
    /// What a client is given as its executable on this machine: a script that runs the helper
    /// under mono with this station's stand-in state.
    /// </summary>
    public string Launcher()
    {
        var script = Under("OblaRo.CustomerDisplay");
        File.WriteAllText(script, "#!/bin/sh\n" +
            $"export OBLARO_DEVICE_STUBS='{State}' MONO_REGISTRY_PATH='{Registry}'\n" +
            $"exec mono '{Path.Combine(AppContext.BaseDirectory, "helper", "OblaRo.CustomerDisplay.exe")}' \"$@\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    public Helper Start(params string[] arguments)
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "helper");
        var start = new ProcessStartInfo("mono")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = directory
        };
        start.ArgumentList.Add(Path.Combine(directory, "OblaRo.CustomerDisplay.exe"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["OBLARO_DEVICE_STUBS"] = State;
        start.Environment["MONO_REGISTRY_PATH"] = Registry;
        return new Helper(Process.Start(start)!);
    }

    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }
}

sealed class Helper(Process process) : IDisposable
{
    readonly Task<string> errors = process.StandardError.ReadToEndAsync();

    public string? Read() => process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();

    /// <summary>The base64 detail of an ERROR line, decoded.</summary>
    public string Error()
    {
        var line = Read() ?? throw new IOException("The helper stopped: " + errors.Result);
        Assert.StartsWith("ERROR\t", line);
        return Station.Decode(line[6..]);
    }

    public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    public int Exit(bool closeInput = true, int seconds = 20)
    {
        if (closeInput) process.StandardInput.Close();
        if (!process.WaitForExit(seconds * 1000)) throw new TimeoutException("The helper did not exit.");
        return process.ExitCode;
    }

    public void Dispose() { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } process.Dispose(); }
}
