using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>
/// One opened item as it travels to the interface: the container on disk, the working
/// copy, and enough context for the interface to close it safely later - including
/// after a restart, since the marker on disk outlives the process that wrote it.
/// Written inside a working directory; "container" names the encrypted file this
/// working copy belongs to, and a missing "container" or "working" fails deserialization.
/// </summary>
public sealed class SessionMarker
{
    /// <summary>
    /// These JSON names are what markers already on disk contain, so renaming one makes older
    /// markers unreadable.
    /// </summary>
    [JsonPropertyName("container")]
    public required string ContainerPath { get; init; }

    [JsonPropertyName("working")]
    public required string WorkingPath { get; init; }

    [JsonPropertyName("isFolder")]
    public bool IsFolder { get; init; }

    /// <summary>
    /// Optional. A marker without it reads as the default DateTimeOffset.
    /// </summary>
    [JsonPropertyName("openedUtc")]
    public DateTimeOffset OpenedUtc { get; init; }
}

// Source-generated serializer context for the marker.
[JsonSourceGenerationOptions(WriteIndented = false)]
[JsonSerializable(typeof(SessionMarker))]
internal sealed partial class SessionJson : JsonSerializerContext;
