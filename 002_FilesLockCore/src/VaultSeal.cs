using System.Security.Cryptography;

namespace FilesLock.Core;

/// <summary>Wraps file keys to a vault's ECDH P-256 public key.</summary>
/// <remarks>
/// Only the public key is needed to wrap, so a file key can be sealed when a file is added without
/// anyone's password on hand at that moment.
/// </remarks>
public static class VaultSeal
{
    /// <summary>The algorithm every seal is made with.</summary>
    public const string Algorithm = "ECDH-P256+HKDF-SHA256+AES-256-GCM";

    /// <summary>
    /// Bound into every derived key; changing it makes every existing seal fail to unwrap.
    /// </summary>
    static readonly byte[] Info = "flock-vault-seal-v1"u8.ToArray();
    const int TagSize = 16, NonceSize = 12;

    /// <summary>A fresh ECDH P-256 private scalar and its matching public key, SubjectPublicKeyInfo DER.</summary>
    public static (byte[] PrivateScalar, byte[] PublicKey) NewKeyPair()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // Only D is kept as the private half; Unwrap rebuilds Q from the public key stored in the
        // seal.
        return (key.ExportParameters(true).D!, key.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Wraps <paramref name="fileKey"/> so that only the holder of <paramref name="publicKey"/>'s private key can unwrap it.</summary>
    /// <remarks>The ephemeral key pair this generates is thrown away right after — only its public half is kept.</remarks>
    public static SealRecord Wrap(byte[] publicKey, byte[] fileKey, byte[] containerId)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(publicKey, out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var kek = Kek(ephemeral, recipient.PublicKey, containerId);
        try
        {
            // Every wrap has a fresh ephemeral key and a fresh random nonce, so no key-encryption
            // key and nonce pair repeats.
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var wrapped = new byte[fileKey.Length];
            var tag = new byte[TagSize];
            using var aes = new AesGcm(kek, TagSize);
            // The container id is both the HKDF salt and part of the associated data, so a seal
            // copied into another container fails to unwrap.
            aes.Encrypt(nonce, fileKey, wrapped, tag, Aad(containerId));
            return new SealRecord
            {
                Algorithm = Algorithm, PublicKey = publicKey,
                EphemeralPublicKey = ephemeral.PublicKey.ExportSubjectPublicKeyInfo(),
                Nonce = nonce, Wrapped = wrapped, Tag = tag
            };
        }
        finally { CryptographicOperations.ZeroMemory(kek); }
    }

    /// <summary>Recovers a file key from its wrapped form, using the vault's private scalar.</summary>
    public static byte[] Unwrap(SealRecord seal, byte[] privateScalar, byte[] containerId)
    {
        // Checked before any key work, so an unknown algorithm fails with its own message.
        if (seal.Algorithm != Algorithm)
            throw new CorruptContainerException("This vault was sealed by a newer version of Files Lock.");
        try
        {
            using var recipient = ECDiffieHellman.Create();
            recipient.ImportSubjectPublicKeyInfo(seal.PublicKey, out _);
            // The public point comes from the seal's stored key, so the private scalar must belong to
            // that key.
            using var me = ECDiffieHellman.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = recipient.ExportParameters(false).Q, D = privateScalar
            });
            using var theirs = ECDiffieHellman.Create();
            theirs.ImportSubjectPublicKeyInfo(seal.EphemeralPublicKey, out _);
            var kek = Kek(me, theirs.PublicKey, containerId);
            try
            {
                var fileKey = new byte[seal.Wrapped.Length];
                using var aes = new AesGcm(kek, TagSize);
                aes.Decrypt(seal.Nonce, seal.Wrapped, seal.Tag, fileKey, Aad(containerId));
                return fileKey;
            }
            finally { CryptographicOperations.ZeroMemory(kek); }
        }
        // A wrong scalar, altered bytes or stored keys, or a different container id all fail the
        // key work or the tag and surface as CorruptContainerException.
        catch (CryptographicException) { throw new CorruptContainerException("This vault's seal does not match its key. The file may have been altered."); }
    }

    static byte[] Kek(ECDiffieHellman mine, ECDiffieHellmanPublicKey theirs, byte[] containerId)
    {
        // The raw shared secret is only ever used through HKDF and is zeroed once the key is
        // derived.
        var shared = mine.DeriveRawSecretAgreement(theirs);
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, containerId, Info); }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }

    static byte[] Aad(byte[] containerId)
    {
        var label = "flock-seal"u8.ToArray();
        var aad = new byte[label.Length + containerId.Length];
        label.CopyTo(aad, 0); containerId.CopyTo(aad, label.Length);
        return aad;
    }
}
