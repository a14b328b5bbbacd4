using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>A wrapped key together with the material needed to unwrap it.</summary>
internal sealed class SealRecord
{
    [JsonPropertyName("algo")]
    public required string Algorithm { get; init; }

    /// <summary>
    /// Byte arrays are stored as Base64 strings; every field is required, so a record missing one
    /// fails to load.
    /// </summary>
    [JsonPropertyName("pub")]
    public required byte[] PublicKey { get; init; }

    [JsonPropertyName("eph")]
    public required byte[] EphemeralPublicKey { get; init; }

    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    [JsonPropertyName("wrapped")]
    public required byte[] Wrapped { get; init; }

    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}
