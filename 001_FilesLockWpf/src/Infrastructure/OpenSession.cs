using System;
using System.IO;
using System.Linq;
using System.Threading;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// One file, opened for working in — for the session list: what is open right now, so it can
/// be locked back without having to come back here and pick it again, and so the <b>timer</b>
/// has something to look at in the quiet.
/// </summary>
/// <remarks>
/// Holds an app session, a vault opened in Explorer, a vault shown as a drive or a copy outside
/// its vault — Lock and Discard work the same way for all of them
/// </remarks>
public sealed class OpenSession
{
    /// <summary>
    /// The factories fill exactly one of these kinds. IsStillOpen, Commit and Discard test them in
    /// a fixed order, and that order decides which branch a session takes.
    /// </summary>
    private readonly FileSession? _file;               // an app Session (lock the file here)
    private readonly WorkspaceSession? _folder;        // an app Session (lock the folder back here)
    private readonly OpenItem? _found;                 // a vault opened in Explorer
    private readonly string? _storeFolder;             // a vault opened in Explorer end to end — it owns its disk
    private readonly string? _storeName;
    /// <summary>
    /// Looked up from the folder on every use. When it is null, Commit and Discard do nothing and
    /// IsStillOpen reports closed.
    /// </summary>
    private StoreWorkspace? Store => _storeFolder is null ? null : StoreWorkspace.At(_storeFolder);

    private readonly MountRecord? _mount;              // a vault shown as a DRIVE in Explorer
    /// <summary>
    /// Set only by the factory for a drive shown in this process, together with its index; a
    /// session recovered from an earlier run has neither.
    /// </summary>
    private ExplorerMount? _live;                      // the show running in THIS process — null when recovered
    private StoreIndex? _liveIndex;                    // its handle, held open for the whole show
    private readonly ComputerCopy? _computer;          // a copy of a vault outside it
    private int? _foundCodesLeft;                      // backup codes left after the last lock, kept for showing

    /// <summary>
    /// When the warning about this quiet file was given; <c>null</c> when not warned.
    /// </summary>
    public DateTimeOffset? WarnedAt { get; set; }

    /// <summary>The vault on disk.</summary>
    public string ContainerPath { get; }

    /// <summary>
    /// The working file or folder — what gets opened (“Open in program”); for a vault, the
    /// tree the change is returned from.
    /// </summary>
    public string WorkingPath { get; }

    /// <summary>
    /// A found item counts as a folder for any kind but the enum's default value.
    /// </summary>
    public bool IsFolder => _folder is not null || _storeFolder is not null || _mount is not null || _computer is not null
        || (_found is not null && _found.Kind != default);

    /// <summary>A copy of a vault that stands alone outside it.</summary>
    public bool IsComputerCopy => _computer is not null;

    /// <summary>Shown as a drive in Explorer.</summary>
    public bool IsMount => _mount is not null;

    /// <summary>The root of the vault shown as a drive; <c>null</c> when it is not one.</summary>
    public string? MountedVault => _mount?.VaultRoot;

    /// <summary>A vault opened in Explorer end to end — it owns its disk, and closing it deletes the disk.</summary>
    public bool IsStore => _storeFolder is not null;

    /// <summary>The session was taken on again from an earlier run rather than opened now.</summary>
    public bool WasLeftOpen { get; }
    /// <summary>True for a <b>vault</b> opened in Explorer.</summary>
    public bool IsVault => _found?.Kind == OpenItemKind.Vault;

    /// <summary>
    /// A copy of a vault that no longer stands alone — found by itself. It is never locked by a
    /// timer.
    /// </summary>
    public bool IsStrayCopy => _found?.Kind == OpenItemKind.StrayVaultCopy;
    /// <summary>True when locking back means a <b>passphrase</b> — and the timer never acts on it.</summary>
    public bool NeedsSecret => _found?.NeedsSecretToLock ?? false;

    /// <summary>
    /// Whether the timer is allowed to lock this on its own. A secret nobody asks for and a
    /// copy standing loose are both asked for face to face rather than locked in the dark.
    /// </summary>
    public bool CanAutoLock => !NeedsSecret && !IsStrayCopy;

    /// <summary>Where it is remembered — the marker or vault for a found item, the working copy otherwise.</summary>
    public string Location => _found is null
        ? ContainerPath + FileSession.MarkerSuffix
        : _found.MarkerPath ?? _found.VaultRoot ?? ContainerPath;

