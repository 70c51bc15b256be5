/*
 * Loads the publisher's news listing, limits what it may contain, and keeps a copy so the last
 * listing can still be shown offline. FetchAsync reads the listing from a local file or an HTTPS
 * address, runs it through Parse, saves the raw bytes, and calls PruneImages. Cached re-parses
 * those saved bytes when there is no connection. For each item, LoadImageAsync checks the item's
 * picture path again and fetches it from the same place as the listing. It stores the picture
 * under a hashed name, checks its magic bytes and decodes it at a fixed width. Every public entry
 * point turns failure into null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;

namespace Spinlock.Launcher;

/// <summary>One entry of the site's <c>news.json</c>. The launcher fetches it, checks it against
/// strict bounds, and caches it so the last listing is still shown offline.</summary>
public sealed class NewsItem
{
    [JsonPropertyName("date")] public string Date { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; }
    [JsonPropertyName("body")] public string Body { get; set; }
    [JsonPropertyName("tag")] public string Tag { get; set; }
    /// <summary>A relative path on the update site ("images/_banner.png"). Validated on
    /// load, fetched from the listing's own origin, decoded at a fixed size, never executed.</summary>
    [JsonPropertyName("image")] public string Image { get; set; }
    /// <summary>An 11-character YouTube video id.</summary>
    [JsonPropertyName("youtube")] public string Youtube { get; set; }
}

public sealed class NewsFile
{
    [JsonPropertyName("items")] public List<NewsItem> Items { get; set; } = [];
}

public static class NewsFeed
{
    public const string DefaultUrl = "https://news.example/news.json";
    /// <summary>
    /// A non-empty environment value replaces the default. This is read on every call, so
    /// FetchImageAsync resolves pictures against the same source the listing came from.
    /// </summary>
    static string Source => Environment.GetEnvironmentVariable("SPINLOCK_NEWS_URL") is { Length: > 0 } url
        ? url : DefaultUrl;

    /// <summary>
    /// The byte limits apply both to network responses and, through Parse, to local and cached
    /// copies.
    /// </summary>
    const int MaxBytes = 256 * 1024;
    const int MaxItems = 30;
    const int MaxTitle = 120, MaxBody = 4000;
    const int MaxImageBytes = 1024 * 1024;
    const int ImageWidth = 640;   // decode small and fixed

    /// <summary>Picture paths are relative, plain, and confined. Not even a scheme can sneak in.</summary>
    static readonly Regex ImagePath = new(@"^[A-Za-z0-9_-][A-Za-z0-9_./-]{0,150}\.(png|jpe?g|webp)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>YouTube ids: exactly eleven URL-safe characters.</summary>
    static readonly Regex YoutubeId = new(@"^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Files here are named only by CacheName, so PruneImages can match them against the current
    /// listing.
    /// </summary>
    static readonly string ImageCache = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Spinlock Launcher", "news-images");
    static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Spinlock Launcher", "news.json");

    /// <summary>
    /// Case-insensitive matching lets "Title" or "TITLE" bind as well as "title".
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static NewsFile? Cached()
    {
        // Parse applies every bound again to the cached copy, and any read or parse error yields
        // null.
        try { return File.Exists(CachePath) ? Parse(File.ReadAllBytes(CachePath)) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Fetches the listing, verifies and caches it; null offline or on any doubt.
    /// On success the image cache is pruned to the pictures the listing still uses.</summary>
    public static async Task<NewsFile?> FetchAsync()
    {
        try
        {
            var source = Source;
            byte[] bytes;
            // A path to an existing file wins over everything else. Any other value must start
            // with https or nothing is fetched.
            if (File.Exists(source))
            {
                bytes = await File.ReadAllBytesAsync(source);
            }
            else
            {
                if (!source.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
                // If the body is larger than MaxBytes, GetByteArrayAsync throws. The catch below
                // turns that into null.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = MaxBytes };
                bytes = await http.GetByteArrayAsync(source);
            }
            var news = Parse(bytes);
            if (news != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                // The raw bytes are saved, not the cleaned items, so Cached goes through the same
                // Parse bounds.
                await File.WriteAllBytesAsync(CachePath, bytes);
                PruneImages(news);
            }
            return news;
        }
        catch (Exception) { return null; }
    }

    public static NewsFile? Parse(byte[] bytes)
    {
        // Empty input is rejected here, before JsonSerializer, which would throw on zero bytes.
        if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
        var file = JsonSerializer.Deserialize<NewsFile>(bytes, Json);
        if (file?.Items == null) return null;
        // Untitled entries are dropped before Take, so the limit of 30 counts only titled items. A
        // 130-character title becomes its first 120 characters, trimmed, plus an ellipsis. An
        // image or video id that fails its pattern becomes null.
        file.Items = file.Items.Where(i => i is not null && !string.IsNullOrWhiteSpace(i.Title))
            .Take(MaxItems)
            .Select(i => new NewsItem
            {
                Date = Clip(i.Date, 20), Title = Clip(i.Title, MaxTitle), Body = Clip(i.Body, MaxBody),
                Tag = Clip(i.Tag, 12)?.ToLowerInvariant(), Image = SafeImagePath(i.Image),
                Youtube = i.Youtube?.Trim() is { } id && YoutubeId.IsMatch(id) ? id : null,
            }).ToList();
        return file;
    }

    /// <summary>YouTube's own watch link for an item that carries a video — never anything else the item says.</summary>
    public static Uri VideoAddress(NewsItem item) =>
        item.Youtube is { } id && YoutubeId.IsMatch(id) ? new Uri("https://www.youtube.com/watch?v=" + id) : null;

    /// <summary>A listing path if it is safe to use, otherwise null — relative, plain, confined.</summary>
    static string SafeImagePath(string path)
    {
        path = path?.Trim();
        // The pattern's first character can't be a dot or slash, but its body allows both. ".."
        // and "//" are therefore rejected separately, so "images/../x.png" returns null.
        if (string.IsNullOrEmpty(path) || !ImagePath.IsMatch(path) || path.Contains("..") || path.Contains("//"))
            return null;
        return path;
    }

    /// <summary>Fetches an item's picture, decoding it small. Null offline, on any doubt, or without an image.</summary>
    public static async Task<Bitmap> LoadImageAsync(NewsItem item)
    {
        var path = SafeImagePath(item.Image);
        if (path == null) return null;
        try
        {
            // The cache key depends only on the path, so a changed picture under the same path
            // keeps its cached copy until pruned.
            var cached = Path.Combine(ImageCache, CacheName(path));
            var bytes = File.Exists(cached) ? await File.ReadAllBytesAsync(cached) : null;
            if (bytes == null)
            {
                bytes = await FetchImageAsync(path);
                // The magic-byte check runs before writing, so rejected downloads never reach the
                // cache.
                if (bytes == null || !LooksLikeImage(bytes)) return null;   // never cache what we won't draw
                Directory.CreateDirectory(ImageCache);
                await File.WriteAllBytesAsync(cached, bytes);
            }
            // Bytes read back from the cache are checked again before decoding.
            if (!LooksLikeImage(bytes)) return null;
            using var stream = new MemoryStream(bytes);
            return Bitmap.DecodeToWidth(stream, ImageWidth);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Keeps the cache to the pictures the listing still uses.</summary>
    public static void PruneImages(NewsFile news)
    {
        try
        {
            if (!Directory.Exists(ImageCache)) return;
            // Item images were already cleaned by Parse, and the same CacheName is used, so kept
            // names match the stored files exactly.
            var keep = news.Items.Where(i => i.Image is not null).Select(i => CacheName(i.Image)).ToHashSet();
            foreach (var file in Directory.GetFiles(ImageCache))
                if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
        }
        catch (Exception) { /* best effort — a stale cache is not an error */ }
    }

    /// <summary>Same origin as the listing, nothing else. A local-file source confines the
    /// relative path to its own folder.</summary>
    static async Task<byte[]> FetchImageAsync(string path)
    {
        var source = Source;
        if (File.Exists(source))
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(source))!;
            var resolved = Path.GetFullPath(Path.Combine(folder, path));
            // The appended separator stops a sibling folder from passing the prefix test. For
            // example, "C:\news2\a.png" does not start with "C:\news\".
            if (!resolved.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return File.Exists(resolved) && new FileInfo(resolved).Length <= MaxImageBytes
                ? await File.ReadAllBytesAsync(resolved) : null;
        }
        var baseUri = new Uri(source);
        var uri = new Uri(baseUri, path);
        // The relative path is resolved against the listing address, and only an https result on
        // the same host is fetched.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != baseUri.Host) return null;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = MaxImageBytes };
        return await http.GetByteArrayAsync(uri);
    }

    /// <summary>PNG, JPEG or WebP by magic bytes — decoding anything else would be wrong guessing.</summary>
    static bool LooksLikeImage(byte[] b) =>
        b.Length > 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G'
        || b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF
        || b.Length > 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
        && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P';

    /// <summary>
    /// The lowercased path is hashed, and the first 32 hex characters plus the lowercased extension
    /// form the name. "images/A.PNG" and "images/a.png" therefore share one file ending in ".png".
    /// </summary>
    static string CacheName(string path) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant())))[..32].ToLowerInvariant()
        + Path.GetExtension(path).ToLowerInvariant();

    static string Clip(string text, int max)
    {
        if (text is null) return null;
        text = text.Trim();
        // The length is measured after trimming, so the result is at most max characters plus the
        // ellipsis.
        return text.Length > max ? text[..max].TrimEnd() + "…" : text;
    }
}
