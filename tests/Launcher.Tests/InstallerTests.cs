using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Spinlock.Launcher;
using Spinlock.Stubs;

namespace Spinlock.Tests;

public class InstallerTests
{
    internal static readonly Dictionary<string, string> Release1 = new()
    {
        ["Spinlock.exe"] = "#!/bin/sh\nexit 0\n", ["version.txt"] = "1.0", ["data/a.txt"] = "kept", ["data/old.txt"] = "old",
    };

    static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Publishes the files as a release with the stand-in publisher and points the launcher at that feed.</summary>
    internal static string Publish(Dictionary<string, string> files, string version)
    {
        var game = Sandbox.Folder();
        foreach (var (path, text) in files) Sandbox.Write(game, path, text);
        var feed = Sandbox.Folder();
        Publisher.PublishGame(game, version, feed);
        Environment.SetEnvironmentVariable("SPINLOCK_GAME_FEED", feed);
        return feed;
    }

    internal static async Task Install(GameInstaller installer)
    {
        var manifest = await installer.FetchManifestAsync(CancellationToken.None);
        Assert.NotNull(manifest);
        await installer.InstallAsync(manifest, new Progress<(long, long)>(), CancellationToken.None);
    }

    /// <summary>A new data folder, Release1 published and installed into a new game folder.</summary>
    internal static async Task<(GameInstaller Installer, string Dir)> Installed()
    {
        Sandbox.NewDataFolder();
        Publish(Release1, "1.0");
        var installer = new GameInstaller(false);
        var dir = Path.Combine(Sandbox.Folder(), GameInstaller.FolderName);
        installer.UseFolder(dir);
        await Install(installer);
        return (installer, dir);
    }

    [Fact]
    public async Task InstallPlacesTheReleaseAndRecordsIt()
    {
        var (installer, dir) = await Installed();
        foreach (var (path, text) in Release1)
            Assert.Equal(text, File.ReadAllText(Path.Combine(dir, path)));
        Assert.Equal("1.0", installer.InstalledVersion());
        Assert.True(File.Exists(Path.Combine(dir, "install.json")));
        Assert.False(installer.HasStoppedDownload);
        Assert.True(File.GetUnixFileMode(Path.Combine(dir, "Spinlock.exe")).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task UpdateFetchesOnlyChangedFilesAndRemovesOnlyWhatTheReleaseDropped()
    {
        var (_, dir) = await Installed();
        Sandbox.Write(dir, "mine.txt", "the player's own");
        var release2 = new Dictionary<string, string>(Release1) { ["version.txt"] = "2.0", ["data/new.txt"] = "new" };
        release2.Remove("data/old.txt");
        var feed = Publish(release2, "2.0");
        // Unchanged files are gone from the feed, so fetching one would fail the update.
        File.Delete(Path.Combine(feed, "files", Sha(Release1["Spinlock.exe"]) + ".gz"));
        File.Delete(Path.Combine(feed, "files", Sha("kept") + ".gz"));

        var installer = new GameInstaller(false);
        var manifest = await installer.FetchManifestAsync(CancellationToken.None);
        Assert.Equal(["data/new.txt", "version.txt"], installer.Plan(manifest!).Needed.Select(f => f.Path).Order());
        await Install(installer);
        Assert.Equal("2.0", installer.InstalledVersion());
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data/new.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "data/old.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));
    }

    [Fact]
    public async Task RepairFetchesADamagedFileAgain()
    {
        var (installer, dir) = await Installed();
        File.WriteAllText(Path.Combine(dir, "data/a.txt"), "damaged");
        var manifest = await installer.FetchManifestAsync(CancellationToken.None);
        Assert.Equal("data/a.txt", Assert.Single(installer.Plan(manifest!).Needed).Path);
        await Install(installer);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(dir, "data/a.txt")));
    }

