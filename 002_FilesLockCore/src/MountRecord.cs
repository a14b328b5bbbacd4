namespace FilesLock.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Identity of one data file: path, size, time and an optional hash - what a temp file had the
/// moment FilesLock restored it from a sealed vault.
/// </summary>
public sealed class MountIdentity
{
    /// <summary>The normalized path of the data file.</summary>
    [JsonPropertyName("p")]
    public required string Path { get; init; }

    /// <summary>The size in bytes.</summary>
    [JsonPropertyName("s")]
    public long Size { get; init; }

    /// <summary>The modified time, in UTC ticks.</summary>
    [JsonPropertyName("m")]
    public long ModifiedTicks { get; init; }

    /// <summary>The SHA-256 hex, if known.</summary>
    [JsonPropertyName("h")]
    public string? Sha256 { get; init; }
}

/// <summary>The record of one mounted session, stored via <see cref="StateFile"/>.</summary>
public sealed class MountRecord
{
    /// <summary>The path of the vault, normalized.</summary>
    [JsonPropertyName("root")]
    public required string VaultRoot { get; set; }

    /// <summary>The path of the mounted data directory.</summary>
    [JsonPropertyName("folder")]
    public required string Folder { get; init; }

    /// <summary>The id of the vault, in <see cref="VaultLayout.MetadataName"/>.</summary>
    [JsonPropertyName("id")]
    public required string VaultId { get; init; }

    /// <summary>The vault's name.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>The committed relative paths: root-relative paths a session has handed back to the OS.</summary>
    [JsonPropertyName("paths")]
    public required List<string> Paths { get; init; }

    /// <summary>The nonce of the sequence this mount loaded, never changed afterwards.</summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = "";

    /// <summary>The process id that owns this mount, or <c>0</c> for an external or legacy mount.</summary>
    [JsonPropertyName("pid")]
    public int OwnerPid { get; init; }

    /// <summary>
    /// The owner's process start time, in UTC ticks, or <c>0</c>.
    ///
    /// PIDs are reused. A PID alone is not an owner; PID plus start time is
    /// effectively unique.
    /// </summary>
    [JsonPropertyName("since")]
    public long OwnerStarted { get; init; }
}

/// <summary>AOT-safe serialization for the mount state.</summary>
[JsonSerializable(typeof(MountIdentity))]
[JsonSerializable(typeof(MountRecord))]
internal sealed partial class MountJson : JsonSerializerContext { }
