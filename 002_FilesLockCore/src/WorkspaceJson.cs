namespace FilesLock.Core
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::FilesLock.Core.WorkspaceDocument))]
    internal sealed partial class WorkspaceJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
