using System.Globalization;
using FilesLock.Licensing;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The plan in words, for the home page and the settings: its name, what it unlocks, its term and
/// the rows of the plan table, all read from the licence and today's counts.
/// </summary>
public static class Plan
{
    /// <summary>A term that ends within this many days is shown as ending soon.</summary>
    private const int SoonDays = 14;

    /// <summary>The capabilities the gate checks, in the order the plan table lists them.</summary>
    private static readonly string[] Gated = ["folders", "bundles", "selfOpening", "driveVault"];

    /// <summary>The plan's own name when Strings holds one for its id, "Full plan" otherwise.</summary>
    public static string Name() =>
        Licence.Session.License is { } licence && Strings.English.ContainsKey("plan." + licence.PlanId)
            ? Loc.T("plan." + licence.PlanId)
            : Loc.T("plan.full");

    /// <summary>One line for each limit the plan lifts or sets, then one for each capability with a feature.* line.</summary>
    public static IReadOnlyList<string> WhatItUnlocks()
    {
        Entitlements e = Licence.Entitlements;
        var lines = new List<string> { e.IsUnlimitedItems ? Loc.T("feature.unlimited") : Loc.T("feature.itemsPerDay", e.MaxLockedItems) };
        if (!e.IsUnlimitedItemSize)
        {
            lines.Add(Loc.T("feature.maxSize", MainWindow.Megabytes(e.MaxBytesPerItem)));
        }
        if (e.MonthlyAdvancedLocks > 0)
        {
            lines.Add(Loc.T("feature.monthlyAdvanced", e.MonthlyAdvancedLocks));
        }
        // Capability names are camel case ("driveVault"); their keys are lower case.
        lines.AddRange(e.Features.Select(f => "feature." + f.ToLowerInvariant()).Where(Strings.English.ContainsKey).Select(k => Loc.T(k)));
        return lines;
    }

    /// <summary>When the licence ends, in words; null when it never does.</summary>
    public static string? Term()
    {
        if (Ends() is not { } last)
        {
            return null;
        }
        int days = (last - DateTime.Today).Days;
        return days <= 0 ? Loc.T("licence.endsToday", Date(last)) : Loc.T("licence.endsIn", Date(last), days);
    }

    /// <summary>True when the licence ends within <see cref="SoonDays"/> days.</summary>
    public static bool EndingSoon() => Ends() is { } last && (last - DateTime.Today).Days <= SoonDays;

    /// <summary>
    /// The plan table, one "what: where this plan stands" line a row: the term or the free stage,
    /// today's and this month's counts against their limits, the gated capabilities, and opening,
    /// which is always free.
    /// </summary>
    public static IReadOnlyList<string> Details()
    {
        Entitlements e = Licence.Entitlements;
        string unlimited = Loc.T("plan.unlimited");
        var rows = new List<(string Key, string Value)>();
        if (!Licence.IsPaid)
        {
            rows.Add(("plan.row.freeStage", Loc.T("plan.freeStage", Licence.DaysInstalled)));
        }
        else if (Ends() is { } last)
        {
            rows.Add(("plan.row.term", Date(last)));
        }
        rows.Add(("plan.row.itemsPerDay", e.IsUnlimitedItems ? unlimited : Loc.T("plan.usedOf", Math.Min(Licence.LockedToday, e.MaxLockedItems), e.MaxLockedItems)));
        rows.Add(("plan.row.maxSize", e.IsUnlimitedItemSize ? unlimited : MainWindow.Megabytes(e.MaxBytesPerItem)));
        // A plan with no advanced locks at all has no month to count.
        if (e.MonthlyAdvancedLocks != 0)
        {
            rows.Add(("plan.row.monthly", e.MonthlyAdvancedLocks < 0 ? unlimited : Loc.T("plan.usedOf", Math.Min(Licence.AdvancedThisMonth, e.MonthlyAdvancedLocks), e.MonthlyAdvancedLocks)));
            rows.Add(("plan.row.maxAdvanced", e.MaxBytesAdvanced < 0 ? unlimited : MainWindow.Megabytes(e.MaxBytesAdvanced)));
        }
        rows.AddRange(Gated.Select(c => ("feature." + c.ToLowerInvariant(), Loc.T(e.Allows(c) ? "plan.included" : "plan.notIncluded"))));
        rows.Add(("plan.row.opening", Loc.T("plan.always")));
        return rows.Select(r => Loc.T(r.Key) + ": " + r.Value).ToList();
    }

    /// <summary>Where a renewal is bought; the new key it gives is entered like the first.</summary>
    public static string RenewUrl() => "https://ralnetec.example/files-lock";

    /// <summary>The licence's last day, in local time; null when it never ends.</summary>
    private static DateTime? Ends() => Licence.Session.License?.ExpiresUtc?.ToLocalTime().Date;

    /// <summary>Dates read the same in every language, as the update dates do.</summary>
    private static string Date(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
