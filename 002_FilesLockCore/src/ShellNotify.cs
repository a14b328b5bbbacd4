/*
 * Each public helper maps a kind of change to a shell event code and hands it to Raise, which
 * sends the absolute path and ignores failures from a missing shell or a bad path.
 */
using System.Runtime.InteropServices;

namespace FilesLock.Core;

// Tells Explorer that a path changed so it refreshes its view of it.
internal static class ShellNotify
{
    private const int SHCNE_RMDIR = 0x00000010;
    private const int SHCNE_MKDIR = 0x00000008;
    private const int SHCNE_UPDATEDIR = 0x00001000;
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ATTRIBUTES = 0x00000800;
    /// <summary>
    /// PATHW tells the shell that item1 is a wide-character path, which matches the Unicode
    /// marshalling on the import, and FLUSH makes the call wait until the notification is handled.
    /// </summary>
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSH = 0x1000;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, string? item2);

    public static void Changed(string folder) => Raise(SHCNE_UPDATEDIR, folder);
    public static void Created(string folder) => Raise(SHCNE_MKDIR, folder);
    public static void Removed(string folder) => Raise(SHCNE_RMDIR, folder);
    public static void Item(string path) => Raise(SHCNE_UPDATEITEM, path);
    public static void Attributes(string path) => Raise(SHCNE_ATTRIBUTES, path);

    private static void Raise(int eventId, string path)
    {
        try
        {
            // GetFullPath turns relative input into an absolute path and throws ArgumentException
            // for an invalid path, which the filter below swallows.
            SHChangeNotify(eventId, SHCNF_PATHW | SHCNF_FLUSH, Path.GetFullPath(path), null);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
        {
            // not running under Windows shell (tests, headless) - ignore
        }
    }
}
