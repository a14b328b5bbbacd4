using System.Globalization;
using System.Security.Cryptography;

namespace FilesLock.Licensing;

/// <summary>
/// One release, as signed by the operator.
///
/// Signed because an unsigned manifest could carry a swapped <c>sha256</c> that points the
/// customer at a download nobody vetted. With the signature, the binary's hash is only ever
/// believed from a source we signed.
/// </summary>
public sealed record UpdateManifest(
    long Sequence,
    string Version,
    DateTimeOffset ReleasedUtc,
    long MinimumSequence,
    string Sha256,
    long Size,
    string Url)
{
    /// <summary>
    /// The release time must be exactly "yyyy-MM-ddTHH:mm:ssZ" and is read as UTC with offset zero.
    /// Numbers are parsed with the invariant culture.
    /// </summary>
    internal static UpdateManifest FromFields(IReadOnlyDictionary<string, string> fields) =>
        new(
            Sequence: long.Parse(fields["sequence"], CultureInfo.InvariantCulture),
            Version: fields["version"],
            ReleasedUtc: DateTimeOffset.ParseExact(
                fields["releasedUtc"], "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            MinimumSequence: long.Parse(fields["minimumSequence"], CultureInfo.InvariantCulture),
            Sha256: fields["sha256"],
            Size: long.Parse(fields["size"], CultureInfo.InvariantCulture),
            Url: fields["url"]);
}

/// <summary>What the manifest says about this machine, net of how it was fetched.</summary>
public enum UpdateOutcome
{
    /// <summary>A verified manifest newer than the installed build.</summary>
    Available,

    /// <summary>A manifest is held but it isn't newer.</summary>
    UpToDate,

    /// <summary>
    /// Sequence is older than the highest this machine has seen — captured-and-replayed.
    /// A sequence is the only ordering relied on.
    /// </summary>
    Downgrade,

    /// <summary>Not asked, silent, unreachable, or failed verification — changes nothing.</summary>
    Unknown,
}

/// <summary>
/// A verified manifest and what the client may do with it.
///
/// <see cref="Required"/> deliberately takes the <b>installed</b> sequence rather than the
/// highest seen: the floor should only move once the update is actually live here.
/// </summary>
public sealed record UpdateDecision(UpdateOutcome Outcome, UpdateManifest? Manifest)
{
    /// <summary>True when the operator declared the installed build unsafe.</summary>
    public bool Required(long currentSequence) =>
        Manifest is { } m && Outcome == UpdateOutcome.Available
        && currentSequence < m.MinimumSequence;
}

/// <summary>
/// Version.Build is -1 for a two-part version, so it is clamped to 0. This makes 2.5 and 2.5.0 both
/// 2_005_000, and 3.12.7 gives 3_012_007.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// Monotone integer from a dotted version: major times a million, minor times a thousand,
    /// plus build. Gives headroom for 999 minors per major and 999 builds per minor before overlap.
    /// </summary>
    public static long SequenceOf(Version v) =>
        Math.Max(v.Major, 0) * 1_000_000L
        + Math.Max(v.Minor, 0) * 1_000L
        + Math.Max(v.Build, 0);

    /// <summary>Verifies a manifest against the pinned update keys.</summary>
    public static UpdateDecision Consider(
        SignedDocument? wire,
        long currentSequence,
        long highestSeenSequence,
        DateTimeOffset now,
        IReadOnlyList<string>? publicKeys = null)
    {
        // A missing manifest is Unknown, not an error.
        if (wire is null)
            return new UpdateDecision(UpdateOutcome.Unknown, null);

        // When no keys are passed, this falls back to the pinned update keys.
        var v = LicenseVerifier.Verify(
            wire, "update-manifest", now,
            publicKeys ?? UpdatePublicKeys,
            audience: "fileslock",
            conformance: false);
        if (!v.Ok)
            return new UpdateDecision(UpdateOutcome.Unknown, null);

        var m = UpdateManifest.FromFields(v.Fields);
        // The highest-seen check comes first. With highest seen 2_005_000, installed 2_004_000 and
        // a manifest at 2_004_500, the result is Downgrade even though the manifest is newer than
        // the install. A manifest equal to the highest seen is not a downgrade.
        if (m.Sequence < highestSeenSequence)
            return new UpdateDecision(UpdateOutcome.Downgrade, m);

        // A manifest with the installed sequence counts as UpToDate, not Available.
        return m.Sequence <= currentSequence
            ? new UpdateDecision(UpdateOutcome.UpToDate, m)
            : new UpdateDecision(UpdateOutcome.Available, m);
    }

    /// <summary>
    /// True if the file at <paramref name="path"/> matches the manifest's hash and size.
    /// </summary>
    public static bool FileMatches(string path, UpdateManifest manifest)
    {
        try
        {
            // Size is compared first, so a file of the wrong length fails without being hashed.
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != manifest.Size)
                return false;

            using var stream = File.OpenRead(path);
            // ToHexString yields uppercase, so the hash is lowered and compared ordinally. The
            // manifest's sha256 must therefore be lowercase hex to match.
            var hex = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            return string.Equals(hex, manifest.Sha256, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O and access failures count as a mismatch; any other exception propagates.
            return false;
        }
    }

    /// <summary>The pinned update verification keys — a <b>set</b>, like the license's.</summary>
    public static readonly IReadOnlyList<string> UpdatePublicKeys =
    [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENZsBcn1NJ4d7ninwLYHkwzCYApWkw1aiBIFEJp3ePcuoRjgEX8khheLdOrNAvRK3yKIarXGAoSKJOyfSpJ0kaQ==",
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE15zUwKs+QG6sJFPmIuaS7Qr/2TwsHv2Zs/Mjj5QZTP/iHj29Nlrb8jSHoYhFH24EROaNLdBz/VWOSK7pDyWsjQ==",
    ];
}
