/*
 * A single shared window, placed at the bottom right, lists the open sessions and rebuilds its
 * rows whenever the session set or the language changes. While any session has a warning, a
 * one-second timer keeps the countdown text current. When no sessions remain, the window closes
 * itself. Its Closed handler unhooks every subscription and clears the shared instance, so the
 * next ShowBar builds a new window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf
{
    public partial class SessionBar : Window
    {
        /// <summary>
        /// Holds the one live bar; it is reset only by the Closed handler below.
        /// </summary>
        private static SessionBar? _instance;
        private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

        private SessionBar()
        {
            InitializeComponent();
            FlowDirection = Loc.Direction;
            Sessions.Changed += Refresh;
            Loc.LanguageChanged += Refresh;
            _tick.Tick += (_, _) => Refresh();
            // The static Sessions and Loc events would otherwise keep a closed window referenced
            // and refreshing.
            Closed += (_, _) =>
            {
                Sessions.Changed -= Refresh;
                Loc.LanguageChanged -= Refresh;
                _tick.Stop();
                _instance = null;
            };
            Refresh();
            PlaceBottomRight();
        }

        public static void ShowBar()
        {
            // With no sessions, ShowBar returns before creating or showing the bar, so an empty
            // bar never appears.
            if (Sessions.Count == 0) return;
            _instance ??= new SessionBar();
            _instance.Show();
            _instance.Activate();
        }

        public static void CloseIfEmpty()
        {
            if (Sessions.Count == 0) _instance?.Close();
        }

        private void Refresh()
        {
            List.ItemsSource = Sessions.All.Select(session => new Row(
                session,
                session.DisplayName,
                Describe(session),
                session.WarnedAt == null ? Visibility.Collapsed : Visibility.Visible,
                MainWindow.PrimaryAction(session))).ToList();
            // The timer only runs while a countdown is shown, so idle bars do no per-second work.
            if (Sessions.All.Any(session => session.WarnedAt != null)) _tick.Start(); else _tick.Stop();
            Subheading.Text = Loc.T("session.subheading");
            LockAllButton.Visibility = Sessions.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // Closing here runs the Closed handler, which sets _instance to null.
            if (Sessions.Count == 0) Close();
        }

        private static string Describe(OpenSession session)
        {
            if (session.WarnedAt is { } warned)
            {
                // For a 30-second period with a warning 12.4 seconds ago, 17.6 truncates to 17;
                // once the period has passed, the value is clamped to 0.
                var waitSeconds = Math.Max(0, (int)(AutoLockPolicy.WarningPeriod - (DateTimeOffset.UtcNow - warned)).TotalSeconds);
                return Loc.T("session.lockingIn", waitSeconds);
            }
            return MainWindow.DescribeSession(session);
        }

        private void OnLockNow(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is OpenSession session) Main?.LockOne(session, this);
        }

        private static MainWindow? Main => Application.Current.MainWindow as MainWindow;

        private void OnKeepOpen(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is OpenSession session) Sessions.KeepOpen(session);
        }

        private async void OnLockAll(object sender, RoutedEventArgs e)
        {
            if (Main is { } mainWindow) await mainWindow.LockEverythingAsync(owner: this);
        }

        private void PlaceBottomRight()
        {
            var workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 24;
            // Width is subtracted but the 240 offset ignores the window's height.
            Top = workArea.Bottom - 240;
        }

        /// <summary>
        /// The keep-open button shows only for warned sessions, via KeepOpenVisibility.
        /// </summary>
        private sealed record Row(
            OpenSession Session,
            string DisplayName,
            string Status,
            Visibility KeepOpenVisibility,
            string PrimaryText);
    }
}
