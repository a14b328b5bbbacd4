namespace FilesLock.Core;

/// <summary>
/// One file or folder that is currently readable and can be locked back.
/// </summary>
/// <param name="WorkingPath">The copy - a file, or a whole decoded folder.</param>
public sealed record OpenItem(
    OpenItemKind Kind,
    string ContainerPath,
    string WorkingPath,
    string? MarkerPath,
    string? VaultRoot,
    bool IsSealed,
    DateTimeOffset? OpenedUtc)
{
    /// <summary>True for copies found without a live session, unless the copy is sealed.</summary>
    public bool NeedsSecretToLock => Kind is OpenItemKind.OrphanCopy or OpenItemKind.StrayVaultCopy && !IsSealed;
    public bool CanLock => Kind != OpenItemKind.StrayVaultCopy;   // no opener, nothing to type at

    /// <summary>
    /// Trailing separators are trimmed first, so a folder path such as 'C:\Work\Docs\' yields
    /// 'Docs' rather than an empty name.
    /// </summary>
    public string DisplayName => Path.GetFileName(WorkingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}
