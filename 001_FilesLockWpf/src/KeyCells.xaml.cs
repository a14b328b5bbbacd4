/*
 * Presents a sixteen-character key as sixteen bordered cells in groups of four separated by
 * dashes, while the actual typing happens in the text box Entry, which is sized to span them. Each
 * keystroke is screened against the allowed alphabet, and every text change, pastes included, is
 * normalised by Clean, repainted by Refresh and reported through Changed. The cells hold no state
 * of their own. Refresh rewrites every glyph and border from Entry's text, caret and focus, so it
 * must run after any change to those.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FilesLock.Wpf;

public partial class KeyCells : UserControl {
    private const int Length = 16;
    private const int Group = 4;
    /// <summary>
    /// Only characters in this set are kept, compared after converting to upper case, so 'a' is
    /// kept as 'A'.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    private const double CellWidth = 28;
    private const double CellHeight = 40;
    private const double CellGap = 2;
    private const double DashWidth = 8;
    private const double DashGap = 5;

    private readonly List<Border> _boxes = new();
    private readonly List<TextBlock> _glyphs = new();

    public event Action? Changed;

    public KeyCells() {
        InitializeComponent();
        Build();
        Entry.MaxLength = Length;
        DataObject.AddPastingHandler(Entry, OnPasting);
        Loaded += (_, _) => Entry.Focus();
    }

    private void OnPasting(object sender, DataObjectPastingEventArgs e) {
        // The default paste is cancelled so the clipboard text can be cleaned and spliced here
        // instead.
        e.CancelCommand();
        if (e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string raw) return;
        var merged = Clean(raw);
        if (merged.Length == 0) return;
        string text;
        // A cleaned paste of exactly sixteen characters replaces the whole entry regardless of
        // selection. A shorter one replaces the selection, so pasting 'ABCD' into 'XYZ' with the
        // caret at 1 and nothing selected gives 'XABCDYZ'.
        if (merged.Length == Length) text = merged;
        else {
            text = Entry.Text.Remove(Entry.SelectionStart, Entry.SelectionLength)
                             .Insert(Entry.SelectionStart, merged);
        }
        // Splicing can run past sixteen characters, and anything beyond the sixteenth is cut off.
        if (text.Length > Length) text = text[..Length];
        Entry.Text = text;
        Entry.CaretIndex = text.Length;
    }

    /// <summary>The normalised key, with no dashes.</summary>
    public string Body => Entry.Text;
    public bool IsComplete => Entry.Text.Length == Length;

    public void Clear() {
        Entry.Clear();
        Entry.Focus();
    }

    /// <summary>Bind to a live resource so the cells repaint on a theme switch.</summary>
    private static void Live(FrameworkElement element, DependencyProperty property, string key)
        => element.SetResourceReference(property, key);

    private void Build() {
        for (var i = 0; i < Length; i++) {
            if (i > 0 && i % Group == 0) {
                var dash = new TextBlock { Text = "-", FontSize = 18, Width = DashWidth, TextAlignment = TextAlignment.Center, Margin = new Thickness(DashGap, 0, DashGap, 0), VerticalAlignment = VerticalAlignment.Center };
                Live(dash, TextBlock.ForegroundProperty, "Muted");
                Cells.Children.Add(dash);
            }

            var glyph = new TextBlock {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 17,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Live(glyph, TextBlock.ForegroundProperty, "Ink");
            var box = new Border {
                Width = CellWidth,
                Height = CellHeight,
                Margin = new Thickness(CellGap, 0, CellGap, 0),
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Child = glyph
            };
            Live(box, Border.BackgroundProperty, "Background");
            _boxes.Add(box);
            _glyphs.Add(glyph);
            Cells.Children.Add(box);
        }
        // The text box spans sixteen cells plus three dashes with their gaps: 16 × 32 + 3 × 18 =
        // 566.
        Entry.Width = Length * (CellWidth + 2 * CellGap) + 3 * (DashWidth + 2 * DashGap);
    }

    private void Refresh() {
        var text = Entry.Text;
        // With all sixteen filled the caret index is 16, so it is clamped to 15 to stay a valid
        // cell index.
        var caret = Math.Min(Entry.CaretIndex, Length - 1);
        var focused = Entry.IsKeyboardFocusWithin;

        for (var i = 0; i < Length; i++) {
            _glyphs[i].Text = i < text.Length ? text[i].ToString() : string.Empty;
            // Only the cell at the caret is highlighted, and only while focus is inside and the
            // key is incomplete.
            var active = focused && i == caret && text.Length < Length;
            var filled = i < text.Length;
            Live(_boxes[i], Border.BorderBrushProperty, active ? "Accent" : filled ? "Muted" : "BorderStrong");
            _boxes[i].BorderThickness = new Thickness(active ? 2 : 1);
        }
    }

    private void OnTyping(object sender, TextCompositionEventArgs e) {
        // A single character outside the alphabet rejects the whole composition.
        foreach (var c in e.Text) {
            if (!Alphabet.Contains(char.ToUpperInvariant(c))) {
                e.Handled = true;
                return;
            }
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e) {
        // Paste bypasses the typing guard, so normalise here too.
        var cleaned = Clean(Entry.Text);
        // Assigning Text raises this handler again, but the second pass finds the text already
        // clean and does not reassign it.
        if (cleaned != Entry.Text) {
            var caret = Entry.CaretIndex;
            Entry.Text = cleaned;
            Entry.CaretIndex = Math.Min(caret, cleaned.Length);
        }
        Refresh();
        Changed?.Invoke();
    }

    private static string Clean(string raw) {
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw) {
            var u = char.ToUpperInvariant(c);
            if (Alphabet.Contains(u)) sb.Append(u);
        }
        var s = sb.ToString();
        // Overlong input keeps its last sixteen characters, so twenty valid characters lose the
        // first four.
        return s.Length <= Length ? s : s[^Length..];
    }

    private void OnCaretMoved(object sender, RoutedEventArgs e) => Refresh();
    private void OnFocusChanged(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Focus landing on the control itself is passed on to the text box so keystrokes reach it.
    /// </summary>
    protected override void OnGotFocus(RoutedEventArgs e) {
        base.OnGotFocus(e);
        Entry.Focus();
    }
}
