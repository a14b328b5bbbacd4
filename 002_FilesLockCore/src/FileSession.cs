using System.Security.Cryptography;
using System.Text.Json;

namespace FilesLock.Core;

/// <summary>
/// An open session over a locked file - the working copy this app holds between opening
/// and locking again. Opening decrypts the file into the readable working copy beside
/// it; <see cref="CommitAndClose"/> re-encrypts a changed working copy back over the file
/// and then removes the working copy.
/// </summary>
public sealed class FileSession : IDisposable
{
    /// <summary>
    /// While a file is open, a marker file sits beside it so the next launch can find the
    /// working copy and lock it again. Removed on any clean close.
    /// </summary>
    public const string MarkerSuffix = ".flworking";

    private readonly string _containerPath;
    private readonly string _secret;
    /// <summary>
    /// Empty when the session was adopted without a marker; RemoveMarker then does nothing.
    /// </summary>
    private readonly string _markerPath;
    private bool _closed;

    /// <summary>Where the readable working copy sits until this file is locked again.</summary>
    public string WorkingFile { get; }

    public string ContainerPath => _containerPath;

    /// <summary>When this session was opened.</summary>
    public DateTimeOffset OpenedUtc { get; } = DateTimeOffset.UtcNow;

    private FileSession(string containerPath, string secret, string workingFile, string markerPath)
    {
        // Kept as passed in, not made absolute; only the marker path and the working-copy path are
        // built from the full path.
        _containerPath = containerPath;
        _secret = secret;
        WorkingFile = workingFile;
        _markerPath = markerPath;
    }

    /// <summary>
    /// Adopt an already-finished decryption as this file's session. The caller performs the
    /// decryption to <paramref name="workingFile"/>; with <paramref name="markIt"/> this also
    /// publishes the marker, so a crash from here on leaves a file that can be locked again.
    /// Without it no marker is written.
    /// </summary>
    public static FileSession Adopt(string containerPath, string secret, string workingFile, bool markIt = false)
    {
        if (!markIt)
        {
            // An empty marker path is what RemoveMarker checks for, so closing this session
            // touches no marker file.
            return new FileSession(containerPath, secret, workingFile, markerPath: "");
        }

        // Built the same way as in Open, so either way of starting a session leaves its marker at
        // the same place.
        var marker = Path.GetFullPath(containerPath) + MarkerSuffix;
        WriteMarker(marker, containerPath, workingFile);
        return new FileSession(containerPath, secret, workingFile, marker);
    }

    /// <summary>Where a locked file's readable copy is written, beside it.</summary>
    public static string WorkingCopyPath(string containerPath)
    {
        var full = Path.GetFullPath(containerPath);
        var dir = Path.GetDirectoryName(full)!;
        var name = Path.GetFileName(full);

        string workingName;
        // Example: "report.pdf.flock" gives "report.pdf" in the same folder.
        if (name.EndsWith(FileLocker.Extension, StringComparison.OrdinalIgnoreCase))
        {
            workingName = name[..^FileLocker.Extension.Length];
        }
        else if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && SelfExtracting.FindPayload(full) is not null)
        {
            // The ".exe" is dropped only when a payload is found, so "notes.exe" becomes "notes";
            // an ordinary program file falls through to ".out".
            workingName = name[..^".exe".Length];
        }
        else
        {
            // Example: "data.bin" gives "data.bin.out".
            workingName = name + ".out";
        }

