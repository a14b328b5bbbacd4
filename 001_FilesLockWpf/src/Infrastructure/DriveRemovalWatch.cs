using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// Asks Windows to tell a window before the drive an open vault sits on is pulled: a handle held
/// on the drive and registered for it, so DBT_DEVICEQUERYREMOVE reaches that window's pump.
/// </summary>
/// <remarks>
/// The handle itself holds the drive in use, so the window stops the watch as soon as the
/// question comes — one drive at a time.
/// </remarks>
public sealed class DriveRemovalWatch
{
    private const uint FileReadAttributes = 0x80;
    private const uint ShareAll = 1 | 2 | 4;                  // FILE_SHARE_READ | WRITE | DELETE
    private const uint OpenExisting = 3;
    private const uint BackupSemantics = 0x0200_0000;         // needed to open a folder
    private const int DbtDevtypHandle = 6;
    private const int DeviceNotifyWindowHandle = 0;

    private SafeFileHandle? _handle;
    private nint _notification;

    /// <summary>The drive being watched, such as "E:\"; <c>null</c> when none is.</summary>
    public string? Root { get; private set; }

    /// <summary>Watches <paramref name="root"/> for <paramref name="hwnd"/>, instead of any drive watched before.</summary>
    /// <remarks>A drive that cannot be opened is simply not watched.</remarks>
    public void Watch(nint hwnd, string root)
    {
        Stop();
        var handle = CreateFileW(root, FileReadAttributes, ShareAll, 0, OpenExisting, BackupSemantics, 0);
        if (handle.IsInvalid) { handle.Dispose(); return; }
        var filter = new DevBroadcastHandle
        {
            Size = Marshal.SizeOf<DevBroadcastHandle>(),
            DeviceType = DbtDevtypHandle,
            Handle = handle.DangerousGetHandle(),
        };
        var notification = RegisterDeviceNotificationW(hwnd, ref filter, DeviceNotifyWindowHandle);
        if (notification == 0) { handle.Dispose(); return; }
        _handle = handle;
        _notification = notification;
        Root = root;
    }

    /// <summary>Lets go of the drive, so Windows may remove it.</summary>
    public void Stop()
    {
        if (_notification != 0) UnregisterDeviceNotification(_notification);
        _notification = 0;
        _handle?.Dispose();
        _handle = null;
        Root = null;
    }

    /// <summary>DEV_BROADCAST_HANDLE, up to the event data this filter never carries.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevBroadcastHandle
    {
        public int Size;
        public int DeviceType;
        public int Reserved;
        public nint Handle;
        public nint DeviceNotify;
        public Guid EventGuid;
        public int NameOffset;
        public byte Data;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint RegisterDeviceNotificationW(nint recipient, ref DevBroadcastHandle filter, int flags);

    [DllImport("user32.dll")]
    private static extern bool UnregisterDeviceNotification(nint notification);
}
