using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using FilesLock.Licensing;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The licence as the program sees it: the stored licence and the session judging it, the gate
/// every lock passes, and this machine's own counts of what it has locked.
/// </summary>
/// <remarks>
/// The counts live in a small file beside the settings. They feed the gate and the pages only;
/// nothing already locked ever depends on them.
/// </remarks>
public static class Licence
{
    /// <summary>Where the counts live — beside the settings, under the roaming app folder.</summary>
    private static string CountsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FilesLock", "counts.json");

    private static readonly Counts Tally = LoadCounts();

    /// <summary>Where the licence and the time marks are kept.</summary>
    public static LicenseStore Store { get; } = new();

    /// <summary>The stored licence, judged once at start and again after an activation or a status answer.</summary>
    public static LicenseSession Session { get; } = new(Store);

    /// <summary>The gate every lock passes: today's locks are its item count, this month's advanced locks its monthly count.</summary>
    public static LicenseGate Gate { get; } = new(() => Session.Entitlements, () => LockedToday, () => AdvancedThisMonth);

    static Licence()
    {
        // Only an Active licence has anything to confirm. The answer arrives later, on the
        // thread that first read the licence.
        if (Session.State == LicenseState.Active)
        {
            _ = AskStatusAsync();
        }
    }

    /// <summary>The program's own server, from the settings, so a run can point it at this machine.</summary>
    public static string ServerAddress => AppSettings.Current.ServerAddress;

    public static LicenseState State => Session.State;
    public static bool IsPaid => Session.IsPaid;
    public static Entitlements Entitlements => Session.Entitlements;

    /// <summary>Everything locked on this machine since the program was installed.</summary>
    public static int LockedEver => Tally.Ever;

    /// <summary>Locked today. A clock set back keeps the later day's count; only a new day starts at 0.</summary>
    public static int LockedToday => DateTime.Today > Tally.Day ? 0 : Tally.Today;

    /// <summary>Folders, bundles, self-opening files and vaults locked this month.</summary>
    public static int AdvancedThisMonth => MonthOf(DateTime.Today) > MonthOf(Tally.Day) ? 0 : Tally.Month;

    /// <summary>The day of installing is day 1.</summary>
    public static int DaysInstalled => Math.Max(1, (DateTime.Today - Tally.Installed).Days + 1);

    /// <summary>Counts one thing locked; <paramref name="countedItem"/> also counts it against the month's advanced locks.</summary>
    public static void NoteLocked(bool countedItem)
    {
        DateTime today = DateTime.Today;
        if (today > Tally.Day)
        {
            Tally.Month = MonthOf(today) > MonthOf(Tally.Day) ? 0 : Tally.Month;
            Tally.Today = 0;
            Tally.Day = today;
        }
        Tally.Ever++;
        Tally.Today++;
        if (countedItem)
        {
            Tally.Month++;
        }
        Save(Tally);
    }

    /// <summary>
    /// Asks the server whether the licence still stands, with a fresh nonce, and applies the
    /// signed answer. No answer, or one not adopted, changes nothing; a revoked licence is removed.
    /// </summary>
    private static async Task AskStatusAsync()
    {
        string licenseId = Session.License!.LicenseId;
        string nonce = RevocationCheck.NewNonce();
        SignedDocument? answer = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.PostAsJsonAsync(ServerAddress.TrimEnd('/') + "/v1/licence/status", new { licenseId, nonce });
            if (response.IsSuccessStatusCode)
            {
                answer = await response.Content.ReadFromJsonAsync<SignedDocument>(SignedDocument.JsonOptions);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
        }
        RevocationOutcome outcome = RevocationCheck.Apply(Store, answer, nonce, licenseId, DateTimeOffset.UtcNow);
        if (outcome == RevocationOutcome.Revoked)
        {
            Store.Clear();
        }
        // An adopted answer also moved the server time, so the licence is judged again.
        if (outcome != RevocationOutcome.Unknown)
        {
            Session.Refresh(DateTimeOffset.UtcNow);
        }
    }

    private static DateTime MonthOf(DateTime day) => new(day.Year, day.Month, 1);

    /// <summary>The counts, or fresh ones from today when the file is missing or unreadable.</summary>
    private static Counts LoadCounts()
    {
        try
        {
            if (File.Exists(CountsPath) && JsonSerializer.Deserialize<Counts>(File.ReadAllText(CountsPath)) is { } counts)
            {
                return counts;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
        }
        // Written at once, so the day of installing is kept from the first start.
        var fresh = new Counts();
        Save(fresh);
        return fresh;
    }

    /// <summary>Best effort, like the search memory: a count that cannot be written is simply not kept.</summary>
    private static void Save(Counts counts)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CountsPath)!);
            File.WriteAllText(CountsPath, JsonSerializer.Serialize(counts));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>What is kept on disk: the day of installing, and the totals ever, on <see cref="Day"/>, and in its month.</summary>
    private sealed class Counts
    {
        public DateTime Installed { get; set; } = DateTime.Today;
        public DateTime Day { get; set; } = DateTime.Today;
        public int Ever { get; set; }
        public int Today { get; set; }
        public int Month { get; set; }
    }
}