        return Path.Combine(dir, workingName);
    }

    /// <summary>
    /// Open an encrypted file for editing: decrypt it to its working copy beside it and leave
    /// the encrypted file in place. The caller opens <see cref="WorkingFile"/> in its default
    /// program, then polls <see cref="IsHeldOpenByAnotherProgram"/> / <see cref="LastWrittenUtc"/>
    /// and finally calls <see cref="CommitAndClose"/> to re-encrypt and remove the working copy.
    /// </summary>
    public static FileSession Open(string containerPath, string secret, IProgress<double>? progress = null)
    {
        var container = Path.GetFullPath(containerPath);
        var work = WorkingCopyPath(containerPath);
        var workName = Path.GetFileName(work);

        // Example: "report.pdf.flock" gets the marker "report.pdf.flock.flworking" beside it.
        var marker = container + MarkerSuffix;

        // Checked before decrypting, so an existing copy, possibly holding unsaved edits, is never
        // written over.
        if (File.Exists(work))
        {
            throw new IOException(
                $"'{workName}' already exists beside the locked file. A session may still be open, or a previous one did not close cleanly.");
        }

        var result = FileLocker.UnlockFile(containerPath, work, secret, false, false, progress);

        if (result.IsBundle)
        {
            // A folder container holds a whole folder, not a single file - nothing to open here.
            TryShred(result.OutputPath);
            // The copy is wiped and the call fails before any marker is written, so no record
            // points at it.
            throw new FilesLockException(
                "This container holds a folder. Open it as a workspace, not as a single file.");
        }

        // Published before the file is handed over: if the computer goes down, the next launch
        // finds this working copy beside the file and locks it again.
        WriteMarker(marker, containerPath, result.OutputPath);

        // Mirror the encrypted file's modified date onto the readable copy. Best-effort: a file
        // that will not take it is not a reason not to open it.
        try
        {
            File.SetLastWriteTimeUtc(result.OutputPath, File.GetLastWriteTimeUtc(container));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The copy keeps its own date; losing the mirror is not a reason to fail.
        }

        var info = new FileInfo(result.OutputPath);

        // Recorded at opening so that closing can tell whether the copy was changed. A
        // fingerprint is taken only for files up to 64 MiB.
        string? openedSha256 = null;
        // 67108864 is 64 × 1024 × 1024. Larger files get no fingerprint, so only their length and
        // date are recorded.
        if (info.Length <= 67108864L)
        {
            using var opened = new FileStream(result.OutputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            openedSha256 = Convert.ToHexString(SHA256.HashData(opened));
        }

        return new FileSession(containerPath, secret, result.OutputPath, marker)
        {
            _openedLength = info.Length,
            _openedWriteUtc = info.LastWriteTimeUtc,
            _openedSha256 = openedSha256,
        };
    }

    /// <summary>
    /// Does a program have the readable copy open? Checked by opening the copy exclusively;
    /// failing to do so means it is in use.
    /// </summary>
    public bool IsHeldOpenByAnotherProgram()
    {
        try
        {
            using var held = new FileStream(WorkingFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            // Any IO failure counts as in use, and a missing copy lands here too, since
            // FileNotFoundException is an IOException.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Lack of permission is not taken as a sign that another program holds the copy.
            return false;
        }
    }

    /// <summary>The readable copy's last write, in UTC - the app watches this for a save. Null if the file has gone.</summary>
    public DateTimeOffset? LastWrittenUtc()
    {
        try
        {
            return File.Exists(WorkingFile) ? File.GetLastWriteTimeUtc(WorkingFile) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-encrypt the working copy over the file and remove the working copy. Call once the
    /// program holding the readable copy has finished with it.
    ///
    /// <para><paramref name="progress"/> reports the re-encryption; <paramref name="removing"/>
    /// reports the removal of the working copy.</para>
    /// </summary>
    public void CommitAndClose(IProgress<double>? progress = null, IProgress<double>? removing = null)
    {
        // Repeat calls do nothing, so Dispose after a close does nothing either.
        if (_closed)
        {
            return;
        }

        // A file opened and closed again without a change needs no re-encryption.
        if (!UnchangedSinceOpen())
        {
            FileLocker.RelockFilePreservingProtectors(_containerPath, _secret, WorkingFile, progress);
        }
        // Wiping comes before removing the marker: if the wipe fails, the marker stays and
        // `_closed` stays false, so the copy can still be found and locked again.
        ShredWorkingFile(removing);
        RemoveMarker();
        _closed = true;

        // Spent after `_closed` is set - so a second call returns at its first guard.
        BackupCodesLeft = FileLocker.SpendBackupCode(_containerPath, _secret);
    }

    /// <summary>
    /// How many backup codes this container has left, as reported when this session closed.
    /// Null until then, or where it was not reported.
    /// </summary>
    public int? BackupCodesLeft { get; private set; }

    /// <summary>
    /// Close the working copy without saving it back. Only safe to call when the program has
    /// proved it does not have the copy open.
    /// </summary>
    public void DiscardAndClose()
    {
        if (_closed)
        {
            return;
        }

        // No re-encryption here: changes made in the copy since opening are lost.
        ShredWorkingFile();
        RemoveMarker();
        _closed = true;

        // Spent after `_closed` is set, as in CommitAndClose.
        BackupCodesLeft = FileLocker.SpendBackupCode(_containerPath, _secret);
    }

    // What the readable copy looked like when it was opened: its length, modification time
    // and, for files small enough, a fingerprint of its contents.
    private long? _openedLength;
    private DateTime? _openedWriteUtc;
    private string? _openedSha256;

    /// <summary>
    /// Is the readable copy unchanged since it was opened here? A session with nothing
    /// recorded counts as changed.
    /// </summary>
    private bool UnchangedSinceOpen() => _openedLength is { } openedLength
        && _openedWriteUtc is { } openedWriteUtc
        && VaultStore.Unchanged(WorkingFile, openedLength, openedWriteUtc.Ticks, _openedSha256);

    // Wipe of the readable copy, reporting as it goes.
    private void ShredWorkingFile(IProgress<double>? removing = null)
    {
        try
        {
            if (!File.Exists(WorkingFile))
            {
                return;
            }

            // Measured before the shred, so the report runs from zero to complete.
            var total = new FileInfo(WorkingFile).Length;

            var done = 0L;
            removing?.Report(0);
            // One pass. Each callback adds the bytes just wiped, e.g. 4096 of 16384 reports 0.25;
            // an empty file reports only the initial 0.
            SecureDelete.Shred(WorkingFile, 1, bytes =>
            {
                done += bytes;
                if (total > 0)
                {
                    removing?.Report((double)done / total);
                }
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Wrapped as FilesLockException because that is the type Dispose catches.
            throw new FilesLockException(
                "Locked again - but the readable copy is still open in another program, so it could not be removed. Close it there, then lock it again.", ex);
        }
    }

    // Best-effort wipe of a plaintext that must not stay readable, such as the decryption of
    // a folder container, which is never offered to a program.
    private static void TryShred(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                SecureDelete.Shred(path, 1);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not worth failing the call for.
        }
    }

    // The marker is a small record of which file was open and where, so that a crash leaves
    // a file that can be locked again. It carries no secret. It is hidden and system; an
    // existing marker is reset to normal attributes first so it can be written over. A working
    // folder, or a vault's inner folder, is marked the same way with isFolder.
    internal static void WriteMarker(string markerPath, string containerPath, string workingFile, bool isFolder = false)
    {
        var marker = new SessionMarker
        {
            ContainerPath = containerPath,
            WorkingPath = workingFile,
            IsFolder = isFolder,
            OpenedUtc = DateTimeOffset.UtcNow,
        };
        if (File.Exists(markerPath))
        {
            File.SetAttributes(markerPath, FileAttributes.Normal);
        }
        File.WriteAllText(markerPath, JsonSerializer.Serialize(marker, SessionJson.Default.SessionMarker));
        try
        {
            // Added to whatever attributes the freshly written file already has.
            File.SetAttributes(markerPath, File.GetAttributes(markerPath) | FileAttributes.Hidden | FileAttributes.System);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The crash-recovery marker working without the flag beats not working at all.
        }
    }

    private void RemoveMarker()
    {
        if (_markerPath.Length == 0)
        {
            return;
        }

        try
        {
            if (File.Exists(_markerPath))
            {
                File.Delete(_markerPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A stale marker is harmless: next launch finds the working copy gone and
            // just removes the record.
        }
    }

    public void Dispose()
    {
        try
        {
            // A session never closed is discarded here, never saved back.
            if (!_closed)
            {
                DiscardAndClose();
            }
        }
        catch (FilesLockException)
        {
            // Working copy is still open in another program; leave it for the next
            // launch to reconcile.
        }
    }
}
