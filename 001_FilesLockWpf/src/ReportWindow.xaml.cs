/*
 * Builds and sends a problem report. The constructor gathers the app version, a description of
 * Windows and the recent logged errors, and shows them as the attached text. OnSend posts those
 * same values, with the user's description and email, as JSON to the server's support report
 * route. Send is enabled only while the trimmed description has at least two characters. It is
 * disabled during a send and re-enabled afterwards by the same rule. On success the report id is
 * shown and the window closes; on failure the message panel explains why.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class ReportWindow : Window
{
    private readonly string _version;
    private readonly string _windows;
    private readonly IReadOnlyList<string> _errors;

    internal ReportWindow(string? startWith)
    {
        InitializeComponent();
        FlowDirection = Loc.Direction;
        Title = Loc.T("report.title");

        // The version is trimmed to three parts. It falls back to "?" when the entry assembly or
        // its version is missing.
        _version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
        var os = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so a build of 22000 or higher is labelled as
        // 11. For example, 10.0.22631.0 becomes "Windows 11 (10.0.22631.0)".
        _windows = (os.Major == 10 && os.Build >= 22000 ? "Windows 11" : $"Windows {os.Major}") +
                        $" ({os})";

        // The errors are read once, so the list shown here matches the one sent.
        _errors = ProblemLog.Recent();

        // The email is prefilled only when the licence session has a licence that carries one.
        Email.Text = Licence.Session.License is { Email: { } known } ? known : string.Empty;
        Description.Text = startWith ?? string.Empty;
        // The first line holds the version and OS. After it come the errors, or a single no-errors
        // line.
        Attached.Text = string.Join(Environment.NewLine,
            [$"Files Lock {_version} · {_windows}",
             ..(_errors.Count > 0 ? _errors : [Loc.T("report.noErrors")])]);
    }

    public static void Open(Window owner, string? startWith = null) =>
        new ReportWindow(startWith) { Owner = owner }.ShowDialog();

    private void OnTextChanged(object? sender, TextChangedEventArgs e) =>
        SendButton.IsEnabled = Description.Text.Trim().Length >= 2;

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // Disabling Send stops a second click from posting the report twice while this one is in
        // flight.
        SendButton.IsEnabled = false;
        MessagePanel.Visibility = Visibility.Collapsed;

        try {
            // After 20 seconds the request fails with TaskCanceledException, which the catch below
            // shows as offline.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            // The lang field is "ar" for a right-to-left UI and "en" otherwise. ServerSays uses
            // the same rule to pick the reply's language.
            var response = await http.PostAsJsonAsync(
                Licence.ServerAddress.TrimEnd('/') + "/v1/support/report",
                new {
                    description = Description.Text.Trim(),
                    email = Email.Text.Trim(),
                    appVersion = _version,
                    windows = _windows,
                    errors = _errors,
                    lang = Loc.IsRightToLeft ? "ar" : "en"
                });

            if (response.IsSuccessStatusCode) {
                var received = await response.Content.ReadFromJsonAsync<JsonElement>();
                // A reply with no id throws KeyNotFoundException, which is reported as offline.
                var id = received.GetProperty("id").GetString() ?? "";
                DialogWindow.Info(Owner, Loc.T(Email.Text.Trim().Length > 0 ? "report.sentWithEmail" : "report.sent", id), Loc.T("report.title"));
                Close();
                return;
            }

            // For a non-success status, the server's own message is used when it can be read,
            // otherwise the generic failure text.
            ShowMessage(await ServerSays(response) ?? Loc.T("report.failed"));
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or KeyNotFoundException) {
            ShowMessage(Loc.T("report.offline"));
        }

        // The Send button is restored by the same rule as OnTextChanged, so the user can retry.
        SendButton.IsEnabled = Description.Text.Trim().Length >= 2;
    }

    /// The server's error message in the current language, taken out for display;
    /// null when the answer doesn't have that shape.
    private static async Task<string?> ServerSays(HttpResponseMessage response)
    {
        try {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            // The message is read from error.message.ar or error.message.en. Any missing level or
            // non-JSON body gives null.
            return body.GetProperty("error").GetProperty("message")
                .GetProperty(Loc.IsRightToLeft ? "ar" : "en").GetString();
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException) {
            return null;
        }
    }

    private void ShowMessage(string message)
    {
        MessageText.Text = message;
        MessagePanel.Visibility = Visibility.Visible;
    }
}
