using System.Windows;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>
/// Shown once a licence is saved: the plan, what it opens up, and to whom it is registered.
/// </summary>
public partial class ActivatedWindow : Window
{
    private ActivatedWindow()
    {
        InitializeComponent();
        WindowChrome.Follow(this);
        FlowDirection = Loc.Direction;
        Title = Loc.T("activated.title");
        PlanName.Text = Plan.Name();
        Unlocked.ItemsSource = Plan.WhatItUnlocks();
        // A licence without an e-mail address names no one.
        Registered.Text = Licence.Session.License is { Email.Length: > 0 } licence
            ? Loc.T("activated.registered", licence.Email)
            : string.Empty;
    }

    /// <summary>Shows the window over <paramref name="owner"/> until Start (or Esc) closes it.</summary>
    public static void Present(Window owner) => new ActivatedWindow { Owner = owner }.ShowDialog();
}
