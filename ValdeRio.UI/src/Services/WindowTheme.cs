using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValdeRio.UI.Services;

/// <summary>
/// Gives every window the same look, from the brushes in App.xaml, so a colour is changed in one
/// place.
/// </summary>
public static class WindowTheme
{
    public static void Apply(Window window)
    {
        // Resource references rather than values, so the window follows App.xaml if it changes.
        window.SetResourceReference(Control.BackgroundProperty, "PanelBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        window.FontFamily = new FontFamily("Segoe UI");
        window.UseLayoutRounding = true;
    }

    public static void SetCaption(Window window, string caption) => window.Title = caption;

    /// <summary>
    /// Puts content meant for the title bar (buttons such as Set up and Settings) above the
    /// window's own content, right-aligned, where it stays visible and clickable.
    /// </summary>
    public static void SetTitleContent(Window window, object content)
    {
        var body = window.Content;
        // The body has to leave the window before it can join the new panel.
        window.Content = null;
        var title = new ContentControl
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 6, 8, 0),
        };
        DockPanel.SetDock(title, Dock.Top);
        var panel = new DockPanel();
        panel.Children.Add(title);
        if (body is UIElement element)
        {
            panel.Children.Add(element);
        }
        else if (body is not null)
        {
            panel.Children.Add(new ContentControl { Content = body });
        }
        window.Content = panel;
    }
}
