using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ParseMyCloud.Tests.TestApp))]
// Tests set HOME and PATH for the process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParseMyCloud.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A temporary folder, removed again when disposed.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("pmc-").FullName;

    public string Dir(params string[] parts) => Directory.CreateDirectory(Sub(parts)).FullName;

    public string File(long size, params string[] parts)
    {
        var path = Sub(parts);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        using var f = System.IO.File.Create(path);
        // Sets the size without writing any content.
        f.SetLength(size);
        return path;
    }

    private string Sub(string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    public void Dispose() => Directory.Delete(Path, true);
}

internal static class Ui
{
    /// <summary>Points HOME at <paramref name="home"/> (detection reads it) and opens the main window.</summary>
    public static MainWindow Open(string home)
    {
        // Fixes number formatting, so texts the tests compare come out the same on any machine
        // locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Environment.SetEnvironmentVariable("HOME", home);
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Puts a fake xdg-open first on PATH, which writes each argument it is handed to a log; returns the log.
    /// </summary>
    public static string FakeOpener(TempDir dir)
    {
        var bin = dir.Dir("bin");
        var log = System.IO.Path.Combine(dir.Path, "opened.log");
        var script = System.IO.Path.Combine(bin, "xdg-open");
        // Appends the script's first argument to the log, one line per call.
        System.IO.File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        // The shell only runs the script once it is executable; this is skipped on Windows, where
        // Unix file modes do not apply.
        if (!OperatingSystem.IsWindows()) System.IO.File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepending puts the fake ahead of any real xdg-open, using ':' as the Unix PATH
        // separator.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        return log;
    }

    public static async Task<string[]> Opened(string log)
    {
        await Until(() => System.IO.File.Exists(log));
        // The log exists after the first write, so this pause lets a call still running finish its
        // line before reading.
        await Task.Delay(100);
        return System.IO.File.ReadAllLines(log);
    }

    public static async Task Until(Func<bool> done)
    {
        // Polls up to 1000 times at 10 ms, about 10 seconds; the assert below fails the test on
        // timeout.
        for (var i = 0; i < 1000 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    /// <summary>Enters a path into the Cloud Folder box's text field, as typing does.</summary>
    public static void Type(MainWindow window, string text)
    {
        // Sets the inner TextBox rather than PathBox.Text, so the change goes the way typed input
        // does.
        window.PathBox.GetVisualDescendants().OfType<TextBox>().First().Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task Scan(MainWindow window, string path)
    {
        window.PathBox.Text = path;
        window.ScanButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => window.ScanButton.IsEnabled);
    }

    /// <summary>Clicks the middle of a control with the mouse, as a user would.</summary>
    public static void Click(Window window, Control control)
    {
        Dispatcher.UIThread.RunJobs();
        // TranslatePoint gives null when the control is not in the window's visual tree.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses the left mouse button on a control, for the links and the logo that act on PointerPressed.</summary>
    public static void Press(Control control)
    {
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var properties = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        // Raised straight on the control, so no hit testing decides the target.
        control.RaiseEvent(new PointerPressedEventArgs(control, pointer, control, default, 0, properties, KeyModifiers.None));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The text of the newest window that <paramref name="owner"/> opened.</summary>
    public static string DialogText(Window owner) =>
        string.Join("\n", owner.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
}
