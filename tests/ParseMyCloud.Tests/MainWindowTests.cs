using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ParseMyCloud.Models;
using ParseMyCloud.Services;
using Xunit;

namespace ParseMyCloud.Tests;

/// <summary>Each job of the main window, driven through its controls as the program joins them.</summary>
public class MainWindowTests : IDisposable
{
    /// <summary>
    /// Binary gigabyte, matching SizeFormatter's units.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;
    private readonly TempDir _dir = new();
    private readonly string _root;

    public MainWindowTests()
    {
        // root: a.bin 100, Docs/b.bin 1000, Docs/Deep/c.bin 5000, Empty/, and two links that must be skipped
        _root = _dir.Dir("root");
        _dir.File(100, "root", "a.bin");
        _dir.File(1000, "root", "Docs", "b.bin");
        _dir.File(5000, "root", "Docs", "Deep", "c.bin");
        _dir.Dir("root", "Empty");
        // Both links point inside the tree, so counting them would add Docs again and b.bin twice;
        // the expected totals show they are skipped. On Windows, creating symbolic links needs
        // elevation or Developer Mode.
        Directory.CreateSymbolicLink(Path.Combine(_root, "link-dir"), Path.Combine(_root, "Docs"));
        File.CreateSymbolicLink(Path.Combine(_root, "link.bin"), Path.Combine(_root, "Docs", "b.bin"));
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so they are cleared for the tests that follow.
        Environment.SetEnvironmentVariable("OneDriveConsumer", null);
        Environment.SetEnvironmentVariable("OneDriveCommercial", null);
        _dir.Dispose();
    }

    /// <summary>
    /// Read through the collection view, so rows come in the grid's current sort order.
    /// </summary>
    private static T[] Rows<T>(DataGrid grid) => ((DataGridCollectionView)grid.ItemsSource!).Cast<T>().ToArray();

    private static void ClickMenu(string header, object row, MainWindow window)
    {
        // The menu is shared from the window's resources; setting DataContext stands in for the
        // row a right-click would target.
        var menu = (ContextMenu)window.Resources["ItemContextMenu"]!;
        var item = menu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == header);
        item.DataContext = row;
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    [AvaloniaFact]
    public void Start_OpensTheMainWindowReadyToScan()
    {
        var window = Ui.Open(_dir.Path);

        Assert.True(window.IsVisible);
        Assert.True(window.ScanButton.IsEnabled);
        Assert.False(window.CancelButton.IsEnabled);
        Assert.Equal("Ready.", window.StatusText.Text);
    }

    [AvaloniaFact]
    public void CloudFolderBox_ListsEachDetectedSyncFolderOnce()
    {
        var personal = _dir.Dir("Library", "CloudStorage", "OneDrive-Personal");
        _dir.Dir("Library", "CloudStorage", "OneDrive-Contoso");
        _dir.Dir("Library", "CloudStorage", "GoogleDrive-me@example.com");
        _dir.Dir("Library", "CloudStorage", "Box-Box");
        _dir.Dir("Library", "Mobile Documents", "com~apple~CloudDocs");
        foreach (var d in new[] { "Dropbox", "Dropbox (Contoso)", "OneDrive - Fabrikam", "My Drive", "iCloudDrive", "Box" }) _dir.Dir(d);
        File.WriteAllText(Path.Combine(_dir.Dir(".dropbox"), "info.json"),
            $"{{\"personal\": {{\"path\": \"{_dir.Path}/Dropbox\"}}, \"business\": {{\"path\": \"{_dir.Path}/Dropbox (Contoso)\"}}}}");
        // The trailing slash must be trimmed so that this and CloudStorage's OneDrive-Personal are
        // listed once.
        Environment.SetEnvironmentVariable("OneDriveConsumer", personal + "/");
        Environment.SetEnvironmentVariable("OneDriveCommercial", Path.Combine(_dir.Path, "OneDrive - Fabrikam"));

        var listed = ((System.Collections.Generic.List<CloudFolder>)Ui.Open(_dir.Path).PathBox.ItemsSource!)
            .Select(f => $"{f.Provider}|{Path.GetRelativePath(_dir.Path, f.Path)}");

        // The list follows probe order. The environment variables come before CloudStorage, so the
        // commercial folder precedes the CloudStorage tenant.
        Assert.Equal(new[]
        {
            "OneDrive (Personal)|Library/CloudStorage/OneDrive-Personal",
            "OneDrive (Business - Fabrikam)|OneDrive - Fabrikam",
            "OneDrive (Business - Contoso)|Library/CloudStorage/OneDrive-Contoso",
            "Dropbox (Personal)|Dropbox",
            "Dropbox (Business)|Dropbox (Contoso)",
            "Google Drive|Library/CloudStorage/GoogleDrive-me@example.com",
            "Google Drive|My Drive",
            "iCloud Drive|iCloudDrive",
            "iCloud Drive|Library/Mobile Documents/com~apple~CloudDocs",
            "Box|Box",
            "Box|Library/CloudStorage/Box-Box",
        }, listed);
    }

