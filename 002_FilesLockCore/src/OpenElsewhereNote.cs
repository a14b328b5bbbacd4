namespace FilesLock.Core;

/// <summary>Which computer and session had a container open, at which generation, and since when.</summary>
public sealed record OpenElsewhereNote(string Computer, string Session, long Generation, DateTimeOffset? Opened);
