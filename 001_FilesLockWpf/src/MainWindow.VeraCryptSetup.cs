/*
 * Runs two setup actions from the main window: creating an encrypted vault file, and fetching,
 * checking and installing the volume tool. Each handler reads its inputs, asks the user to
 * confirm, and hands the slow work to Run. A null result from Run stops the handler at that step.
 * Installing always goes in this order: download, check, confirm, install. Vault state is
 * refreshed only once all four steps have finished.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow : Window
{
    private enum SourceKind { File, Files, Folder }

    /// Lock All's outcome: what locked and what would not let go, so the dialog covers both.
    private sealed record LockAllOutcome(
        (List<OpenSession> Locked, List<StuckSession> Stuck) Result
    );

    private async void OnCreateVault (object sender, RoutedEventArgs e)
    {
        var path = VaultNewPath.Text.Trim();
        if (path is [])
            return;

        // No selected size gives null, which ends the handler. Otherwise the selected index picks
        // the byte count from VaultSizes.
        var size = VaultSize.SelectedIndex >= 0 ? VaultSizes[VaultSize.SelectedIndex].Bytes : (long?)null;
        if (size is null)
            return;

        var password = VaultPassword.Password;

        // An existing file only changes the wording of the confirmation to the overwrite text. The
        // same path is then passed on to CreateVault.
        var overwrite = File.Exists(path);
        if (!Confirm(
                Loc.T(overwrite ? "vault.overwriteFile" : "vault.create", Path.GetFileName(path), FormatBytes(size.Value)),
                Loc.T(overwrite ? "vault.overwriteButton" : "vault.createButton"), false))
            return;

        // If no code count is selected, SelectedItem is null and the cast gives null, so
        // FileLocker.DefaultBackupCodes is used.
        var codes = await Run ("vault.creating", _ =>
            VeraCryptService.CreateVault(path, size.Value, password, (int?)LockCodeCount.SelectedItem ?? FileLocker.DefaultBackupCodes, default));
        if (codes is null)
            return;

        // The password is cleared only after success, so a failed attempt leaves it in place for a
        // retry.
        VaultPassword.Clear();
        VaultPath.Text = path;
        Say(Loc.T("vault.created", Path.GetFileName(path)), "Success");

        // The backup codes window opens only when some codes came back.
        if (codes.Count > 0)
            new BackupCodesWindow(codes, Path.GetFileName(path)) { Owner = this }.ShowDialog();
    }

    /// The VeraCrypt installer: fetched, checked, asked about, and installed visibly.
    private async void OnInstallVeraCrypt (object sender, RoutedEventArgs e)
    {
        var release = DownloadRelease ();
        if (release is null)
            return;

        // The download is awaited synchronously inside Run's delegate. Network failures and
        // timeouts are rethrown as FilesLockException with the localized no-network text.
        var installer = await Run ("vault.downloading", progress => {
            try {
                return VeraCryptSource.DownloadAsync(release, FetchFolder(), Http, progress, default).GetAwaiter().GetResult();
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
                throw new FilesLockException(Loc.T("vault.noNetwork"), null);
            }
        });
        // When the download fails, the user may open the downloads page instead.
        if (installer is null) {
            if (Confirm(Loc.T("vault.fetchFailed"), Loc.T("vault.install"), false))
                OpenPage("https://veracrypt.io/en/Downloads.html");
            return;
        }

        var check = await Run ("vault.verifying", _ => VeraCryptSource.Check (installer));
        // The refusal is shown only when the check ran and rejected the installer. A null check
        // has already ended in Run.
        if (check is null || !check.Accepted) {
            if (check is not null)
                Warn (Refusal (check));
            return;
        }

        // A signed installer names its signer, or an empty string if there is none. Otherwise the
        // release version is named.
        var who = check.Verdict is InstallerVerdict.Signed
            ? Loc.T("vault.checkSigned", check.Signer ?? "")
            : Loc.T("vault.checkKnown", release.Version);
        var licenceNotice = Loc.T("vault.licenceNotice", "https://veracrypt.io/en/VeraCrypt%20License.html");
        if (!Confirm(Path.GetFileName(check.Path) + "\n\n" + who + "\n\n" + licenceNotice,
                Loc.T("vault.install"), false))
            return;

        // "done" is just a non-null marker, so the null test can tell success from failure.
        if (await Run ("vault.installing", _ => {
                VeraCryptService.RunInstaller (check, default);
                return "done";
            }) is null)
            return;

        Say(Loc.T("vault.installed"), "Success");
        RefreshVault();
    }
}
