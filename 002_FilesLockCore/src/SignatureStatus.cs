namespace FilesLock.Core;

/// <summary>
/// What a signature inside the file itself establishes.
/// </summary>
public sealed record SignatureStatus(
    /// <summary>Whether the file carries signature data at all - the thumbprint it names is then meaningful.</summary>
    bool IsSigned,
    /// <summary>Whether that signature verifies and chains to a root the machine trusts.</summary>
    bool IsTrusted,
    /// <summary>The certificate's subject, as the signature states it - the file's own claim about who signed
    /// it, subject to <see cref="IsTrusted"/> for whether to believe.</summary>
    string? Subject,
    /// <summary>The certificate's thumbprint.</summary>
    string? Thumbprint,
    /// <summary>Why <see cref="IsGood"/> is false: the file is not signed, or its signature does not verify.</summary>
    string? Problem)
{
    /// <summary>
    /// The full answer: signed, and by a certificate this machine trusts.
    /// </summary>
    public bool IsGood => IsSigned && IsTrusted;

    /// <summary>
    /// Everything false and null, so IsGood is false. Problem is null when the caller gives no
    /// reason.
    /// </summary>
    public static SignatureStatus Unsigned(string? problem = null)
        => new(false, false, null, null, problem);
}
