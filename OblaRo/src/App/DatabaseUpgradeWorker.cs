/*
 * Upgrades this installation's databases in a child process and reports to its parent through JSON
 * lines on standard output. It first validates the install folder, the job id, the update lock,
 * the pending request and the manifest target, then confirms that the parent is this
 * installation's Login executable. While impersonating the parent's token, ReadContext waits for a
 * protected handoff file in the parent's profile, decrypts it along with the saved credential, and
 * builds the database context. The worker then prints READY and waits for GO. It also requires the
 * parent to have exited while another handle still holds the lock. Only then does it resolve
 * targets, choose a fresh backup folder and run the migrations; any exception ends with a single
 * Failed line and exit code 1.
 */
using OblaRo.Core;
using OblaRo.DatabaseUpgrade;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using SQLitePCL;

namespace OblaRo.App;

// Hidden entry point that runs the database upgrade. The credential owner is
// the already running local Login process of this installation.
internal static class DatabaseUpgradeWorker
{
    /// <summary>
    /// Opens the parent's token so that the parent user's profile folder and protected files can be
    /// reached under impersonation.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
        IntPtr process, uint access, out SafeAccessTokenHandle token);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        ref Guid folder, uint flags, IntPtr token, out IntPtr path);

    /// <summary>
    /// Used by Unprotect to decrypt the handoff, credential and sync files.
    /// </summary>
    [DllImport("ncrypt.dll")]
    private static extern int NCryptUnprotectSecret(
        IntPtr descriptor, uint flags, byte[] data, uint size,
        IntPtr allocator, IntPtr window, out IntPtr clear, out uint clearSize);
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr value);

    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint flags);

    /// <summary>
    /// The parent id arrives as text; a parse failure ends up in the same Failed output as any
    /// other error.
    /// </summary>
    internal static void Run(string root, string job, string parentText)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        SetErrorMode(0x0001 | 0x0002 | 0x8000); // fail critical errors, never open dialogs
        try
        {
            RunCore(root, job, int.Parse(parentText, CultureInfo.InvariantCulture));
        }
        catch (Exception error)
        {
            // Only the exception's type name is reported, not its message.
            Console.Out.WriteLine(JsonSerializer.Serialize(new
            {
                State = "Failed",
                Message = "Database upgrade needs review; backups and version journals are retained.",
                Detail = error.GetType().Name
            }));
            Console.Out.Flush();
            Environment.ExitCode = 1;
        }
    }

    private static void RunCore(string root, string job, int parentId)
    {
        // The normalised root must equal this executable's own folder, compared
        // case-insensitively, so the worker only upgrades the installation it runs from.
        root = InstalledDatabases.LocalPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The job must be exactly 32 lowercase hex digits before it is used in any path.
        if (!root.Equals(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)
            || !Regex.IsMatch(job, "^[a-f0-9]{32}$"))
            throw new InvalidDataException("Invalid database upgrade context.");
        string statusFolder = LoginUpgradeStatus.Folder(root);
        // If this process could open the lock exclusively, no other process holds it and there is
        // no update owner.
        if (!Owned(Path.Combine(statusFolder, "update.lock")))
            throw new InvalidDataException("No local update owner.");
        using JsonDocument pending = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(statusFolder, "pending.json")));
        // Refuses a request whose job differs from the pending one.
        if (pending.RootElement.GetProperty("Job").GetString() != job)
            throw new InvalidDataException("Stale database request.");
        using JsonDocument manifestDocument = JsonDocument.Parse(
            File.ReadAllText(Path.Combine(statusFolder, job, "package", "update.json")));
        // The manifest and the pending request must name the same target.
        if (manifestDocument.RootElement.GetProperty("TargetId").GetString() !=
            pending.RootElement.GetProperty("Package").GetProperty("TargetId").GetString())
            throw new InvalidDataException("Database plan target mismatch.");
        MigrationPlan planned = MigrationPlan.Read(
            manifestDocument.RootElement.GetProperty("Database"));

        using Process parent = Process.GetProcessById(parentId);
        // The parent must be this installation's OblaRo.JALTAVIK.exe and not this process itself.
        if (!string.Equals(parent.MainModule?.FileName,
                Path.Combine(root, "OblaRo.JALTAVIK.exe"), StringComparison.OrdinalIgnoreCase)
            || parentId == Environment.ProcessId)
            throw new InvalidDataException("The credential owner must be this installation's Login process.");
        // On failure, Win32Exception picks up the last Win32 error recorded by the call.
        if (!OpenProcessToken(parent.Handle, 0x000A, out SafeAccessTokenHandle token))
            throw new Win32Exception();
        using (token)
        {
            // Only reading the handoff and credentials runs as the parent user; the migration
            // afterwards runs under this process's own identity.
            InstalledDatabaseContext context = WindowsIdentity.RunImpersonated(token, () =>
                ReadContext(root, job, parent, token));
            // Handshake step: any reply other than GO, including end of input, returns without
            // migrating.
            Console.Out.WriteLine("READY");
            Console.Out.Flush();
            if (Console.In.ReadLine() != "GO") return;
            // Before any database is touched, the parent must have exited and the lock must still
            // be held by another handle.
            if (!parent.HasExited || !Owned(Path.Combine(statusFolder, "update.lock")))
                throw new InvalidDataException("Login has not released the upgrade.");
            IReadOnlyList<MigrationTarget> targets = InstalledDatabases.Resolve(
                root, context, planned);
            // A new GUID-named subfolder keeps each run's backups separate.
            string backupFolder = InstalledDatabases.LocalPath(Path.Combine(statusFolder, job,
                "database-backups", Guid.NewGuid().ToString("N")));
            // Initialises the SQLite native provider before the migrations run.
            Batteries_V2.Init();
            // Each progress detail is written and flushed as its own JSON line, so the parent sees
            // it at once.
            MigrationEngine migration = new(detail =>
            {
                Console.Out.WriteLine(JsonSerializer.Serialize(new
                {
                    State = "Migrating",
                    Detail = detail
                }));
                Console.Out.Flush();
            });
            IReadOnlyList<MigrationEvidence> evidence = migration.Run(
                planned, context.Role, targets, backupFolder);
            // Reports only the number of evidence records.
            Console.Out.WriteLine(JsonSerializer.Serialize(new
            {
                State = "Complete",
                Message = "Database migrations completed and recorded.",
                evidence.Count
            }));
            Console.Out.Flush();
        }
    }

    private static InstalledDatabaseContext ReadContext(
        string root, string job, Process parent, SafeAccessTokenHandle token)
    {
        // Resolved with the parent's token, so the path is that user's folder rather than this
        // process's.
        Guid roaming = new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
        Marshal.ThrowExceptionForHR(SHGetKnownFolderPath(
            ref roaming, 0, token.DangerousGetHandle(), out IntPtr folderPointer));
        string appData;
        // The shell-allocated string is freed even if copying it fails.
        try { appData = Marshal.PtrToStringUni(folderPointer)!; }
        finally { Marshal.FreeCoTaskMem(folderPointer); }
        string path = Path.Combine(appData, "OblaRo", "Connections", "upgrade-" + job + ".protected");
        // Checks every 200 ms until the handoff appears, and gives up if the parent exits or no
        // longer holds the lock.
        while (!File.Exists(path))
        {
            if (parent.HasExited || !Owned(Path.Combine(LoginUpgradeStatus.Folder(root), "update.lock")))
                throw new InvalidDataException("Login upgrade owner ended.");
            Thread.Sleep(200);
        }
        using JsonDocument document = ReadProtected(path);
        JsonElement handoff = document.RootElement;
        // The handoff must match this job, the parent's process id and the root, so a file left by
        // another run is refused.
        if (handoff.GetProperty("Job").GetString() != job ||
            handoff.GetProperty("ParentId").GetInt32() != parent.Id ||
            !root.Equals(handoff.GetProperty("Root").GetString(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Database handoff does not match Login.");
        // This path is synchronous, so it blocks on the async read.
        MsiInstallation installation = MsiInstallation
            .ReadAsync(handoff.GetProperty("MsiPath").GetString()!).GetAwaiter().GetResult();
        VerifiedInstallationProfile profile = JsonSerializer.Deserialize<VerifiedInstallationProfile>(
            handoff.GetProperty("Profile")) ?? throw new InvalidDataException("Saved targets are unavailable.");
        IReadOnlyList<FirebirdTarget> targets = profile.Resolve(installation);
        // The handoff file is deleted only after the profile resolves; earlier failures leave it
        // in place.
        File.Delete(path);
        string[]? credential = null;
        // Tries the current key first, then the legacy key, and stops at the first file with a
        // non-blank user and a non-empty password. If neither qualifies, the last file read is
        // what the check below sees.
        foreach (string key in new[]
                 {
                     ConnectionCredentialIdentity.Key(installation, targets),
                     ConnectionCredentialIdentity.LegacyKey(installation, targets)
                 })
        {
            string candidate = Path.Combine(
                appData, "OblaRo", "Connections", key + ".protected");
            if (!File.Exists(candidate))
                continue;
            using (JsonDocument stored = ReadProtected(candidate))
                credential = JsonSerializer.Deserialize<string[]>(stored.RootElement);
            if (credential is { Length: 2 } && !string.IsNullOrWhiteSpace(credential[0]) &&
                !string.IsNullOrEmpty(credential[1]))
                break;
        }
        string password;
        // The stored user must equal the profile's user exactly.
        if (credential is not { Length: 2 } || credential[0] != profile.User ||
            string.IsNullOrEmpty(credential[1]))
            throw new InvalidDataException("Verify the database connection before its upgrade.");
        password = credential[1];
        string? syncDirectory = null;
        // Hex SHA-256 of the upper-cased MSI path, so the same path in any letter case maps to the
        // same marker file.
        string fingerprintPath = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(installation.FilePath.ToUpperInvariant())));
        string activePath = Path.Combine(appData, "OblaRo", "Sync", fingerprintPath + ".active");
        if (File.Exists(activePath))
        {
            string identity = File.ReadAllText(activePath).Trim();
            // The identity must be "sync-" followed by 64 hex digits before it becomes part of a
            // file name.
            if (!Regex.IsMatch(identity, "^sync-[A-Fa-f0-9]{64}$"))
                throw new InvalidDataException("Invalid active synchronization identity.");
            using JsonDocument configuration = ReadProtected(Path.Combine(
                appData, "OblaRo", "Connections", identity + ".protected"));
            // The sync configuration must belong to this installation by both fingerprint and MSI
            // path.
            if (configuration.RootElement.GetProperty("Fingerprint").GetString() !=
                    installation.Fingerprint
                || !installation.FilePath.Equals(
                    configuration.RootElement.GetProperty("MsiPath").GetString(),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Synchronization belongs to another configuration.");
            string local = InstalledDatabases.LocalPath(
                configuration.RootElement.GetProperty("WorkingDirectory").GetString()!);
            // The trailing separator stops a sibling folder whose name merely begins with Sync
            // from passing the prefix test.
            if (!local.StartsWith(
                    Path.Combine(appData, "OblaRo", "Sync") + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Synchronization state is outside its saved local directory.");
            syncDirectory = local;
        }
        var installationContext = new InstalledDatabaseContext(
            installation, profile, InstalledDatabases.Role(installation.Configuration),
            credential[0], password, syncDirectory);
        // Clears the array's references once the context holds the values.
        Array.Clear(credential);
        return installationContext;
    }

    private static JsonDocument ReadProtected(string path)
    {
        byte[] encoded = Unprotect(path);
        // The decrypted bytes are zeroed whether or not parsing succeeds.
        try { return JsonDocument.Parse(Encoding.UTF8.GetString(encoded)); }
        finally { CryptographicOperations.ZeroMemory(encoded); }
    }

    private static byte[] Unprotect(string path)
    {
        // Both the file size and the decrypted size are capped at 1048576 bytes, and an empty file
        // is refused.
        if (new FileInfo(path).Length is <= 0 or > 1048576)
            throw new InvalidDataException("Invalid protected profile.");
        byte[] data = File.ReadAllBytes(path);
        IntPtr clear = IntPtr.Zero;
        uint clearSize = 0;
        try
        {
            if (NCryptUnprotectSecret(IntPtr.Zero, 0x40, data, (uint)data.Length,
                    IntPtr.Zero, IntPtr.Zero, out clear, out clearSize) != 0 ||
                clearSize is 0 or > 1048576)
                throw new CryptographicException("The saved profile could not be read.");
            // Copied into managed memory so that the native buffer can be wiped and freed in the
            // finally block.
            byte[] encoded = new byte[(int)clearSize];
            Marshal.Copy(clear, encoded, 0, encoded.Length);
            return encoded;
        }
        finally
        {
            if (clear != IntPtr.Zero)
            {
                // Overwrites the native plaintext byte by byte before LocalFree releases it.
                for (int i = 0; i < clearSize; i++)
                    Marshal.WriteByte(clear, i, 0);
                LocalFree(clear);
            }
        }
    }

    /// <summary>
    /// Inverted test: an open with FileShare.None succeeds only when no one else has the file open,
    /// which means there is no owner and the method returns false. The caught error code means
    /// another handle holds the file; other IO errors, such as a missing file, propagate.
    /// </summary>
    private static bool Owned(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) == 32) { return true; }
    }
}
