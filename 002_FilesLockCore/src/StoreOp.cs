/*
 * Maps one recorded operation to short JSON keys; a record lacking "op" or "p" fails to load,
 * while the other keys may be absent.
 */
using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>One operation recorded in the store's journal or index.</summary>
internal sealed class StoreOp
{
    [JsonPropertyName("op")]
    public required string Op { get; init; }

    [JsonPropertyName("p")]
    public required string Path { get; init; }

    [JsonPropertyName("to")]
    public string? To { get; init; }

    [JsonPropertyName("o")]
    public string? ObjectId { get; init; }

    /// <summary>
    /// An absent "s" or "m" reads as zero rather than failing.
    /// </summary>
    [JsonPropertyName("s")]
    public long Size { get; init; }

    [JsonPropertyName("m")]
    public long ModifiedTicks { get; init; }

    [JsonPropertyName("h")]
    public string? Sha256 { get; init; }
}
