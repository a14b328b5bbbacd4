using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FilesLock.Core;

/// <summary>
/// A vault kept as a store: files added without the password, each sealed on its own, listed in
/// a sealed index and a journal of changes, and read only with the password.
/// </summary>
public static partial class VaultStore
{
    /// <summary>Whether a file still stands as it was recorded: same length, and the same write time or contents.</summary>
    public static bool Unchanged(string file, long size, long modifiedTicks, string? sha256)
    {
        var info = new FileInfo(file);
        if (!info.Exists || info.Length != size) return false;
        if (info.LastWriteTimeUtc.Ticks == modifiedTicks) return true;
        if (sha256 == null) return false;
        using var stream = info.OpenRead();
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The store's journal inside the vault's own folder: one sealed batch of changes a file, named by its sequence number.</summary>
    internal const string JournalName = "journal";

    /// <summary>The store's objects inside the vault's own folder: one sealed file for every version of a file it keeps.</summary>
    internal const string ObjectsName = "objects";

    /// <summary>Present in the vault's own folder from the moment the store is made until everything beside it has been moved in.</summary>
    internal const string CreatingName = "creating";

    const string PutOp = "put", MoveOp = "move", DeleteOp = "delete";

    /// <summary>
    /// Every sealed file has a key of its own, used once, so one fixed nonce base never repeats a
    /// nonce under a key.
    /// </summary>
    static readonly byte[] NonceBase = new byte[4];

    internal static string JournalPath(string root) => Path.Combine(FolderVault.MetaPath(root), JournalName);

    internal static string ObjectsPath(string root) => Path.Combine(FolderVault.MetaPath(root), ObjectsName);

    internal static string CreatingPath(string root) => Path.Combine(FolderVault.MetaPath(root), CreatingName);

    /// <summary>Whether a folder is a vault kept as a store.</summary>
    public static bool IsStore(string root) => FolderVault.IsVault(root) && Directory.Exists(ObjectsPath(root));

    /// <summary>Whether a store was made and its files are not all moved in yet.</summary>
    public static bool IsCreating(string root) => File.Exists(CreatingPath(root));

    /// <summary>A path inside the vault in its one stored form: '/' between the names, none of them empty.</summary>
    /// <remarks>Letter case is kept; the store compares paths without it.</remarks>
    public static string NormalisePath(string path)
    {
        var names = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        foreach (var name in names)
        {
            if (!IsFileName(name)) throw new FilesLockException("'" + name + "' is not a name a file can have.");
        }
        if (names.Length == 0) throw new FilesLockException("A file in a vault needs a name.");
        return string.Join('/', names);
    }

    /// <summary>Whether Windows takes this as the name of a file: not '.' or '..', no character it refuses, no device name.</summary>
    static bool IsFileName(string name)
    {
        if (name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ')) return false;
        if (name.Any(c => c < ' ' || "<>:\"|?*".Contains(c))) return false;
        // "con.txt" is refused as much as "con".
        var stem = name.Split('.')[0].TrimEnd().ToUpperInvariant();
        return stem is not ("CON" or "PRN" or "AUX" or "NUL")
            && !(stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9');
    }

    /// <summary>Where a path of the vault lands under a folder on disk.</summary>
    public static string LocalPath(string folder, string vaultPath)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var local = Path.GetFullPath(Path.Combine([full, .. NormalisePath(vaultPath).Split('/')]));
        if (!local.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new FilesLockException("'" + vaultPath + "' is not a name a file can have.");
        return local;
    }

    /// <summary>How many files, and how many bytes, still wait beside the store to be moved into it.</summary>
    public static (int Items, long Bytes) StillToLock(string root, string openerName)
    {
        var files = Waiting(root, openerName).Select(f => new FileInfo(f).Length).ToList();
        return (files.Count, files.Sum());
    }

    /// <summary>The files beside the store that belong in it: not the vault's own, not the opener, not a half-written file.</summary>
    static IEnumerable<string> Waiting(string root, string openerName)
    {
        var full = Path.GetFullPath(root);
        var meta = FolderVault.MetaPath(full) + Path.DirectorySeparatorChar;
        var opener = Path.Combine(full, openerName);
        return ArchiveFormat.EnumerateOwnFiles(full).Where(f =>
            !f.StartsWith(meta, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(f, opener, StringComparison.OrdinalIgnoreCase)
            && !FolderVault.IsOpener(f)
            && !f.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)
            && !f.EndsWith(".relock", StringComparison.OrdinalIgnoreCase)
            && !f.EndsWith(".flworking", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Moves everything still beside the store into it, one file at a time: each original is
    /// shredded only once its sealed copy has read back. Stopped, it carries on next time from
    /// where it stopped.
    /// </summary>
    public static void ContinueLocking(string root, string openerName, IProgress<double>? progress, CancellationToken ct)
    {
        var full = Path.GetFullPath(root);
        VaultGuard.WithWriteAccess(full, () =>
        {
            var files = Waiting(full, openerName).Select(f => (File: f, Length: new FileInfo(f).Length)).ToList();
            var total = files.Sum(f => f.Length);
            long done = 0;
            foreach (var (file, length) in files)
            {
                ct.ThrowIfCancellationRequested();
                PutUnguarded(full, Path.GetRelativePath(full, file), file, null, new ScaledProgress(progress!, done, length, total), ct);
                SecureDelete.Shred(file, 1);
                done += length;
            }
            // The folders the files came out of go once they are empty, deepest first; the vault's
            // own folder and a drive's system folders stay.
            var system = ArchiveFormat.IsDriveRoot(full) ? ArchiveFormat.DriveRootSystemFolders : [];
            foreach (var top in Directory.EnumerateDirectories(full).Where(d => !string.Equals(d, FolderVault.MetaPath(full), StringComparison.OrdinalIgnoreCase)
                         && !system.Contains(Path.GetFileName(d), StringComparer.OrdinalIgnoreCase)).ToList())
            {
                foreach (var folder in Directory.EnumerateDirectories(top, "*", SearchOption.AllDirectories).Append(top).OrderByDescending(d => d.Length).ToList())
                {
                    try { if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            File.Delete(CreatingPath(full));
            progress?.Report(1.0);
        });
    }

    /// <summary>
    /// Opens the store with its password or a backup code: the sealed index, brought up to date by
    /// every batch of the journal since. A batch that cannot be read is passed over and named in
    /// <see cref="StoreIndex.Problems"/>. No backup code is spent here.
    /// </summary>
    public static StoreIndex Open(string root, string secret)
    {
        if (!IsStore(root)) throw new FilesLockException("That folder is not a Files Lock vault.");
        if (IsCreating(root)) throw new FilesLockException("That vault is still being locked. Finish locking it first.");
        var (scalar, body) = FileLocker.OpenVaultKey(FolderVault.ContainerPath(root), secret);
        try
        {
            StoreIndexDocument snapshot;
            try { snapshot = JsonSerializer.Deserialize(body, StoreJson.Default.StoreIndexDocument)!; }
            finally { CryptographicOperations.ZeroMemory(body); }
            var entries = new Dictionary<string, StoreEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var op in snapshot.Entries) ApplyOp(entries, op);
            var problems = new List<string>();
            var last = snapshot.UpTo;
            foreach (var (sequence, ops) in Batches(root, scalar, snapshot.UpTo, problems))
            {
                foreach (var op in ops) ApplyOp(entries, op);
                last = sequence;
            }
            return new StoreIndex(Path.GetFullPath(root), scalar, entries, last, problems);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(scalar);
            throw;
        }
    }

    /// <summary>
    /// Adds a file to the vault, or a new version of one, without the password. It counts only
    /// once its sealed copy has read back as it was written; the caller removes the original after.
    /// </summary>
    public static void Put(string root, string vaultPath, string sourceFile, StoreIndex? index, IProgress<double>? progress, CancellationToken ct)
        => VaultGuard.WithWriteAccess(root, () => PutUnguarded(root, vaultPath, sourceFile, index, progress, ct));

    static void PutUnguarded(string root, string vaultPath, string sourceFile, StoreIndex? index, IProgress<double>? progress, CancellationToken ct)
    {
        var path = NormalisePath(vaultPath);
        var publicKey = FileLocker.VaultPublicKey(FolderVault.ContainerPath(root));
        // The object's random id is also its name, so an object moved to another name no longer opens.
        var id = RandomNumberGenerator.GetBytes(16);
        var objectId = Convert.ToHexString(id).ToLowerInvariant();
        var target = Path.Combine(ObjectsPath(root), objectId);
        var modified = File.GetLastWriteTimeUtc(sourceFile).Ticks;
        long length;
        byte[] digest;
        using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read, FileLocker.DefaultChunkSize))
        {
            length = source.Length;
            digest = WriteSealed(target, publicKey, id, source, length, progress, ct);
        }
        Record(root, index, [new StoreOp
        {
            Op = PutOp, Path = path, ObjectId = objectId, Size = length, ModifiedTicks = modified, Sha256 = Convert.ToHexString(digest),
        }]);
    }

    /// <summary>Saves a file of the vault out to disk, checked against its recorded digest, with its recorded time.</summary>
    public static void Extract(StoreIndex index, StoreEntry entry, string destination, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var partial = destination + ".partial";
        try
        {
            using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, FileLocker.DefaultChunkSize))
                ReadObject(index, entry, output, progress, ct);
            File.Move(partial, destination, overwrite: true);
            File.SetLastWriteTimeUtc(destination, entry.ModifiedUtc);
        }
        catch
        {
            // What was written so far is readable, so it is shredded rather than left behind.
            try { if (File.Exists(partial)) SecureDelete.Shred(partial, 1); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Decrypts a file of the vault into a stream; the digest is checked once the whole file has gone out.</summary>
    public static void Decrypt(StoreIndex index, StoreEntry entry, Stream output) => ReadObject(index, entry, output, null, default);

    static void ReadObject(StoreIndex index, StoreEntry entry, Stream output, IProgress<double>? progress, CancellationToken ct)
    {
        var digest = ReadSealed(Path.Combine(ObjectsPath(index.Root), entry.ObjectId), index.PrivateScalar,
            Convert.FromHexString(entry.ObjectId), output, progress, ct);
        if (!string.Equals(Convert.ToHexString(digest), entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new CorruptContainerException("The recovered data does not match its recorded digest.");
    }

    /// <summary>Takes files, or whole folders, out of the vault. Their sealed copies stay until the store is compacted.</summary>
    public static void Delete(string root, IReadOnlyList<string> paths, StoreIndex? index = null)
    {
        var ops = paths.Select(p => new StoreOp { Op = DeleteOp, Path = NormalisePath(p) }).ToList();
        VaultGuard.WithWriteAccess(root, () => Record(root, index, ops));
    }

    /// <summary>Renames a file or a whole folder of the vault.</summary>
    public static void Move(string root, string from, string to, StoreIndex? index = null)
    {
        var op = new StoreOp { Op = MoveOp, Path = NormalisePath(from), To = NormalisePath(to) };
        VaultGuard.WithWriteAccess(root, () => Record(root, index, [op]));
    }

    /// <summary>How many batches the journal holds.</summary>
    public static int JournalLength(string root) => Journals(root).Count();

    /// <summary>
    /// Writes the whole index into the vault's container and drops the journal it now holds and
    /// every sealed copy nothing refers to. The newest batch stays, so sequence numbers never
    /// fall back below the index's.
    /// </summary>
    public static void Compact(StoreIndex index)
    {
        var root = index.Root;
        VaultGuard.WithWriteAccess(root, () =>
        {
            CatchUp(index);
            var document = new StoreIndexDocument
            {
                UpTo = index.LastSequence,
                Entries = index.Entries.Select(e => new StoreOp
                {
                    Op = PutOp, Path = e.Path, ObjectId = e.ObjectId, Size = e.Size, ModifiedTicks = e.ModifiedUtc.Ticks, Sha256 = e.Sha256,
                }).ToList(),
            };
            var body = JsonSerializer.SerializeToUtf8Bytes(document, StoreJson.Default.StoreIndexDocument);
            try
            {
                using var source = new MemoryStream(body);
                FileLocker.ResealVault(FolderVault.ContainerPath(root), source, body.Length, ContentKind.Bundle, document.Entries.Count, null);
            }
            finally { CryptographicOperations.ZeroMemory(body); }

            var journals = Journals(root).ToList();
            foreach (var (sequence, file) in journals.SkipLast(1).Where(j => j.Sequence <= document.UpTo))
                File.Delete(file);
            var referenced = index.Entries.Select(e => e.ObjectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(ObjectsPath(root)).Where(f => !referenced.Contains(Path.GetFileName(f))).ToList())
                File.Delete(file);
        });
    }

    /// <summary>Replays one operation of the index or the journal onto the entries.</summary>
    /// <remarks>A move or a delete acts on the path itself and on everything under it as a folder.</remarks>
    internal static void ApplyOp(Dictionary<string, StoreEntry> entries, StoreOp op)
    {
        switch (op.Op)
        {
            case PutOp:
                entries[op.Path] = new StoreEntry(op.Path, op.ObjectId!, op.Size, new DateTime(op.ModifiedTicks, DateTimeKind.Utc), op.Sha256!);
                break;
            case MoveOp:
                foreach (var (path, entry) in Under(entries, op.Path))
                {
                    entries.Remove(path);
                    var to = op.To + path[op.Path.Length..];
                    entries[to] = entry with { Path = to };
                }
                break;
            case DeleteOp:
                foreach (var (path, _) in Under(entries, op.Path)) entries.Remove(path);
                break;
        }
    }

    static List<KeyValuePair<string, StoreEntry>> Under(Dictionary<string, StoreEntry> entries, string path)
        => entries.Where(e => string.Equals(e.Key, path, StringComparison.OrdinalIgnoreCase)
                              || e.Key.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToList();

    // ---- the journal -------------------------------------------------------

    /// <summary>The journal's batches, oldest first; anything else in its folder, a half-written batch among them, is not one.</summary>
    static IEnumerable<(long Sequence, string File)> Journals(string root)
        => Directory.EnumerateFiles(JournalPath(root))
            .Select(f => (Ok: long.TryParse(Path.GetFileName(f), NumberStyles.None, CultureInfo.InvariantCulture, out var s), Sequence: s, File: f))
            .Where(j => j.Ok).Select(j => (j.Sequence, j.File)).OrderBy(j => j.Sequence);

    /// <summary>A batch's id comes from its number, so a batch renamed to another number no longer opens.</summary>
    static byte[] JournalId(long sequence) => SHA256.HashData(Encoding.UTF8.GetBytes("flock-journal-" + sequence))[..16];

    /// <summary>Appends one batch to the journal, numbered after the newest there; then brings the index, if any, up to date.</summary>
    /// <remarks>Runs inside the caller's write access.</remarks>
    static void Record(string root, StoreIndex? index, List<StoreOp> ops)
    {
        var sequence = Journals(root).Select(j => j.Sequence).DefaultIfEmpty(0).Max() + 1;
        var body = JsonSerializer.SerializeToUtf8Bytes(new StoreJournal { Sequence = sequence, Ops = ops }, StoreJson.Default.StoreJournal);
        try
        {
            using var source = new MemoryStream(body);
            WriteSealed(Path.Combine(JournalPath(root), sequence.ToString(CultureInfo.InvariantCulture)),
                FileLocker.VaultPublicKey(FolderVault.ContainerPath(root)), JournalId(sequence), source, body.Length, null, default);
        }
        finally { CryptographicOperations.ZeroMemory(body); }
        if (index != null) CatchUp(index);
    }

    /// <summary>
    /// Applies every batch the index has not seen yet - its own and those written without it, by
    /// another window or with no index at all - so it never passes over one.
    /// </summary>
    static void CatchUp(StoreIndex index)
    {
        foreach (var (sequence, ops) in Batches(index.Root, index.PrivateScalar, index.LastSequence, null))
            index.Apply(ops, sequence);
    }

    /// <summary>The batches after <paramref name="after"/>, oldest first; one that cannot be read, or names another number inside, is passed over and named in <paramref name="problems"/>.</summary>
    static IEnumerable<(long Sequence, List<StoreOp> Ops)> Batches(string root, byte[] scalar, long after, List<string>? problems)
    {
        foreach (var (sequence, file) in Journals(root).Where(j => j.Sequence > after).ToList())
        {
            StoreJournal? batch = null;
            try
            {
                using var plain = new MemoryStream();
                ReadSealed(file, scalar, JournalId(sequence), plain, null, default);
                batch = JsonSerializer.Deserialize(plain.ToArray(), StoreJson.Default.StoreJournal);
            }
            catch (Exception ex) when (ex is IOException or JsonException or FilesLockException or CryptographicException
                                         or ArgumentException or OverflowException) { }
            if (batch == null || batch.Sequence != sequence)
            {
                problems?.Add(Path.GetFileName(file));
                continue;
            }
            yield return (sequence, batch.Ops);
        }
    }

    // ---- sealed files ------------------------------------------------------

    /// <summary>
    /// Seals a stream into a file under a fresh key wrapped to the vault's public key:
    /// [int32 seal length][seal JSON][int64 length][chunks]. Written beside its name first and
    /// read back under the key before it takes that name. Returns the SHA-256 of what was sealed.
    /// </summary>
    static byte[] WriteSealed(string path, byte[] publicKey, byte[] id, Stream source, long length, IProgress<double>? progress, CancellationToken ct)
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var partial = path + ".partial";
        try
        {
            var seal = JsonSerializer.SerializeToUtf8Bytes(VaultSeal.Wrap(publicKey, key, id), StoreJson.Default.SealRecord);
            var head = new byte[12 + seal.Length];
            BinaryPrimitives.WriteInt32LittleEndian(head, seal.Length);
            seal.CopyTo(head, 4);
            BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(4 + seal.Length), length);
            byte[] digest;
            using (var dest = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, FileLocker.DefaultChunkSize))
            {
                dest.Write(head);
                digest = FileLocker.EncryptBody(source, dest, key, id, NonceBase, FileLocker.DefaultChunkSize, length, progress, ct);
                dest.Flush(true);
            }
            byte[] back;
            using (var written = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, FileLocker.DefaultChunkSize))
            {
                written.Position = head.Length;
                try { back = FileLocker.DecryptChunks(written, Stream.Null, key, id, NonceBase, FileLocker.DefaultChunkSize, length, null, ct); }
                catch (CorruptContainerException) { back = []; }
            }
            if (!CryptographicOperations.FixedTimeEquals(back, digest))
                throw new FilesLockException("A file of the vault did not read back as it was written - the drive may be failing.");
            File.Move(partial, path);
            return digest;
        }
        catch
        {
            try { if (File.Exists(partial)) File.Delete(partial); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Opens a sealed file with the vault's private scalar into a stream; returns the SHA-256 of what came out.</summary>
    static byte[] ReadSealed(string path, byte[] scalar, byte[] id, Stream output, IProgress<double>? progress, CancellationToken ct)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileLocker.DefaultChunkSize);
        var number = new byte[8];
        source.ReadExactly(number, 0, 4);
        var sealLength = BinaryPrimitives.ReadInt32LittleEndian(number);
        if (sealLength <= 0 || sealLength > source.Length)
            throw new CorruptContainerException("The container header is malformed.");
        var sealBytes = new byte[sealLength];
        source.ReadExactly(sealBytes);
        SealRecord seal;
        try
        {
            seal = JsonSerializer.Deserialize(sealBytes, StoreJson.Default.SealRecord)
                   ?? throw new CorruptContainerException("The container header is empty.");
        }
        catch (JsonException ex)
        {
            throw new CorruptContainerException("The container header could not be parsed.", ex);
        }
        source.ReadExactly(number);
        var key = VaultSeal.Unwrap(seal, scalar, id);
        try
        {
            return FileLocker.DecryptChunks(source, output, key, id, NonceBase, FileLocker.DefaultChunkSize,
                BinaryPrimitives.ReadInt64LittleEndian(number), progress, ct);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