    /// <summary>The vault’s own name, where there is one.</summary>
    /// <remarks>
    /// Falls back to the working folder’s name only where there is no vault name at all
    /// </remarks>
    public string DisplayName => _storeName
        ?? Path.GetFileName(WorkingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>
    /// leftOpen defaults to false, so the app-session factories below mark theirs as opened now.
    /// </summary>
    private OpenSession(string container, string working, FileSession? file, WorkspaceSession? folder,
        OpenItem? found = null, bool leftOpen = false, string? storeFolder = null, string? storeName = null,
        MountRecord? mount = null, ComputerCopy? computer = null)
    {
        _mount = mount;
        _computer = computer;
        ContainerPath = container;
        WorkingPath = working;
        _file = file;
        _folder = folder;
        _found = found;
        WasLeftOpen = leftOpen;
        _storeFolder = storeFolder;
        _storeName = storeName;
    }

    /// <summary>For a vault opened in Explorer end to end — its own disk, its own name.</summary>
    public static OpenSession For(StoreWorkspace workspace, bool leftOpen = false)
        => new(FolderVault.ContainerPath(workspace.VaultRoot), workspace.FilesFolder, null, null, null, leftOpen,
            workspace.Folder, StoreName(workspace.VaultRoot));

    /// <summary>For a vault shown as a drive by this process.</summary>
    public static OpenSession For(ExplorerMount mount, StoreIndex index)
        => new(FolderVault.ContainerPath(mount.Record.VaultRoot), mount.Folder, null, null, null,
            false, null, mount.Record.Name, mount.Record, null) { _live = mount, _liveIndex = index };

    /// <summary>For a vault an earlier run left mounted.</summary>
    public static OpenSession For(MountRecord record)
        => new(FolderVault.ContainerPath(record.VaultRoot), record.Folder, null, null, null,
            true, null, record.Name, record);

    /// <summary>For a copy of a vault outside it.</summary>
    public static OpenSession For(ComputerCopy copy)
        => new(copy.Root, copy.Working, null, null, null, true, null, copy.Name, null, copy);

    /// <summary>The vault’s own name, off the disk.</summary>
    private static string StoreName(string root)
    {
        // The root path is used as the name when the vault's own cannot be read, so DisplayName
        // always has one.
        try { return FolderVault.NameFor(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return root; }
    }

    public static OpenSession For(FileSession session)
        => new(session.ContainerPath, session.WorkingFile, session, null, null);

    public static OpenSession For(WorkspaceSession session, string containerPath)
        => new(containerPath, session.WorkingFolder, null, session, null);

    /// <summary>For a vault already open somewhere — opened in Explorer, or left there by
    /// an earlier run that went away without locking.</summary>
    public static OpenSession For(OpenItem item, bool leftOpen = true)
        => new(item.ContainerPath, item.WorkingPath, null, null, item, leftOpen);

    /// <summary>Whether the working copy is still there; one that cannot be looked at counts as open.</summary>
    public bool IsStillOpen()
    {
        // A vault opened end to end counts as open only while its workspace exists and has open
        // files.
        if (_storeFolder is not null) return Store is { HasOpenFiles: true };
        if (_mount is not null) return ExplorerMount.IsShown(_mount);
        if (_computer is not null) return ComputerCopies.StillThere(_computer);
        // An unreachable drive counts as open, so Prune keeps sessions on a disconnected drive.
        if (!IsReachable) return true;   // a drive that is gone says nothing about the file

        try
        {
            if (_found is not null)
            {
                // A vault is open while the scanner still finds it from its root, and a marker
                // likewise; otherwise the working path just has to exist.
                return _found.Kind == OpenItemKind.Vault
                    ? OpenItemScanner.FromVault(_found.VaultRoot!) is not null
                    : _found.MarkerPath is not null
                        ? OpenItemScanner.FromMarker(_found.MarkerPath) is not null
                        : File.Exists(WorkingPath) || Directory.Exists(WorkingPath);
            }
            return IsFolder ? Directory.Exists(WorkingPath) : File.Exists(WorkingPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A path that cannot be looked at counts as open, so nothing is dropped on a passing
            // error.
            return true;
        }
    }

    /// <summary>Whether the drive the working copy is on can be reached at all.</summary>
    public bool IsReachable => _storeFolder is not null || _mount is not null
        || (_computer is null
            ? OpenJournal.DriveIsThere(WorkingPath)
            : ComputerCopies.FindVault(_computer) is not null);

    /// <summary>Why the last automatic lock failed; <c>null</c> when it did not.</summary>
    public string? AutoLockProblem { get; set; }

    /// <summary>When the timer may try to lock this again after a failure.</summary>
    public DateTimeOffset? RetryAutoLockAfter { get; set; }

    /// <summary>True while the timer is locking this session.</summary>
    public bool AutoLocking { get; set; }

    /// <summary>Lets go of what this process still holds for a session that has gone from outside.</summary>
    public void Forget()
    {
        _live?.Dispose();
        _live = null;
        _liveIndex?.Dispose();
        _liveIndex = null;
    }

    /// <summary>
    /// Whether another program still holds the working copy open — what the quiet-file timer
    /// waits on, so a file being worked on is never locked over the top of the work.
    /// </summary>
    /// <returns>True when somebody still holds it open.</returns>
    public bool IsHeldOpen()
    {
        if (_file is not null) return _file.IsHeldOpenByAnotherProgram();
        if (_mount is not null) return ExplorerMount.AnyHeld(_mount);

        if (File.Exists(WorkingPath))
        {
            try
            {
                // An exclusive read-write open fails with IOException while another program has
                // the file. A read-only or denied file throws UnauthorizedAccessException and is
                // taken as not held.
                using var look = new FileStream(WorkingPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return false; }
        }

        try
        {
            // One held file anywhere in the tree is enough, and files that cannot be opened for
            // writing are passed over. A working path that is neither file nor folder throws
            // DirectoryNotFoundException here and counts as held.
            foreach (var path in Directory.EnumerateFiles(WorkingPath, "*", SearchOption.AllDirectories))
            {
                try
                {
                    using var look = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) { return true; }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// How long since the working copy was last touched — what the quiet-file timer measures
    /// before it closes one that nobody has looked at. The newest of every file inside it for a
    /// folder; an empty folder counts as untouched for ever.
    /// </summary>
    public TimeSpan SinceLastWrite()
    {
        // A drive with no known last write counts as untouched for ever.
        if (_mount is not null)
            return ExplorerMount.LastWrite(_mount) is { } moved ? DateTime.UtcNow - moved : TimeSpan.MaxValue;

        try
        {
            // For example, newest write 10:00 and now 10:25 gives 25 minutes. An empty folder
            // gives null and so TimeSpan.MaxValue; a path that no longer exists throws and falls
            // to TimeSpan.Zero below.
            DateTimeOffset? when = File.Exists(WorkingPath)
                ? (DateTimeOffset?)File.GetLastWriteTimeUtc(WorkingPath)
                : Directory.EnumerateFiles(WorkingPath, "*", SearchOption.AllDirectories)
                    .Select(p => (DateTimeOffset?)File.GetLastWriteTimeUtc(p)).DefaultIfEmpty(null).Max();
            return when is { } last ? DateTimeOffset.UtcNow - last : TimeSpan.MaxValue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return TimeSpan.Zero;   // cannot look at it — better not to lock it over the top of whatever has it
        }
    }

    /// <summary>
    /// Locks back without a user secret and cleans up what was opened for it.
    /// </summary>
    /// <param name="sealing">How much of the vault is written back — the box’s progress line.</param>
    /// <param name="removing">How much of the copy is taken away afterwards.</param>
    public void Commit(IProgress<double>? sealing = null, IProgress<double>? removing = null)
    {
        // Same branch order as the fields; the progress reporters reach only the kinds that take
        // them.
        if (_storeFolder is not null)
        {
            Store?.LockBack(sealing, CancellationToken.None);
            return;
        }

        if (_computer is not null)
        {
            ComputerCopies.LockBack(_computer, sealing);
            return;
        }

        if (_mount is not null)
        {
            // A show running in THIS process hands its handle straight over; a recovered one is
            // found again.
            if (_live is not null) _live.LockBack(sealing);
            else ExplorerMount.LockBack(_mount, sealing);
            // Cleared after the lock so the index is disposed once; a second Commit goes the
            // recovered way through ExplorerMount.
            _live = null;
            _liveIndex?.Dispose();
            _liveIndex = null;
            return;
        }

        if (_found is not null)
        {
            // Found items lock without progress reporting; only a vault folder goes on to
            // VaultOpener.Match.
            OpenItemActions.Lock(_found, null, Loc.T("vault.openerName"), null);
            if (_found.Kind == OpenItemKind.Vault)
            {
                VaultOpener.Match(_found.VaultRoot!);
            }
            return;
        }

        // Only one of these is set, so at most one runs; with neither, nothing happens.
        _file?.CommitAndClose(sealing, removing);
        _folder?.CommitAndClose(sealing);
    }

    /// <summary>
    /// Locks back with a user secret. An app session has none of its own and locks as
    /// <see cref="Commit(IProgress{double}?, IProgress{double}?)"/> does.
    /// </summary>
    public void Commit(string secret)
    {
        if (_found is null)
        {
            Commit();           // an app session has no user secret of its own to give
            return;
        }

        // Only this path records a count for found items; a later lock without a secret leaves the
        // old value in place.
        _foundCodesLeft = OpenItemActions.Lock(_found, secret, Loc.T("vault.openerName"), null);
    }

    /// <summary>
    /// Backup codes that were left after the last lock — so the page can show them;
    /// <c>null</c> when there are none to tell.
    /// </summary>
    public int? BackupCodesLeft => _file?.BackupCodesLeft ?? _folder?.BackupCodesLeft
        ?? _foundCodesLeft;

    /// <summary>
    /// Drops the change. A vault shown as a drive and a copy outside a vault are locked back
    /// instead, since they have nothing of their own to discard.
    /// </summary>
    public void Discard()
    {
        if (_storeFolder is not null)
        {
            Store?.Discard();
            return;
        }
        if (_mount is not null || _computer is not null)
        {
            Commit();
            return;
        }
        if (_found is not null)
        {
            OpenItemActions.Discard(_found);
            return;
        }
        // An app session drops its changes through its own session; only one of the two is set.
        _file?.DiscardAndClose();
        _folder?.DiscardAndClose();
    }
}
