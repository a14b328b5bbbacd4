using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// Fetches the VeraCrypt installer from its publisher and says whether it may be run: byte for
/// byte the release recorded inside this program, or signed by VeraCrypt's publisher.
/// </summary>
public static class VeraCryptSource
{
    /// <summary>The organisation VeraCrypt's installers are signed by.</summary>
    private const string Publisher = "IDRIX";

    /// <summary>Far more than any VeraCrypt installer; a download past it is not one.</summary>
    private const long MaxBytes = 256L * 1024 * 1024;

    /// <summary>The release each installer fetched in this run was checked against, by full path.</summary>
    private static readonly ConcurrentDictionary<string, VeraCryptRelease> Fetched = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Downloads <paramref name="release"/> into <paramref name="folder"/> and returns the file,
    /// which is kept only when its SHA-256 is the one the release records.
    /// </summary>
    /// <exception cref="HttpRequestException">The address could not be reached, or refused.</exception>
    public static async Task<string> DownloadAsync(VeraCryptRelease release, string folder, HttpClient http,
        IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(release.FileName));
        // Written under a side name, so a broken download never stands under the installer's name.
        var partial = target + ".partial";
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        if (length > MaxBytes)
            throw new FilesLockException("The published file is larger than this program is willing to fetch.");

        byte[] digest;
        try
        {
            await using (var body = await response.Content.ReadAsStreamAsync(ct))
            await using (var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 16];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    done += read;
                    if (done > MaxBytes)
                        throw new FilesLockException("The download grew past the size this program will accept.");
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Without a length there is nothing to measure against, so nothing is reported.
                    if (length > 0) progress?.Report((double)done / length.Value);
                }
                digest = hash.GetHashAndReset();
            }
            if (!Matches(digest, release))
                throw new FilesLockException("What arrived is not the file VeraCrypt published. It has been discarded and nothing was installed.");
            File.Move(partial, target, overwrite: true);
        }
        catch
        {
            try { File.Delete(partial); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        Fetched[Path.GetFullPath(target)] = release;
        progress?.Report(1.0);
        return target;
    }

    /// <summary>
    /// The verdict on an installer: the release it was fetched for when it still hashes to it,
    /// else what its Authenticode signature says.
    /// </summary>
    public static InstallerCheck Check(string installer)
    {
        var path = Path.GetFullPath(installer);
        // Hashed again here: the file may have changed since the download was checked.
        if (Fetched.TryGetValue(path, out var release) && Matches(HashOf(path), release))
            return new InstallerCheck(path, InstallerVerdict.KnownRelease, null);
        var report = Authenticode.Inspect(path);
        var verdict = report.Verdict switch
        {
            SignatureVerdict.Unsigned => InstallerVerdict.Unsigned,
            SignatureVerdict.Trusted => report.SignedBy(Publisher) ? InstallerVerdict.Signed : InstallerVerdict.WrongSigner,
            _ => InstallerVerdict.BadSignature,
        };
        return new InstallerCheck(path, verdict, report.Signer);
    }

    private static byte[] HashOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(stream);
    }

    private static bool Matches(byte[] digest, VeraCryptRelease release)
        => string.Equals(Convert.ToHexString(digest), release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
}
