namespace FilesLock.Licensing;

/// <summary>The outcome of checking the installed licence: its state, the licence, and why.</summary>
public sealed record LicenseCheck(
    LicenseState State,
    License? License,
    string Reason,
    string? Detail);
