using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace FilesLock.Core;

/// <summary>
/// Locks and unlocks a file, a folder or several files into a single
/// container file (AES-256-GCM, chunked).
///
/// The original is kept intact: this reads the source and writes the
/// container as a separate file.
/// </summary>
public static class FileLocker
{
    /// <summary>
    /// Written both into prefix byte 5 and into the header JSON. The reader refuses any other
    /// prefix value.
    /// </summary>
    public const int FormatVersion = 1;
    public const string CipherName = "AES-256-GCM";

    /// <summary>1 MiB per encrypted chunk.</summary>
    public const int DefaultChunkSize = 1024 * 1024;

    /// <summary>Reserved header region, rewritten in place when the
    /// protectors change.</summary>
    private const int DefaultHeaderRegion = 16 * 1024;

    /// <summary>One backup code per recovery path. Each is a real protector in
    /// the container, so more is just more entries in the header.</summary>
    public const int MaxBackupCodes = 12;
    public const int RecommendedMinimumBackupCodes = 2;
    public const int DefaultBackupCodes = 8;

    private const int TagSize = 16;
    private const int NonceSize = 12;
    private const int NonceBaseSize = 4;
    private const int ContainerIdSize = 16;
    /// <summary>
    /// 14 = 5 magic bytes + 1 version byte + 4-byte region size + 4-byte JSON length.
    /// </summary>
    private const int FixedPrefixSize = 14;

    public const string Extension = ".flock";

    public static LockResult LockFile(
        string inputPath,
        string? outputPath = null,
        string password = "",
        int backupCodeCount = DefaultBackupCodes,
        bool shredOriginal = false,
        bool overwrite = false,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(inputPath))
        {
            throw new FileNotFoundException("File to lock was not found.", inputPath);
        }

        outputPath ??= inputPath + Extension;
        // Full paths are compared so a relative and an absolute spelling of the same file are both
        // caught.
        if (Path.GetFullPath(outputPath) == Path.GetFullPath(inputPath))
        {
            throw new ArgumentException("The container cannot overwrite the file being locked.", nameof(outputPath));
        }

        var info = new FileInfo(inputPath);
        LockResult result;

        using (var source = new FileStream(
                   inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.SequentialScan))
        {
            result = LockCore(source, info.Length, Path.GetFileName(inputPath),
                              ContentKind.File, 0,
                              outputPath, password, backupCodeCount, overwrite,
                              progress, cancellationToken);
        }

        if (shredOriginal)
        {
            // Shred only once the container is known to open. Doing it first
            // would turn a failed write into data loss.
            VerifyContainerOpens(outputPath, password, cancellationToken);
            SecureDelete.Shred(inputPath);
        }

