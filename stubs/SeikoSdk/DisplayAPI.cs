// Stand-in for the display maker's SDK channel to the DSP-A01 colour screen (SPSWL_Cls.dll,
// DisplayAPI), as the customer display helper calls it by reflection. A printer has a colour
// screen when its name is a line of colordisplays.txt in the folder named by OBLARO_DEVICE_STUBS;
// the command bytes sent to that screen are appended to colordisplay.bin there.
using System;
using System.IO;
using System.Linq;

namespace SII.SDK.PrinterDevice
{
    public enum OpenType { TYPE_PRINTER = 0, TYPE_DISPLAY = 1 }

    public enum DisplayResult { SUCCESS = 0, ERR_NOT_FOUND = 1, ERR_NOT_OPEN = 2 }

    public sealed class DisplayAPI
    {
        static string Folder => Environment.GetEnvironmentVariable("OBLARO_DEVICE_STUBS") ?? "";
        bool open;

        public DisplayResult OpenMonPrinter(OpenType type, string printer)
        {
            string list = Path.Combine(Folder, "colordisplays.txt");
            if (type != OpenType.TYPE_DISPLAY || !File.Exists(list) || !File.ReadAllLines(list).Contains(printer, StringComparer.OrdinalIgnoreCase)) return DisplayResult.ERR_NOT_FOUND;
            open = true;
            return DisplayResult.SUCCESS;
        }

        public DisplayResult DirectIOEx(byte[] commands, int timeout)
        {
            if (!open) return DisplayResult.ERR_NOT_OPEN;
            using (FileStream file = new FileStream(Path.Combine(Folder, "colordisplay.bin"), FileMode.Append)) file.Write(commands, 0, commands.Length);
            return DisplayResult.SUCCESS;
        }

        public DisplayResult GetResponseRequest(int token, int timeout)
        {
            return open ? DisplayResult.SUCCESS : DisplayResult.ERR_NOT_OPEN;
        }

        public DisplayResult CloseMonPrinter()
        {
            if (!open) return DisplayResult.ERR_NOT_OPEN;
            open = false;
            return DisplayResult.SUCCESS;
        }
    }
}
