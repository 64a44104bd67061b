namespace ParseMyCloud.Models;

/// <summary>A file of the scan; its size is FileInfo.Length.</summary>
public class FileEntry : ScanEntry
{
}
