/*
 * The update source Updater hands its feed to. The release list is read only as a signed document,
 * releases.{channel}.signed.json beside Velopack's own list, and its payload, Velopack's release
 * list JSON, is trusted only once ReleaseTrust has checked it against the built-in release key.
 * The packages themselves are fetched by Velopack's own source for the same feed, which checks each
 * one against the hash the signed list gives.
 */
using System.Net.Http;
using System.Text;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Spinlock.Launcher;

public sealed class SignedFeed : IUpdateSource
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // The feed: a local folder, or an https base.
    readonly string feed;
    readonly IUpdateSource packages;

    public SignedFeed(string feed)
    {
        this.feed = feed;
        packages = IsWeb ? new SimpleWebSource(feed) : new SimpleFileSource(new DirectoryInfo(feed));
    }

    bool IsWeb => feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset latestLocalRelease = null)
    {
        var name = "releases." + channel + ".signed.json";
        var signed = IsWeb
            ? await Http.GetByteArrayAsync(new Uri(new Uri(feed.TrimEnd('/') + "/"), name))
            : await File.ReadAllBytesAsync(Path.Combine(feed, name));
        return VelopackAssetFeed.FromJson(Encoding.UTF8.GetString(ReleaseTrust.Unwrap(signed, ReleaseTrust.LauncherKind)));
    }

    public Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default) =>
        packages.DownloadReleaseEntry(logger, releaseEntry, localFile, progress, cancelToken);
}