    [AvaloniaFact]
    public async Task Scan_FillsFoldersAndFilesWithCumulativeSizesAndSkipsLinks()
    {
        var window = Ui.Open(_dir.Path);

        // A trailing separator must not change names or paths.
        await Ui.Scan(window, _root + "/");

        Assert.StartsWith("Done in", window.StatusText.Text);
        // There are four folders (root, Docs, Deep, Empty; link-dir is skipped), three files and
        // 6100 bytes. 6100 / 1024 ≈ 5.96, shown as "6.0 KB".
        Assert.Equal("Folders: 4   Files: 3   Total: 6.0 KB", window.CountsText.Text);
        Assert.Equal(new[] { ("root", 6100L), ("Docs", 6000L), ("Deep", 5000L), ("Empty", 0L) },
            Rows<FolderEntry>(window.FoldersGrid).Select(f => (f.Name, f.SizeBytes)));
        // Files default to size descending: 5000, 1000, 100.
        Assert.Equal(new[] { "c.bin", "b.bin", "a.bin" }, Rows<FileEntry>(window.FilesGrid).Select(f => f.Name));
        Assert.Equal(Path.Combine(_root, "Docs", "b.bin"), Rows<FileEntry>(window.FilesGrid)[1].FullPath);
    }

    [AvaloniaFact]
    public async Task Scan_OfAnEmptyOrMissingPath_AsksForAValidFolder()
    {
        var window = Ui.Open(_dir.Path);

        // Both an empty path and a missing folder are refused.
        foreach (var path in new[] { "", Path.Combine(_dir.Path, "missing") })
        {
            await Ui.Scan(window, path);
            Assert.Contains("Please enter a valid folder path.", Ui.DialogText(window));
            // Closed each time so the next pass reads its own dialog.
            window.OwnedWindows.Last().Close();
        }
        Assert.Equal("Ready.", window.StatusText.Text);
    }

    [AvaloniaFact]
    public async Task Cancel_StopsARunningScanAndDiscardsItsResults()
    {
        // 3000 folders in 60 groups keep the scan running long enough to cancel it midway.
        for (var i = 0; i < 3000; i++) _dir.Dir("big", $"d{i / 50}", $"e{i}");
        var window = Ui.Open(_dir.Path);
        window.PathBox.Text = Path.Combine(_dir.Path, "big");

        window.ScanButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Checked straight after the click, while the scan is still running.
        Assert.True(window.CancelButton.IsEnabled);
        window.CancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Ui.Until(() => window.ScanButton.IsEnabled);

        Assert.Equal("Scan cancelled.", window.StatusText.Text);
        Assert.Empty(Rows<FolderEntry>(window.FoldersGrid));
        Assert.Null(window.ExplorerTree.ItemsSource);
        Assert.False(window.CancelButton.IsEnabled);
    }

    [AvaloniaFact]
    public async Task ExplorerTree_ShowsTheRootExpandedWithChildrenBySizeDescending()
    {
        var window = Ui.Open(_dir.Path);

        await Ui.Scan(window, _root);

        var root = Assert.Single(window.ExplorerTree.ItemsSource!.Cast<TreeNode>());
        Assert.True(root.IsExpanded);
        Assert.Equal(6100, root.SizeBytes);
        // Children come by size: Docs 6000, a.bin 100, Empty 0; files and folders are sorted
        // together.
        Assert.Equal(new[] { ("Docs", true), ("a.bin", false), ("Empty", true) }, root.Children.Select(c => (c.Name, c.IsFolder)));
        Assert.Equal(new[] { "Deep", "b.bin" }, root.Children[0].Children.Select(c => c.Name));
        Assert.False(root.Children[0].IsExpanded);
    }

