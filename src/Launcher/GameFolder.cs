/*
 * Locates the game folder, reads its version and starts the game. In Find, every candidate counts
 * only if Spinlock.exe exists in it; otherwise the next candidate is tried. Start runs that
 * executable from its own folder and passes the join key through the child's environment.
 */
namespace Spinlock.Launcher;

using System.Diagnostics;

/// <summary>
/// Where the game lives, which version it is, and how it is started.
/// </summary>
public static class GameFolder
{
    public const string ExeName = "Spinlock.exe";
    public const string JoinKeyVariable = "SPINLOCK_JOIN_KEY";

    /// <summary>
    /// The folder the game lives in: the --game argument, then SPINLOCK_GAME_DIR,
    /// then the install folder, and, unless a feed is set, a Builds/Game folder
    /// in the launcher's folder or any folder above it.
    /// </summary>
    public static string? Find(string[] args, string installDir)
    {
        // The loop stops one short of the end, so a trailing --game with no value is skipped. The
        // first --game whose folder holds the game wins.
        for (var index = 0; index < args.Length - 1; index++)
            if (args[index] == "--game" && HasGame(args[index + 1]))
                return Path.GetFullPath(args[index + 1]);

        var overridden = Environment.GetEnvironmentVariable("SPINLOCK_GAME_DIR");
        if (!string.IsNullOrWhiteSpace(overridden) && HasGame(overridden))
            return Path.GetFullPath(overridden);

        // Unlike the two overrides, the install folder is returned as given, not made absolute.
        if (HasGame(installDir)) return installDir;

        // With a feed set, only the installed game is used.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SPINLOCK_GAME_FEED"))) return null;

        // A source checkout, with the build in Builds/Game.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var candidate = Path.Combine(directory.FullName, "Builds", "Game");
            if (HasGame(candidate)) return candidate;
        }

        return null;
    }

    public static string? Version(string? folder)
    {
        var descriptor = folder is null ? null : Path.Combine(folder, "version.txt");
        // Returns null when the folder is null or version.txt is missing or empty; otherwise
        // returns the file's first line, trimmed.
        return descriptor is not null && File.Exists(descriptor) ? File.ReadLines(descriptor).FirstOrDefault()?.Trim() : null;
    }

    private static bool HasGame(string folder) => File.Exists(Path.Combine(folder, ExeName));

    /// <summary>
    /// The join key reaches the game as an environment variable, not on the
    /// command line.
    /// </summary>
    public static Process? Start(string folder, string? joinKey)
    {
        var info = new ProcessStartInfo(Path.Combine(folder, ExeName))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
        };
        // The child inherits the launcher's environment, so removing the variable first stops an
        // inherited key reaching the game when no key is given. Environment changes apply only
        // because UseShellExecute is false.
        info.Environment.Remove(JoinKeyVariable);
        if (!string.IsNullOrEmpty(joinKey)) info.Environment[JoinKeyVariable] = joinKey;
        return Process.Start(info);
    }
}
