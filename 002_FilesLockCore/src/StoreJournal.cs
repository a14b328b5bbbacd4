using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>
/// The store's journal: a sequence number and the operations it lists.
/// </summary>
internal sealed class StoreJournal
{
    [JsonPropertyName("seq")]
    public long Sequence { get; init; }

    /// <summary>
    /// Required, so a journal without "ops" fails to load instead of yielding null.
    /// </summary>
    [JsonPropertyName("ops")]
    public required List<StoreOp> Ops { get; init; }
}
