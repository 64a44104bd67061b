using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ParseMyCloud.Models;

namespace ParseMyCloud.Services;

/// <summary>
/// Walks a folder tree from metadata alone: each file's size is FileInfo.Length from its directory entry,
/// so online-only placeholders are measured without being downloaded.
/// </summary>
public static class Scanner
{
    /// <summary>
    /// Progress is reported at most once per interval, so large trees don't flood the UI with
    /// updates.
    /// </summary>
    private const long ReportIntervalMs = 100;

    /// <summary>
    /// Scans <paramref name="path"/> off the UI thread. Folder sizes are cumulative; junctions and symlinks are
    /// skipped; a folder that can't be read is counted in <see cref="ScanResult.Errors"/> and skipped.
    /// </summary>
    public static Task<ScanResult> ScanAsync(string path, IProgress<ScanProgress> progress, CancellationToken token) =>
        Task.Run(() =>
        {
            var result = new ScanResult();
            var clock = Stopwatch.StartNew();
            // Starting at zero means the first folder always reports, right after the root is
            // listed and before any child is read.
            long nextReport = 0;

            // Returns the folder's cumulative size so the parent can add it; recursion goes as
            // deep as the tree.
            long Walk(DirectoryInfo dir)
            {
                // Checked once per folder. The exception ends the whole task as cancelled, and no
                // partial result is returned.
                token.ThrowIfCancellationRequested();
                FileSystemInfo[] entries;
                // Only the listing is guarded. An unreadable folder adds 0 bytes and no row, and
                // the walk goes on with its siblings.
                try { entries = dir.GetFileSystemInfos(); }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                {
                    result.Errors++;
                    return 0;
                }

                // Added before its children, so every folder precedes its descendants; its size is
                // filled in as they return.
                var folder = new FolderEntry { Name = dir.Name, FullPath = dir.FullName };
                result.Folders.Add(folder);
                if (clock.ElapsedMilliseconds >= nextReport)
                {
                    nextReport = clock.ElapsedMilliseconds + ReportIntervalMs;
                    // Runs on the scanning thread, not the UI thread.
                    progress.Report(new ScanProgress(result.Folders.Count, result.Files.Count, result.TotalBytes, dir.FullName));
                }

                foreach (var entry in entries)
                {
                    // OneDrive's online-only placeholders are reparse points too, so only real links are skipped.
                    if (entry.LinkTarget is not null) continue;
                    if (entry is DirectoryInfo sub)
                    {
                        folder.SizeBytes += Walk(sub);
                    }
                    else if (entry is FileInfo file)
                    {
                        // Length comes from the listing's metadata; no file content is opened.
                        result.Files.Add(new FileEntry { Name = file.Name, SizeBytes = file.Length, FullPath = file.FullName });
                        folder.SizeBytes += file.Length;
                        result.TotalBytes += file.Length;
                    }
                }
                return folder.SizeBytes;
            }

            // A full, trimmed path means a trailing separator doesn't change the root's name or
            // FullPath. TreeBuilder matches FullPath against its children's parent paths.
            Walk(new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))));
            return result;
        }, token);
}
