using System.Security.Cryptography;

namespace FilesLock.Core;

/// <summary>
/// The parameters a container declares for deriving its key, stored in every header.
/// Because a container is opened with the parameters it declares itself, changing the
/// costs below later changes nothing about files already made.
/// </summary>
public sealed record KdfParameters(
    string Algorithm,
    byte[] Salt,
    int MemoryKiB,
    int Iterations,
    int Lanes)
{
    /// <summary>
    /// DeriveFresh compares against this exact string ordinally, so a header naming any other
    /// algorithm, even in different letter case, is refused.
    /// </summary>
    public const string Argon2id = "Argon2id";

    /// <summary>For passwords - the full cost, paid once per open.</summary>
    public static KdfParameters ForPassword() => new(
        Argon2id, RandomNumberGenerator.GetBytes(16), 65536, 3, 4);

    /// <summary>For recovery codes, which are high-entropy by construction and meant to be typed.</summary>
    public static KdfParameters ForRecoveryCode() => new(
        Argon2id, RandomNumberGenerator.GetBytes(16), 8192, 2, 2);
}
