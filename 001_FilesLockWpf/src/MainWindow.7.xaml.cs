using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Core;
using FilesLock.Wpf.Infrastructure;
using IOPath = System.IO.Path;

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
        var path = this.VaultNewPath.Text.Trim();
        // A blank or whitespace-only path does nothing; the list pattern matches only the empty
        // string left after Trim.
        if (path is [])
            return;

        var size = VaultSize.SelectedIndex >= 0 ? VaultSizes[VaultSize.SelectedIndex].Bytes : (long?)null;
        if (size is null)
            return;

        var password = this.VaultPassword.Password;

        // Checked before asking, so the prompt can warn that an existing file will be overwritten.
        var overwrite = File.Exists(path);
        if (!Confirm(
                Loc.T(overwrite ? "vault.overwriteFile" : "vault.create", IOPath.GetFileName(path), FormatBytes(size.Value)),
                Loc.T(overwrite ? "vault.overwriteButton" : "vault.createButton"), false))
            return;

        var codes = await Run ("vault.creating", _ =>
            VeraCryptService.CreateVault(path, size.Value, password, (int?)LockCodeCount.SelectedItem ?? 8, default));
        if (codes is null)
            return;

        // The password is cleared only after a successful create; any earlier return leaves it for
        // a retry.
        VaultPassword.Clear();
        VaultPath.Text = path;
        Say(Loc.T("vault.created", IOPath.GetFileName(path)), "Success");

        if (codes.Count > 0)
            new BackupCodesWindow(codes, IOPath.GetFileName(path)) { Owner = this }.ShowDialog();
    }

    /// The VeraCrypt installer: fetched, checked, asked about, and installed visibly.
    private async void OnInstallVeraCrypt (object sender, RoutedEventArgs e)
    {
        var release = DownloadRelease ();
        if (release is null)
            return;

        var installer = await Run ("vault.downloading", progress => {
            try {
                // The delegate is synchronous, so the download is waited on by blocking here.
                // Network errors and timeouts become one localized no-network message.
                return VeraCryptSource.DownloadAsync(release, FetchFolder(), Http, progress, default).GetAwaiter().GetResult();
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
                throw new FilesLockException(Loc.T("vault.noNetwork"), null);
            }
        });
        if (installer is null) {
            if (Confirm(Loc.T("vault.fetchFailed"), Loc.T("vault.install"), false))
                OpenPage("https://veracrypt.io/en/Downloads.html");
            return;
        }

        var check = await Run ("vault.verifying", _ => VeraCryptSource.Check (installer));
        // A null check ends quietly; only a check that ran and refused gets a warning.
        if (check is null || !check.Accepted) {
            if (check is not null)
                Warn (Refusal (check));
            return;
        }

        // A signed installer names its signer, empty when none is given; otherwise the text cites
        // the release version.
        var who = check.Verdict is InstallerVerdict.Signed
            ? Loc.T("vault.checkSigned", check.Signer ?? "")
            : Loc.T("vault.checkKnown", release.Version);
        var deal = Loc.T("vault.licenceNotice", "https://veracrypt.io/en/VeraCrypt%20License.html");
        if (!Confirm(Path.GetFileName(check.Path) + "\n\n" + who + "\n\n" + deal,
                Loc.T("vault.install"), false))
            return;

        // Returning a non-null marker lets a null result be told apart from success.
        if (await Run ("vault.installing", _ => {
                VeraCryptService.RunInstaller (check, default);
                return "done";
            }) is null)
            return;

        Say(Loc.T("vault.installed"), "Success");
        RefreshVault();
    }
}

public partial class ReportWindow : Window
{
    private readonly string _version;
    private readonly string _windows;
    private readonly IReadOnlyList<string> _errors;

    internal ReportWindow(string? startWith)
    {
        this.InitializeComponent();
        this.FlowDirection = Loc.Direction;
        this.Title = Loc.T("report.title");

        // Three parts, major.minor.build, e.g. 1.4.2; "?" when there is no entry assembly or
        // version.
        this._version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
        var os = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, and build 22000 or later tells it apart. For
        // example, 10.0.22631.0 gives "Windows 11 (10.0.22631.0)".
        this._windows = (os.Major == 10 && os.Build >= 22000 ? "Windows 11" : $"Windows {os.Major}") +
                        $" ({os})";

        // Read once here, so the preview shows exactly the errors that get sent.
        this._errors = ProblemLog.Recent();

        this.Email.Text = Licence.Session.License is { Email: { } known } ? known : string.Empty;
        this.Description.Text = startWith ?? string.Empty;
        this.Attached.Text = string.Join(Environment.NewLine,
            [$"Files Lock {this._version} · {this._windows}",
             ..(this._errors.Count > 0 ? this._errors : [Loc.T("report.noErrors")])]);
    }

    public static void Open(Window owner, string? startWith = null) =>
        new ReportWindow(startWith) { Owner = owner }.ShowDialog();

    private void OnTextChanged(object? sender, TextChangedEventArgs e) =>
        this.SendButton.IsEnabled = this.Description.Text.Trim().Length >= 2;

    private void OnCancel(object sender, RoutedEventArgs e) => this.Close();

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Disabled during the request to stop a second send; re-enabled at the end by the same
        // two-character rule as OnTextChanged.
        this.SendButton.IsEnabled = false;
        this.MessageBox.Visibility = Visibility.Collapsed;

        try {
            // A timeout after 20 seconds surfaces as TaskCanceledException and is reported as
            // offline.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var response = await http.PostAsJsonAsync(
                Licence.ServerAddress.TrimEnd('/') + "/v1/support/report",
                new {
                    description = this.Description.Text.Trim(),
                    email = this.Email.Text.Trim(),
                    appVersion = this._version,
                    windows = this._windows,
                    errors = this._errors,
                    lang = Loc.IsRightToLeft ? "ar" : "en"
                });

            if (response.IsSuccessStatusCode) {
                var received = await response.Content.ReadFromJsonAsync<JsonElement>();
                var id = received.GetProperty("id").GetString() ?? "";
                DialogWindow.Info(this.Owner, Loc.T(this.Email.Text.Trim().Length > 0 ? "report.sentWithEmail" : "report.sent", id), Loc.T("report.title"));
                this.Close();
                return;
            }

            Show(await ServerSays(response) ?? Loc.T("report.failed"));
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException) {
            Show(Loc.T("report.offline"));
        }

        this.SendButton.IsEnabled = this.Description.Text.Trim().Length >= 2;
    }

    /// The server's error message in the current language, taken out for display;
    /// null when the answer doesn't have that shape.
    private static async Task<string?> ServerSays(HttpResponseMessage response)
    {
        try {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // The language key matches the lang sent with the report.
            return body.GetProperty("error").GetProperty("message")
                .GetProperty(Loc.IsRightToLeft ? "ar" : "en").GetString();
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) {
            return null;
        }
    }

    private void Show(string message)
    {
        this.MessageText.Text = message;
        this.MessageBox.Visibility = Visibility.Visible;
    }
}
