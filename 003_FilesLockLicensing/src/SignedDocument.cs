using System.Text.Json;
using System.Text.Json.Serialization;

namespace FilesLock.Licensing;

/// <summary>
/// A signed envelope: the exact bytes that were signed, and the signature over them.
///
/// The payload travels as an opaque string rather than a nested object on purpose.
/// Re-serialising a deserialised object could change property order or whitespace, and
/// the signature would then fail to verify something that was never tampered with. The
/// only version of the payload worth verifying is the one that was signed.
/// </summary>
public sealed class SignedDocument
{
    /// <summary>
    /// The wire names are fixed, so the envelope format does not follow any serializer naming
    /// policy.
    /// </summary>
    [JsonPropertyName("payload")]
    public required string Payload { get; init; }

    [JsonPropertyName("signature")]
    public required string Signature { get; init; }

    /// <summary>
    /// These options shape only the envelope. The payload is a string inside it, so its signed
    /// bytes are unaffected.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>What a verification attempt found, and is allowed to tell the user.</summary>
public sealed record VerifyResult(
    bool Ok,
    string? Reason,
    string? Detail,
    string? Note,
    string? Kind,
    IReadOnlyDictionary<string, string> Fields)
{
    /// <summary>
    /// A single shared, empty, ordinal dictionary, so a failed result still has non-null Fields.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static VerifyResult Fail(string reason, string? detail = null) =>
        new(false, reason, detail, null, null, EmptyFields);

    /// <summary>
    /// Returns null for an absent key instead of throwing.
    /// </summary>
    public string? Field(string key) =>
        Fields.TryGetValue(key, out var v) ? v : null;
}
