/*
 * Pairs each masked secret box with a plain-text twin, so the lock password, its confirmation and
 * the unlock secret can be shown or hidden. Each toggle copies the current text into the box about
 * to appear, then swaps which one is visible. The strength line is fed from whichever lock box is
 * being typed in.
 */
using System.Windows;
using System.Windows.Controls;
using FilesLock.Wpf.Infrastructure;

namespace FilesLock.Wpf;

public partial class MainWindow
{
    private void OnToggleLockReveal(object sender, RoutedEventArgs e)
    {
        var revealed = LockShow.IsChecked == true;
        // The copy runs before the visibility swap, so the box that appears already holds what was
        // typed in the one it replaces.
        if (revealed)
        {
            LockPasswordPlain.Text = LockPassword.Password;
            LockConfirmPlain.Text = LockConfirm.Password;
        }
        else
        {
            LockPassword.Password = LockPasswordPlain.Text;
            LockConfirm.Password = LockConfirmPlain.Text;
        }
        LockPassword.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        LockConfirm.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        LockPasswordPlain.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        LockConfirmPlain.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnToggleUnlockReveal(object sender, RoutedEventArgs e)
    {
        var revealed = UnlockShow.IsChecked == true;
        if (revealed) UnlockSecretPlain.Text = UnlockSecret.Password;
        else UnlockSecret.Password = UnlockSecretPlain.Text;
        UnlockSecret.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        UnlockSecretPlain.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Both handlers call ShowStrength, so the meter tracks the secret whether it is masked or
    /// shown.
    /// </summary>
    private void OnLockPasswordChanged(object sender, RoutedEventArgs e) => ShowStrength(LockPassword.Password);
    private void OnLockPlainChanged(object sender, TextChangedEventArgs e) => ShowStrength(LockPasswordPlain.Text);

    /// <summary>Sets and colours the line that shows how strong the secret chosen there is.</summary>
    private void ShowStrength(string password)
    {
        var (label, brush) = Strength(password);
        Loc.SetKey(LockStrength, label);
        // A resource reference, not a fixed brush, so the colour follows later changes to that
        // resource.
        LockStrength.SetResourceReference(ForegroundProperty, brush);
    }
}
