using System.Security.Cryptography;

namespace FilesLock.Licensing;

/// <summary>
/// Revocation check ("phone home").
///
/// A distributed signature cannot be taken back, so the app asks whether its licence is
/// still good, and applies the signed answer here.
///
/// ## Anti-replay
///
/// A captured <c>status</c> answer ("this licence is fine") must not be replayed after the
/// customer is revoked. The nonce closes that: the app sends a fresh random nonce, and
/// adopts the signed answer only if it echoes that nonce back. A recorded answer carries a
/// nonce from a past exchange and matches nothing now.
///
/// The server time in an accepted answer is passed to the store, so the store's clock
/// only moves forward on signed information.
/// </summary>
public static class RevocationCheck
{
    /// <summary>
    /// A fresh single-use challenge: 128 random bits, base64url without padding (22 chars).
    /// Unpredictable to an attacker who recorded outcomes in advance.
    /// </summary>
    public static string NewNonce()
    {
        // 16 bytes encode to 24 base64 characters, two of them '=' padding. Trimming leaves 22,
        // with '+' and '/' swapped for URL-safe characters.
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// Applies a <c>status</c> answer, adopting it only if it echoes this exchange's
    /// <paramref name="sentNonce"/> and is for this <paramref name="licenseId"/>.
    ///
    /// Anything else — including a correctly-signed answer carrying a different nonce, i.e.
    /// a replayed one — is <see cref="RevocationOutcome.Unknown"/> and changes nothing, so a
    /// replay degrades to the ordinary behaviour rather than unlocking anything.
    /// </summary>
    public static RevocationOutcome Apply(
        LicenseStore store,
        SignedDocument? wire,
        string sentNonce,
        string licenseId,
        DateTimeOffset machineClock,
        IReadOnlyList<string>? publicKeys = null)
    {
        // A missing answer (offline or silent) is Unknown, the same as a rejected one, and changes
        // nothing.
        if (wire is null)
            return RevocationOutcome.Unknown;

        // No field is read until the signature verifies as a "status" document for this product.
        var v = LicenseVerifier.Verify(
            wire, "status", machineClock,
            publicKeys, audience: "fileslock", conformance: false);
        if (!v.Ok)
            return RevocationOutcome.Unknown;

        var status = StatusAnswer.FromFields(v.Fields);

        // The two checks that defeat replay and crossed wires. The nonce is the one that
        // defeats a recorded answer; the licence id defeats one issued for another customer.
        if (!string.Equals(status.Nonce, sentNonce, StringComparison.Ordinal))
            return RevocationOutcome.Unknown;
        // Both the nonce and the licence id must match before the server time below reaches the
        // store. A replayed or misdirected answer therefore never moves its clock.
        if (!string.Equals(status.LicenseId, licenseId, StringComparison.Ordinal))
            return RevocationOutcome.Unknown;

        // The answer is signed, so advancing the server clock from it is as trustable as the
        // signature.
        if (LicenseClock.AcceptServerTime(status.ServerTimeUtc, machineClock) is { } stamp)
            store.ObserveServerTime(stamp);

        // The effective date is not consulted here. A future-dated revocation is still reported as
        // Revoked.
        return status.Revoked
            ? RevocationOutcome.Revoked
            : RevocationOutcome.Confirmed;
    }
}

/// <summary>
/// The signed answer to <c>status</c>.
///
/// <para>
/// See <see cref="RevocationCheck.Apply"/> for why the nonce is the half that defeats a
/// captured answer.
/// </para>
/// </summary>
public sealed record StatusAnswer(
    string LicenseId,
    string ConfirmedState,
    DateTimeOffset ServerTimeUtc,
    bool Revoked,
    string? EffectiveFromDate,
    string? RevocationReason,
    string Nonce)
{
    /// <summary>
    /// Revoked is true only for the signed status "revoked"; "active" reads as not revoked. The
    /// server time is parsed with the invariant culture so the result does not depend on the
    /// machine's locale.
    /// </summary>
    public static StatusAnswer FromFields(IReadOnlyDictionary<string, string> f) => new(
        LicenseId: f["licenseId"],
        ConfirmedState: f["status"],
        ServerTimeUtc: DateTimeOffset.Parse(
            f["serverTimeUtc"], System.Globalization.CultureInfo.InvariantCulture),
        Revoked: f["status"] == "revoked",
        EffectiveFromDate: f.TryGetValue("effectiveFromDate", out var e) ? e : null,
        RevocationReason: f.TryGetValue("revocationReason", out var r) ? r : null,
        Nonce: f["nonce"]);
}

/// <summary>How a phone-home attempt resolved.</summary>
public enum RevocationOutcome
{
    /// <summary>Not asked, silent, unreachable, or not adopted — changes nothing.</summary>
    Unknown,

    /// <summary>Explicit confirmation that the licence is not revoked.</summary>
    Confirmed,

    /// <summary>
    /// Revoked. Whether that takes effect now or on a future
    /// <see cref="StatusAnswer.EffectiveFromDate"/> is the licensing layer's call.
    /// </summary>
    Revoked,
}
