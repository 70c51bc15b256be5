/*
 * The entry point registers Velopack's uninstall hook before starting the Avalonia desktop app.
 * The hook deletes the game folders and the launcher's settings folder.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Velopack;

namespace Spinlock.Launcher;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack handles its install and uninstall hooks here, before any window is created.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => RemoveLauncherData())
            .Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Runs before Velopack uninstalls the launcher: remove the installed game copy and
    /// the launcher's own data, then let Velopack delete the app itself.</summary>
    static void RemoveLauncherData()
    {
        try
        {
            var installer = new GameInstaller(true);
            GameInstaller.RemoveGame(installer.InstallDir);
            GameInstaller.RemoveGame(installer.DefaultDir);
        }
        catch (Exception) { }   // uninstalling must not fail here
        // A separate try block means the settings folder is still removed when deleting the game
        // throws.
        try
        {
            if (Directory.Exists(LauncherSettings.Folder)) Directory.Delete(LauncherSettings.Folder, true);
        }
        catch (Exception) { }   // Velopack deletes the app regardless
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