        return result;
    }

    /// <summary>
    /// Locks a whole folder into one container. The container is single-stream
    /// by design, so the folder travels as one archive stream of its index
    /// plus the raw bytes of every file back to back, and comes back out as
    /// the folder.
    /// </summary>
    public static LockResult LockFolder(
        string folderPath,
        string? outputPath = null,
        string password = "",
        int backupCodeCount = DefaultBackupCodes,
        bool shredOriginal = false,
        bool overwrite = false,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        Leftovers.RefuseIfOpenInside(folderPath);
        // This runs before FromFolder so the index is built from the folder as it stands
        // afterwards.
        Leftovers.Clear(folderPath);

        var entries = ArchiveFormat.FromFolder(folderPath);
        if (entries.Count == 0)
        {
            throw new FilesLockException("That folder has no files in it.");
        }

        // Trimming separators means "C:\docs\" yields "C:\docs.flock" and a non-empty display name
        // rather than "C:\docs\.flock".
        var fullRoot = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        outputPath ??= fullRoot + Extension;

        LockResult result;
        using (var source = new ArchiveReadStream(entries))
        {
            result = LockCore(
                source, source.Length, Path.GetFileName(fullRoot), ContentKind.Bundle, entries.Count,
                outputPath, password, backupCodeCount, overwrite, progress, cancellationToken);
        }

        if (shredOriginal)
        {
            // The container must open before any file is shredded.
            VerifyContainerOpens(outputPath, password, cancellationToken);
            foreach (var entry in entries)
            {
                SecureDelete.Shred(entry.SourcePath);
            }

            try
            {
                // Files are already shredded by now, so a folder that cannot be removed is left in
                // place rather than failing the lock.
                Directory.Delete(fullRoot, recursive: true);
            }
            catch (IOException)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// Locks several files into one container. They are packed together in
    /// the order given, so the opener can map each piece of ciphertext back
    /// to the file it came from rather than getting one anonymous block.
    /// </summary>
    public static LockResult LockFiles(
        IEnumerable<string> inputPaths,
        string outputPath,
        string bundleName = "Locked files",
        string password = "",
        int backupCodeCount = DefaultBackupCodes,
        bool shredOriginal = false,
        bool overwrite = false,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var entries = ArchiveFormat.FromFiles(inputPaths);
        if (entries.Count == 0)
        {
            throw new FilesLockException("No files were given to lock.");
        }

        LockResult result;
        using (var source = new ArchiveReadStream(entries))
        {
            result = LockCore(source, source.Length, bundleName,
                              ContentKind.Bundle, entries.Count,
                              outputPath, password, backupCodeCount, overwrite,
                              progress, cancellationToken);
        }

        if (shredOriginal)
        {
            VerifyContainerOpens(outputPath, password, cancellationToken);
            foreach (var entry in entries)
            {
                SecureDelete.Shred(entry.SourcePath);
            }
        }

        return result;
    }

    private static LockResult LockCore(
        Stream source,
        long totalLength,
        string displayName,
        ContentKind kind,
        int entryCount,
        string outputPath,
        string password,
        int backupCodeCount,
        bool overwrite,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        bool sealedForVault = false)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentException("A password is required.", nameof(password));
        }
        // Zero codes is accepted when locking; the regenerate and reset paths require at least
        // one.
        if (backupCodeCount is < 0 or > MaxBackupCodes)
        {
            throw new ArgumentOutOfRangeException(nameof(backupCodeCount), $"Between 0 and {MaxBackupCodes} backup codes.");
        }

        if (File.Exists(outputPath) && !overwrite)
        {
            throw new IOException($"'{outputPath}' already exists. Pass overwrite to replace it.");
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 32 bytes for AES-256. The 16-byte id matches the fixed id slot in ChunkAad, and the
        // 4-byte base matches the prefix in ChunkNonce.
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var containerId = RandomNumberGenerator.GetBytes(ContainerIdSize);
        var nonceBase = RandomNumberGenerator.GetBytes(NonceBaseSize);

        // In a sealed container the protectors do not hold the file key
        // itself: they hold the seal's key, and the file key is carried in
        // the seal.
        var (sealPublic, sealPrivate) = sealedForVault
            ? VaultSeal.NewKeyPair()
            : (Array.Empty<byte>(), Array.Empty<byte>());

        // The protectors wrap this key. In a sealed container it is the seal's public half, not
        // the key the body is encrypted under. The metadata and body always use fileKey.
        var protectedKey = sealedForVault ? sealPublic : fileKey;

        var codes = backupCodeCount == 0
            ? (IReadOnlyList<string>)Array.Empty<string>()
            : RecoveryCode.GenerateMany(backupCodeCount);

        // The output name appears only after the whole container is written and flushed. A failed
        // write leaves at most the .partial file, which is removed below.
        var temporary = outputPath + ".partial";
        try
        {
            using (var dest = new FileStream(
                       temporary, FileMode.Create, FileAccess.ReadWrite, FileShare.None, DefaultChunkSize))
            {
                // Reserve the header region, then stream the body, then
                // rewrite the header at offset 0 where now the real tags
                // (chunk count, nonces, protectors) are known.
                dest.Write(new byte[FixedPrefixSize + DefaultHeaderRegion]);

                var digest = EncryptBody(source, dest, fileKey, containerId, nonceBase,
                                         DefaultChunkSize, totalLength, progress, cancellationToken);

                var meta = new MetadataPayload
                {
                    OriginalName = displayName,
                    OriginalSize = totalLength,
                    Sha256 = digest,
                    LockedUtc = DateTimeOffset.UtcNow,
                    Kind = kind,
                    EntryCount = entryCount,
                };

                var protectors = new List<ProtectorRecord>
                {
                    CreateProtector(ProtectorKind.Password, password, protectedKey, containerId, "Password")
                };

                for (var i = 0; i < codes.Count; i++)
                {
                    protectors.Add(CreateProtector(
                        ProtectorKind.RecoveryCode, codes[i], protectedKey, containerId,
                        $"Backup code {i + 1}"));
                }

                var header = new ContainerHeader
                {
                    Version = FormatVersion,
                    Cipher = CipherName,
                    ContainerId = containerId,
                    ChunkSize = DefaultChunkSize,
                    NonceBase = nonceBase,
                    Meta = SealMetadata(meta, fileKey, containerId),
                    Protectors = protectors,
                    Seal = sealedForVault ? VaultSeal.Wrap(sealPrivate, fileKey, containerId) : null,
                };

                dest.Position = 0;
                WriteHeaderRegion(dest, header, DefaultHeaderRegion);
                dest.Flush(true);
            }

            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            File.Move(temporary, outputPath);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
        finally
        {
            // The key is cleared on success too; only the codes leave this method.
            CryptographicOperations.ZeroMemory(fileKey);
        }

        return new LockResult(outputPath, codes);
    }


    /// <summary>
    /// Rebuilds a folder container around a freshly written body, keeping every
    /// way of opening it. Used by the vault, which changes the contents a page
    /// at a time.
    ///
    /// The file key and the container id stay the same, so every existing
    /// password and backup code still opens it; only the body and the
    /// metadata are rewritten. The file key is opened with
    /// <paramref name="secret"/>.
    /// </summary>
    internal static void RelockFolderPreservingProtectors(
        string containerPath, string secret, string workingFolder,
        IProgress<double>? progress = null)
    {
        RelockFolderPreservingProtectors(
            containerPath, secret, ArchiveFormat.FromFolder(workingFolder), progress);
    }

    /// <summary>
    /// As above, but rebuilds around an explicit archive index.
    /// </summary>
    internal static void RelockFolderPreservingProtectors(
        string containerPath, string secret, List<ArchiveEntry> entries,
        IProgress<double>? progress = null)
    {
        using var source = new ArchiveReadStream(entries);
        RelockPreservingProtectors(containerPath, secret, source, source.Length,
                                   ContentKind.Bundle, entries.Count, progress);
    }


    /// <summary>
    /// Rebuilds a file container around a freshly written body, keeping every
    /// way of opening it - used where the body is not a folder.
    /// </summary>
    internal static void RelockFilePreservingProtectors(
        string containerPath, string secret, string workingFile,
        IProgress<double>? progress = null)
    {
        using var source = new FileStream(
            workingFile, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize);

        RelockPreservingProtectors(containerPath, secret, source, source.Length,
                                   ContentKind.File, 0, progress);
    }


    /// <summary>
    /// Locks a vault: a folder container whose file key is carried in a seal
    /// rather than held by the protectors directly.
    /// </summary>
    internal static LockResult LockFolderSealed(
        List<ArchiveEntry> entries, string displayName, string outputPath,
        string password, int backupCodeCount, IProgress<double>? progress)
    {
        using var source = new ArchiveReadStream(entries);
        return LockCore(source, source.Length, displayName, ContentKind.Bundle, entries.Count,
                        outputPath, password, backupCodeCount, overwrite: true, progress,
                        CancellationToken.None, sealedForVault: true);
    }

    /// <summary>
    /// Writes a sealed vault container from a body stream that already exists.
    /// </summary>
    internal static LockResult LockSealedBody(Stream source, long length, string displayName,
                                              int entryCount, string outputPath,
                                              string password, int backupCodeCount)
    {
        return LockCore(source, length, displayName, ContentKind.Bundle, entryCount,
                        outputPath, password, backupCodeCount, overwrite: true,
                        progress: null, CancellationToken.None, sealedForVault: true);
    }

    /// <summary>
    /// The public half of a vault's seal, read from the header without a secret.
    /// </summary>
    internal static byte[] VaultPublicKey(string containerPath)
    {
        // A container without a seal is not a vault, so there is no public half to return.
        return LoadHeader(containerPath).Seal?.PublicKey
               ?? throw new FilesLockException("That container is not a vault, so it cannot be closed without its password.");
    }

    /// <summary>
    /// Opens a vault with its password and hands back the key its protectors
    /// hold, together with the vault's decrypted contents. The contents are
    /// checked against their recorded digest first.
    /// </summary>
    internal static (byte[] ContainerKey, byte[] Pages) OpenVaultKey(string containerPath, string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("A password or backup code is required.", nameof(secret));
        }

        using var container = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var (header, bodyStart) = ReadHeaderRegion(container);

        if (header.Seal is null)
        {
            throw new FilesLockException("That container is not a vault, so it cannot be closed without its password.");
        }

        var fileKey = UnwrapFileKey(header, secret).FileKey;
        byte[]? pages = null;

        try
        {
            pages = VaultSeal.Unwrap(header.Seal, fileKey, header.ContainerId);
            var meta = OpenMetadata(header, pages);

            // The whole body is decrypted into memory here, so its declared size is capped at 1
            // GiB (1,073,741,824 bytes).
            if (meta.OriginalSize > 1024L * 1024 * 1024)
            {
                throw new CorruptContainerException(
                    "This vault's index declares an implausible size.");
            }

            // The body is read under the key the seal holds.
            container.Position = bodyStart;
            using var probe = new MemoryStream();
            var digest = DecryptBody(
                container, probe, pages, header, meta.OriginalSize, null, CancellationToken.None);
            VerifyDigest(digest, meta);
            // The caller owns the returned key and must clear it. The page bytes are a separate
            // copy, so clearing pages below does not affect them.
            return (fileKey, probe.ToArray());
        }
        catch
        {
            // The key is cleared only on failure; on success it is handed to the caller.
            CryptographicOperations.ZeroMemory(fileKey);
            throw;
        }
        finally
        {
            if (pages is not null)
            {
                CryptographicOperations.ZeroMemory(pages);
            }
        }
    }


    /// <summary>
    /// Rebuilds a vault's container around new contents under a fresh file
    /// key. The passwords and codes are left exactly as they were; the new
    /// file key is sealed to the vault's public key, and the result is read
    /// back before it replaces the vault.
    /// </summary>
    internal static void ResealVault(
        string containerPath,
        Stream source,
        long sourceLength,
        ContentKind kind,
        int entryCount,
        IProgress<double>? progress)
    {
        var header = LoadHeader(containerPath);
        if (header.Seal is null)
        {
            throw new FilesLockException("That container is not a vault, so it cannot be closed without its password.");
        }

        // A vault reseal gets both a new body key and a new nonce base. The protectors are
        // untouched because they hold the seal key, not this one.
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var nonceBase = RandomNumberGenerator.GetBytes(NonceBaseSize);

        var temp = containerPath + ".relock";
        try
        {
            var displayName = Path.GetFileName(Path.GetFullPath(containerPath));
            if (displayName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
            {
                displayName = displayName[..^Extension.Length];
            }

            using (var dest = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, DefaultChunkSize))
            {
                dest.Write(new byte[FixedPrefixSize + DefaultHeaderRegion]);

                var digest = EncryptBody(source, dest, fileKey, header.ContainerId, nonceBase, DefaultChunkSize, sourceLength, progress, CancellationToken.None);

                var meta = new MetadataPayload
                {
                    OriginalName = displayName,
                    OriginalSize = sourceLength,
                    Sha256 = digest,
                    LockedUtc = DateTimeOffset.UtcNow,
                    Kind = kind,
                    EntryCount = entryCount,
                };

                var rebuilt = new ContainerHeader
                {
                    Version = FormatVersion,
                    Cipher = CipherName,
                    ContainerId = header.ContainerId,
                    ChunkSize = DefaultChunkSize,
                    NonceBase = nonceBase,
                    Meta = SealMetadata(meta, fileKey, header.ContainerId),
                    Protectors = header.Protectors,
                    Seal = VaultSeal.Wrap(header.Seal.PublicKey, fileKey, header.ContainerId),
                };

                dest.Position = 0;
                WriteHeaderRegion(dest, rebuilt, DefaultHeaderRegion);
                dest.Flush(true);
            }

            // The new file replaces the vault only after its body reads back under the new key.
            VerifyBodyUnderKey(temp, fileKey);
            File.Move(temp, containerPath, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>Reads a freshly written container back under its file key and
    /// checks the body against the recorded digest.</summary>
    private static void VerifyBodyUnderKey(string containerPath, byte[] fileKey)
    {
        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.SequentialScan);

        var (header, bodyStart) = ReadHeaderRegion(source);
        var meta = OpenMetadata(header, fileKey);
        source.Position = bodyStart;
        // The metadata was sealed with the new key, so opening it here also proves the key matches
        // the header.
        var digest = DecryptBody(source, Stream.Null, fileKey, header, meta.OriginalSize, null, CancellationToken.None);

        if (!CryptographicOperations.FixedTimeEquals(digest, meta.Sha256))
        {
            throw new CorruptContainerException("The vault did not read back correctly after sealing.");
        }
    }


    /// <summary>
    /// The container id and the protector records are carried over unchanged. Wrap AADs and
    /// selectors both include the id, so keeping it is what lets every existing password and code
    /// still unwrap.
    /// </summary>
    private static void RelockPreservingProtectors(
           string containerPath, string secret, Stream source,
           long sourceLength, ContentKind kind, int entryCount,
           IProgress<double>? progress)
    {
        // A self-opening file carries its opener in front of the container,
        // so the rebuilt container is written behind an opener again.
        var offset = ContainerOffset(containerPath);
        // Only a wrapped file gets an opener. A fresh opener is preferred; otherwise the old
        // prefix bytes are copied over.
        var opener = offset > 0 && SelfExtracting.FreshOpener is { } fresh && File.Exists(fresh)
            ? fresh
            : null;
        var header = LoadHeader(containerPath);
        // For a vault this is the body key from the seal. The seal is rebuilt below around the
        // same key, so the protectors keep holding the same seal key.
        var fileKey = ResolveFileKey(header, secret).FileKey;

        try
        {
            var fileName = Path.GetFileName(Path.GetFullPath(containerPath));
            // A loose container takes its recorded name from its own file name, so "Taxes.flock"
            // is recorded as "Taxes".
            var originalName = fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                ? fileName[..^Extension.Length]
                : fileName;

            // A wrapped container keeps the name recorded in its metadata;
            // where that is the wrapper's own name, the opener's extension is
            // stripped so a relock does not add another one.
            if (offset > 0)
            {
                originalName = OpenMetadata(header, fileKey).OriginalName;
                // For example a recorded name "Notes.exe" on a file called "Notes.exe" becomes
                // "Notes".
                if (originalName.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                    && originalName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    originalName = originalName[..^".exe".Length];
                }
            }

            // The file key stays the same on a relock, so a fresh nonce base keeps the new body's
            // chunk nonces from repeating the old body's under that key.
            var nonceBase = RandomNumberGenerator.GetBytes(NonceBaseSize);

            var temp = containerPath + ".relock";
            try
            {
                using (var dest = new FileStream(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, DefaultChunkSize))
                {
                    // The burned opener first, then a container that begins
                    // where it ends. The rest is identical to a loose one.
                    if (opener is not null)
                    {
                        using var burned = new FileStream(
                            opener, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize);
                        burned.CopyTo(dest);
                    }
                    else if (offset > 0)
                    {
                        // Without a fresh opener, the bytes in front of the
                        // existing container are copied over as they are.
                        using var wrapped = new FileStream(
                            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize);
                        CopyExactly(wrapped, dest, offset);
                    }

                    // With a fresh opener this is that opener's length, which need not equal the
                    // old offset. Everything after this point is laid out relative to it.
                    var payloadStart = dest.Position;

                    dest.Write(new byte[FixedPrefixSize + DefaultHeaderRegion]);

                    var digest = EncryptBody(source, dest, fileKey, header.ContainerId, nonceBase, DefaultChunkSize, sourceLength, progress, CancellationToken.None);

                    // The trailer must be in place before VerifyContainerOpens below, which finds
                    // the container inside the temp file through it. It is written after the body
                    // and outside the header region, so the header rewrite at payloadStart does
                    // not overlap it.
                    if (offset > 0)
                    {
                        SelfExtracting.WriteTrailer(dest, payloadStart);
                    }

                    var meta = new MetadataPayload
                    {
                        OriginalName = originalName,
                        OriginalSize = sourceLength,
                        Sha256 = digest,
                        LockedUtc = DateTimeOffset.UtcNow,
                        Kind = kind,
                        EntryCount = entryCount,
                    };

                    var rebuilt = new ContainerHeader
                    {
                        Version = FormatVersion,
                        Cipher = CipherName,
                        ContainerId = header.ContainerId,
                        ChunkSize = DefaultChunkSize,
                        NonceBase = nonceBase,
                        Meta = SealMetadata(meta, fileKey, header.ContainerId),
                        Protectors = header.Protectors,
                        Seal = header.Seal is null
                            ? null
                            : VaultSeal.Wrap(header.Seal.PublicKey, fileKey, header.ContainerId),
                    };

                    dest.Position = payloadStart;
                    WriteHeaderRegion(dest, rebuilt, DefaultHeaderRegion);
                    dest.Flush(true);
                }

                // The rebuilt file replaces the original only after it opens with the same secret.
                // On any failure the original is left as it was.
                VerifyContainerOpens(temp, secret);
                File.Move(temp, containerPath, overwrite: true);
            }
            catch
            {
                TryDelete(temp);
                throw;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <param name="consumeBackupCode">
    /// A backup code unlocks exactly once, so by default it is removed from
    /// the container once it has been spent - the next unlock then gets
    /// InvalidSecretException rather than quietly opening the same file again.
    /// Pass false only to keep the codes reusable.
    /// </param>
    public static UnlockResult UnlockFile(
        string containerPath,
        string? outputPath = null,
        string secret = "",
        bool overwrite = false,
        bool consumeBackupCode = true,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(containerPath))
        {
            throw new FileNotFoundException("Container was not found.", containerPath);
        }

        // A self-opening file is the opener program with a container glued
        // onto its end. Everything below reads through this offset, so a
        // wrapped container opens exactly like a loose one - and the extra
        // trailer a wrapped file carries is never read as if it were body.
        var baseOffset = ContainerOffset(containerPath);

        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("A password or backup code is required.", nameof(secret));
        }

        UnlockResult unlocked;
        ContainerHeader header;
        ProtectorRecord used;

        using (var source = new FileStream(
                   containerPath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.SequentialScan))
        {
            // The header of a wrapped container starts after its opener.
            source.Position = baseOffset;
            (header, var bodyStart) = ReadHeaderRegion(source);

            byte[] fileKey;
            (fileKey, used) = ResolveFileKey(header, secret);
            try
            {
                var meta = OpenMetadata(header, fileKey);

                var directory = Path.GetDirectoryName(Path.GetFullPath(containerPath))!;
                // Only the leaf of the recorded name is used, placed beside the container.
                outputPath ??= Path.Combine(directory, SanitiseName(meta.OriginalName));

                source.Position = bodyStart;
                // A folder container decrypts into a folder; a file container into
                // the single file it was made from.
                var entriesUnlocked = meta.Kind == ContentKind.Bundle
                    ? RestoreBundle(source, fileKey, header, meta, outputPath, overwrite, progress, cancellationToken)
                    : RestoreSingleFile(source, fileKey, header, meta, outputPath, overwrite, progress, cancellationToken);

                // This count is taken before any spent code is removed; it is updated below.
                var codesRemaining = header.Protectors.Count(p => p.Kind == ProtectorKind.RecoveryCode);

                unlocked = new UnlockResult(outputPath, meta.OriginalName, meta.OriginalSize,
                                            used.Kind, used.Label,
                                            codesRemaining, meta.Kind, entriesUnlocked);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(fileKey);
            }
        }

        // Only after the output has been written and verified: a code that
        // fails to produce intact data must not be spent for nothing.
        if (consumeBackupCode && used.Kind == ProtectorKind.RecoveryCode)
        {
            // The spent code is removed by protector id, so only that one record goes.
            header.Protectors.RemoveAll(p =>
                string.Equals(p.Id, used.Id, StringComparison.Ordinal));

            // Only the header region is rewritten in place, at the container's offset, and the
            // decrypted output is already in place.
            RewriteHeaderInPlace(containerPath, baseOffset, header);
            unlocked = unlocked with
            {
                RemainingBackupCodes = header.Protectors.Count(p => p.Kind == ProtectorKind.RecoveryCode),
            };
        }

        return unlocked;
    }

    // ------------------------------------------------------------------
    // Verification and repair
    // ------------------------------------------------------------------
    //
    // These decrypt and authenticate the body but WRITE NOTHING. That is the
    // point: removing the originals has to be able to prove the container
    // opens before it shreds them, and the only trustworthy way to prove that
    // is to perform the same integrity pass an unlock does.
    // ------------------------------------------------------------------

    /// <summary>
    /// Decrypts and authenticates every chunk of the container without writing
    /// anything. Throws CorruptContainerException on any tampering and
    /// InvalidSecretException when the secret opens no protector.
    /// </summary>
    public static void VerifyContainerOpens(
        string containerPath, string secret, CancellationToken cancellationToken = default)
        => VerifyContainerOpens(containerPath, secret, null, cancellationToken);


    public static void VerifyContainerOpens(
        string containerPath, string secret, IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(containerPath))
        {
            throw new FileNotFoundException("Container was not found.", containerPath);
        }
        if (string.IsNullOrEmpty(secret))
        {
            throw new ArgumentException("A password or backup code is required.", nameof(secret));
        }

        var baseOffset = ContainerOffset(containerPath);

        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultChunkSize, FileOptions.SequentialScan);

        source.Position = baseOffset;
        var (header, bodyStart) = ReadHeaderRegion(source);

        var (fileKey, _) = ResolveFileKey(header, secret);
        try
        {
            var meta = OpenMetadata(header, fileKey);
            source.Position = bodyStart;
            VerifyDigest(DecryptBody(source, Stream.Null, fileKey, header, meta.OriginalSize, progress, cancellationToken), meta);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>
    /// Removes the locked originals, but ONLY after proving the new container
    /// opens with the secret that was written into it.
    ///
    /// A <paramref name="asFolder"/> container replaces a folder: the folder
    /// itself is deleted along with everything inside it.
    /// </summary>
    public static void RemoveOriginals(string containerPath, string secret, IReadOnlyList<string> originals, bool asFolder, IProgress<double>? checking = null, IProgress<double>? removing = null)
    {
        if (checking is not null) checking.Report(0);
        VerifyContainerOpens(containerPath, secret, checking);

        // For a folder, the files to shred are listed before any are removed.
        var targets = asFolder
            ? originals.SelectMany(root => ArchiveFormat.FromFolder(root).Select(entry => entry.SourcePath)).ToList()
            : originals.ToList();

        // Shredding is the slow part, so it gets its own total rather than
        // the shared back half.
        long total = 0, done = 0;
        foreach (var target in targets)
        {
            // Unreadable files add nothing to the total, and the fraction is only reported when
            // the total is non-zero.
            try { total += new FileInfo(target).Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        removing?.Report(0);
        void CountShredded(long bytes)
        {
            done += bytes;
            if (total > 0) removing?.Report((double)done / total);
        }

        foreach (var target in targets)
        {
            SecureDelete.Shred(target, 1, CountShredded);
        }

        if (asFolder)
        {
            foreach (var original in originals)
            {
                // As in LockFolder, a folder that cannot be deleted after shredding is left in
                // place.
                try { Directory.Delete(original, recursive: true); }
                catch (IOException) { }
            }
        }
    }

    // ------------------------------------------------------------------
    // Content
    // ------------------------------------------------------------------

    /// <summary>
    /// Opens a file container into the single file it holds.
    /// </summary>
    private static int RestoreSingleFile(
        Stream container, byte[] fileKey, ContainerHeader header, MetadataPayload meta,
        string outputPath, bool overwrite, IProgress<double>? progress, CancellationToken ct)
    {
        // The check happens before decryption starts, so an existing file is refused without work.
        if (File.Exists(outputPath) && !overwrite)
        {
            throw new IOException($"'{outputPath}' already exists. Pass overwrite to replace it.");
        }

        var temporary = outputPath + ".partial";
        try
        {
            using (var dest = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, DefaultChunkSize))
            {
                var digest = DecryptBody(container, dest, fileKey, header, meta.OriginalSize, progress, ct);
                VerifyDigest(digest, meta);
            }

            // The existing file is deleted only after every chunk and the digest have checked out.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            File.Move(temporary, outputPath);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }

        return 1;
    }

    /// <summary>
    /// Opens a folder container into the directory it was locked from. The
    /// whole thing is decrypted and checked in a temporary folder, which only
    /// then takes the output folder's place.
    /// </summary>
    private static int RestoreBundle(
        Stream container, byte[] fileKey, ContainerHeader header, MetadataPayload meta,
        string outputFolder, bool overwrite, IProgress<double>? progress, CancellationToken ct)
    {
        // An existing empty folder may be reused without overwrite; a non-empty one needs it.
        if (Directory.Exists(outputFolder)
            && Directory.EnumerateFileSystemEntries(outputFolder).Any()
            && !overwrite)
        {
            throw new IOException($"'{outputFolder}' already exists and is not empty. Pass overwrite to unpack into it.");
        }
        if (File.Exists(outputFolder))
        {
            throw new IOException($"'{outputFolder}' is a file, so the folder cannot be restored there.");
        }

        var temporary = outputFolder + ".partial";
        try
        {
            // A stale temporary folder from an earlier failed run is cleared first.
            if (Directory.Exists(temporary))
            {
                Directory.Delete(temporary, recursive: true);
            }

            int written;
            using (var extract = new ArchiveExtractStream(temporary))
            {
                var digest = DecryptBody(container, extract, fileKey, header, meta.OriginalSize, progress, ct);
                VerifyDigest(digest, meta);
                // This runs after the digest check, so the archive stream must also have ended
                // exactly on an entry boundary.
                extract.AssertComplete();
                written = extract.EntryCount;
            }

            // With overwrite the existing folder is deleted and replaced, not merged into.
            if (Directory.Exists(outputFolder))
            {
                Directory.Delete(outputFolder, recursive: true);
            }
            Directory.Move(temporary, outputFolder);
            return written;
        }
        catch
        {
            try { if (Directory.Exists(temporary)) Directory.Delete(temporary, recursive: true); } catch { }
            throw;
        }
    }

    private static void VerifyDigest(byte[] digest, MetadataPayload meta)
    {
        if (!CryptographicOperations.FixedTimeEquals(digest, meta.Sha256))
        {
            throw new CorruptContainerException("The recovered data does not match its recorded digest.");
        }
    }

    /// <summary>True when the container holds a whole folder rather than one
    /// file. Needs the secret because the content shape sits inside the
    /// encrypted metadata.</summary>
    public static bool HoldsFolder(string containerPath, string secret)
    {
        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        source.Position = ContainerOffset(containerPath);
        // The content shape is inside the encrypted metadata, so a secret that opens a protector
        // is needed.
        var header = ReadHeaderRegion(source).Header;
        var fileKey = ResolveFileKey(header, secret).FileKey;
        try
        {
            return OpenMetadata(header, fileKey).Kind == ContentKind.Bundle;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    // ------------------------------------------------------------------
    // Header operations
    // ------------------------------------------------------------------

    /// <summary>Reads the public header without needing a secret.</summary>
    public static ContainerInfo Inspect(string containerPath)
    {
        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        source.Position = ContainerOffset(containerPath);
        var header = ReadHeaderRegion(source).Header;
        // The size reported is the whole file, including any opener in front of the container.
        return new ContainerInfo(
            header.Version,
            header.Cipher,
            source.Length,
            header.Protectors.Select(p => new ProtectorInfo(p.Kind, p.Id, p.Label, p.CreatedUtc)).ToList(),
            header.Seal is not null);
    }

    /// <summary>
    /// Issues fresh backup codes, voiding every one issued before - including
    /// codes that were lost and never used.
    /// </summary>
    public static IReadOnlyList<string> RegenerateBackupCodes(
        string containerPath, string currentSecret, int count = DefaultBackupCodes)
    {
        if (count is < 1 or > MaxBackupCodes)
        {
            throw new ArgumentOutOfRangeException(nameof(count), $"Between 1 and {MaxBackupCodes} backup codes.");
        }

        var header = LoadHeader(containerPath);
        // UnwrapFileKey rather than ResolveFileKey is used because new protectors must wrap the
        // same key the existing ones hold. For a vault that key is the seal key, not the body key.
        var fileKey = UnwrapFileKey(header, currentSecret).FileKey;
        try
        {
            // Every code is voided, including ones never used.
            header.Protectors.RemoveAll(p => p.Kind == ProtectorKind.RecoveryCode);

            var codes = RecoveryCode.GenerateMany(count);
            for (var i = 0; i < codes.Count; i++)
            {
                header.Protectors.Add(CreateProtector(
                    ProtectorKind.RecoveryCode, codes[i], fileKey, header.ContainerId, $"Backup code {i + 1}"));
            }
            // The header is changed in memory first and written once at the end, so a failure
            // while creating protectors leaves the file as it was.
            RewriteHeaderInPlace(containerPath, ContainerOffset(containerPath), header);
            return codes;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>
    /// Removes the backup code matching <paramref name="secret"/> from the
    /// container by its selector, without unwrapping any key. Returns the
    /// number of codes left, or null when the code is malformed, matches
    /// nothing, or the container cannot be rewritten.
    /// </summary>
    public static int? SpendBackupCode(string containerPath, string secret)
    {
        var normalised = RecoveryCode.Normalise(secret);
        if (normalised is null)
        {
            return null;
        }

        try
        {
            var header = LoadHeader(containerPath);
            var selector = Selector(header.ContainerId, normalised);

            // Matching is by selector only: no key derivation runs and the key is never unwrapped.
            var removed = header.Protectors.RemoveAll(p =>
                p.Kind == ProtectorKind.RecoveryCode &&
                p.Selector is not null &&
                CryptographicOperations.FixedTimeEquals(p.Selector, selector));

            if (removed == 0)
            {
                return null;
            }

            RewriteHeaderInPlace(containerPath, ContainerOffset(containerPath), header);
            return header.Protectors.Count(p => p.Kind == ProtectorKind.RecoveryCode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // IO and access failures are reported as null, the same as a non-matching code.
            return null;
        }
    }

    /// <summary>
    /// Changes the password without touching the encrypted body: unwraps the
    /// file key with the current secret and re-wraps it under the new one.
    /// </summary>
    public static void ChangePassword(string containerPath, string currentSecret, string newPassword)
    {
        if (string.IsNullOrEmpty(newPassword))
        {
            throw new ArgumentException("A new password is required.", nameof(newPassword));
        }

        var header = LoadHeader(containerPath);
        // As in RegenerateBackupCodes, the protector-held key is re-wrapped as it is. The seal and
        // the body stay valid without being touched.
        var fileKey = UnwrapFileKey(header, currentSecret).FileKey;
        try
        {
            // The new password record goes first, where LockCore also puts it; backup codes are
            // kept.
            header.Protectors.RemoveAll(p => p.Kind == ProtectorKind.Password);
            header.Protectors.Insert(0, CreateProtector(
                ProtectorKind.Password, newPassword, fileKey, header.ContainerId, "Password"));
            RewriteHeaderInPlace(containerPath, ContainerOffset(containerPath), header);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    /// <summary>
    /// Resets a lost password using a backup code: re-wraps the file key under
    /// <paramref name="newPassword"/> and voids every issued backup code
    /// (regenerating a fresh set). The encrypted body is untouched. Returns the
    /// new codes; throws InvalidSecretException if
    /// <paramref name="currentSecret"/> opens no key.
    /// </summary>
    public static IReadOnlyList<string> ResetAccess(
        string containerPath, string currentSecret, string newPassword, int newCodeCount = DefaultBackupCodes)
    {
        if (string.IsNullOrEmpty(newPassword))
        {
            throw new ArgumentException("A new password is required.", nameof(newPassword));
        }
        if (newCodeCount is < 1 or > MaxBackupCodes)
        {
            throw new ArgumentOutOfRangeException(nameof(newCodeCount), $"Between 1 and {MaxBackupCodes} backup codes.");
        }

        var header = LoadHeader(containerPath);
        // Any protector opens this, including a backup code. That code is then removed along with
        // every other code below.
        var fileKey = UnwrapFileKey(header, currentSecret).FileKey;
        try
        {
            header.Protectors.RemoveAll(p => p.Kind == ProtectorKind.Password);
            header.Protectors.RemoveAll(p => p.Kind == ProtectorKind.RecoveryCode);

            header.Protectors.Insert(0, CreateProtector(
                ProtectorKind.Password, newPassword, fileKey, header.ContainerId, "Password"));

            var codes = RecoveryCode.GenerateMany(newCodeCount);
            for (var i = 0; i < codes.Count; i++)
            {
                header.Protectors.Add(CreateProtector(
                    ProtectorKind.RecoveryCode, codes[i], fileKey, header.ContainerId, $"Backup code {i + 1}"));
            }

            RewriteHeaderInPlace(containerPath, ContainerOffset(containerPath), header);
            return codes;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    // ------------------------------------------------------------------
    // Protectors
    // ------------------------------------------------------------------

    private static ProtectorRecord CreateProtector(
        ProtectorKind kind, string secret, byte[] fileKey, byte[] containerId, string label)
    {
        bool recovery = kind == ProtectorKind.RecoveryCode;

        // Codes are normalised both here and in UnwrapFileKey, so both derive and select from
        // identical material. Normalise returning null means the code is malformed.
        var material = recovery ? RecoveryCode.Normalise(secret)
                       ?? throw new ArgumentException("Malformed backup code.", nameof(secret))
                       : secret;

        var kdf = recovery ? KdfParameters.ForRecoveryCode() : KdfParameters.ForPassword();
        var protectorId = Guid.NewGuid().ToString("N");

        var wrapKey = KeyDerivation.DeriveKey(material, kdf);
        try
        {
            // Each wrap gets its own random nonce, even though several protectors wrap the same
            // key.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var wrapped = new byte[fileKey.Length];
            var tag = new byte[TagSize];

            using var gcm = new AesGcm(wrapKey, tagSizeInBytes: TagSize);
            gcm.Encrypt(nonce, fileKey, wrapped, tag, WrapAad(containerId, protectorId, kind));

            return new ProtectorRecord
            {
                Kind = kind,
                Id = protectorId,
                Label = label,
                CreatedUtc = DateTimeOffset.UtcNow,
                Selector = recovery ? Selector(containerId, material) : null,
                Kdf = KdfJson.From(kdf),
                Nonce = nonce,
                Wrapped = wrapped,
                Tag = tag,
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>
    /// What decrypts the body: the file key for an unkeyed container, or the
    /// key under its seal for a vault.
    /// </summary>
    private static (byte[] FileKey, ProtectorRecord Protector) ResolveFileKey(
        ContainerHeader header, string secret)
    {
        // For an unsealed container the protector-held key is the body key itself.
        var (key, used) = UnwrapFileKey(header, secret);

        if (header.Seal is null)
        {
            return (key, used);
        }

        try
        {
            // For a vault the unwrapped key opens the seal, and the seal yields the key the body
            // and metadata were encrypted under.
            return (VaultSeal.Unwrap(header.Seal, key, header.ContainerId), used);
        }
        finally
        {
            // The key the protector held is not needed once the seal has
            // opened, so it is not left in memory for the rest of the run.
            CryptographicOperations.ZeroMemory(key);
        }
    }


    /// <summary>
    /// A key for a vault's options, derived from the key its protectors hold
    /// and its container id.
    /// </summary>
    internal static byte[] VaultOptionsKey(string containerPath, string secret)
    {
        var header = LoadHeader(containerPath);

        if (header.Seal is null)
        {
            throw new FilesLockException("That container is not a vault, so it cannot be closed without its password.");
        }

        var fileKey = UnwrapFileKey(header, secret).FileKey;
        try
        {
            // The options key depends only on the protector-held key and the id. ResealVault
            // changes neither, so it stays the same across reseals.
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256, fileKey, 32,
                header.ContainerId, "flock-vault-options-v1"u8.ToArray());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(fileKey);
        }
    }

    private static (byte[] FileKey, ProtectorRecord Protector) UnwrapFileKey(
        ContainerHeader header, string secret)
    {
        // A secret that normalises as a code but matches no code selector still falls through and
        // is tried as a password below.
        var asCode = RecoveryCode.Normalise(secret);

        // Selector-match recovery codes first: it is a cheap SHA-256, so a
        // wrong candidate never costs an Argon2id run.
        if (asCode is not null)
        {
            var selector = Selector(header.ContainerId, asCode);

            foreach (var protector in header.Protectors.Where(p => p.Kind == ProtectorKind.RecoveryCode))
            {
                if (protector.Selector is not null
                    && CryptographicOperations.FixedTimeEquals(protector.Selector, selector)
                    && TryUnwrap(header, protector, asCode, out var key))
                {
                    return (key, protector);
                }
            }
        }

        // Passwords are not selector-matchable (unknown until derived), so each
        // one costs a full KDF.
        foreach (var protector in header.Protectors.Where(p => p.Kind == ProtectorKind.Password))
        {
            // Passwords are derived from the secret as typed, not from its normalised form.
            if (TryUnwrap(header, protector, secret, out var key))
            {
                return (key, protector);
            }
        }

        throw new InvalidSecretException("The password or backup code is not correct for this file.");
    }

    private static bool TryUnwrap(
        ContainerHeader header, ProtectorRecord protector, string material, out byte[] fileKey)
    {
        // On failure the out value is an empty array, never a partial key.
        fileKey = [];
        // The stored parameters are used, not the current defaults, so records made under older
        // settings still unwrap.
        var wrapKey = KeyDerivation.DeriveKey(material, protector.Kdf.ToParameters());
        try
        {
            var candidate = new byte[protector.Wrapped.Length];
            using var gcm = new AesGcm(wrapKey, tagSizeInBytes: TagSize);
            // The AAD binds the record to its container id, its protector id and its kind. A
            // record copied into another container or given another kind fails here exactly like a
            // wrong secret.
            gcm.Decrypt(protector.Nonce, protector.Wrapped, protector.Tag, candidate, WrapAad(header.ContainerId, protector.Id, protector.Kind));
            fileKey = candidate;
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>Lookup tag for a recovery code: SHA-256 over container id and
    /// the normalised code, truncated.</summary>
    private static byte[] Selector(byte[] containerId, string normalisedCode)
    {
        // Mixing in the container id means the same code gives different selectors in different
        // containers.
        var hash = SHA256.HashData(Concat(
            "flock-selector-v1"u8.ToArray(),
            containerId,
            System.Text.Encoding.UTF8.GetBytes(normalisedCode)));
        // Only the first 8 bytes of the hash are stored as the selector.
        return hash.AsSpan(0, 8).ToArray();
    }

    private static byte[] WrapAad(byte[] containerId, string protectorId, ProtectorKind kind)
        => Concat("flock-wrap-v1"u8.ToArray(), containerId, System.Text.Encoding.UTF8.GetBytes(protectorId), [(byte)kind]);

    // ------------------------------------------------------------------
    // Metadata
    // ------------------------------------------------------------------

    private static EncryptedMetadata SealMetadata(MetadataPayload meta, byte[] fileKey, byte[] containerId)
    {
        // The metadata gets a fresh random nonce every time it is sealed, since relocks reseal it
        // under the same key.
        var plain = JsonSerializer.SerializeToUtf8Bytes(meta, ContainerJson.Default.MetadataPayload);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        using var gcm = new AesGcm(fileKey, tagSizeInBytes: TagSize);
        gcm.Encrypt(nonce, plain, cipher, tag, MetaAad(containerId));

        return new EncryptedMetadata { Nonce = nonce, Blob = cipher, Tag = tag };
    }

    private static MetadataPayload OpenMetadata(ContainerHeader header, byte[] fileKey)
    {
        var plain = new byte[header.Meta.Blob.Length];
        try
        {
            using var gcm = new AesGcm(fileKey, tagSizeInBytes: TagSize);
            gcm.Decrypt(header.Meta.Nonce, header.Meta.Blob, header.Meta.Tag, plain, MetaAad(header.ContainerId));
        }
        catch (CryptographicException ex)
        {
            // Authenticates the container id, not just the ciphertext: metadata
            // moved into another container fails here rather than decrypting
            // quietly.
            throw new CorruptContainerException("The container's metadata failed its integrity check.", ex);
        }

        // A JSON null becomes a corrupt-container error rather than a null result.
        return JsonSerializer.Deserialize(plain, ContainerJson.Default.MetadataPayload)
               ?? throw new CorruptContainerException("The container's metadata could not be read.");
    }

    /// <summary>
    /// Binds the metadata to the container id.
    /// </summary>
    private static byte[] MetaAad(byte[] containerId) => Concat("flock-meta-v1"u8.ToArray(), containerId);

    // ------------------------------------------------------------------
    // Body
    // ------------------------------------------------------------------

    /// <summary>
    /// Encrypts the body chunk by chunk and returns the SHA-256 of the
    /// plaintext. The chunk count is worked out from the length, so an empty
    /// stream is still given its one chunk and still opens.
    /// </summary>
    internal static byte[] EncryptBody(
        Stream source, Stream dest, byte[] fileKey, byte[] containerId, byte[] nonceBase,
        int chunkSize, long totalLength, IProgress<double>? progress, CancellationToken ct)
    {
        var chunkCount = ChunkCount(totalLength, chunkSize);

        var plain = new byte[chunkSize];
        var cipher = new byte[chunkSize];
        var tag = new byte[TagSize];
        var lengthBytes = new byte[4];

        using var digest = SHA256.Create();
        using var gcm = new AesGcm(fileKey, tagSizeInBytes: TagSize);

        long written = 0;
        for (long i = 0; i < chunkCount; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Only the final chunk can come back short. An empty source yields one zero-length
            // chunk that still carries a tag.
            var read = ReadFully(source, plain, chunkSize);
            var last = i == chunkCount - 1;

            digest.TransformBlock(plain, 0, read, null, 0);

            var nonce = ChunkNonce(nonceBase, i);
            var aad = ChunkAad(containerId, chunkSize, i, last);

            gcm.Encrypt(nonce, plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, aad);

            // Only the real length is written, so the last chunk is not padded to chunkSize.
            BinaryPrimitives.WriteUInt32LittleEndian(lengthBytes, (uint)read);
            dest.Write(lengthBytes);
            dest.Write(cipher, 0, read);
            dest.Write(tag);

            written += read;
            // Progress is skipped for an empty body to avoid dividing by zero.
            if (totalLength > 0 && progress is not null)
            {
                progress.Report((double)written / totalLength);
            }
        }

        digest.TransformFinalBlock([], 0, 0);
        CryptographicOperations.ZeroMemory(plain);
        return digest.Hash!;
    }

    private static byte[] DecryptBody(
        Stream source, Stream dest, byte[] fileKey, ContainerHeader header,
        long totalLength, IProgress<double>? progress, CancellationToken ct)
        => DecryptChunks(source, dest, fileKey, header.ContainerId, header.NonceBase,
                         header.ChunkSize, totalLength, progress, ct);

    internal static byte[] DecryptChunks(
        Stream source, Stream dest, byte[] fileKey, byte[] containerId, byte[] nonceBase,
        int chunkSize, long totalLength, IProgress<double>? progress, CancellationToken ct)
    {
        // The chunk size sizes the buffers below, so it is bounded (1 KiB to 67,108,864 bytes)
        // before any allocation.
        if (chunkSize is < 1024 or > 64 * 1024 * 1024)
        {
            throw new CorruptContainerException("The container declares an implausible chunk size.");
        }

        var chunkCount = ChunkCount(totalLength, chunkSize);

        var cipher = new byte[chunkSize];
        var plain = new byte[chunkSize];
        var tag = new byte[TagSize];
        var lengthBytes = new byte[4];

        using var digest = SHA256.Create();
        using var gcm = new AesGcm(fileKey, tagSizeInBytes: TagSize);

        long written = 0;
        for (long i = 0; i < chunkCount; i++)
        {
            ct.ThrowIfCancellationRequested();

            if (ReadFully(source, lengthBytes, 4) != 4)
            {
                throw new CorruptContainerException("The container ends earlier than its header says it should.");
            }

            // A length above int.MaxValue becomes negative after the cast, which the next check
            // catches.
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes);
            if (length < 0 || length > chunkSize)
            {
                throw new CorruptContainerException("A chunk in the container declares an invalid length.");
            }

            // Each stored chunk is a 4-byte LE length, that many ciphertext bytes and a 16-byte
            // tag. A full chunk therefore takes chunkSize + 20 bytes on disk.
            if (ReadFully(source, cipher, length) != length || ReadFully(source, tag, TagSize) != TagSize)
            {
                throw new CorruptContainerException("The container is truncated.");
            }

            var last = i == chunkCount - 1;
            var nonce = ChunkNonce(nonceBase, i);
            var aad = ChunkAad(containerId, chunkSize, i, last);

            try
            {
                // The buffer named cipher holds the ciphertext read from disk, and plain
                // receives the recovered plaintext. That is why plain is what gets hashed,
                // written and zeroed below.
                gcm.Decrypt(nonce, cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), aad);
            }
            catch (CryptographicException ex)
            {
                throw new CorruptContainerException($"Chunk {i} failed its integrity check; the container has been altered.", ex);
            }

            // The running digest covers the whole plaintext stream, and callers compare it with
            // the digest recorded in the metadata.
            digest.TransformBlock(plain, 0, length, null, 0);
            dest.Write(plain, 0, length);

            written += length;
            if (totalLength > 0 && progress is not null)
            {
                progress.Report((double)written / totalLength);
            }
        }

        digest.TransformFinalBlock([], 0, 0);
        CryptographicOperations.ZeroMemory(plain);
        return digest.Hash!;
    }

    private static long ChunkCount(long totalLength, int chunkSize)
        => totalLength > 0 ? (totalLength + chunkSize - 1) / chunkSize : 1;

    private static byte[] ChunkNonce(byte[] nonceBase, long index)
    {
        // 4-byte random base + 8-byte big-endian counter = the 12-byte GCM nonce.
        var nonce = new byte[NonceSize];
        nonceBase.AsSpan(0, NonceBaseSize).CopyTo(nonce);
        // The index fills the last 8 bytes, so nonces are unique per chunk for a given base and
        // key.
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(NonceBaseSize), index);
        return nonce;
    }

    /// <summary>
    /// The chunk size and the nonce base come from the unauthenticated header JSON. Because the
    /// chunk size goes into this AAD and the nonce base into every nonce, an edited value makes
    /// every chunk fail authentication instead of decrypting under the wrong layout.
    /// </summary>
    private static byte[] ChunkAad(byte[] containerId, int chunkSize, long index, bool isLast)
    {
        // Binds each chunk to its container identity, size, position and
        // position-in-stream, so a chunk cannot be replayed into another
        // container, passed off as a different size, or reordered or dropped.
        var prefix = "flock-chunk-v1"u8;
        // With the 14-byte prefix this is 14 + 16 + 4 + 8 + 1 = 43 bytes. The id slot is a fixed
        // 16 bytes, so container ids must be exactly 16 bytes long.
        var aad = new byte[prefix.Length + ContainerIdSize + 4 + 8 + 1];

        var offset = 0;
        prefix.CopyTo(aad.AsSpan(offset));
        offset += prefix.Length;

        containerId.CopyTo(aad.AsSpan(offset));
        offset += ContainerIdSize;

        BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(offset), chunkSize);
        offset += 4;

        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(offset), index);
        offset += 8;

        // Marking the final chunk means a body cut short at a chunk boundary, or given extra
        // chunks, fails on the chunk whose flag no longer matches its position.
        aad[offset] = (byte)(isLast ? 1 : 0);
        return aad;
    }

    // ------------------------------------------------------------------
    // Header region
    // ------------------------------------------------------------------

    /// <summary>
    /// The ciphertext starts where the fixed prefix and JSON region end, so
    /// the writer and the reader have to agree on the region size. It is
    /// written padded to a fixed size so the header can be rewritten in place
    /// (e.g. on password change) without having to slide the body around.
    /// </summary>
    private static void WriteHeaderRegion(Stream dest, ContainerHeader header, int regionSize)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header, ContainerJson.Default.ContainerHeader);
        // This check comes before any write, so an in-place rewrite that would overflow leaves the
        // existing header intact. With the default region the message reports 16384 / 400 = 40.
        if (json.Length > regionSize)
        {
            throw new FilesLockException(
                $"This container has room for about {regionSize / 400} protectors and {header.Protectors.Count} were requested.");
        }

        // Prefix layout: bytes 0-4 magic, byte 5 version, bytes 6-9 region size (LE), bytes 10-13
        // JSON length (LE).
        var prefix = new byte[FixedPrefixSize];
        Magic.CopyTo(prefix, 0);
        prefix[5] = FormatVersion;
        BinaryPrimitives.WriteUInt32LittleEndian(prefix.AsSpan(6), (uint)regionSize);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix.AsSpan(10), (uint)json.Length);

        dest.Write(prefix);
        dest.Write(json);

        // Zero padding fills the region, so the body always starts at prefix + regionSize whatever
        // the JSON length.
        var padding = regionSize - json.Length;
        if (padding > 0)
        {
            dest.Write(new byte[padding]);
        }
    }

    private static (ContainerHeader Header, long BodyOffset) ReadHeaderRegion(Stream source)
    {
        // Offsets are relative to the current position, so the same reader works at 0 or past an
        // opener.
        var start = source.Position;

        var prefix = new byte[FixedPrefixSize];
        if (ReadFully(source, prefix, FixedPrefixSize) != FixedPrefixSize)
        {
            throw new CorruptContainerException("This file is too small to be a locked container.");
        }
        if (!prefix.AsSpan(0, 5).SequenceEqual(Magic))
        {
            throw new CorruptContainerException("This file is not a locked container.");
        }
        if (prefix[5] != FormatVersion)
        {
            throw new CorruptContainerException($"Container format v{prefix[5]} is newer than this build understands (v{FormatVersion}).");
        }

        var regionSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(6));
        var jsonLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(10));

        // The region size is capped at 16 MiB so a crafted header cannot force a huge allocation.
        // The JSON length must fit inside the region.
        if (regionSize <= 0 || jsonLength <= 0 || jsonLength > regionSize || regionSize > 16 * 1024 * 1024)
        {
            throw new CorruptContainerException("The container header is malformed.");
        }

        var json = new byte[jsonLength];
        if (ReadFully(source, json, jsonLength) != jsonLength)
        {
            throw new CorruptContainerException("The container header is truncated.");
        }

        ContainerHeader header;
        try
        {
            header = JsonSerializer.Deserialize(json, ContainerJson.Default.ContainerHeader)
                     ?? throw new CorruptContainerException("The container header is empty.");
        }
        catch (JsonException ex)
        {
            throw new CorruptContainerException("The container header could not be parsed.", ex);
        }

        // Only the one cipher name is accepted; any other value is refused before a key is
        // derived.
        if (!string.Equals(header.Cipher, CipherName, StringComparison.Ordinal))
        {
            throw new CorruptContainerException($"Unsupported cipher '{header.Cipher}'.");
        }

        // This also seeks to the body, so callers may read chunks straight away.
        var bodyOffset = start + FixedPrefixSize + regionSize;
        source.Position = bodyOffset;
        return (header, bodyOffset);
    }

    /// <summary>
    /// Where the encrypted body starts within the file, past the opener (if
    /// any) and the header region.
    /// </summary>
    public static long BodyOffset(string containerPath)
    {
        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        source.Position = ContainerOffset(containerPath);
        return ReadHeaderRegion(source).BodyOffset;
    }

    private static ContainerHeader LoadHeader(string containerPath)
    {
        using var source = new FileStream(
            containerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        source.Position = ContainerOffset(containerPath);
        return ReadHeaderRegion(source).Header;
    }


    /// <summary>Where the container starts - past the opener, if there is one.
    /// Zero for a container by itself.</summary>
    public static long ContainerOffset(string path)
        => SelfExtracting.FindPayload(path) ?? 0;

    private static void RewriteHeaderInPlace(string containerPath, long baseOffset, ContainerHeader header)
    {
        using var container = new FileStream(
            containerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        // A wrapped container's header starts after its opener, at baseOffset.
        container.Position = baseOffset;
        var prefix = new byte[FixedPrefixSize];
        if (ReadFully(container, prefix, FixedPrefixSize) != FixedPrefixSize
            || !prefix.AsSpan(0, 5).SequenceEqual(Magic))
        {
            throw new CorruptContainerException("This file is not a locked container.");
        }
        // The region size is taken from the file rather than from DefaultHeaderRegion, so the body
        // offset cannot move. If the new JSON does not fit, WriteHeaderRegion throws before
        // writing a byte.
        var regionSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(6));

        container.Position = baseOffset;
        WriteHeaderRegion(container, header, regionSize);
        container.Flush(true);
    }

    private static void CopyExactly(Stream source, Stream destination, long count)
    {
        var buffer = new byte[DefaultChunkSize];
        while (count > 0)
        {
            // The cast cannot overflow because the count is capped at the buffer length.
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0)
            {
                // Running out of input before count bytes have been copied is treated as a corrupt
                // file.
                throw new CorruptContainerException("This self-opening file ended before its container began.");
            }
            destination.Write(buffer, 0, read);
            count -= read;
        }
    }

    /// <summary>Loops until the buffer is full or the stream ends; a single
    /// Read may legally return fewer bytes than requested.</summary>
    private static int ReadFully(Stream stream, byte[] buffer, int count)
    {
        var total = 0;
        while (total < count)
        {
            // A zero-byte read means end of stream, so a short total tells the caller the data ran
            // out.
            var read = stream.Read(buffer, total, count - total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var result = new byte[parts.Sum(p => p.Length)];
        var offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// Strips directories so a maliciously crafted name cannot write
    /// outside the container's folder.
    /// </summary>
    private static string SanitiseName(string name)
    {
        var leaf = Path.GetFileName(name);
        // A name that reduces to nothing, "." or ".." falls back to a fixed name.
        if (string.IsNullOrWhiteSpace(leaf) || leaf is "." or "..")
        {
            leaf = "recovered.bin";
        }

        // Characters the file system rejects become underscores rather than failing the unlock.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            leaf = leaf.Replace(invalid, '_');
        }

        return leaf;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Failures are swallowed so cleanup never hides the original exception.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    /// <summary>The first bytes of a container.</summary>
    private static readonly byte[] Magic = "FLOCK"u8.ToArray();
}
