using System.Text.Json.Serialization;

namespace FilesLock.Core;

/// <summary>Source-generated JSON metadata for a workspace's saved list.</summary>
[JsonSerializable(typeof(WorkspaceDocument))]
internal sealed partial class WorkspaceJson : JsonSerializerContext
{
}
