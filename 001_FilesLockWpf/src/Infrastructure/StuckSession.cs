namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// An open file that would not lock — known to stay open, with the reason, so committing
/// everywhere can say what it left behind rather than leaving locked only what it could.
/// </summary>
public sealed record StuckSession(OpenSession Session, string Reason);
