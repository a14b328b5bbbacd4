using System;

namespace FilesLock.Licensing;

/// <summary>One place the service holds the current entitlements, recomputed when the licence or the clock changes.</summary>
public sealed class LicenseSession
{
    private readonly LicenseStore _store;

    /// <summary>The gates read it after every refresh. Free until a valid licence is found.</summary>
    public Entitlements Entitlements { get; private set; } = Entitlements.Free;

    public LicenseSession(LicenseStore store, DateTimeOffset? now = null)
    {
        _store = store;
        // Refreshing in the constructor means State, License and Entitlements are set before any
        // gate reads them.
        DateTimeOffset n = now ?? DateTimeOffset.UtcNow;
        Refresh(n);
    }

    /// <summary>How this machine is licensed right now.</summary>
    public LicenseState State { get; private set; }

    /// <summary>The verified licence, or null when not licensed.</summary>
    public License? License { get; private set; }

    /// <summary>Why verification refused, when it did.</summary>
    public string? Reason { get; private set; }

    /// <summary>True while the licence is Active.</summary>
    public bool IsPaid => State == LicenseState.Active;

    /// <summary>The moment the verifier used to judge expiry.</summary>
    public DateTimeOffset EffectiveNow { get; private set; }

    /// <summary>Re-check now. Always leaves a usable set of entitlements (free).</summary>
    public void Refresh(DateTimeOffset machineClock)
    {
        // Witness first: the high-water write itself raises the witnessed floor.
        _store.ObserveTime(machineClock);
        // High-water is read after the write above, so it is never earlier than machineClock.
        DateTimeOffset effective = LicenseClock.Effective(machineClock, _store.HighWaterMark(), _store.ServerSeen());
        EffectiveNow = effective;

        // No licence file is not an error: State None, no reason, free entitlements.
        SignedDocument? wire = _store.Load();
        if (wire == null)
        {
            State = LicenseState.None;
            License = null;
            Reason = null;
            Entitlements = Entitlements.Free;
            return;
        }

        // The same high-water mark goes to the verifier, which compares it with the effective time
        // to detect a clock set back.
        LicenseCheck check = LicenseVerifier.Check(wire, MachineFingerprint.Current(), effective, _store.HighWaterMark());
        State = check.State;
        License = check.License;
        Reason = check.Reason;
        // Every state except Active, including Expired, WrongMachine and ClockTampered, falls back
        // to Free. A licence is kept for display only.
        Entitlements = check.State == LicenseState.Active ? check.License?.Entitlements ?? Entitlements.Free : Entitlements.Free;
    }
}
