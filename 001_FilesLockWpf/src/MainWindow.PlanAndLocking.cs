/*
 * Backs the plan panel, the auto-lock picker, the build's signature line and the lock and unlock
 * actions of the main window. The licence gate's decision is turned into a message, and the plan
 * texts are filled from Licence and Plan. OnLock checks the sources and password, asks the licence
 * gate, confirms replacing and shredding, and may first move a bundle into one folder. It then
 * runs the lock through Run, counts it, shows backup codes and removes originals only once the
 * codes are confirmed. Vaults, self-opening files and removable-drive copies all use the opener
 * FindOpener locates, and shipping one that fails the integrity check needs the user's consent.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Core;
using FilesLock.Licensing;
using FilesLock.Wpf.Infrastructure;
using Microsoft.Win32;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    // One message per reason. Paid plans have their own wording for the
    // sentences about limits, kept under the same key with a "Plan" ending.
    private static string Explain(GateDecision decision, string feature)
    {
        // The noun is used only by the advanced-size message; any feature other than "bundles" or
        // "selfOpening" gets the folder wording.
        string kind = feature == "bundles" ? Loc.T("licence.kindBundle")
                    : feature == "selfOpening" ? Loc.T("licence.kindSelfOpen")
                    : Loc.T("licence.kindFolder");
        // The suffix picks the paid wording: a paid plan hitting the item limit reads
        // "licence.itemLimitPlan", while a free one reads "licence.itemLimit".
        string tier = Licence.IsPaid ? "Plan" : "";
        // Detail carries the limit for the numeric reasons, or 0 when null, and the byte size for
        // the size reasons, shown in megabytes. For a feature refusal it names the feature. A
        // feature name or reason not listed here falls back to the generic need-a-plan message.
        return decision.ReasonKey switch
        {
            "gate.itemLimit" => Loc.T("licence.itemLimit" + tier, decision.Detail ?? 0),
            "gate.sizeLimit" => Loc.T("licence.sizeLimit" + tier, Megabytes((long)(decision.Detail ?? 0L))),
            "gate.advancedLimit" => Loc.T("licence.advancedLimit" + tier, decision.Detail ?? 0),
            "gate.advancedSize" => Loc.T("licence.advancedSize" + tier, kind, Megabytes((long)(decision.Detail ?? 0L))),
            "gate.feature" when Equals(decision.Detail, "selfOpening")
                => Loc.T("licence.selfOpenPaid"),
            "gate.feature" when Equals(decision.Detail, "folders")
                => Loc.T("licence.foldersPaid"),
            "gate.feature" when Equals(decision.Detail, "bundles")
                => Loc.T("licence.bundlesPaid"),
            _ => Loc.T("licence.needPlan"),
        };
    }

    // Turns auto-lock on, off, or changed the moment the picker changes. No
    // second step — a choice made here that only applies after pressing some
    // other button would be a setting people still believe is off.
    private void OnAutoLockChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the picker is not yet assigned or holds no ComboBoxItem selection.
        if (AutoLockPicker?.SelectedItem is not ComboBoxItem item) { return; }
        // Each item's Tag holds its minutes as text; an item whose Tag does not parse changes
        // nothing.
        if (!int.TryParse(item.Tag as string, out int minutes)) { return; }

        var settings = ((App)Application.Current).Settings;
        if (settings.AutoLockAfterMinutes == minutes) { return; } // SelectedItem also moves when ShowAutoLock sets it
        settings.AutoLockAfterMinutes = minutes;
        // Saved straight away, so the new value survives a restart without any other action.
        settings.Save();
    }

    /// <summary>
    /// Selects the item whose Tag equals the stored minutes in invariant form. With no match the
    /// first item is chosen, and the guard in OnAutoLockChanged then saves that item's minutes in
    /// place of the stored value: a stored 7 with items 0, 5 and 15 becomes 0.
    /// </summary>
    private void ShowAutoLock()
    {
        int mins = ((App)Application.Current).Settings.AutoLockAfterMinutes;
        foreach (ComboBoxItem item in AutoLockPicker.Items)
        {
            if ((item.Tag as string) == mins.ToString(CultureInfo.InvariantCulture))
            {
                AutoLockPicker.SelectedItem = item;
                return;
            }
        }
        AutoLockPicker.SelectedIndex = 0;
    }

    private void ShowPlan()
    {
        PlanTitle.Text = Licence.IsPaid ? Plan.Name() : Loc.T("home.freePlan");
        PlanDetails.ItemsSource = Plan.Details();

        if (Licence.IsPaid)
        {
            // A paid plan with a daily limit shows today's count beside its term.
            PlanLine.Text = Plan.Term() ?? Loc.T("home.activatedBadge");
            Entitlements e = Licence.Entitlements;
            // The count is clamped to the limit, so with a limit of 10 and 12 locked today the
            // line shows 10 of 10.
            if (!e.IsUnlimitedItems)
            {
                PlanLine.Text += "   ·   " + Loc.T("licence.planToday",
                    Math.Min(e.MaxLockedItems, Licence.LockedToday), e.MaxLockedItems);
            }
            // A paid plan never shows the warning note, and its button offers renewal rather than
            // activation.
            PlanNote.Visibility = Visibility.Collapsed;
            Loc.SetKey(ActivateButton, "settings.renewKey");
            ActivateButton.Visibility = Visibility.Visible;
            return;
        }

        // Free plan: the same clamped daily count, read from the free entitlements.
        int total = Licence.Entitlements.MaxLockedItems;
        PlanLine.Text = Loc.T("licence.freeToday", Math.Min(total, Licence.LockedToday), total);
        Loc.SetKey(ActivateButton, "settings.activate");
        ActivateButton.Visibility = Visibility.Visible;

        // An Invalid licence whose session reason is "bad-signature" must match before the plain
        // Invalid arm, or it would get the generic invalid text. Any state not listed yields null,
        // which hides the note.
        string? note = Licence.State switch
        {
            LicenseState.Expired => Loc.T("licence.expired"),
            LicenseState.WrongMachine => Loc.T("licence.wrongMachine"),
            LicenseState.NewerVersionRequired => Loc.T("licence.needsNewerVersion"),
            LicenseState.ClockTampered => Loc.T("licence.clockTampered"),
            LicenseState.Invalid when Licence.Session.Reason == "bad-signature"
                => Loc.T("licence.updateRequired", Loc.T("support.email")),
            LicenseState.Invalid => Loc.T("licence.invalid"),
            _ => null,
        };
        PlanNote.Text = note ?? string.Empty;
        PlanNote.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowIdentity()
    {
        ShowSignature();
        BrandLine.Text = Loc.T("about.brand");
        OwnerLine.Text = Loc.T("about.owner") + " ";
        OwnerLink.Text = "vendor.example";
    }

    private void ShowSignature()
    {
        // ProcessPath can be null, in which case the build is reported as unknown rather than
        // checked.
        string? path = Environment.ProcessPath;
        if (path is null) { SignatureLine.Text = Loc.T("integrity.unknownBuild"); return; }

        // No status means unsigned. A good status names the signer, and a signed but failing one
        // shows its problem text. Anything else also counts as unsigned.
        SignatureStatus? status = CodeSignature.Check(path);
        SignatureLine.Text = status is null ? Loc.T("integrity.notSigned")
                           : status.IsGood ? Loc.T("integrity.signedBy", CommonName(status.Subject))
                           : status.IsSigned ? Loc.T("integrity.signatureProblem", status.Problem ?? string.Empty)
                           : Loc.T("integrity.notSigned");
    }

    /// <summary>
    /// Returns the CN value of a certificate subject, so "CN=Signer, O=Org" gives "Signer". A blank
    /// subject gives an empty string, and a subject with no CN part is returned whole.
    /// </summary>
    private static string CommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) { return string.Empty; }
        foreach (string part in subject.Split(','))
        {
            string trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the three characters of "CN=".
                return trimmed[3..];
            }
        }
        return subject;
    }

    private void OnOpenLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Shell execution hands the address to whatever the system opens links with.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser, or it refused; the link simply does nothing.
        }
        // Marked handled whether or not the start worked, so the hyperlink does not try to
        // navigate by itself as well.
        e.Handled = true;
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        // Only a dialog that returns true refreshes the plan and home views and shows the
        // activated window.
        var window = new ActivateWindow { Owner = this };
        if (window.ShowDialog() == true)
        {
            ShowPlan();
            RefreshHome();
            ActivatedWindow.Present(this);
        }
    }

    private async void OnLock(object sender, RoutedEventArgs e)
    {
        // Steps run in order and any refusal returns before anything on disk changes: sources,
        // password, licence gate, replacement, shredding consent.
        if (_sources.Count == 0) { Warn(Loc.T("common.needFile")); return; }

        // The show toggle decides whether the plain text boxes or the password boxes hold what was
        // typed; both fields are read from the same pair.
        string password = LockShow.IsChecked == true ? LockPasswordPlain.Text : LockPassword.Password;
        string confirm = LockShow.IsChecked == true ? LockConfirmPlain.Text : LockConfirm.Password;

        // RefusePassword decides whether the password is acceptable; the handler simply stops when
        // it refuses.
        if (RefusePassword(password)) { return; }
        if (password != confirm) { Warn(Loc.T("common.mismatch")); return; }

        // A single source that is a directory counts as a folder even when the source kind says
        // otherwise; more than one source makes a bundle.
        bool isFolder = _sourceKind == SourceKind.Folder || (_sources.Count == 1 && Directory.Exists(_sources[0]));
        bool isBundle = _sources.Count > 1;

        // A bundle locked as a vault is gathered into one folder first, so it
        // is gated as a folder rather than as a bundle.
        bool bundleIsFolder = isBundle
            && VaultOption.Visibility == Visibility.Visible
            && LockAsVault.IsChecked == true;
        if (bundleIsFolder) { isFolder = true; isBundle = false; }

        if (!AllowedToLock(isFolder, isBundle, false)) { return; }

        // A bundle becomes "Locked files" plus the container extension in the first source's
        // folder. Otherwise trailing separators are trimmed and the extension appended, so
        // "C:\Docs\" becomes "C:\Docs" followed by the extension.
        string target = isBundle
            ? Path.Combine(Path.GetDirectoryName(_sources[0])!, "Locked files" + FileLocker.Extension)
            : _sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + FileLocker.Extension;

        // A self-opening lock ends as the ".exe" beside the target, so that one is replaced too.
        if ((File.Exists(target) || LockSelfOpen.IsChecked == true && File.Exists(Path.ChangeExtension(target, SelfExtracting.Extension)))
            && !Confirm(Loc.T("lock.replace"), Loc.T("lock.replaceTitle"), destructive: true))
        {
            // Asked only when the target, or with self-opening ticked its .exe counterpart,
            // already exists; because && binds tighter than ||, the .exe is checked only when
            // self-opening is on.
            return;
        }

        // Originals are removed unless the keep-original box is ticked.
        bool shred = LockKeepOriginal.IsChecked != true;
        // The size warning uses the whole sources' byte total; the non-vault note gets 2 when
        // originals will be removed and 1 when they stay.
        string warning = isFolder && LockAsVault.IsChecked == true
            ? BigStoreNote(_sources.Sum(SizeOf), _sources[0])
            : BigJobNote(_sources.Sum(SizeOf), _sources[0], shred ? 2 : 1);
        // Removing originals always asks, with the size warning appended to the question.
        if (shred && !Confirm(Loc.T("lock.confirmShred") + warning, Loc.T("lock.confirmShredTitle"), destructive: false))
        {
            return;
        }
        // Keeping originals asks only when there is a size warning, shown on its own without its
        // leading whitespace.
        if (!shred && warning.Length > 0 && !Confirm(warning.TrimStart(),
                Loc.T("lock.bigTitle"), destructive: false))
        {
            return;
        }

        // The backup-code count comes from the picker, or the locker's default when nothing is
        // selected.
        int count = (int?)LockCodeCount.SelectedItem ?? FileLocker.DefaultBackupCodes;
        // A copy, because _sources is cleared later while the lambdas below still read these
        // paths.
        var sources = _sources.ToList();
        string bundleName = Path.GetFileNameWithoutExtension(target);

        bool asVault = isFolder && LockAsVault.IsChecked == true;
        string? opener = null;

        // For a bundle locked as a vault the opener is found and vetted before any file moves, so
        // a missing or rejected opener leaves the files where they were.
        if (bundleIsFolder)
        {
            opener = FindOpener();
            if (opener is null) { Warn(Loc.T("vault.noOpener")); return; }
            if (!OpenerIsSafeToShip(opener)) { return; }
            // Already checked and accepted: the vault below is not asked about it a second time.

            string? gathered = GatherIntoFolder(sources);
            // Null means the gathering failed, was undone and already reported.
            if (gathered is null) { return; }
            // From here the bundle is treated as the single gathered folder.
            sources = new() { gathered };
        }

        // A real folder locked as a vault has not looked for an opener yet.
        if (asVault && opener is null)
        {
            opener = FindOpener();
            if (opener is null) { Warn(Loc.T("vault.noOpener")); return; }
            if (!OpenerIsSafeToShip(opener)) { return; }
        }

        // Vault locking ends here. The form is cleared whatever the outcome, and one item is
        // counted only when LockIntoStore returns true.
        if (asVault)
        {
            string vaultName = Path.GetFileName(
                sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The vault takes its name from the folder's last path segment.
            bool left = await LockIntoStore(sources[0], password, count, opener, OpenerName(false), null,
                                            shred, vaultName);
            ClearSecrets();
            _sources.Clear();
            RefreshSourceText();
            // Not counted when it didn't happen.
            if (left) { Licence.NoteLocked(countedItem: true); }
            return;
        }

        // Total bytes of the sources, recorded before the job runs.
        _busyBytes = sources.Sum(SizeOf);
        // A folder goes to LockFolder, a bundle to LockFiles with its container name, and anything
        // else to LockFile, all writing the same target.
        LockResult? result = await Run("lock.stageWriting", progress =>
            asVault ? FolderVault.Create(sources[0], password, opener, OpenerName(false), count, true, progress)
                : isFolder ? FileLocker.LockFolder(sources[0], target, password, count, false, true, progress)
                : isBundle ? FileLocker.LockFiles(sources, target, bundleName, password, count, false, true, progress)
                : FileLocker.LockFile(sources[0], target, password, count, false, true, progress));
        // A null result stops the handler before anything is counted, codes shown or the form
        // cleared.
        if (result is null) { return; }

        // Only what took effect counts — a locked item is what anyone meant by
        // the limit. A `.flock` holding nine files is one, so a bundle is.
        Licence.NoteLocked(isFolder || isBundle || LockSelfOpen.IsChecked == true);

        // True when there are no codes, so only a shown and unconfirmed codes window can block
        // removal.
        bool codesSafe = true;
        if (result.BackupCodes.Count > 0)
        {
            var codes = new BackupCodesWindow(result.BackupCodes,
                Path.GetFileName(target)) { Owner = this };
            // Only an explicit true result from the codes window counts as confirmed.
            codesSafe = codes.ShowDialog() == true;
        }

        // Starts true only when removal was wanted. It stays true if removal is skipped or fails,
        // giving the originals-kept message; without removal it is false and the plain locked
        // message shows.
        bool originalKept = shred;
        bool codesUnconfirmed = result.BackupCodes.Count > 0 && !codesSafe;
        // Originals are removed only after the backup codes were confirmed, so unconfirmed codes
        // never leave the container as the only copy.
        if (shred && !codesUnconfirmed)
        {
            // Two progress reporters, one for the checking stage and one for the removing stage.
            var checking = BusyProgress("lock.stageChecking");
            var removing = BusyProgress("lock.stageRemoving");
            _busyBytes = sources.Sum(SizeOf);
            // Run yields null when the work fails, which marks the originals as kept.
            originalKept = await Run(asVault ? "status.locking" : "lock.stageChecking", progress =>
            {
                if (asVault) { FolderVault.Close(sources[0], OpenerName(false), progress); }
                else
                {
                    FileLocker.RemoveOriginals(result.ContainerPath, password, sources, isFolder,
                                               checking, removing);
                }
                return result.ContainerPath;
            }) is null;
        }

        // The password fields and the source list are cleared only after the whole lock has
        // finished.
        ClearSecrets();
        _sources.Clear();
        RefreshSourceText();

        string itemName = Path.GetFileName(
            sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (asVault)
        {
            VaultOpener.Match(sources[0]);

            if (FolderVault.IsOpen(sources[0]))
            {
                // Track the working folder the vault was left open in.
                var open = OpenItemScanner.FromVault(sources[0]);
                if (open is not null && !Sessions.All.Any(s =>
                        string.Equals(s.WorkingPath, open.WorkingPath, StringComparison.OrdinalIgnoreCase)))
                {
                    Sessions.Add(OpenSession.For(open, false));
                }
                if (codesUnconfirmed)
                {
                    Info(Loc.T("vault.keptUnconfirmed", itemName), Loc.T("lock.keptUnconfirmedTitle"));
                }
                Say(Loc.T("vault.leftOpen", itemName), "WarnInk");
            }
            else
            {
                Say(Loc.T("vault.locked", itemName), "Success");
            }
            return;
        }

        // Tells the user the originals stayed because the backup codes were not confirmed.
        if (codesUnconfirmed)
        {
            Info(Loc.T("lock.keptUnconfirmed"), Loc.T("lock.keptUnconfirmedTitle"));
        }
        // Green success when originals were removed or never meant to be; warning colour when
        // removal was wanted but did not happen.
        Say(Loc.T(originalKept ? "status.lockedOriginalKept" : "status.lockedTo",
                  Path.GetFileName(result.ContainerPath)),
            originalKept ? "WarnInk" : "Success");
        // The new container is put into the unlock and manage paths ready for use.
        UnlockPath.Text = result.ContainerPath;
        ManagePath.Text = result.ContainerPath;

        string shown = result.ContainerPath;

        // A self-opening result returns the .exe path, or null on failure, which keeps the
        // container path. Only the plain container is offered an opener copy for a removable
        // drive.
        if (LockSelfOpen.IsChecked == true)
        {
            shown = MakeSelfOpening(shown) ?? shown;
        }
        else
        {
            OfferOpenerForRemovableDrive(shown);
        }

        // The container was replaced by the `.exe`, so its path no longer applies.
        if (shown != result.ContainerPath)
        {
            // The path fields are emptied because they would point at a file that was deleted.
            UnlockPath.Text = string.Empty;
            ManagePath.Text = string.Empty;
        }
    }

    /// <summary>
    /// A drive without a label gets the no-label text; used and total sizes are formatted as bytes.
    /// </summary>
    private static string DescribeDrive(DriveCandidate drive)
        => Loc.T("drive.describe", drive.Letter,
            drive.Label ?? Loc.T("drive.noLabel"),
            FormatBytes(drive.UsedBytes), FormatBytes(drive.TotalBytes), drive.FileSystem);

    private void OnVaultChoiceChanged(object sender, RoutedEventArgs e) => SyncSelfOpenWithVault();

    // A vault carries its own opener, so self-opening is switched off and
    // greyed out while the vault is chosen.
    private void SyncSelfOpenWithVault()
    {
        // Returns while any of the three controls is still null.
        if (LockSelfOpen == null || LockAsVault == null || VaultOption == null) { return; }
        bool asVault = VaultOption.Visibility == Visibility.Visible && LockAsVault.IsChecked == true;
        if (asVault) { LockSelfOpen.IsChecked = false; }
        LockSelfOpen.IsEnabled = !asVault;
    }

    // Puts a whole bundle in one new folder beside it, so it can be locked as
    // one vault.
    private string? GatherIntoFolder(IReadOnlyList<string> sources)
    {
        string parent = Path.GetDirectoryName(
            sources[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
        // The first free name wins: "Locked files", then "Locked files (2)", "Locked files (3)"
        // and so on, skipping names taken by a file or a folder.
        string holder = Path.Combine(parent, "Locked files");
        int n = 2;
        while (Directory.Exists(holder) || File.Exists(holder))
        {
            holder = Path.Combine(parent, "Locked files (" + n + ")");
            n++;
        }

        // What was moved, so a refusal part-way can be put back.
        var moved = new List<(string From, string To)>();
        try
        {
            Directory.CreateDirectory(holder);
            foreach (string source in sources)
            {
                string name = Path.GetFileName(
                    source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string to = Path.Combine(holder, name);
                int k = 2;
                // A name clash inside the holder gets a number before the extension, so a second
                // "a.txt" becomes "a (2).txt".
                while (File.Exists(to) || Directory.Exists(to))
                {
                    to = Path.Combine(holder,
                        Path.GetFileNameWithoutExtension(name) + " (" + k + ")" + Path.GetExtension(name));
                    k++;
                }
                if (Directory.Exists(source)) { Directory.Move(source, to); }
                else { File.Move(source, to); }
                // Recorded only after the move succeeded, so the undo reverses exactly the moves
                // that happened.
                moved.Add((source, to));
            }
            return holder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Undo, not leave: everything goes back where it was.
            foreach (var (from, to) in ((IEnumerable<(string, string)>)moved).Reverse())
            {
                // Each undo step swallows its own failure so the remaining items still go back.
                try
                {
                    if (Directory.Exists(to)) { Directory.Move(to, from); }
                    else { File.Move(to, from); }
                }
                catch (Exception undo) when (undo is IOException or UnauthorizedAccessException) { }
            }
            // The folder last, and only if the undo left it empty — one that
            // still holds something is better shown than hidden.
            try
            {
                if (Directory.Exists(holder) && !Directory.EnumerateFileSystemEntries(holder).Any())
                {
                    Directory.Delete(holder);
                }
            }
            catch (Exception tidy) when (tidy is IOException or UnauthorizedAccessException) { }

            // Failure is reported here and signalled by null.
            Warn(Loc.T("vault.gatherFailed", ErrorText.For(ex)));
            return null;
        }
    }

    // Makes the file open by running: the opener is copied with the container
    // joined to it, and the loose container is removed.
    private string? MakeSelfOpening(string containerPath)
    {
        // Needs an opener that exists and either passes the integrity check or is accepted by the
        // user.
        string? opener = FindOpener();
        if (opener is null) { Warn(Loc.T("usb.missing")); return null; }
        if (!OpenerIsSafeToShip(opener)) { return null; }

        try
        {
            // The output sits beside the container with only the extension changed.
            string output = Path.ChangeExtension(containerPath, SelfExtracting.Extension);
            SelfExtracting.Create(opener, containerPath, output, true);
            // The container is deleted only after Create returns. If Create throws, the loose
            // container stays and null tells the caller to keep its path.
            File.Delete(containerPath);
            Say(Loc.T("selfOpen.made", Path.GetFileName(output)), "Success");

            return output;
        }
        catch (Exception ex) when (ex is FilesLockException or IOException or UnauthorizedAccessException)
        {
            Warn(ErrorText.For(ex));
            return null;
        }
    }

    /// <summary>
    /// Offers a copy of the opener beside a container on a removable drive. It stays silent when
    /// the drive is not removable, no opener exists or one is already there, and it asks the user
    /// before the integrity check.
    /// </summary>
    private void OfferOpenerForRemovableDrive(string containerPath)
    {
        if (!IsRemovable(containerPath)) { return; }

        string? opener = FindOpener();
        if (opener is null) { return; }

        // The copy keeps the opener's file name in the container's folder.
        string beside = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(containerPath))!,
            Path.GetFileName(opener));
        if (File.Exists(beside)) { return; }

        if (!Confirm(Loc.T("usb.offer"), Loc.T("usb.title"), destructive: false)) { return; }

        if (!OpenerIsSafeToShip(opener)) { return; }

        try
        {
            File.Copy(opener, beside, overwrite: true);
            Info(Loc.T("usb.copied", Path.GetFileName(beside)), Loc.T("usb.title"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Said rather than swallowed — a full drive or a read-only one is
            // where this most often fails, and it is the drive in question.
            Warn(ErrorText.For(ex));
        }
    }

    /// <summary>
    /// Any path that cannot be resolved, has no root or is on a drive that is not ready counts as
    /// not removable.
    /// </summary>
    private static bool IsRemovable(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root)) { return false; }
            var drive = new DriveInfo(root);
            return drive.IsReady && drive.DriveType == DriveType.Removable;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // The opener is about to be shipped, inside another program: worth one more
    // check than an in-place unlock, which runs a copy we already have.
    private bool OpenerIsSafeToShip(string opener)
    {
        // A null explanation means the check passed; otherwise the user must accept the stated
        // problem.
        string? problem = Integrity.Explain(Integrity.Check(opener));
        return problem is null || Confirm(problem, Loc.T("integrity.title"), destructive: true);
    }

    // Hands the opener beside this build to SelfExtracting, but only when it
    // passes the integrity check.
    internal static void OfferFreshOpener()
    {
        // No prompt here: an opener that fails the check, or none found, leaves
        // SelfExtracting.FreshOpener unchanged.
        string? opener = FindOpener();
        if (opener is not null && Integrity.Explain(Integrity.Check(opener)) is null)
        {
            SelfExtracting.FreshOpener = opener;
        }
    }

    // Beside this build, or in the unlocker's build output one folder up.
    private static string? FindOpener()
    {
        string? here = Path.GetDirectoryName(
            Environment.ProcessPath);
        if (here is null) { return null; }

        // Checked in order and the first existing one wins.
        string[] candidates =
        {
            Path.Combine(here, "Unlock.exe"),
            Path.Combine(here, "..", "unlocker", "Unlock.exe"),
        };
        foreach (string candidate in candidates)
        {
            // GetFullPath resolves the ".." so the returned path is absolute and plain.
            string full = Path.GetFullPath(candidate);
            if (File.Exists(full))
            {
                return full;
            }
        }
        return null;
    }

    private void ClearSecrets()
    {
        // Both the masked and the plain boxes are cleared, since either may hold what was typed.
        LockPassword.Clear(); LockConfirm.Clear();
        LockPasswordPlain.Clear(); LockConfirmPlain.Clear();
        // The strength indicator goes back to its empty text and muted colour.
        Loc.SetKey(LockStrength, "strength.empty");
        LockStrength.SetResourceReference(Control.ForegroundProperty, "Muted");
    }

    private void OnBrowseUnlock(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("unlock.pick"),
            Filter = Loc.T("filter.flock"),
        };

        // The picked file fills both the unlock and the manage paths.
        if (dialog.ShowDialog(this) == true)
        {
            UnlockPath.Text = dialog.FileName;
            ManagePath.Text = dialog.FileName;
        }
    }

    private async void OnUnlock(object sender, RoutedEventArgs e)
    {
        // File.Exists is false for an empty or invalid path too, so a blank field gets the same
        // warning.
        if (!File.Exists(UnlockPath.Text)) { Warn(Loc.T("common.needContainer")); return; }

        // The show toggle decides which of the two secret boxes is read.
        string secret = UnlockShow.IsChecked == true ? UnlockSecretPlain.Text : UnlockSecret.Password;
        if (secret.Length == 0) { Warn(Loc.T("common.needSecret")); return; }

        string container = UnlockPath.Text;

        // A file inside a vault is taken out through the vault, not unlocked
        // here; the message names the vault by its stored name.
        string? vault = FolderVault.VaultOf(container);
        if (vault is not null)
        {
            Info(Loc.T("ours.vaultTakeOut", FolderVault.NameFor(vault)), null);
            return;
        }

        // The vault's own opener is not a container to unlock.
        if (FolderVault.IsOpener(container))
        {
            Info(Loc.T("ours.looseOpener"), null);
            return;
        }

        // An archive that belongs to a vault is not unlocked on its own.
        if (FolderVault.VaultFor(container) is not null)
        {
            Warn(Loc.T("session.vaultArchive"));
            return;
        }

        // The container is unlocked with the typed secret; the work runs through Run, and null
        // means it failed.
        UnlockResult? result = await Run("status.unlocking", progress =>
            FileLocker.UnlockFile(container, null, secret, false, true, progress));
        if (result is null) { return; }

        // The secret is cleared only on success, so after a failure it remains for another try.
        UnlockSecret.Clear();
        UnlockSecretPlain.Clear();

        Say(Loc.T("status.unlockedTo", Path.GetFileName(result.OutputPath)), "Success");
        // A bundle adds its file count after the original name.
        string detail = result.IsBundle
            ? result.OriginalName + " — " + Loc.T("common.files", result.FileCount)
            : result.OriginalName;
        // When a recovery code was used, the message adds how many backup codes remain.
        string codeUsed = result.UsedProtector == ProtectorKind.RecoveryCode
            ? "\n\n" + Loc.T("unlock.codeUsed", result.RemainingBackupCodes)
            : string.Empty;
        // The output is revealed only if the user agrees; the manage view is refreshed either way.
        if (Confirm(detail + codeUsed + "\n\n" + Loc.T("unlock.reveal"), Loc.T("unlock.doneTitle"), destructive: false))
        {
            Reveal(result.OutputPath);
        }
        RefreshManage();
    }
}
