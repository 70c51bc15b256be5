/*
 * Describes one game version with its executable and files. TotalSize adds up every file's Size,
 * not its Packed value.
 */
namespace Spinlock.Launcher;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A game version, its executable and its files.
/// </summary>
public sealed record GameManifest(string Version, string Exe, IReadOnlyList<GameFile> Files)
{
    public long TotalSize => Files.Sum(f => f.Size);
}

public sealed record GameFile(string Path, long Size, string Sha256, long Packed);
