namespace ParseMyCloud.Models;

/// <summary>A folder of the scan; its size is cumulative (every descendant file).</summary>
public class FolderEntry : ScanEntry
{
}
