using System.Security.Cryptography;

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
}
