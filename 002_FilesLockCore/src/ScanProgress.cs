namespace FilesLock.Core;

/// <summary>
/// One tick of a folder sweep's progress: how far it is, the time left when it can be
/// estimated, and whether that estimate comes from a measured earlier sweep.
/// </summary>
public sealed record ScanProgress(double Fraction, TimeSpan? Remaining, bool Measured);

/// <summary>
/// How fast this machine works through each sweep, remembered per sweep so progress can
/// be estimated.
/// </summary>
public sealed class ScanMemory
{
    /// <summary>
    /// Keys are compared case-insensitively, so sweep names differing only in letter case share one
    /// remembered duration.
    /// </summary>
    public Dictionary<string, double> Seconds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
