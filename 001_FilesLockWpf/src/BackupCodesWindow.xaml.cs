using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using FilesLock.Wpf.Infrastructure;
using Microsoft.Win32;

namespace FilesLock.Wpf;

/// <summary>
/// Shows backup codes the one time they exist in the clear, with ways to keep them: copy, save as
/// text, print. The dialog answers true only once the person has ticked that they are saved.
/// </summary>
public partial class BackupCodesWindow : Window
{
    private readonly IReadOnlyList<string> _codes;
    private readonly string _name;

    /// <param name="name">What the codes open, as the person knows it — usually its file name.</param>
    public BackupCodesWindow(IReadOnlyList<string> codes, string name)
    {
        InitializeComponent();
        FlowDirection = Loc.Direction;
        Title = Loc.T("codes.title");
        _codes = codes;
        _name = name;
        ForFile.Text = Loc.T("codes.forFile", name);
        Codes.ItemsSource = codes;
    }

    /// <summary>The codes as a page to keep: what they open, when they were issued, one code a line.</summary>
    private string AsText() => string.Join(Environment.NewLine,
        [Loc.T("codes.title"), Loc.T("codes.forFile", _name),
         Loc.T("codes.issued", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
         "", .. _codes]);

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Another program holding the clipboard makes this throw; the button then keeps its label.
        try { Clipboard.SetText(AsText()); }
        catch (ExternalException) { return; }
        Loc.SetKey(CopyButton, "codes.copied");
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("codes.save"),
            Filter = Loc.T("filter.txt"),
            FileName = Path.GetFileNameWithoutExtension(_name) + " - " + Loc.T("codes.title") + ".txt",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, AsText());
            DialogWindow.Info(this, Loc.T("codes.saved"), Loc.T("codes.savedTitle"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DialogWindow.Warn(this, ErrorText.For(ex));
        }
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var page = new FlowDocument(new Paragraph(new Run(AsText())))
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 14,
            PagePadding = new Thickness(60),
            ColumnWidth = double.PositiveInfinity,
            FlowDirection = FlowDirection,
        };
        dialog.PrintDocument(((IDocumentPaginatorSource)page).DocumentPaginator, Loc.T("codes.title"));
    }

    private void OnConfirmedChanged(object sender, RoutedEventArgs e) => DoneButton.IsEnabled = Confirmed.IsChecked == true;

    private void OnDone(object sender, RoutedEventArgs e) => DialogResult = true;
}