    [Fact]
    public async Task StoppedInstallResumesFromTheCache()
    {
        Sandbox.NewDataFolder();
        var feed = Publish(Release1, "1.0");
        var missing = Path.Combine(feed, "files", Sha("old") + ".gz");
        var away = Path.Combine(Sandbox.Folder(), "away.gz");
        File.Move(missing, away);
        var installer = new GameInstaller(false);
        var manifest = await installer.FetchManifestAsync(CancellationToken.None);
        await Assert.ThrowsAnyAsync<IOException>(() => installer.InstallAsync(manifest!, new Progress<(long, long)>(), CancellationToken.None));
        Assert.True(installer.HasStoppedDownload);
        Assert.False(File.Exists(Path.Combine(installer.InstallDir, "Spinlock.exe")));

        // Only the file that failed is still on the feed: the rest must come from the cache.
        foreach (var file in Directory.GetFiles(Path.Combine(feed, "files"))) File.Delete(file);
        File.Move(away, missing);
        Assert.Equal(new FileInfo(missing).Length, installer.Plan(manifest!).Download);
        await installer.InstallAsync(manifest!, new Progress<(long, long)>(), CancellationToken.None);
        Assert.Equal("1.0", installer.InstalledVersion());
        Assert.False(installer.HasStoppedDownload);
    }

    [Fact]
    public async Task UntrustedReleasesAreRefusedWithAProblemAndWriteNothing()
    {
        var data = Sandbox.NewDataFolder();
        var feed = Publish(Release1, "1.0");
        var release = Path.Combine(feed, "release.json");
        var signed = JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(release))!;
        var payload = Convert.FromBase64String(signed["payload"].ToString()!);
        var signature = Convert.FromBase64String(signed["signature"].ToString()!);
        signature[5] ^= 1;
        signed["signature"] = Convert.ToBase64String(signature);
        foreach (var bytes in new[] { JsonSerializer.SerializeToUtf8Bytes(signed), Publisher.Sign(Publisher.LauncherKind, payload) })
        {
            File.WriteAllBytes(release, bytes);
            var installer = new GameInstaller(false);
            Assert.Null(await installer.FetchManifestAsync(CancellationToken.None));
            Assert.EndsWith("Nothing was downloaded.", installer.Problem);
            Assert.False(Directory.Exists(installer.InstallDir));
            Assert.False(File.Exists(Path.Combine(data, "Spinlock Launcher", "trust.json")));
        }

