using System.Text.Json.Serialization;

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
/// Serialized by member name, so renaming a member makes existing containers unreadable; its
/// number is bound into every wrap, so reordering does too.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ProtectorKind>))]
public enum ProtectorKind
{
    Password,
    RecoveryCode,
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
/// The whole header, as its JSON body.
/// Reading throws if any required member is absent; byte arrays are written as base64 strings.
/// </summary>
public sealed class ContainerHeader
{
    // Short, stable property names keep the cleartext prefix small and the format compact.
    /// <summary>Format version.</summary>
    [JsonPropertyName("v")]
    public required int Version { get; init; }

    /// <summary>Cipher name.</summary>
    [JsonPropertyName("cipher")]
    public required string Cipher { get; init; }

    /// <summary>Id tying the protectors to this file.</summary>
    [JsonPropertyName("containerId")]
    public required byte[] ContainerId { get; init; }

    /// <summary>Plaintext chunk size in bytes.</summary>
    [JsonPropertyName("chunkSize")]
    public required int ChunkSize { get; init; }

    /// <summary>Base of every chunk nonce.</summary>
    [JsonPropertyName("nonceBase")]
    public required byte[] NonceBase { get; init; }

    /// <summary>The sealed metadata.</summary>
    [JsonPropertyName("meta")]
    public required EncryptedMetadata Meta { get; init; }

    /// <summary>The protector list.</summary>
    [JsonPropertyName("protectors")]
    public required List<ProtectorRecord> Protectors { get; init; }

    /// <summary>
    /// The seal, if there is one.
    /// A null seal is left out of the JSON entirely, as are a null Label or Selector, because the
    /// context ignores nulls when writing.
    /// </summary>
    [JsonPropertyName("seal")]
    public SealRecord? Seal { get; init; }
}

/// <summary>One way back in, as stored in the file and as read from it.</summary>
public sealed class ProtectorRecord
{
    /// <summary>Which kind of protection this is.</summary>
    [JsonPropertyName("kind")]
    public required ProtectorKind Kind { get; init; }

    /// <summary>The protector's own id.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// What the user called it.
    /// The only settable member here, so a label can change on an existing record without
    /// rebuilding it.
    /// </summary>
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    /// <summary>When it was added.</summary>
    [JsonPropertyName("createdUtc")]
    public required DateTimeOffset CreatedUtc { get; init; }

    /// <summary>The selector, if the method has one.</summary>
    [JsonPropertyName("selector")]
    public byte[]? Selector { get; init; }

    /// <summary>The KDF settings the wrap key is derived with.</summary>
    [JsonPropertyName("kdf")]
    public required KdfJson Kdf { get; init; }

    /// <summary>The wrap nonce.</summary>
    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    /// <summary>The master key, wrapped.</summary>
    [JsonPropertyName("wrapped")]
    public required byte[] Wrapped { get; init; }

    /// <summary>The wrap's tag.</summary>
    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}

/// <summary>The sealed part of the file.</summary>
public sealed class EncryptedMetadata
{
    /// <summary>Nonce for the metadata blob.</summary>
    [JsonPropertyName("nonce")]
    public required byte[] Nonce { get; init; }

    /// <summary>The JSON payload, encrypted.</summary>
    [JsonPropertyName("blob")]
    public required byte[] Blob { get; init; }

    /// <summary>The blob's tag.</summary>
    [JsonPropertyName("tag")]
    public required byte[] Tag { get; init; }
}

/// <summary>A KDF's settings as JSON.</summary>
public sealed class KdfJson
{
    /// <summary>The algorithm's name.</summary>
    [JsonPropertyName("algo")]
    public required string Algorithm { get; init; }

    /// <summary>The salt.</summary>
    [JsonPropertyName("salt")]
    public required byte[] Salt { get; init; }

    /// <summary>Memory cost in KiB.</summary>
    [JsonPropertyName("memKiB")]
    public required int MemoryKiB { get; init; }

    /// <summary>Number of passes.</summary>
    [JsonPropertyName("iters")]
    public required int Iterations { get; init; }

    /// <summary>Parallelism.</summary>
    [JsonPropertyName("lanes")]
    public required int Lanes { get; init; }

    /// <summary>Captures parameters as their on-disk form.</summary>
    public static KdfJson From(KdfParameters p) => new()
    {
        Algorithm = p.Algorithm, Salt = p.Salt, MemoryKiB = p.MemoryKiB,
        Iterations = p.Iterations, Lanes = p.Lanes,
    };

    /// <summary>Converts back to the parameter record.</summary>
    public KdfParameters ToParameters() =>
        new(Algorithm, Salt, MemoryKiB, Iterations, Lanes);
}

/// <summary>What the sealed metadata actually says, after decryption.</summary>
public sealed class MetadataPayload
{
    /// <summary>The original file's name.</summary>
    [JsonPropertyName("name")]
    public required string OriginalName { get; init; }

    /// <summary>Its size in bytes.</summary>
    [JsonPropertyName("size")]
    public required long OriginalSize { get; init; }

    /// <summary>SHA-256 of the original.</summary>
    [JsonPropertyName("sha256")]
    public required byte[] Sha256 { get; init; }

    /// <summary>When it was locked.</summary>
    [JsonPropertyName("lockedUtc")]
    public required DateTimeOffset LockedUtc { get; init; }

    /// <summary>What kind of thing it was.</summary>
    [JsonPropertyName("kind")]
    public ContentKind Kind { get; init; }

    /// <summary>
    /// How many entries a folder or batch held.
    /// Like Kind, this is not required; a missing "entries" reads as 0.
    /// </summary>
    [JsonPropertyName("entries")]
    public int EntryCount { get; init; }
}
