using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// Whether the opener about to be shipped inside a vault or a self-opening file is the one we
/// published — asked of Windows through its signature, never decided by the file's name.
/// </summary>
public static class Integrity
{
    /// <summary>What the signature the file carries establishes.</summary>
    public static SignatureStatus Check(string path) => CodeSignature.Check(path);

    /// <summary>What to tell the person before the file goes out; <c>null</c> when it is fine.</summary>
    /// <remarks>
    /// An unsigned opener is only a problem for a build that is itself signed: a build without a
    /// certificate has nothing to compare it with, and ships its own unsigned opener.
    /// </remarks>
    public static string? Explain(SignatureStatus result)
    {
        if (!result.IsSigned) return Product.IsSignedBuild ? Loc.T("integrity.unsigned") : null;
        if (!result.IsTrusted) return Loc.T("integrity.broken");
        // Trusted, but by a certificate other than the one this build was signed with.
        return Product.IsSignedBuild && !string.Equals(result.Thumbprint,
                   Product.ExpectedSignerThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
            ? Loc.T("integrity.someoneElse")
            : null;
    }
}