    [AvaloniaFact]
    public async Task MailboxRow_ShowsOnlyInsideAPersonalOneDriveAndAddsAPinnedRow()
    {
        var oneDrive = _dir.Dir("Library", "CloudStorage", "OneDrive-Personal");
        _dir.File(2048, "Library", "CloudStorage", "OneDrive-Personal", "Docs", "d.bin");
        var window = Ui.Open(_dir.Path);

        // Neither a sibling whose name merely begins with the OneDrive folder's name nor a
        // business OneDrive may show the row.
        foreach (var outside in new[] { _root, oneDrive + "2", _dir.Dir("Library", "CloudStorage", "OneDrive-Contoso") })
        {
            Ui.Type(window, outside);
            Assert.False(window.PersonalMailboxRow.IsVisible);
        }
        Ui.Type(window, Path.Combine(oneDrive, "Docs"));
        Assert.True(window.PersonalMailboxRow.IsVisible);

        // A unit suffix is accepted: 1.5 × 2^30 = 1,610,612,736 bytes.
        window.MailboxGbTextBox.Text = "1.5 GB";
        await Ui.Scan(window, Path.Combine(oneDrive, "Docs"));

        var mailbox = Rows<FolderEntry>(window.FoldersGrid)[0];
        Assert.True(mailbox.IsPinned);
        Assert.StartsWith("[Mailbox]", mailbox.Name);
        Assert.Equal(GB * 3 / 2, mailbox.SizeBytes);
        var root = window.ExplorerTree.ItemsSource!.Cast<TreeNode>().Single();
        Assert.True(root.Children[0].IsPinned);
        Assert.Equal(GB * 3 / 2 + 2048, root.SizeBytes);
        // 1.5 GB plus 2048 bytes still rounds to "1.5 GB".
        Assert.EndsWith("Total: 1.5 GB", window.CountsText.Text);

        // Empty, zero and non-numeric entries add no pinned row.
        foreach (var notANumber in new[] { "", "0", "lots" })
        {
            window.MailboxGbTextBox.Text = notANumber;
            await Ui.Scan(window, Path.Combine(oneDrive, "Docs"));
            Assert.DoesNotContain(Rows<FolderEntry>(window.FoldersGrid), f => f.IsPinned);
        }

        Ui.Press(window.PersonalMailboxRow.Children.OfType<TextBlock>().Single(t => t.Text == "Where do I find this?"));
        Assert.IsType<HelpWindow>(Assert.Single(window.OwnedWindows));
    }

    [AvaloniaFact]
    public async Task HeaderClicks_SortByTheColumnAndToggleWithThePinnedRowOnTop()
    {
        var oneDrive = _dir.Dir("Library", "CloudStorage", "OneDrive-Personal");
        _dir.File(10, "Library", "CloudStorage", "OneDrive-Personal", "Alpha", "x.bin");
        _dir.File(20, "Library", "CloudStorage", "OneDrive-Personal", "Beta", "y.bin");
        var window = Ui.Open(_dir.Path);
        Ui.Type(window, oneDrive);
        window.MailboxGbTextBox.Text = "1";
        await Ui.Scan(window, oneDrive);
        // The Folders grid must be on the selected tab for its column headers to be in the visual
        // tree.
        window.FindDescendantOfType<TabControl>()!.SelectedIndex = 1;
        Ui.Click(window, window.FoldersGrid);
        var nameHeader = window.FoldersGrid.GetVisualDescendants().OfType<DataGridColumnHeader>()
            .Single(h => Equals(h.Content, "Folder Name"));

        // The first click sorts names descending and the second ascending; the pinned row stays on
        // top both times.
        Ui.Click(window, nameHeader);
        Assert.Equal(new[] { "[Mailbox]", "OneDrive-Personal", "Beta", "Alpha" },
            Rows<FolderEntry>(window.FoldersGrid).Select(f => f.Name.Split(' ')[0]));

        Ui.Click(window, nameHeader);
        Assert.Equal(new[] { "[Mailbox]", "Alpha", "Beta", "OneDrive-Personal" },
            Rows<FolderEntry>(window.FoldersGrid).Select(f => f.Name.Split(' ')[0]));
    }

