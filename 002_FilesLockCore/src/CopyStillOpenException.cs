namespace FilesLock.Core;

/// <summary>Raised when a readable copy is still open, naming the generation it belongs to.</summary>
public sealed class CopyStillOpenException : FilesLockException
{
    /// <summary>
    /// No inner exception is carried; the generation is the only detail beyond the message.
    /// </summary>
    public CopyStillOpenException(string message, long generation)
        : base(message, null)
    {
        Generation = generation;
    }

    public long Generation { get; }
}
