/*
 * Makes sure the POS for .NET configuration, read and written through WMI, has a line display
 * device bound to a given printer, and returns the device path to open. Ensure serializes setup
 * with a named mutex. Configure then reads the line-display devices, properties and logical names.
 * It either validates a saved logical name, reuses the one existing device whose DriverName
 * matches, or creates a device at a path hashed from the printer name and writes its settings,
 * name and enabled flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace OblaRo.CustomerDisplay
{
    internal static class SeikoDisplaySetup
    {
        const string ServiceName = "DSP-A01 Line Display", Scope = @"\\.\root\MicrosoftPointOfService";

        internal static string Ensure(string printer, string logical)
        {
            // Local\ scopes the mutex to the session. The wait lasts at most one second, and an
            // abandoned mutex is still owned by this thread, so it counts as acquired.
            using (var gate = new Mutex(false, @"Local\OblaRo-DSP-A01-configuration"))
            {
                bool locked;
                try { locked = gate.WaitOne(1000); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked) throw new InvalidOperationException("Customer display setup is busy. OblaRo will retry automatically.");
                // When access is denied, the hashed path is returned without checking that a
                // device exists there. ReleaseMutex runs only after a successful wait, because the
                // busy case throws before this try.
                try { return Configure(printer, logical); }
                catch (UnauthorizedAccessException) { return BindingPath(printer); }
                catch (ManagementException error) when (error.ErrorCode == ManagementStatus.AccessDenied) { return BindingPath(printer); }
                finally { gate.ReleaseMutex(); }
            }
        }

        static string Configure(string printer, string logical)
        {
            var devices = new List<ManagementObject>();
            var properties = new List<ManagementObject>();
            var connections = new List<ManagementObject>();
            try
            {
                devices.AddRange(Read("PosDevice"));
                properties.AddRange(Read("DeviceProperty"));
                connections.AddRange(Read("LogicalDevice"));
                var matches = devices.Where(x => EqualsText(x["SoName"], ServiceName)).ToArray();
                if (!string.IsNullOrWhiteSpace(logical))
                {
                    // A saved logical name must resolve to one device of this service whose
                    // DriverName matches the printer. Two entries with the same name make
                    // SingleOrDefault throw.
                    var named = connections.SingleOrDefault(n => EqualsText(n["Name"], logical));
                    var selected = matches.SingleOrDefault(d => named != null && EqualsText(d["Path"], named["Path"]));
                    if (selected == null || !EqualsText(Driver(selected, properties), printer))
                        throw new InvalidOperationException("The saved customer display belongs to another printer or is unavailable. Use Detect in OblaRo to restore automatic connection.");
                    return Convert.ToString(selected["Path"]);
                }
                var related = matches.Where(d => EqualsText(Driver(d, properties), printer)).ToArray();
                if (related.Length > 1) throw new InvalidOperationException("Several display connections point to this printer. Customer display setup needs review; sales can continue.");
                // A single matching device at a path without the OblaRo prefix is reused as it is.
                // A prefixed one falls through and is looked up at the hashed path.
                if (related.Length == 1 && !Convert.ToString(related[0]["Path"]).StartsWith("OblaRo-DSP-A01-", StringComparison.Ordinal)) return Convert.ToString(related[0]["Path"]);
                var path = BindingPath(printer);
                var device = matches.SingleOrDefault(d => EqualsText(d["Path"], path));
                if (device == null)
                {
                    var services = Read("ServiceObject");
                    try
                    {
                        var service = services.SingleOrDefault(s => EqualsText(s["Name"], ServiceName))
                            ?? throw new InvalidOperationException("The SII POS for .NET display component is not installed. Receipt printing remains available.");
                        Invoke(service, "AddDevice", new Dictionary<string, string> { ["Path"] = path });
                    }
                    finally { foreach (var service in services) service.Dispose(); }
                    // Appending the re-read objects to devices gets them disposed in the finally.
                    // No earlier entry matched this path, so LastOrDefault finds the new one.
                    devices.AddRange(Read("PosDevice"));
                    device = devices.LastOrDefault(d => EqualsText(d["SoName"], ServiceName) && EqualsText(d["Path"], path))
                        ?? throw new InvalidOperationException("Windows did not confirm the internal display connection.");
                }
                // properties was read before any AddDevice, so a new device gets every setting
                // added. An existing device only has differing values rewritten with Put.
                foreach (var setting in Settings(printer))
                {
                    var existing = properties.SingleOrDefault(p => EqualsText(p["SoName"], ServiceName) && EqualsText(p["Path"], path) && EqualsText(p["Name"], setting.Key));
                    if (existing == null) Invoke(device, "AddProperty", new Dictionary<string, string> { ["Name"] = setting.Key, ["Value"] = setting.Value });
                    else if (!EqualsText(existing["Value"], setting.Value)) { existing["Value"] = setting.Value; existing.Put(); }
                }

                if (!connections.Any(n => EqualsText(n["Path"], path) && EqualsText(n["Name"], path))) Invoke(device, "AddName", new Dictionary<string, string> { ["Name"] = path });
                // Only a stored false is changed; a missing or non-boolean Enabled value is left
                // alone.
                if (device["Enabled"] is bool enabled && !enabled) { device["Enabled"] = true; device.Put(); }
                return path;
            }
            finally { foreach (var item in devices.Concat(properties).Concat(connections)) item.Dispose(); }
        }

        internal static string BindingPath(string printer)
        {
            // Takes the SHA-256 of the trimmed, upper-cased printer name in UTF-8 and keeps the
            // first 20 uppercase hex characters. Names that differ only in case or surrounding
            // spaces therefore share one 35-character path.
            using (var sha = SHA256.Create())
                return "OblaRo-DSP-A01-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(printer.Trim().ToUpperInvariant()))).Replace("-", "").Substring(0, 20);
        }

        static string Driver(ManagementObject device, List<ManagementObject> properties)
        {
            return Convert.ToString(properties.FirstOrDefault(p => EqualsText(p["SoName"], ServiceName) && EqualsText(p["Path"], device["Path"]) && EqualsText(p["Name"], "DriverName"))?["Value"]) ?? "";
        }

        internal static Dictionary<string, string> Settings(string printer)
        {
            return new Dictionary<string, string>
            {
                ["DriverName"] = printer,
                ["CharacterSet"] = "999",
                ["DefaultScreenMode"] = "8x40",
                ["DeviceBrightness"] = "100"
            };
        }

        static bool EqualsText(object left, object right)
        {
            // Convert.ToString turns null into an empty string, so a missing value equals an empty
            // one.
            return string.Equals(Convert.ToString(left), Convert.ToString(right), StringComparison.OrdinalIgnoreCase);
        }

        static List<ManagementObject> Read(string type)
        {
            // Every query filters on Type='LineDisplay' and may wait three seconds. Callers own
            // the returned objects and must dispose them.
            using (var search = new ManagementObjectSearcher(Scope, "SELECT * FROM " + type + " WHERE Type='LineDisplay'"))
            {
                search.Options.Timeout = TimeSpan.FromSeconds(3);
                using (var results = search.Get()) return results.Cast<ManagementObject>().ToList();
            }
        }

        static void Invoke(ManagementObject target, string method, Dictionary<string, string> values)
        {
            using (var inputs = target.GetMethodParameters(method))
            {
                // All inputs are passed as strings; the output object is disposed unread.
                foreach (var value in values) inputs[value.Key] = value.Value;
                using (target.InvokeMethod(method, inputs, new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(3) })) { }
            }
        }
    }
}
