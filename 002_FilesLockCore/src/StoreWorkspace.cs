using System.Security.Cryptography;
using System.Text.Json;

namespace FilesLock.Core;

/// <summary>The working copies opened from one vault — its own folder, never the one the rest share.</summary>
/// <remarks>
/// Holding these in the folder the user chose to keep files in is where a plaintext copy ends up in
/// OneDrive or a replicated share while the vault looks safe. Each vault gets a workspace of its own
/// under the profile.
/// </remarks>
public sealed class StoreWorkspace
{
    readonly WorkspaceDocument _document;

    StoreWorkspace(string folder, WorkspaceDocument document)
    {
        Folder = folder;
        _document = document;
    }

    /// <summary>This workspace's own folder.</summary>
    public string Folder { get; }

    /// <summary>The folder for one vault, keyed by its key rather than its place so moving it keeps its contents.</summary>
    public static StoreWorkspace For(string root)
    {
        // Normalised so the stored root is always an absolute path, which VaultIsThere later hands
        // to FolderVault and IdOf.
        root = Path.GetFullPath(root);
        var folder = Path.Combine(BaseFolder, IdOf(root));
        var open = Load(folder) ?? new StoreWorkspace(folder, new WorkspaceDocument { VaultRoot = root, Items = [] });
        // A loaded document keeps its items but takes the root as given now, so a vault that was
        // moved is recorded at its new place.
        open._document.VaultRoot = root;
        return open;
    }

    /// <summary>The name of a vault's workspace, taken from the vault's public key.</summary>
    internal static string IdOf(string root) => IdOfContainer(FolderVault.ContainerPath(root));

    /// <summary>The same name, read from the vault's container.</summary>
    internal static string IdOfContainer(string containerPath)
        => Convert.ToHexString(SHA256.HashData(FileLocker.VaultPublicKey(containerPath)))[..16].ToLowerInvariant();

    /// <summary>The workspace kept in a folder, if there is one there.</summary>
    public static StoreWorkspace? At(string folder) => Load(folder);

    /// <summary>Where every vault's working copies live.</summary>
    internal static string BaseFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock", "Open");

    /// <summary>The vault this one was made from.</summary>
    public string? VaultRoot => _document.VaultRoot;

