using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>A wrapped key together with the material needed to unwrap it: who sealed a container, with the key wrapped for it.</summary>
public sealed class SealRecord
{
    /// <summary>Algorithm name.</summary>
    [JsonPropertyName("algo")]
    public required string Algorithm { get; init; }

    /// <summary>
    /// Signer's public key.
    /// Byte arrays are stored as Base64 strings; every field is required, so a record missing one
    /// fails to load.
    /// </summary>
    [JsonPropertyName("pub")]
    public required byte[] PublicKey { get; init; }

    /// <summary>Ephemeral public key, for the wrapped key.</summary>
    [JsonPropertyName("eph")]
    public required byte[] EphemeralPublicKey { get; init; }

    /// <summary>Wrap nonce.</summary>
    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    /// <summary>The key, wrapped for the recipient.</summary>
    [JsonPropertyName("wrapped")]
    public required byte[] Wrapped { get; init; }

    /// <summary>Wrap tag.</summary>
    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}
