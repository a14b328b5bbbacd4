using System.Buffers.Binary;
using System.Text;

namespace FilesLock.Core;

/// <summary>
/// One file as the bundle stores it: the path it will have when restored, the
/// file on disk whose bytes it copies, and the two things the restored file must
/// have too - the size and the modification time.
/// </summary>
/// <param name="RelativePath">Forward-slash path inside the folder, e.g. <c>work/a.xlsx</c>.</param>
public sealed record ArchiveEntry(
    string RelativePath,
    string SourcePath,
    long Length,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// The bundle wire format: every file of a folder concatenated into one byte
/// stream, so the container can encrypt them in a single pass without a temp
/// zip carrying the plaintext.
/// </summary>
public static class ArchiveFormat
{
    /// <summary>The bundle layout this build writes and reads.</summary>
    public const byte Version = 1;

    /// <summary>4-byte <c>FLAR</c>, version, entry count.</summary>
    private const int HeaderSize = 5 + 4;

    /// <summary>2-byte path length, 8-byte length, 8-byte modification time.</summary>
    private const int PerEntryOverhead = 2 + 16;

    /// <summary>
    /// ReadHeader compares exactly these four bytes at the start of a bundle.
    /// </summary>
    private static readonly byte[] Magic = "FLAR"u8.ToArray();

    // Guards the reader against a crafted length that would allocate gigabytes.
    // NTFS caps a name at 255 UTF-16 units, well under this.
    public const int MaxPathBytes = 1024;

    /// <summary>The folders a drive carries at its root that a bundle must not take along.</summary>
    public static readonly string[] DriveRootSystemFolders =
    [
        "System Volume Information",
        "$RECYCLE.BIN",
    ];

    /// <summary>
    /// This must equal the bytes ArchiveReadStream produces, since it is reported as that stream's
    /// Length. One entry "a.txt" of 100 bytes gives 9 + 18 + 5 + 100 = 132. An empty list gives 9.
    /// </summary>
    public static long TotalLength(IReadOnlyList<ArchiveEntry> entries)
    {
        long total = HeaderSize;
        // The path is counted in UTF-8 bytes, as BuildEntryHeader writes it, not in characters.
        foreach (var e in entries)
            total += PerEntryOverhead + Encoding.UTF8.GetByteCount(e.RelativePath) + e.Length;
        return total;
    }

    /// <summary>
    /// Every file of <paramref name="folderPath"/>, relative-pathed, in a
    /// deterministic order so the same folder always produces the same bytes.
    /// </summary>
    /// <param name="skip">
    /// Which relative paths, in the forward-slash form this would store, are left
    /// out. Decided per file rather than per folder.
    /// </param>
    public static List<ArchiveEntry> FromFolder(string folderPath, Func<string, bool>? skip = null)
    {
        // A drive's root keeps its separator: "D:" alone would name the current folder on D.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        // A missing path and a path that names a file both end here.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException($"'{folderPath}' is not a folder.");

        var entries = new List<ArchiveEntry>();
        foreach (var file in EnumerateOwnFiles(root))
        {
            // Stored paths always use '/', and skip sees exactly the form that would be stored.
            var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
            // Skipping happens before Validate, so a left-out file never fails the folder for
            // having an overlong path.
            if (skip?.Invoke(relative) == true) continue;

            var info = new FileInfo(file);
            Validate(relative);
            // Size and time are fixed here. The read stream later pads or cuts the file's bytes to
            // this length.
            entries.Add(new ArchiveEntry(relative, file, info.Length, info.LastWriteTimeUtc));
        }

        // Ordinal order ignores culture and enumeration order, so "Z.txt" sorts before "a.txt" on
        // every machine.
        entries.Sort(static (a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return entries;
    }

    /// <summary>
    /// The files of <paramref name="root"/> that belong to it. For an ordinary
    /// folder that is every file beneath it; at a drive's root the folders named
    /// in <see cref="DriveRootSystemFolders"/> are skipped.
    /// </summary>
    public static IEnumerable<string> EnumerateOwnFiles(string root)
    {
        if (!IsDriveRoot(root))
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                yield return file;
            yield break;
        }

        foreach (var file in Directory.EnumerateFiles(root))
            yield return file;

        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(directory);
            // Only top-level folders are compared, ignoring case. A folder with one of these names
            // deeper down is still taken along.
            if (DriveRootSystemFolders.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;

            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                yield return file;
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> is a drive's root rather than a folder
    /// anywhere else.
    /// </summary>
    public static bool IsDriveRoot(string path)
    {
        var full = Path.GetFullPath(path);
        var drive = Path.GetPathRoot(full);
        // Both sides are trimmed and compared ignoring case. So "D:\" counts as a root and
        // "D:\Data" does not. A share path counts as a root when it is exactly what GetPathRoot
        // returns for it.
        return drive is not null && string.Equals(
            Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(drive),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Several loose files, stored under their own names with nothing in between.</summary>
    /// <remarks>
    /// A selection of files bundles under the names they already have. When two
    /// share one, the later is renamed the way Windows names a copy:
    /// <c>report.pdf</c> beside a <c>report.pdf</c> becomes <c>report (2).pdf</c>.
    /// </remarks>
    public static List<ArchiveEntry> FromFiles(IEnumerable<string> paths)
    {
        var entries = new List<ArchiveEntry>();
        // Names that differ only in case collide here, so "Report.pdf" and "report.pdf" cannot
        // both be stored as-is.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Input order is kept, with no sort. An empty input gives an empty list, and the bundle is
        // then only its header.
        foreach (var path in paths)
        {
            var info = new FileInfo(path);
            // This text is a key in ArabicMessages, so it must not change without changing the key
            // there too.
            if (!info.Exists) throw new FileNotFoundException("File to lock was not found.", path);

            var name = info.Name;
            if (!taken.Add(name))
            {
                var stem = Path.GetFileNameWithoutExtension(name);
                var extension = Path.GetExtension(name);
                // Generated names are taken too. "archive.tar.gz" becomes "archive.tar (2).gz",
                // and a later real "report (2).pdf" becomes "report (2) (2).pdf".
                var copy = 2;
                while (!taken.Add(name = $"{stem} ({copy}){extension}")) copy++;
            }

            // The name checked is the final one, after any renaming.
            Validate(name);
            entries.Add(new ArchiveEntry(name, info.FullName, info.Length, info.LastWriteTimeUtc));
        }

        return entries;
    }

    private static void Validate(string relativePath)
    {
        // The limit is in UTF-8 bytes, matching the reader's bound. This keeps the (ushort) cast
        // in BuildEntryHeader from truncating, and keeps the reader from rejecting what was
        // written.
        if (Encoding.UTF8.GetByteCount(relativePath) > MaxPathBytes)
            throw new FilesLockException($"'{relativePath}' has a path too long to store.");
    }

    // ----- Layout --------------------------------------------------------------------------

    internal static byte[] BuildHeader(int entryCount)
    {
        // Bytes 0-3 hold the magic, byte 4 the version, and bytes 5-8 the entry count as
        // little-endian Int32.
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[4] = Version;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), entryCount);
        return header;
    }

    internal static byte[] BuildEntryHeader(ArchiveEntry entry)
    {
        var path = Encoding.UTF8.GetBytes(entry.RelativePath);
        // Path "a.txt" gives a 23-byte header: length at offset 7, ticks at offset 15.
        var header = new byte[PerEntryOverhead + path.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)path.Length);
        path.CopyTo(header, 2);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(2 + path.Length), entry.Length);
        // UtcTicks stores the instant, so the offset the time was read with makes no difference.
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(10 + path.Length), entry.LastWriteUtc.UtcTicks);
        return header;
    }

    /// <summary>Parses the 9-byte header, returning <c>-1</c> while more input is needed.</summary>
    internal static (int EntryCount, int Consumed) ReadHeader(ReadOnlySpan<byte> buffer)
    {
        // Fewer than 9 bytes means nothing was consumed: the caller must call again with more.
        if (buffer.Length < HeaderSize) return (-1, 0);
        if (!buffer[..4].SequenceEqual(Magic))
            throw new CorruptContainerException("The container is marked as a bundle but does not contain one.");
        // Any value other than Version is refused, not only a greater one.
        if (buffer[4] != Version)
            throw new CorruptContainerException($"Bundle layout v{buffer[4]} is newer than this build understands.");
        return (BinaryPrimitives.ReadInt32LittleEndian(buffer[5..]), HeaderSize);
    }

    /// <summary>
    /// Parses one entry header, returning <c>Consumed = 0</c> while more input is
    /// needed. The modification time comes back as the bundled file's last-write
    /// time in UTC.
    /// </summary>
    internal static (string RelativePath, long Length, DateTimeOffset LastWriteUtc, int Consumed)
        ReadEntryHeader(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length < 2) return (string.Empty, 0, default, 0);

        var pathLength = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        // The path length is checked before waiting for the rest. A crafted value therefore never
        // makes the caller gather more than 18 + 1024 bytes.
        if (pathLength == 0 || pathLength > MaxPathBytes)
            throw new CorruptContainerException("A bundled entry declares an invalid path length.");

        var headerLength = PerEntryOverhead + pathLength;
        if (buffer.Length < headerLength) return (string.Empty, 0, default, 0);

        // Encoding.UTF8 replaces invalid byte sequences instead of throwing.
        var path = Encoding.UTF8.GetString(buffer.Slice(2, pathLength));
        var length = BinaryPrimitives.ReadInt64LittleEndian(buffer[(2 + pathLength)..]);
        var ticks = BinaryPrimitives.ReadInt64LittleEndian(buffer[(2 + pathLength + 8)..]);
        if (length < 0) throw new CorruptContainerException("A bundled entry declares a negative length.");

        // A time outside DateTimeOffset's range falls back to the Unix epoch
        // rather than failing the whole entry.
        var modified = ticks is >= 0 and <= 3_155_378_975_999_999_999
            ? new DateTimeOffset(ticks, TimeSpan.Zero)
            : DateTimeOffset.UnixEpoch;
        // Consumed is the full entry header. The file's bytes follow it directly.
        return (path, length, modified, headerLength);
    }
}

