using System.Runtime.InteropServices;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>How long nobody has touched this computer — keyboard or mouse, in any program.</summary>
public static class UserPresence
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>The time since the last input; zero when Windows will not say.</summary>
    public static TimeSpan IdleFor()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // Both are milliseconds since boot in 32 bits; the unsigned difference survives the wrap.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
    }
}
