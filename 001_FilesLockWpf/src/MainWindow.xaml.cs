using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;
using Microsoft.Win32;

namespace FilesLock.Wpf;

public partial class MainWindow : Window
{
    private readonly List<string> _sources = [];
    private SourceKind _sourceKind;
    private bool _busy;
    private string _busyStage;
    private DateTime _busyStageStarted;
    private long _busyBytes;
    private CancellationTokenSource? _busyStop;
    private readonly DriveRemovalWatch _removalWatch = new();
    private bool _suppressLanguageEvent;
    private const int WM_DEVICECHANGE = 0x0219;
    private const int DBT_DEVICEARRIVAL = 0x8000;
    private const int DBT_DEVICEQUERYREMOVE = 0x8001;
    private const int DBT_DEVTYP_VOLUME = 2;
    private bool _suppressThemeEvent;
    private bool _closingInProgress;
    private bool _closingConfirmed;
    private CancellationTokenSource? _scan;
    private bool _settingUpdateBox;
    private const long BigJob = 500L * 1024 * 1024;
    private string _vaultShape = "";
    private List<DriveCandidate> _drives = [];
    private readonly SortedSet<char> _mounted = [];

    public MainWindow()
    {
        InitializeComponent();
        OfferFreshOpener();
        foreach (var n in CodeChoices) LockCodeCount.Items.Add(n);
        // This selects something only if CodeChoices contains the int 8.
        LockCodeCount.SelectedItem = FileLocker.DefaultBackupCodes;
        Drop += OnDrop;
        DragOver += OnDragOver;

        WindowChrome.Follow(this);                  // the title bar adopts the theme
        WindowChrome.SizeToScreen(this, 1180, 800, 900, 620, 60);   // big, but never past the screen

        Loc.LanguageChanged += ApplyLanguage;
        Sessions.Changed += RefreshOpenNow;
        Sessions.Changed += RefreshHome;   // the "sessions" quota figure moves with them
        Sessions.Changed += SyncRemovalWatch;   // a drive is watched while something of it is open
        Sessions.Warning += _ => SessionBar.ShowBar();

        Sessions.AdoptFound(OpenJournal.Recall());
        Sessions.AdoptStores(true);
        Activated += (_, _) => Sessions.Sync();

        Closing += async (_, e) =>
        {
            if (!_closingConfirmed)
            {
                Sessions.Prune();
                if (Sessions.Count > 0)
                {
                    // Cancel must be set before the first await, because WPF reads e.Cancel as
                    // soon as this async handler yields.
                    e.Cancel = true;
                    if (_closingInProgress) return;   // a sealing/close pass is already running
                    _closingInProgress = true;
                    try
                    {
                        // If sealing everything fails and the person declines to close anyway, the
                        // window stays open with its sessions intact.
                        if (!await LockEverythingAsync(this)
                            && !Confirm(Loc.T("session.closeAnyway"), Loc.T("session.title"), destructive: true))
                            return;
                    }
                    finally { _closingInProgress = false; }
                    _closingConfirmed = true;
                    // The second Close re-enters this handler with _closingConfirmed set, so it
                    // skips the session check and goes straight to closing the vault browsers.
                    Dispatcher.BeginInvoke(Close);
                    return;
                }
            }
            VaultBrowserWindow.CloseAll();
        };
        // Sessions and Loc outlive the window, so their handlers are removed here to stop them calling
        // into a closed window.
        Closed += (_, _) =>
        {
            Sessions.Changed -= RefreshOpenNow;
            Sessions.Changed -= RefreshHome;
            Sessions.Changed -= SyncRemovalWatch;
            Loc.LanguageChanged -= ApplyLanguage;
        };

        SourceInitialized += (_, _) =>        // the message rides the window's own pump
        {
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src)
                src.AddHook(OnDeviceMessage);
            SyncRemovalWatch();   // the window has its handle only now
        };

        // Runs off the UI thread so a slow drive does not hold up the first paint.
        Loaded += (_, _) => Task.Run(() => SweepConnectedDrives(atStartup: true));