        Publish(Release1, "2.0-beta");
        Assert.NotNull(await new GameInstaller(false).FetchManifestAsync(CancellationToken.None));
        Publish(Release1, "2.0");
        Assert.NotNull(await new GameInstaller(false).FetchManifestAsync(CancellationToken.None));
        Publish(Release1, "1.9");
        var older = new GameInstaller(false);
        Assert.Null(await older.FetchManifestAsync(CancellationToken.None));
        Assert.Contains("older than 2.0", older.Problem);
    }

    [Fact]
    public void ParseRefusesPathsOutsideTheFolderAndDuplicates()
    {
        static byte[] Manifest(params string[] paths) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            format = 1, version = "1.0", exe = "Spinlock.exe",
            files = paths.Prepend("Spinlock.exe").Select(p => new { path = p, size = 1, sha256 = Sha("x") }),
        });
        var dir = Sandbox.Folder();
        Assert.Equal(2, GameInstaller.Parse(Manifest("data/a.txt"), dir).Files.Count);
        foreach (var bad in new[] { Manifest("../outside.txt"), Manifest("/etc/passwd"), Manifest("data/../../x"), Manifest("data/a.txt", "Data/A.txt"), Manifest(".download/x") })
            Assert.Throws<InvalidDataException>(() => GameInstaller.Parse(bad, dir));
    }

    [Fact]
    public async Task MoveCarriesTheTrackedFilesAndRemembersTheFolder()
    {
        var (installer, dir) = await Installed();
        Sandbox.Write(dir, "mine.txt", "the player's own");
        var target = Path.Combine(Sandbox.Folder(), GameInstaller.FolderName);
        await installer.MoveAsync(target, new Progress<(long, long)>());
        foreach (var (path, text) in Release1)
        {
            Assert.Equal(text, File.ReadAllText(Path.Combine(target, path)));
            Assert.False(File.Exists(Path.Combine(dir, path)));
        }
        Assert.True(File.Exists(Path.Combine(dir, "mine.txt")));
        Assert.Equal(target, LauncherSettings.GameFolder());
        Assert.Equal("1.0", new GameInstaller(false).InstalledVersion());
    }

    [Fact]
    public async Task UninstallRemovesTheTrackedFilesAndForgetsTheFolder()
    {
        var (installer, dir) = await Installed();
        Sandbox.Write(dir, "data/mine.txt", "the player's own");
        await installer.UninstallAsync();
        Assert.Equal(["mine.txt"], Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Where(File.Exists).Select(Path.GetFileName));
        Assert.Null(LauncherSettings.GameFolder());
        Assert.Equal(installer.DefaultDir, installer.InstallDir);
    }

    [Fact]
    public void ResolveCreatesTheFolderOnlyWhenAskedAndRefusesTheLaunchersOwn()
    {
        Sandbox.NewDataFolder();
        var installer = new GameInstaller(false);
        var parent = Sandbox.Folder();
        var expected = Path.Combine(parent, GameInstaller.FolderName);
        Assert.Equal(expected, installer.Resolve(parent, out var problem, createIfMissing: false));
        Assert.Null(problem);
        Assert.False(Directory.Exists(expected));
        Assert.Equal(expected, installer.Resolve(parent, out _, createIfMissing: true));
        Assert.True(Directory.Exists(expected));

        Assert.Null(installer.Resolve(Path.Combine(AppContext.BaseDirectory, "games"), out problem, createIfMissing: true));
        Assert.Equal("The game can't go there. Pick another folder.", problem);
        Assert.False(Directory.Exists(Path.Combine(AppContext.BaseDirectory, "games")));
    }

    [Fact]
    public void StartHandsTheGameOnlyTheKeyItIsGiven()
    {
        var folder = Sandbox.Folder();
        var exe = Sandbox.Write(folder, GameFolder.ExeName, "#!/bin/sh\nprintf '%s' \"$SPINLOCK_JOIN_KEY\" > key.txt\n");
        File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable(GameFolder.JoinKeyVariable, "INHERITED");
        try
        {
            foreach (var (key, expected) in new[] { ("ABCDEFGHIJKLMNOPQRSTUVWX", "ABCDEFGHIJKLMNOPQRSTUVWX"), (null, "") })
            {
                using var game = GameFolder.Start(folder, key)!;
                game.WaitForExit();
                Assert.Equal(expected, File.ReadAllText(Path.Combine(folder, "key.txt")));
            }
        }
        finally { Environment.SetEnvironmentVariable(GameFolder.JoinKeyVariable, null); }
    }

    [Fact]
    public void FindTakesTheGameArgumentThenTheEnvironmentThenTheInstallFolder()
    {
        string Game() { var folder = Sandbox.Folder(); Sandbox.Write(folder, GameFolder.ExeName, ""); return folder; }
        var (argument, environment, install, empty) = (Game(), Game(), Game(), Sandbox.Folder());
        Environment.SetEnvironmentVariable("SPINLOCK_GAME_DIR", environment);
        try
        {
            Assert.Equal(argument, GameFolder.Find(["--game", empty, "--game", argument], install));
            Assert.Equal(environment, GameFolder.Find(["--game", empty], install));
            Environment.SetEnvironmentVariable("SPINLOCK_GAME_DIR", empty);
            Assert.Equal(install, GameFolder.Find([], install));
            Assert.Null(GameFolder.Find([], empty));
        }
        finally { Environment.SetEnvironmentVariable("SPINLOCK_GAME_DIR", null); }
    }

    [Fact]
    public void CompareOrdersVersionsPartByPart()
    {
        Assert.Equal(0, ReleaseTrust.Compare("1.0", "1"));
        Assert.True(ReleaseTrust.Compare("1.10", "1.9") > 0);
        Assert.True(ReleaseTrust.Compare("1.0-beta", "1.0") < 0);
        Assert.True(ReleaseTrust.Compare("1.0-beta", "1.0.1") < 0);
        Assert.True(ReleaseTrust.Compare("2.0", "10.0") < 0);
        Assert.True(ReleaseTrust.Compare("1.a", "1.b") < 0);
    }
}
