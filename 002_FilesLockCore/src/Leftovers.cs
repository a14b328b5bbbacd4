namespace FilesLock.Core;

/// <summary>
/// Opens don't accumulate by themselves - locking back removes the copy. What does accumulate is
/// the crash-safety mechanism: every write goes to a temporary file and is renamed only when
/// complete, so a crash or a power cut leaves a '.partial' with the wrong content.
/// </summary>
/// <remarks>
/// Deliberately narrow: only files this program names itself are considered, and one that is
/// still open somewhere is skipped rather than reported as an error.
/// </remarks>
public static class Leftovers
{
    /// <summary>
    /// Locking a folder that holds a copy opened for work and never locked back would leave that
    /// readable copy behind, so the person is asked to deal with it first.
    /// </summary>
    public static void RefuseIfOpenInside(string root)
    {
        // Only '.flworking' names map to a container; every other file this program writes is
        // passed over here.
        foreach (var mine in ArchiveFormat.EnumerateOwnFiles(Path.GetFullPath(root)))
        {
            var containerOfCopy = OpenContainer(mine);
            if (containerOfCopy == null) continue;
            // Either an open file copy or an open working folder is enough to block the lock.
            if (File.Exists(FileSession.WorkingCopyPath(containerOfCopy))
                || Directory.Exists(WorkspaceSession.WorkingFolderPath(containerOfCopy)))
            {
                throw new FilesLockException(
                    $"'{Path.GetRelativePath(Path.GetFullPath(root), containerOfCopy)}' was opened for work earlier and never locked back: " +
                    "its readable copy is still beside it. Lock it back from Files Lock (Open right now), or delete that copy if you do not need it - " +
                    "then lock this again.");
            }
        }
    }

    /// <summary>
    /// What this class is allowed to touch and nothing else: a '.relock' whose original still
    /// exists, a '.partial' beside its container, or a working copy with no open behind it.
    /// A normal file that merely sits next to an encrypted one is the person's.
    /// </summary>
    public static bool IsOurs(string path)
    {
        // For example, 'a.flock.relock' counts only while 'a.flock' still exists.
        if (path.EndsWith(".flock.relock", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".exe.relock", StringComparison.OrdinalIgnoreCase))
            return File.Exists(path[..^".relock".Length]);
        // The name minus '.partial', plus '.flock', is its container: 'a.partial' belongs beside
        // 'a.flock'.
        if (path.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
            return File.Exists(path[..^".partial".Length] + FileLocker.Extension);

        // A working copy is a leftover only when no open stands behind it: neither the
        // container's current working copy nor its working folder exists.
        var opened = OpenContainer(path);
        return opened != null
            && !File.Exists(FileSession.WorkingCopyPath(opened))
            && !Directory.Exists(WorkspaceSession.WorkingFolderPath(opened));
    }

    /// <summary>
    /// Shreds every file under the folder that this program wrote and that IsOurs calls a leftover.
    /// </summary>
    public static void Clear(string root)
    {
        // The list is materialized first, so shredding does not run while the folder is still
        // being enumerated.
        foreach (var mine in ArchiveFormat.EnumerateOwnFiles(Path.GetFullPath(root)).Where(IsOurs).ToList())
        {
            // One something still holds open throws and is left for that program to finish with.
            try { SecureDelete.Shred(mine, 1); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    // A working copy is its container's or opener's name plus '.flworking'.
    static string? OpenContainer(string path)
    {
        if (!path.EndsWith(".flock.flworking", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(".exe.flworking", StringComparison.OrdinalIgnoreCase))
            return null;
        // For example, 'a.flock.flworking' yields 'a.flock'. Names with any other ending yield
        // null.
        return path[..^FileSession.MarkerSuffix.Length];
    }
}
