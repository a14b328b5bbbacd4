namespace FilesLock.Core;

/// <summary>Raised when a copy is older than what was locked elsewhere, so it is not written over it.</summary>
public sealed class VaultMovedOnException : FilesLockException
{
    /// <summary>
    /// The message is fixed and no inner exception is kept, so callers learn nothing beyond the
    /// type.
    /// </summary>
    public VaultMovedOnException()
        : base("This drive was opened and locked somewhere else after this copy was taken, so this copy was not written over it.", null)
    {
    }
}
