using System.Security.Cryptography;

namespace FilesLock.Core;

/// <summary>
/// An open session over a locked folder - the working folder this app holds between opening and
/// locking again, the folder counterpart of <see cref="FileSession"/>. Opening decrypts the
/// folder into the working folder beside it; <see cref="CommitAndClose"/> re-encrypts a changed
/// working folder back over the container and then removes the working folder.
/// </summary>
public sealed class WorkspaceSession
{
    private readonly string _containerPath;
    private readonly string _secret;
    /// <summary>
    /// Empty when the session was adopted without a marker; RemoveMarker then does nothing.
    /// </summary>
    private readonly string _markerPath;
    private bool _closed;

    /// <summary>Where the readable working folder sits until this folder is locked again.</summary>
    public string WorkingFolder { get; }

    private WorkspaceSession(string containerPath, string secret, string workingFolder, string markerPath)
    {
        _containerPath = containerPath;
        _secret = secret;
        WorkingFolder = workingFolder;
        _markerPath = markerPath;
    }

    /// <summary>Where a locked folder's readable working folder is written, beside it.</summary>
    /// <remarks>The same name a single file's working copy would take.</remarks>
    public static string WorkingFolderPath(string containerPath) => FileSession.WorkingCopyPath(containerPath);

    /// <summary>
    /// Adopt an already-decrypted working folder as this container's session, as
    /// <see cref="FileSession.Adopt"/> does for a file. Nothing was recorded when it was opened,
    /// so closing counts it as changed.
    /// </summary>
    public static WorkspaceSession Adopt(string containerPath, string secret, string workingFolder, bool markIt = false)
    {
        if (!markIt)
        {
            return new WorkspaceSession(containerPath, secret, workingFolder, markerPath: "");
        }

        var marker = Path.GetFullPath(containerPath) + FileSession.MarkerSuffix;
        FileSession.WriteMarker(marker, containerPath, workingFolder, isFolder: true);
        return new WorkspaceSession(containerPath, secret, workingFolder, marker);
    }

    /// <summary>
    /// Open a locked folder for work: decrypt it to its working folder beside it and leave the
    /// container in place. <see cref="CommitAndClose"/> re-encrypts and removes the folder.
    /// </summary>
    public static WorkspaceSession Open(string containerPath, string secret, IProgress<double>? progress = null)
    {
        var work = WorkingFolderPath(containerPath);
        var marker = Path.GetFullPath(containerPath) + FileSession.MarkerSuffix;

        // Checked before decrypting, so an existing folder, possibly holding unsaved edits, is
        // never written over.
        if (Directory.Exists(work))
        {
            throw new IOException(
                $"'{Path.GetFileName(work)}' already exists beside the locked file. A session may still be open, or a previous one did not close cleanly.");
        }

        var result = FileLocker.UnlockFile(containerPath, work, secret, false, false, progress);

        if (!result.IsBundle)
        {
            // A single file is no working folder; its plaintext is wiped before the call fails.
            try { SecureDelete.Shred(result.OutputPath, 1); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw new FilesLockException("This container holds a single file. Open it as a file, not as a workspace.");
        }

        // Published before the folder is handed over, so a crash leaves it to be locked again.
        FileSession.WriteMarker(marker, containerPath, result.OutputPath, isFolder: true);

        // Recorded at opening so that closing can tell whether anything was changed: each file's
        // length and date, and a fingerprint for files up to 64 MiB.
        var opened = new Dictionary<string, (long Length, long Ticks, string? Sha256)>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(result.OutputPath, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(file);
            string? sha256 = null;
            if (info.Length <= 67108864L)
            {
                using var read = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                sha256 = Convert.ToHexString(SHA256.HashData(read));
            }
            opened[file] = (info.Length, info.LastWriteTimeUtc.Ticks, sha256);
        }

        return new WorkspaceSession(containerPath, secret, result.OutputPath, marker) { _opened = opened };
    }

    /// <summary>
    /// Re-encrypt the working folder over the container and remove the working folder. Call once
    /// nothing holds its files open any more.
    /// </summary>
    public void CommitAndClose(IProgress<double>? progress = null)
    {
        if (_closed)
        {
            return;
        }

        // A folder opened and closed again without a change needs no re-encryption. The relock
        // derives the key twice - to write and to check - so the derivation is remembered.
        if (!UnchangedSinceOpen())
        {
            using (KeyDerivation.Remember())
            {
                FileLocker.RelockFolderPreservingProtectors(_containerPath, _secret, WorkingFolder, progress);
            }
        }
        // Wiping comes before removing the marker, as in FileSession.
        FolderVault.RemoveReadable(WorkingFolder);
        RemoveMarker();
        _closed = true;

        BackupCodesLeft = FileLocker.SpendBackupCode(_containerPath, _secret);
    }

    /// <summary>
    /// How many backup codes this container has left, as reported when this session closed.
    /// Null until then, or where it was not reported.
    /// </summary>
    public int? BackupCodesLeft { get; private set; }

    /// <summary>
    /// Close the working folder without saving it back. Changes made since opening are lost.
    /// </summary>
    public void DiscardAndClose()
    {
        if (_closed)
        {
            return;
        }

        FolderVault.RemoveReadable(WorkingFolder);
        RemoveMarker();
        _closed = true;

        BackupCodesLeft = FileLocker.SpendBackupCode(_containerPath, _secret);
    }

    // What the working folder held when it was opened, by full path; null when adopted.
    private Dictionary<string, (long Length, long Ticks, string? Sha256)>? _opened;

    /// <summary>
    /// Is the working folder unchanged since it was opened here - the same files, none of them
    /// changed? A session with nothing recorded counts as changed.
    /// </summary>
    private bool UnchangedSinceOpen()
    {
        if (_opened is null)
        {
            return false;
        }
        var files = Directory.EnumerateFiles(WorkingFolder, "*", SearchOption.AllDirectories).ToList();
        return files.Count == _opened.Count && files.All(file => _opened.TryGetValue(file, out var was)
            && VaultStore.Unchanged(file, was.Length, was.Ticks, was.Sha256));
    }

    private void RemoveMarker()
    {
        if (_markerPath.Length == 0)
        {
            return;
        }

        try
        {
            File.Delete(_markerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale marker is harmless: next launch finds the working folder gone.
        }
    }
}
