/*
 * Keeps one optional setting, the game's install folder, as a small JSON object in launcher.json
 * inside the per-user Spinlock Launcher folder. GameFolder returns null for a missing, unreadable,
 * malformed or relative value. SetGameFolder rewrites the whole file through a temporary copy.
 */
using System.Text.Json;

namespace Spinlock.Launcher;

/// <summary>
/// The launcher's own memory of which folder the game lives in, so "Open game folder"
/// can jump straight to it. Plain JSON in the per-user launcher folder; a corrupt or
/// missing file just reads as "unset".
/// </summary>
public static class LauncherSettings
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Spinlock Launcher");

    private static string FilePath => Path.Combine(Folder, "launcher.json");

    /// <summary>The saved game folder (a full path), or null if none recorded.</summary>
    public static string? GameFolder()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(FilePath));
            var dir = doc.RootElement.TryGetProperty("gameFolder", out var d) ? d.GetString() : null;
            // Relative paths are rejected and full paths are canonicalised, so
            // C:\Games\..\Spinlock comes back as C:\Spinlock.
            return string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir) ? null : Path.GetFullPath(dir);
        }
        catch (Exception) // corrupt or unreadable settings file
        {
            return null;
        }
    }

    /// <summary>Remember the game folder. Passing <c>null</c> clears it.</summary>
    public static void SetGameFolder(string? dir)
    {
        Directory.CreateDirectory(Folder);
        var tmp = FilePath + ".new";
        using (var stream = File.Create(tmp))
        using (var j = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            j.WriteStartObject();
            // With null the object is written empty, which GameFolder reads back as unset.
            if (dir != null) j.WriteString("gameFolder", dir);
            j.WriteEndObject();
        }
        // The writer and stream are disposed before the move, so launcher.json is only replaced by
        // a fully written file.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
