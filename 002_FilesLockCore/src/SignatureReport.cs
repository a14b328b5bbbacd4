using System;
using System.Linq;

namespace FilesLock.Core;

/// <summary>
/// What the evidence in a file actually establishes, and nothing more.
/// </summary>
public sealed record SignatureReport(
    SignatureVerdict Verdict,
    string? Signer,
    int Code)
{
    /// <summary>
    /// True only when a certificate signed the file and that certificate chains to a root the computer
    /// trusts - the strongest statement a file can make about itself.
    /// </summary>
    public bool IsTrusted => Verdict == SignatureVerdict.Trusted;

    /// <summary>True if the signature was made by any of the given organisations.</summary>
    /// <remarks>
    /// A signature that does not verify proves nothing about who the file is from, so an unverified
    /// file is never counted as signed by anyone.
    /// </remarks>
    public bool SignedBy(params string[] organisations)
        => IsTrusted && Signer is not null &&
           organisations.Any(o => Signer.Contains(o, StringComparison.OrdinalIgnoreCase));
}

/// <summary>What Windows made of a file's Authenticode signature.</summary>
public enum SignatureVerdict
{
    /// <summary>Signed, unaltered, and chained to a root this computer trusts.</summary>
    Trusted,
    /// <summary>No signature at all.</summary>
    Unsigned,
    /// <summary>Signed, but changed since it was signed.</summary>
    Altered,
    /// <summary>A real signature whose certificate does not chain to a trusted root.</summary>
    UntrustedChain,
    /// <summary>Any other refusal; <see cref="SignatureReport.Code"/> says which.</summary>
    Rejected,
}
