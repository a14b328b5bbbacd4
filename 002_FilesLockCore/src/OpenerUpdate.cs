using System.Diagnostics;

namespace FilesLock.Core;

/// <summary>
/// A running program's file cannot be overwritten, so the opener inside a vault is refreshed from
/// outside: a newer opener is staged beside the current one, checked, and moved over it. Copies
/// parked aside are removed later, once nothing runs them.
/// </summary>
public static class OpenerUpdate
{
    /// <summary>
    /// The file's FileVersion when the file is the opener, else null. A display string, parsed
    /// only to compare.
    /// </summary>
    public static Version? VersionOf(string path)
    {
        try
        {
            // This is checked before any version is read, so an executable that is not the opener
            // never reports a version.
            if (!File.Exists(path) || !FolderVault.IsOpener(path)) return null;
            var info = FileVersionInfo.GetVersionInfo(path);
            // FileVersion can be null or free text; either one fails TryParse and gives null.
            return Version.TryParse(info.FileVersion, out var parsed) ? parsed : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public static bool IsNewer(string candidate, string current) => IsNewer(candidate, current, VersionOf);

    internal static bool IsNewer(string candidate, string current, Func<string, Version?> versionOf)
    {
        var candidateVersion = versionOf(candidate);
        var currentVersion = versionOf(current);
        // The return groups as (currentVersion != null && candidateVersion > currentVersion)
        // || (currentVersion == null && File.Exists(current)). Candidate 2.0 over current 1.0
        // gives true.
        if (candidateVersion != null)
            // A current copy with no recognised version predates versioning, so a versioned
            // candidate replaces it.
            return currentVersion != null && candidateVersion > currentVersion || currentVersion == null && File.Exists(current);
        // A candidate with no recognised version proves nothing about being newer.
        return false;
    }

    /// <summary>
    /// The installed program beside the installed opener, if both are there.
    /// </summary>
    public static string? InstalledProgram()
    {
        var exe = Installed();
        if (exe == null) return null;
        var program = Path.Combine(Path.GetDirectoryName(exe)!, "FilesLock.exe");
        return File.Exists(program) ? program : null;
    }

    /// <summary>
    /// The installed opener, looked for in the per-user and the machine-wide install folders.
    /// </summary>
    public static string? Installed()
    {
        foreach (var folder in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Files Lock"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Files Lock"),
        })
        {
            var exe = Path.Combine(folder, "Unlock.exe");
            // The per-user folder is checked first, so its opener wins when both are installed.
            if (VersionOf(exe) != null) return exe;
        }
        return null;
    }

    /// <summary>
    /// Whether a vault should offer the program: only when no installed copy is there.
    /// </summary>
    public static bool ShouldOfferProgram(bool isVault)
        => ShouldOfferProgram(isVault, Installed());

    internal static bool ShouldOfferProgram(bool isVault, string? installed)
        => isVault && installed == null;

    /// <summary>
    /// Replaces the opener inside a vault with a newer one, with the vault's write access held
    /// for the swap.
    /// </summary>
    public static bool RefreshVault(string root, string newer)
        => RefreshVault(root, newer, VersionOf);

    internal static bool RefreshVault(string root, string newer, Func<string, Version?> versionOf)
    {
        try
        {
            if (!FolderVault.IsVault(root)) return false;
            // Only the vault's top level is searched, and the first opener found is the one
            // replaced.
            var current = Directory.EnumerateFiles(root, "*.exe").FirstOrDefault(FolderVault.IsOpener);
            if (current == null || !IsNewer(newer, current, versionOf)) return false;
            bool done = false;
            // done stays false unless the callback runs and Replace succeeds.
            VaultGuard.WithWriteAccess(root, () => done = Replace(current, newer));
            return done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Stages the newer opener beside the current one, checks that the staged copy is complete
    /// and is the opener, then moves it over the current one.
    /// </summary>
    static bool Replace(string current, string newer)
    {
        var staged = current + ".new";
        try
        {
            // overwrite clears a stale '.new' left by an earlier attempt that did not remove it.
            File.Copy(newer, staged, overwrite: true);
            // A length mismatch catches a truncated copy; the product name check refuses any other
            // executable.
            if (new FileInfo(staged).Length != new FileInfo(newer).Length
                || FileVersionInfo.GetVersionInfo(staged).ProductName != FolderVault.OpenerProduct)
            {
                File.Delete(staged);
                return false;
            }
            File.Move(staged, current, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A cleanup failure is swallowed so the result stays false; the staged file then waits
            // for a later attempt.
            try { if (File.Exists(staged)) File.Delete(staged); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Removes opener copies parked aside as hidden '.name.old-…' files, with the vault's write
    /// access held when the folder is a vault. One still locked is left for the next pass.
    /// </summary>
    public static void CleanUpAside(string folder)
    {
        try
        {
            var old = Directory.EnumerateFiles(folder, ".*.old-*").ToList();
            // With nothing to remove, the vault's write access is never taken.
            if (old.Count == 0) return;
            if (FolderVault.IsVault(folder)) VaultGuard.WithWriteAccess(folder, Collect);
            else Collect();

            void Collect()
            {
                foreach (var path in old)
                {
                    // Attributes are reset first, since a read-only file refuses deletion.
                    try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* locked: the next pass */ }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException) { }
    }
}
