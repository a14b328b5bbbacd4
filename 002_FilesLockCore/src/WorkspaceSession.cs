namespace FilesLock.Core;

/// <summary>
/// An open session over a locked folder - the working folder this app holds between opening and
/// locking again, the folder counterpart of <see cref="FileSession"/>.
/// </summary>
public sealed class WorkspaceSession
{
    /// <summary>Where a locked folder's readable working folder is written, beside it.</summary>
    /// <remarks>The same name a single file's working copy would take.</remarks>
    public static string WorkingFolderPath(string containerPath) => FileSession.WorkingCopyPath(containerPath);
}
