using System.Diagnostics;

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

    /// <summary>The product name every opener carries in its version resource.</summary>
    internal const string OpenerProduct = "Valrivel Files Lock Unlocker";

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

    /// <summary>
    /// Whether a file is the portable opener: a program whose version resource names it, and not a
    /// self-opening file, which carries the same resource with a container behind it. Names are
    /// localised, so the name of the file decides nothing.
    /// </summary>
    public static bool IsOpener(string path)
    {
        try
        {
            return File.Exists(path)
                && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && SelfExtracting.FindPayload(path) is null
                && FileVersionInfo.GetVersionInfo(path).ProductName == OpenerProduct;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The vault a path belongs to: the root when the path lies inside a vault's own folder, or is
    /// the opener standing in a vault's root; otherwise null. Never throws, since it is asked about
    /// whatever was dropped.
    /// </summary>
    public static string? VaultOf(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // Walked upwards, so a file deep in the vault's own folder finds its root too.
            for (var at = full; at is not null; at = Path.GetDirectoryName(at))
            {
                if (string.Equals(Path.GetFileName(at), MetaName, StringComparison.OrdinalIgnoreCase)
                    && Path.GetDirectoryName(at) is { } root && IsVault(root))
                {
                    return root;
                }
            }
            return Path.GetDirectoryName(full) is { } parent && IsOpener(full) && IsVault(parent) ? parent : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Makes a vault of a folder: its files move into the inner folder and are locked into the
    /// vault's container, and the opener is copied in beside it. With <paramref name="leaveOpen"/>
    /// the files stay readable in the inner folder until <see cref="Close"/>.
    /// </summary>
    public static LockResult Create(string folder, string password, string opener, string openerName,
        int backupCodeCount, bool leaveOpen, IProgress<double>? progress)
    {
        LockResult? result = null;
        VaultGuard.WithWriteAccess(folder, () =>
        {
            if (IsVault(folder)) throw new FilesLockException("That folder is already a Files Lock vault.");
            if (!File.Exists(opener)) throw new FilesLockException("The portable opener was not found.");
            Leftovers.RefuseIfOpenInside(folder);
            Leftovers.Clear(folder);

            var full = Path.GetFullPath(folder);
            var entries = ArchiveFormat.FromFolder(full);
            if (entries.Count == 0) throw new FilesLockException("There is nothing in that folder to lock.");
            RefuseIfNoRoom(full, ArchiveFormat.TotalLength(entries));

            // Everything at the top moves into the inner folder; a drive keeps its system folders.
            var inner = PayloadFolder(full);
            var moving = Directory.EnumerateFileSystemEntries(full)
                .Where(p => !ArchiveFormat.IsDriveRoot(full)
                    || !ArchiveFormat.DriveRootSystemFolders.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase))
                .ToList();
            Directory.CreateDirectory(inner);
            foreach (var entry in moving)
            {
                var to = Path.Combine(inner, Path.GetFileName(entry));
                if (Directory.Exists(entry)) Directory.Move(entry, to);
                else File.Move(entry, to);
            }
            FileSession.WriteMarker(Path.Combine(inner, MarkName), ContainerPath(full), inner, isFolder: true);

            // The container appears last, so a crash before it leaves the files in the inner
            // folder and no vault.
            var meta = Directory.CreateDirectory(MetaPath(full));
            meta.Attributes |= FileAttributes.Hidden;
            result = FileLocker.LockFolderSealed(ArchiveFormat.FromFolder(inner, IsMark), NameFor(full),
                ContainerPath(full), password, backupCodeCount, progress);
            File.Copy(opener, Path.Combine(full, openerName), overwrite: true);

            if (!leaveOpen)
            {
                // The readable files go only once the container is known to open.
                FileLocker.VerifyContainerOpens(result.ContainerPath, password);
                RemoveReadable(inner);
            }
        });
        return result!;
    }

    /// <summary>
    /// Opens a vault where it stands: its files come out into the inner folder, readable and
    /// writable until the vault is closed again.
    /// </summary>
    public static void Open(string root, string secret, IProgress<double>? progress = null)
    {
        if (!IsVault(root)) throw new FilesLockException("That folder is not a Files Lock vault.");
        if (IsOpen(root)) throw new FilesLockException("That folder is already open.");
        // A drive's own choice to open on itself counts only when it was made with the password.
        if (VaultGuard.MustConfirmDriveOpen(root) && VaultGuard.CheckOptions(root, secret) != OptionsTrust.Signed)
        {
            throw new FilesLockException(
                "This drive's setting to open its files on the drive itself was not confirmed with its password, so they were not put out on it. Open it on this computer instead, or confirm the setting with the password.");
        }

        VaultGuard.WithWriteAccess(root, () =>
        {
            // A wrong secret throws here, before anything is written. A backup code is spent by it.
            FileLocker.UnlockFile(ContainerPath(root), PayloadFolder(root), secret, false, true, progress);
            FileSession.WriteMarker(Path.Combine(PayloadFolder(root), MarkName), ContainerPath(root), PayloadFolder(root), isFolder: true);
        });
    }

    /// <summary>
    /// Locks an open vault again without its password - the container is resealed to the vault's
    /// own key - and removes the inner folder. <paramref name="openerName"/> is never sealed in.
    /// </summary>
    public static void Close(string root, string openerName, IProgress<double>? progress = null)
    {
        if (!IsVault(root)) throw new FilesLockException("That folder is not a Files Lock vault.");
        if (!IsOpen(root)) throw new FilesLockException("That folder is already locked.");
        Leftovers.RefuseIfOpenInside(PayloadFolder(root));
        SealBack(root, PayloadFolder(root), openerName, progress);
    }

    /// <summary>
    /// Locks a copy of a vault that was opened on this computer back into the vault, unless the
    /// vault has been locked again since the copy was taken at <paramref name="generation"/>.
    /// <paramref name="session"/> names the copy.
    /// </summary>
    public static void CloseFromComputer(string root, string working, long generation, string session,
        IProgress<double>? progress = null)
    {
        if (!IsVault(root)) throw new FilesLockException("That folder is not a Files Lock vault.");
        if (!Directory.Exists(working)) throw new FilesLockException("The open copy on this computer is no longer there.");
        // Written over, a newer lock from elsewhere would be lost.
        if (VaultGuard.Generation(root) > generation) throw new VaultMovedOnException();
        SealBack(root, working, "", progress);
    }

    // The mark that names the container is the vault's, not the person's.
    static bool IsMark(string relative) => relative == MarkName;

    /// <summary>
    /// Seals a folder's files into the vault as its new contents, advances its generation and
    /// removes the readable files. Nothing is written while one of them is held open.
    /// </summary>
    static void SealBack(string root, string source, string openerName, IProgress<double>? progress)
    {
        var entries = ArchiveFormat.FromFolder(source,
            relative => IsMark(relative) || relative.Equals(openerName, StringComparison.OrdinalIgnoreCase));
        foreach (var entry in entries)
        {
            try { using var held = new FileStream(entry.SourcePath, FileMode.Open, FileAccess.Read, FileShare.None); }
            catch (IOException)
            {
                throw new FilesLockException($"'{entry.RelativePath}' is open in another program. Close it there, then lock the folder again.");
            }
        }
        if (entries.Count == 0)
        {
            throw new FilesLockException("The vault's folder is empty, so there is nothing to lock back into it.");
        }

        VaultGuard.WithWriteAccess(root, () =>
        {
            using (var archive = new ArchiveReadStream(entries))
            {
                FileLocker.ResealVault(ContainerPath(root), archive, archive.Length, ContentKind.Bundle, entries.Count, progress);
            }
            VaultGuard.NextGeneration(root);
            RemoveReadable(source);
        });
    }

    /// <summary>
    /// Shreds a readable folder once its files are locked. Files something still holds stay, and
    /// the message says how many.
    /// </summary>
    internal static void RemoveReadable(string folder)
    {
        if (SecureDelete.ShredFolder(folder)) return;
        int left;
        try { left = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left = 1; }
        if (left == 1)
        {
            throw new FilesLockException(
                "Locked again - but one of its files is still open in another program, so it could not be removed. Close it there, then lock it again.");
        }
        if (left > 1)
        {
            throw new FilesLockException(
                $"Locked again - but {left} of its files are still open in another program, so they could not be removed. Close them there, then lock it again.");
        }
    }

    /// <summary>
    /// Refuses a vault its drive cannot hold: the locked copy stands beside the originals until
    /// the lock is done, and FAT32 holds no single file over 4 GB. A drive that cannot be told is
    /// not refused.
    /// </summary>
    static void RefuseIfNoRoom(string folder, long size)
    {
        string format;
        long free;
        try
        {
            var drive = new DriveInfo(folder);
            if (!drive.IsReady) return;
            format = drive.DriveFormat;
            free = drive.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return;
        }
        if (string.Equals(format, "FAT32", StringComparison.OrdinalIgnoreCase) && size > uint.MaxValue)
        {
            throw new FilesLockException(
                $"This drive is FAT32, which cannot hold a single file over 4 GB, and the locked copy would be about {DriveCandidate.SizeText(size)}. Convert the drive to NTFS (convert X: /fs:ntfs, nothing is erased) or lock a smaller folder.");
        }
        if (size > free)
        {
            throw new FilesLockException(
                $"Not enough free space: the locked copy needs about {DriveCandidate.SizeText(size)} on this drive while the originals are still there, and {DriveCandidate.SizeText(free)} is free.");
        }
    }
}
