using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using FilesLock.Licensing;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>
/// Exchanges a purchase key for this machine's licence. ShowDialog() is true once a licence the
/// program verified as Active is saved; anything else leaves the stored licence as it was.
/// </summary>
public partial class ActivateWindow : Window
{
    public ActivateWindow()
    {
        InitializeComponent();
        WindowChrome.Follow(this);
        FlowDirection = Loc.Direction;
        Title = Loc.T("activate.title");
        // Sixteen glyphs make a key worth sending.
        KeyEntry.Changed += () => Go.IsEnabled = KeyEntry.IsComplete;
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        if (!PurchaseKey.TryNormalise(KeyEntry.Body, out string key))
        {
            Show(Loc.T("activate.badFormat"));
            return;
        }
        Go.IsEnabled = false;
        Show(Loc.T("activate.working"));
        string? problem = await ActivateAsync(key);
        if (problem is null)
        {
            // Closed meanwhile: the licence is saved all the same and shows on the next refresh.
            if (IsVisible)
            {
                DialogResult = true;
            }
            return;
        }
        Show(problem);
        Go.IsEnabled = KeyEntry.IsComplete;
    }

    /// <summary>
    /// Sends the key with this machine's id and verifies the signed licence that comes back.
    /// Null once it is saved; otherwise what to tell the person.
    /// </summary>
    private static async Task<string?> ActivateAsync(string key)
    {
        SignedDocument? licence;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.PostAsJsonAsync(Licence.ServerAddress.TrimEnd('/') + "/v1/licence/activate",
                new { key, machineId = MachineFingerprint.Current() });
            if (!response.IsSuccessStatusCode)
            {
                return (int)response.StatusCode switch
                {
                    404 => Loc.T("activate.notRecognised"),
                    409 => Loc.T("activate.tooManyDevices"),
                    410 => Loc.T("activate.revoked"),
                    429 => Loc.T("activate.tooFast"),
                    >= 500 => Loc.T("activate.serverProblem", Loc.T("support.email")),
                    _ => Loc.T("activate.failed"),
                };
            }
            licence = await response.Content.ReadFromJsonAsync<SignedDocument>(SignedDocument.JsonOptions);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            return Loc.T("activate.offline");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return Loc.T("activate.notOurs");
        }

        // Judged as the session judges a stored licence: on the effective time, against the
        // furthest time this machine has seen.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset? mark = Licence.Store.HighWaterMark();
        LicenseCheck check = LicenseVerifier.Check(licence, MachineFingerprint.Current(),
            LicenseClock.Effective(now, mark, Licence.Store.ServerSeen()), mark);
        if (check.State != LicenseState.Active)
        {
            return check.State switch
            {
                LicenseState.NewerVersionRequired => Loc.T("activate.updateRequired", Loc.T("support.email")),
                LicenseState.Expired => Loc.T("licence.expired"),
                LicenseState.WrongMachine => Loc.T("licence.wrongMachine"),
                LicenseState.ClockTampered => Loc.T("licence.clockTampered"),
                _ => Loc.T("activate.notOurs"),
            };
        }
        try
        {
            Licence.Store.Save(licence!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ErrorText.For(ex);
        }
        Licence.Session.Refresh(now);
        return null;
    }

    private void Show(string message)
    {
        Message.Text = message;
        Message.Visibility = Visibility.Visible;
    }
}
