using System;
using System.Collections.Generic;
using System.Globalization;

namespace FilesLock.Licensing;

/// <summary>A verified licence: its signed fields, and the entitlements they grant.</summary>
public sealed record License(
    string LicenseId,
    string PlanId,
    string Email,
    DateTimeOffset IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    string MachineId,
    bool IsTrial,
    Entitlements Entitlements)
{
    /// <summary>
    /// Reads the fields of a verified "licence" document. An empty expiresUtc means no expiry.
    /// The signed budgets and the plan's features make the entitlements; a budget the licence
    /// does not sign stays at the free baseline, and the advanced size cap is the signed total.
    /// </summary>
    public static License FromFields(IReadOnlyDictionary<string, string> f)
    {
        long total = Budget(f, "x.fileslock.maxBytesTotal", Entitlements.Free.MaxBytesTotal);
        var entitlements = new Entitlements(
            (int)Math.Clamp(Budget(f, "x.fileslock.maxItems", Entitlements.Free.MaxLockedItems), int.MinValue, int.MaxValue),
            Budget(f, "x.fileslock.maxBytesPerItem", Entitlements.Free.MaxBytesPerItem),
            total,
            new HashSet<string>(f["features"].Split(',', StringSplitOptions.RemoveEmptyEntries)))
        {
            MonthlyAdvancedLocks = (int)Math.Clamp(Budget(f, "advancedLocksPerMonth", Entitlements.Free.MonthlyAdvancedLocks), int.MinValue, int.MaxValue),
            MaxBytesAdvanced = total,
        };
        return new(
            LicenseId: f["licenseId"],
            PlanId: f["planId"],
            Email: f["email"],
            IssuedUtc: Utc(f["issuedUtc"]),
            ExpiresUtc: f["expiresUtc"].Length == 0 ? null : Utc(f["expiresUtc"]),
            MachineId: f["machineId"],
            IsTrial: f["isTrial"] == "true",
            Entitlements: entitlements);
    }

    /// <summary>A signed canonical decimal, or the fallback when absent or unreadable.</summary>
    private static long Budget(IReadOnlyDictionary<string, string> f, string key, long fallback) =>
        f.TryGetValue(key, out string? text) && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value) ? value : fallback;

    /// <summary>The verifier's one timestamp form, "yyyy-MM-ddTHH:mm:ssZ", read as UTC.</summary>
    private static DateTimeOffset Utc(string text) =>
        DateTimeOffset.ParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