    /// <summary>Whether the vault this was made from is really there and is this one.</summary>
    /// <remarks>
    /// A different vault can sit at the same place the one this was made from last used, so the
    /// place alone proves nothing; the vault found there must also carry this workspace's name.
    /// </remarks>
    public bool VaultIsThere()
    {
        // Any failure reading the vault at the stored root means "not this vault" rather than an
        // error.
        try
        {
            return FolderVault.IsVault(VaultRoot!)
                && string.Equals(IdOf(VaultRoot!), Path.GetFileName(Folder), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                     or FilesLockException or ArgumentException) { return false; }
    }

    /// <summary>Every workspace that still holds working copies, whether or not its vault is there.</summary>
    /// <remarks>
    /// One that outlived its vault — deleted, moved or offline — still holds plaintext, so every
    /// workspace that has anything left in it is looked at.
    /// </remarks>
    public static IReadOnlyList<StoreWorkspace> All()
    {
        if (!Directory.Exists(BaseFolder)) return Array.Empty<StoreWorkspace>();
        // A folder whose session.json is missing, unreadable, corrupt or has an empty list is left
        // out, never thrown on.
        return Directory.EnumerateDirectories(BaseFolder).Select(Load)
            .Where(w => w is { HasOpenFiles: true })
            .Select(w => w!).ToList();
    }

    /// <summary>Where this workspace's working copies live.</summary>
    public string FilesFolder => Path.Combine(Folder, "files");

    /// <summary>The file a path in this vault is worked on as.</summary>
    public string WorkingFile(string vaultPath) => VaultStore.LocalPath(FilesFolder, vaultPath);

    /// <summary>The working copy of a file, made or refreshed as needed.</summary>
    /// <remarks>
    /// A copy that already exists has been opened before and may be open right now, so it is handed
    /// back exactly as it stands rather than replaced — the work that was being done there is not
    /// the vault's to discard.
    /// </remarks>
    public string OpenFile(StoreIndex index, StoreEntry entry, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var file = WorkingFile(entry.Path);
        // Matched case-insensitively, as Windows paths are, so "A.txt" and "a.txt" share one
        // entry.
        var existing = _document.Items.FirstOrDefault(i => string.Equals(i.VaultPath, entry.Path, StringComparison.OrdinalIgnoreCase));
        // Both must hold: an entry whose file was deleted outside the program is extracted again,
        // and so is a file on disk with no entry.
        if (existing != null && File.Exists(file)) return file;

        VaultStore.Extract(index, entry, file, progress, ct);
        // Size and time come from the file as written, not from the entry, so they describe the
        // copy on disk.
        var written = new FileInfo(file);
        // The old entry is replaced rather than added to, keeping one item per vault path.
        if (existing != null) _document.Items.Remove(existing);
        _document.Items.Add(new WorkingItem
        {
            VaultPath = entry.Path,
            Size = written.Length,
            ModifiedTicks = written.LastWriteTimeUtc.Ticks,
            Sha256 = entry.Sha256,
        });
        // Saved after every extraction, so a crash still leaves the copy on the list for All and
        // Discard to find.
        Save();
        return file;
    }

    /// <summary>Whether any working copy is still on the list.</summary>
    public bool HasOpenFiles => _document.Items.Count > 0;

    /// <summary>The working copies on the list.</summary>
    public IReadOnlyList<WorkingItem> Items => _document.Items;

    /// <summary>Writes every changed working copy back into the vault, then shreds them all.</summary>
    /// <remarks>
    /// With nothing changed the vault is not touched, so a drive that is not plugged in does not
    /// stop the copies going.
    /// </remarks>
    /// <returns>How many files were written back.</returns>
    public int LockBack(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var changed = _document.Items.Where(i => File.Exists(WorkingFile(i.VaultPath))
            && !VaultStore.Unchanged(WorkingFile(i.VaultPath), i.Size, i.ModifiedTicks, i.Sha256)).ToList();
        if (changed.Count > 0 && !VaultIsThere())
            throw new FilesLockException(
                "The drive this vault is on is not connected, so the changed files were kept on this computer. Plug it in, then lock it again.");
        // Refused before anything is written, rather than sealing a file still being saved.
        foreach (var item in changed)
        {
            try { using var _ = new FileStream(WorkingFile(item.VaultPath), FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException)
            {
                throw new FilesLockException(
                    $"'{Path.GetFileName(WorkingFile(item.VaultPath))}' is open in another program. Close it there, then lock the folder again.");
            }
        }

        var total = changed.Sum(WorkingSize);
        long done = 0;
        foreach (var item in changed)
        {
            var file = WorkingFile(item.VaultPath);
            var size = WorkingSize(item);
            VaultStore.Put(VaultRoot!, item.VaultPath, file, null, new ScaledProgress(progress!, done, size, total), ct);
            done += size;
            // Recorded as written at once, so a retry after a failure further on does not write it twice.
            var written = new FileInfo(file);
            string hash;
            using (var stream = written.OpenRead()) hash = Convert.ToHexString(SHA256.HashData(stream));
            _document.Items[_document.Items.IndexOf(item)] = new WorkingItem
            {
                VaultPath = item.VaultPath, Size = written.Length, ModifiedTicks = written.LastWriteTimeUtc.Ticks, Sha256 = hash,
            };
            Save();
        }

        Discard();
        var left = _document.Items.Count;
        if (left == 1)
            throw new FilesLockException("Locked again - but one of its files is still open in another program, so it could not be removed. Close it there, then lock it again.");
        if (left > 1)
            throw new FilesLockException($"Locked again - but {left} of its files are still open in another program, so they could not be removed. Close them there, then lock it again.");
        progress?.Report(1.0);
        return changed.Count;
    }

    /// <summary>Shreds every working copy and takes it off the list.</summary>
    /// <remarks>A copy that cannot be shredded stays on the list.</remarks>
    public void Discard()
    {
        // Iterates a snapshot because items are removed from the list inside the loop.
        foreach (var item in _document.Items.ToList())
        {
            var path = WorkingFile(item.VaultPath);
            try
            {
                // A copy already gone is just dropped from the list; one whose shredding throws
                // keeps its entry so a later Discard tries again.
                if (File.Exists(path)) SecureDelete.Shred(path, 1);
                _document.Items.Remove(item);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Only a fully emptied list removes the session file; otherwise the remaining entries are
        // written back.
        if (_document.Items.Count == 0) Forget();
        else Save();
    }

    void Save()
    {
        Directory.CreateDirectory(Folder);
        // Written to a temporary file and then moved over, because Load treats a half-written
        // session.json as no workspace, which would hide copies still to be shredded.
        var temp = SessionFile + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(_document, WorkspaceJson.Default.WorkspaceDocument));
        File.Move(temp, SessionFile, overwrite: true);
    }

    void Forget()
    {
        try
        {
            // The files folder goes only when no file remains anywhere under it; empty subfolders
            // alone do not keep it.
            if (Directory.Exists(FilesFolder) && !Directory.EnumerateFiles(FilesFolder, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(FilesFolder, true);
            if (File.Exists(SessionFile)) File.Delete(SessionFile);
            // The workspace folder is removed only once empty, so anything else left in it
            // survives.
            if (Directory.Exists(Folder) && !Directory.EnumerateFileSystemEntries(Folder).Any()) Directory.Delete(Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    string SessionFile => Path.Combine(Folder, "session.json");

    static StoreWorkspace? Load(string folder)
    {
        var file = Path.Combine(folder, "session.json");
        if (!File.Exists(file)) return null;
        try
        {
            // A file that deserialises to null counts the same as no file.
            var document = JsonSerializer.Deserialize(File.ReadAllBytes(file), WorkspaceJson.Default.WorkspaceDocument);
            return document == null ? null : new StoreWorkspace(folder, document);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The size of a working copy as it stands now, or 0 if it is gone.</summary>
    long WorkingSize(WorkingItem item)
        => File.Exists(WorkingFile(item.VaultPath)) ? new FileInfo(WorkingFile(item.VaultPath)).Length : 0;
}
