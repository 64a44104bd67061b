using System;
using System.Diagnostics;
using System.IO;

namespace ParseMyCloud.Services;

/// <summary>
/// Hands files, folders and addresses to the system: the Windows shell, macOS' open, or xdg-open on Linux.
/// </summary>
public static class Shell
{
    /// <summary>Opens a file or folder with the system's default application.</summary>
    public static void OpenPath(string path)
    {
        // UseShellExecute is needed for the shell to pick the associated application, and .NET
        // defaults it to false.
        if (OperatingSystem.IsWindows()) Start(new ProcessStartInfo(path) { UseShellExecute = true });
        else Run(OperatingSystem.IsMacOS() ? "open" : "xdg-open", path);
    }

    /// <summary>
    /// Windows: the "How do you want to open this?" picker (a folder just opens). macOS reveals the item in Finder,
    /// whose own Open With menu does the rest; Linux opens the containing folder.
    /// </summary>
    public static void OpenWith(string path, bool isFolder)
    {
        // Only Windows offers an Open With picker to call, so on other systems the item is
        // revealed instead.
        if (!OperatingSystem.IsWindows()) RevealInFileManager(path);
        else if (isFolder) OpenPath(path);
        else Start(new ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL {path}"));
    }

    /// <summary>Shows the item in File Explorer or Finder, selected; on Linux opens its containing folder.</summary>
    public static void RevealInFileManager(string path)
    {
        // The path is quoted so that one with spaces stays a single argument after /select.
        if (OperatingSystem.IsWindows()) Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\""));
        else if (OperatingSystem.IsMacOS()) Run("open", "-R", path);
        else Run("xdg-open", Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? path);
    }

    public static void OpenUrl(string url) => OpenPath(url);

    /// <summary>
    /// Arguments are passed as a list, so a path with spaces needs no quoting.
    /// </summary>
    private static void Run(string program, params string[] args) => Start(new ProcessStartInfo(program, args));

    /// <summary>
    /// The handle is released at once, and the launched program is neither awaited nor tracked.
    /// Start can return null.
    /// </summary>
    private static void Start(ProcessStartInfo info) => Process.Start(info)?.Dispose();
}
