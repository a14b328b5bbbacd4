using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>
/// The window that shows a vault as folders and names. A file is opened as a decrypted working
/// copy; files can be imported, saved out, renamed and deleted, and open files are sealed back
/// into the vault before the window goes.
/// </summary>
public partial class VaultBrowserWindow : Window
{
    /// <summary>
    /// 500 MiB = 524,288,000 bytes; this only picks the busy hint.
    /// </summary>
    private const long BigFile = 500L << 20;

    // One window per folder in the process, keyed by its full path, so the right one is brought
    // forward instead of a new one built.
    private static readonly Dictionary<string, VaultBrowserWindow> Showing = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _root;   // the folder on disk
    private readonly StoreIndex _index;
    private string _folder = "";     // vault-relative path here; "" is the root
    private readonly System.Windows.Threading.DispatcherTimer _watch;
    private bool _busy;              // an operation is in flight: nothing else starts
    private bool _closeNow;          // the owner agreed to close; let the window go
    private DateTime _busySince;     // when the current operation began: what its time-left is worked out from
    private bool _reshaped;          // something was renamed or deleted this session: worth a tidy on close
    private readonly string _name;   // the folder's name: title and heading
    private Row _renaming;           // the row the rename panel is open for
    private Task _work = Task.CompletedTask;   // the operation last run off the UI thread
    private bool _autoLocking;       // auto-lock is locking back: later ticks leave it to finish

    public VaultBrowserWindow(string root, StoreIndex index)
    {
        InitializeComponent();
        WindowChrome.Follow(this);
        FlowDirection = Loc.Direction;

        // Showing is keyed by the full path, and BringForward looks it up the same way.
        _root = Path.GetFullPath(root);
        _index = index;
        _name = FolderVault.NameFor(_root);
        Title = Loc.T("browser.title", _name);
        Heading.Text = _name;
        ColName.Header = Loc.T("browser.col.name");
        ColSize.Header = Loc.T("browser.col.size");
        ColModified.Header = Loc.T("browser.col.modified");
        ColState.Header = Loc.T("browser.col.state");

        Showing[_root] = this;

        Closing += OnClosingWindow;
        // The timer is stopped so Watch cannot tick on a closed window. The index is disposed
        // here, so the window owns it after construction.
        Closed += (_, _) => { _watch.Stop(); Showing.Remove(_root); _index.Dispose(); };
        Loaded += (_, _) =>
        {
            if (_index.Problems.Count > 0)
                DialogWindow.Warn(this, Loc.T("browser.problems", _index.Problems.Count));
        };

        // The clock: the window closes when the vault's folder is gone, and an idle owner gets the
        // open files locked back and the window closed.
        _watch = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _watch.Tick += (_, _) => Watch();
        _watch.Start();

        Refresh();
    }

    /// <summary>
    /// Brings this folder's window forward, or answers <see langword="false"/> if it has none —
    /// the caller then builds a new one.
    /// </summary>
    public static bool BringForward(string root)
    {
        if (!Showing.TryGetValue(Path.GetFullPath(root), out var window)) return false;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        WindowChrome.Raise(window);
        return true;
    }

