using System.Security.Cryptography;
using System.Text;
using Isopoh.Cryptography.Argon2;

namespace FilesLock.Core;

/// <summary>
/// The cost of opening a container, which is deliberate: people choose short PINs, and an
/// attacker with a stolen drive may try every one of them offline unless each try is made
/// expensive to run.
/// </summary>
/// <remarks>
/// Argon2id (memory-hard), which a GPU cannot run at the rates it runs a plain hash.
/// </remarks>
public static class KeyDerivation
{
    public const int KeySizeBytes = 32;

    /// <summary>
    /// Makes every derivation inside the returned scope remember its answer, so a workspace's
    /// files that share a secret and parameters pay for one derivation instead of one each.
    /// Nothing is stored - the table lives for one thread and for the length of one using
    /// block, and is zeroed when it ends.
    /// </summary>
    public static IDisposable Remember()
    {
        if (_remembered is not null)
        {
            // A nested scope on the same thread: the outermost one owns the table.
            return new Forget(null);
        }
        _remembered = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        return new Forget(_remembered);
    }

    [ThreadStatic] static Dictionary<string, byte[]>? _remembered;

    /// <summary>
    /// Counts only fresh derivations on the current thread. Cache hits do not add to it, and a
    /// rejected parameter set still does.
    /// </summary>
    [ThreadStatic] internal static int Derivations;

    /// <remarks>
    /// Keyed by a SHA-256 digest of the secret and every parameter, so the table never holds
    /// the secret itself.
    /// </remarks>
    static string Slot(string secret, KdfParameters parameters) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            secret + "\0" + Convert.ToBase64String(parameters.Salt) + "\0" + parameters.MemoryKiB + "\0" + parameters.Iterations + "\0" + parameters.Lanes)));

    public static byte[] DeriveKey(string secret, KdfParameters parameters)
    {
        if (_remembered is not null)
        {
            var slot = Slot(secret, parameters);
            // Both directions clone, so the caller may zero its key and Dispose may zero the
            // table's copy without either touching the other.
            if (_remembered.TryGetValue(slot, out var hit)) return (byte[])hit.Clone();
            var fresh = DeriveFresh(secret, parameters);
            _remembered[slot] = (byte[])fresh.Clone();
            return fresh;
        }
        return DeriveFresh(secret, parameters);
    }

    static byte[] DeriveFresh(string secret, KdfParameters parameters)
    {
        Derivations++;
        if (!string.Equals(parameters.Algorithm, KdfParameters.Argon2id, StringComparison.Ordinal))
            throw new NotSupportedException($"Unsupported KDF '{parameters.Algorithm}'. This build understands Argon2id only.");
        // The header's values are checked before Argon2 claims any memory. The memory ceiling of
        // 2,097,152 KiB is 2 GiB.
        if (parameters.Salt.Length < 8) throw new CryptographicException("Salt is too short; the container header is corrupt.");
        if (parameters.MemoryKiB < 8 || parameters.MemoryKiB > 2_097_152 || parameters.Iterations < 1 || parameters.Iterations > 64 || parameters.Lanes < 1 || parameters.Lanes > 64)
            throw new CryptographicException("The container declares implausible KDF parameters.");

        byte[] secretBytes = Encoding.UTF8.GetBytes(secret);
        // Taken outside the try, so the Release in finally runs only after a slot was actually
        // acquired.
        Concurrency.Wait();
        try
        {
            using var argon = new Argon2(new Argon2Config
            {
                Type = Argon2Type.HybridAddressing, // id
                Version = Argon2Version.Nineteen, // 0x13
                Password = secretBytes,
                Salt = parameters.Salt,
                MemoryCost = parameters.MemoryKiB,
                TimeCost = parameters.Iterations,
                Lanes = parameters.Lanes,
                Threads = parameters.Lanes,
                HashLength = KeySizeBytes,
                SecureArrayCall = Allocator
            });
            using var hash = argon.Hash();
            return hash.Buffer.ToArray();
        }
        catch (OutOfMemoryException e)
        {
            // This is integer division: the default 65536 KiB reports as 64 MB, and anything under
            // 1024 KiB reports as 0 MB.
            throw new FilesLockException(
                $"Not enough memory to check the password: this needs about {parameters.MemoryKiB / 1024} MB free. " +
                $"Close some programs and try again.", e);
        }
        finally
        {
            Concurrency.Release();
            // Only the byte copy can be wiped; the secret string itself is immutable and stays as
            // it is.
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    // Best-effort: a failure to lock memory is ignored rather than failing the derivation.
    static readonly Isopoh.Cryptography.SecureArray.SecureArrayCall Allocator =
        new(Isopoh.Cryptography.SecureArray.SecureArray.DefaultCall.ZeroMemory,
            (memory, size) =>
            {
                Isopoh.Cryptography.SecureArray.SecureArray.DefaultCall.LockMemory.Invoke(memory, size);
                return null;
            },
            Isopoh.Cryptography.SecureArray.SecureArray.DefaultCall.UnlockMemory,
            "FilesLock best-effort locking allocator");

    // At most two derivations at once: each holds its full memory cost.
    static readonly SemaphoreSlim Concurrency = new(2, 2);

    sealed class Forget : IDisposable
    {
        Dictionary<string, byte[]>? _owned;

        public Forget(Dictionary<string, byte[]>? owned) => _owned = owned;

        public void Dispose()
        {
            // This does nothing for a nested scope, a second Dispose, or a Dispose on another
            // thread, whose thread-static table differs.
            if (_owned is null || !ReferenceEquals(_remembered, _owned)) return;
            foreach (var key in _owned.Values) CryptographicOperations.ZeroMemory(key);
            _owned.Clear();
            _remembered = null;
        }
    }
}
