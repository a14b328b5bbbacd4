namespace FilesLock.Core;

/// <summary>
/// A place on this computer where an open file's working copy still lives.
/// </summary>
public sealed record ComputerCopy(
    string Session,
    string VaultId,
    long Generation,
    string Working,
    string Root,
    string Name);

/// <summary>
/// Finds and locks back working copies that were left open on this computer.
/// </summary>
public static class ComputerCopies
{
    /// <summary>
    /// Every working copy left open by a session that is no longer running.
    /// </summary>
    public static IReadOnlyList<ComputerCopy> Left()
    {
        var result = new List<ComputerCopy>();
        if (!Directory.Exists(SessionsRoot))
        {
            return result;
        }

        foreach (var directory in SafeDirectories(SessionsRoot))
        {
            var record = Read(Path.Combine(directory, "session"));
            if (record is null)
            {
                continue;
            }
        
            // A copy mid-open or mid-lock is not for anyone else to pick up.
            var state = record.GetValueOrDefault("state");
            if (state is "opening" or "kept")
            {
                continue;
            }
            if (!long.TryParse(record.GetValueOrDefault("generation"), out var generation))
            {
                continue;
            }
            // Another session still open is not left behind, it is being used.
            // The owner is checked by process, and one that went away counts.
            if (int.TryParse(record.GetValueOrDefault("pid"), out var pid)
                && IsRunning(pid))
            {
                continue;
            }

            // A working folder that is already gone has nothing to lock back.
            var working = record.GetValueOrDefault("working") ?? "";
            if (working.Length == 0 || !Directory.Exists(working))
            {
                continue;
            }

            result.Add(new ComputerCopy(
                Path.GetFileName(directory),
                record.GetValueOrDefault("vault") ?? "",
                generation,
                working,
                record.GetValueOrDefault("root") ?? "",
                record.GetValueOrDefault("name") ?? Path.GetFileName(working)));
        }

        return result;
    }

    /// <summary>
    /// Still there and still ours.
    /// </summary>
    public static bool StillThere(ComputerCopy copy) =>
        Directory.Exists(copy.Working)
        && File.Exists(Path.Combine(SessionsRoot, copy.Session, "session"));

    /// <summary>
    /// The vault folder a copy belongs to, wherever it is now.
    /// </summary>
    /// <remarks>
    /// Usually the same path. A drive that came back under another letter puts the
    /// vault somewhere else, so the same path is tried on every ready drive and the
    /// id says which one holds it.
    /// </remarks>
    public static string? FindVault(ComputerCopy copy)
    {
        if (IsTheVault(copy.Root, copy.VaultId))
        {
            return copy.Root;
        }

        // The letter may have changed: look for the same path on every ready drive.
        if (copy.Root.Length < 3)
        {
            return null;
        }

        // Drops the first three characters, the drive root such as "E:\". Example:
        // "E:\Vaults\Work" gives "Vaults\Work", which is then tried as "F:\Vaults\Work" and so on.
        var rest = copy.Root[3..];
        foreach (var drive in SafeDrives())
        {
            var away = Path.Combine(drive, rest);
            if (IsTheVault(away, copy.VaultId))
            {
                return away;
            }
        }
        return null;
    }

    /// <summary>
    /// Lock a copy back from here and clear it off.
    /// </summary>
    public static void LockBack(ComputerCopy copy, IProgress<double>? progress = null)
    {
        // Nothing is touched when the vault is not found.
        var root = FindVault(copy)
            ?? throw new FilesLockException("The drive this was opened from is not connected. Plug it in, then lock it again.");
        FolderVault.CloseFromComputer(root, copy.Working, copy.Generation, copy.Session, progress);
        // The session folder goes only after the close returns. If the close throws, the record
        // stays and the copy is found again next time. A failed delete is ignored.
        try { Directory.Delete(Path.Combine(SessionsRoot, copy.Session), recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The right vault at this path, so a missing, unreadable or wrong folder is a
    /// wrong answer rather than an error for the scan that asked.
    /// </summary>
    private static bool IsTheVault(string root, string id)
    {
        try
        {
            // An empty root, from a record without one, is never a vault.
            return root.Length > 0 && Directory.Exists(root)
                && FolderVault.IsVault(root) && VaultGuard.IdOf(root) == id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or FilesLockException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The plain-text record, or null if there is none.</summary>
    private static Dictionary<string, string>? Read(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var record = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var line in File.ReadAllLines(path))
            {
                var split = line.IndexOf('=');
                if (split > 0)
                {
                    // Splits on the first '=', so a value may itself hold '='. Lines with no key
                    // are skipped, and a repeated key keeps its last value.
                    record[line[..split]] = line[(split + 1)..];
                }
            }
            return record;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsRunning(int pid)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // No such process, or one that cannot be queried, counts as not running.
            return false;
        }
    }

    private static IEnumerable<string> SafeDirectories(string folder)
    {
        // ToList forces the listing here, so a read error is caught now rather than during the
        // caller's loop.
        try { return Directory.EnumerateDirectories(folder).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Every drive that is ready, skipping any that cannot be read.
    /// </summary>
    private static IEnumerable<string> SafeDrives()
    {
        DriveInfo[] drives;
        // An iterator cannot yield inside a try that has a catch, so each drive is read inside the
        // try and yielded outside it.
        try { drives = DriveInfo.GetDrives(); }
        catch { yield break; }

        foreach (var drive in drives)
        {
            bool ready;
            try { ready = drive.IsReady; }
            catch { ready = false; }

            if (ready)
            {
                yield return drive.RootDirectory.FullName;
            }
        }
    }

    /// <summary>
    /// Where a still-open container keeps its working copy and its record, so the
    /// next launch can tell one from a bug's leftovers.
    /// </summary>
    public static string SessionsRoot { get; internal set; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FilesLock", "Open");
}