    /// <summary>Closes every open folder's window, on the UI thread.</summary>
    public static void CloseAll()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            CloseAllWindows();
            return;
        }
        dispatcher.Invoke(CloseAllWindows);
    }

    internal static void CloseAllWindows()
    {
        // The list is copied first because Close raises Closed, which removes the window from
        // Showing while the loop is still running. Setting _closeNow first makes OnClosingWindow
        // let the window go without asking, locking back or tidying. An operation still running is
        // waited for, so the index is not disposed under it and the vault is not left half-written.
        foreach (var window in Showing.Values.ToList()) { window._closeNow = true; Task.WaitAny(window._work); window.Close(); }
    }

    // ---------------------------------------------------------------- view

    private void Refresh()
    {
        var open = OpenPaths();
        var (folders, files) = _index.List(_folder);

        // Folder sizes here, once, from the index we already have.
        var within = _folder.Length == 0 ? "" : _folder + "/";
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Only entries below a subfolder count toward that subfolder; files directly in this
        // folder are skipped. With _folder "a", "a/b/c.txt" of 10 bytes adds 10 to sizes["b"],
        // while "a/x.txt" is skipped.
        foreach (var f in _index.Entries)
        {
            if (!f.Path.StartsWith(within, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = f.Path[within.Length..];
            var slash = rest.IndexOf('/');
            if (slash < 0) continue;
            var folder = rest[..slash];
            sizes[folder] = sizes.GetValueOrDefault(folder) + f.Size;
        }

        var rows = new List<Row>();
        foreach (var name in folders)
        {
            var path = Join(_folder, name);
            // The trailing "/" keeps folder "doc" from matching an open "docs/x.txt".
            var holdsOpen = open.Any(p => p.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));
            rows.Add(new Row(name, path, true, null,
                Size(sizes.GetValueOrDefault(name)),
                "",
                holdsOpen ? Loc.T("browser.stateOpen") : ""));
        }
        foreach (var f in files)
            rows.Add(new Row(f.Name, f.Path, false, f,
                Size(f.Size),
                f.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                open.Contains(f.Path) ? Loc.T("browser.stateOpen") : ""));

        List.ItemsSource = rows;
        Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Summary.Text = Loc.T("browser.summary", _index.Entries.Count.ToString("n0"), Size(_index.TotalBytes));
        Where.Text = _folder.Length == 0
            ? Loc.T("browser.top")
            : Loc.T("browser.top") + "  /  " + _folder.Replace("/", "  /  ");
        UpButton.IsEnabled = _folder.Length > 0;
        OpenNote.Text = open.Count > 0 ? Loc.T("browser.openCount", open.Count) : Loc.T("browser.noneOpen");
    }

    /// <summary>
    /// Every file in this vault that is out in the open right now, by its vault path, as the
    /// workspace knows it. Nothing readable answers an empty set.
    /// </summary>
    private HashSet<string> OpenPaths()
    {
        try
        {
            return StoreWorkspace.For(_root).Items.Select(i => i.VaultPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private IReadOnlyList<Row> Selected() => List.SelectedItems.OfType<Row>().ToList();

    /// <summary>
    /// The file entries standing for the selection: a selected file is itself; a selected folder
    /// stands for every file in it, wherever it sits. One entry per path.
    /// </summary>
    private List<StoreEntry> FilesOf(IEnumerable<Row> rows)
    {
        var found = new Dictionary<string, StoreEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // A file and its own folder can both be selected; the dictionary keeps one entry per
            // path.
            if (row.Entry is { } f) { found[f.Path] = f; continue; }
            foreach (var entry in _index.Entries.Where(e => e.Path.StartsWith(row.Path + "/", StringComparison.OrdinalIgnoreCase)))
                found[entry.Path] = entry;
        }
        return found.Values.ToList();
    }

    // ---------------------------------------------------------------- navigation

    private static string Join(string folder, string name) =>
        folder.Length == 0 ? name : folder + "/" + name;

    private static string FolderOf(string path)
    {
        // "a/b/c" gives "a/b"; "c" gives "", the top.
        var slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..slash];
    }

    /// <summary>
    /// A size for display. In a right-to-left UI the figure is wrapped in a left-to-right embedding,
    /// so it reads as typed.
    /// </summary>
    internal static string Size(long bytes)
    {
        if (!Loc.IsRightToLeft) return SizeOnly(bytes);
        return "\u202A" + SizeOnly(bytes) + "\u202C";
    }

    private static string SizeOnly(long bytes)
    {
        // For example, 1,572,864 bytes shows as "1.5 MB". KB has no decimals, and the separator
        // follows the current culture.
        if (bytes >= 1 << 30) return (bytes / 1_073_741_824.0).ToString("0.0") + " GB";
        if (bytes >= 1 << 20) return (bytes / 1_048_576.0).ToString("0.0") + " MB";
        if (bytes >= 1 << 10) return (bytes / 1024.0).ToString("0") + " KB";
        return bytes + " B";
    }

    private void OnUp(object sender, RoutedEventArgs e)
    {
        if (_folder.Length == 0) return;
        _folder = FolderOf(_folder);
        Refresh();
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (List.SelectedItem is Row row) Enter(row);
    }

    private void OnListKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter when List.SelectedItem is Row row:
                Enter(row);
                e.Handled = true;
                break;
            // At the top OnUp does nothing, but the key is still marked handled.
            case Key.Back:
                OnUp(sender, e);
                e.Handled = true;
                break;
            case Key.Delete:
                OnDelete(sender, e);
                e.Handled = true;
                break;
            case Key.F2:
                OnRename(sender, e);
                e.Handled = true;
                break;
        }
    }

    /// <summary>Opens what was double‑clicked: into a folder, or the file itself.</summary>
    private void Enter(Row row)
    {
        if (row.IsFolder)
        {
            _folder = row.Path;
            Refresh();
            return;
        }
        if (row.Entry is { } f) OpenEntry(f);
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        var rows = Selected();
        if (rows.Count == 0)
        {
            DialogWindow.Warn(this, Loc.T("browser.selectFirst"));
            return;
        }
        // Only the first selected row is opened.
        Enter(rows[0]);
    }

    /// <summary>
    /// Decrypts one file to its working copy and hands it to the program Windows opens it with;
    /// with no such program, the copy is shown in Explorer instead.
    /// </summary>
    private async void OpenEntry(StoreEntry entry)
    {
        string path = null;
        var failure = await Work(entry.Size,
            p => path = StoreWorkspace.For(_root).OpenFile(_index, entry, p, default),
            "browser.opening", entry.Name);
        // path is set only when the work succeeds, so it is never used null.
        if (failure is not null) { Fail(failure); return; }
        Sessions.AdoptStores(false);
        Refresh();
        try
        {
            // UseShellExecute is needed for Windows to open a document with its associated
            // program. With no associated program, Explorer shows the copy instead.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Reveal(path);
        }
    }

    // ---------------------------------------------------------------- adding

    private void OnAddFiles(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = Loc.T("browser.addFiles") };
        if (picker.ShowDialog(this) == true) AddPaths(picker.FileNames);
    }

    private void OnAddFolder(object sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFolderDialog { Multiselect = true, Title = Loc.T("browser.addFolder") };
        if (picker.ShowDialog(this) == true) AddPaths(picker.FolderNames);
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Move tells the drag source that the originals go away, since they are shredded after
        // import.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_busy ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // The busy check is repeated because a drop can arrive after DragOver was answered.
        if (_busy) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped) AddPaths(dropped);
    }

    /// <summary>
    /// Brings files and folders into the vault here, then shreds the originals. The program's own
    /// data, the vault's own files and anything holding the vault are refused; so is a name that is
    /// open right now. Replacing files already in the vault is asked about first.
    /// </summary>
    private async void AddPaths(IReadOnlyList<string> paths)
    {
        var pairs = new List<(string VaultPath, string Source, long Length)>();
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock");
        try
        {
            foreach (var raw in paths)
            {
                // The trailing separator is trimmed so "C:\x\" and "C:\x" compare the same in
                // Inside.
                var full = Path.GetFullPath(raw).TrimEnd(Path.DirectorySeparatorChar);
                // A single refused path stops the whole import before anything changes.
                // Inside(_root, full) refuses a path that contains the vault or is the vault.
                if (Inside(full, appData) || Inside(full, FolderVault.MetaPath(_root)) || Inside(_root, full) || FolderVault.IsOpener(full))
                {
                    DialogWindow.Warn(this, Loc.T("browser.addRefused", Path.GetFileName(full)));
                    return;
                }
                if (Directory.Exists(full))
                {
                    var top = Path.GetFileName(full);
                    // A folder keeps its own name under the current one. At "x", importing
                    // C:\p\docs with C:\p\docs\a\b.txt gives "x/docs" joined with "a\b.txt" before
                    // NormalisePath.
                    foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                        pairs.Add((VaultStore.NormalisePath(Join(Join(_folder, top), Path.GetRelativePath(full, file))), file, new FileInfo(file).Length));
                    continue;
                }
                // A path that is now neither a file nor a folder is skipped without a word.
                if (File.Exists(full))
                    pairs.Add((VaultStore.NormalisePath(Join(_folder, Path.GetFileName(full))), full, new FileInfo(full).Length));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException or ArgumentException)
        {
            Fail(e);
            return;
        }
        // A drop holding only empty folders does nothing.
        if (pairs.Count == 0) return;
        // Two sources under one name would leave only the later in the vault once both originals go.
        var twice = pairs.GroupBy(p => p.VaultPath, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (twice is not null) { DialogWindow.Warn(this, Loc.T("browser.renameExists", twice.Key[(twice.Key.LastIndexOf('/') + 1)..])); return; }

        var open = OpenPaths();
        // FirstOrDefault on a tuple gives the default tuple, whose VaultPath is null; that null is
        // what the next test checks.
        var openOne = pairs.FirstOrDefault(p => open.Contains(p.VaultPath));
        if (openOne.VaultPath is not null)
        {
            // With no '/', LastIndexOf gives -1 and the whole path is shown.
            DialogWindow.Warn(this, Loc.T("browser.openRefused", openOne.VaultPath[(openOne.VaultPath.LastIndexOf('/') + 1)..]));
            return;
        }

        var bytes = pairs.Sum(p => p.Length);
        var replacing = pairs.Count(p => _index.Find(p.VaultPath) is not null);
        var question = Loc.T("browser.addConfirm", pairs.Count.ToString("n0"), Size(bytes))
            + (replacing > 0 ? "\n\n" + Loc.T("browser.addReplace", replacing) : "");
        if (!DialogWindow.Confirm(this, question, Loc.T("browser.addTitle"), replacing > 0)) return;

        var kept = new List<string>();
        var failure = await Work(bytes, progress =>
        {
            long done = 0;
            foreach (var (vaultPath, source, length) in pairs)
            {
                // start is captured per file so each report is offset from the bytes already done.
                // For files of 100 and 200 bytes (bytes = 300), the second one at f = 0.5 reports
                // (100 + 100) / 300 ≈ 0.67. Max(1, bytes) keeps a set of empty files from dividing
                // by zero.
                var start = done;
                // Put runs before Shred, so an original is shredded only after its copy is in the
                // vault. A Put failure throws out of the loop. Files before it are already
                // imported and shredded, and this file and the ones after it are left untouched.
                VaultStore.Put(_root, vaultPath, source, _index,
                    new Scaled(f => progress.Report((start + f * length) / Math.Max(1L, bytes))), default);
                try { SecureDelete.Shred(source, 1); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { kept.Add(Path.GetFileName(source)); }
                done += length;
            }
            // folders that were brought in whole go too, once nothing is left in them
            foreach (var path in paths)
            {
                try
                {
                    if (Directory.Exists(path) && !Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Any())
                        Directory.Delete(path, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // a folder that cannot be removed is left where it is
                }
            }
        }, "browser.adding");
        // Refresh runs before any failure is shown, so files imported before the failure are
        // already listed.
        Refresh();
        if (failure is not null) { Fail(failure); return; }
        if (kept.Count > 0)
            DialogWindow.Warn(this, Loc.T("browser.addKept", string.Join("\n", kept.Take(10))));
    }

    private static bool Inside(string path, string folder)
    {
        // Equality or a separator after the prefix keeps "C:\vault2" from counting as inside
        // "C:\vault". The caller passes path already full and trimmed.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------- saving out, deleting, renaming

    /// <summary>
    /// Saves decrypted copies of the selection into a folder the owner picks (never one inside the
    /// vault), keeping the folders below the one shown here.
    /// </summary>
    private async void OnExtract(object sender, RoutedEventArgs e)
    {
        var rows = Selected();
        if (rows.Count == 0) { DialogWindow.Warn(this, Loc.T("browser.selectFirst")); return; }
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("browser.extract") };
        if (picker.ShowDialog(this) != true) return;
        var target = picker.FolderName;
        if (Inside(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar), _root))
        {
            DialogWindow.Warn(this, Loc.T("browser.extractIntoVault"));
            return;
        }

        var files = FilesOf(rows);
        List<(StoreEntry Entry, string Destination)> plan;
        try
        {
            var from = _folder.Length == 0 ? "" : _folder + "/";
            // Paths are made relative to the folder shown. With _folder "a", entry "a/b/c.txt"
            // goes to target\b\c.txt. Every row comes from this folder's listing, so the slice is
            // always in range.
            plan = files.Select(f => (f, VaultStore.LocalPath(target, f.Path[from.Length..]))).ToList();
        }
        catch (FilesLockException ex) { Fail(ex); return; }

        var existing = plan.Count(p => File.Exists(p.Destination));
        // Existing files are only counted and asked about; once the owner agrees, the extraction
        // goes ahead over them.
        if (existing > 0 && !DialogWindow.Confirm(this, Loc.T("browser.extractExists", existing), Loc.T("browser.extract"), true))
            return;

        var bytes = files.Sum(f => f.Size);
        var failure = await Work(bytes, progress =>
        {
            long done = 0;
            foreach (var (entry, destination) in plan)
            {
                var start = done;
                VaultStore.Extract(_index, entry, destination,
                    new Scaled(f => progress.Report((start + f * entry.Size) / Math.Max(1L, bytes))), default);
                done += entry.Size;
            }
        }, "browser.extracting");
        if (failure is not null) { Fail(failure); return; }
        DialogWindow.Info(this, Loc.T("browser.extractDone", plan.Count.ToString("n0"), target), Loc.T("browser.extract"));
    }

    /// <summary>Deletes the selected files and folders from the vault, once none of them is open and the owner agrees.</summary>
    private async void OnDelete(object sender, RoutedEventArgs e)
    {
        var rows = Selected();
        if (rows.Count == 0) { DialogWindow.Warn(this, Loc.T("browser.selectFirst")); return; }
        if (RefuseIfOpen(rows))
        {
            return;
        }
        var what = rows.Count == 1 ? "«" + rows[0].Name + "»" : Loc.T("browser.items", rows.Count);
        if (!DialogWindow.Confirm(this, Loc.T("browser.deleteConfirm", what),
                Loc.T("browser.delete"), true)) return;
        var failure = await Work(0L, _ => VaultStore.Delete(_root, rows.Select(r => r.Path).ToList(), _index), "browser.deleting");
        // This is set whatever the outcome, so the vault is compacted on close.
        _reshaped = true;
        Refresh();
        if (failure is not null) Fail(failure);
    }

    /// <summary>Opens the rename panel for the one selected row, unless it is open.</summary>
    private void OnRename(object sender, RoutedEventArgs e)
    {
        var rows = Selected();
        if (rows.Count != 1) { DialogWindow.Warn(this, Loc.T("browser.selectOne")); return; }
        if (RefuseIfOpen(rows))
        {
            return;
        }
        _renaming = rows[0];
        RenameBox.Text = _renaming.Name;
        RenamePanel.Visibility = Visibility.Visible;
        RenameBox.Focus();
        // select the name without its extension, so typing replaces just that
        var dot = _renaming.IsFolder ? -1 : _renaming.Name.LastIndexOf('.');
        RenameBox.Select(0,
            dot > 0 ? dot : _renaming.Name.Length);
    }

    private void OnRenameKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { OnRenameOk(sender, e); e.Handled = true; }
        else if (e.Key == Key.Escape) { OnRenameCancel(sender, e); e.Handled = true; }
    }

    private void OnRenameCancel(object sender, RoutedEventArgs e)
    {
        _renaming = null;
        RenamePanel.Visibility = Visibility.Collapsed;
    }

    private async void OnRenameOk(object sender, RoutedEventArgs e)
    {
        var row = _renaming;
        if (row == null) return;
        var name = RenameBox.Text.Trim();
        // A blank or unchanged name just closes the panel.
        if (name.Length == 0 || name == row.Name) { OnRenameCancel(sender, e); return; }
        string target;
        try
        {
            // Separators are refused so a rename cannot move an entry into another folder.
            if (name.Contains('/') || name.Contains('\\'))
                throw new FilesLockException("'" + name + "' is not a name a file can have.");
            target = VaultStore.NormalisePath(Join(FolderOf(row.Path), name));
        }
        catch (FilesLockException ex) { Fail(ex); return; }
        // A rename that only changes letter case skips the in-use check, which would otherwise
        // find the row itself.
        if (!string.Equals(target, row.Path, StringComparison.OrdinalIgnoreCase))
        {
            // a name already in use is answered BEFORE the panel closes: the owner picks another
            if (_index.Find(target) is not null
                || _index.Entries.Any(x => x.Path.StartsWith(target + "/", StringComparison.OrdinalIgnoreCase)))
            {
                DialogWindow.Warn(this, Loc.T("browser.renameExists", name));
                return;
            }
        }

        RenamePanel.Visibility = Visibility.Collapsed;
        _renaming = null;
        var failure = await Work(0L, _ => VaultStore.Move(_root, row.Path, target, _index), "browser.renaming");
        _reshaped = true;
        Refresh();
        if (failure is not null) Fail(failure);
    }

    /// <summary>
    /// Warns and answers <see langword="true"/> when a selected file is open, or a selected folder
    /// holds an open file.
    /// </summary>
    private bool RefuseIfOpen(IEnumerable<Row> rows)
    {
        var open = OpenPaths();
        foreach (var row in rows)
        {
            var hit = row.IsFolder
                ? open.FirstOrDefault(p => p.StartsWith(row.Path + "/", StringComparison.OrdinalIgnoreCase))
                : open.Contains(row.Path) ? row.Path : null;
            if (hit is null) continue;
            DialogWindow.Warn(this, Loc.T("browser.openRefused", hit[(hit.LastIndexOf('/') + 1)..]));
            return true;
        }
        return false;
    }

    // ---------------------------------------------------------------- locking back and closing

    private async void OnLockNow(object sender, RoutedEventArgs e)
    {
        // If locking back fails, the window stays open; a tidy-up failure does not stop the close.
        if (!await LockBack()) return;         // failed: keep the folder open
        await TidyUp();
        _closeNow = true;
        Close();
    }

    /// <summary>
    /// Seals every open file back into the vault and reports how many changed. A failure is shown
    /// and answers <see langword="false"/>; the working files are kept.
    /// </summary>
    private async Task<bool> LockBack()
    {
        StoreWorkspace workspace;
        try { workspace = StoreWorkspace.For(_root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException) { Fail(e); return false; }
        if (!workspace.HasOpenFiles)      // nothing open is always sealed — say so, do not touch it
        {
            (Owner as MainWindow)?.Report(Loc.T("browser.locked", _name), "Success");
            return true;
        }
        var bytes = workspace.Items.Sum(i => i.Size);
        var changed = 0;
        var failure = await Work(bytes, p => changed = workspace.LockBack(p, default), "browser.lockingBack");
        // Prune runs whether or not locking back failed.
        Sessions.Prune();
        if (failure is not null)
        {
            Refresh();
            Fail(failure);
            return false;
        }
        (Owner as MainWindow)?.Report(Loc.T(changed > 0 ? "browser.lockedBack" : "browser.lockedBackNone", _name, changed), "Success");
        return true;
    }

    /// <summary>Whether compacting is worth it: something was reshaped, or the journal has grown.</summary>
    private bool WorthTidying()
    {
        try
        {
            // The journal counts toward tidying once its length passes 64.
            return _reshaped || VaultStore.JournalLength(_root) > 64;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Compacts the vault when worth it; a failure is only noted in the problem log.</summary>
    private async Task TidyUp()
    {
        if (!WorthTidying()) return;
        var failure = await Work(0L, _ => VaultStore.Compact(_index), "browser.tidying");
        if (failure is not null) ProblemLog.Note(ErrorText.For(failure));
    }

    private void OnClosingWindow(object sender, CancelEventArgs e)
    {
        if (_closeNow) return;
        // A close asked for during an operation is simply refused; the owner closes again once it
        // has finished.
        if (_busy) { e.Cancel = true; return; }
        // With nothing open and nothing to tidy, the window closes at once without a dialog.
        if (OpenPaths().Count == 0 && !WorthTidying()) return;
        // Closing cannot await, so the close is cancelled and FinishClosing runs after this
        // handler returns. Its own Close comes back here and passes at the first line, because it
        // sets _closeNow.
        e.Cancel = true;
        Dispatcher.BeginInvoke(new Action(FinishClosing));
    }

    /// <summary>
    /// Asks what to do with files still open — cancel, keep them open, or lock them back — then
    /// tidies up and closes.
    /// </summary>
    private async void FinishClosing()
    {
        // State may have changed between BeginInvoke and this call, for example by a tick or a
        // second close request.
        if (_busy || _closeNow) return;
        var open = OpenPaths();
        if (open.Count > 0)
        {
            var choice = DialogWindow.Show(this, DialogKind.Question, Loc.T("browser.closeTitle"), Loc.T("browser.closeAsk", open.Count),
                new[]
                {
                    new DialogButton(Loc.T("common.cancel"), false, true, false),
                    new DialogButton(Loc.T("browser.closeKeep"), false, false, false),
                    new DialogButton(Loc.T("browser.closeLock"), true, false, false),
                });
            // Button indices follow the array: 0 Cancel, 1 keep open, 2 lock back. Anything below
            // 1 is treated as Cancel.
            if (choice < 1) return;
            if (choice == 2 && !await LockBack()) return;
            if (choice == 1) (Owner as MainWindow)?.Report(Loc.T("browser.keptOpen", _name), "WarnInk");
        }
        await TidyUp();
        _closeNow = true;
        Close();
    }

    /// <summary>
    /// The clock's tick: a vault whose folder is gone closes the window; an owner idle past the
    /// auto-lock setting has the open files locked back and the window closed.
    /// </summary>
    private async void Watch()
    {
        // A tick during an operation is skipped, and the next tick comes 15 seconds later, so
        // auto-lock can run up to one interval late. A tick while auto-lock's own failure is on
        // screen is skipped too, so it is not tried and shown again.
        if (_busy || _closeNow || _autoLocking) return;
        // Once the vault's own folder is gone, the window closes with no question and no locking
        // back.
        if (!Directory.Exists(FolderVault.MetaPath(_root)))
        {
            _closeNow = true;
            Close();
            return;
        }
        if (AppSettings.Current.AutoLockAfter is { } after && UserPresence.IdleFor() >= after)
        {
            // The window closes even when locking back failed; LockBack has already shown the
            // failure and the working copies stay.
            _autoLocking = true;
            await LockBack();
            _closeNow = true;
            Close();
        }
    }

    // ---------------------------------------------------------------- work

    /// <summary>
    /// Runs one operation off the UI thread behind the busy overlay, with its progress and time
    /// left. Answers the failure, or <see langword="null"/>; only one operation runs at a time.
    /// </summary>
    private async Task<Exception> Work(long bytes, Action<IProgress<double>> work, string titleKey, params object[] args)
    {
        // _busy is only read and written on the UI thread, so a plain bool is enough to stop a
        // second operation starting.
        if (_busy)
            return new FilesLockException("This vault is being locked or opened by another window. Try again when it has finished.");
        _busy = true;
        _busySince = DateTime.UtcNow;
        Body.IsEnabled = false;
        Busy.Visibility = Visibility.Visible;
        BusyTitle.Text = Loc.T(titleKey, args);
        BusyHint.Text = Loc.T(bytes >= BigFile ? "busy.hintBig" : "busy.hint");
        BusyBar.IsIndeterminate = true;
        BusyBar.Value = 0;
        BusyPercent.Text = "";
        // This Progress is built on the UI thread and posts its callback there. That lets the
        // worker report through Scaled while the controls are still only touched on the UI thread.
        var progress = new Progress<double>(f =>
        {
            var percent = Math.Clamp(f * 100, 0, 100);
            BusyBar.IsIndeterminate = percent <= 0;
            BusyBar.Value = percent;
            if (percent <= 0)
            {
                BusyPercent.Text = "";
                return;
            }
            var left = MainWindow.RemainingText(DateTime.UtcNow - _busySince, percent);
            BusyPercent.Text = left is not null
                ? Loc.T("busy.percentLeft", percent.ToString("0", CultureInfo.InvariantCulture), left)
                : $"{percent:0}%";
        });
        try
        {
            await (_work = Task.Run(() => work(progress)));
            return null;
        }
        catch (Exception e) when (e is FilesLockException or IOException or UnauthorizedAccessException or ArgumentException or OperationCanceledException)
        {
            return e;
        }
        finally
        {
            _busy = false;
            Body.IsEnabled = true;
            Busy.Visibility = Visibility.Collapsed;
        }
    }

    private void Fail(Exception e) =>
        DialogWindow.Warn(this, e is InvalidSecretException
            ? ErrorText.For(e) + "\n\n" + Loc.T("unlock.wrongSecret")
            : ErrorText.For(e));

    /// <summary>Shows the file selected in Explorer.</summary>
    private static void Reveal(string path)
    {
        try
        {
            // The path is quoted so spaces in it survive.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or IOException)
        {
            // nothing more to offer
        }
    }

    // ---------------------------------------------------------------- rows

    private sealed record Row(string Name, string Path, bool IsFolder, StoreEntry Entry, string SizeText, string ModifiedText, string StateText)
    {
        public string Icon => IsFolder ? "\uE8B7" : "\uE8A5";
    }

    /// <summary>Progress passed straight to a callback, on the thread that reports it.</summary>
    private sealed class Scaled : IProgress<double>
    {
        private readonly Action<double> _report;

        public Scaled(Action<double> report) => _report = report;

        public void Report(double value) => _report(value);
    }
}
