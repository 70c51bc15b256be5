/*
 * What every test starts from: the window tests run on Avalonia's headless platform, built as
 * Program builds the app; tests run one at a time, since the launcher keeps its state in
 * environment variables and the user's data folder; and each test can take a new, empty data folder.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Spinlock.Launcher;
using Spinlock.Tests;

[assembly: AvaloniaTestApplication(typeof(Sandbox))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spinlock.Tests;

public static class Sandbox
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [ModuleInitializer]
    internal static void Start()
    {
        foreach (var name in new[] { "SPINLOCK_GAME_FEED", "SPINLOCK_GAME_DIR", "SPINLOCK_NEWS_URL", "SPINLOCK_UPDATE_FEED", "SPINLOCK_JOIN_KEY" })
            Environment.SetEnvironmentVariable(name, null);
        NewDataFolder();
    }

    /// <summary>Points the launcher's per-user data (settings, key, trust store) at a new empty folder.</summary>
    public static string NewDataFolder()
    {
        var folder = Folder();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    public static string Folder() => Directory.CreateTempSubdirectory("spinlock-test-").FullName;

    public static string Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
