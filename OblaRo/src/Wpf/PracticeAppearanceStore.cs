/*
 * Stores the appearance selection as JSON under LocalApplicationData\OblaRo.Native\Settings. It
 * keeps one file per 64-hex-digit workspace identity plus one shared startup file. Reads refuse
 * paths that pass through a reparse point, files outside 1 byte to 16 KiB, and the wrong version
 * or identity; anything that passes goes through Validate. Writes validate first, then write a
 * uniquely named temporary file, flush it to disk, and move it over the target. SaveForNextStart
 * writes the identity file before the startup file.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using OblaRo.App;

namespace OblaRo.Wpf;

internal static class PracticeAppearanceStore
{
    /// <summary>
    /// Walks from the path up through every parent until GetDirectoryName yields null or empty.
    /// Only entries that exist are checked. For example, ...\Settings\&lt;id&gt;\appearance.json
    /// checks the file, the &lt;id&gt; folder, Settings and so on up to the root; a symbolic link
    /// or junction at any level throws.
    /// </summary>
    private static void RequireOrdinaryPath(string path)
    {
        for (var current = path; !string.IsNullOrEmpty(current); current = System.IO.Path.GetDirectoryName(current))
        {
            if ((System.IO.File.Exists(current) || System.IO.Directory.Exists(current))
                && (System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0)
            {
                throw new System.IO.IOException("Appearance settings must use a local ordinary path.");
            }
        }
    }

    private static string FileName(string identity)
    {
        // The identity must be exactly 64 hex digits in either case, so it cannot carry separators
        // or "..".
        if (identity.Length != 64 || identity.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new System.IO.InvalidDataException("The appearance workspace identity is invalid.");
        }

        var local = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OblaRo.Native",
            "Settings"));
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(local, identity, "appearance.json"));
        // Appending the separator keeps a sibling such as "Settings2" from passing the prefix
        // test. The comparison ignores case.
        if (!path.StartsWith(local + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new System.IO.InvalidDataException("The appearance workspace path is invalid.");
        }
        return path;
    }

    /// <summary>
    /// A single file shared by all identities, sitting directly in the Settings folder.
    /// </summary>
    private static string StartupFileName() => System.IO.Path.GetFullPath(System.IO.Path.Combine(
        System.IO.Path.GetFullPath(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OblaRo.Native",
            "Settings")),
        "startup-appearance.json"));

    /// <summary>
    /// The stored Identity is compared on read, so a file copied into another workspace's folder is
    /// refused.
    /// </summary>
    private sealed record Document(int Version, string Identity, AppearancePanelSelection Selection);
    private sealed record StartupDocument(int Version, AppearancePanelSelection Selection);

    public static AppearancePanelSelection? Read(string identity)
    {
        var file = FileName(identity);
        RequireOrdinaryPath(file);
        // A missing file means nothing was saved and returns null rather than throwing.
        if (!System.IO.File.Exists(file)) { return null; }
        var length = new System.IO.FileInfo(file).Length;
        // Empty files and files over 16384 bytes are rejected before any parsing.
        if (length <= 0 || length > 16 * 1024)
        {
            throw new System.IO.InvalidDataException("The appearance file could not be read.");
        }
        using var stream = System.IO.File.OpenRead(file);
        var value = JsonSerializer.Deserialize<Document>(stream, new JsonSerializerOptions { MaxDepth = 6 });
        // A JSON null, any version other than 1, a missing Selection, or an identity differing
        // even only in letter case (ordinal comparison) all throw.
        if (value is not { Version: 1 } || value.Identity != identity || value.Selection is not { } selection)
        {
            throw new System.IO.InvalidDataException("The appearance file does not belong to this installation.");
        }
        return Validate(selection);
    }

    public static AppearancePanelSelection? ReadStartup()
    {
        var file = StartupFileName();
        RequireOrdinaryPath(file);
        if (!System.IO.File.Exists(file)) { return null; }
        var length = new System.IO.FileInfo(file).Length;
        if (length <= 0 || length > 16 * 1024)
        {
            throw new System.IO.InvalidDataException("The startup appearance file could not be read.");
        }
        using var stream = System.IO.File.OpenRead(file);
        var value = JsonSerializer.Deserialize<StartupDocument>(stream, new JsonSerializerOptions { MaxDepth = 6 });
        if (value is not { Version: 1, Selection: { } selection })
        {
            throw new System.IO.InvalidDataException("The startup appearance file is invalid.");
        }
        return Validate(selection);
    }

    /// <summary>
    /// Returns a copy and never changes the argument. Sizes must be finite and within inclusive
    /// ranges: 16 passes but 16.5, NaN and infinity fail. Indent must lie between 12 and 30. For
    /// super-lite themes, SoftButtons, CenterLight and LoginButtons are forced off whatever was
    /// chosen; other themes keep them.
    /// </summary>
    public static AppearancePanelSelection Validate(AppearancePanelSelection selection)
    {
        if (!PosAppearance.IsKnown(selection.ThemeId))
        {
            throw new System.IO.InvalidDataException("Choose an available appearance.");
        }
        if (selection.ButtonStyle is not ("original" or "filled" or "soft" or "outline" or "raised"))
        {
            throw new System.IO.InvalidDataException("Choose an available button style.");
        }
        if (!double.IsFinite(selection.ModifierSize) || selection.ModifierSize is < 10 or > 16
            || !double.IsFinite(selection.ModifierIndent) || selection.ModifierIndent is < 12 or > 30
            || selection.ModifierColor is not ("Ink" or "Muted" or "Accent"))
        {
            throw new System.IO.InvalidDataException("Choose an available modifier appearance.");
        }
        var superLite = PosAppearance.IsSuperLiteId(selection.ThemeId);
        return selection with
        {
            SoftButtons = !superLite && selection.SoftButtons,
            CenterLight = !superLite && selection.CenterLight,
            LoginButtons = !superLite && selection.LoginButtons
        };
    }

    public static void Save(string identity, AppearancePanelSelection selection)
    {
        selection = Validate(selection);
        var file = FileName(identity);
        var folder = System.IO.Path.GetDirectoryName(file)!;
        // The folder is checked before it is created, so an existing linked folder is refused
        // before anything is written.
        RequireOrdinaryPath(folder);
        System.IO.Directory.CreateDirectory(folder);
        RequireOrdinaryPath(file);
        // A random suffix beside the target keeps concurrent saves apart. With FileMode.CreateNew,
        // the open fails rather than reuse an existing file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            RequireOrdinaryPath(temporary);
            using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                JsonSerializer.Serialize(stream, new Document(1, identity, selection));
                // Flushing through to disk before the move means the replaced file is never left
                // holding unwritten data.
                stream.Flush(true);
            }
            RequireOrdinaryPath(file);
            RequireOrdinaryPath(temporary);
            // Overwrite is allowed, so an earlier selection is replaced in one move.
            System.IO.File.Move(temporary, file, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists and nothing is deleted.
            // If writing failed, the partial file is removed here.
            RequireOrdinaryPath(temporary);
            if (System.IO.File.Exists(temporary))
            {
                System.IO.File.Delete(temporary);
            }
        }
    }

    public static void SaveForNextStart(string identity, AppearancePanelSelection selection)
    {
        // Save runs first, so if it throws, the startup file keeps its previous content.
        selection = Validate(selection);
        Save(identity, selection);
        var file = StartupFileName();
        var folder = System.IO.Path.GetDirectoryName(file)!;
        RequireOrdinaryPath(folder);
        System.IO.Directory.CreateDirectory(folder);
        RequireOrdinaryPath(file);
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            RequireOrdinaryPath(temporary);
            using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                JsonSerializer.Serialize(stream, new StartupDocument(1, selection));
                stream.Flush(true);
            }
            RequireOrdinaryPath(file);
            RequireOrdinaryPath(temporary);
            System.IO.File.Move(temporary, file, true);
        }
        finally
        {
            RequireOrdinaryPath(temporary);
            if (System.IO.File.Exists(temporary))
            {
                System.IO.File.Delete(temporary);
            }
        }
    }
}
