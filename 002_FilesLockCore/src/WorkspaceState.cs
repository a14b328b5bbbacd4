/*
 * Describes a workspace as JSON with short property keys, holding a vault root and a list of
 * working items, each with a size, modified ticks and an optional SHA-256 string.
 */
using System.Text.Json.Serialization;

namespace FilesLock.Core;

public sealed class WorkingItem
{
    [JsonPropertyName("p")] public required string VaultPath { get; init; }
    [JsonPropertyName("s")] public long Size { get; init; }
    [JsonPropertyName("m")] public long ModifiedTicks { get; init; }
    [JsonPropertyName("h")] public string? Sha256 { get; init; }
}

internal sealed class WorkspaceDocument
{
    [JsonPropertyName("root")] public required string VaultRoot { get; set; }
    [JsonPropertyName("items")] public required List<WorkingItem> Items { get; init; }
}
