using System.Windows;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.Presentation;

/// <summary>
/// Gives the windows of the "mirinor" product its window style and keeps them inside the screen's
/// work area.
/// </summary>
public static class MirinorWindowChrome
{
    /// <summary>
    /// Every window, once loaded, takes "MirinorWindowStyle" unless it has a style of its own, and is
    /// fitted to the current work area. A keyed style is needed because implicit styles skip derived
    /// window classes.
    /// </summary>
    public static void Initialize()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                var window = (Window)sender;
                if (window.Style is null && window.TryFindResource("MirinorWindowStyle") is Style style)
                    window.Style = style;
                FitToWorkArea(window, SystemParameters.WorkArea);
            }));
    }

    /// <summary>
    /// Caps the size as DialogWorkArea does and moves the window back inside the work area.
    /// </summary>
    public static void FitToWorkArea(Window window, Rect workArea)
    {
        DialogWorkArea.Fit(window);
        // Left and Top are NaN until the window is placed; only a placed window is moved.
        if (!double.IsNaN(window.Left))
            window.Left = Math.Clamp(window.Left, workArea.Left, Math.Max(workArea.Left, workArea.Right - window.ActualWidth));
        if (!double.IsNaN(window.Top))
            window.Top = Math.Clamp(window.Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - window.ActualHeight));
    }
}
