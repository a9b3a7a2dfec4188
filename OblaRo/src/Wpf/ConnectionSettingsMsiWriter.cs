/*
 * Saves a draft as MSI.DAT in the draft's installation folder. A missing file is created by
 * MsiInstallationWriter. An existing file is replaced through a temporary file that is written,
 * read back, compared and parsed before File.Replace swaps it in and keeps a timestamped backup.
 * The saved installation is then reread from disk.
 */
using OblaRo.Core;
using System.IO;
using System.Text;

namespace OblaRo.Wpf;

/// <summary>Creates or updates an existing MSI.DAT without changing unrelated settings.</summary>
internal static class ConnectionSettingsMsiWriter
{
    internal static async Task<(MsiInstallation Installation, String BackupPath)> SaveAsync(String path, JaltaVikDraft draft, CancellationToken cancellation = default)
    {
        // Surrounding whitespace and quotes are stripped, so a pasted quoted path still resolves.
        var full = Path.GetFullPath(path.Trim().Trim('"'));
        if (!Path.GetFileName(full).Equals("MSI.DAT", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The file must be named MSI.DAT.");
        var folder = Path.GetDirectoryName(full)!;
        // The trailing separator is trimmed because GetDirectoryName returns the folder without
        // one.
        if (!folder.Equals(Path.GetFullPath(draft.InstallationFolder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new FormatException("The installation folder must match the MSI.DAT folder.");
        if (!File.Exists(full))
            return (await MsiInstallationWriter.CreateAsync(full, draft, cancellation), null!);
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The exception fallbacks make unmappable characters fail instead of silently becoming
        // '?'.
        var encoding = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        byte[] bytes;
        try { bytes = encoding.GetBytes(draft.Serialize()); }
        catch (EncoderFallbackException) { throw new FormatException("These characters cannot be saved in the configured Windows text format."); }
        if (bytes.Length>1048576) throw new FormatException("Configuration is too large.");
        var temporary = Path.Combine(folder, ".msi-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The finally block deletes the temporary file when any step throws, since a successful
        // Replace has already moved it.
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellation);
                await stream.FlushAsync(cancellation);
                // Flush(true) also asks the operating system to write its buffers to disk.
                stream.Flush(true);
            }
            cancellation.ThrowIfCancellationRequested();
            var written = await File.ReadAllBytesAsync(temporary, cancellation);
            if (!written.AsSpan().SequenceEqual(bytes)) throw new IOException("The new MSI.DAT could not be verified before saving.");
            // The parsed result is discarded; parsing only rejects content that could not be read
            // back.
            MsiConfiguration.Parse(encoding.GetString(written));
            var backup = Path.Combine(folder, "MSI.DAT.backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..6]);
            File.Replace(temporary, full, backup, true);
            return (await MsiInstallation.ReadAsync(full), backup);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
