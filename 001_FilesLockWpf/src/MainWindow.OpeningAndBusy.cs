using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;
namespace FilesLock.Wpf;

public partial class MainWindow : Window
{
    private bool RefusePassword(string password)
    {
        var why = PasswordPolicy.Check(password) switch
        {
            PasswordProblem.TooShort => "common.shortPassword",
            PasswordProblem.Common => "common.commonPassword",
            PasswordProblem.Repetitive => "common.repetitivePassword",
            PasswordProblem.Sequence => "common.sequencePassword",
            _ => null
        };
        // A problem the policy reports but this switch does not list maps to null, and the
        // password is accepted.
        if (why is null)
        {
            return false;
        }
        Warn(Loc.T(why));
        // True means the password was refused and the user has already been warned.
        return true;
    }

    private static (string key, string brush) Strength(string password)
    {
        // An empty field is muted, not flagged as danger, and never reaches the policy check.
        if (password.Length == 0)
        {
            return ("strength.empty", "Muted");
        }
        // Any policy problem is danger, whatever the length or mix of characters.
        switch (PasswordPolicy.Check(password))
        {
            case PasswordProblem.TooShort:
                return ("strength.short", "Danger");
            case PasswordProblem.Common:
                return ("strength.common", "Danger");
            case PasswordProblem.Repetitive:
                return ("strength.repetitive", "Danger");
            case PasswordProblem.Sequence:
                return ("strength.sequence", "Danger");
        }
        var kinds = 0;
        if (password.Any(char.IsLower))
        {
            kinds++;
        }
        if (password.Any(char.IsUpper))
        {
            kinds++;
        }
        if (password.Any(char.IsDigit))
        {
            kinds++;
        }
        if (password.Any(c => !char.IsLetterOrDigit(c)))
        {
            kinds++;
        }
        // 16 or more characters is strong and 12 or more is good, whatever the mix. Below 12,
        // three of the four character kinds make the difference between fair and weak.
        return password.Length switch
        {
            >= 16 => ("strength.strong", "Success"),
            >= 12 => ("strength.good", "Success"),
            _ => kinds >= 3 ? ("strength.fair", "Muted") : ("strength.weak", "Danger"),
        };
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = !_busy && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        // Marked handled so that the effect set here is the one the drag shows.
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Busy is checked again here, so a drop that arrives during work does nothing.
        if (_busy || e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        Accept(paths);
    }

    /// <summary>Returns true if it was one of ours, and has been handled.</summary>
    /// <param name="knownSecret">
    /// The password, if the caller <b>already holds it</b>. Everything else passes null, and it is asked for.
    /// </param>
    private bool RouteOurs(string path, string? knownSecret = null)
    {
        var folderVault = FolderVault.VaultOf(path);
        if (folderVault is not null)
        {
            OpenVaultFor(folderVault, knownSecret);
            return true;
        }
        // A loose opener is reported and counted as handled, so the caller does not try to lock
        // it.
        if (File.Exists(path) && FolderVault.IsOpener(path))
        {
            Info(Loc.T("ours.looseOpener"));
            return true;
        }
        return false;
    }

    private void Accept(IReadOnlyList<string> paths, bool permanent = false)
    {
        // A single file that turns out to be a vault item or an opener is fully handled by
        // RouteOurs, before any other reading of the drop.
        if (paths.Count == 1 && File.Exists(paths[0]) && RouteOurs(paths[0]))
        {
            return;
        }
        // Locked files outrank everything else in the drop. Only the first one is loaded, and the
        // rest of the drop is ignored.
        var lockedFiles = paths.Where(IsLockedFile).ToList();
        if (lockedFiles.Count > 0)
        {
            UnlockPath.Text = ManagePath.Text = lockedFiles[0];
            NavUnlock.IsChecked = true;
            Say(Loc.T("status.loaded", Path.GetFileName(lockedFiles[0])), "Muted");
            // With --extract from the command line, the file is only loaded into the page and no
            // session is opened.
            if (!permanent)
            {
                OpenSessionFor(lockedFiles[0]);
            }
            UnlockSecret.Focus();
            return;
        }
        // A single folder dropped on its own that is a vault opens as one.
        if (paths.Count == 1 && Directory.Exists(paths[0]) && IsVaultSafe(paths[0]))
        {
            OpenVaultFor(Path.GetFullPath(paths[0]));
            return;
        }
        // Whole drives go to their own page.
        var drive = paths.FirstOrDefault(IsDriveRoot);
        if (drive is not null)
        {
            ShowDrive(char.ToUpperInvariant(drive[0]));
            return;
        }
        var toLock = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        if (toLock.Count == 0)
        {
            return;
        }
        // Adds across separate drags onto what's already staged: for
        // gathering files spread across folders. More than one item
        // switches to Files mode.
        foreach (var path in toLock.Where(path => !_sources.Contains(path)))
        {
            _sources.Add(path);
        }
        // At least one source is staged by this point, because toLock is non-empty and each new
        // path was added. This makes _sources[0] valid.
        _sourceKind = _sources.Count > 1 ? SourceKind.Files
            : Directory.Exists(_sources[0]) ? SourceKind.Folder : SourceKind.File;
        SourceFile.IsChecked = _sourceKind == SourceKind.File;
        SourceFiles.IsChecked = _sourceKind == SourceKind.Files;
        SourceFolder.IsChecked = _sourceKind == SourceKind.Folder;
        NavLock.IsChecked = true;
        RefreshSourceText();
        LockPassword.Focus();
        Say(Loc.T("status.loaded", Path.GetFileName(toLock[0])), "Muted");
    }

    /// <summary>
    /// A locked file of ours: a <c>.flock</c> container, or a program carrying one (a self-opening file).
    /// </summary>
    private static bool IsLockedFile(string path)
        => File.Exists(path) && (path.EndsWith(FileLocker.Extension, StringComparison.OrdinalIgnoreCase)
                                 || SelfExtracting.FindPayload(path) is not null);

    /// <summary>
    /// <see cref="FolderVault.IsVault"/>, answering false where the folder can't be read.
    /// </summary>
    private static bool IsVaultSafe(string folder)
    {
        try
        {
            return FolderVault.IsVault(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public void HandleCommandLine(IReadOnlyList<string> args)
    {
        // Every argument beginning with "--" counts as a switch and is never taken as a path. Explorer
        // hands a drive root as "E:\", whose backslash escapes the closing quote: E:" arrives.
        var paths = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal))
            .Select(a => a.EndsWith('"') ? a[..^1] + "\\" : a).ToList();
        if (paths.Count == 0)
        {
            return;
        }
        if (_busy)
        {
            // A command-line request during work is refused with a warning, where a drop is
            // dropped silently.
            Warn(Loc.T("common.busyTryAgain"));
            return;
        }
        // "--extract" loads the file without opening a session for it.
        var permanent = args.Any(a => a.Equals("--extract", StringComparison.OrdinalIgnoreCase));
        Accept(paths, permanent);
    }

    private async void OpenVaultFor(string vault, string? knownSecret = null)
    {
        // A store that is not yet open goes to its own flow before any of the checks below.
        if (VaultStore.IsStore(vault) && !FolderVault.IsOpen(vault))
        {
            OpenStore(vault, knownSecret);
            return;
        }
        if (!FolderVault.IsOpen(vault) && VaultGuard.EffectivePlace(vault) == OpenPlace.OnComputer)
        {
            // Match first, so the opener handed off to is the current one.
            var unmatched = await Offload("status.updating", _ => VaultOpener.Match(vault));
            if (unmatched is not null)
            {
                Warn(ErrorText.For(unmatched));
                return;
            }
            var bundled = VaultOpener.Bundled();
            var opener = bundled is null
                // Only a declared opener, never just any ".exe" found in the folder.
                ? Directory.EnumerateFiles(vault, "*.exe").FirstOrDefault(FolderVault.IsOpener) is { } okOpener
                    ? new ProcessStartInfo(okOpener) { UseShellExecute = true } : null
                : new ProcessStartInfo(bundled) { UseShellExecute = false, ArgumentList = { "--vault", vault } };
            if (opener is null)
            {
                Warn(Loc.T("vault.noOpener"));
                return;
            }
            try
            {
                Process.Start(opener);
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
            {
                Warn(ErrorText.For(e));
            }
            return;
        }
        if (!FolderVault.IsOpen(vault))
        {
            var name = Path.GetFileName(vault.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A caller that passes its own secret skips the prompt. Cancelling the prompt gives
            // null and nothing happens.
            var secret = knownSecret ?? SecretPrompt.Ask(this, Loc.T("session.askSecret", name), Loc.T("session.title"));
            if (secret is null)
            {
                return;
            }
            _busyBytes = SizeOf(vault);
            var outcome = await Offload("status.unlocking", progress =>
            {
                FolderVault.Open(vault, secret, progress);
                VaultOpener.Match(vault);
            });
            if (outcome is not null)
            {
                Warn(outcome is InvalidSecretException
                    ? ErrorText.For(outcome) + "\n\n" + Loc.T("unlock.wrongSecret")
                    : ErrorText.For(outcome));
                return;
            }
        }
        var item = OpenItemScanner.FromVault(vault);
        if (item is null)
        {
            return;
        }
        // Compared case-insensitively on the working path, so opening a vault that is already open
        // adds no second session.
        if (!Sessions.All.Any(s => string.Equals(s.WorkingPath, item.WorkingPath, StringComparison.OrdinalIgnoreCase)))
        {
            Sessions.Add(OpenSession.For(item, false));
        }
        NavUnlock.IsChecked = true;
        Reveal(item.WorkingPath);
        Say(Loc.T("session.opened", item.DisplayName), "Success");
    }

    private async void OpenSessionFor(string containerPath, string? knownSecret = null)
    {
        if (RouteOurs(containerPath, knownSecret))
        {
            return;
        }
        var mountedVault = FolderVault.VaultFor(containerPath);
        if (mountedVault is not null)
        {
            OpenVaultFor(mountedVault, knownSecret);
            return;
        }
        // Pruned before the duplicate check, so a session that has ended does not block reopening.
        // The check runs before the password prompt, so an open item is never asked for twice.
        Sessions.Prune();
        if (Sessions.All.Any(s => string.Equals(s.ContainerPath, containerPath, StringComparison.OrdinalIgnoreCase)))
        {
            Info(Loc.T("session.alreadyOpen"), Loc.T("session.title"));
            NavUnlock.IsChecked = true;
            return;
        }
        var name = Path.GetFileName(containerPath);
        var secret = knownSecret ?? SecretPrompt.Ask(this, Loc.T("session.askSecret", name), Loc.T("session.title"));
        if (secret is null)
        {
            return;
        }
        // The token's header says whether it holds a folder or a file.
        var holds = await Run<object>("status.unlocking", _ => FileLocker.HoldsFolder(containerPath, secret));
        if (holds is bool isFolder)
        {
            try
            {
                // Adopt what an earlier crash left behind: keys and live edits survive.
                var existing = isFolder ? WorkspaceSession.WorkingFolderPath(containerPath)
                    : FileSession.WorkingCopyPath(containerPath);
                var alreadyOut = isFolder ? Directory.Exists(existing) : File.Exists(existing);
                if (alreadyOut && !Confirm(Loc.T("session.adoptPrompt", Path.GetFileName(existing)), Loc.T("session.title")))
                {
                    return;
                }
                // Sized only here, behind the prompts: counting walks the whole token.
                _busyBytes = SizeOf(containerPath);
                var session = await Run("status.unlocking", progress => isFolder
                    ? OpenSession.For(alreadyOut ? WorkspaceSession.Adopt(containerPath, secret, existing, true)
                        : WorkspaceSession.Open(containerPath, secret, progress), containerPath)
                    : OpenSession.For(alreadyOut ? FileSession.Adopt(containerPath, secret, existing, true)
                        : FileSession.Open(containerPath, secret, progress)));
                if (session is null)
                {
                    return;
                }
                Sessions.Add(session);
                if (!alreadyOut)
                {
                    // An adopted copy is already on screen; opening again would only add a second one.
                    Sessions.OpenInDefaultProgram(session);
                }
                NavUnlock.IsChecked = true;
                Say(Loc.T(alreadyOut ? "session.adopted" : "session.opened", session.DisplayName), "Success");
            }
            catch (FilesLockException e)
            {
                Warn(ErrorText.For(e));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Warn(ErrorText.For(e));
            }
        }
    }

    public void BringToFront() { WindowChrome.Raise(this); Focus(); }

    /// <summary>
    /// Reflects the work into the bar and its two texts. <paramref name="stageKey"/> is for the writes
    /// that REPORT A NEW STAGE: what matters is how long the step being shown has taken, so a new
    /// stage restarts the stopwatch.
    /// </summary>
    private Progress<double> BusyProgress(string? stageKey = null) => new(f =>
    {
        // Only a stage key that differs from the current one resets the stopwatch. Repeated
        // reports of the same stage keep the timing that RemainingText depends on.
        if (stageKey is not null && stageKey != _busyStage)
        {
            _busyStage = stageKey;
            _busyStageStarted = DateTime.UtcNow;
            BusyTitle.Text = Loc.T(stageKey);
            Say(Loc.T(stageKey), "Muted");
        }
        var pct = Math.Clamp(f * 100d, 0, 100);
        Progress.Value = pct;
        // A zero fraction shows a moving bar with no percentage, not a bar stuck at 0%.
        BusyBar.IsIndeterminate = pct <= 0;
        BusyBar.Value = pct;
        BusyPercent.Text = pct > 0
            ? Remaining(pct) is { } left ? Loc.T("busy.percentLeft", pct.ToString("0", System.Globalization.CultureInfo.InvariantCulture), left)
                : $"{pct:0}%"
            : "";
    });

    /// <summary>
    /// What's left, in words — null until there is something to say.
    /// </summary>
    private string? Remaining(double percent) => RemainingText(DateTime.UtcNow - _busyStageStarted, percent);

    /// <summary>
    /// The arithmetic, apart from the clock: given the time the step has taken, the words — or null while
    /// there is nothing worth quoting. Separate so the figures can be checked as figures.
    /// </summary>
    internal static string? RemainingText(TimeSpan elapsed, double percent)
    {
        // Returns null while fewer than 2% are done, under 4 seconds have passed, or the work is
        // complete. Example: 10 s at 20% gives 10 × 80 / 20 = 40 s, so the minute ceiling is 1,
        // and "less than a minute" is chosen because 40 < 50.
        if (percent < 2 || percent >= 100 || elapsed < TimeSpan.FromSeconds(4))
        {
            return null;
        }
        // Assumes the remaining work goes at the same average rate as the work done so far in this
        // stage. Example: 30 s at 25% gives 30 × 75 / 25 = 90 s, which rounds up to 2 minutes.
        var seconds = elapsed.TotalSeconds * (100 - percent) / percent;
        var minutes = (int)Math.Ceiling(seconds / 60);
        return minutes switch
        {
            // Under fifty seconds a plain ceiling would promise a full minute.
            <= 0 => null,
            1 when seconds < 50 => Loc.T("busy.lessThanMinute"),
            1 => Loc.T("busy.oneMinute"),
            2 => Loc.T("busy.twoMinutes"),
            > 10 => Loc.T("busy.minutesMany", minutes),
            _ => Loc.T("busy.minutes", minutes),
        };
    }

    /// <summary>
    /// Says nothing for anything short of the point where a pause is expected — a note on every small
    /// job would make the ones that matter invisible. On a removable drive the warning carries a time.
    /// </summary>
    private static string BigJobNote(long bytes, string where, int passes)
    {
        if (bytes < BigJob)
        {
            return "";
        }
        var quoted = (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        return !IsRemovable(where)
            ? "\n\n" + Loc.T("lock.bigNote", quoted)
            // Estimated at 20 MB a second per pass.
            : "\n\n" + Loc.T("lock.bigNoteFlash", quoted, Math.Max(1, (int)Math.Ceiling(bytes * (double)passes / (20.0 * 1024 * 1024) / 60)));
    }

    /// <summary>The same warning for STORING, which writes twice what a plain lock of the thing writes once.</summary>
    private static string BigStoreNote(long bytes, string where)
    {
        if (bytes < BigJob)
        {
            return "";
        }
        // The size uses a 1024³ divisor, so 4294967296 bytes is quoted as "4.0 GB".
        var quoted = (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
        return !IsRemovable(where)
            ? "\n\n" + Loc.T("lock.bigNoteStore", quoted)
            : "\n\n" + Loc.T("lock.bigNoteStoreFlash", quoted, Math.Max(1, (int)Math.Ceiling(bytes * 2.0 / (20.0 * 1024 * 1024) / 60)));
    }

    /// <summary>Every byte that will be walked in what follows — 0 is readable as "not sure".</summary>
    private static long SizeOf(string path)
    {
        try
        {
            return Directory.Exists(path)
                ? new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                : File.Exists(path)
                    ? new FileInfo(path).Length
                    : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs blocking work off the UI thread, dims the window, and reports its outcome instead of
    /// throwing.
    /// </summary>
    /// <returns>What went wrong, or null when the work finished.</returns>
    private async Task<Exception?> Offload(string statusKey, Action<IProgress<double>> work)
    {
        if (_busy)
        {
            // Returned rather than thrown, and the overlay of the job already running is left
            // alone.
            return new FilesLockException("This vault is being locked or opened by another window. Try again when it has finished.", null);
        }
        SetBusy(true, statusKey);
        try
        {
            // Progress<T> captures the current synchronization context when it is built. Building
            // it here, on the UI thread, lets the callback touch controls while the work runs on
            // the pool.
            var progress = BusyProgress();
            await Task.Run(() => work(progress));
            return null;
        }
        catch (Exception e) when (e is FilesLockException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these exception types become the returned outcome. Any other exception still
            // propagates, after the finally has cleared the busy state.
            return e;
        }
        finally
        {
            SetBusy(false, statusKey);
        }
    }

    /// <summary>
    /// Null means one of three things: the window was busy, the work failed and has already been
    /// warned about, or the work returned null. Callers just stop. T is a class so that null can
    /// carry this meaning.
    /// </summary>
    private async Task<T?> Run<T>(string statusKey, Func<IProgress<double>, T> work) where T : class
    {
        if (_busy)
        {
            return null; // a second request while one is running is ignored
        }
        SetBusy(true, statusKey);
        var progress = BusyProgress();
        try
        {
            return await Task.Run(() => work(progress));
        }
        catch (InvalidSecretException e)
        {
            Warn(ErrorText.For(e) + "\n\n" + Loc.T("unlock.wrongSecret"));
        }
        catch (Exception e) when (e is FilesLockException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Warn(ErrorText.For(e));
        }
        finally
        {
            SetBusy(false, statusKey);
        }
        return null;
    }

    private void SetBusy(bool busy, string statusKey)
    {
        _busy = busy;
        Pages.IsEnabled = !busy;
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        Progress.Value = 0;
        BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyTitle.Text = Loc.T(statusKey);
        _busyStage = statusKey;
        _busyStageStarted = DateTime.UtcNow;
        // The hint reads _busyBytes before it is reset below. Callers set it before calling
        // Offload or Run; otherwise each job counts as small.
        BusyHint.Text = Loc.T(_busyBytes >= BigJob ? "busy.hintBig" : "busy.hint");
        if (!busy)
        {
            // Reset only at the end of a job, so a size set before one job never leaks into the
            // next.
            _busyBytes = 0;
        }
        BusyBar.IsIndeterminate = true;
        BusyBar.Value = 0;
        BusyPercent.Text = "";
        Cursor = null;
        if (busy)
        {
            Say(Loc.T(statusKey), "Muted");
        }
    }

    private void Say(string message, string brush)
    {
        // Manual status updates must not stay hostage to the last
        // language-switch key. The key is only the clear button's restore
        // target; visible transient messages are deliberately free text.
        Loc.SetKey(StatusText, string.Empty);
        StatusText.Text = message;
        StatusText.SetResourceReference(Control.ForegroundProperty, brush);
        if (StatusClear is not null) StatusClear.Visibility = Visibility.Visible;
    }

    private void OnClearStatus(object sender, RoutedEventArgs e)
    {
        // The status is set by key here, so the ready text follows later language switches, unlike
        // the free text that Say writes.
        Loc.SetKey(StatusText, "status.ready");
        StatusText.SetResourceReference(Control.ForegroundProperty, "Muted");
        StatusClear.Visibility = Visibility.Collapsed;
    }
    private void Warn(string message) => DialogWindow.Warn(this, message, null);
    internal void Report(string message, string brush) => Say(message, brush);

    private void OnReportProblem(object sender, RoutedEventArgs e) => ReportWindow.Open(this, null);

    private void OnPlanToggle(object sender, RoutedEventArgs e)
        => PlanDetails.Visibility = PlanToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Offered on a later start after a crash, never during one.</summary>
    public void MaybeOfferProblemReport()
    {
        if (!ProblemLog.TakeCrashFlag())
        {
            return;
        }
        if (Confirm(Loc.T("report.afterCrash"), Loc.T("report.title")))
        {
            ReportWindow.Open(this, Loc.T("report.afterCrashText"));
        }
    }

    private void Info(string message, string? title = null) => DialogWindow.Info(this, message, title);
    private bool Confirm(string message, string title, bool destructive = false) => DialogWindow.Confirm(this, message, title, destructive);

    // lays a new folder out in its own Explorer window, with the thing itself selected
    private static void Reveal(string path)
    {
        if (!Directory.Exists(path) && !File.Exists(path))
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                // /select picks the item inside its folder; a folder opens as itself
                Arguments = Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            // no file manager to open isn't a reason to fail the unlock
        }
    }
}
