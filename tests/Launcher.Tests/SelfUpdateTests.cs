/*
 * Checks that the launcher's signed release feed only yields assets when its signature holds, and
 * that the uninstall hook, started as a separate process with no display, removes the game's
 * installed files and the launcher's settings folder. The feed test signs a list with `Publisher`,
 * reads it back through `SignedFeed`, then overwrites the signed file with three unacceptable
 * contents and expects each to be refused.
 */
using System.Diagnostics;
using System.Text;
using Spinlock.Launcher;
using Spinlock.Stubs;

namespace Spinlock.Tests;

public class SelfUpdateTests
{
    const string List = """{"Assets":[{"PackageId":"SpinlockLauncher","Version":"1.1.0","Type":"Full","FileName":"SpinlockLauncher-1.1.0-linux-full.nupkg","SHA256":"00","Size":10}]}""";

    [Fact]
    public async Task SignedFeedGivesTheAssetsOfASignedListOnly()
    {
        var feed = Sandbox.Folder();
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), List);
        Publisher.SignLauncherFeed(feed, "linux");
        var source = new SignedFeed(feed);
        var asset = Assert.Single((await source.GetReleaseFeed(null, "SpinlockLauncher", "linux")).Assets);
        Assert.Equal(("1.1.0", "SpinlockLauncher-1.1.0-linux-full.nupkg"), (asset.Version.ToString(), asset.FileName));

        var signed = Path.Combine(feed, "releases.linux.signed.json");
        // Swaps the Base64 payload inside the signed file for one whose SHA256 field reads "01",
        // so the content changes but the signature stays the same.
        var altered = File.ReadAllText(signed).Replace(Convert.ToBase64String(Encoding.UTF8.GetBytes(List)),
            Convert.ToBase64String(Encoding.UTF8.GetBytes(List.Replace("\"00\"", "\"01\""))));
        // The three refused inputs are the bare unsigned list, the tampered signed file, and the
        // list signed under the game's kind instead of the launcher's.
        foreach (var refused in new[] { Encoding.UTF8.GetBytes(List), Encoding.UTF8.GetBytes(altered), Publisher.Sign(Publisher.GameKind, Encoding.UTF8.GetBytes(List)) })
        {
            File.WriteAllBytes(signed, refused);
            await Assert.ThrowsAsync<UntrustedException>(() => source.GetReleaseFeed(null, "SpinlockLauncher", "linux"));
        }
    }

    [Fact]
    public void UninstallHookRemovesTheGameAndTheLaunchersDataWithoutAWindow()
    {
        var data = Sandbox.NewDataFolder();
        var game = Path.Combine(Sandbox.Folder(), GameInstaller.FolderName);
        Sandbox.Write(game, "Spinlock.exe", "");
        Sandbox.Write(game, "data/a.txt", "a");
        Sandbox.Write(game, "data/mine.txt", "the player's own");
        Sandbox.Write(game, "install.json", """{"version":"1.0","files":{"Spinlock.exe":"","data/a.txt":""}}""");
        // Makes the sandbox folder the installer's game folder before the launcher process runs.
        new GameInstaller(false).UseFolder(game);

        var start = new ProcessStartInfo("dotnet", [typeof(GameInstaller).Assembly.Location, "--veloapp-uninstall", "1.0.0"]);
        start.Environment["XDG_DATA_HOME"] = data;
        // With DISPLAY removed the hook has no screen to open a window on, yet it must still exit
        // with code 0 within 30 seconds.
        start.Environment.Remove("DISPLAY");
        using var launcher = Process.Start(start)!;
        Assert.True(launcher.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, launcher.ExitCode);
        // Only the file not listed in install.json survives; the listed files and install.json
        // itself are gone.
        Assert.Equal([Path.Combine(game, "data", "mine.txt")], Directory.GetFiles(game, "*", SearchOption.AllDirectories));
        Assert.False(Directory.Exists(LauncherSettings.Folder));
    }
}
