/*
 * Wraps Velopack's UpdateManager for the launcher's own updates. The constructor takes the feed
 * from an environment value or, failing that, from the assembly's "UpdateFeed" metadata. It builds
 * a manager only when a feed exists, so CheckAsync must return an update before DownloadAsync and
 * ApplyAndRestart are called.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Velopack;

namespace Spinlock.Launcher;

/// <summary>First-party updates through Velopack: check the feed, download the update,
/// apply and relaunch.</summary>
public sealed class Updater
{
    /// <summary>
    /// Stays null when no feed is configured, and then IsInstalled is false.
    /// </summary>
    readonly UpdateManager manager;

    public string Feed { get; }

    public Updater()
    {
        // The feed URL is baked into the assembly metadata at build time;
        // SPINLOCK_UPDATE_FEED overrides it (a file path or an HTTPS base).
        var feed = Environment.GetEnvironmentVariable("SPINLOCK_UPDATE_FEED");
        if (string.IsNullOrWhiteSpace(feed))
        {
            feed = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "UpdateFeed")?.Value;
        }
        Feed = string.IsNullOrWhiteSpace(feed) ? null : feed;
        if (Feed != null)                                            // the feed only ever rides the verifying source
            manager = new UpdateManager(new SignedFeed(Feed));
    }

    public bool IsInstalled => manager?.IsInstalled == true;
    /// <summary>
    /// Null when not installed, because CurrentVersion is only read through an installed manager.
    /// </summary>
    public string Version => IsInstalled ? manager.CurrentVersion?.ToString() : null;

    /// <summary>Checks the feed; null when there is no feed or the launcher isn't installed.</summary>
    public async Task<UpdateInfo> CheckAsync()
    {
        if (manager is null || !manager.IsInstalled) return null;
        return await manager.CheckForUpdatesAsync();
    }

    /// <summary>Downloads the update; progress is 0-100 and called off the UI thread.</summary>
    public Task DownloadAsync(UpdateInfo update, Action<int> progress) =>
        manager.DownloadUpdatesAsync(update, progress);

    /// <summary>Hands the downloaded package to Velopack's updater, which applies and relaunches.</summary>
    public void ApplyAndRestart(UpdateInfo update) => manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
}
