using System.Diagnostics;
using System.Text.Json;

namespace FilesLock.Core;

/// <summary>
/// Finds what was left readable: working copies and working folders by the markers beside their
/// containers, and vaults open where they stand by the mark in their inner folder.
/// </summary>
public static class OpenItemScanner
{
    /// <summary>Where a sweep looks: every ready fixed or removable drive; elsewhere the home folder.</summary>
    public static IReadOnlyList<string> DefaultRoots()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)];
        }
        var roots = new List<string>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable)
                {
                    roots.Add(drive.RootDirectory.FullName);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A drive pulled while it is looked at is simply not swept.
            }
        }
        return roots;
    }

    /// <summary>
    /// Walks every root for open items, each found once. Progress is measured only when every
    /// root has been walked to its end before, from how long each took then; a root walked to its
    /// end now is remembered in <paramref name="memory"/>.
    /// </summary>
    public static IReadOnlyList<OpenItem> Scan(IEnumerable<string> roots, IProgress<ScanProgress>? progress,
        CancellationToken ct, ScanMemory memory)
    {
        var list = roots.ToList();
        var measured = list.All(memory.Seconds.ContainsKey);
        var total = measured ? list.Sum(root => memory.Seconds[root]) : 0;
        var found = new Dictionary<string, OpenItem>(StringComparer.OrdinalIgnoreCase);
        // The program's own open copies are found from their own records, not here.
        var own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock");
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 };
        var done = 0.0;

        foreach (var root in list)
        {
            var clock = Stopwatch.StartNew();
            var expected = measured ? memory.Seconds[root] : 0;
            var lastReport = TimeSpan.FromSeconds(-1);
            var folders = new Stack<DirectoryInfo>();
            folders.Push(new DirectoryInfo(root));
            while (folders.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var folder = folders.Pop();
                if (clock.Elapsed - lastReport > TimeSpan.FromMilliseconds(250))
                {
                    lastReport = clock.Elapsed;
                    Report(progress, measured, done + Math.Min(clock.Elapsed.TotalSeconds, expected), total);
                }

                List<FileSystemInfo> children;
                try { children = folder.EnumerateFileSystemInfos("*", options).ToList(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    continue;
                }

                foreach (var child in children)
                {
                    OpenItem? item = null;
                    if (child is FileInfo file)
                    {
                        if (file.Name.EndsWith(FileSession.MarkerSuffix, StringComparison.OrdinalIgnoreCase)
                            || file.Name.Equals(FolderVault.MarkName, StringComparison.OrdinalIgnoreCase))
                        {
                            item = FromMarker(file.FullName);
                        }
                    }
                    else if (child.Name.Equals(FolderVault.MetaName, StringComparison.OrdinalIgnoreCase))
                    {
                        // A vault's own folder holds nothing readable; the vault itself may be open.
                        item = FromVault(folder.FullName);
                    }
                    else if ((child.Attributes & FileAttributes.ReparsePoint) == 0
                        && !ArchiveFormat.DriveRootSystemFolders.Contains(child.Name, StringComparer.OrdinalIgnoreCase)
                        && !string.Equals(Path.TrimEndingDirectorySeparator(child.FullName), own, StringComparison.OrdinalIgnoreCase))
                    {
                        folders.Push((DirectoryInfo)child);
                    }

                    if (item is not null)
                    {
                        found.TryAdd(item.WorkingPath, item);
                    }
                }
            }

            // Only a root walked to its end is remembered, and counted from what was expected of it.
            memory.Seconds[root] = clock.Elapsed.TotalSeconds;
            done += expected;
        }

        progress?.Report(new ScanProgress(1, TimeSpan.Zero, measured));
        return found.Values.ToList();
    }

    // Below 1 until the sweep has ended, however long a root takes beyond what it took before.
    static void Report(IProgress<ScanProgress>? progress, bool measured, double seconds, double total)
    {
        if (progress is null) return;
        if (!measured || total <= 0)
        {
            progress.Report(new ScanProgress(0, null, false));
            return;
        }
        progress.Report(new ScanProgress(Math.Min(seconds / total, 0.99), TimeSpan.FromSeconds(Math.Max(total - seconds, 0)), true));
    }

    /// <summary>
    /// The vault at <paramref name="root"/> as an open item, when it is open where it stands and its
    /// inner folder's mark names this vault's own container - a copy of an open vault carries the
    /// mark of the one it was copied from. Null otherwise, and on any error.
    /// </summary>
    public static OpenItem? FromVault(string root)
    {
        try
        {
            if (!FolderVault.IsOpen(root)) return null;
            var inner = FolderVault.PayloadFolder(root);
            var mark = ReadMarker(Path.Combine(inner, FolderVault.MarkName));
            var container = FolderVault.ContainerPath(root);
            return mark is not null && SamePath(mark.ContainerPath, container)
                ? new OpenItem(OpenItemKind.Vault, container, inner, null, Path.GetFullPath(root), true, mark.OpenedUtc)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The open item a marker speaks for: a working copy or working folder beside its container,
    /// or, for the mark in a vault's inner folder, that vault - or a stray copy of its inner folder
    /// standing anywhere else. Null when the marker cannot be read or its working copy is gone.
    /// </summary>
    public static OpenItem? FromMarker(string markerPath)
    {
        try
        {
            var mark = ReadMarker(markerPath);
            if (mark is null) return null;

            var full = Path.GetFullPath(markerPath);
            if (Path.GetFileName(full).Equals(FolderVault.MarkName, StringComparison.OrdinalIgnoreCase))
            {
                var folder = Path.GetDirectoryName(full)!;
                var vault = FolderVault.VaultOf(mark.ContainerPath);
                return vault is not null && SamePath(folder, FolderVault.PayloadFolder(vault))
                    ? FromVault(vault)
                    : new OpenItem(OpenItemKind.StrayVaultCopy, mark.ContainerPath, folder, full, null, true, mark.OpenedUtc);
            }

            if (!File.Exists(mark.WorkingPath) && !Directory.Exists(mark.WorkingPath)) return null;
            bool isSealed;
            try { isSealed = FileLocker.Inspect(mark.ContainerPath).IsSealed; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FilesLockException)
            {
                isSealed = false;
            }
            return new OpenItem(mark.IsFolder ? OpenItemKind.Folder : OpenItemKind.File,
                mark.ContainerPath, mark.WorkingPath, full, null, isSealed, mark.OpenedUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    static SessionMarker? ReadMarker(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), SessionJson.Default.SessionMarker)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static bool SamePath(string a, string b) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
        StringComparison.OrdinalIgnoreCase);
}
