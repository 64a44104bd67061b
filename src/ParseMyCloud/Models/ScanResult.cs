using System.Collections.Generic;

namespace ParseMyCloud.Models;

/// <summary>What a finished scan found. The scan root is the first folder.</summary>
public class ScanResult
{
    /// <summary>
    /// In walk order, each folder before its descendants; TreeBuilder takes the first as the root.
    /// </summary>
    public List<FolderEntry> Folders { get; } = new();
    public List<FileEntry> Files { get; } = new();
    public long TotalBytes { get; set; }

    /// <summary>Folders that could not be read and were skipped.</summary>
    public int Errors { get; set; }
}
