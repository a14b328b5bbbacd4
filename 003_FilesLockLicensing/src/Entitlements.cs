using System;
using System.Collections.Generic;

namespace FilesLock.Licensing;

/// <summary>What a verified licence may do.</summary>
/// <remarks>
/// Names match the console capability keys and the gate's reasons, and change nothing else.
/// </remarks>
public sealed record Entitlements
{
    /// <summary>The free entitlement - never expires, always the baseline.</summary>
    public static readonly Entitlements Free = new(20, 10L * 1024 * 1024, 100L * 1024 * 1024, new HashSet<string> { "console", "packages" });

    /// <summary>
    /// This constructor leaves MonthlyAdvancedLocks and MaxBytesAdvanced at 0, so Free allows no
    /// advanced locks in the gate. Free allows 10 MiB (10,485,760 bytes) per item and 100 MiB
    /// (104,857,600 bytes) in total.
    /// </summary>
    public Entitlements(int maxLockedItems, long maxBytesPerItem, long maxBytesTotal, HashSet<string> features)
    {
        MaxLockedItems = maxLockedItems;
        MaxBytesPerItem = maxBytesPerItem;
        MaxBytesTotal = maxBytesTotal;
        // The set is kept, not copied. It uses the default ordinal comparer, so capability names
        // are case-sensitive: "Console" does not match "console".
        Features = features;
    }

    /// <summary>At most this many items may be locked. -1 = unlimited (the value only a verified licence may grant).</summary>
    public int MaxLockedItems { get; }

    /// <summary>The largest single item. -1 = no ceiling.</summary>
    public long MaxBytesPerItem { get; init; }

    /// <summary>The total locked. -1 = no ceiling.</summary>
    public long MaxBytesTotal { get; init; }

    /// <summary>Paid capabilities for this plan. The server is authoritative, so this list holds exactly what the plan lists - 'console', 'packages', or both (then every capability is available).</summary>
    public HashSet<string> Features { get; } = new();

    /// <summary>May the holder use this capability (on this machine, with a valid licence)?</summary>
    public bool Allows(string capability) => Features.Contains(capability);

    /// <summary>Is this the whole console - the premium shell and components (console capability)?</summary>
    public bool HasConsole => Features.Contains("console");

    /// <summary>Is this the help wizard packages (packages capability)?</summary>
    public bool HasPackages => Features.Contains("packages");

    /// <summary>Advanced locks are a finite per-month allowance (NTFS / AppLocker / WDAC / Credential Guard). Read from the licence entitlement 'advancedLocksPerMonth', but the monthly COUNTER lives server-side - a verified offline licence never holds a hard-coded unlimited capability.</summary>
    public int MonthlyAdvancedLocks { get; init; }

    /// <summary>The largest item an advanced lock may target (the larger, but bounded, advanced size cap). -1 = no ceiling.</summary>
    public long MaxBytesAdvanced { get; init; }

    /// <summary>
    /// Any negative value means unlimited, not only -1. Zero is a real limit that refuses every
    /// lock.
    /// </summary>
    public bool IsUnlimitedItems => MaxLockedItems < 0;
    public bool IsUnlimitedItemSize => MaxBytesPerItem < 0;
    public bool IsUnlimitedTotalBytes => MaxBytesTotal < 0;
}
