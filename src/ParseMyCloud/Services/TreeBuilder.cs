using System.Collections.Generic;
using System.IO;
using System.Linq;
using ParseMyCloud.Models;

namespace ParseMyCloud.Services;

/// <summary>Turns a scan's flat lists into the Explorer tree.</summary>
public static class TreeBuilder
{
    /// <summary>
    /// Returns the scan root (the first folder), expanded, with every folder holding its subfolders and files,
    /// children by size descending, and the mailbox entries pinned on top of the root and counted in its size.
    /// </summary>
    public static List<TreeNode> Build(IReadOnlyList<FolderEntry> folders, IEnumerable<FileEntry> files, IEnumerable<FolderEntry> mailboxEntries)
    {
        // No folders means the root couldn't be read, and the tree is then empty.
        if (folders.Count == 0) return new();

        var nodes = folders.ToDictionary(f => f.FullPath, f => Node(f, true));
        var root = nodes[folders[0].FullPath];
        // Skips the root, whose parent isn't in the scan. Every other folder's parent is, since
        // the walk lists parents first.
        foreach (var f in folders.Skip(1)) nodes[Path.GetDirectoryName(f.FullPath)!].Children.Add(nodes[f.FullPath]);
        foreach (var f in files) nodes[Path.GetDirectoryName(f.FullPath)!].Children.Add(Node(f, false));
        // Runs only after all children are in. List.Sort is unstable, so entries of equal size may
        // come in any order.
        foreach (var node in nodes.Values) node.Children.Sort((a, b) => b.SizeBytes.CompareTo(a.SizeBytes));

        var pinned = mailboxEntries.Select(m => Node(m, true)).ToList();
        // Inserted after the sort so pinned rows stay first however large they are.
        root.Children.InsertRange(0, pinned);
        // The root's size includes them: a 1.5 GB mailbox over 2048 scanned bytes gives
        // 1,610,614,784.
        root.SizeBytes += pinned.Sum(m => m.SizeBytes);
        root.IsExpanded = true;
        return new() { root };
    }

    private static TreeNode Node(ScanEntry e, bool isFolder) =>
        new() { Name = e.Name, SizeBytes = e.SizeBytes, FullPath = e.FullPath, IsPinned = e.IsPinned, IsFolder = isFolder };
}
