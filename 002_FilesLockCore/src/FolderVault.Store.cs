using System.Text.Json;

namespace FilesLock.Core;

/// <summary>
/// The vault kept as a store: made empty here, filled by <see cref="VaultStore"/>.
/// </summary>
public static partial class FolderVault
{
    /// <summary>
    /// Makes an empty store in a folder or a drive, with its opener beside it. No file of the
    /// folder is touched: <see cref="VaultStore.ContinueLocking"/> moves them in once the backup
    /// codes are safe.
    /// </summary>
    public static LockResult CreateStore(string root, string password, string opener, string openerName, int backupCodeCount)
    {
        LockResult? made = null;
        VaultGuard.WithWriteAccess(root, () =>
        {
            if (IsVault(root)) throw new FilesLockException("That folder is already a Files Lock vault.");
            if (!File.Exists(opener)) throw new FilesLockException("The portable opener was not found.");
            Leftovers.RefuseIfOpenInside(root);
            Leftovers.Clear(root);

            // The container comes last: until it is there, this is no vault at all.
            var meta = Directory.CreateDirectory(MetaPath(root));
            meta.Attributes |= FileAttributes.Hidden;
            Directory.CreateDirectory(VaultStore.ObjectsPath(root));
            Directory.CreateDirectory(VaultStore.JournalPath(root));
            File.WriteAllBytes(VaultStore.CreatingPath(root), []);
            var body = JsonSerializer.SerializeToUtf8Bytes(new StoreIndexDocument { Entries = [] }, StoreJson.Default.StoreIndexDocument);
            using (var source = new MemoryStream(body))
                made = FileLocker.LockSealedBody(source, body.Length, NameFor(root), 0, ContainerPath(root), password, backupCodeCount);
            File.Copy(opener, Path.Combine(Path.GetFullPath(root), openerName), overwrite: true);
        });
        return made!;
    }

    /// <summary>Spends the backup code a vault was just opened with; the number of codes left, or null when the secret was no code of it.</summary>
    public static int? SpendBackupCode(string root, string secret)
    {
        int? left = null;
        // A vault that blocks adding refuses the header's rewrite unless its protection is lifted.
        VaultGuard.WithWriteAccess(root, () => left = FileLocker.SpendBackupCode(ContainerPath(root), secret));
        return left;
    }

    /// <summary>
    /// The vault a sealed container belongs to: the one it stands in, or one open on this computer
    /// (in Explorer or in its own workspace) under the same key. Null for anything else.
    /// </summary>
    public static string? VaultFor(string containerPath)
    {
        try
        {
            var full = Path.GetFullPath(containerPath);
            if (!FileLocker.Inspect(full).IsSealed) return null;
            var root = Path.GetDirectoryName(Path.GetDirectoryName(full));
            if (root != null && string.Equals(ContainerPath(root), full, StringComparison.OrdinalIgnoreCase) && IsVault(root)) return root;

            var id = StoreWorkspace.IdOfContainer(full);
            return ExplorerMount.Leftovers().Where(r => r.VaultId == id && IsVault(r.VaultRoot)).Select(r => r.VaultRoot)
                .Concat(StoreWorkspace.All().Where(w => Path.GetFileName(w.Folder) == id && w.VaultIsThere()).Select(w => w.VaultRoot!))
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FilesLockException
                                     or ArgumentException or NotSupportedException) { return null; }
    }
}
