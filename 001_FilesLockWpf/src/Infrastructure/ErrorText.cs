using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>What a failure says to the person, in the language showing.</summary>
public static class ErrorText
{
    /// <summary>The exception's message; in Arabic, its translation where
    /// <see cref="ArabicMessages"/> has one.</summary>
    public static string For(Exception error) =>
        Loc.IsRightToLeft && ArabicMessages.Exact(error.Message) is { } arabic ? arabic : error.Message;
}
