using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.Wpf;

/// <summary>
/// The BackOffice web origin (scheme, host and port only) that the KitchenHub menu opens, saved
/// for one station profile: the MSI.DAT file, its fingerprint and the station number.
/// </summary>
internal static class BackOfficeOrigin
{
    internal static string ProfileKey(string sourcePath, string fingerprint, int station) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            sourcePath + "\n" + fingerprint + "\n" + station.ToString(CultureInfo.InvariantCulture))));

    /// <summary>
    /// Accepts an absolute http or https address without credentials, page, query or fragment,
    /// and returns its origin; anything else throws ArgumentException with the message shown to
    /// the cashier.
    /// </summary>
    internal static Uri Parse(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
            throw new ArgumentException("Enter the BackOffice address without a page or credentials, for example https://backoffice.example.com.");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>The saved origin of the profile, or null when none was saved.</summary>
    internal static Uri? Load(string profile)
    {
        var path = FilePath(profile);
        return File.Exists(path) ? Parse(File.ReadAllText(path, Encoding.UTF8)) : null;
    }

    internal static void Save(string profile, Uri origin)
    {
        var destination = FilePath(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, Parse(origin.AbsoluteUri).AbsoluteUri, Encoding.UTF8);
            File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Throws unless the origin answers a plain request with a success status.</summary>
    internal static async Task VerifyAsync(Uri origin, CancellationToken cancellation)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        using var response = await client.GetAsync(origin, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
            throw new IOException("BackOffice answered " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + ".");
    }

    /// <summary>The page opened for the menu: the BackOffice origin itself, where the cashier signs in.</summary>
    internal static Uri MenuUri(Uri origin) => origin;

    private static string FilePath(string profile) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblaRo", "BackOffice", profile + ".origin");
}
