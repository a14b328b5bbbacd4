using System.Windows;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

/// <summary>
/// Asks once for a secret, in a box that does not echo it.
/// </summary>
public partial class SecretPrompt
{
    private SecretPrompt(string prompt, string title)
    {
        InitializeComponent();
        FlowDirection = Loc.Direction;
        Title = title;
        Prompt.Text = prompt;
        // Focus goes to the box once shown, so typing starts there.
        Loaded += (_, _) => Secret.Focus();
    }

    /// The secret, null when there was nothing to ask about or they walked away.
    public static string? Ask(Window owner, string prompt, string title)
    {
        var window = new SecretPrompt(prompt, title) { Owner = owner };
        // An empty entry counts the same as cancelling, so callers never get an empty string.
        return window.ShowDialog() == true && window.Secret.Password.Length > 0
            ? window.Secret.Password
            : null;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
