using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// What the person chose in Settings, and what the app remembers between starts about updates.
/// Kept as JSON under the roaming app folder; a file that cannot be read gives the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Where the settings live — beside the other things the app remembers.</summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FilesLock", "settings.json");

    /// <summary>The one copy the whole app reads and saves.</summary>
    public static AppSettings Current { get; } = Load();

    /// <summary>Play the intro at start.</summary>
    public bool ShowIntro { get; set; } = true;

    /// <summary>The build whose first start has been; a start of any other plays the whole intro.</summary>
    public long IntroBuild { get; set; }

    /// <summary>"dark", "light", or anything else for following Windows.</summary>
    public string Theme { get; set; } = "system";

    /// <summary>"en" or "ar"; empty follows the Windows display language.</summary>
    public string Language { get; set; } = "";

    /// <summary>Look for a new version once a day at start.</summary>
    public bool AutoUpdateCheck { get; set; } = true;

    /// <summary>The build sequence a published update said this one must reach; 0 when none stands.</summary>
    public long RequiredUpdateSequence { get; set; }

    /// <summary>The version that requirement names, for the reminder.</summary>
    public string RequiredUpdateVersion { get; set; } = "";

    /// <summary>The last optional update offered, so a declined one is not asked again.</summary>
    public long AnnouncedUpdateSequence { get; set; }

    /// <summary>The highest build sequence a signed manifest has shown, so an older one replayed is refused.</summary>
    public long HighestUpdateSequence { get; set; }

    /// <summary>The day the once-a-day check last ran; null before the first.</summary>
    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>The program's own server (reports, activation, updates, licence status); empty
    /// until a run points it somewhere, and then every request to it fails as offline.</summary>
    public string ServerAddress { get; set; } = "";

    /// <summary>Minutes nobody touched the computer before open files lock themselves; 0 is never.</summary>
    public int AutoLockAfterMinutes { get; set; } = 30;

    /// <summary><see cref="AutoLockAfterMinutes"/> as a span, or null when files never lock themselves.</summary>
    [JsonIgnore]
    public TimeSpan? AutoLockAfter => AutoLockAfterMinutes > 0 ? TimeSpan.FromMinutes(AutoLockAfterMinutes) : null;

    /// <summary>The first-start question about Explorer has been asked.</summary>
    public bool FirstRunDone { get; set; }

    /// <summary>Writes the settings down; best effort — a failure keeps them for this run only.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new AppSettings();
    }
}
