using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>Source-generated JSON metadata for the store's documents.</summary>
[JsonSerializable(typeof(StoreJournal))]
[JsonSerializable(typeof(StoreIndexDocument))]
[JsonSerializable(typeof(SealRecord))]
internal sealed partial class StoreJson : JsonSerializerContext
{
}
