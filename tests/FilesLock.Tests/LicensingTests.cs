/*
 * Tests the licensing jobs on documents signed with an ECDSA P-256 key pair made when the class
 * loads. Sign builds a preamble of version, algorithm, kind and audience followed by key=value
 * lines, then signs the UTF-8 bytes of the whole text. Keys holds the matching public key as the
 * only key the checks are given. Every check runs against the fixed Now instead of the real clock.
 * Calls that leave out Keys judge these documents to carry a bad signature.
 */
using System.Security.Cryptography;
using System.Text;
using FilesLock.Licensing;

namespace FilesLock.Tests;

/// <summary>The licensing jobs, on documents signed with a key pair the tests make.</summary>
public sealed class LicensingTests : TempFolder
{
    /// <summary>
    /// One key pair serves the whole class, so every signed document built here verifies against
    /// Keys unless a test signs it with a different key.
    /// </summary>
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string[] Keys = [Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo())];
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    const string Machine = "ab12cd";

    /// <summary>Signs v=1 key=value lines with the preamble for <paramref name="kind"/>.</summary>
    static SignedDocument Sign(string kind, string body, ECDsa? key = null, string head = "v=1\nalg=ES256", string audience = "fileslock")
    {
        byte[] bytes = Encoding.UTF8.GetBytes($"{head}\nkind={kind}\naudience={audience}\n{body}");
        // The signature covers exactly the payload bytes. Any change to the head, kind, audience
        // or body needs a fresh signature, and the tests use that to build each failure case.
        return new SignedDocument { Payload = Convert.ToBase64String(bytes), Signature = Convert.ToBase64String((key ?? Key).SignData(bytes, HashAlgorithmName.SHA256)) };
    }

    static SignedDocument Licence(string machine = Machine, string expires = "2027-01-01T00:00:00Z") => Sign("licence",
        $"licenseId=L1\nplanId=fl-pro\nemail=a@b.c\nissuedUtc=2026-01-01T00:00:00Z\nexpiresUtc={expires}\nmachineId={machine}\nisTrial=false\n" +
        "features=folders,bundles\ncrit=x.fileslock.maxItems\nx.fileslock.maxItems=-1\nx.fileslock.maxBytesPerItem=5000\nadvancedLocksPerMonth=7");

    [Theory]
    [InlineData("ok", null)]
    [InlineData("base64", "bad-base64")]
    [InlineData("otherKey", "bad-signature")]
    [InlineData("kind", "wrong-kind")]
    [InlineData("audience", "wrong-audience")]
    [InlineData("duplicate", "bad-parse")]
    [InlineData("v2", "needs-newer-version")]
    public void VerifyRefusesWhatIsNotExactlySigned(string change, string? reason)
    {
        SignedDocument doc = change switch
        {
            "base64" => new SignedDocument { Payload = Licence().Payload, Signature = "QR==" },
            "otherKey" => Sign("licence", "x=1", ECDsa.Create(ECCurve.NamedCurves.nistP256)),
            "kind" => Sign("status", "x=1"),
            "audience" => Sign("licence", "x=1", audience: "other"),
            "duplicate" => Sign("licence", "x=1\nx=2"),
            "v2" => Sign("licence", "x=1", head: "v=2\nalg=ES256"),
            _ => Licence(),
        };
        VerifyResult result = LicenseVerifier.Verify(doc, "licence", Now, Keys);
        Assert.Equal(reason == null, result.Ok);
        Assert.Equal(reason, result.Reason);
        if (reason == null)
        {
            Assert.Equal("L1", result.Field("licenseId"));
        }
    }

    [Theory]
    [InlineData(Machine, "2027-01-01T00:00:00Z", 0, LicenseState.Active)]
    [InlineData("AB12CD", "", 0, LicenseState.Active)]
    [InlineData("other", "2027-01-01T00:00:00Z", 0, LicenseState.WrongMachine)]
    [InlineData(Machine, "2026-05-01T00:00:00Z", 0, LicenseState.Expired)]
    [InlineData(Machine, "2027-01-01T00:00:00Z", 20, LicenseState.Active)]
    [InlineData(Machine, "2027-01-01T00:00:00Z", 30, LicenseState.ClockTampered)]
    public void CheckJudgesMachineExpiryAndClock(string machine, string expires, int hoursSetBack, LicenseState state)
    {
        // The session's way: the mark stands at the real time, the machine clock is set back.
        DateTimeOffset clock = Now.AddHours(-hoursSetBack);
        // Passing Now as the mark while the clock runs behind makes the effective time follow the
        // mark. Set back 20 hours the licence is still Active; set back 30 hours it is
        // ClockTampered.
        DateTimeOffset effective = LicenseClock.Effective(clock, Now, null);
        // Machine ids are compared without regard to case (AB12CD matches), and an empty expiry
        // counts as never expiring. An expiry before Now gives Expired.
        LicenseCheck check = LicenseVerifier.Check(Licence(machine, expires), Machine, effective, Now, Keys);

        Assert.Equal(state, check.State);
        // The licence is parsed and its entitlements filled in for every state, including
        // WrongMachine, Expired and ClockTampered.
        Assert.Equal("a@b.c", check.License!.Email);
        Entitlements e = check.License.Entitlements;
        Assert.True(e.IsUnlimitedItems && e.MaxBytesPerItem == 5000 && e.MonthlyAdvancedLocks == 7 && e.Allows("folders"));
        Assert.Equal(Entitlements.Free.MaxBytesTotal, e.MaxBytesTotal);
    }

    [Fact]
    public void CheckOfAnUnsignedLicenceIsInvalid()
    {
        // With no keys passed, the test key is not trusted, so the result is Invalid with no
        // licence and bad-signature as the reason.
        LicenseCheck check = LicenseVerifier.Check(Licence(), Machine, Now);
        Assert.Equal((LicenseState.Invalid, null, "bad-signature"), (check.State, check.License, check.Reason));
    }

    [Fact]
    public void SessionWithNoLicenceRunsFree()
    {
        // useRegistry: false keeps the store inside the empty temporary folder, so no licence is
        // found.
        var session = new LicenseSession(new LicenseStore(_dir, useRegistry: false), Now);
        Assert.Equal((LicenseState.None, false, null), (session.State, session.IsPaid, session.License));
        Assert.Same(Entitlements.Free, session.Entitlements);
        // With no time recorded, the effective time is the given Now.
        Assert.Equal(Now, session.EffectiveNow);
    }

    [Theory]
    [InlineData(0, 1, "folders", false, LicenseGate.ReasonFeature, "folders")]
    [InlineData(20, 1, null, false, LicenseGate.ReasonItemLimit, 20)]
    [InlineData(19, 10L * 1024 * 1024 + 1, null, false, LicenseGate.ReasonSizeLimit, 10L * 1024 * 1024)]
    [InlineData(0, 1, null, true, LicenseGate.ReasonAdvancedLimit, 5)]
    [InlineData(19, 10L * 1024 * 1024, null, false, null, null)]
    public void GateRefusesPastTheLimits(int locked, long bytes, string? feature, bool advanced, string? reason, object? detail)
    {
        // Free entitlements with a monthly advanced allowance of 5, and the third delegate reports
        // 5 used, so any advanced lock is refused.
        var entitlements = Entitlements.Free with { MonthlyAdvancedLocks = 5, MaxBytesAdvanced = -1 };
        // With 19 items locked, 10 MiB is allowed and one byte more is refused. The refusal's
        // detail is the 10 MiB limit, not the requested size. Twenty items locked is refused with
        // 20 as its detail.
        GateDecision decision = new LicenseGate(() => entitlements, () => locked, () => 5).CanLock(bytes, feature, advanced);
        Assert.Equal((reason == null, reason, detail), (decision.Allowed, decision.ReasonKey, decision.Detail));
    }

    [Fact]
    public void StoreTimeMarksOnlyMoveForward()
    {
        var store = new LicenseStore(_dir, useRegistry: false);
        store.ObserveTime(Now);
        // A time earlier than the mark is ignored, so the high-water mark stays at Now.
        store.ObserveTime(Now.AddDays(-3));
        Assert.Equal(Now, store.HighWaterMark());
        // A server time later than the mark moves it forward.
        store.ObserveServerTime(Now.AddDays(1));
        Assert.Equal(Now.AddDays(1), store.HighWaterMark());
    }

    [Theory]
    [InlineData("wr 2345-6789-abcd-efgh", "WR-2345-6789-ABCD-EFGH")]
    [InlineData("2345_6789 ABCD EFGH", "WR-2345-6789-ABCD-EFGH")]
    [InlineData("ABCDE-2345-6789-ABCD-EFGH", null)]
    [InlineData("WR-2345-6789-ABCD-EFG0", null)]
    [InlineData("WR-2345-6789-ABCD", null)]
    public void PurchaseKeyNormalises(string input, string? expected)
    {
        // A failed normalisation leaves normalised empty. Lower case, underscores and spaces are
        // accepted, and the WR prefix is added when missing. A different prefix, a group
        // containing 0 or a missing group is refused.
        Assert.Equal(expected != null, PurchaseKey.TryNormalise(input, out string normalised));
        Assert.Equal(expected ?? "", normalised);
    }

    [Theory]
    [InlineData("active", "nonce-now-1", "L1", RevocationOutcome.Confirmed)]
    [InlineData("revoked", "nonce-now-1", "L1", RevocationOutcome.Revoked)]
    [InlineData("active", "nonce-old-1", "L1", RevocationOutcome.Unknown)]
    [InlineData("revoked", "nonce-now-1", "L2", RevocationOutcome.Unknown)]
    public void RevocationAdoptsOnlyTheFreshAnswer(string status, string nonce, string licenseId, RevocationOutcome outcome)
    {
        var store = new LicenseStore(_dir, useRegistry: false);
        // The answer's serverTimeUtc lies twelve hours after Now. The answer is adopted only when
        // its nonce matches the one asked with and its licenseId matches L1.
        var answer = Sign("status", $"licenseId={licenseId}\nstatus={status}\nserverTimeUtc=2026-06-02T00:00:00Z\nnonce={nonce}");
        Assert.Equal(outcome, RevocationCheck.Apply(store, answer, "nonce-now-1", "L1", Now, Keys));
        // Only an adopted answer moves the store's clocks.
        Assert.Equal(outcome != RevocationOutcome.Unknown, store.ServerSeen() == Now.AddHours(12));
    }

    [Theory]
    [InlineData(2_004_000, 2_004_000, UpdateOutcome.Available)]
    [InlineData(2_005_000, 2_005_000, UpdateOutcome.UpToDate)]
    [InlineData(2_004_000, 2_006_000, UpdateOutcome.Downgrade)]
    public void UpdateDecisionAndDownload(long installed, long highestSeen, UpdateOutcome outcome)
    {
        string file = Path.Combine(_dir, "setup.exe");
        File.WriteAllText(file, "release");
        string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
        // Sequence 2005000 with minimumSequence 2004500: an install at 2004000 gets Available and
        // Required. An install at 2005000 is UpToDate. A highest sequence already seen of 2006000
        // makes this manifest a Downgrade, and it is not Required even though the install is below
        // the minimum.
        var wire = Sign("update-manifest", $"minimumSequence=2004500\nreleasedUtc=2026-05-01T00:00:00Z\nsequence=2005000\nsha256={hash}\nsize=7\nurl=https://x/setup.exe\nversion=2.5.0");

        UpdateDecision decision = UpdateCheck.Consider(wire, installed, highestSeen, Now, Keys);
        Assert.Equal(outcome, decision.Outcome);
        Assert.Equal(outcome == UpdateOutcome.Available, decision.Required(installed));
        // FileMatches compares the file against the manifest's size and SHA-256. Appending one
        // character changes both, so the file stops matching.
        Assert.True(UpdateCheck.FileMatches(file, decision.Manifest!));
        File.AppendAllText(file, "!");
        Assert.False(UpdateCheck.FileMatches(file, decision.Manifest!));
        // Without the test keys the same manifest cannot be verified, so the outcome is Unknown.
        Assert.Equal(UpdateOutcome.Unknown, UpdateCheck.Consider(wire, installed, highestSeen, Now).Outcome);
    }
}
