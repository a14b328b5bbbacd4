using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>What a window does about its frame: a title bar in the theme's colours, a size that
/// fits the screen, and coming to the front when asked.</summary>
public static class WindowChrome
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>The title bar goes dark with the dark theme, now and at every later change.</summary>
    public static void Follow(Window window)
    {
        void Paint()
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == 0) return;   // no frame yet: SourceInitialized comes back for it
            int dark = ThemeManager.IsDark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        }
        window.SourceInitialized += (_, _) => Paint();
        ThemeManager.Changed += Paint;
        window.Closed += (_, _) => ThemeManager.Changed -= Paint;
        Paint();
    }

    /// <summary>Asks for <paramref name="width"/> by <paramref name="height"/>, but never more than
    /// the work area less <paramref name="margin"/>; the minimum shrinks with it.</summary>
    public static void SizeToScreen(Window window, double width, double height,
                                    double minWidth, double minHeight, double margin)
    {
        var work = SystemParameters.WorkArea;
        window.Width = Math.Min(width, work.Width - margin);
        window.Height = Math.Min(height, work.Height - margin);
        window.MinWidth = Math.Min(minWidth, window.Width);
        window.MinHeight = Math.Min(minHeight, window.Height);
    }

    /// <summary>Restores, shows and activates the window above the others.</summary>
    public static void Raise(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        if (!window.IsVisible) window.Show();
        window.Activate();
        // Windows refuses the foreground to a program the person is not using; topmost for a moment
        // still lifts it over the others.
        window.Topmost = true;
        window.Topmost = false;
    }
}
