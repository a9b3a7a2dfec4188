/*
 * Locates and parses MSI.DAT to get the installation's partner ID and station number, and provides
 * the local-path check that RemoteLocalStatus also relies on. DefaultPath prefers a registry
 * setting and falls back to a fixed path. Read checks the path and file name, caps the size, then
 * requires exactly one value for each of two tags.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OblaRo.Remote;

public sealed record RemoteMsiIdentity(string MsiPath, string PartnerId, string Station)
{
    public static string DefaultPath()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OblaRo");
            // The registry value is used only when it is fully qualified; anything else falls
            // through to the default.
            if (key?.GetValue("MsiPath") is string value && Path.IsPathFullyQualified(value)) return value;
        }

        return @"C:\OblaRo\MSI.DAT";
    }

    public static RemoteMsiIdentity Read(string path)
    {
        AssertLocalPath(path);
        if (!Path.GetFileName(path).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Select MSI.DAT.");
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length <= 0 || file.Length > 1024 * 1024) throw new InvalidDataException("Invalid MSI.DAT.");
        // Latin-1 maps every byte to a character, so any content decodes, but the true flag lets a
        // byte-order mark choose another encoding.
        using var reader = new StreamReader(file, Encoding.Latin1, true);
        var content = reader.ReadToEnd();
        string Tag(string name)
        {
            // Tag values cannot contain angle brackets, and zero matches and duplicate matches are
            // both rejected.
            var values = Regex.Matches(content, "<" + name + ">([^<>]*)</" + name + ">",
                RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            if (values.Count != 1) throw new InvalidDataException("MSI.DAT identity is missing or ambiguous.");
            return values[0].Groups[1].Value.Trim();
        }

        var partner = Tag("IDPARTNET");
        var stationText = Tag("STATION");
        if (partner.Length is < 1 or > 80 || partner.Any(char.IsControl) ||
            !int.TryParse(stationText, out var station) || station is < 0 or > 99)
            throw new InvalidDataException("MSI.DAT needs its assigned Partner ID and station.");
        // The station is normalized, so a tag value of " 07 " is trimmed, parsed as 7 and stored
        // as "7".
        return new RemoteMsiIdentity(Path.GetFullPath(path), partner, station.ToString(CultureInfo.InvariantCulture));
    }

    public static void AssertLocalPath(string path)
    {
        // Rejects blank, relative and UNC paths. On Windows it also requires a drive letter, no
        // further colon such as a stream suffix, and a fixed drive.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\") ||
            (OperatingSystem.IsWindows() && (path.Length < 4 || path[1] != ':' || path[2..].Contains(':') ||
                                             new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Fixed)))
            throw new InvalidDataException("A local file is required.");
        // Walks from the full path up to the root and refuses the path if any existing component
        // is a reparse point, such as a symbolic link or junction.
        for (var existing = Path.GetFullPath(path); !string.IsNullOrEmpty(existing); existing = Path.GetDirectoryName(existing))
        {
            if ((File.Exists(existing) || Directory.Exists(existing)) &&
                (File.GetAttributes(existing) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Linked installation files are not supported.");
        }
    }
}
