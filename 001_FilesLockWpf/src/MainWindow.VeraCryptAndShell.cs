using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    // ---------- VeraCrypt ----------

    private void RefreshVault()
    {
        // Returns early while the status control does not exist.
        if (VaultStatus is null) return;
        // Built once.
        if (VaultSize.Items.Count == 0)
        {
            // The third size is preselected.
            foreach (var (label, _) in VaultSizes) VaultSize.Items.Add(label);
            VaultSize.SelectedIndex = 2;
        }
        // Letters nobody has.
        VaultLetter.Items.Clear();
        // Rebuilt on every refresh. With no free letter nothing is selected, and OnOpenVault warns
        // instead of mounting.
        foreach (var letter in VeraCryptService.FreeDriveLetters()) VaultLetter.Items.Add($"{letter}:");
        if (VaultLetter.Items.Count > 0) VaultLetter.SelectedIndex = 0;

        var install = VeraCryptService.Find();
        var ready = install is not null;
        // A missing version number shows as empty text.
        VaultStatus.Text = ready ? Loc.T("vault.status.ready", install!.Version ?? "") : Loc.T("vault.status.missing");
        VaultStatus.SetResourceReference(ForegroundProperty, ready ? "Success" : "Danger");
        VaultInstallButtons.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        VaultInstallHint.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
        // Creating and opening need an installed VeraCrypt.
        VaultCreateCard.IsEnabled = ready;
        VaultOpenCard.IsEnabled = ready;

        VaultSoonCard.Visibility = Visibility.Visible;
        VaultInstallCard.Visibility = Visibility.Collapsed;
        VaultCreateCard.Visibility = Visibility.Collapsed;
        VaultOpenCard.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnOpenVeraCryptPage(object sender, RoutedEventArgs e) => OpenPage("https://veracrypt.io/en/Downloads.html");

    /// <summary>Opens the page where the plan is renewed.</summary>
    private void OnRenew(object sender, RoutedEventArgs e) => OpenPage(Plan.RenewUrl());

    /// <summary>Opens the system browser. Process.Start throws when no browser is registered.</summary>
    private void OpenPage(string url)
    {
        // When no handler opens the address, the address itself is shown in a warning.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { Warn(url); }
    }

    private static string FetchFolder() => Path.Combine(Path.GetTempPath(), "FilesLock");

    /// <summary>The VeraCrypt release this build fetches, from its publisher's own address. No SHA-256
    /// is recorded for it yet, so only the publisher's signature can vouch for the download.</summary>
    private static readonly VeraCryptRelease PinnedVeraCrypt = new("1.26.7", "VeraCrypt_Setup_x64_1.26.7.msi",
        "https://launchpad.net/veracrypt/trunk/1.26.7/+download/VeraCrypt_Setup_x64_1.26.7.msi", "", true);

    /// <summary>The release to fetch, once the person has agreed to fetching it; null when they decline.</summary>
    private VeraCryptRelease? DownloadRelease()
        => Confirm(Loc.T("vault.confirmFetch", PinnedVeraCrypt.Version), Loc.T("vault.install")) ? PinnedVeraCrypt : null;

    /// <summary>Why an installer must not be run, said as the one sentence each case wants.</summary>
    private static string Refusal(InstallerCheck check) => check.Verdict == InstallerVerdict.Unsigned
        ? Loc.T("vault.refuseUnsigned", Path.GetFileName(check.Path))
        : check.Verdict == InstallerVerdict.WrongSigner
            ? Loc.T("vault.refuseWrongPublisher", check.Signer ?? "—")
            : Loc.T("vault.refuseBadSignature", Path.GetFileName(check.Path));

    /// <summary>An installer already on this computer — next to the running file first,
    /// then the folder the lock's own fetch uses.</summary>
    private static string? FindVeraCryptInstaller()
    {
        // Environment.ProcessPath can be null. The empty folder that results is skipped.
        foreach (var folder in new[] { Path.GetDirectoryName(Environment.ProcessPath), FetchFolder() })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            try
            {
                // The first file whose name contains VeraCrypt and ends in .msi or .exe.
                // Enumeration order decides among several.
                var found = Directory.EnumerateFiles(folder)
                    .Where(f => f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault(f => Path.GetFileName(f).Contains("VeraCrypt", StringComparison.OrdinalIgnoreCase));
                if (found is not null) return found;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    private void OnBrowseNewVault(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("vault.create"),
            Filter = Loc.T("filter.hc"),
            FileName = "MyVault.hc",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) == true) VaultNewPath.Text = dialog.FileName;
    }

    private void OnBrowseVault(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = Loc.T("vault.pick"), Filter = Loc.T("filter.hcAll") };
        if (dialog.ShowDialog(this) == true) VaultPath.Text = dialog.FileName;
    }

    private async void OnOpenVault(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(VaultPath.Text)) { Warn(Loc.T("vault.needVault")); return; }
        if (VaultSecret.Password.Length == 0) { Warn(Loc.T("common.needSecret")); return; }
        if (VaultLetter.SelectedItem is not string letterChoice) { Warn(Loc.T("vault.noFreeLetter")); return; }
        var path = VaultPath.Text;
        var secret = VaultSecret.Password;
        // First character of the "X:" entry.
        var letter = letterChoice[0];
        // Mount signals failure by throwing. "done" is only a non-null marker for Run.
        var mounted = await Run("status.unlocking", _ =>
        {
            VeraCryptService.Mount(path, letter, secret);
            return "done";
        });
        if (mounted is null) return;
        // Remembered so OnCloseVault can dismount it. The secret is cleared only on success, so a
        // failed attempt keeps it for a retry.
        _mounted.Add(letter);
        VaultSecret.Clear();
        Say(Loc.T("vault.opened", letter), "Success");
        Reveal($"{letter}:\\");
        RefreshVault();
    }

    private async void OnCloseVault(object sender, RoutedEventArgs e)
    {
        // Our own memory only said what we mounted — whatever someone else had closed or
        // left behind still read as "X Dismounted". Looked at for real first.
        _mounted.RemoveWhere(letter => !Directory.Exists($"{letter}:\\"));
        if (_mounted.Count == 0) { Say(Loc.T("vault.nothingMounted"), "Muted"); RefreshVault(); return; }
        // A copy, since _mounted is pruned after the dismounts.
        var letters = _mounted.ToList();
        var done = await Run("status.updating", _ =>
        {
            foreach (var letter in letters) VeraCryptService.Dismount(letter);
            return "done";
        });
        // Only the drives that went away are forgotten — when one will not close, the rest are worth trying again the next time.
        _mounted.RemoveWhere(letter => !Directory.Exists($"{letter}:\\"));
        RefreshVault();
        if (done is null) return;
        // Right-to-left cultures join letters with the Arabic comma.
        Say(Loc.T("vault.closedLetters", string.Join(Loc.IsRightToLeft ? "، " : ", ", letters.Select(l => $"{l}:"))), "Success");
    }

    /// <summary>Offers to wire the app into the shell on the first run. A registration
    /// already on record in the registry is renewed at every start.</summary>
    public void MaybeOfferFirstRunSetup()
    {
        var settings = ((App)Application.Current).Settings;
        // Before the early out: the whole point of keeping the record in the registry
        // is that a copied-across install catches the hook back up on its first start.
        if (ShellIntegration.IsRegisteredAtAll())
            try { ShellIntegration.Install(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
        if (settings.FirstRunDone) return;
        // Offered only when not installed. Declining still marks the first run as done, so the
        // question is not asked again.
        if (!ShellIntegration.IsInstalled() && DialogWindow.Confirm(this, Loc.T("firstRun.message"), Loc.T("firstRun.title"), false))
            try
            {
                var diag = ShellIntegration.Install();
                if (diag.IsWorking) Info(Loc.T("firstRun.done"));
                else ShowShellDiagnosis(diag, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Warn(ErrorText.For(ex)); }
        // Saved even if installing threw, so a failing install does not ask again at every start.
        settings.FirstRunDone = true;
        settings.Save();
        RefreshShellButton();
    }

    private void RefreshShellButton()
    {
        if (ShellButton is null) return;
        ShellButton.Content = Loc.T(ShellIntegration.IsInstalled() ? "settings.shellRemove" : "settings.shellAdd");
        // On load and not only after pressing the button: the association can be
        // taken over without anyone pressing anything.
        var diag = ShellIntegration.Diagnose();
        // Only an overridden association is shown on refresh. Other states stay as they were.
        if (diag.Status == ShellIntegration.ShellState.Overridden) ShowShellDiagnosis(diag, false);
    }

    private void ShowShellDiagnosis(ShellIntegration.ShellDiagnosis diagnosis, bool offerFix)
    {
        if (ShellStatus is null) return;
        ShellStatus.Visibility = Visibility.Visible;
        // Only shown while another app holds the association.
        if (ShellFixButton is not null)
            ShellFixButton.Visibility = diagnosis.Status == ShellIntegration.ShellState.Overridden
                ? Visibility.Visible : Visibility.Collapsed;
        if (diagnosis.IsWorking) { ShellStatus.Text = Loc.T("settings.shellOn"); return; }
        ShellStatus.Text = diagnosis.Status == ShellIntegration.ShellState.Overridden
            ? Loc.T("settings.shellHijacked", diagnosis.OverriddenBy ?? Loc.T("shell.someWindowsApp"))
            : Loc.T("settings.shellFailed");
    }

    private void OnFixAssociation(object sender, RoutedEventArgs e)
    {
        // Windows accepts the per-user choice by one click there — no registry edit
        // of ours will ever trigger that prompt, only this.
        ShellIntegration.OpenOurPageInSettings();
        Info(Loc.T("settings.shellFixSteps"), Loc.T("settings.shellFixTitle"));
    }

    private void OnToggleShell(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ShellIntegration.IsInstalled()) { ShellIntegration.Uninstall(); ShellStatus!.Text = Loc.T("settings.shellOff"); ShellStatus.Visibility = Visibility.Visible; }
            else ShowShellDiagnosis(ShellIntegration.Install(), true);
            RefreshShellButton();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { Warn(ErrorText.For(ex)); }
    }
}
