using System.Windows;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    // ---------- locking a whole drive ----------

    private async void OnLockDrivePortable(object sender, RoutedEventArgs e)
    {
        // Checks run in order: valid selection, permission, the drive being refused for locking,
        // password rules, matching confirmation, an existing vault, then a usable opener. Each
        // failure warns and stops before anything is written.
        var index = DriveList.SelectedIndex;
        if (index < 0 || index >= _drives.Count) return;
        if (!AllowedToLock(false, false, true)) return;
        var drive = _drives[index];
        var root = $"{drive.Letter}:\\";

        // A non-null result is a text key saying why this drive is refused. The drive list is
        // refreshed before returning.
        var refusal = VeraCryptService.IsRefusedForLocking(root);
        if (refusal is not null)
        {
            Warn(Loc.T(refusal, DescribeDrive(drive)));
            RefreshDrives();
            return;
        }

        if (RefusePassword(DrivePassword.Password)) return;
        if (DrivePassword.Password != DriveConfirm.Password)
        {
            Warn(Loc.T("common.mismatch"));
            return;
        }

        if (FolderVault.IsVault(root))
        {
            Warn(Loc.T("drive.portableAlready", DescribeDrive(drive)));
            return;
        }

        var opener = FindOpener();
        if (opener is null)
        {
            Warn(Loc.T("vault.noOpener"));
            return;
        }
        if (!OpenerIsSafeToShip(opener)) return;

        // LockIntoStore resets this to 0 while the store is made, and ContinueLockingStore then
        // sets it to the bytes still to move.
        _busyBytes = drive.UsedBytes;

        if (!Confirm(Loc.T("drive.portableConfirm", DescribeDrive(drive)) + BigStoreNote(drive.UsedBytes, root), Loc.T("drive.portableTitle"))) return;

        // Read before the fields are cleared below. They are cleared whatever the outcome.
        var secret = DrivePassword.Password;
        var openerName = OpenerName(wholeDrive: true);
        // A checked box that is disabled does not block adding.
        var options = new VaultOptions(DriveOpenOnComputer.IsChecked == true ? OpenPlace.OnComputer : OpenPlace.OnDrive,
            DriveBlockAdding.IsChecked == true && DriveBlockAdding.IsEnabled, "");
        // Asks CreateStore for 8 backup codes.
        var locked = await LockIntoStore(root, secret, FileLocker.DefaultBackupCodes, opener, openerName, options, lockNow: true,
            name: FolderVault.NameFor(root));
        DrivePassword.Clear();
        DriveConfirm.Clear();
        // True also when codes were left unconfirmed or the move was stopped, so the licence is
        // noted for any store that was made.
        if (locked)
        {
            Licence.NoteLocked(false);
            // Success is reported only once the store is no longer creating, meaning the move
            // finished.
            if (VaultStore.IsStore(root) && !VaultStore.IsCreating(root))
                Say(Loc.T(options.Place == OpenPlace.OnComputer ? "drive.portableDoneComputer" : "drive.portableDone",
                    $"{drive.Letter}:", openerName) + (options.BlockAdding ? " " + Loc.T("drive.portableDoneBlocked") : ""), "Success");
        }
        RefreshDrives();
    }

    /// <summary>Locks into a store: creates it, keeps the codes until the person signs,
    /// then moves in whatever is there — if they agreed, at once.</summary>
    /// <returns>There was something to put in a store, whether or not the move finished.</returns>
    private async Task<bool> LockIntoStore(string root, string password, int codes, string opener, string openerName,
        VaultOptions options, bool lockNow, string name)
    {
        _busyBytes = 0;
        // A null result from Run means no store was made, so nothing is shown and false is
        // returned.
        var created = await Run("store.making", _ =>
        {
            var made = FolderVault.CreateStore(root, password, opener, openerName, codes);
            if (options is not null) VaultGuard.WriteOptions(root, options, password);
            return made;
        });
        if (created is null) return false;
        // With no codes there is nothing to confirm, so they count as kept without the dialog.
        var kept = created.BackupCodes.Count == 0
            || new BackupCodesWindow(created.BackupCodes, name) { Owner = this }.ShowDialog() == true;
        // The store stays in its creating state, and OpenStore offers to resume it later.
        if (!kept || !lockNow)
        {
            VaultOpener.Match(root);
            Info(Loc.T(kept ? "store.notYetKept" : "store.notYetCodes", name), Loc.T("lock.keptUnconfirmedTitle"));
            Say(Loc.T("store.notYet", name), "WarnInk");
            return true;
        }
        // The move's own result is not passed on. True means only that a store exists.
        await ContinueLockingStore(root, openerName, name);
        return true;
    }

    /// <summary>Moves in whatever is already in the store. True when the whole of it went.</summary>
    private async Task<bool> ContinueLockingStore(string root, string openerName, string name)
    {
        (int items, long bytes) left;
        // If the count cannot be read, the title shows 0 items, but the move still runs.
        try { left = VaultStore.StillToLock(root, openerName); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { left = (0, 0); }
        _busyBytes = left.bytes;
        // Published so OnBusyStop can cancel it. It is cleared in the finally block before the
        // source is disposed at method exit.
        using var stop = new CancellationTokenSource();
        _busyStop = stop;
        var progress = BusyProgress();
        // Set after BusyProgress has shown its own line — otherwise that line (its Title
        // carries no resource key) would put back the English the caller just overwrote.
        var task = Offload("store.locking", _ =>
            VaultStore.ContinueLocking(root, openerName, progress, stop.Token));
        BusyTitle.Text = Loc.T("store.stageLocking", left.items.ToString("n0"), VaultBrowserWindow.Size(left.bytes));
        BusyStop.IsEnabled = true;
        BusyStop.Visibility = Visibility.Visible;
        Exception? failure;
        // A stop can come back either as the returned failure or as a thrown exception. Both reach
        // the same branch.
        try { failure = await task; }
        catch (OperationCanceledException stopped) { failure = stopped; }
        finally { _busyStop = null; BusyStop.Visibility = Visibility.Collapsed; }
        // Runs after every outcome, because a stopped or failed move still leaves a store on disk.
        VaultOpener.Match(root);
        RefreshDrives();
        // Checked before the general failure so a stop is not reported as an error.
        if (failure is OperationCanceledException)
        {
            Info(Loc.T("store.stopped", name), Loc.T("store.resumeTitle"));
            Say(Loc.T("store.notYet", name), "WarnInk");
            return false;
        }
        if (failure is not null)
        {
            Warn(Loc.T("store.failed", ErrorText.For(failure)));
            Say(Loc.T("store.notYet", name), "WarnInk");
            return false;
        }
        Say(Loc.T("store.locked", name), "Success");
        return true;
    }

    private void OnBusyStop(object sender, RoutedEventArgs e)
    {
        // Null when no move is running.
        _busyStop?.Cancel();
        BusyStop.IsEnabled = false;
        BusyTitle.Text = Loc.T("store.stopping");
    }

    /// <summary>A folder that already holds a store: open it again, or carry on with
    /// a lock that came unsigned — the store is here, so going back seems natural.</summary>
    private async void OpenStore(string root, string? knownSecret)
    {
        var name = FolderVault.NameFor(root);
        // Drive roots and folders use different opener names, and StillToLock needs the matching
        // one.
        var opener = OpenerName(ArchiveFormat.IsDriveRoot(root));
        // Asked first, before anyone is asked for the secret.
        if (VaultStore.IsCreating(root))
        {
            (int items, long bytes) left;
            try { left = VaultStore.StillToLock(root, opener); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { left = (0, 0); }
            // Declining leaves the store unfinished, and the next open asks again.
            if (!Confirm(Loc.T("store.resumeAsk", name, left.items.ToString("n0"),
                    VaultBrowserWindow.Size(left.bytes)) + BigStoreNote(left.bytes, root), Loc.T("store.resumeTitle"))) return;
            await ContinueLockingStore(root, opener, name);
            return;
        }
        // A copy of the browser that is already open is brought forward — mounting
        // today's files a second time would show two windows disagreeing about them.
        if (VaultBrowserWindow.BringForward(root)) return;
        // Compared case-insensitively, as Windows paths are.
        var already = Sessions.All.FirstOrDefault(s => s.IsMount && s.IsStillOpen()
            && string.Equals(s.MountedVault, root, StringComparison.OrdinalIgnoreCase));
        if (already is not null) { Reveal(already.WorkingPath); return; }
        // A secret passed in skips the prompt. Null from the prompt means the person cancelled.
        var secret = knownSecret ?? SecretPrompt.Ask(this, Loc.T("session.askSecret", name), Loc.T("session.title"));
        if (secret is null) return;

        int? codesLeft = null;
        var index = await Run("status.unlocking", _ =>
        {
            var opened = VaultStore.Open(root, secret);
            // Paid for only once the key has opened it — a secret that turned out wrong
            // used no code, and the count has to match the ones still on the drive.
            codesLeft = FolderVault.SpendBackupCode(root, secret);
            return opened;
        });
        if (index is null) return;
        if (codesLeft is { } remaining) Info(Loc.T("store.codeSpent", remaining));
        // Explorer is tried first. The browser opens only when it is unavailable or the mount
        // itself failed.
        var want = ExplorerMount.IsAvailable();
        if (want) want = await ShowInExplorer(root, index, name);
        if (want) return;
        new VaultBrowserWindow(root, index) { Owner = this }.Show();
        Say(Loc.T("browser.openedStatus", name), "Success");
    }

    /// <summary>Makes it show up in File Explorer, getting a lock that was left back
    /// first. True when nothing is left open: a kept lock that did not go through is
    /// not something to mount over.</summary>
    private async Task<bool> ShowInExplorer(string root, StoreIndex index, string name)
    {
        // Another window already shows the leftover mount. It is revealed instead, and the fresh
        // index is disposed.
        if (ExplorerMount.Leftover(root) is { } left && ExplorerMount.ShownElsewhere(left))
        {
            index.Dispose();
            Reveal(left.Folder);
            Say(Loc.T("explorer.openElsewhere", name), "Muted");
            return true;
        }
        var leftover = ExplorerMount.Leftover(root);
        if (leftover is not null)
        {
            // A non-null result is the exception that kept the leftover from locking back.
            // Mounting is then skipped.
            var stuck = await Offload("browser.lockingBack", progress => ExplorerMount.LockBack(leftover, progress));
            Sessions.Prune();
            if (stuck is not null) { Warn(ErrorText.For(stuck)); index.Dispose(); return true; }
        }
        var mount = await Run("explorer.showing", _ => ExplorerMount.Mount(index));
        // False hands the still-open index to the browser window in OpenStore.
        if (mount is null) return false;
        Sessions.Add(OpenSession.For(mount, index));
        Reveal(mount.Folder);
        Say(Loc.T("explorer.opened", name), "Success");
        return true;
    }

    /// <summary>
    /// n0 rounds, so 100 minutes shows as about 2 hours. Spans under a minute still read as 1
    /// minute. Right-to-left cultures get their own wording.
    /// </summary>
    private static string DescribeDuration(TimeSpan span) => span.TotalHours >= 1
        ? Loc.IsRightToLeft ? $"{span.TotalHours:n0} ساعة تقريباً" : $"about {span.TotalHours:n0} hours"
        : Loc.IsRightToLeft ? $"{Math.Max(1, span.TotalMinutes):n0} دقيقة تقريباً" : $"about {Math.Max(1, span.TotalMinutes):n0} minutes";

    private void OnOpenDriveWizard(object sender, RoutedEventArgs e)
    {
        var index = DriveList.SelectedIndex;
        if (index < 0) return;
    }
}
