using System.Collections.Generic;

namespace ParseMyCloud.Models;

/// <summary>A node of the Explorer tree.</summary>
public class TreeNode : ScanEntry
{
    public bool IsFolder { get; set; }
    /// <summary>
    /// TreeBuilder sets this only on the root; every other node starts collapsed.
    /// </summary>
    public bool IsExpanded { get; set; }
    public List<TreeNode> Children { get; } = new();
}