/// <summary>
/// A folder flattened into a single readable stream: the bundle header and every
/// file written back to back. Each file is opened and read in turn, so the whole
/// thing is never resident in memory and no plaintext temp file is created.
/// <para>
/// The bytes an entry yields always add up to its declared length: a file that
/// shrinks while it is being read is padded with zeros, because the lengths
/// recorded here fix every boundary in the stream.
/// </para>
/// </summary>
internal sealed class ArchiveReadStream : Stream
{
    private readonly IReadOnlyList<ArchiveEntry> _entries;
    private readonly long _length;

    private byte[]? _pending;
    private int _pendingOffset;
    private FileStream? _current;
    private long _currentRemaining;
    private long _position;
    private bool _headerWritten;
    private int _index = -1;

    public ArchiveReadStream(IReadOnlyList<ArchiveEntry> entries)
    {
        _entries = entries;
        // Length is known up front because every entry yields exactly its recorded length.
        _length = ArchiveFormat.TotalLength(entries);
        _pending = ArchiveFormat.BuildHeader(entries.Count);
        _headerWritten = true;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _length;
    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var produced = 0;
        while (produced < count)
        {
            if (_pending is not null)
            {
                // A header may be spread over several Read calls, and it always goes out before
                // the file's bytes.
                var available = Math.Min(count - produced, _pending.Length - _pendingOffset);
                Array.Copy(_pending, _pendingOffset, buffer, offset + produced, available);
                _pendingOffset += available;
                produced += available;
                if (_pendingOffset == _pending.Length)
                {
                    _pending = null;
                    _pendingOffset = 0;
                }
                continue;
            }

            // A zero-length entry skips straight to MoveNext. Reading stops at the recorded
            // length, so a file that grew contributes only its first Length bytes.
            if (_current is not null && _currentRemaining > 0)
            {
                var want = (int)Math.Min(count - produced, _currentRemaining);
                var read = _current.Read(buffer, offset + produced, want);
                // A file of recorded length 100 that is now 60 bytes long yields 60 real bytes,
                // then 40 zeros.
                if (read == 0)
                {
                    // The file shrank under us. Zero-pad rather than desync the
                    // reader from the lengths recorded for every entry.
                    Array.Clear(buffer, offset + produced, want);
                    read = want;
                }

                _currentRemaining -= read;
                produced += read;
                continue;
            }

            // A short count is returned only at the end of the last entry.
            if (!MoveNext()) break;
        }

        _position += produced;
        return produced;
    }

    /// <summary>Opens the next file and queues its header; false once none remain.</summary>
    private bool MoveNext()
    {
        // The finished file is closed before the next opens, so at most one file is held at a
        // time.
        _current?.Dispose();
        _current = null;

        if (!_headerWritten) return false;
        if (++_index >= _entries.Count) return false;

        var entry = _entries[_index];
        _pending = ArchiveFormat.BuildEntryHeader(entry);
        _pendingOffset = 0;
        // While the file is open here, other handles may only read it. A file another program
        // already holds open for writing fails to open, and the IOException surfaces from Read.
        _current = new FileStream(entry.SourcePath, FileMode.Open, FileAccess.Read,
            FileShare.Read, bufferSize: 1 << 20, FileOptions.SequentialScan);
        _currentRemaining = entry.Length;
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the current file can still be open. Earlier ones were closed in MoveNext.
        if (disposing) _current?.Dispose();
        base.Dispose(disposing);
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
