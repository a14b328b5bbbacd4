using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>
/// The start: one running copy per person, in the language and theme chosen, after the intro,
/// with what Explorer asked for (--lock, --unlock, --extract and their paths) handed to the main
/// window. A second start hands its arguments to the running copy and leaves.
/// </summary>
public partial class App : Application
{
    /// <summary>The settings the whole app reads and saves — <see cref="AppSettings.Current"/>.</summary>
    public AppSettings Settings => AppSettings.Current;

    /// <summary>Per person and sign-in session, so nobody else's copy is ever handed anything.</summary>
    private static readonly string PipeName =
        $"FilesLock.{Environment.UserName}.{Process.GetCurrentProcess().SessionId}";

    /// <summary>Held for the life of the first copy; its name says one is running.</summary>
    private static Mutex? _running;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, x) => ProblemLog.Crashed(x.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, x) =>
        {
            if (x.ExceptionObject is Exception error) ProblemLog.Crashed(error);
        };

        _running = new Mutex(true, @"Local\" + PipeName, out var first);
        if (!first)
        {
            HandOver(e.Args);
            Shutdown();
            return;
        }

        // Nothing closes the app until the main window exists: the intro is a window of its own.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var settings = Settings;
        Loc.SetLanguage(string.IsNullOrEmpty(settings.Language) ? ShellIntegration.WindowsLanguage() : settings.Language);
        ThemeManager.Apply(settings.Theme switch
        {
            "dark" => AppTheme.Dark,
            "light" => AppTheme.Light,
            _ => AppTheme.System
        });
        // The whole of it on the first start after an update (or the install); after that, only up to the lock.
        var firstOfBuild = settings.IntroBuild != Updates.ThisBuild;
        if (settings.ShowIntro)
            IntroWindow.Play(firstOfBuild, ThemeManager.IsDark ? "dark" : "light");
        if (firstOfBuild)
        {
            settings.IntroBuild = Updates.ThisBuild;
            settings.Save();
        }

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.ContentRendered += (_, _) =>
        {
            main.HandleCommandLine(e.Args);
            main.MaybeOfferFirstRunSetup();
            main.MaybeOfferProblemReport();
            main.MaybeCheckForUpdates();
        };
        main.Show();
        Task.Run(Listen);
    }

    /// <summary>Gives the running copy this start's arguments; it comes to the front with them.</summary>
    private static void HandOver(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The running copy may still be playing its intro before it listens.
            pipe.Connect(15_000);
            JsonSerializer.Serialize(pipe, args);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Takes the arguments of every later start, one at a time, for the life of the app.</summary>
    private async Task Listen()
    {
        try
        {
            while (true)
            {
                await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync();
                string[]? args;
                try { args = await JsonSerializer.DeserializeAsync<string[]>(pipe); }
                catch (Exception ex) when (ex is JsonException or IOException) { continue; }   // a start that broke off
                await Dispatcher.InvokeAsync(() =>
                {
                    if (MainWindow is not MainWindow main) return;
                    main.BringToFront();
                    main.HandleCommandLine(args ?? []);
                });
            }
        }
        catch (IOException) { }   // the pipe could not be made: later starts stay on their own
    }
}
