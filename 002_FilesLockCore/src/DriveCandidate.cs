namespace FilesLock.Core;

/// <summary>
/// A drive that the user could choose to protect: an SD card, a USB stick or a second hard
/// disk, carrying everything else they cannot afford to lose.
/// </summary>
public sealed record DriveCandidate(
    char Letter,
    string? Label,
    string? FileSystem,
    long TotalBytes,
    long FreeBytes,
    bool IsRemovable)
{
    /// <summary>Bytes already occupied: what the drive would have left for a container.</summary>
    public long UsedBytes => TotalBytes - FreeBytes;

    /// <summary>A sentence fit for a list box, never a raw byte count.</summary>
    public string Describe() =>
        $"{Letter}:  {Label ?? "(no label)"}  —  {SizeText(UsedBytes)} used of {SizeText(TotalBytes)}, {FileSystem}";

    /// <summary>
    /// Sizes under 1 GiB are shown in MiB, larger ones in GiB, both rounded to whole numbers. For
    /// example, 536,870,912 bytes shows as "512 MB" and 2,147,483,648 bytes as "2 GB".
    /// </summary>
    internal static string SizeText(long bytes) => bytes < 1024 * 1024 * 1024
        ? $"{bytes / 1.048576e6:n0} MB"
        : $"{bytes / 1.073741824e9:n0} GB";

    /// <summary>
    /// A rough estimate of how long encrypting the whole drive takes, assuming about 9 MiB per second.
    /// </summary>
    public TimeSpan RoughEncryptionTime => TimeSpan.FromSeconds(TotalBytes / 9.437184e6);
}
