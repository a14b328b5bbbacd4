using System.IO;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The opener that travels inside every vault, and what is open on a drive that is about to go:
/// keeping each vault's opener as new as the one beside this program, and locking a drive's
/// open vault before it is pulled or once it is back from being carried away open.
/// </summary>
public static class VaultOpener
{
    /// <summary>The opener beside this build, in the unlocker's build output one folder up, or the installed one.</summary>
    /// <returns>Its path, or <c>null</c> when no opener is found.</returns>
    public static string? Bundled()
    {
        var here = Path.GetDirectoryName(Environment.ProcessPath);
        var candidates = here is null
            ? new[] { OpenerUpdate.Installed() }
            : new[] { Path.Combine(here, "Unlock.exe"), Path.Combine(here, "..", "unlocker", "Unlock.exe"), OpenerUpdate.Installed() };
        // Only a file that really is the opener counts, so a stray Unlock.exe is never handed a vault.
        return candidates.Where(c => c is not null).Select(c => Path.GetFullPath(c!))
                         .FirstOrDefault(c => OpenerUpdate.VersionOf(c) is not null);
    }

    /// <summary>Gives the vault the bundled opener when its own is older, and clears copies parked aside.</summary>
    /// <returns>Whether the vault's opener was replaced.</returns>
    public static bool Match(string vault)
    {
        var bundled = Bundled();
        var switched = bundled is not null && OpenerUpdate.RefreshVault(vault, bundled);
        OpenerUpdate.CleanUpAside(vault);
        return switched;
    }

    /// <summary>Brings the vault's opener up to date after its options changed; the same as <see cref="Match"/>.</summary>
    public static bool Refresh(string root) => Match(root);

    /// <summary>Gives every connected drive that is a vault the bundled opener where its own is older.</summary>
    /// <returns>How many drives were given the newer opener.</returns>
    public static int RefreshConnectedDrives()
    {
        var switched = 0;
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady && FolderVault.IsVault(drive.RootDirectory.FullName) && Match(drive.RootDirectory.FullName))
                    switched++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return switched;
    }

    /// <summary>Whether anything of a vault on the drive at <paramref name="root"/> is open right now.</summary>
    public static bool IsOpenVaultOn(string root) => OpenOn(root).Any();

    /// <summary>Locks back everything of a vault that is open on the drive, now, before it goes.</summary>
    /// <returns>The names of the vaults locked; one that would not lock is left out.</returns>
    public static IReadOnlyList<string> SealOpenNow(string root)
    {
        var sealedNames = new List<string>();
        foreach (var (name, seal) in OpenOn(root).ToList())
        {
            try { seal(); sealedNames.Add(name); }
            catch (Exception ex) when (ex is FilesLockException or IOException or UnauthorizedAccessException)
            { ProblemLog.Note(ex.Message); }
        }
        return sealedNames;
    }

    /// <summary>
    /// Locks the vaults the journal remembers open on a drive that can be carried away — at start
    /// all of them, later only those on a drive that was missing and is back.
    /// </summary>
    /// <returns>The names of the vaults locked.</returns>
    public static IReadOnlyList<string> SealAbandoned(bool atStartup)
    {
        var remembered = OpenJournal.Recall();
        // After Recall, which notes the drives it finds missing.
        var back = OpenJournal.TakeReturned();
        var sealedNames = new List<string>();
        foreach (var item in remembered.Where(i => i.Kind == OpenItemKind.Vault && i.VaultRoot is not null))
        {
            var root = item.VaultRoot!;
            try
            {
                if (!VaultGuard.MustConfirmDriveOpen(root)) continue;
                if (!atStartup && !back.Contains(Path.GetPathRoot(Path.GetFullPath(root))!)) continue;
                var name = FolderVault.NameFor(root);
                FolderVault.Close(root, OpenerNameIn(root));
                sealedNames.Add(name);
            }
            catch (Exception ex) when (ex is FilesLockException or IOException or UnauthorizedAccessException or ArgumentException)
            { ProblemLog.Note(ex.Message); }
        }
        return sealedNames;
    }

    /// <summary>
    /// What of a vault is open on the drive, each with how to lock it back: a vault open where it
    /// stands, a vault shown in Explorer by this program, and a vault's files out on this computer.
    /// </summary>
    private static IEnumerable<(string Name, Action Seal)> OpenOn(string root)
    {
        var found = new List<(string, Action)>();
        try
        {
            var vaults = OpenJournal.Recall().Where(i => i.Kind == OpenItemKind.Vault).Select(i => i.VaultRoot!);
            if (FolderVault.IsOpen(root)) vaults = vaults.Prepend(root);
            foreach (var vault in vaults.Where(v => OnDrive(v, root)).Distinct(StringComparer.OrdinalIgnoreCase))
                found.Add((FolderVault.NameFor(vault), () => FolderVault.Close(vault, OpenerNameIn(vault))));
            foreach (var mount in ExplorerMount.Leftovers())
                if (OnDrive(mount.VaultRoot, root) && ExplorerMount.IsShown(mount) && !ExplorerMount.ShownElsewhere(mount))
                    found.Add((mount.Name, () => ExplorerMount.LockBack(mount)));
            foreach (var workspace in StoreWorkspace.All())
                if (workspace.VaultRoot is { } vault && OnDrive(vault, root))
                    found.Add((FolderVault.NameFor(vault), () => workspace.LockBack()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        return found;
    }

    private static bool OnDrive(string path, string root)
        => string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), Path.GetPathRoot(Path.GetFullPath(root)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>The name of the opener in the vault's root, so it is left where it is; the usual name when none is there.</summary>
    private static string OpenerNameIn(string root)
        => Directory.EnumerateFiles(root, "*.exe").FirstOrDefault(FolderVault.IsOpener) is { } opener
            ? Path.GetFileName(opener)
            : Loc.TIn(ShellIntegration.WindowsLanguage(), ArchiveFormat.IsDriveRoot(root) ? "vault.openerNameDrive" : "vault.openerName");
}
