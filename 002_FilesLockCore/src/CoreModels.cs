namespace FilesLock.Core;

public sealed record LockResult(string ContainerPath, IReadOnlyList<string> BackupCodes);

/// <param name="Kind">Whether the container held a single file or a bundle.</param>
/// <param name="FileCount">Number of files (1 for a single file, N for a bundle).</param>
public sealed record UnlockResult(
    string OutputPath,
    string OriginalName,
    long OriginalSize,
    ProtectorKind UsedProtector,
    string UsedProtectorLabel,
    int RemainingBackupCodes,
    ContentKind Kind = ContentKind.File,
    int FileCount = 1)
{
    /// <summary>
    /// Derived from Kind, so a result built without a Kind reports false.
    /// </summary>
    public bool IsBundle => Kind == ContentKind.Bundle;
}

public sealed record ProtectorInfo(ProtectorKind Kind, string Id, string Label, DateTimeOffset CreatedUtc);

public sealed record ContainerInfo(
    int Version,
    string Cipher,
    long ContainerSize,
    IReadOnlyList<ProtectorInfo> Protectors,
    bool IsSealed = false)
{
    public int PasswordCount => Protectors.Count(p => p.Kind == ProtectorKind.Password);
    /// <summary>
    /// Backup codes are stored as RecoveryCode protectors. Like PasswordCount, this rescans
    /// Protectors on every read.
    /// </summary>
    public int BackupCodeCount => Protectors.Count(p => p.Kind == ProtectorKind.RecoveryCode);
}
