using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Core;
using FilesLock.Licensing;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    // --- Manage tab: change password / open codes ---
    private async void OnChangePassword(object sender, RoutedEventArgs e)
    {
        // Each prompt returns null when the user cancels, and every step stops there. The new
        // password is vetted by RefusePassword before the confirmation prompt, so a refused one is
        // never typed twice.
        if (!File.Exists(ManagePath.Text)) { Warn(Loc.T("common.needContainer")); return; }
        var current = SecretPrompt.Ask(this, Loc.T("manage.askCurrent"), Loc.T("manage.changePassword"));
        if (current is null) return;
        var fresh = SecretPrompt.Ask(this, Loc.T("manage.askNew"), Loc.T("manage.changePassword"));
        if (fresh is null) return;
        if (RefusePassword(fresh)) return;
        var again = SecretPrompt.Ask(this, Loc.T("manage.askAgain"), Loc.T("manage.changePassword"));
        if (again is null) return;
        if (fresh != again) { Warn(Loc.T("common.mismatch")); return; }

        // The path is read before the await, so editing the box while the work runs cannot
        // redirect it.
        var path = ManagePath.Text;
        var done = await Run("status.updating", _ => AsVaultWriter(path, () =>
        {
            FileLocker.ChangePassword(path, current, fresh);
            return "done";
        }));
        if (done is null) return;
        Say(Loc.T("manage.changed"), "Success");
        RefreshManage();
    }

    private async void OnRegenerateCodes(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(ManagePath.Text)) { Warn(Loc.T("common.needContainer")); return; }
        if (!Confirm(Loc.T("manage.regenConfirm"), Loc.T("manage.regenTitle"))) return;

        var secret = SecretPrompt.Ask(this, Loc.T("manage.askCurrent"), Loc.T("manage.regenTitle"));
        if (secret is null) return;

        var path = ManagePath.Text;
        var codes = await Run("status.updating",
            _ => AsVaultWriter(path, () => FileLocker.RegenerateBackupCodes(path, secret, FileLocker.DefaultBackupCodes)));
        // A null result means nothing was regenerated, so no success is announced and no codes are
        // shown.
        if (codes is null) return;
        Say(Loc.T("manage.regenerated"), "Success");
        // The new codes are shown only after the operation succeeded. The manage page refreshes
        // once the dialog is closed.
        new BackupCodesWindow(codes, Path.GetFileName(path)) { Owner = this }.ShowDialog();
        RefreshManage();
    }

    private async void OnResetAccess(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(ManagePath.Text)) { Warn(Loc.T("common.needContainer")); return; }

        // Ask for a code to unlock, then a fresh password (typed twice) for normal use.
        var recovery = SecretPrompt.Ask(this, Loc.T("manage.recoverAsk"), Loc.T("manage.recoverButton"));
        if (recovery is null) return;
        var fresh = SecretPrompt.Ask(this, Loc.T("manage.askNew"), Loc.T("manage.recoverButton"));
        if (fresh is null) return;
        if (RefusePassword(fresh)) return;
        var again = SecretPrompt.Ask(this, Loc.T("manage.askAgain"), Loc.T("manage.recoverButton"));
        if (again is null) return;
        if (fresh != again) { Warn(Loc.T("common.mismatch")); return; }

        var path = ManagePath.Text;
        // The recovery code unlocks the container and the new password replaces the old one. The
        // codes returned are the only ones shown to the user.
        var newCodes = await Run("status.updating",
            _ => AsVaultWriter(path, () => FileLocker.ResetAccess(path, recovery, fresh, FileLocker.DefaultBackupCodes)));
        if (newCodes is null) return;
        Say(Loc.T("manage.recovered"), "Success");
        new BackupCodesWindow(newCodes, Path.GetFileName(path)) { Owner = this }.ShowDialog();
        RefreshManage();
    }

    /// <summary>
    /// A change to the header of the file on the Manage page. A vault's own container is changed
    /// with the vault's write access, which a vault that blocks adding otherwise refuses.
    /// </summary>
    private static T AsVaultWriter<T>(string path, Func<T> change)
    {
        if (FolderVault.VaultOf(path) is not { } vault) return change();
        T result = default!;
        VaultGuard.WithWriteAccess(vault, () => result = change());
        return result;
    }

    // --- work from the Open tab (re-locks on close) ---
    private void OnOpenForWork(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(UnlockPath.Text)) { Warn(Loc.T("common.needContainer")); return; }
        // The password is read from whichever box is visible. An empty entry is passed on as null
        // rather than as an empty password.
        var typed = UnlockShow.IsChecked == true ? UnlockSecretPlain.Text : UnlockSecret.Password;
        OpenSessionFor(UnlockPath.Text, typed.Length > 0 ? typed : null);
        // Both boxes are cleared so the typed secret does not stay in either control.
        UnlockSecret.Clear();
        UnlockSecretPlain.Clear();
    }

    /// <summary>
    /// True only for an existing directory whose full path is its own root and starts with a drive
    /// letter. "E:\" qualifies, "E:\Data" does not, and a UNC root such as "\\srv\share" fails the
    /// letter test. A malformed path yields false instead of throwing.
    /// </summary>
    private static bool IsDriveRoot(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            return Directory.Exists(full)
                   && string.Equals(Path.TrimEndingDirectorySeparator(full),
                       Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""),
                       StringComparison.OrdinalIgnoreCase)
                   && char.IsAsciiLetter(full[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    private void ShowDrive(char letter)
    {
        NavDrive.IsChecked = true;
        RefreshDrives();
        // A drive that is not in the list yet is only offered once "show all" is on — widen
        // the list for the announced arrival instead of silently producing an empty state.
        if (_drives.FindIndex(d => d.Letter == letter) < 0 && DriveIncludeFixed is { } includeFixed
            && includeFixed.IsChecked != true)
        {
            includeFixed.IsChecked = true;
            RefreshDrives();
        }
        var at = _drives.FindIndex(d => d.Letter == letter);
        if (at >= 0) DriveList.SelectedIndex = at;
    }

    private void RefreshDrives()
    {
        if (DriveList is null) return;                                   // XAML not built yet
        // The selection is remembered by letter, read against the old list before _drives is
        // replaced, because indexes shift when the list is rebuilt.
        var selected = DriveList.SelectedIndex >= 0 && DriveList.SelectedIndex < _drives.Count
            ? _drives[DriveList.SelectedIndex].Letter : (char?)null;
        _drives = VeraCryptService.ExternalDrives(DriveIncludeFixed?.IsChecked == true).ToList();
        DriveList.Items.Clear();
        foreach (var candidate in _drives) DriveList.Items.Add(DescribeDrive(candidate));
        DriveNone.Visibility = _drives.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DriveList.IsEnabled = _drives.Count > 0;
        var keep = selected is null ? -1 : _drives.FindIndex(d => d.Letter == selected);
        // The earlier drive is kept if it is still present. Otherwise a lone drive is picked
        // automatically, and with several drives nothing is selected.
        DriveList.SelectedIndex = keep >= 0 ? keep : _drives.Count == 1 ? 0 : -1;
        // The detail page is blanked explicitly, since no selection change may fire when nothing
        // was selected.
        if (DriveList.SelectedIndex < 0) ShowDriveDetails(null);
        SyncRemovalWatch();
    }

    // Keep the removal watch pointed at the drive whose opener is currently open, if any.
    private void SyncRemovalWatch()
    {
        // Only one drive is watched at a time: the first connected drive whose opener is open,
        // whatever page is showing.
        var root = VeraCryptService.ExternalDrives(DriveIncludeFixed?.IsChecked == true).Select(d => $"{d.Letter}:\\")
                          .FirstOrDefault(VaultOpener.IsOpenVaultOn);
        // Roots are compared case-insensitively, so an unchanged target does not restart the
        // watch.
        if (string.Equals(root, _removalWatch.Root, StringComparison.OrdinalIgnoreCase)) return;
        if (root is null) _removalWatch.Stop();
        else _removalWatch.Watch(new System.Windows.Interop.WindowInteropHelper(this).Handle, root);
    }

    private void OnIncludeFixedChanged(object sender, RoutedEventArgs e) => RefreshDrives();
    private void OnRefreshDrives(object sender, RoutedEventArgs e) => RefreshDrives();

    private void OnDriveChosen(object sender, SelectionChangedEventArgs e)
    {
        var at = DriveList.SelectedIndex;
        ShowDriveDetails(at >= 0 && at < _drives.Count ? _drives[at] : null);
    }

    // The setup page for the chosen drive: the warning with THAT drive's measured figure,
    // and the wizard / portable buttons only once a drive is actually chosen.
    private void ShowDriveDetails(DriveCandidate? drive)
    {
        if (DriveWarnTime is null) return;                               // XAML not built yet
        if (drive is null)
        {
            // With no drive chosen, the placeholders show a dash and both setup buttons are off.
            DriveWarnTime.Text = Loc.T("drive.warn2", "—");
            DriveStep3.Text = Loc.T("drive.step3", "—");
            DriveWizardButton.IsEnabled = false;
            DrivePortableButton.IsEnabled = false;
            ShowDriveExisting(null);
            ShowDriveBlocking(null);
            return;
        }
        DriveWarnTime.Text = Loc.T("drive.warn2", DescribeDuration(drive.RoughEncryptionTime));
        DriveStep3.Text = Loc.T("drive.step3", $"{drive.Letter}:");
        DrivePortableButton.IsEnabled = true;
        ShowDriveExisting(drive);
        ShowDriveBlocking(drive);
        ShowDriveWhere();
        // The wizard is enabled only on NTFS. With full mode ticked on any other file system, the
        // reason is shown at once.
        DriveWizardButton.IsEnabled = KeepsFilesInPlace(drive);
        if (!KeepsFilesInPlace(drive) && DriveModeFull.IsChecked == true)
            Say(NotNtfsMessage(drive), "WarnInk");
    }

    // Encrypting in place is offered only on a drive whose file system is NTFS.
    private static bool KeepsFilesInPlace(DriveCandidate drive)
        => string.Equals(drive.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);

    // The reason the encrypt button is off, spelled for the drive it is off about.
    // FAT32 gets its own message; every other file system shares the general one.
    private static string NotNtfsMessage(DriveCandidate drive)
        => Loc.T(string.Equals(drive.FileSystem, "FAT32", StringComparison.OrdinalIgnoreCase)
                ? "drive.notNtfsFat32" : "drive.notNtfs",
            drive.FileSystem, drive.Letter);

    private static string OpenerName(bool wholeDrive = false)
        => Loc.TIn(ShellIntegration.WindowsLanguage(),
            wholeDrive ? "vault.openerNameDrive" : "vault.openerName");

    // What the drive already carries decides the choice: an existing package shows its
    // stored options, while a drive with no package offers the setup for a new one.
    // A store has no placement option, so the placement choice is hidden for it.
    private void ShowDriveExisting(DriveCandidate? drive)
    {
        if (DriveExistingPanel is null) return;                          // XAML not built yet
        var root = drive is null ? null : $"{drive.Letter}:\\";
        bool hasPackage;
        // A drive that cannot be read, for example one just pulled, counts as carrying no package.
        try { hasPackage = root is not null && FolderVault.IsVault(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { hasPackage = false; }
        DriveExistingPanel.Visibility = hasPackage ? Visibility.Visible : Visibility.Collapsed;
        DriveNewPanel.Visibility = hasPackage ? Visibility.Collapsed : Visibility.Visible;
        // root is non-null here because hasPackage can only be true when root is set.
        var hasStore = hasPackage && VaultStore.IsStore(root!);
        DriveWherePanel.Visibility = hasPackage && !hasStore ? Visibility.Visible : Visibility.Collapsed;
        // Called after the panel visibility is set, because the hint treats a hidden placement
        // panel as the computer placement.
        ShowDriveWhere();
        if (!hasPackage) return;
        var options = VaultGuard.ReadOptions(root!);
        DriveOpenOnComputer.IsChecked = options.Place == OpenPlace.OnComputer;
        // Every stored place other than Computer ticks the drive option.
        DriveOpenOnDrive.IsChecked = options.Place != OpenPlace.OnComputer;
        DriveBlockAdding.IsChecked = options.BlockAdding;
        DriveExistingNote.Text = Loc.T(hasStore ? "drive.existingNoteStore" : "drive.existingNote", DescribeDrive(drive!));
        // Say so when the place the vault really opens in differs from the stored options.
        if (!hasStore && VaultGuard.EffectivePlace(root!) != options.Place)
            DriveExistingNote.Text += "\n\n" + Loc.T("drive.optionsUnconfirmed");
    }

    private void OnOpenDrive(object sender, RoutedEventArgs e)
    {
        var at = DriveList.SelectedIndex;
        if (at < 0 || at >= _drives.Count) return;
        var root = $"{_drives[at].Letter}:\\";
        // The drive may have changed since the list was built, so the package is checked again
        // before opening.
        if (!FolderVault.IsVault(root)) { RefreshDrives(); return; }     // the package left the drive
        OpenVaultFor(root, null);
    }

    // The two opener options applied in place: the place and the adding guard change in the
    // package's stored options, without recreating the package.
    private void OnSaveDriveOptions(object sender, RoutedEventArgs e)
    {
        var at = DriveList.SelectedIndex;
        if (at < 0 || at >= _drives.Count) return;
        var drive = _drives[at];
        var root = $"{drive.Letter}:\\";
        if (!FolderVault.IsVault(root)) { RefreshDrives(); return; }
        var place = DriveOpenOnComputer.IsChecked == true ? OpenPlace.OnComputer : OpenPlace.OnDrive;
        // A disabled box never saves a guard, so a non-NTFS drive cannot store BlockAdding = true.
        var blockAdding = DriveBlockAdding.IsChecked == true && DriveBlockAdding.IsEnabled;
        // Moving the place to the computer is refused while the vault is open on the drive.
        if (place == OpenPlace.OnComputer && FolderVault.IsOpen(root))
        {
            Warn(Loc.T("drive.optionsLockFirst", DescribeDrive(drive)));
            return;
        }
        var secret = SecretPrompt.Ask(this, Loc.T("drive.optionsAskSecret", DescribeDrive(drive)), Loc.T("drive.optionsTitle"));
        if (secret is null) return;
        try
        {
            var existing = VaultGuard.ReadOptions(root);
            // The with-copy keeps every other stored option and replaces only the place and the
            // guard.
            VaultGuard.WriteOptions(root, existing with { Place = place, BlockAdding = blockAdding }, secret);
            VaultOpener.Refresh(root);                                    // the marker travels with the opener
            Say(Loc.T("drive.optionsSaved", DescribeDrive(drive)), "Success");
        }
        catch (Exception ex) when (ex is FilesLockException or IOException or UnauthorizedAccessException)
        { Warn(ErrorText.For(ex)); }
    }

    // ---------- updates ----------
    // The running version, in the sidebar (where the user can see it without opening a
    // settings page) and on the settings page that owns updating.
    private void RefreshVersionLine()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "—";
        if (SidebarVersion is not null) SidebarVersion.Text = "v" + version;
        if (VersionLine is null) return;                                 // settings page not built yet
        var bundled = VaultOpener.Bundled();
        var bundledVersion = bundled is null ? null : OpenerUpdate.VersionOf(bundled);
        var opener = bundledVersion is null ? "—" : bundledVersion.ToString();
        VersionLine.Text = Loc.T("settings.version", version, opener);
    }

    private void ShowUpdateSetting()
    {
        // The flag makes OnAutoUpdateChanged ignore the change raised by this programmatic set.
        _settingUpdateBox = true;                                        // plus a guard on the handler
        AutoUpdateCheck.IsChecked = ((App)Application.Current).Settings.AutoUpdateCheck;
        _settingUpdateBox = false;
    }

    private void OnAutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (_settingUpdateBox) return;                                   // don't re-save what code just read
        var settings = ((App)Application.Current).Settings;
        settings.AutoUpdateCheck = AutoUpdateCheck.IsChecked == true;
        settings.Save();
    }

    // The button: ask now, whatever today's date says.
    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        var settings = ((App)Application.Current).Settings;
        Say(Loc.T("update.checking"), "Muted");
        var decision = await Updates.CheckAsync(settings);
        // The decision is stored before anything is offered, so a required update is remembered
        // even if the user declines it.
        Remember(decision, settings);
        switch (decision.Outcome)
        {
            case UpdateOutcome.UpToDate:
                Info(Loc.T("update.upToDate", RunningVersion()), Loc.T("settings.updates"));
                break;
            case UpdateOutcome.Available:
                await OfferUpdate(decision);
                break;
            default:
                Warn(Loc.T("update.unreachable"));
                break;
        }
    }

    // The once-a-day startup check. Quiet on a failure — it can be retried tomorrow.
    public async void MaybeCheckForUpdates()
    {
        var settings = ((App)Application.Current).Settings;
        // A standing requirement is warned about on every launch, before and regardless of the
        // once-a-day gate.
        if (settings.RequiredUpdateSequence > Updates.ThisBuild)
        {
            // A required update still stands: remind on every launch until it is installed.
            Warn(Loc.T("update.requiredStanding", settings.RequiredUpdateVersion));
        }
        if (!Updates.DueToday(settings)) return;
        var decision = await Updates.CheckAsync(settings);
        // Read before Remember, which may set or clear the stored requirement.
        var standing = settings.RequiredUpdateSequence > Updates.ThisBuild;
        Remember(decision, settings);
        if (decision.Outcome != UpdateOutcome.Available || decision.Manifest is not { } offered) return;
        if (decision.Required(Updates.ThisBuild))
        {
            // A requirement that already stood was announced above; a new one is offered.
            if (!standing) await OfferUpdate(decision);
            return;
        }
        // An optional update is announced once per sequence — a declined update is not re-asked.
        if (offered.Sequence > settings.AnnouncedUpdateSequence)
        {
            // Saved before the offer, so declining still counts as announced.
            settings.AnnouncedUpdateSequence = offered.Sequence;
            settings.Save();
            await OfferUpdate(decision);
        }
    }

    // Store a required update from the manifest, or clear the requirement once this build meets it.
    private static void Remember(UpdateDecision decision, AppSettings settings)
    {
        if (decision.Manifest is not { } manifest) return;
        if (decision.Required(Updates.ThisBuild))
        {
            // The stored sequence is the manifest's minimum, and it stays in force until a build
            // reaches it.
            settings.RequiredUpdateSequence = manifest.MinimumSequence;
            settings.RequiredUpdateVersion = manifest.Version;
        }
        else if (Updates.ThisBuild >= settings.RequiredUpdateSequence)
        {
            settings.RequiredUpdateSequence = 0;
            settings.RequiredUpdateVersion = "";
        }
        settings.Save();
    }

    private async Task OfferUpdate(UpdateDecision decision)
    {
        if (decision.Manifest is not { } manifest) return;
        var required = decision.Required(Updates.ThisBuild);
        // The release date is shown in local time as yyyy-MM-dd with the invariant culture, so
        // digits and separators do not follow the user's locale.
        var released = manifest.ReleasedUtc.ToLocalTime();
        var asks = Loc.T(required ? "update.required" : "update.available",
            manifest.Version, released.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            RunningVersion());
        if (!Confirm(asks, Loc.T("settings.updates"))) return;
        var payload = await Run("update.downloading", progress =>
            Updates.DownloadAsync(manifest, progress, CancellationToken.None).GetAwaiter().GetResult());
        // A null payload is treated as a failed or rejected download, and nothing is started.
        if (payload is null) { Warn(Loc.T("update.badDownload")); return; }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(payload)
            { UseShellExecute = true });
            // The window closes only after the installer process started. A failure to start
            // leaves the app open with a warning.
            Close();                                                     // the installer replaces the running build
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        { Warn(ErrorText.For(ex)); }
    }

    private static string RunningVersion()
        => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "—";

    private async void OnRefreshOpeners(object sender, RoutedEventArgs e)
    {
        // Refreshing the connected drives runs off the UI thread. The result is the number of
        // openers that were replaced.
        var switched = await Task.Run(VaultOpener.RefreshConnectedDrives);
        Say(switched > 0 ? Loc.T("settings.openersRefreshed", switched)
                         : Loc.T("settings.openersCurrent"), "Success");
    }

    // The preparation page offers a portable setup and a full-drive setup; they swap
    // in place, because they share one drive pick and one password.
    private void OnDriveModeChanged(object? sender, RoutedEventArgs e) => ShowDriveMode();

    private void OnDriveWhereChanged(object? sender, RoutedEventArgs e) => ShowDriveWhere();

    // What the two placements mean, in terms of which drive the vault travels with.
    private void ShowDriveWhere()
    {
        if (DriveWhereHint is null) return;
        // A hidden placement panel counts as the computer placement.
        var onComputer = DriveOpenOnComputer.IsChecked == true || DriveWherePanel.Visibility != Visibility.Visible;
        DriveWhereHint.Text = Loc.T(onComputer ? "drive.whereComputerHint" : "drive.whereDriveHint");
        DrivePortable4.Text = Loc.T(onComputer ? "drive.portable4Computer" : "drive.portable4");
    }

    // The adding guard needs file ownership, which exists only on NTFS.
    private void ShowDriveBlocking(DriveCandidate? drive)
    {
        if (DriveBlockAdding is null) return;                            // XAML not built yet
        var ntfs = drive is not null
                   && string.Equals(drive.FileSystem, "NTFS", StringComparison.OrdinalIgnoreCase);
        DriveBlockAdding.IsEnabled = ntfs;
        // The tick is cleared when the box is disabled, so a stale tick cannot be saved for a
        // non-NTFS drive.
        if (!ntfs) DriveBlockAdding.IsChecked = false;
        // Why the box is off is said about THIS drive and its own file system.
        DriveBlockHint.Text = drive is null
            ? Loc.T("drive.blockHint")
            : ntfs
                ? Loc.T("drive.blockHint")
                : Loc.T(string.Equals(drive.FileSystem, "FAT32", StringComparison.OrdinalIgnoreCase)
                        ? "drive.blockNotNtfsFat32" : "drive.blockNotNtfs",
                    drive.FileSystem, drive.Letter);
    }

    // The full-drive mode is switched off; the portable setup is always the one shown.
    private void ShowDriveMode()
    {
        if (DrivePortablePanel is null) return;                          // XAML not built yet
        // Full mode is disabled and portable is forced on every call, so the panel logic below
        // always takes the portable branch.
        DriveModeFull.IsEnabled = false;
        Loc.SetKey(DriveModeFull, "drive.modeFullSoon");
        DriveModePortable.IsChecked = true;
        var portable = DriveModePortable.IsChecked == true;
        DrivePortablePanel.Visibility = portable ? Visibility.Visible : Visibility.Collapsed;
        DriveFullPanel.Visibility = portable ? Visibility.Collapsed : Visibility.Visible;
        DriveModeHint.Text = Loc.T(portable ? "drive.modePortableHint" : "drive.modeFullHint");
    }
}
