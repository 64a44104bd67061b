using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;
using ParseMyCloud.Models;

namespace ParseMyCloud.Services;

/// <summary>
/// Finds the cloud sync folders on this machine: OneDrive (one entry per account), Dropbox, Google Drive,
/// iCloud Drive and Box. Every probe keyed on the home folder or the environment runs on every OS.
/// </summary>
public static class CloudFolderDetector
{
    private const string PersonalOneDrive = "OneDrive (Personal)";

    /// <summary>Returns each existing sync folder once, in probe order.</summary>
    public static List<CloudFolder> Detect()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var cloudStorage = Path.Combine(home, "Library", "CloudStorage");
        var found = new List<CloudFolder>();

        // The first probe to reach a folder names it; a later probe of the same folder is dropped.
        void Add(string provider, string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
            // Trimmed before the duplicate check so "X/" and "X" count as one folder.
            path = Path.TrimEndingDirectorySeparator(path);
            // Case-insensitive, so paths differing only in case count as one folder.
            if (found.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            found.Add(new CloudFolder(provider, path));
        }

        // OneDrive
        Add(PersonalOneDrive, Environment.GetEnvironmentVariable("OneDriveConsumer"));
        // The tenant is the folder name after " - ", so "OneDrive - Acme" gives "Acme". If the
        // variable is unset, Add drops the null path.
        var commercial = Environment.GetEnvironmentVariable("OneDriveCommercial");
        Add(BusinessOneDrive(TenantOf(commercial, " - ")), commercial);
        if (OperatingSystem.IsWindows())
        {
            // Each account is a subkey. The one named "Personal" gets the personal label; any
            // other is labelled by its DisplayName, or else by its folder's tenant.
            using var accounts = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            foreach (var name in accounts?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var account = accounts!.OpenSubKey(name);
                var folder = account?.GetValue("UserFolder") as string;
                Add(name.Equals("Personal", StringComparison.OrdinalIgnoreCase)
                        ? PersonalOneDrive
                        : BusinessOneDrive(account?.GetValue("DisplayName") as string ?? TenantOf(folder, " - ")),
                    folder);
            }
        }
        // Folders are named "OneDrive-Personal" or "OneDrive-<tenant>"; the part after "OneDrive-"
        // picks the label.
        foreach (var dir in Subfolders(cloudStorage, "OneDrive-*"))
        {
            var tenant = TenantOf(dir, "OneDrive-");
            Add(tenant.Equals("Personal", StringComparison.OrdinalIgnoreCase) ? PersonalOneDrive : BusinessOneDrive(tenant), dir);
        }

        // Dropbox
        foreach (var infoJson in new[]
                 {
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dropbox", "info.json"),
                     Path.Combine(home, ".dropbox", "info.json"),
                 })
        {
            // Each info.json location is tried in turn. A missing or unreadable file gives null,
            // and a path found twice is listed once.
            Add("Dropbox (Personal)", DropboxPath(infoJson, "personal"));
            Add("Dropbox (Business)", DropboxPath(infoJson, "business"));
        }

        // Google Drive: streaming (mounted drive or CloudStorage) and mirror
        foreach (var dir in Subfolders(cloudStorage, "GoogleDrive-*")) Add("Google Drive", dir);
        // A streaming Google Drive can appear as a drive whose root holds "My Drive", so every
        // drive root is probed.
        foreach (var drive in DriveInfo.GetDrives()) Add("Google Drive", Path.Combine(drive.Name, "My Drive"));
        Add("Google Drive", Path.Combine(home, "My Drive"));

        // iCloud Drive (Windows, macOS)
        Add("iCloud Drive", Path.Combine(home, "iCloudDrive"));
        Add("iCloud Drive", Path.Combine(home, "Library", "Mobile Documents", "com~apple~CloudDocs"));

        // Box Drive (Windows, macOS)
        Add("Box", Path.Combine(home, "Box"));
        Add("Box", Path.Combine(cloudStorage, "Box-Box"));

        return found;
    }

    private static string BusinessOneDrive(string tenant) => $"OneDrive (Business - {tenant})";

    /// <summary>The part of a folder's name after <paramref name="marker"/>: "OneDrive - Contoso" gives "Contoso".</summary>
    private static string TenantOf(string? folder, string marker)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder ?? ""));
        var at = name.IndexOf(marker, StringComparison.Ordinal);
        // Without the marker the whole folder name is returned; a null or empty folder gives "".
        return at < 0 ? name : name[(at + marker.Length)..];
    }

    /// <summary>
    /// A missing folder gives nothing. Ordinal order keeps the listing stable whatever order the
    /// file system returns.
    /// </summary>
    private static IEnumerable<string> Subfolders(string dir, string pattern) =>
        Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern).OrderBy(d => d, StringComparer.Ordinal) : Array.Empty<string>();

    /// <summary>Reads the personal or business path from Dropbox's info.json, if it is there.</summary>
    private static string? DropboxPath(string infoJson, string account)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(infoJson));
            // Null when the account or its path is absent. A root or value of the wrong JSON kind
            // throws InvalidOperationException, which is caught below.
            return doc.RootElement.TryGetProperty(account, out var a) && a.TryGetProperty("path", out var p) ? p.GetString() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
