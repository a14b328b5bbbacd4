using System.IO;

namespace FilesLock.Core;

/// <summary>
/// Closes and discards the things this product has open - the one place that knows how a
/// vault, a single sealed file, or an elevated folder is taken off disk safely.
/// </summary>
public static class OpenItemActions
{
    /// <summary>
    /// Puts <paramref name="item"/> back in its container and removes its working copy.
    /// <br/>
    /// A vault is closed with its progress written to <paramref name="openerName"/> next to it.
    /// A single file or an elevated folder is re-locked with the given password or one of
    /// its backup codes and the copy is shredded.
    /// <br/>
    /// Returns the backup code that was spent closing it, or <see langword="null"/> when
    /// nothing was spent: a vault never consumes a code, and nothing is spent without a
    /// password or code.
    /// </summary>
    public static int? Lock(
        OpenItem item,
        string secret,
        string openerName,
        IProgress<double> progress = null)
    {
        // A vault and a stray copy return or throw before any password or seal handling, so a
        // vault never reaches the code that spends a backup code.
        switch (item.Kind)
        {
            case OpenItemKind.Vault:
                FolderVault.Close(item.VaultRoot, openerName, progress);
                return null;

            case OpenItemKind.StrayVaultCopy:
                throw new FilesLockException(
                    "This is a second open copy of a vault. Its changes are not in the vault, "
                    + "so it can only be thrown away.");
        }

        // Every kind other than Vault, StrayVaultCopy and Folder is handled as a single file.
        var isFolder = item.Kind == OpenItemKind.Folder;
        // A sealed item is resealed without the secret, so the secret is not checked on this path.
        if (item.IsSealed)
        {
            if (isFolder)
            {
                // The folder is packed into one archive stream, and its entry count is stored
                // alongside it.
                var entries = ArchiveFormat.FromFolder(item.WorkingPath);
                using var archive = new ArchiveReadStream(entries);
                FileLocker.ResealVault(item.ContainerPath, archive, archive.Length,
                    ContentKind.Bundle, entries.Count, progress);
            }
            else
            {
                using var payload = new FileStream(item.WorkingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                FileLocker.ResealVault(item.ContainerPath, payload, payload.Length,
                    ContentKind.File, 0, progress);
            }
        }
        else
        {
            // Checked before anything is written, so a missing secret leaves both the container
            // and the working copy untouched.
            if (string.IsNullOrEmpty(secret))
            {
                throw new FilesLockException(
                    "This one needs its password, or one of its backup codes, to be locked again.");
            }
            if (isFolder)
            {
                FileLocker.RelockFolderPreservingProtectors(
                    item.ContainerPath, secret, item.WorkingPath, progress);
            }
            else
            {
                FileLocker.RelockFilePreservingProtectors(
                    item.ContainerPath, secret, item.WorkingPath, progress);
            }
        }

        // The copy is destroyed only after the relock returns, so a failed relock throws first and
        // the working copy, with its changes, survives.
        DestroyCopy(item);
        // A code is spent only after the item is relocked and its copy destroyed. If either step
        // throws, nothing is spent.
        return string.IsNullOrEmpty(secret)
            ? null
            : FileLocker.SpendBackupCode(item.ContainerPath, secret);
    }

    /// <summary>
    /// Throws away whatever changes <paramref name="item"/> has, without putting anything
    /// back: the container is left exactly as it was before the copy was opened.
    /// </summary>
    public static void Discard(OpenItem item)
    {
        if (item.Kind == OpenItemKind.Vault)
        {
            throw new FilesLockException(
                "A vault is closed, not thrown away.");
        }
        DestroyCopy(item);
    }

    private static void DestroyCopy(OpenItem item)
    {
        if (Directory.Exists(item.WorkingPath))
        {
            // Each file is overwritten before the folder is removed, because Directory.Delete
            // alone would only unlink the plaintext.
            foreach (var file in Directory.EnumerateFiles(item.WorkingPath, "*", SearchOption.AllDirectories))
            {
                SecureDelete.Shred(file);
            }
            Directory.Delete(item.WorkingPath, recursive: true);
        }
        else if (File.Exists(item.WorkingPath))
        {
            SecureDelete.Shred(item.WorkingPath);
        }

        // The marker goes last. Its attributes are reset because File.Delete refuses a read-only
        // file.
        if (item.MarkerPath is not null && File.Exists(item.MarkerPath))
        {
            File.SetAttributes(item.MarkerPath, FileAttributes.Normal);
            File.Delete(item.MarkerPath);
        }
    }
}
