using System.IO;
using System.Text.Json;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// What was open when the program last looked — the marker or the vault of each open thing — so a
/// run that ended without locking finds it again, and a drive that comes back is recognised.
/// </summary>
/// <remarks>
/// A place on a drive that is not connected is kept until the drive is back; one that is there and
/// no longer open is forgotten.
/// </remarks>
public static class OpenJournal
{
    private static readonly object Gate = new();

    /// <summary>Drives seen missing since they were last swept, by root.</summary>
    private static readonly HashSet<string> Away = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the journal lives — beside the working copies, never in a roaming profile.</summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock", "open-journal.json");

    /// <summary>Remembers where something open is (<see cref="OpenSession.Location"/>); best effort.</summary>
    public static void Remember(string location)
    {
        lock (Gate)
        {
            var known = Load();
            if (known.Contains(location, StringComparer.OrdinalIgnoreCase)) return;
            known.Add(location);
            Save(known);
        }
    }

    /// <summary>Everything remembered that is still open, found again through its marker or its vault.</summary>
    public static IReadOnlyList<OpenItem> Recall()
    {
        lock (Gate)
        {
            var known = Load();
            var kept = new List<string>();
            var items = new List<OpenItem>();
            foreach (var location in known)
            {
                // A drive that is gone says nothing about what is on it, so its places wait for it.
                if (!DriveIsThere(location)) { kept.Add(location); continue; }
                var item = Directory.Exists(location)
                    ? OpenItemScanner.FromVault(location)
                    : OpenItemScanner.FromMarker(location);
                if (item is null) continue;   // locked since, from here or anywhere else
                kept.Add(location);
                items.Add(item);
            }
            if (kept.Count != known.Count) Save(kept);
            return items;
        }
    }

    /// <summary>Whether the drive <paramref name="path"/> is on is connected.</summary>
    /// <remarks>A drive found missing is noted, so <see cref="TakeReturned"/> can tell it came back.</remarks>
    public static bool DriveIsThere(string path)
    {
        string? root;
        try { root = Path.GetPathRoot(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return false; }
        if (string.IsNullOrEmpty(root)) return false;
        if (Directory.Exists(root)) return true;
        lock (Gate) Away.Add(root);
        return false;
    }

    /// <summary>The drives seen missing that are connected again; asking forgets them.</summary>
    internal static IReadOnlySet<string> TakeReturned()
    {
        lock (Gate)
        {
            var back = Away.Where(Directory.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase);
            Away.ExceptWith(back);
            return back;
        }
    }

    private static List<string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    private static void Save(List<string> locations)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(locations));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
