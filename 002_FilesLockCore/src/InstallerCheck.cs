namespace FilesLock.Core;

/// <summary>What checking a downloaded installer found.</summary>
public enum InstallerVerdict
{
    /// <summary>The file carries no digital signature.</summary>
    Unsigned,
    /// <summary>The signature does not hold: the file changed after signing, or its certificate is not trusted.</summary>
    BadSignature,
    /// <summary>Signed, but by someone other than the expected publisher.</summary>
    WrongSigner,
    /// <summary>Signed by the expected publisher and unaltered since.</summary>
    Signed,
    /// <summary>Byte for byte the release as published, matched by its pinned SHA-256.</summary>
    KnownRelease,
}

/// <summary>An installer and the verdict on it; only an accepted one is ever run.</summary>
/// <param name="Signer">Who the signature names, when there is one.</param>
public sealed record InstallerCheck(string Path, InstallerVerdict Verdict, string? Signer)
{
    /// <summary>True when the installer is the publisher's, by its signature or its known hash.</summary>
    public bool Accepted => Verdict is InstallerVerdict.Signed or InstallerVerdict.KnownRelease;
}
