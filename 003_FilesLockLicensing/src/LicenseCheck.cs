namespace FilesLock.Licensing;

/// <summary>The outcome of checking the installed licence: its state, the licence, and why.</summary>
public sealed record LicenseCheck(
    LicenseState State,
    License? License,
    string? Reason = null,
    string? Detail = null);

/// <summary>How this machine is licensed.</summary>
public enum LicenseState
{
    /// <summary>No licence is installed: the free plan.</summary>
    None,
    Active,
    Expired,
    WrongMachine,
    /// <summary>The clock stands more than a day behind the furthest time seen.</summary>
    ClockTampered,
    Invalid,
    /// <summary>The licence uses a version or critical key this build does not know.</summary>
    NewerVersionRequired,
}
