using System;
using System.Collections.Generic;
using System.IO;

namespace FilesLock.Core;

/// <summary>
/// A writable <see cref="Stream"/> that takes a bundle's bytes as they arrive and turns them into
/// the folder it describes. Each file is written through its own handle, which is closed as soon
/// as the file is complete.
/// </summary>
internal sealed class ArchiveExtractStream : Stream
{
    /// <summary>
    /// Kept as a full path so the prefix check in ResolveInsideRoot compares it against targets
    /// that went through the same GetFullPath normalisation.
    /// </summary>
    private readonly string _root;
    private State _state = State.ArchiveHeader;
    /// <summary>
    /// Counts down in CloseCurrent; the parse reaches Done when it hits zero.
    /// </summary>
    private int _remainingEntries;

    private FileStream? _current;
    private long _currentRemaining;
    private DateTimeOffset _currentModified;
    private string? _currentPath;

    /// <summary>
    /// Counts every byte handed to Write and backs both Length and Position, because nothing here
    /// can seek.
    /// </summary>
    private long _position;

    private readonly List<string> _restored = [];
    /// <summary>
    /// Holds only unparsed bytes. Consume shifts what is left to the front, so reading GetBuffer
    /// from 0 always starts at the next unread byte.
    /// </summary>
    private readonly MemoryStream _scratch = new();

    /// <param name="targetFolder">The folder the bundle's entries are restored into. Created if missing.</param>
    public ArchiveExtractStream(string targetFolder)
    {
        _root = Path.GetFullPath(targetFolder);
        Directory.CreateDirectory(_root);
    }

    /// <summary>Every file written so far, as an absolute path.</summary>
    public IReadOnlyList<string> RestoredFiles => _restored;

    /// <summary>How many entries have been restored so far.</summary>
    public int EntryCount => _restored.Count;

    public override void Write(byte[] buffer, int offset, int count)
    {
        _position += count;
        var bytes = buffer.AsSpan(offset, count);

        // While a file's body is owed and nothing is buffered, its bytes go straight through
        // to the file being written.
        if (_scratch.Length == 0 && _state == State.EntryBody)
        {
            // Capped at what the entry still owes, so the next header's bytes never land in this
            // file. For example, with 10 bytes arriving and 4 owed, 4 go to the file and 6 are
            // buffered. The int cast holds because the minimum is at most bytes.Length.
            var take = (int)Math.Min(bytes.Length, _currentRemaining);
            _current!.Write(bytes[..take]);
            _currentRemaining -= take;
            bytes = bytes[take..];
            if (_currentRemaining == 0) CloseCurrent();
            if (bytes.IsEmpty) return;
        }

        // Whatever remains is buffered until a header can be read whole.
        _scratch.Write(bytes);
        Drain();
    }

    /// <summary>
    /// Works through whatever the scratch holds: body bytes are written on to the current file,
    /// and headers are read once they are complete.
    /// </summary>
    private void Drain()
    {
        // Stops when the scratch is empty or a header is still incomplete, and then waits for the
        // next Write.
        while (_scratch.Length > 0)
        {
            if (_state == State.EntryBody)
            {
                // GetBuffer exposes the whole backing array, which can be longer than the data, so
                // it is sliced to Length.
                var pending = _scratch.GetBuffer().AsSpan(0, (int)_scratch.Length);
                var take = (int)Math.Min(pending.Length, _currentRemaining);
                _current!.Write(pending[..take]);
                _currentRemaining -= take;
                Consume(take);
                if (_currentRemaining == 0) CloseCurrent();
                // Once a body ends, the rest of the scratch may already hold the next entry's
                // header.
                continue;
            }

            // Bytes after the last entry stay in the scratch and are never parsed.
            if (_state == State.Done) return;
            if (!TryConsumeHeader()) return;
        }
    }

    /// <summary>
    /// Reads the header the parse is waiting on, if the scratch holds all of it.
    /// </summary>
    private bool TryConsumeHeader()
    {
        var pending = _scratch.GetBuffer().AsSpan(0, (int)_scratch.Length);

        switch (_state)
        {
            case State.ArchiveHeader:
                {
                    var (count, consumed) = ArchiveFormat.ReadHeader(pending);
                    if (consumed == 0) return false; // incomplete - more of the header yet to come
                    if (count < 0) throw new CorruptContainerException("The bundle header is malformed.");

                    _remainingEntries = count;
                    // An empty bundle goes straight to Done, so AssertComplete accepts it with no
                    // files restored.
                    _state = count == 0 ? State.Done : State.EntryHeader;
                    Consume(consumed);
                    return true;
                }

            case State.EntryHeader:
                {
                    var (path, length, modified, consumed) = ArchiveFormat.ReadEntryHeader(pending);
                    if (consumed == 0) return false; // incomplete - more of the header yet to come
                    // The header is removed before the entry opens, so the body that follows sits
                    // at the front of the scratch when Drain loops.
                    Consume(consumed);
                    OpenEntry(path, length, modified);
                    return true;
                }

            default:
                return false;
        }
    }

