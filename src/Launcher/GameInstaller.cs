/*
 * Keeps a game folder in step with a release manifest read from an https feed or a local folder.
 * FetchManifestAsync reads release.json under a size cap and passes it through ReleaseTrust and
 * Parse, which refuses any entry whose path, size or hash is out of bounds. Plan compares that
 * manifest with the disk and with install.json to pick the files to fetch. InstallAsync downloads
 * those into the .download cache, named by hash and at most four at a time, then copies each into
 * place through a .new file and rewrites install.json. install.json is the shared state: Plan,
 * MoveAsync and RemoveGame all go by the paths it lists, so only files it tracks are ever moved or
 * deleted. Resolve and UseFolder choose the folder, and installing, moving or uninstalling is
 * refused while the game's exe is running from it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Spinlock.Launcher;

/// <summary>
/// Installs and updates the game from the launcher's own feed, or from a local folder when
/// the feed is a local path (for testing). Files are checked against the release manifest's hashes,
/// so a corrupted or hostile mirror can't put anything else on the machine, and file replacement is
/// per file and atomic, so a running session's files are never half-written.
/// </summary>
public sealed class GameInstaller
{
    /// <summary>
    /// The manifest format this code reads; Parse throws when release.json's format field holds any
    /// other number.
    /// </summary>
    public const int Format = 1;
    // The folder name the game goes in when a parent folder is picked.
    public const string FolderName = "Spinlock";

    // -----------------------------------------------------------------
    // Wire limits. The feed is somebody else's machine, so these cap the memory, the disk and the
    // seconds the launcher is willing to spend on it. Every number is far above anything the real
    // game asks for.

    // A release manifest is kilobytes of JSON; 4 MiB is already silly.
    private const long MaxManifestBytes = 4L << 20;
    // The biggest the game is likely to get; a manifest claiming more stops being believed.
    private const long MaxFileBytes = 8L << 30;
    /// <summary>
    /// Parse refuses a manifest listing more entries than this, or none at all.
    /// </summary>
    private const int MaxFiles = 20_000;
    // No single read or connect is allowed to take longer than this, so a mirror that accepts a
    // connection and then says nothing can't hold the install open forever.
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);
    /// <summary>
    /// At most this many downloads run at once; InstallAsync's semaphore is sized by it.
    /// </summary>
    private const int Parallel = 4;

    /// <summary>
    /// A version is 1 to 32 characters from letters, digits and . + _ -, so it can't carry
    /// separators or spaces.
    /// </summary>
    private static readonly Regex VersionText = new(@"^[0-9A-Za-z.+_-]{1,32}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A SHA-256 as 64 lowercase hex digits, the same form HashFile and DownloadAsync produce, so
    /// the plain string comparisons against them work.
    /// </summary>
    private static readonly Regex Hash = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    // Relative paths only, in a small set of characters.
    private static readonly Regex RelativePath = new(@"^[A-Za-z0-9 _.()+-]+(/[A-Za-z0-9 _.()+-]+)*$", RegexOptions.CultureInvariant);
    private const string Record = "install.json";
    /// <summary>
    /// .download holds the downloaded files, named by their hash, until they're put in place.
    /// Parse refuses any manifest path starting with this name, so a release can't write into the
    /// cache it is installed from.
    /// </summary>
    private const string Downloads = ".download";

    /// <summary>
    /// One client for the whole process, with no overall timeout. A multi-gigabyte file can't have
    /// a single deadline, so OpenAsync and DownloadAsync put a Stall deadline on the header wait
    /// and on each read instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// <paramref name="launcherInstalled"/> says the launcher is the Velopack build, so the game can live
    /// in a folder Velopack isn't managing. The feed comes from the environment or from the
    /// assembly's metadata, and may be a local folder.
    /// </summary>
    public GameInstaller(bool launcherInstalled)
    {
        // The environment variable takes precedence over the assembly's GameFeed metadata, so a
        // build can be pointed at another feed without rebuilding it.
        var feed = Environment.GetEnvironmentVariable("SPINLOCK_GAME_FEED");
        if (string.IsNullOrWhiteSpace(feed))
            feed = typeof(GameInstaller).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key is "GameFeed")?.Value;
        // A feed that is neither https nor an existing local folder, such as http or a missing
        // path, leaves Feed null, and FetchManifestAsync then returns null without reading
        // anything. An https feed gets a trailing slash so that Feed + "release.json" is a proper
        // URL.
        if (!string.IsNullOrWhiteSpace(feed))
        {
            // A web feed has to be https; anything else must be an existing local folder.
            if (feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Feed = feed.EndsWith('/') ? feed : feed + '/';
            else if (!feed.Contains("://") && Directory.Exists(feed))
                Feed = Path.GetFullPath(feed);
        }
        // With launcherInstalled, LauncherRoot is the parent of the folder the launcher runs from.
        // Otherwise there is none, and the default game folder goes under LauncherSettings.Folder
        // instead.
        LauncherRoot = launcherInstalled
            ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."))
            : null;
        DefaultDir = Path.Combine(LauncherRoot ?? LauncherSettings.Folder, "Game");
        // A folder saved through UseFolder takes precedence; with none saved, the game lives in
        // DefaultDir.
        InstallDir = LauncherSettings.GameFolder() ?? DefaultDir;
    }

    // Reads the record of an installation in any folder, for removing it.
    private GameInstaller(string dir)
    {
        // Only InstallDir matters here, since ReadRecord reads from it; Feed and LauncherRoot stay
        // null, so this instance serves only to read the record.
        DefaultDir = dir;
        InstallDir = dir;
    }

    /// <summary>
    /// The parent the installer can move the game out of, or null when the launcher is a single
    /// file (isn't the Velopack build). Moving the game out of <em>this</em> matters: that folder is
    /// the auto-updater's own, and a file Velopack doesn't know about in it kills its apply step.
    /// </summary>
    public string? LauncherRoot { get; }

    /// <summary>Where the installer puts the game when nobody has chosen another folder.</summary>
    public string DefaultDir { get; }

    // The feed: https://host/ (the launcher asks for release.json and files/{sha}.gz), or a valid
    // local directory.
    public string? Feed { get; }

    /// <summary>
    /// Where the game is and where it gets put. Settable only through <see cref="UseFolder"/> or
    /// the installer itself, so the two never disagree.
    /// </summary>
    public string InstallDir { get; private set; }

    // -----------------------------------------------------------------
    private bool IsWeb => Feed?.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Whether an interrupted download left its folder behind.</summary>
    public bool HasStoppedDownload => Directory.Exists(Path.Combine(InstallDir, Downloads));

    /// <summary>The version the launcher's file record says is installed, or null when there is none.</summary>
    public string? InstalledVersion() => ReadRecord()?.Version;

    /// <summary>
    /// Why the last feed check refused the manifest, for the header. Null when it didn't.
    /// </summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// The release manifest, or null when there's no feed or it can't be read; <see cref="Problem"/>
    /// then says why when the manifest wasn't trusted.
    /// </summary>
    public async Task<GameManifest?> FetchManifestAsync(CancellationToken cancel)
    {
        // Cleared first so that a refusal from an earlier check doesn't linger after a good check
        // or after a failure of another kind.
        Problem = null;
        if (Feed is not { } feed)
            return null;
        try
        {
            // Read whole into memory because ReleaseTrust.Unwrap and Parse take the complete
            // bytes. CopyCappedAsync stops at MaxManifestBytes, so a huge body can't exhaust
            // memory.
            using var buffer = new MemoryStream();
            await using (var stream = await OpenAsync("release.json", cancel))
                await CopyCappedAsync(stream, buffer, MaxManifestBytes, cancel);
            // Parse is given InstallDir so it can check that every path stays inside the folder
            // the files will actually go in.
            var manifest = Parse(ReleaseTrust.Unwrap(buffer.ToArray(), ReleaseTrust.GameKind), InstallDir);
            // This has to hold for an empty folder too, when there's nothing installed to
            // check it against.
            ReleaseTrust.CheckGameVersion(manifest.Version);
            return manifest;
        }
        catch (UntrustedException u)
        {
            // Only an UntrustedException becomes a Problem for the header. The note that nothing
            // was downloaded holds because downloads start only in InstallAsync.
            Problem = u.Message + " Nothing was downloaded.";
            return null;
        }
        // Any other failure is silent; the next check tries again.
        catch (Exception) when (!cancel.IsCancellationRequested)
        {
            // The filter excludes cancellation, so a cancelled check still throws to the caller
            // instead of looking like an unreachable feed.
            return null;
        }
    }

    /// <summary>The release manifest, parsed and checked.</summary>
    public static GameManifest Parse(byte[] json, string installDir)
    {
        // MaxDepth 8 is well above the manifest's own nesting (root, files array, file object). A
        // missing property or a wrong type throws from GetProperty or GetInt32/GetInt64, so a
        // malformed manifest always ends in an exception rather than a partial result.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = doc.RootElement;
        // Checked before anything else, so a manifest in a newer format fails with the message
        // asking for a launcher update rather than with a confusing field error.
        if (root.GetProperty("format").GetInt32() != Format)
            throw new InvalidDataException("This launcher is too old for the game feed. Restart it to update.");

        var version = root.GetProperty("version").GetString() ?? "";
        var exe = root.GetProperty("exe").GetString() ?? "";
        // The exe name is fixed because IsRunning looks for Spinlock.exe in the install folder, so
        // any other name is refused.
        if (!VersionText.IsMatch(version) || exe != GameFolder.ExeName)
            throw new InvalidDataException("Bad version or exe in the game manifest.");

        // The trailing separator keeps a sibling such as C:\Games\SpinlockX from passing a prefix
        // test meant for C:\Games\Spinlock.
        var folder = Path.GetFullPath(installDir) + Path.DirectorySeparatorChar;
        // Case-insensitive, as Windows paths are, so Data/a.bin and data/A.bin count as the same
        // file and the second is refused as a duplicate.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<GameFile>();
        foreach (var f in root.GetProperty("files").EnumerateArray())
        {
            var path = f.GetProperty("path").GetString() ?? "";
            var size = f.GetProperty("size").GetInt64();
            // The packed size defaults to the file's own size when the manifest doesn't give one.
            var packed = f.TryGetProperty("packed", out var p) ? p.GetInt64() : size;
            var sha = f.GetProperty("sha256").GetString() ?? "";
            // No path segment may be . or .., which would walk out of the game folder.
            if (path.Length > 240 || !RelativePath.IsMatch(path)
                || path.Split('/').Any(s => s is "." or "..")
                || path.Equals(Record, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(Downloads, StringComparison.OrdinalIgnoreCase)
                || !Hash.IsMatch(sha) || size is < 0 or > MaxFileBytes || !seen.Add(path))
                throw new InvalidDataException("Bad file entry in the game manifest: " + path);
            // A second check on the resolved path: whatever the pattern and segment tests let
            // through, anything GetFullPath places outside the folder is refused. Example: with the
            // folder C:\Games\Spinlock\, bin/game.dll resolves to C:\Games\Spinlock\bin\game.dll and
            // passes.
            if (!Path.GetFullPath(Path.Combine(folder, path)).StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A file in the game manifest points outside the game folder: " + path);
            files.Add(new GameFile(path, size, sha, packed));
        }
        // A manifest must hold between 1 and MaxFiles entries and must list the exe itself among
        // them.
        if (files.Count == 0 || files.Count > MaxFiles || !seen.Contains(exe))
            throw new InvalidDataException("The game manifest has no game in it.");
        return new GameManifest(version, exe, files);
    }

    // -----------------------------------------------------------------
    public InstallPlan Plan(GameManifest manifest)
    {
        // The record is null when nothing is installed or install.json can't be read; every
        // existing file of the right size is then hashed.
        var record = ReadRecord();
        var needed = new List<GameFile>();
        foreach (var f in manifest.Files)
        {
            // Size first, then the record's hash, and only without a record entry the file's own
            // bits, so an unchanged install isn't rehashed each launch.
            var disk = new FileInfo(Target(f.Path));
            // Example: a file of the right size whose record entry equals the manifest hash is
            // kept without being read. If the record holds a different hash, the file is fetched
            // again even if its bytes are right, because only the record is consulted. Only a path
            // missing from the record is hashed from disk.
            if (disk.Exists && disk.Length == f.Size
                && (record?.Files.TryGetValue(f.Path, out var known) == true
                    ? known == f.Sha256 : HashFile(disk.FullName) == f.Sha256))
                continue;
            needed.Add(f);
        }
        // Files already cached from an interrupted run aren't downloaded again.
        var missing = needed.DistinctBy(f => f.Sha256).Where(f => !File.Exists(Cached(f.Sha256))).ToList();
        // Paths sharing a hash are one download, so the sums run over distinct hashes not yet
        // cached, giving the unpacked and packed totals still to fetch.
        return new InstallPlan(needed, missing.Sum(f => f.Size), missing.Sum(f => f.Packed));
    }

    /// <summary>
    /// Installs the manifest into <see cref="InstallDir"/>: downloads anything missing, replaces the
    /// changed files, keeps the ones already right, and removes files a new release dropped.
    /// </summary>
    public async Task InstallAsync(GameManifest manifest, IProgress<(long Done, long Total)> progress, CancellationToken cancel)
    {
        // Windows won't let an exe the game is running from be overwritten, so don't even start.
        if (IsRunning())
            throw new InvalidOperationException("Close Spinlock first: Windows won't let a running game be replaced.");

        // Off the UI thread: this stats and maybe hashes every file in the game.
        var plan = await Task.Run(() => Plan(manifest), cancel);
        // DownloadAsync writes its .part files here and doesn't create the folder itself.
        Directory.CreateDirectory(Path.Combine(InstallDir, Downloads));
        // Downloaded copies plus the files being written in place: peak is roughly two copies.
        var drive = new DriveInfo(Path.GetPathRoot(InstallDir)!);
        // Example: 1 GiB still to fetch needs 2 GiB plus 64 MiB free. Files already in the cache
        // aren't counted in plan.Bytes.
        var needs = plan.Bytes * 2 + (64 << 20);
        if (drive.AvailableFreeSpace < needs)
            throw new IOException($"Not enough disk space: {Mb(needs)} MB is needed on {drive.Name}.");

        // Progress is the bytes written so far, out of the plan's total.
        long done = 0;
        // An initial report, so progress shows the total before the first byte arrives.
        progress.Report((0, plan.Bytes));
        using var gate = new SemaphoreSlim(Parallel);
        // Every file's task starts at once, but the semaphore lets only Parallel of them download;
        // the rest wait in WaitAsync, which also gives up when cancel fires.
        async Task Fetch(GameFile f)
        {
            await gate.WaitAsync(cancel);
            // Interlocked.Add because several downloads report at once. Each report carries the
            // running total across all files, not the size of the chunk.
            try { await DownloadAsync(f, n => progress.Report((Interlocked.Add(ref done, n), plan.Bytes)), cancel); }
            finally { gate.Release(); }
        }
        // The same filter Plan used, evaluated again now: one download per distinct hash, and none
        // for a hash already in the cache. If any download throws, WhenAll throws once all have
        // ended, and Place never runs, so no game file is touched while the cache keeps what
        // completed.
        await Task.WhenAll(plan.Needed.DistinctBy(f => f.Sha256).Where(f => !File.Exists(Cached(f.Sha256))).Select(Fetch));

        // Runs only after every download has finished and been checked. It copies from the cache,
        // so two paths sharing a hash both come from one cached file.
        void Place()
        {
            foreach (var f in plan.Needed)
            {
                // Cancellation is checked between files only, so each file is either wholly the
                // old one or wholly the new one.
                cancel.ThrowIfCancellationRequested();
                var dest = Target(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                var tmp = dest + ".new";
                File.Copy(Cached(f.Sha256), tmp, overwrite: true);
                // The cache holds plain files, so the game's exe gets its execute bit back here.
                if (f.Path == manifest.Exe && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tmp, File.GetUnixFileMode(tmp) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                // File.Move overwrites atomically on the same volume, so the new file is never
                // seen half-written.
                File.Move(tmp, dest, overwrite: true);
            }

            // Only once every file above is in place are files the new release dropped removed.
            var record = ReadRecord();
            // The paths the new manifest lists, matched case-insensitively like the record's own
            // keys.
            var keep = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            // Only paths in the previous record are candidates, so files the launcher never
            // installed are left alone; with no record, nothing is deleted.
            foreach (var old in record?.Files.Keys.Where(p => !keep.Contains(p)) ?? Enumerable.Empty<string>())
            {
                var p = Target(old);
                if (File.Exists(p)) File.Delete(p);
            }
            // The record is written last, after the files match it, with the manifest's hash for
            // every path; the next Plan trusts these hashes instead of rehashing.
            WriteRecord(new InstallRecord(manifest.Version, manifest.Files.ToDictionary(f => f.Path, f => f.Sha256)));
            // With the record saved the cache isn't needed. Its folder is what HasStoppedDownload
            // looks for, so deleting it marks the install as finished.
            Directory.Delete(Path.Combine(InstallDir, Downloads), recursive: true);
        }
        // Off the UI thread: every replaced file is a read, a write and a temp-file move.
        await Task.Run(Place, cancel);
    }

    /// <summary>
    /// Streams files/{sha}.gz through GZip into a .part file beside its cache entry, counting and
    /// hashing the unpacked bytes as they go. Only a file of exactly the manifest's size and hash
    /// is renamed to the cache name, so Plan and InstallAsync can treat any file there as the
    /// content its name says.
    /// </summary>
    private async Task DownloadAsync(GameFile file, Action<long> advanced, CancellationToken cancel)
    {
        // The .part suffix keeps an unfinished file from counting as cached, since those checks
        // look for the bare hash name.
        var part = Cached(file.Sha256) + ".part";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        await using (var packed = await OpenAsync("files/" + file.Sha256 + ".gz", cancel))
        await using (var unpacked = new GZipStream(packed, CompressionMode.Decompress))
        await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[65536];
            // Each read has its own deadline, so a mirror that goes quiet mid-file is an error
            // rather than an install that never finishes.
            while (true)
            {
                // A new linked source for each read, so the deadline restarts whenever data
                // arrives while the caller's cancel still applies.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(Stall);
                var n = await unpacked.ReadAsync(buffer, stall.Token);
                if (n == 0)
                    break;
                written += n;
                // Checked before writing, so a stream that inflates past its declared size stops
                // after at most one buffer beyond what the manifest allows.
                if (written > file.Size)
                    throw new InvalidDataException(file.Path + " is bigger than the manifest says.");
                sha.AppendData(buffer, 0, n);
                await output.WriteAsync(buffer.AsMemory(0, n), cancel);
                advanced(n);
            }
        }
        // Lowercase hex, the only form Parse allows for manifest hashes.
        var got = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        // A short file fails here as well as a long one, and either way its .part file is deleted.
        if (written != file.Size || got != file.Sha256)
        {
            File.Delete(part);
            throw new InvalidDataException(file.Path + " didn't download correctly (its contents don't match). Try again.");
        }
        // Overwrite, in case an earlier run already left a file under this name.
        File.Move(part, Cached(file.Sha256), overwrite: true);
    }

    /// <summary>
    /// For a local feed, the relative URL path becomes a file path under Feed; for a web feed, it
    /// is appended to Feed, which ends in a slash.
    /// </summary>
    private async Task<Stream> OpenAsync(string relative, CancellationToken cancel)
    {
        if (!IsWeb)
            return File.OpenRead(Path.Combine(Feed!, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Headers within the deadline only; the body is then read by the caller.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        headers.CancelAfter(Stall);
        // ResponseHeadersRead returns once the headers arrive, so a large file isn't buffered in
        // memory; the caller streams the body.
        var response = await Http.GetAsync(Feed + relative, HttpCompletionOption.ResponseHeadersRead, headers.Token);
        // A non-success status throws, which FetchManifestAsync treats as a silent failure and
        // DownloadAsync passes up to InstallAsync's caller.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStreamAsync(cancel);
    }

    // CopyToAsync has no idea of a size limit; this keeps the cap.
    private static async Task CopyCappedAsync(Stream from, Stream to, long cap, CancellationToken cancel)
    {
        var buffer = new byte[16384];
        long total = 0;
        // The total is checked after each read, so at most one buffer beyond the cap is read
        // before the exception, and nothing past the cap is written.
        for (int n; (n = await from.ReadAsync(buffer, cancel)) > 0;)
        {
            total += n;
            if (total > cap) throw new InvalidDataException("The game manifest is too big.");
            await to.WriteAsync(buffer.AsMemory(0, n), cancel);
        }
    }

    // Turns a picked folder into the game folder, or says in plain words why it can't be one.
    public string? Resolve(string picked, out string? problem, bool exact = false, bool createIfMissing = false)
    {
        problem = null;
        string full;
        try
        {
            // Unless exact is set, a Spinlock folder is added under the pick: picking D:\Games
            // gives D:\Games\Spinlock, while picking D:\Games\Spinlock keeps it as it is.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(picked));
            if (!exact && !string.Equals(Path.GetFileName(full), FolderName, StringComparison.OrdinalIgnoreCase))
                full = Path.Combine(full, FolderName);
        }
        catch (Exception)
        {
            // GetFullPath throws on paths it can't form, such as ones with invalid characters.
            problem = "That isn't a folder the game can go in.";
            return null;
        }
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Refused: anywhere inside the launcher's own folder, the launcher root itself, and
        // anywhere under Windows. The Windows test runs only when that folder's path is known.
        if (Inside(full, AppContext.BaseDirectory) || (LauncherRoot is not null && Same(full, LauncherRoot)
            || !string.IsNullOrEmpty(windows) && Inside(full, windows)))
        {
            problem = "The game can't go there. Pick another folder.";
            return null;
        }
        // Remembered so that a folder created only for the write test is removed again, and
        // Resolve leaves no new folder behind unless createIfMissing asks it to stay.
        var existed = Directory.Exists(full);
        try
        {
            Directory.CreateDirectory(full);
            // A real write is the surest test of permission; the empty probe file is deleted
            // straight away.
            var probe = Path.Combine(full, ".spinlock-write-test");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception)
        {
            problem = "Windows won't let the launcher write there. Pick a folder you own, such as one on another drive or in your user folder.";
        }
        if (!existed && (!createIfMissing || problem is not null))
            try { Directory.Delete(full); } catch (Exception) { }
        return problem is null ? full : null;
    }

    /// <summary>Records where the game lives, or returns it to the default when this is that folder.</summary>
    public void UseFolder(string dir)
    {
        InstallDir = dir;
        // Stores null when dir is DefaultDir, so the constructor's fallback to DefaultDir applies
        // the next time.
        LauncherSettings.SetGameFolder(Same(dir, DefaultDir) ? null : dir);
    }

    /// <summary>
    /// Moves the installed game to another folder, and only the tracked files: a file dropped into the
    /// game folder by mistake is left where it was rather than moved somewhere else. A failed move
    /// puts the moved files back and takes the half-made folders out again.
    /// </summary>
    public async Task MoveAsync(string dir, IProgress<(long Done, long Total)> progress)
    {
        if (IsRunning())
            throw new InvalidOperationException("Close Spinlock first.");
        // Captured before any change, since UseFolder below replaces InstallDir.
        var from = InstallDir;
        // Same compares full paths case-insensitively, ignoring a trailing separator.
        if (Same(dir, from)) return;
        var record = ReadRecord();
        if (record is null)
        {
            // Nothing is installed, so there is nothing to carry, but whatever an interrupted
            // install left behind is still taken away.
            await Task.Run(() => { RemoveGame(from); });
            UseFolder(dir);
            return;
        }
        // Only tracked files that still exist are moved, with install.json last, so the record
        // travels with the files and a lost file doesn't fail the move. Target still resolves
        // against InstallDir, which is from at this point.
        var files = record.Files.Keys.Where(f => File.Exists(Target(f))).Append(Record).ToList();
        long total = files.Sum(f => new FileInfo(Path.Combine(from, f.Replace('/', Path.DirectorySeparatorChar))).Length);
        // A move within one drive is a rename that needs no extra space, so free space is checked
        // only when the drive roots differ.
        if (!Same(Path.GetPathRoot(dir), Path.GetPathRoot(from)))
        {
            var drive = new DriveInfo(Path.GetPathRoot(dir)!);
            // Files are moved one by one, so the destination needs the game's size plus a little slack.
            if (drive.AvailableFreeSpace < total + (64 << 20))
                throw new IOException($"Not enough disk space: {Mb(total)} MB is needed on {drive.Name}.");
        }
        await Task.Run(() =>
        {
            // Lists what has reached dir, in order, so a failure can move back exactly those
            // files.
            var done = new List<string>();
            long copied = 0;
            try
            {
                foreach (var f in files)
                {
                    var source = Path.Combine(from, f.Replace('/', Path.DirectorySeparatorChar));
                    var to = Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar));
                    var size = new FileInfo(source).Length;
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    // Overwrite replaces a file of the same name already in dir.
                    File.Move(source, to, overwrite: true);
                    done.Add(f);
                    progress.Report((copied += size, total));
                }
            }
            catch (Exception)
            {
                // Undo: each moved file is moved back on its own try, so one failure doesn't stop
                // the rest. The now-empty folders in dir are then pruned, and the original error
                // is rethrown.
                foreach (var f in done)
                    try { File.Move(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar)),
                        Path.Combine(from, f.Replace('/', Path.DirectorySeparatorChar)), overwrite: true); } catch (Exception) { }
                RemoveEmptyFolders(dir);
                throw;
            }
        });
        // Switched only after every file has arrived. RemoveGame then finds no record in from,
        // because it moved with the files, so it clears only the cache, a leftover
        // install.json.new and empty folders there.
        UseFolder(dir);
        await Task.Run(() => { RemoveGame(from); });
    }

    /// <summary>
    /// Removes the game: every file the record tracks, the record itself and the downloads,
    /// then the folders left empty, down to the folder it installed into. Nothing the
    /// record doesn't track is touched.
    /// </summary>
    public async Task UninstallAsync()
    {
        if (IsRunning())
            throw new InvalidOperationException("Close Spinlock first.");
        // Captured before InstallDir is reset to DefaultDir.
        var dir = InstallDir;
        await Task.Run(() => { RemoveGame(dir); });
        InstallDir = DefaultDir;
        // The saved folder is cleared as well, so the next install goes to DefaultDir.
        LauncherSettings.SetGameFolder(null);
    }

    /// <summary>The whole of removing one installation, on any folder, for the move and the uninstall.</summary>
    public static void RemoveGame(string dir)
    {
        if (!Directory.Exists(dir)) return;
        // The trailing separator keeps the prefix test below from accepting a sibling folder whose
        // name begins with the same text.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        // A throwaway instance pointed at dir reads its record; with no record, only the fixed
        // names below are removed.
        foreach (var f in new GameInstaller(dir).ReadRecord()?.Files.Keys ?? Enumerable.Empty<string>())
        {
            var p = Path.GetFullPath(Path.Combine(root, f.Replace('/', Path.DirectorySeparatorChar)));
            // The record is read back from disk, so each path is checked again, the way Parse
            // checks manifest paths, before anything is deleted.
            if (RelativePath.IsMatch(f) && p.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(p);
                // Also any .new file that an interrupted Place left for this path.
                TryDelete(p + ".new");
            }
        }
        TryDelete(Path.Combine(root, Record));
        // Also WriteRecord's temporary file, if a write was interrupted.
        TryDelete(Path.Combine(root, "install.json.new"));
        try
        {
            var spare = Path.Combine(root, Downloads);
            if (Directory.Exists(spare)) Directory.Delete(spare, recursive: true);
        }
        catch (Exception) { }
        // Done last, so folders emptied by the deletions above go too, and dir itself goes when
        // nothing else is left in it.
        RemoveEmptyFolders(dir);
    }

    // Empty folders only, bottom-up, and never through a link: a redirected folder is somewhere
    // else's to delete, not ours.
    private static void RemoveEmptyFolders(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            // Children first, so a folder emptied by its children's removal is itself removed in
            // the same pass.
            foreach (var d in Directory.GetDirectories(dir))
                if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0)
                    RemoveEmptyFolders(d);
            if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch (Exception) { /* a folder holding files isn't ours to throw away */ }
    }

    /// <summary>
    /// Best effort: a file that is locked or already gone is skipped, and removal carries on.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }

    private static string Trimmed(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool Same(string a, string b) =>
        string.Equals(Trimmed(a), Trimmed(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both sides end with a separator, so C:\Games\Spinlock2 isn't counted as inside
    /// C:\Games\Spinlock, and a path counts as inside itself.
    /// </summary>
    private static bool Inside(string path, string folder) =>
        (Trimmed(path) + Path.DirectorySeparatorChar).StartsWith(Trimmed(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the game itself is open. Its exe can't be replaced while it is, so the installer refuses.</summary>
    public bool IsRunning()
    {
        // The exe name is fixed, matching the only name Parse accepts.
        var exe = Path.GetFullPath(Path.Combine(InstallDir, GameFolder.ExeName));
        // GetProcessesByName matches names only, so each candidate's path is compared too.
        var expected = Path.GetFileNameWithoutExtension(exe);
        foreach (var p in Process.GetProcessesByName(expected))
        {
            try
            {
                // Reading MainModule can throw for a process the launcher may not inspect; such a
                // process is treated as not the game.
                if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch (Exception) { /* not ours, or exited since the list was taken: don't test it */ }
            finally { p.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// Rounds up to whole MiB: 1 byte gives 1, 1,048,576 bytes give 1, and 1,048,577 bytes give 2.
    /// </summary>
    public static long Mb(long bytes) => (bytes + (1 << 20) - 1) >> 20;
    /// <summary>
    /// Manifest and record paths use '/', which becomes the platform's separator here.
    /// </summary>
    private string Target(string relative) => Path.Combine(InstallDir, relative.Replace('/', Path.DirectorySeparatorChar));
    /// <summary>
    /// The cache keys files by hash alone, so a file listed under several paths is fetched and
    /// stored once.
    /// </summary>
    private string Cached(string sha) => Path.Combine(InstallDir, Downloads, sha);

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, the same form Parse requires of manifest hashes, so an ordinal string
        // comparison works.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    // -----------------------------------------------------------------
    private sealed record InstallRecord(string Version, Dictionary<string, string> Files);

    /// <summary>
    /// Any problem, whether a missing file or malformed JSON, yields null, which callers take as no
    /// install. Plan then hashes files from disk, and MoveAsync and RemoveGame carry or delete no
    /// tracked file.
    /// </summary>
    private InstallRecord? ReadRecord()
    {
        try
        {
            var path = Path.Combine(InstallDir, Record);
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            // Case-insensitive keys, matching Parse, so a lookup by manifest path finds the entry
            // whatever its case.
            var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in doc.RootElement.GetProperty("files").EnumerateObject())
                files[p.Name] = p.Value.GetString() ?? "";
            return new InstallRecord(doc.RootElement.GetProperty("version").GetString() ?? "", files);
        }
        catch (Exception) { return null; }
    }

    private void WriteRecord(InstallRecord record)
    {
        // Written to install.json.new and then moved over install.json, so a crash mid-write
        // leaves the old record whole. RemoveGame also deletes that .new name.
        var path = Path.Combine(InstallDir, Record);
        var tmp = path + ".new";
        using (var stream = File.Create(tmp))
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("version", record.Version);
            w.WriteStartObject("files");
            foreach (var (p, sha) in record.Files) w.WriteString(p, sha);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // The using blocks above have closed the writer and the file before this move.
        File.Move(tmp, path, overwrite: true);
    }
}
