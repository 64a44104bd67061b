namespace ParseMyCloud.Models;

/// <summary>Running counts reported while a scan is in flight.</summary>
public record ScanProgress(int FoldersScanned, int FilesScanned, long TotalBytes, string CurrentPath);
