using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;
using Microsoft.Win32;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// <para>Paint the welcome page from the live state: the counters, the plan card and the shell integration card.</para>
    /// </summary>
    private void RefreshHome()
    {
        // Controls can still be null while the window is being built, so the page is not painted
        // then.
        if (PageHome == null)
        {
            return;
        }

        // N0 uses the current culture's group separator, e.g. 1234 shows as "1,234" under en-US.
        HomeTotal.Text = Licence.LockedEver.ToString("N0", CultureInfo.CurrentCulture);
        HomeToday.Text = Licence.LockedToday.ToString("N0", CultureInfo.CurrentCulture);
        HomeOpen.Text = Sessions.Count.ToString("N0", CultureInfo.CurrentCulture);

        ShowHomePlan();
        ShowHomeShell();
    }

    /// <summary>
    /// <para>Two plan cards, one shown: the paid plan when there is one, the allowance and the limits when there is not. The end of the paid term is only shown when there is one, in Danger when it ends soon and in Ink otherwise.</para>
    /// <para>The allowance sits in a track the bar is sized inside, and the bar is resized whenever the track changes size.</para>
    /// </summary>
    private void ShowHomePlan()
    {
        HomePaidCard.Visibility = Licence.IsPaid ? Visibility.Visible : Visibility.Collapsed;
        HomeFreeCard.Visibility = Licence.IsPaid ? Visibility.Collapsed : Visibility.Visible;
        if (Licence.IsPaid)
        {
            HomePaidName.Text = Plan.Name();
            HomePaidLine.Text = Licence.Entitlements.IsUnlimitedItems
                ? Loc.T("home.paidLine")
                : Loc.T("licence.planToday", Math.Min(Licence.Entitlements.MaxLockedItems, Licence.LockedToday), Licence.Entitlements.MaxLockedItems);
            HomePaidFeatures.ItemsSource = Plan.WhatItUnlocks();
            var term = Plan.Term();
            // With no term the row is hidden and its text emptied, so an earlier plan's date is
            // not left behind.
            HomePaidTermRow.Visibility = term == null ? Visibility.Collapsed : Visibility.Visible;
            HomePaidTerm.Text = term ?? string.Empty;
            HomePaidTerm.SetResourceReference(TextBlock.ForegroundProperty, Plan.EndingSoon() ? "Danger" : "Ink");
            return;
        }

        var maximum = Licence.Entitlements.MaxLockedItems;
        // Capped so more locks than the allowance still reads as none left; e.g. 12 of 10 gives
        // used 10 and left 0.
        var used = Math.Min(maximum, Licence.LockedToday);
        var left = Math.Max(0, maximum - used);

        HomePlanName.Text = Loc.T("home.freePlan");
        HomePlanLine.Text = Loc.T("home.leftToday", left, maximum);
        HomePlanNote.Text = Loc.T("home.freeNote", Licence.DaysInstalled);

        // The allowance is one heading and one bar, and the activate action is always offered next to it.
        HomeActivate.Visibility = Visibility.Visible;
        HomeQuotaTrack.Visibility = Visibility.Visible;
        // ShowHomePlan runs on every refresh, so the handler is removed before it is added;
        // without that each refresh would attach one more copy.
        HomeQuotaTrack.SizeChanged -= OnQuotaTrackSized;
        HomeQuotaTrack.SizeChanged += OnQuotaTrackSized;
        SizeQuotaBar();
    }

    /// <summary>
    /// <para>The bar's width is set in code from the track, so it is set again whenever the track changes size.</para>
    /// </summary>
    private void OnQuotaTrackSized(object sender, SizeChangedEventArgs e)
    {
        SizeQuotaBar();
    }

    private void SizeQuotaBar()
    {
        // The size handler stays attached after a switch to a paid plan, and it can fire before
        // the fill exists, so both cases leave the bar alone.
        if (HomeQuotaFill == null || Licence.IsPaid)
        {
            return;
        }

        // Clamped to at least 1 so a zero allowance cannot divide by zero; e.g. maximum 20, 5
        // locked today, 200 px track gives 50 px. Used is capped at the maximum so the bar never
        // outgrows its track.
        var maximum = Math.Max(1, Licence.Entitlements.MaxLockedItems);
        var used = Math.Min(maximum, Licence.LockedToday);
        HomeQuotaFill.Width = HomeQuotaTrack.ActualWidth * (used / (double)maximum);
    }

    private void ShowHomeShell()
    {
        var diagnosis = ShellIntegration.Diagnose();
        if (diagnosis.IsWorking)
        {
            HomeShellCard.Visibility = Visibility.Collapsed;
            return;
        }

        HomeShellCard.Visibility = Visibility.Visible;
        // When the app that took over the menu is not named, a generic name is used.
        HomeShellText.Text = diagnosis.Status == ShellIntegration.ShellState.Overridden
            ? Loc.T("settings.shellHijacked", diagnosis.OverriddenBy ?? Loc.T("shell.someWindowsApp"))
            : Loc.T("home.notWired");
    }

    private void OnGoLock(object sender, RoutedEventArgs e)
    {
        NavLock.IsChecked = true;
    }

    private void OnGoUnlock(object sender, RoutedEventArgs e)
    {
        NavUnlock.IsChecked = true;
    }

    private void OnGoManage(object sender, RoutedEventArgs e)
    {
        NavManage.IsChecked = true;
    }

    private void OnGoSettings(object sender, RoutedEventArgs e)
    {
        NavSettings.IsChecked = true;
    }

    /// <summary>
    /// <para>Rows get tighter as there are more of them: padding, name size and button width shrink, and the badge is the last thing they shed.</para>
    /// </summary>
    private static (Thickness padding, double nameSize, double buttonWidth, Visibility badge) RowSize(int count) =>
        count <= 3 ? (new Thickness(14, 12, 14, 12), 13, 96, Visibility.Visible)
        : count <= 6 ? (new Thickness(12, 8, 12, 8), 12.5, 84, Visibility.Visible)
        : (new Thickness(10, 6, 10, 6), 12, 76, Visibility.Collapsed);

    /// <summary>
    /// <para>The record of what this user has open, with what each one is and what its button does.</para>
    /// </summary>
    private void RefreshOpenNow()
    {
        if (OpenNowCard == null)
        {
            return;
        }

        var sessions = Sessions.All.ToList();
        var size = RowSize(sessions.Count);
        var rows = sessions.Select(session =>
            new OpenRow(session, session.DisplayName, DescribeSession(session),
                size.padding, size.nameSize, size.buttonWidth,
                session.WarnedAt != null || session.WasLeftOpen || session.IsVault
                    || !session.IsReachable || session.AutoLockProblem != null ? Visibility.Visible : size.badge,
                PrimaryAction(session))).ToList();
        OpenNowList.ItemsSource = rows;
        OpenNowScroll.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OpenNowEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OpenNowHint.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // One copy is one thing to do, so its button already says what that thing is; a second says it for all of them.
        OpenNowLockAll.Visibility = rows.Count(r => !r.Session.IsStrayCopy) > 1 ? Visibility.Visible : Visibility.Collapsed;
        OpenNowHint.Text = Loc.T("session.subheading");
    }

    internal static string DescribeSession(OpenSession session)
    {
        // The checks run in priority order and the first match wins; an imminent auto-lock
        // outranks being unreachable, which outranks a failed auto-lock.
        if (session.WarnedAt != null)
        {
            return Loc.T("session.aboutToLock");
        }
        if (!session.IsReachable)
        {
            return Loc.T("session.unreachableRow");
        }
        if (session.AutoLockProblem != null)
        {
            return Loc.T("session.autoLockFailed", session.AutoLockProblem);
        }
        if (session.IsStrayCopy)
        {
            return Loc.T("session.strayCopy");
        }
        if (session.IsVault)
        {
            return Loc.T("session.vaultOpen");
        }

        if (session.IsStore)
        {
            return Loc.T("session.storeOpen");
        }
        if (session.IsMount)
        {
            return Loc.T("session.mountOpen");
        }

        if (session.IsComputerCopy)
        {
            return Loc.T("session.computerOpen");
        }
        if (session.NeedsSecret)
        {
            return Loc.T("session.leftOpenNeedsSecret");
        }

        return session.WasLeftOpen
            ? Loc.T("session.leftOpen")
            : Loc.T(session.IsFolder ? "session.openFolder" : "session.openFile");
    }

    /// <summary>
    /// A stray copy always gets the throw-away action, even when it would otherwise need the
    /// secret.
    /// </summary>
    internal static string PrimaryAction(OpenSession session) =>
        session.IsStrayCopy
            ? Loc.T("session.throwAway")
            : session.NeedsSecret
                ? Loc.T("session.lockWithSecret")
                : Loc.T("session.lockNow");

    private void OnLockSessionNow(object sender, RoutedEventArgs e)
    {
        // The row's button carries its session in Tag; anything else is ignored.
        if ((sender as Button)?.Tag is OpenSession session)
        {
            LockOne(session, this);
        }
    }

    /// <summary>
    /// <para>The row's button. A plain copy writes the edits back and throws the copy away. A stray one was never locked, so it asks first and then discards it.</para>
    /// <para><paramref name="owner"/> is the window that the confirmation, the secret prompt and any warning belong to.</para>
    /// </summary>
    public async void LockOne(OpenSession session, Window owner)
    {
        if (AlreadyClosed(session))
        {
            return;
        }

        // Checked after AlreadyClosed, so an unreachable or closed copy is reported first.
        if (session.AutoLocking)
        {
            // Its timer has already fired and the seal is running; two closings would only race.
            return;
        }

        if (session.IsStrayCopy)
        {
            if (!DialogWindow.Confirm(owner,
                    Loc.T("session.throwAwayConfirm", session.DisplayName),
                    Loc.T("session.title"), destructive: true))
            {
                return;
            }

            try
            {
                Sessions.Discard(session);
            }
            catch (Exception problem) when (problem is IOException or UnauthorizedAccessException or FilesLockException)
            {
                DialogWindow.Warn(owner, ErrorText.For(problem), null);
            }

            return;
        }

        string? secret = null;
        if (session.NeedsSecret)
        {
            secret = SecretPrompt.Ask(owner,
                Loc.T("session.askSecretToLock", session.DisplayName),
                Loc.T("session.title"));
            // Null means the prompt was cancelled; nothing is written.
            if (secret == null)
            {
                return;
            }
        }

        var sealing = BusyProgress("lock.stageWriting");
        var removing = BusyProgress("lock.stageRemovingCopy");
        _busyBytes = SizeOf(session.WorkingPath);
        var problemOnSeal = await Offload("status.locking", _ => Sessions.CommitWork(session, secret, sealing, removing));
        if (problemOnSeal == null)
        {
            Sessions.Settle(session);
            // When codes are counted, the count is given through Info rather than the status line.
            if (session.BackupCodesLeft is { } left)
            {
                Info(Loc.T("session.lockedAgainCode", session.DisplayName, left), null);
            }
            else
            {
                Say(Loc.T("session.lockedAgain", session.DisplayName), "Success");
            }

            return;
        }

        // The work may have been closed some other way while the seal was failing, so this is
        // checked again before any warning is shown.
        if (AlreadyClosed(session))
        {
            return;
        }

        DialogWindow.Warn(owner, ErrorText.For(problemOnSeal), null);
    }

    /// <summary>
    /// <para>Shows where the working copy is, unless it has already been closed or cannot be reached.</para>
    /// </summary>
    private void OnRevealSession(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not OpenSession session)
        {
            return;
        }

        if (AlreadyClosed(session))
        {
            return;
        }

        Reveal(session.WorkingPath);
    }

    /// <summary>
    /// <para>A working copy that cannot be reached, or that is already locked, has nothing to close, so it is said so at once; an already locked one is also pruned from the list.</para>
    /// </summary>
    private bool AlreadyClosed(OpenSession session)
    {
        if (!session.IsReachable)
        {
            Say(Loc.T("session.unreachable", session.DisplayName), "WarnInk");
            return true;
        }

        if (session.IsStillOpen())
        {
            return false;
        }

        Sessions.Prune();
        Say(Loc.T(session.IsFolder ? "session.alreadyLockedFolder" : "session.alreadyLockedFile", session.DisplayName), "Success");
        return true;
    }

    /// <summary>
    /// <para>Lock Everything: prune first so nothing already closed is named, then lock each one in turn.</para>
    /// <para>One that can only be locked with the file's secret gets its own password prompt.</para>
    /// </summary>
    private async void OnLockEverything(object sender, RoutedEventArgs e)
    {
        await LockEverythingAsync(this);
    }

    /// <summary>
    /// <para>Locks every session this app knows of, in the background and with a bar. The outcome is a value, so the list is only changed on the window's thread.</para>
    /// <para>Returns true only when nothing is left stuck.</para>
    /// </summary>
    public async Task<bool> LockEverythingAsync(Window owner)
    {
        // Pruned before the snapshot so already closed copies are neither sized nor named. The
        // snapshot is a fixed list handed to the background work.
        Sessions.Prune();
        var snapshot = Sessions.All.ToList();
        _busyBytes = snapshot.Sum(s => SizeOf(s.WorkingPath));
        var outcome = await Run("status.locking", _ => new LockAllOutcome(Sessions.CommitAllWork(snapshot)));
        // A null outcome means the work did not run, and the wording treats that as the app being
        // busy.
        if (outcome == null)
        {
            Warn(Loc.T("common.busyTryAgain"));
            return false;
        }

        Sessions.SettleAll(outcome.Result.Locked);
        var stuck = outcome.Result.Stuck;

        // Copied with ToList because the loop removes from and rewrites stuck. Only reachable ones
        // needing the secret are prompted, since a password cannot help a copy that cannot be
        // reached.
        foreach (var item in stuck.Where(s => s.Session.NeedsSecret && s.Session.IsReachable).ToList())
        {
            var secret = SecretPrompt.Ask(owner,
                Loc.T("session.askSecretToLock", item.Session.DisplayName),
                Loc.T("session.title"));
            if (secret == null)
            {
                // A cancelled prompt leaves the item stuck with its original reason.
                continue;
            }

            var problemOnSeal = await Offload("status.locking", _ => Sessions.CommitWork(item.Session, secret, null, null));
            if (problemOnSeal == null)
            {
                Sessions.Settle(item.Session);
                stuck.Remove(item);
            }
            else
            {
                // The record keeps its place in the list, but its reason becomes the latest
                // failure rather than the one from the bulk pass.
                stuck[stuck.IndexOf(item)] = item with { Reason = ErrorText.For(problemOnSeal) };
            }
        }

        if (stuck.Count == 0)
        {
            var mountsNote = MountedNote();
            // Everything locked but a drive still mounted is reported in the warning colour rather
            // than as plain success.
            Say(Loc.T("session.lockedEverything") + mountsNote, mountsNote.Length == 0 ? "Success" : "WarnInk");
            return true;
        }

        DialogWindow.Warn(owner,
            Loc.T("session.someStuck", string.Join("\n\n", stuck.Select(s => "• " + s.Session.DisplayName + "\n" + s.Reason))),
            null);
        return false;
    }

    /// <summary>
    /// <para>What is still mounted, after forgetting the drive letters that are gone.</para>
    /// </summary>
    private string MountedNote()
    {
        // Letters whose root no longer exists are forgotten here, so the note names only drives
        // that are still there. The separator follows the reading direction.
        _mounted.RemoveWhere(letter => !Directory.Exists(letter + ":\\"));
        return _mounted.Count == 0
            ? ""
            : " " + Loc.T("vault.stillMounted", string.Join(Loc.IsRightToLeft ? "، " : ", ", _mounted.Select(l => l + ":")));
    }

    /// <summary>
    /// <para>Searches the places a copy can be found and keeps every one it did not know. A second press before the first has finished is not started, because two passes over the same drives could record one twice. The pass reports as it goes and can be stopped; what it had found is kept.</para>
    /// <para>The search memory is saved at the end, whether the pass finished or was stopped.</para>
    /// </summary>
    private async void OnScanForOpen(object sender, RoutedEventArgs e)
    {
        // A second press while a pass is running does nothing.
        if (_scan != null)
        {
            return;
        }

        _scan = new CancellationTokenSource();
        var token = _scan.Token;
        OpenNowScan.IsEnabled = false;
        OpenNowScanCancel.Visibility = Visibility.Visible;
        OpenNowScanBar.Visibility = Visibility.Visible;
        OpenNowScanBar.IsIndeterminate = true;
        OpenNowScanBar.Value = 0;

        // Said at once, so the moment between pressing the button and the first report is not dead space.
        OpenNowScanStatus.Visibility = Visibility.Visible;
        OpenNowScanStatus.SetResourceReference(Control.ForegroundProperty, "Muted");
        OpenNowScanStatus.Text = Loc.T("session.scanSearching");

        var memory = SearchMemory.Load();

        // The bar only moves forwards; a report behind what is already shown is ignored.
        var shown = 0.0;

        // The estimate is smoothed before it is shown, because a countdown that jumps around is worse than none.
        double? smoothed = null;
        var progress = new Progress<ScanProgress>(p =>
        {
            // Reports are posted to the window's thread and can still arrive after the finally
            // block has cleared _scan, so those late ones are dropped rather than repainting a bar
            // that is already hidden.
            if (_scan == null)
            {
                return;
            }

            // No measurement yet means no fraction to show, so the bar stays indeterminate.
            if (!p.Measured)
            {
                OpenNowScanBar.IsIndeterminate = true;
                OpenNowScanStatus.Text = Loc.T("session.scanSearching") + "  ·  " + Loc.T("session.scanFirstTime");
                return;
            }

            if (p.Fraction < shown)
            {
                return;
            }

            shown = p.Fraction;
            OpenNowScanBar.IsIndeterminate = false;
            OpenNowScanBar.Value = p.Fraction * 100;
            string remainingText;
            // At a fraction of 1 no countdown is shown.
            if (p.Remaining is { } remaining && p.Fraction < 1)
            {
                // Exponential smoothing weighting the old estimate 0.7 and the new one 0.3; e.g.
                // 100 s shown and 40 s reported gives 82 s.
                smoothed = smoothed is { } seconds
                    ? seconds * 0.7 + remaining.TotalSeconds * 0.3
                    : remaining.TotalSeconds;
                remainingText = Loc.T("session.scanRemaining", Duration(TimeSpan.FromSeconds(smoothed.Value)));
            }
            else
            {
                remainingText = Loc.T("session.scanEstimating");
            }
            OpenNowScanStatus.Text = Loc.T("session.scanSearching") + "  ·  " + remainingText;
        });

        try
        {
            // The token is passed to Task.Run as well, so a stop before the pass starts also ends
            // in OperationCanceledException.
            var found = await Task.Run(() => OpenItemScanner.Scan(OpenItemScanner.DefaultRoots(), progress, token, memory), token);
            var recorded = Sessions.AdoptFound(found);
            // Pruned after adopting, so the counts below leave out copies that are already closed.
            Sessions.Prune();
            OpenNowScanStatus.Text = Sessions.Count == 0
                ? Loc.T("session.scanAllClosed")
                : recorded > 0
                    ? Loc.T("session.scanFound", recorded)
                    : Loc.T("session.scanNothingNew", Sessions.Count);
            // Only a finished pass turns the colour to Success; a stopped one keeps Muted.
            OpenNowScanStatus.SetResourceReference(Control.ForegroundProperty, "Success");
        }
        catch (OperationCanceledException)
        {
            OpenNowScanStatus.Text = Loc.T("session.scanStopped");
        }
        finally
        {
            // Saved here so the memory is kept on completion, on stop and on any other failure.
            SearchMemory.Save(memory);
            _scan.Dispose();
            _scan = null;
            OpenNowScan.IsEnabled = true;
            OpenNowScanCancel.Visibility = Visibility.Collapsed;
            OpenNowScanBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing when no pass is running.
    /// </summary>
    private void OnCancelScan(object sender, RoutedEventArgs e) => _scan?.Cancel();

    /// <summary>
    /// <para>How long is left, said in the way it is going to be read. Seconds are not a unit anyone is good at judging; a band is.</para>
    /// </summary>
    private static string Duration(TimeSpan span)
    {
        // Math.Round rounds halves to even, so 90 s (1.5 min) reads as two minutes but 150 s (2.5
        // min) also reads as two. Anything under 60 s is a single band whatever it rounds to.
        var minutes = (int)Math.Round(span.TotalMinutes);
        return span.TotalSeconds < 60
            ? Loc.T("time.underMinute")
            : minutes <= 1 ? Loc.T("time.aboutMinute") : minutes == 2 ? Loc.T("time.aboutTwoMinutes") : minutes <= 10 ? Loc.T("time.aboutFewMinutes", minutes) : Loc.T("time.aboutManyMinutes", minutes);
    }

    // ------------------------------------------------------------------ Manage

    private void OnBrowseManage(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = Loc.T("unlock.pick"), Filter = Loc.T("filter.flock") };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A copy is managed through the vault it was copied from, so ours always means the vault and never whichever copy was asked about.
        var vault = FolderVault.VaultOf(dialog.FileName);
        if (vault != null)
        {
            ManagePath.Text = FolderVault.ContainerPath(vault);
            Say(Loc.T("ours.manageVault", FolderVault.NameFor(vault)), "Muted");
        }
        else if (FolderVault.IsOpener(dialog.FileName))
        {
            Info(Loc.T("ours.looseOpener"), null);
            return;
        }
        else
        {
            ManagePath.Text = dialog.FileName;
        }

        RefreshManage();
    }

    /// <summary>
    /// <para>Re-reads the protectors of whatever path is typed, as one list of password and code rows whichever the kind, and with the created time rather than a serial. The list is a view of the file, not of memory.</para>
    /// </summary>
    private void RefreshManage()
    {
        if (ManageList == null)
        {
            return;
        }

        // Cleared first so rows from the previous file do not survive a missing path or a failed
        // read.
        ManageList.Items.Clear();
        // File.Exists gives false, not an exception, for an empty or malformed path.
        var present = File.Exists(ManagePath.Text);
        ManageEmpty.Visibility = present ? Visibility.Collapsed : Visibility.Visible;
        ManageList.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        ManageActions.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        ManageSummary.Visibility = present ? Visibility.Visible : Visibility.Collapsed;

        // Nothing is read when the path does not exist, so the page does not even look as if it has asked about a file that was never chosen.
        if (!present)
        {
            return;
        }

        try
        {
            var info = FileLocker.Inspect(ManagePath.Text);
            foreach (var protector in info.Protectors)
            {
                // Rows are anonymous objects, so the property names here must match the binding
                // paths set below.
                ManageList.Items.Add(new
                {
                    Way = protector.Label
                          ?? Loc.T(protector.Kind == ProtectorKind.Password ? "manage.kind.password" : "manage.kind.code"),
                    Kind = Loc.T(protector.Kind == ProtectorKind.Password ? "manage.kind.password" : "manage.kind.code"),
                    Added = protector.CreatedUtc.LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                });
            }

            ColWay.DisplayMemberBinding = new System.Windows.Data.Binding("Way");
            ColKind.DisplayMemberBinding = new System.Windows.Data.Binding("Kind");
            ColAdded.DisplayMemberBinding = new System.Windows.Data.Binding("Added");
            ManageSummary.SetResourceReference(Control.ForegroundProperty, "Muted");
            ManageSummary.Text = Loc.T("manage.summary", info.Cipher, info.PasswordCount, info.BackupCodeCount);
        }
        catch (Exception problem) when (problem is FilesLockException or IOException or UnauthorizedAccessException)
        {
            ManageSummary.SetResourceReference(Control.ForegroundProperty, "Danger");
            ManageSummary.Text = ErrorText.For(problem);
        }
    }

}
