using System.Collections.Generic;

namespace Spinlock.Launcher;

/// <summary>What an install would touch: which files are needed, how many bytes they total,
/// and how much is new download.</summary>
public sealed record InstallPlan(IReadOnlyList<GameFile> Needed, long Bytes, long Download);
