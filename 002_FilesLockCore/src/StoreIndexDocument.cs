using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>The store's index: its format version, the sequence it covers, and its entries.</summary>
internal sealed class StoreIndexDocument
{
    /// <summary>
    /// An absent "v" or "upTo" reads as zero rather than failing.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; init; }

    [JsonPropertyName("upTo")]
    public long UpTo { get; init; }

    [JsonPropertyName("entries")]
    public required List<StoreOp> Entries { get; init; }
}
