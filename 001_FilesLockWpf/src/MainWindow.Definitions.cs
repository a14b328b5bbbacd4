using System.Net.Http;
using System.Windows;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Recovery code counts the user can pick from.
    /// </summary>
    private static readonly int[] CodeChoices = { 2, 4, 6, 8, 10, 12 };

    // A stalled network must not leave the button dead or hang the app on close,
    // so the wait is bounded.
    private static readonly HttpClient Http
        = new() { Timeout = TimeSpan.FromMinutes(30) };

    private static readonly nint BroadcastQueryDeny = 0x424D5144;

    /// <summary>
    /// Binary units with no decimals: anything under 1 GiB is shown in MB, so 256 MiB reads "256
    /// MB" and 5 GiB reads "5 GB"; fractions are rounded off.
    /// </summary>
    internal static string FormatBytes(long bytes) => bytes < 1024L * 1024 * 1024
    ? $"{bytes / 1048576.0:n0} MB"
    : $"{bytes / 1073741824.0:n0} GB";

    // Sizes are powers of two, the way a drive is reckoned — "1 GB", not "1.07 GB".
    private static readonly (string Name, long Bytes)[] VaultSizes =
    {
        ("256 MB", 256L * 1024 * 1024),
        ("1 GB",    1L * 1024 * 1024 * 1024),
        ("5 GB",    5L * 1024 * 1024 * 1024),
        ("20 GB",  20L * 1024 * 1024 * 1024),
        ("100 GB", 100L * 1024 * 1024 * 1024)
    };

    /// <summary>
    /// As a record, two rows holding equal values compare equal.
    /// </summary>
    private sealed record OpenRow(
        OpenSession Session,
        string DisplayName,
        string Status,
        Thickness Padding,
        double NameSize,
        double ButtonWidth,
        Visibility StatusVisibility,
        string PrimaryText);
}
