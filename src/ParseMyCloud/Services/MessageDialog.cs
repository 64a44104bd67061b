using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ParseMyCloud.Services;

/// <summary>A small modal window with a message and an OK button.</summary>
public static class MessageDialog
{
    public static Task Show(Window owner, string title, string message)
    {
        // IsDefault lets Enter close the dialog, just as a click on OK would.
        var ok = new Button { Content = "OK", Width = 80, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The width cap with wrapping makes a long message wrap rather than widen the window
        // without bound.
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 520,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, ok },
            },
        };
        ok.Click += (_, _) => dialog.Close();
        // Modal to the owner; the returned task completes when the dialog closes, whether by OK or
        // by the window's own close.
        return dialog.ShowDialog(owner);
    }
}
