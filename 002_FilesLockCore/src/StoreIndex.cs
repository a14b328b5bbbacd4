/*
 * Keeps an in-memory map of stored entries keyed by path, together with a private key scalar, and
 * answers lookups and folder listings from that map. The internal constructor takes an already
 * built map, and Apply then keeps it current by handing each op to VaultStore.ApplyOp and
 * recording the sequence. Dispose zeroes the scalar and swaps in an empty array, after which
 * PrivateScalar throws. ScaledProgress maps one inner pass's progress onto the whole job's
 * fraction.
 */
using System.Security.Cryptography;

namespace FilesLock.Core;

public sealed record StoreEntry(
    string Path,
    string ObjectId,
    long Size,
    DateTime ModifiedUtc,
    string Sha256
)
{
    /// <summary>
    /// Takes the text after the last slash; with no slash LastIndexOf returns -1, so "a/b.txt"
    /// gives "b.txt" and "c.txt" stays whole.
    /// </summary>
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];
}

public sealed class StoreIndex : IDisposable
{
    private readonly Dictionary<string, StoreEntry> _entries;
    private byte[] _privateScalar;

    internal StoreIndex(
        string root,
        byte[] privateScalar,
        Dictionary<string, StoreEntry> entries,
        long lastSequence,
        IReadOnlyList<string> problems
    )
    {
        Root = root;
        _privateScalar = privateScalar;
        _entries = entries;
        LastSequence = lastSequence;
        Problems = problems;
    }

    public string Root { get; }
    public long LastSequence { get; private set; }
    public IReadOnlyList<string> Problems { get; }
    public IReadOnlyCollection<StoreEntry> Entries => _entries.Values;
    public long TotalBytes => _entries.Values.Sum(e => e.Size);

    public StoreEntry Find(string path) =>
        _entries.TryGetValue(VaultStore.NormalisePath(path), out StoreEntry e) ? e : null;

    // Immediate children only; folders first, then files, each alphabetical.
    public (
        IReadOnlyList<string> Folders,
        IReadOnlyList<StoreEntry> Files
    ) List(string folder)
    {
        // An empty folder means the root, so the empty prefix matches every entry; the trailing
        // slash keeps "Docs" from matching "Docs2/x".
        string prefix = folder.Length == 0 ? "" : VaultStore.NormalisePath(folder) + "/";
        var directories = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<StoreEntry>();
        foreach (StoreEntry e in _entries.Values)
        {
            if (!e.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string rest = e.Path[prefix.Length..];
            int slash = rest.IndexOf('/');
            if (slash < 0)
            {
                files.Add(e);
            }
            else
            {
                // Deeper entries add only their first segment, and the case-insensitive set merges
                // "a/b/c" and "A/d" into one folder.
                _ = directories.Add(rest[..slash]);
            }
        }

        files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return (directories.ToList(), files);
    }

    /// <summary>
    /// An empty array is the disposed marker set by Dispose.
    /// </summary>
    internal byte[] PrivateScalar =>
        _privateScalar.Length == 0
            ? throw new ObjectDisposedException(nameof(StoreIndex))
            : _privateScalar;

    // ---- internal maintenance used by VaultStore ---------------------------

    internal void Apply(IEnumerable<StoreOp> ops, long sequence)
    {
        foreach (StoreOp op in ops)
        {
            VaultStore.ApplyOp(_entries, op);
        }

        // Max keeps LastSequence from moving backwards when an older sequence is applied.
        LastSequence = Math.Max(LastSequence, sequence);
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_privateScalar);
        _privateScalar = [];
    }
}

// Scales a 0..1 callback from one inner pass into a 0..1 slice of the whole job.
internal sealed class ScaledProgress(
    IProgress<double> whole,
    long start,
    long length,
    long total
) : IProgress<double>
{
    /// <summary>
    /// With start 50, length 25 and total 100, an inner 0.5 reports 0.625; Max stops a zero total
    /// from dividing by zero.
    /// </summary>
    public void Report(double value) =>
        whole?.Report((start + (value * length)) / Math.Max(1L, total));
}
