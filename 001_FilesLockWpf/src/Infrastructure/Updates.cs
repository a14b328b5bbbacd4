using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using FilesLock.Licensing;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// New versions: the signed manifest from the program's own server, judged by
/// <see cref="UpdateCheck"/>, and the download it names, kept only when it matches.
/// </summary>
/// <remarks>
/// Nothing about the person is sent: the check is a plain GET of the manifest.
/// </remarks>
public static class Updates
{
    /// <summary>This build's sequence, from the program's version.</summary>
    public static long ThisBuild { get; } = UpdateCheck.SequenceOf(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    /// <summary>True when the daily check is on and has not run today.</summary>
    public static bool DueToday(AppSettings settings) =>
        settings.AutoUpdateCheck && (settings.LastUpdateCheck is not { } last || last.Date < DateTime.Today);

    /// <summary>
    /// Fetches and judges the manifest. The highest sequence seen is kept in the settings, so a
    /// recorded older manifest reads as a downgrade; an unreachable server or a manifest that
    /// fails its signature gives Unknown and changes nothing but the day of the last check.
    /// </summary>
    public static async Task<UpdateDecision> CheckAsync(AppSettings settings)
    {
        SignedDocument? manifest = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            manifest = await http.GetFromJsonAsync<SignedDocument>(Licence.ServerAddress.TrimEnd('/') + "/v1/update/manifest", SignedDocument.JsonOptions);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or UriFormatException or InvalidOperationException)
        {
        }
        UpdateDecision decision = UpdateCheck.Consider(manifest, ThisBuild, settings.HighestUpdateSequence, DateTimeOffset.UtcNow);
        // A downgrade never raises the mark; a verified newer sequence does.
        if (decision.Outcome is UpdateOutcome.Available or UpdateOutcome.UpToDate && decision.Manifest!.Sequence > settings.HighestUpdateSequence)
        {
            settings.HighestUpdateSequence = decision.Manifest.Sequence;
        }
        settings.LastUpdateCheck = DateTime.Today;
        settings.Save();
        return decision;
    }

    /// <summary>
    /// Downloads the release into a temporary folder, reporting 0 to 1. The path when the file
    /// matches the manifest's size and hash; null, with the file deleted, when it does not or
    /// the download failed.
    /// </summary>
    public static async Task<string?> DownloadAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken cancel)
    {
        string folder = Path.Combine(Path.GetTempPath(), "FilesLock-update");
        string path = Path.Combine(folder, Path.GetFileName(manifest.Url) is { Length: > 0 } name ? name : "FilesLockSetup.exe");
        try
        {
            Directory.CreateDirectory(folder);
            using var http = new HttpClient();
            using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            await using (Stream source = await response.Content.ReadAsStreamAsync(cancel))
            await using (FileStream target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                // A download longer than the manifest says stops there; FileMatches then refuses it.
                while (done <= manifest.Size && (read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    progress.Report(Math.Min(1, done / (double)Math.Max(1, manifest.Size)));
                }
            }
            if (UpdateCheck.FileMatches(path, manifest))
            {
                return path;
            }
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException or UnauthorizedAccessException or InvalidOperationException or UriFormatException)
        {
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }
}
