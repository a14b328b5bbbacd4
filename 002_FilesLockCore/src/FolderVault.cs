namespace FilesLock.Core;

/// <summary>
/// A folder or a drive kept locked where it stands: the opener beside a hidden folder of the
/// vault's own that holds its container. Opened on the drive, the files come out into an inner
/// folder until the vault is locked again.
/// </summary>
public static partial class FolderVault
{
    /// <summary>The vault's own folder, hidden in its root.</summary>
    internal const string MetaName = ".fileslock";

    /// <summary>The container inside the vault's own folder.</summary>
    internal const string ContainerName = "vault.flock";

    /// <summary>The inner folder the files are read in while the vault is open on the drive.</summary>
    internal const string PayloadName = "Unlocked";

    /// <summary>The mark inside the inner folder that names the container it was opened from.</summary>
    internal const string MarkName = ".flvault";

    /// <summary>The vault's own folder.</summary>
    public static string MetaPath(string root) => Path.Combine(Path.GetFullPath(root), MetaName);

    /// <summary>The container that holds everything the vault keeps.</summary>
    public static string ContainerPath(string root) => Path.Combine(MetaPath(root), ContainerName);

    /// <summary>Where the files are readable while the vault is open on the drive.</summary>
    public static string PayloadFolder(string root) => Path.Combine(Path.GetFullPath(root), PayloadName);

    /// <summary>Whether a folder is a vault, judged by its layout without reading the container.</summary>
    public static bool IsVault(string root) => Directory.Exists(MetaPath(root)) && File.Exists(ContainerPath(root));

    /// <summary>Whether a vault's files are out in its inner folder.</summary>
    public static bool IsOpen(string root) => IsVault(root) && Directory.Exists(PayloadFolder(root));

    /// <summary>The vault's own name, off the disk: the folder's name, or a drive's label.</summary>
    public static string NameFor(string root)
    {
        var full = Path.GetFullPath(root);
        var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (name.Length > 0) return name;
        // A drive root has no folder name: its label, or "E:" without one.
        var drive = new DriveInfo(full);
        return drive.IsReady && drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : full.TrimEnd('\\', '/');
    }
}
