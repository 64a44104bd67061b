/*
 * Lets the user choose a folder, scans it in the background, and shows the folders and files it
 * finds in two sortable grids and a tree, with CSV export and shell actions on each row. A scan
 * click locks the inputs and creates the shared cancellation source that the cancel button
 * signals. Progress callbacks update the status text while the scan runs; when it finishes, the
 * backing collections and tree are filled, and the finally block unlocks the controls. An optional
 * manually entered mailbox size becomes a pinned folder row that is counted into the total. Both
 * grid views sort pinned rows first and use the clicked column as the second key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ParseMyCloud.Models;
using ParseMyCloud.Services;

namespace ParseMyCloud;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<FolderEntry> _folders = new();
    private readonly ObservableCollection<FileEntry> _files = new();
    private readonly DataGridCollectionView _foldersView;
    private readonly DataGridCollectionView _filesView;
    /// <summary>
    /// Non-null only while a scan runs: created in ScanButton_Click, cancelled by
    /// CancelButton_Click, then disposed and cleared in that handler's finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Detected personal-provider roots with trailing separators removed, so IsPathInside can
    /// append its own separator when matching the path box text.
    /// </summary>
    private List<string> _personalOneDrivePaths = new();
    /// <summary>
    /// Remembers each grid's last secondary sort column and direction, so a repeated header click
    /// can toggle the direction instead of resetting it.
    /// </summary>
    private readonly Dictionary<DataGrid, (string Path, ListSortDirection Direction)> _lastSort = new();

    public MainWindow()
    {
        InitializeComponent();

        // The grids bind to views over the collections, so sorting lives in the view while scan
        // code only adds items to the collections.
        _foldersView = new DataGridCollectionView(_folders);
        _filesView = new DataGridCollectionView(_files);
        FoldersGrid.ItemsSource = _foldersView;
        FilesGrid.ItemsSource = _filesView;

        // Starting order is pinned rows first, then largest size first.
        ApplyPinnedSort(_foldersView, "SizeBytes", ListSortDirection.Descending);
        ApplyPinnedSort(_filesView, "SizeBytes", ListSortDirection.Descending);

        var detected = CloudFolderDetector.Detect();
        PathBox.ItemsSource = detected;
        // The provider match is a case-insensitive prefix, so any provider label starting with
        // this text counts as personal.
        _personalOneDrivePaths = detected
            .Where(d => d.Provider.StartsWith("OneDrive (Personal)", StringComparison.OrdinalIgnoreCase))
            .Select(d => d.Path.TrimEnd('\\', '/'))
            .ToList();

        PathBox.TextChanged += PathBox_TextChanged;

        // Rows are recycled as the grid scrolls, so the class is re-evaluated on every load;
        // removing it stops a reused row from staying marked pinned.
        FoldersGrid.LoadingRow += (_, e) => ApplyPinnedClass(e.Row, e.Row.DataContext);
        FilesGrid.LoadingRow += (_, e) => ApplyPinnedClass(e.Row, e.Row.DataContext);
    }

    /// <summary>
    /// Adds or removes the "pinned" class on a grid row according to its item's IsPinned flag.
    /// </summary>
    private static void ApplyPinnedClass(Avalonia.StyledElement row, object? dataContext)
    {
        bool pinned = dataContext switch
        {
            FolderEntry f => f.IsPinned,
            FileEntry fe => fe.IsPinned,
            _ => false,
        };
        if (pinned) row.Classes.Add("pinned");
        else row.Classes.Remove("pinned");
    }

    private void PathBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Show the "Your personal Outlook mailbox" row only when the entered path is inside a personal OneDrive
        // location, so business users don't see a section that doesn't apply.
        var text = PathBox.Text?.Trim()?.TrimEnd('\\', '/');
        // Example: with root C:\Users\a\OneDrive, the text C:\Users\a\OneDrive\Docs\ is trimmed
        // and shows the row, but C:\Users\a\OneDriveX does not.
        bool show = !string.IsNullOrEmpty(text) &&
                    _personalOneDrivePaths.Any(p => IsPathInside(text!, p));
        PersonalMailboxRow.IsVisible = show;
    }

    private static bool IsPathInside(string candidate, string root)
    {
        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)) return true;
        // Appending a separator blocks sibling-prefix matches: root D:\Cloud matches D:\Cloud\x
        // but not D:\Cloud2. Both separator styles are accepted, and case is ignored.
        return candidate.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
    }

    private async void MailboxHelpLink_Click(object? sender, PointerPressedEventArgs e)
    {
        var help = new HelpWindow(HelpWindow.Section.Mailbox);
        await help.ShowDialog(this);
    }

    /// <summary>
    /// Always-pinned ordering: the IsPinned synthetic row floats to the top regardless of the
    /// user's column choice. Used both for initial ordering and re-applied when a column header is clicked.
    /// </summary>
    private static void ApplyPinnedSort(DataGridCollectionView view, string secondaryPath, ListSortDirection secondaryDir)
    {
        // Deferring batches the clear and both adds into a single re-sort when the scope ends,
        // instead of refreshing once per change.
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(DataGridSortDescription.FromPath("IsPinned", ListSortDirection.Descending));
            view.SortDescriptions.Add(DataGridSortDescription.FromPath(secondaryPath, secondaryDir));
        }
    }

    private async void ScanButton_Click(object? sender, RoutedEventArgs e)
    {
        var path = PathBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            await MessageDialog.Show(this, "ParseMyCloud", "Please enter a valid folder path.");
            return;
        }

        // Old results are cleared first, so a cancelled or failed scan leaves empty grids with
        // export disabled.
        _folders.Clear();
        _files.Clear();
        ExplorerTree.ItemsSource = null;
        ExportFoldersButton.IsEnabled = false;
        ExportFilesButton.IsEnabled = false;
        ScanButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        PathBox.IsEnabled = false;
        ScanProgressBar.IsVisible = true;
        ScanProgressBar.IsIndeterminate = true;
        StatusText.Text = "Scanning...";
        CountsText.Text = "";

        _cts = new CancellationTokenSource();
        // Progress created on the UI thread posts OnProgress back to that thread, so the callback
        // can touch controls directly.
        var progress = new Progress<ScanProgress>(OnProgress);
        var sw = Stopwatch.StartNew();

        try
        {
            // Optional: a manually-entered personal mailbox usage value becomes a synthetic [Mailbox] folder
            // row at the top of the list so it's included in sorting, CSV export, and the TreeView's size rollup.
            List<FolderEntry> mailboxEntries = new();
            // A row is added only if the mailbox field is visible at scan time and holds a
            // positive number; blank, zero, negative or unparseable input adds nothing.
            if (PersonalMailboxRow.IsVisible && TryParseMailboxGb(MailboxGbTextBox.Text, out var mbGb) && mbGb > 0)
            {
                // Uses binary gigabytes: 2.5 becomes 2.5 × 1,073,741,824 = 2,684,354,560 bytes,
                // and the cast truncates any fraction.
                long mbBytes = (long)(mbGb * 1024.0 * 1024.0 * 1024.0);
                mailboxEntries.Add(new FolderEntry
                {
                    Name = "[Mailbox] Outlook usage (manually entered)",
                    SizeBytes = mbBytes,
                    FullPath = $"(manual entry: {mbGb:N2} GB)",
                    IsPinned = true,
                });
            }

            var result = await Scanner.ScanAsync(path, progress, _cts.Token);
            sw.Stop();

            // The mailbox rows are added only after the scan returns, so a cancelled scan shows no
            // mailbox row, and the total grows to include them in the summary.
            foreach (var m in mailboxEntries)
            {
                _folders.Add(m);
                result.TotalBytes += m.SizeBytes;
            }
            foreach (var f in result.Folders) _folders.Add(f);
            foreach (var f in result.Files) _files.Add(f);

            // Mailbox entries are passed separately because they are not part of the scan result's
            // folders.
            ExplorerTree.ItemsSource = TreeBuilder.Build(result.Folders, result.Files, mailboxEntries);

            ExportFoldersButton.IsEnabled = _folders.Count > 0;
            ExportFilesButton.IsEnabled = _files.Count > 0;
            StatusText.Text = $"Done in {sw.Elapsed.TotalSeconds:N1}s";
            CountsText.Text = FormatSummary(result);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Scan cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error.";
            await MessageDialog.Show(this, "Scan failed", ex.Message);
        }
        finally
        {
            ScanProgressBar.IsIndeterminate = false;
            ScanProgressBar.IsVisible = false;
            ScanButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            PathBox.IsEnabled = true;
            // Clearing the field after disposal makes a later cancel click a no-op.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Pinned rows stay at the top; the clicked column header sets the secondary sort.
    /// Clicking a different column resets to descending; clicking the same column toggles direction.
    /// The pinned synthetic row is kept at the top by the leading IsPinned sort description.
    /// </summary>
    private void DataGrid_Sorting(object? sender, DataGridColumnEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        if (grid.ItemsSource is not DataGridCollectionView view) return;
        var path = e.Column.SortMemberPath;
        if (string.IsNullOrEmpty(path)) return;

        // Marking the event handled stops the grid's own sort, which would replace the leading
        // IsPinned key.
        e.Handled = true;

        ListSortDirection next;
        // Example: the first click on Name gives Descending, the next Ascending, the next
        // Descending again, and clicking any other column gives Descending. The constructor's
        // initial sort is not recorded here, so the first Size click keeps Descending.
        if (_lastSort.TryGetValue(grid, out var last) && last.Path == path && last.Direction == ListSortDirection.Descending)
            next = ListSortDirection.Ascending;
        else
            next = ListSortDirection.Descending;

        _lastSort[grid] = (path, next);
        ApplyPinnedSort(view, path, next);
    }

    private async void ExportFolders_Click(object? sender, RoutedEventArgs e)
    {
        // The suggested file name carries the local time to the minute.
        var file = await ChooseSaveCsv($"ParseMyCloud-Folders-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        if (file is null) return;
        try
        {
            // Exports the backing collection in insertion order, with the mailbox row first, not
            // in the grid's current sort order.
            CsvExporter.ExportFolders(file, _folders);
            StatusText.Text = $"Exported folders to {file}";
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, "Export failed", ex.Message);
        }
    }

    private async void ExportFiles_Click(object? sender, RoutedEventArgs e)
    {
        var file = await ChooseSaveCsv($"ParseMyCloud-Files-{DateTime.Now:yyyyMMdd-HHmm}.csv");
        if (file is null) return;
        try
        {
            CsvExporter.ExportFiles(file, _files);
            StatusText.Text = $"Exported files to {file}";
        }
        catch (Exception ex)
        {
            await MessageDialog.Show(this, "Export failed", ex.Message);
        }
    }

    private async Task<string?> ChooseSaveCsv(string defaultName)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        // With no storage provider this returns null, which the callers treat the same as a
        // cancelled picker.
        if (topLevel?.StorageProvider is not { } provider) return null;

        var options = new FilePickerSaveOptions
        {
            SuggestedFileName = defaultName,
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } },
                new FilePickerFileType("All files") { Patterns = new[] { "*.*" } },
            }
        };
        var file = await provider.SaveFilePickerAsync(options);
        // A chosen item with no local path also yields null.
        return file?.TryGetLocalPath();
    }

    private void OnProgress(ScanProgress p)
    {
        CountsText.Text =
            $"Folders: {p.FoldersScanned:N0}   Files: {p.FilesScanned:N0}   " +
            $"Total: {SizeFormatter.Format(p.TotalBytes)}";
        // Example: with max 80, a 100-character path becomes "..." plus its last 77 characters, 80
        // characters in all, keeping the file-name end visible.
        StatusText.Text = $"Scanning: {Truncate(p.CurrentPath, 80)}";
    }

    private static string FormatSummary(ScanResult r)
    {
        // The error count appears only when at least one error was recorded.
        var errs = r.Errors > 0 ? $"   Errors: {r.Errors:N0}" : "";
        return $"Folders: {r.Folders.Count:N0}   Files: {r.Files.Count:N0}   Total: {SizeFormatter.Format(r.TotalBytes)}{errs}";
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : "..." + s[^(max - 3)..];

    private static bool TryParseMailboxGb(string? text, out double gb)
    {
        gb = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Strips any trailing run of G, B and spaces in either case, so "2.5 GB" and "3gb" both
        // parse. The current culture is tried first, then invariant culture, so a dot decimal
        // still parses where the current culture uses another separator.
        var stripped = text.Trim().TrimEnd('G', 'g', 'B', 'b', ' ');
        return double.TryParse(stripped, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.CurrentCulture, out gb)
            || double.TryParse(stripped, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out gb);
    }

    /// <summary>Resolves the DataContext of a context-menu source into a path + is-folder flag.</summary>
    private static (string? FullPath, bool IsFolder) ResolveTarget(object? dataContext) => dataContext switch
    {
        FolderEntry f => (f.FullPath, true),
        FileEntry fe => (fe.FullPath, false),
        TreeNode n => (n.FullPath, n.IsFolder),
        _ => (null, false),
    };

    /// <summary>Returns false when the row points to a non-local resource, like a synthetic [Mailbox] row, so we don't show misleading shell errors.</summary>
    private static bool IsLocalPath(string? path) =>
        !string.IsNullOrEmpty(path)
        && !path.StartsWith("graph://", StringComparison.OrdinalIgnoreCase)
        && (File.Exists(path) || Directory.Exists(path));

    private async void ContextOpen_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var (path, _) = ResolveTarget(mi.DataContext);
        if (path is null) return;
        // The mailbox row's path is descriptive text that exists on no disk, so it lands here; so
        // does a file removed since the scan.
        if (!IsLocalPath(path))
        {
            await MessageDialog.Show(this, "ParseMyCloud", "This row points to a remote resource (e.g. Microsoft 365 mailbox) and can't be opened locally.");
            return;
        }
        try { Shell.OpenPath(path); }
        catch (Exception ex) { await MessageDialog.Show(this, "Open failed", ex.Message); }
    }

    private async void ContextOpenWith_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var (path, isFolder) = ResolveTarget(mi.DataContext);
        if (path is null) return;
        if (!IsLocalPath(path))
        {
            await MessageDialog.Show(this, "ParseMyCloud", "This row points to a remote resource and can't be opened locally.");
            return;
        }
        // The folder flag from ResolveTarget goes to the shell, so folders and files can be
        // handled differently.
        try { Shell.OpenWith(path, isFolder); }
        catch (Exception ex) { await MessageDialog.Show(this, "Open With failed", ex.Message); }
    }

    private async void ContextOpenLocation_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var (path, _) = ResolveTarget(mi.DataContext);
        if (path is null) return;
        if (!IsLocalPath(path))
        {
            await MessageDialog.Show(this, "ParseMyCloud", "This row points to a remote resource.");
            return;
        }
        try { Shell.RevealInFileManager(path); }
        catch (Exception ex) { await MessageDialog.Show(this, "Open location failed", ex.Message); }
    }

    private async void ContextCopyPath_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        var (path, _) = ResolveTarget(mi.DataContext);
        // Copying skips the local-path check, so a mailbox row copies its descriptive text.
        if (path is null) return;
        try
        {
            // If no clipboard is available, nothing is copied and the status text stays unchanged.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(path);
                StatusText.Text = "Copied path to clipboard.";
            }
        }
        catch
        {
            // Clipboard can be unavailable on some headless Linux setups; ignore silently.
        }
    }

    private async void BrivaRiaLogo_Click(object? sender, PointerPressedEventArgs e)
    {
        try { Shell.OpenUrl("https://brivaria.example"); }
        catch (Exception ex) { await MessageDialog.Show(this, "Could not open browser", ex.Message); }
    }

    private async void HelpButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no section argument, this opens general help rather than the mailbox section used
        // by the mailbox help link.
        var help = new HelpWindow();
        await help.ShowDialog(this);
    }
}
