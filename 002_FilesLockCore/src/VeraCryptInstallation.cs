namespace FilesLock.Core;

/// <summary>A VeraCrypt installation that was found on this machine.</summary>
public sealed record VeraCryptInstallation(string ExecutablePath, string? Version);
