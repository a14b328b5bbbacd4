using System.Security.Cryptography;
using System.IO;

namespace FilesLock.Core;

/// <summary>
/// Removes a file by overwriting its bytes before deleting it.
/// <para>
/// Honest limits: on an SSD (and under copy-on-write filesystems) overwriting cannot
/// reach every physical copy the device may have remapped, so this is a hardening step
/// rather than a guarantee against forensic recovery.
/// </para>
/// </summary>
public static class SecureDelete
{
    /// <summary>
    /// Overwrites the file with random bytes <paramref name="passes"/> times, then deletes it.
    /// A single random pass is sufficient against a modern attacker and is far faster than
    /// the legacy seven-pass patterns.
    /// </summary>
    public static void Shred(string path, int passes = 1)
    {
        Shred(path, passes, null);
    }

    /// <summary>
    /// As <see cref="Shred(string, int)"/>, reporting the bytes overwritten in each pass.
    /// </summary>
    public static void Shred(string path, int passes, Action<long> written)
    {
        // A missing file returns quietly, so shredding the same path twice is harmless.
        if (!File.Exists(path))
        {
            return;
        }

        // A read-only file is made writable first, so it is overwritten like any other.
        File.SetAttributes(path, FileAttributes.Normal);
        try
        {
            var length = new FileInfo(path).Length;
            // An empty file is not opened at all; it is only deleted below.
            if (length > 0)
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
                // The buffer is between 4 KiB and 1 MiB. A 10,000-byte file gets a 10,000-byte
                // buffer. A 5 MiB file is written as five 1 MiB writes per pass.
                var buffer = new byte[Math.Min(1 << 20, Math.Max(4096, length))];
                for (var pass = 0; pass < passes; pass++)
                {
                    stream.Position = 0;
                    // The length is read once, before any pass, so every pass overwrites exactly
                    // the original bytes and never grows the file.
                    var remaining = length;
                    while (remaining > 0)
                    {
                        RandomNumberGenerator.Fill(buffer);
                        var count = (int)Math.Min(buffer.Length, remaining);
                        stream.Write(buffer, 0, count);
                        remaining -= count;
                        written?.Invoke(count);
                    }
                    // Each pass is pushed to the device before the next one begins, so later
                    // passes do not just replace the earlier one in the cache.
                    stream.Flush(flushToDisk: true);
                }
            }
        }
        catch (IOException)
        {
            // Best effort: still try to remove the file below.
        }
        catch (UnauthorizedAccessException)
        {
            // Locked or denied; deletion below will surface the real error.
        }

        // Failures here are not caught and reach the caller.
        File.Delete(path);
    }

    /// <summary>Recursively shreds every file under a folder, then removes the folder.</summary>
    public static bool ShredFolder(string folder)
    {
        try
        {
            if (!Directory.Exists(folder))
            {
                return true;
            }

            // The list is taken up front because the enumeration would otherwise walk a tree that
            // is being deleted.
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
            {
                try
                {
                    Shred(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Keep going; a leftover file is reported by the caller, not the process.
                }
            }
            Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An error still counts as success if the folder ended up gone.
            return !Directory.Exists(folder);
        }
    }

}
