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
    public bool NeedsSecretToLock => Kind is OpenItemKind.File or OpenItemKind.Folder or OpenItemKind.OrphanCopy or OpenItemKind.StrayVaultCopy && !IsSealed;
    public bool CanLock => Kind != OpenItemKind.StrayVaultCopy;   // no opener, nothing to type at

    /// <summary>
    /// Trailing separators are trimmed first, so a folder path such as 'C:\Work\Docs\' yields
    /// 'Docs' rather than an empty name.
    /// </summary>
    public string DisplayName => Path.GetFileName(WorkingPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
}

/// <summary>What an <see cref="OpenItem"/> is.</summary>
public enum OpenItemKind
{
    /// <summary>A single file opened beside its container. Must stay first: it is the default.</summary>
    File,
    /// <summary>A folder container opened into a working folder.</summary>
    Folder,
    /// <summary>A vault, open where it stands.</summary>
    Vault,
    /// <summary>A second open copy of a vault, found by itself; it can only be thrown away.</summary>
    StrayVaultCopy,
    /// <summary>A working copy found without a live session behind it.</summary>
    OrphanCopy,
}
