using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>Visual button kinds for the themed dialog.</summary>
public enum DialogKind { Info, Success, Warning, Danger, Question }

/// <summary>One button of the themed dialog: the default, the Esc answer, or the destructive choice.</summary>
public sealed record DialogButton(string Text, bool IsPrimary = false, bool IsCancel = false, bool IsDestructive = false);

/// <summary>A themed message/confirmation dialog — replaces every native MessageBox.</summary>
public partial class DialogWindow : Window
{
    private int _result = -1;          // index of the clicked button; -1 = closed without a choice
    private int _cancelIndex = -1;

    private DialogWindow()
    {
        InitializeComponent();
        FlowDirection = Loc.Direction;
        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is actually down, hence the guard.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
        KeyDown += OnKeyDown;
    }

    /// <summary>Shows the dialog modally over <paramref name="owner"/>; returns the
    /// index of the button that closed it (the cancel button's index for Esc, or -1).</summary>
    public static int Show(Window? owner, DialogKind kind, string title, string message,
                           params DialogButton[] buttons)
    {
        // Without an owner, CenterOwner has nothing to centre on, so the main window stands in once
        // it is on screen. At startup the main window may be unshown, closed, or this dialog itself.
        var win = new DialogWindow();
        var standIn = owner ?? Application.Current.MainWindow;
        if (standIn is not null && standIn != win && PresentationSource.FromVisual(standIn) is not null) win.Owner = standIn;
        win.Compose(kind, title, message, buttons);
        win.ShowDialog();
        return win._result;
    }

    /// <summary>Themed replacement for a MessageBox warning — records the message in
    /// the problem log as well.</summary>
    public static void Warn(Window? owner, string message, string? title = null)
    {
        ProblemLog.Note(message);
        Show(owner, DialogKind.Warning, title ?? Loc.T("common.error"), message,
             new DialogButton(Loc.T("common.ok"), IsPrimary: true, IsCancel: true));
    }

    /// <summary>Themed replacement for a MessageBox informational note.</summary>
    public static void Info(Window? owner, string message, string? title = null)
        => Show(owner, DialogKind.Info, title ?? Loc.T("app.title"), message,
                new DialogButton(Loc.T("common.ok"), IsPrimary: true, IsCancel: true));

    /// <summary>Themed replacement for a MessageBox Yes/No question. Returns true on Yes.</summary>
    public static bool Confirm(Window? owner, string message, string title,
                               bool destructive = false)
        => Show(owner, destructive ? DialogKind.Danger : DialogKind.Question, title, message,
                new DialogButton(Loc.T("common.no"), IsCancel: true),
                new DialogButton(Loc.T("common.yes"), IsPrimary: true, IsDestructive: destructive)) == 1;

    /// <summary>Builds an instance without showing it.</summary>
    public static DialogWindow Preview(DialogKind kind, string title, string message,
                                       params DialogButton[] buttons)
    {
        // No owner is set here, unlike Show.
        var win = new DialogWindow();
        win.Compose(kind, title, message, buttons);
        return win;
    }

    private void Compose(DialogKind kind, string title, string message, DialogButton[] buttons)
    {
        TitleText.Text = title;
        MessageText.Text = message;

        var (glyph, brushKey) = kind switch
        {
            DialogKind.Success  => ("\uE73E", "Success"), // CheckMark
            DialogKind.Warning  => ("\uE7BA", "WarnInk"),  // Warning triangle
            DialogKind.Danger   => ("\uEA39", "Danger"),
            DialogKind.Question => ("\uE897", "Accent"),   // Help
            _                   => ("\uE946", "Accent"),   // Info
        };
        IconGlyph.Text = glyph;
        // A resource reference, not a fixed brush, so the icon recolours when the theme swaps
        // resources.
        IconGlyph.SetResourceReference(Control.ForegroundProperty, brushKey);

        for (int i = 0; i < buttons.Length; i++)
        {
            var def = buttons[i];
            // A fresh copy per iteration is needed because the for-loop variable is shared, so
            // lambdas capturing i would all see buttons.Length.
            int index = i;
            var button = new Button
            {
                Content = def.Text,
                MinWidth = 96,
                Margin = new Thickness(i == 0 ? 0 : 10, 0, 0, 0),
                Style = (Style)FindResource(def.IsDestructive ? "GoldOutlineButton"
                      : def.IsPrimary ? "PrimaryButton" : "SecondaryButton"),
            };
            if (def.IsDestructive)
            {
                button.SetResourceReference(Control.ForegroundProperty, "Danger");
                button.SetResourceReference(Control.BorderBrushProperty, "Danger");
            }
            button.Click += (_, _) => { _result = index; Close(); };
            // Focus waits for Loaded because the button is not in the visual tree yet; with
            // several primary buttons the last to load keeps focus.
            if (def.IsPrimary) button.Loaded += (_, _) => button.Focus();
            // Only one cancel index is kept; if several buttons set IsCancel the last one wins,
            // and with none Esc yields -1.
            if (def.IsCancel) _cancelIndex = index;
            Buttons.Children.Add(button);
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { _result = _cancelIndex; Close(); }
    }
}
