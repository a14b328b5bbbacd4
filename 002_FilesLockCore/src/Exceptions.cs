namespace FilesLock.Core;

/// <summary>The base error type for expected, user-facing failures.</summary>
public class FilesLockException : Exception
{
    public FilesLockException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The supplied key/password or backup code is wrong for this container.</summary>
public sealed class InvalidSecretException : FilesLockException
{
    /// <summary>
    /// Takes no inner exception, and the default text is what users see when no message is given.
    /// </summary>
    public InvalidSecretException(string message = "The password or backup code is not correct for this file.")
        : base(message) { }
}

/// <summary>The container file is damaged, truncated, or not a FilesLock container.</summary>
public sealed class CorruptContainerException : FilesLockException
{
    /// <summary>
    /// A message is always required here; pass the underlying error as inner when there is one.
    /// </summary>
    public CorruptContainerException(string message, Exception? inner = null) : base(message, inner) { }
}
