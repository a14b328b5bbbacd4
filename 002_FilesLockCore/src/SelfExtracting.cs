using System.Buffers.Binary;
using System.IO;

namespace FilesLock.Core;

/// <summary>
/// Packs a container and the opener program into one file a person can open with a
/// double-click, with nothing installed.
/// <para>
/// The container is appended byte-for-byte after the opener and followed by a fixed
/// 16-byte trailer that says where the container begins. The opener finds that marker,
/// reads the bytes up to it into a temporary file and opens that - the proven pipeline,
/// unchanged. Appending rather than embedding as a resource matters for size: a container
/// is already encrypted and sealed, and re-compressing it inside a PE resource would buy
/// nothing.
/// </para>
/// <para>
/// Deliberately not an SFX *archive*: the opener itself re-verifies its trailer marker and
/// the payload offset, so a file renamed to .exe that is not one of these is inert.
/// </para>
/// </summary>
public static class SelfExtracting
{
    /// <summary>
    /// Eight ASCII bytes, matched exactly in the last eight bytes of the file.
    /// </summary>
    private static readonly byte[] Marker = "FLOCKSFX"u8.ToArray();
    private const int TrailerSize = 16; // 8-byte little-endian offset + 8-byte marker.

    /// <summary>Extension that routes Windows to the opener by default.</summary>
    public const string Extension = ".exe";

    /// <summary>
    /// Written by the opener when it copies itself out to unpack, so a payload's verdict
    /// can name the build that would open it. Unset for every other consumer.
    /// </summary>
    public static string FreshOpener { get; set; }

    /// <summary>
    /// Writes <paramref name="openerPath"/> followed by <paramref name="containerPath"/>
    /// and the trailer into <paramref name="outputPath"/>.
    /// </summary>
    public static void Create(string openerPath, string containerPath, string outputPath, bool overwrite = false)
    {
        if (!File.Exists(openerPath))
        {
            throw new FilesLockException("The opener program was not found next to this application.");
        }
        if (!File.Exists(containerPath))
        {
            throw new FileNotFoundException("Container was not found.", containerPath);
        }
        if (File.Exists(outputPath) && !overwrite)
        {
            throw new IOException($"'{outputPath}' already exists. Pass overwrite to replace it.");
        }

        // Written under a side name and moved into place at the end, so outputPath never holds a
        // half-written file.
        var partial = outputPath + ".partial";
        try
        {
            long offset;
            using (var destination = new FileStream(
                partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                using (var opener = new FileStream(openerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                {
                    opener.CopyTo(destination);
                }
                // The container begins at the opener's length, and the trailer records that
                // offset.
                offset = destination.Position;
                using (var container = new FileStream(containerPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                {
                    container.CopyTo(destination);
                }
                // Layout: opener, container, an 8-byte little-endian offset, then the marker.
                WriteTrailer(destination, offset);
                // Flushed to disk before the move, so the renamed file already holds every byte.
                destination.Flush(flushToDisk: true);
            }

            // File.Move without overwrite throws when the target exists, so the old output is
            // deleted first. A failure between the two steps leaves no output file.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }
            File.Move(partial, outputPath);
        }
        catch
        {
            try
            {
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch
            {
            }
            // The original exception is rethrown. Errors while removing the partial file are
            // swallowed so they do not replace it.
            throw;
        }
    }

    internal static void WriteTrailer(Stream destination, long offset)
    {
        var trailer = new byte[TrailerSize];
        BinaryPrimitives.WriteInt64LittleEndian(trailer, offset);
        Marker.CopyTo(trailer, 8);
        destination.Write(trailer);
    }

    /// <summary>
    /// Returns the byte offset where the embedded container begins, or <see langword="null"/>
    /// if the file carries no trailer marker.
    /// </summary>
    public static long? FindPayload(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A valid file needs the 16-byte trailer plus at least 16 bytes before it.
            if (stream.Length < TrailerSize + 16)
            {
                return null;
            }
            stream.Position = stream.Length - TrailerSize;
            var trailer = new byte[TrailerSize];
            // A short read is treated as "no payload", not retried.
            if (stream.Read(trailer, 0, TrailerSize) != TrailerSize)
            {
                return null;
            }
            if (!trailer.AsSpan(8, 8).SequenceEqual(Marker))
            {
                return null;
            }
            var offset = BinaryPrimitives.ReadInt64LittleEndian(trailer);
            // The offset must lie after the first byte and before the trailer, so both the opener
            // and the container are non-empty. Example: a 1000-byte opener and a 500-byte
            // container give a 1516-byte file, and offset 1000 is below 1500.
            return offset > 0 && offset < stream.Length - TrailerSize ? offset : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

}
