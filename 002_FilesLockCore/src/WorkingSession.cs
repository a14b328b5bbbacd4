using System.Text.Json.Serialization;

namespace FilesLock.Core;

// Marker written inside a working directory. "container" names the encrypted file this
// working copy belongs to.
internal sealed class SessionMarker
{
    /// <summary>
    /// These JSON names are the stored format, so renaming one stops existing markers from reading.
    /// A missing "container" or "working" fails deserialization.
    /// </summary>
    [JsonPropertyName("container")] public required string ContainerPath { get; init; }
    [JsonPropertyName("working")] public required string WorkingPath { get; init; }
    [JsonPropertyName("isFolder")] public bool IsFolder { get; init; }
    [JsonPropertyName("openedUtc")] public DateTimeOffset OpenedUtc { get; init; }
}

// Source-generated serializer context for the marker.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(SessionMarker))]
internal sealed partial class SessionJson : JsonSerializerContext;