        ApplyLanguage();
    }

    /// <summary>Windows is about to pull the disc an open vault sits on: seal the vault first.
    /// Or a disc just came back (DBT_DEVICEARRIVAL): sweep for an opened vault we lost
    /// track of, the same quiet check the app does at start, now the moment the drive is back.</summary>
    private nint OnDeviceMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVICEQUERYREMOVE)
        {
            var root = _removalWatch.Root;   // DBT_DEVICEQUERYREMOVEFAILED does not reset ours
            // Our own handle holds the drive in use, so it is let go whether or not the pull is refused.
            _removalWatch.Stop();
            if (root is not null && VaultOpener.IsOpenVaultOn(root))
            {
                Task.Run(() =>
                {
                    var sealedNow = VaultOpener.SealOpenNow(root);   // unbounded: the pull waits on it
                    // The seal runs on a pool thread, so the drive list and status line are
                    // updated back on the UI thread.
                    Dispatcher.BeginInvoke(() =>
                    {
                        RefreshDrives();
                        Say(Loc.T(sealedNow.Count > 0 ? "drive.sealedBeforeRemoval" : "drive.sealFailed", root),
                            sealedNow.Count > 0 ? "Success" : "Danger");
                    });
                });
                // This shows at once, before the seal has finished; the outcome replaces it later.
                Say(Loc.T("drive.sealingBeforeRemoval", root), "WarnInk");
                handled = true;
                // Refusing this removal request holds the drive in place; sealing carries on in
                // the background, and the pull has to be asked for again once it is done.
                return BroadcastQueryDeny;   // deny the pull while we seal
            }
        }
        if (msg == WM_DEVICECHANGE && wParam.ToInt64() == DBT_DEVICEARRIVAL)
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);      // let the disc finish coming online
                SweepConnectedDrives(false);
            });
        return IntPtr.Zero;
    }

    /// <summary>Seal vaults the journal remembers that are mounted again — a window that lived
    /// through an Explorer restart outlived its watcher and cannot prove the session is idle.</summary>
    private void SweepConnectedDrives(bool atStartup)
    {
        var sealedDrives = VaultOpener.SealAbandoned(atStartup);
        // Both callers run this on a pool thread, so the message is posted to the UI thread.
        if (sealedDrives.Count > 0)
            Dispatcher.BeginInvoke(() => Info(
                Loc.T("drive.sealedAbandoned", string.Join("  ·  ", sealedDrives)),
                Loc.T("drive.sealedAbandonedTitle")));
    }

    // Language

    private void ApplyLanguage()
    {
        FlowDirection = Loc.Direction;
        ColWay.Header = Loc.T("manage.col.way");
        ColKind.Header = Loc.T("manage.col.kind");
        ColAdded.Header = Loc.T("manage.col.added");
        RefreshShellButton();
        RefreshSourceText();
        SyncThemeControls();
        RefreshOpenNow();
        RefreshHome();
        RefreshVersionLine();
        // Setting the index raises SelectionChanged; the flag stops OnLanguageChanged from
        // treating it as a new choice. Index 1 stands for right-to-left, 0 for left-to-right.
        _suppressLanguageEvent = true;
        LanguagePicker.SelectedIndex = Loc.IsRightToLeft ? 1 : 0;
        _suppressLanguageEvent = false;
    }

    private void OnShowIntroChanged(object sender, RoutedEventArgs e)
    {
        // This can fire while InitializeComponent is still building the checkbox.
        if (ShowIntroCheck is null) return;
        var settings = AppSettings.Current;
        settings.ShowIntro = ShowIntroCheck.IsChecked == true;
        settings.Save();
    }

    private void SyncThemeControls()
    {
        if (ThemePicker is null) return;
        if (ShowIntroCheck is not null)
            ShowIntroCheck.IsChecked = AppSettings.Current.ShowIntro;
        // The flag keeps the index change below from calling ApplyTheme again.
        _suppressThemeEvent = true;
        // These indexes match the tags ApplyTheme reads: "dark" is 1, "light" is 2, and anything
        // else is System at 0.
        ThemePicker.SelectedIndex = ThemeManager.Mode switch
        {
            AppTheme.Dark => 1,
            AppTheme.Light => 2,
            _ => 0
        };
        ThemeToggle.IsChecked = !ThemeManager.IsDark;
        _suppressThemeEvent = false;
    }

    private void OnThemeModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppressThemeEvent && ThemePicker.SelectedItem is ComboBoxItem { Tag: string tag })
            ApplyTheme(tag);
    }

    private void OnThemeToggle(object sender, RoutedEventArgs e) =>
        ApplyTheme(ThemeManager.IsDark ? "light" : "dark");

    private void ApplyTheme(string mode)
    {
        var theme = mode switch
        {
            "dark" => AppTheme.Dark,
            "light" => AppTheme.Light,
            _ => AppTheme.System
        };
        ThemeManager.Apply(theme);
        var settings = ((App)Application.Current).Settings;
        settings.Theme = mode;
        settings.Save();
        SyncThemeControls();
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressLanguageEvent || LanguagePicker.SelectedItem is not ComboBoxItem { Tag: string code })
            return;
        Loc.SetLanguage(code);
        var settings = ((App)Application.Current).Settings;
        settings.Language = code;
        settings.Save();
        // The page the picker sits on writes its plan and about lines once, when it opens.
        ShowPlan();
        ShowIdentity();
        // Reinstalling rewrites the Explorer menu in the new language; file or permission failures
        // leave the old text, and the language change still stands.
        if (ShellIntegration.IsInstalled())
        {
            try { ShellIntegration.Install(); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
    }

    // Navigation

    private void OnNavChanged(object sender, RoutedEventArgs e)
    {
        if (PageLock is null) return;   // before the page is built
        PageHome.Visibility = NavHome.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageLock.Visibility = NavLock.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageUnlock.Visibility = NavUnlock.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageManage.Visibility = NavManage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageDrive.Visibility = NavDrive.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageVault.Visibility = NavVault.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // These pages show session state, so it is refreshed when they open.
        if (NavUnlock.IsChecked == true || NavHome.IsChecked == true) Sessions.Sync();
        if (NavManage.IsChecked == true) RefreshManage();
        if (NavDrive.IsChecked == true)
        {
            RefreshDrives();
            ShowDriveMode();
        }
        if (NavVault.IsChecked == true) RefreshVault();
        if (NavHome.IsChecked == true) RefreshHome();
        if (NavManage.IsChecked == true) RefreshManage();
        if (NavSettings.IsChecked == true)
        {
            RefreshShellButton();
            ShowPlan();
            ShowIdentity();
            ShowAutoLock();
            ShowUpdateSetting();
        }
    }

    // Source

    private void OnPickSource(object sender, RoutedEventArgs e)
    {
        // Any sender other than the folder or files button picks a single file.
        _sourceKind = sender == SourceFolder ? SourceKind.Folder
            : sender == SourceFiles ? SourceKind.Files : SourceKind.File;
        // Cleared before the dialog opens, so cancelling it leaves nothing picked.
        _sources.Clear();

        if (_sourceKind == SourceKind.Folder)
        {
            var dlg = new OpenFolderDialog { Title = Loc.T("lock.pickFolder") };
            if (dlg.ShowDialog(this) == true)
            {
                // A whole drive goes to its own page, as it does when dropped.
                if (IsDriveRoot(dlg.FolderName)) ShowDrive(char.ToUpperInvariant(dlg.FolderName[0]));
                else _sources.Add(dlg.FolderName);
            }
        }
        else
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.T(_sourceKind == SourceKind.Files ? "lock.pickFiles" : "lock.pickFile"),
                Multiselect = _sourceKind == SourceKind.Files,
                Filter = Loc.T("filter.all")
            };
            if (dlg.ShowDialog(this) == true) _sources.AddRange(dlg.FileNames);
        }
        RefreshSourceText();
    }

    private void OnClearSource(object sender, RoutedEventArgs e)
    {
        _sources.Clear();
        RefreshSourceText();
    }

    private void RefreshSourceText()
    {
        if (LockSourceText is null) return;   // the handler can fire before the page exists

        LockClear.Visibility = _sources.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var oneFolder = _sources.Count == 1 && Directory.Exists(_sources[0]);
        var severalFiles = _sources.Count > 1;
        if (VaultOption is not null)
        {
            VaultOption.Visibility = oneFolder || severalFiles ? Visibility.Visible : Visibility.Collapsed;
            // The default follows what was picked, then stays where the person put it —
            // what they tick is changed only when what they picked changes shape.
            var shape = severalFiles ? "files" : oneFolder ? "folder" : "";
            // An empty shape (nothing picked, or one file) keeps the last shape. So after picking
            // a folder and unticking, then picking a single file and then a folder again, the box
            // stays unticked.
            if (shape != _vaultShape && shape.Length > 0)
            {
                Loc.SetKey(LockAsVault, severalFiles ? "vault.optionFiles" : "vault.option");
                Loc.SetKey(LockAsVaultHint, severalFiles ? "vault.optionFilesHint" : "vault.optionHint");
                // A folder defaults to a vault; several files default to loose items.
                LockAsVault.IsChecked = !severalFiles;
                _vaultShape = shape;
            }
        }
        SyncSelfOpenWithVault();
        if (_sources.Count == 0)
        {
            Loc.SetKey(LockSourceText, "lock.nothing");
            LockSourceText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        else
        {
            Loc.SetKey(LockSourceText, string.Empty);
            LockSourceText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            // With five files this reads the "files" count, a dash, the first three names and an
            // ellipsis.
            LockSourceText.Text = _sources.Count == 1
                ? _sources[0]
                : Loc.T("common.files", _sources.Count) + " — " +
                  string.Join(", ", _sources.Take(3).Select(Path.GetFileName)) +
                  (_sources.Count > 3 ? "…" : "");
        }
    }

    // Making the thing

    internal static string Megabytes(long bytes) =>
        (bytes / (1024L * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB";

    /// <summary>The gate, said in one place for both kinds of making the thing: may these sources be
    /// wrapped — by size, and as a folder or bundle — and is that allowed?</summary>
    private bool AllowedToLock(bool isFolder, bool isBundle, bool drive = false)
    {
        // A drive vault is gated only by the feature, never by size.
        if (drive)
        {
            if (!Licence.Gate.Has("driveVault"))
            {
                Info(Loc.T("licence.drivePaid"), Loc.T("licence.title"));
                return false;
            }
            return true;
        }

        // Holds the size of the single biggest source, not the total: a 300 MB file plus a 400 MB
        // folder gives 400 MB. A folder counts as the sum of every file beneath it, and a source
        // that cannot be read leaves the figure unchanged.
        long largest = 0;
        foreach (var source in _sources)
        {
            try
            {
                largest = Math.Max(largest, Directory.Exists(source)
                    ? new DirectoryInfo(source).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                    : new FileInfo(source).Length);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // kind is null for loose files that are not bundled.
        var kind = isFolder ? "folders" : isBundle ? "bundles" : null;
        var decision = Licence.Gate.CanLock(largest, kind, isFolder || isBundle);
        if (decision.Allowed)
        {
            // Self-opening is gated on its own; if it is refused, the box is cleared and locking
            // still goes ahead without it.
            if (LockSelfOpen.IsChecked == true && !isFolder && !isBundle)
            {
                var selfOpening = Licence.Gate.CanLock(largest, "selfOpening", true);
                if (!selfOpening.Allowed)
                {
                    LockSelfOpen.IsChecked = false;
                    Info(Explain(selfOpening, "selfOpening"), Loc.T("licence.title"));
                }
            }
            return true;
        }

        Info(Explain(decision, kind), Loc.T("licence.title"));
        return false;
    }
}
