using System;

namespace FilesLock.Licensing;

/// <summary>Decides whether a lock may be applied under the current entitlements.</summary>
/// <remarks>
/// Pure: the entitlement, the count and the size are supplied, so this runs and is tested without a network, a database or a clock. It only ever DENIES; it never removes existing protection.
/// </remarks>
public sealed class LicenseGate
{
    private readonly Func<Entitlements> _entitlements;
    private readonly Func<int> _currentItemCount;
    private readonly Func<int>? _advancedThisMonth;

    /// <summary>Reasons the gate gives back.</summary>
    public const string ReasonItemLimit = "gate.itemLimit";
    public const string ReasonSizeLimit = "gate.sizeLimit";
    /// <remarks>
    /// This gate does not check it.
    /// </remarks>
    public const string ReasonTotalLimit = "gate.totalLimit";
    public const string ReasonFeature = "gate.feature";
    public const string ReasonAdvancedLimit = "gate.advancedLimit";
    public const string ReasonAdvancedSize = "gate.advancedSize";

    /// <remarks>
    /// <paramref name="entitlements"/> is a function so a new licence is seen without rebuilding the gate. <paramref name="currentItemCount"/> counts what is currently protected (not bytes). <paramref name="advancedThisMonth"/> counts advanced locks this machine has made this month, read any time so a new month is seen without rebuilding the gate.
    /// </remarks>
    public LicenseGate(Func<Entitlements> entitlements, Func<int> currentItemCount, Func<int>? advancedThisMonth = null) { _entitlements = entitlements; _currentItemCount = currentItemCount; _advancedThisMonth = advancedThisMonth; }

    /// <summary>The current entitlements.</summary>
    public Entitlements Current => _entitlements();

    /// <summary>May a lock of this size be applied now?</summary>
    /// <param name="bytes">The size of the item being locked, in bytes.</param>
    /// <param name="requiredFeature">The feature the lock needs (null when no paid capability is required).</param>
    /// <param name="advanced">True when the lock is an advanced mechanism (NTFS / AppLocker / WDAC / Credential Guard).</param>
    public GateDecision CanLock(long bytes, string? requiredFeature = null, bool advanced = false)
    {
        // Read once, so every check in this call judges the same licence even if the session
        // refreshes meanwhile.
        Entitlements e = _entitlements();
        // A missing capability is refused before any count or size, so an unlicensed feature
        // always reports ReasonFeature.
        if (requiredFeature != null && !e.Allows(requiredFeature))
        {
            return GateDecision.No(ReasonFeature, requiredFeature);
        }
        if (advanced)
        {
            // A negative allowance means no monthly cap. Zero refuses every advanced lock.
            if (e.MonthlyAdvancedLocks >= 0)
            {
                // With no counter supplied the month counts as 0. With an allowance of 5 and 5
                // already used, the sixth is refused.
                if ((_advancedThisMonth?.Invoke() ?? 0) >= e.MonthlyAdvancedLocks)
                {
                    return GateDecision.No(ReasonAdvancedLimit, e.MonthlyAdvancedLocks);
                }
            }
            // The advanced size cap applies on top of the per-item cap below. An advanced lock
            // must pass both.
            if (e.MaxBytesAdvanced >= 0 && bytes > e.MaxBytesAdvanced)
            {
                return GateDecision.No(ReasonAdvancedSize, e.MaxBytesAdvanced);
            }
        }
        // At or above the limit refuses, because this lock would be one more. With 20 allowed, 19
        // locked passes and 20 locked fails.
        if (!e.IsUnlimitedItems && _currentItemCount() >= e.MaxLockedItems)
        {
            return GateDecision.No(ReasonItemLimit, e.MaxLockedItems);
        }
        // An item exactly at the ceiling is allowed. Only a larger one is refused.
        if (!e.IsUnlimitedItemSize && bytes > e.MaxBytesPerItem)
        {
            return GateDecision.No(ReasonSizeLimit, e.MaxBytesPerItem);
        }
        return GateDecision.Yes;
    }

    /// <summary>Is this capability enabled under the current entitlements? Shorthand for Current.Allows.</summary>
    public bool Has(string feature) => _entitlements().Allows(feature);
}

/// <summary>The gate's answer: allowed, or refused with a reason key and the limit behind it.</summary>
public sealed record GateDecision(bool Allowed, string? ReasonKey, object? Detail)
{
    public static readonly GateDecision Yes = new(true, null, null);

    /// <summary>A refusal; <paramref name="detail"/> is the limit (int or long) or the missing feature.</summary>
    public static GateDecision No(string reason, object detail) => new(false, reason, detail);
}
