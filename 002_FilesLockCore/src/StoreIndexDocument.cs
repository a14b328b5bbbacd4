using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>The store's index: its format version, the sequence it covers, and its entries - a snapshot of the whole folder up to 'upTo'.</summary>
internal sealed class StoreIndexDocument
{
    /// <summary>
    /// An absent "v" reads as 2 and an absent "upTo" as zero, rather than failing.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; init; } = 2;

    [JsonPropertyName("upTo")]
    public long UpTo { get; init; }

    [JsonPropertyName("entries")]
    public required List<StoreOp> Entries { get; init; }
}
