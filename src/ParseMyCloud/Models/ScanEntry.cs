using ParseMyCloud.Services;

namespace ParseMyCloud.Models;

/// <summary>
/// What a folder row, a file row and a tree node share: a name, a size and where it lives.
/// </summary>
public abstract class ScanEntry
{
    public string Name { get; set; } = "";
    public long SizeBytes { get; set; }
    public string FullPath { get; set; } = "";

    /// <summary>True for a synthetic row (the manually entered mailbox) that stays on top of every sort.</summary>
    public bool IsPinned { get; set; }

    /// <summary>
    /// Computed on each read, so it follows later changes to SizeBytes, such as TreeBuilder adding
    /// the mailbox size to the root.
    /// </summary>
    public string SizeDisplay => SizeFormatter.Format(SizeBytes);
}
