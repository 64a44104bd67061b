using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ParseMyCloud.Services;

namespace ParseMyCloud;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Section the help window should open scrolled to when it first appears.
    /// </summary>
    public enum Section
    {
        Top,
        Mailbox
    }

    private readonly Section _initialSection;

    public HelpWindow() : this(Section.Top) { }

    public HelpWindow(Section section)
    {
        InitializeComponent();
        _initialSection = section;
        Opened += HelpWindow_Opened;
    }

    private void HelpWindow_Opened(object? sender, EventArgs e)
    {
        // Only Mailbox needs scrolling; the window already opens at the top.
        if (_initialSection != Section.Mailbox) return;

        // Posting at Loaded priority runs after the visual tree is measured, so BringIntoView
        // lands at the right Y offset.
        Dispatcher.UIThread.Post(() =>
        {
            var section = this.FindControl<TextBlock>("MailboxSection");
            // If no control named MailboxSection is found, nothing scrolls.
            section?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Link_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only controls whose Tag holds a string act as links.
        if (sender is Control c && c.Tag is string url)
        {
            // Any exception from opening the link is swallowed, so a failed launch does nothing
            // visible.
            try { Shell.OpenUrl(url); } catch { }
        }
    }
}
