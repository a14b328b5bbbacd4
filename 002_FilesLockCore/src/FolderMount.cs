using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>
/// What a temp file had the moment FilesLock restored it from a sealed vault.
/// </summary>
internal sealed class MountIdentity
{
    /// <summary>Path of the restored temp file.</summary>
    [JsonPropertyName("p")]
    public required string Path { get; init; }

    /// <summary>The length in bytes, as restored.</summary>
    [JsonPropertyName("s")]
    public long Size { get; init; }

    /// <summary>Last-write time in ticks, as restored.</summary>
    [JsonPropertyName("m")]
    public long ModifiedTicks { get; init; }

    /// <summary>SHA-256 of the bytes that were restored.</summary>
    [JsonPropertyName("h")]
    public string Sha256 { get; init; }
}

/// <summary>
/// The marker FilesLock keeps for a mounted vault's folder.
/// </summary>
public sealed class MountRecord
{
    /// <summary>The locked vault this mount came from.</summary>
    [JsonPropertyName("root")]
    public required string VaultRoot { get; set; }

    /// <summary>The folder FilesLock knows as this vault's mount.</summary>
    [JsonPropertyName("folder")]
    public required string Folder { get; init; }

    /// <summary>The folder vault's identity.</summary>
    [JsonPropertyName("id")]
    public required string VaultId { get; init; }

    /// <summary>The folder's own name.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Root-relative paths a session has handed back to the OS.
    /// </summary>
    [JsonPropertyName("paths")]
    public required List<string> Paths { get; init; }

    /// <summary>The PID of the process that owns this mount.</summary>
    [JsonPropertyName("pid")]
    public int OwnerPid { get; init; }

    /// <summary>
    /// The owner's start time, in ticks.
    ///
    /// PIDs are reused. A PID alone is not an owner; PID plus start time is
    /// effectively unique.
    /// </summary>
    [JsonPropertyName("since")]
    public long OwnerStarted { get; init; }

    /// <summary>
    /// A nonce for this mount, never changed afterwards.
    /// </summary>
    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = "";
}
