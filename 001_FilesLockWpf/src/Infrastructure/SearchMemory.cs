using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// Where the app keeps its <b>memory of past searches</b> — how long each known drive took to
/// walk — so a later search can tell you what to expect. This is the thin, failure-tolerant
/// disk layer; the arithmetic it remembers for lives in <see cref="ScanMemory"/>.
/// </summary>
/// <remarks>
/// If the file cannot be read or written, the app just searches as it always did: the remembered
/// timings are an indication, never a requirement
/// </remarks>
internal static class SearchMemory
{
    /// <summary>Where the memory lives — under the roaming app folder.</summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppFolderName, "search-timings.json");
    private const string AppFolderName = "FilesLock";

    /// <summary>What the app remembers from past searches — empty when there has been none.</summary>
    public static ScanMemory Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new ScanMemory();

            // A JSON null gives a null dictionary, so the empty fallback below is needed. Copying
            // with OrdinalIgnoreCase lets a drive key match whatever case it was saved in.
            var seconds = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(FilePath));
            return new ScanMemory
            {
                Seconds = new Dictionary<string, double>(seconds ?? [], StringComparer.OrdinalIgnoreCase),
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new ScanMemory();   // the estimate simply comes later
        }
    }

    /// <summary>Remembers a search that ran to the end; best effort.</summary>
    public static void Save(ScanMemory memory)
    {
        try
        {
            // Without this, the first save on a machine throws DirectoryNotFoundException. That is
            // an IOException the filter swallows, so nothing would ever be remembered.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only the numbers are written; Load rebuilds the case-insensitive comparer.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(memory.Seconds));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