    [AvaloniaFact]
    public async Task ExportCsv_WritesUtf8WithBomAndQuotesPerRfc4180()
    {
        // Windows forbids '"' in file names, so this setup needs a file system that allows it.
        _dir.File(1000, "root", "say \"hi\", then\nleave.txt");
        var window = Ui.Open(_dir.Path);
        await Ui.Scan(window, _root);
        Assert.True(window.ExportFilesButton.IsEnabled && window.ExportFoldersButton.IsEnabled);
        var files = Path.Combine(_dir.Path, "files.csv");
        var folders = Path.Combine(_dir.Path, "folders.csv");

        CsvExporter.ExportFiles(files, Rows<FileEntry>(window.FilesGrid));
        CsvExporter.ExportFolders(folders, Rows<FolderEntry>(window.FoldersGrid));

        var bytes = File.ReadAllBytes(files);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var text = Encoding.UTF8.GetString(bytes[3..]);
        Assert.StartsWith("File Name,Size Bytes,Size,Full Path,Pinned\r\n", text);
        // The Size field "1,000 B" is quoted for its comma, as is every field holding this name.
        Assert.Contains($"\"say \"\"hi\"\", then\nleave.txt\",1000,\"1,000 B\",\"{_root}/say \"\"hi\"\", then\nleave.txt\",No\r\n", text);
        // The new 1000-byte file raises root to 7100 bytes: 7100 / 1024 ≈ 6.93, shown as "6.9 KB".
        Assert.Contains($"\r\nroot,7100,6.9 KB,{_root},No\r\n", File.ReadAllText(folders));
    }

    [AvaloniaFact]
    public async Task RightClickMenu_HandsThePathToTheSystemAndCopiesIt()
    {
        var log = Ui.FakeOpener(_dir);
        var window = Ui.Open(_dir.Path);
        await Ui.Scan(window, _root);
        var file = Rows<FileEntry>(window.FilesGrid).Single(f => f.Name == "b.bin");
        var folderNode = window.ExplorerTree.ItemsSource!.Cast<TreeNode>().Single().Children[0];

        ClickMenu("Open", file, window);
        ClickMenu("Open With...", file, window);
        ClickMenu("Open Containing Folder", file, window);
        ClickMenu("Open", folderNode, window);
        var docs = Path.Combine(_root, "Docs");
        await Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 4);
        // These entries match the non-Windows routes, where Open With and Open Containing Folder
        // both open the parent folder, Docs.
        Assert.Equal(new[] { file.FullPath, docs, docs, docs }, File.ReadAllLines(log));

        ClickMenu("Copy Full Path", file, window);
        await Ui.Until(() => window.StatusText.Text == "Copied path to clipboard.");
        Assert.Equal(file.FullPath, await window.Clipboard!.TryGetTextAsync());

        // A pinned mailbox row has no local path, so Open shows a dialog instead.
        ClickMenu("Open", new FolderEntry { Name = "[Mailbox]", FullPath = "(manual entry: 1.00 GB)", IsPinned = true }, window);
        await Ui.Until(() => window.OwnedWindows.Count == 1);
        Assert.Contains("can't be opened locally", Ui.DialogText(window));
    }

    [AvaloniaFact]
    public async Task Help_OpensFollowsItsLinksAndCloses()
    {
        var log = Ui.FakeOpener(_dir);
        var window = Ui.Open(_dir.Path);

        window.HelpButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var help = Assert.IsType<HelpWindow>(Assert.Single(window.OwnedWindows));
        // Each link carries its address in Tag.
        var link = help.GetVisualDescendants().OfType<TextBlock>().Single(t => Equals(t.Tag, "https://help.dropbox.com/installs"));
        Ui.Press(link);
        Assert.Equal(new[] { "https://help.dropbox.com/installs" }, await Ui.Opened(log));

        help.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Close")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Empty(window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task Logo_OpensTheMakersAddress()
    {
        var log = Ui.FakeOpener(_dir);
        var window = Ui.Open(_dir.Path);

        Ui.Press(window.GetVisualDescendants().OfType<Image>().Single(i => Equals(ToolTip.GetTip(i), "brivaria.example")));

        Assert.Equal(new[] { "https://brivaria.example" }, await Ui.Opened(log));
    }
}
