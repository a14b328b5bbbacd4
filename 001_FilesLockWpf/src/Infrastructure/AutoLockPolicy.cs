namespace FilesLock.Wpf.Infrastructure;

/// <summary>What the auto-lock does with one open item on this beat.</summary>
public enum AutoLockAction { Wait, Warn, Lock }

/// <summary>
/// When an open item locks itself: once nobody has touched the computer for the chosen time and
/// the item was not written to in that time, it is warned about, and locked when
/// <see cref="WarningPeriod"/> has passed since. A file another program holds is never locked
/// underneath it.
/// </summary>
public static class AutoLockPolicy
{
    /// <summary>How long the warning stands before the lock.</summary>
    public static readonly TimeSpan WarningPeriod = TimeSpan.FromSeconds(30);

    /// <param name="idle">Since anyone touched the computer.</param>
    /// <param name="limit">The chosen time away; null when items never lock themselves.</param>
    /// <param name="heldOpen">Another program has the item open.</param>
    /// <param name="sinceLastWrite">Since the item last changed.</param>
    /// <param name="warnedAgo">Since the warning was given; null when none was.</param>
    public static AutoLockAction Decide(TimeSpan idle, TimeSpan? limit, bool heldOpen,
                                        TimeSpan sinceLastWrite, TimeSpan? warnedAgo)
    {
        if (limit is not { } after || heldOpen || idle < after || sinceLastWrite < after)
            return AutoLockAction.Wait;
        return warnedAgo >= WarningPeriod ? AutoLockAction.Lock : AutoLockAction.Warn;
    }
}
