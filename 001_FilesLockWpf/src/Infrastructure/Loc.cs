using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The text of the app in the language chosen — English or Arabic, from <see cref="Strings"/> —
/// and the way it reads, left to right or right to left.
/// </summary>
/// <remarks>
/// A label written once in XAML carries its key in <c>infra:Loc.Key</c>, and is translated again
/// whenever the language changes; everything else listens to <see cref="LanguageChanged"/>.
/// </remarks>
public static class Loc
{
    private static IReadOnlyDictionary<string, string> _strings = Strings.English;

    /// <summary>Every element that was ever given a key; weak, so a closed window is not held.</summary>
    private static readonly List<WeakReference<FrameworkElement>> Keyed = [];

    /// <summary>Arabic is showing.</summary>
    public static bool IsRightToLeft { get; private set; }

    /// <summary>The flow every window takes for the language showing.</summary>
    public static FlowDirection Direction => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Raised after the language changed and every keyed label was translated again.</summary>
    public static event Action? LanguageChanged;

    /// <summary>Shows the app in <paramref name="code"/>: "ar" is Arabic, anything else English.</summary>
    public static void SetLanguage(string code)
    {
        IsRightToLeft = code == "ar";
        _strings = IsRightToLeft ? Strings.Arabic : Strings.English;
        Keyed.RemoveAll(element => !element.TryGetTarget(out _));
        foreach (var reference in Keyed)
            if (reference.TryGetTarget(out var element)) Apply(element);
        LanguageChanged?.Invoke();
    }

    /// <summary>The text for <paramref name="key"/> in the language showing, with the values put
    /// in; English where the language lacks it, and the key itself where both do.</summary>
    public static string T(string key, params object?[] args) => Format(_strings, key, args);

    /// <summary>The text for <paramref name="key"/> in <paramref name="language"/> ("ar" or "en"),
    /// whatever the app shows — for what Windows shows outside it.</summary>
    public static string TIn(string language, string key)
        => Format(language == "ar" ? Strings.Arabic : Strings.English, key, []);

    private static string Format(IReadOnlyDictionary<string, string> strings, string key, object?[] args)
    {
        var text = strings.GetValueOrDefault(key) ?? Strings.English.GetValueOrDefault(key) ?? key;
        // Without values the text is taken as it stands, braces and all.
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    /// <summary>The key whose text a TextBlock or a ContentControl shows; empty means the caller
    /// writes the text itself, and the language change leaves it alone.</summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(Loc), new PropertyMetadata(null, OnKeyChanged));

    public static string? GetKey(FrameworkElement element) => (string?)element.GetValue(KeyProperty);

    public static void SetKey(FrameworkElement element, string key)
    {
        element.SetValue(KeyProperty, key);
        // The same key again raises no change, yet the text may have been written over since.
        Apply(element);
    }

    private static void OnKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        if (e.OldValue is null) Keyed.Add(new WeakReference<FrameworkElement>(element));
        Apply(element);
    }

    private static void Apply(FrameworkElement element)
    {
        if (GetKey(element) is not { Length: > 0 } key) return;
        switch (element)
        {
            case TextBlock text: text.Text = T(key); break;
            case ContentControl content: content.Content = T(key); break;
        }
    }
}
