using System.Windows;

namespace ZALDEREL.Checklist.Presentation;

/// <summary>
/// Keeps the windows of the "mirinor" product inside the screen's work area.
/// </summary>
public static class MirinorWindowChrome
{
    /// <summary>
    /// Every window, once loaded, is fitted to the current work area.
    /// </summary>
    public static void Initialize()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => FitToWorkArea((Window)sender, SystemParameters.WorkArea)));
    }

    /// <summary>
    /// Caps the size at the work area less a 24 px margin and moves the window back inside it.
    /// </summary>
    public static void FitToWorkArea(Window window, Rect workArea)
    {
        window.MaxWidth = Math.Max(320, workArea.Width - 24);
        window.MaxHeight = Math.Max(300, workArea.Height - 24);
        window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
        window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, window.MaxWidth);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, window.MaxHeight);
        // Left and Top are NaN until the window is placed; only a placed window is moved.
        if (!double.IsNaN(window.Left))
            window.Left = Math.Clamp(window.Left, workArea.Left, Math.Max(workArea.Left, workArea.Right - window.ActualWidth));
        if (!double.IsNaN(window.Top))
            window.Top = Math.Clamp(window.Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - window.ActualHeight));
    }
}
