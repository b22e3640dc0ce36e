/*
 * Clamps a window's size limits and explicit size to the current work area minus a 24-pixel
 * margin.
 */
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

internal static class DialogWorkArea
{
    public static void Fit(Window window)
    {
        var workArea = SystemParameters.WorkArea;
        window.MaxWidth = Math.Max(320, workArea.Width - 24);
        window.MaxHeight = Math.Max(300, workArea.Height - 24);
        // Lowers MinWidth to MaxWidth when needed, keeping min ≤ max. On a 1280-pixel work area,
        // MaxWidth is 1256, and a MinWidth of 1400 becomes 1256.
        window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
        window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);
        // NaN means auto-size, which is left untouched.
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, window.MaxWidth);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, window.MaxHeight);
    }
}
