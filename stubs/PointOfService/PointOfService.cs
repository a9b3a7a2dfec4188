// Stand-in for POS for .NET (Microsoft.PointOfService): the device explorer and a 40 x 8 line
// display, reached by the customer display helper through reflection. The devices come from
// linedisplays.txt in the folder named by OBLARO_DEVICE_STUBS (one device a line: service object
// name, hardware path and logical name, tab-separated); an enabled display keeps its screen in
// screen.txt of that folder, one line a row, so a test can read what the customer sees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.PointOfService
{
    public enum DisplayTextMode { Normal = 0, Blink = 1, Reverse = 2, ReverseBlink = 3 }

    public sealed class DeviceInfo
    {
        internal DeviceInfo(string serviceObjectName, string hardwarePath, string logicalName)
        {
            ServiceObjectName = serviceObjectName; HardwarePath = hardwarePath; LogicalName = logicalName;
        }
        public string ServiceObjectName { get; }
        public string HardwarePath { get; }
        public string LogicalName { get; }
    }

    public sealed class PosExplorer
    {
        internal static string Folder => Environment.GetEnvironmentVariable("OBLARO_DEVICE_STUBS") ?? "";

        public DeviceInfo[] GetDevices(string type)
        {
            string path = Path.Combine(Folder, "linedisplays.txt");
            if (type != "LineDisplay" || !File.Exists(path)) return new DeviceInfo[0];
            return File.ReadAllLines(path).Select(line => line.Split('\t')).Where(parts => parts.Length == 3)
                .Select(parts => new DeviceInfo(parts[0], parts[1], parts[2])).ToArray();
        }

        public DeviceInfo GetDevice(string type, string logicalName)
        {
            return GetDevices(type).FirstOrDefault(device => string.Equals(device.LogicalName, logicalName, StringComparison.OrdinalIgnoreCase));
        }

        public object CreateInstance(DeviceInfo device)
        {
            return new LineDisplay(device);
        }
    }

    public sealed class PosControlException : Exception
    {
        public PosControlException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
        /// <summary>
        /// Always 0 in this stub; in POS for .NET the extended code comes from the service object
        /// that raised the error.
        /// </summary>
        public int ErrorCodeExtended => 0;
    }

    public sealed class LineDisplay
    {
        readonly DeviceInfo device;
        bool opened, claimed, enabled;
        char[][] screen = new char[0][];

        internal LineDisplay(DeviceInfo device) { this.device = device; }

        public int ScreenMode { get; set; }
        public bool CursorUpdate { get; set; } = true;
        public int DeviceColumns => ScreenMode == 5 ? 40 : 20;
        public int DeviceRows => ScreenMode == 5 ? 8 : 2;

        public bool DeviceEnabled
        {
            get => enabled;
            set
            {
                if (value && !claimed) throw new PosControlException("The line display is not claimed.", 103);
                enabled = value;
                if (value) { screen = Enumerable.Range(0, DeviceRows).Select(_ => new string(' ', DeviceColumns).ToCharArray()).ToArray(); Save(); }
            }
        }

        public void Open()
        {
            if (!File.Exists(Path.Combine(PosExplorer.Folder, "linedisplays.txt"))) throw new PosControlException("The line display " + device.HardwarePath + " is offline.", 111);
            opened = true;
        }
        /// <summary>
        /// The timeout is ignored and the claim always succeeds here, unlike POS for .NET, where a
        /// device held by another claimant fails once the timeout runs out.
        /// </summary>
        public void Claim(int timeout)
        {
            if (!opened) throw new PosControlException("The line display is closed.", 101);
            claimed = true;
        }
        public void Release() { claimed = false; enabled = false; }
        public void Close() { Release(); opened = false; }

        public void ClearText()
        {
            Enabled();
            foreach (char[] row in screen) for (int column = 0; column < row.Length; column++) row[column] = ' ';
            Save();
        }

        /// <summary>Text runs on into the following rows and stops at the end of the screen.</summary>
        public void DisplayTextAt(int row, int column, string data, DisplayTextMode attribute)
        {
            Enabled();
            if (row < 0 || row >= DeviceRows || column < 0 || column >= DeviceColumns) throw new PosControlException("The text position is outside the screen.", 106);
            int position = row * DeviceColumns + column;
            foreach (char character in data)
            {
                if (position >= DeviceRows * DeviceColumns) break;
                screen[position / DeviceColumns][position % DeviceColumns] = character;
                position++;
            }
            Save();
        }

        void Enabled()
        {
            if (!enabled) throw new PosControlException("The line display is not enabled.", 105);
        }

        void Save()
        {
            string path = Path.Combine(PosExplorer.Folder, "screen.txt");
            File.WriteAllText(path + ".tmp", string.Join("\n", screen.Select(row => new string(row))), new UTF8Encoding(false));
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
    }
}