    private void OpenEntry(string relativePath, long length, DateTimeOffset modified)
    {
        var target = ResolveInsideRoot(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        _currentPath = target;
        _currentModified = modified;
        // FileMode.Create truncates an existing file. An entry path that repeats overwrites the
        // earlier file and appears twice in RestoredFiles. The buffer is 1 MiB.
        _current = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        _currentRemaining = length;

        if (length == 0)
        {
            // A zero-length file never reaches the body loop (which only runs while bytes are
            // owed), so it has to be closed here.
            CloseCurrent();
            return;
        }

        // Only entries with bytes to write enter EntryBody; for an empty entry, CloseCurrent has
        // already chosen the next state.
        _state = State.EntryBody;
    }

    private void CloseCurrent()
    {
        _current!.Dispose();
        _current = null;

        // A recorded date that cannot be represented is simply not applied; a bit-wrong
        // timestamp is recoverable and the file's contents are not.
        try { File.SetLastWriteTimeUtc(_currentPath!, _currentModified.UtcDateTime); }
        catch (IOException) { }
        catch (ArgumentOutOfRangeException) { }

        // Recorded only after the handle is closed, so RestoredFiles lists complete files only.
        _restored.Add(_currentPath!);
        _currentPath = null;
        // With 2 entries, the first close leaves 1 and waits for a header; the second leaves 0 and
        // the parse is Done.
        _state = --_remainingEntries > 0 ? State.EntryHeader : State.Done;
    }

    /// <summary>
    /// Resolves a recorded path against the target folder and refuses one that escapes it.
    /// </summary>
    private string ResolveInsideRoot(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new CorruptContainerException("A bundled entry has no name.");

        // Reject a parent-directory segment before it is given to the filesystem APIs,
        // which would otherwise normalise it away. Split on either separator flavour.
        var segments = relativePath.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries drops leading and doubled separators, so "/etc/x" is restored as
        // "etc/x" under the root.
        var sanitised = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            if (segment is "." or "..")
                throw new CorruptContainerException($"'{relativePath}' tries to escape the target folder.");

            var clean = segment;
            // On Windows this also turns a segment like "C:" into "C_", so Path.Combine cannot
            // treat it as a rooted path.
            foreach (var bad in Path.GetInvalidFileNameChars())
                clean = clean.Replace(bad, '_');
            if (clean.Length == 0) clean = "_";

            sanitised.Add(clean);
        }

        // A name made only of separators, such as "///", leaves no segments.
        if (sanitised.Count == 0)
            throw new CorruptContainerException($"'{relativePath}' is not a usable name.");

        var target = Path.GetFullPath(Path.Combine(_root, Path.Combine(sanitised.ToArray())));
        // The separator is appended so that a root of "C:\out" does not accept "C:\outside\x"; a root
        // that already ends in one, such as "C:\out\" or "D:\", keeps it.
        var prefix = Path.EndsInDirectorySeparator(_root) ? _root : _root + Path.DirectorySeparatorChar;
        if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !target.Equals(_root, StringComparison.OrdinalIgnoreCase))
        {
            throw new CorruptContainerException($"'{relativePath}' tries to escape the target folder.");
        }

        return target;
    }

    /// <summary>Removes the first <paramref name="bytes"/> from the scratch.</summary>
    private void Consume(int bytes)
    {
        // Example: with 10 bytes buffered, consuming 4 moves bytes 4..9 to 0..5 and leaves a
        // length of 6. Position follows, so the next Write appends after them.
        var buffer = _scratch.GetBuffer();
        var remainder = (int)_scratch.Length - bytes;
        Array.Copy(buffer, bytes, buffer, 0, remainder);
        _scratch.SetLength(remainder);
        _scratch.Position = remainder;
    }

    /// <summary>
    /// Fails unless every byte of every entry was read in full and nothing is left half-restored.
    /// </summary>
    public void AssertComplete()
    {
        if (_state != State.Done || _remainingEntries > 0)
            throw new CorruptContainerException("The bundle ended before all of its files were restored.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // A file cut off mid-body has its handle closed here, but it stays on disk and is not
            // listed in RestoredFiles.
            _current?.Dispose();
            _scratch.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---- Stream ------------------------------------------------------------------------

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    /// <summary>
    /// The number of bytes accepted so far, not a fixed size.
    /// </summary>
    public override long Length => _position;
    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }
    public override void Flush() => _current?.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private enum State { ArchiveHeader, EntryHeader, EntryBody, Done }
}
