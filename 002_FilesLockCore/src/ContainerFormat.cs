using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Isopoh.Cryptography.Argon2;

namespace FilesLock.Core;

[JsonSourceGenerationOptions(
    WriteIndented = false,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ContainerHeader))]
[JsonSerializable(typeof(MetadataPayload))]
internal sealed partial class ContainerJson : JsonSerializerContext
{
}

/// <summary>
/// Serialized by member name, so renaming a member makes existing containers unreadable, while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProtectorKind>))]
public enum ProtectorKind
{
    Passphrase,
    Recovery,
    KeyFile
}

[JsonConverter(typeof(JsonStringEnumConverter<ContentKind>))]
public enum ContentKind
{
    /// <summary>
    /// File must stay first: a metadata payload without "kind" reads as the enum's default value,
    /// which is File.
    /// </summary>
    File,
    Directory,
    Bundle
}

/// <summary>
/// Reading throws if any required member is absent; byte arrays are written as base64 strings.
/// </summary>
public sealed class ContainerHeader
{
    // Short, stable property names keep the cleartext prefix small and the format compact.
    [JsonPropertyName("v")]
    public required int Version { get; init; }

    [JsonPropertyName("cipher")]
    public required string Cipher { get; init; }

    [JsonPropertyName("containerId")]
    public required byte[] ContainerId { get; init; }

    [JsonPropertyName("chunkSize")]
    public required int ChunkSize { get; init; }

    [JsonPropertyName("nonceBase")]
    public required byte[] NonceBase { get; init; }

    [JsonPropertyName("meta")]
    public required EncryptedMetadata Meta { get; init; }

    [JsonPropertyName("protectors")]
    public required List<ProtectorRecord> Protectors { get; init; }

    /// <summary>
    /// A null seal is left out of the JSON entirely, as are a null Label or Selector, because the
    /// context ignores nulls when writing.
    /// </summary>
    [JsonPropertyName("seal")]
    public SealRecord? Seal { get; init; }
}

public sealed class ProtectorRecord
{
    [JsonPropertyName("kind")]
    public required ProtectorKind Kind { get; init; }

    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// The only settable member here, so a label can change on an existing record without
    /// rebuilding it.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("createdUtc")]
    public required DateTimeOffset CreatedUtc { get; init; }

    [JsonPropertyName("selector")]
    public byte[]? Selector { get; init; }

    [JsonPropertyName("kdf")]
    public required KdfJson Kdf { get; init; }

    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    [JsonPropertyName("wrapped")]
    public required byte[] Wrapped { get; init; }

    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}

public sealed class EncryptedMetadata
{
    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    [JsonPropertyName("blob")]
    public required byte[] Blob { get; init; }

    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}

public sealed class SealRecord
{
    [JsonPropertyName("algo")]
    public required string Algorithm { get; init; }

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

public sealed class KdfJson
{
    [JsonPropertyName("algo")]
    public required string Algorithm { get; init; }

    [JsonPropertyName("salt")]
    public required byte[] Salt { get; init; }

    [JsonPropertyName("memKiB")]
    public required int MemoryKiB { get; init; }

    [JsonPropertyName("iters")]
    public required int Iterations { get; init; }

    [JsonPropertyName("lanes")]
    public required int Lanes { get; init; }
}

public sealed class MetadataPayload
{
    [JsonPropertyName("name")]
    public required string OriginalName { get; init; }

    [JsonPropertyName("size")]
    public required long OriginalSize { get; init; }

    [JsonPropertyName("sha256")]
    public required byte[] Sha256 { get; init; }

    [JsonPropertyName("lockedUtc")]
    public required DateTimeOffset LockedUtc { get; init; }

    [JsonPropertyName("kind")]
    public ContentKind Kind { get; init; }

    /// <summary>
    /// Like Kind, this is not required; a missing "entries" reads as 0.
    /// </summary>
    [JsonPropertyName("entries")]
    public int EntryCount { get; init; }
}
