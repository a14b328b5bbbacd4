using System.Windows.Media;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The colours of the intro: its ground, the gold of the folder and seal, and the tile behind them.
/// The lettering and the sheets share <see cref="TextInk"/>, so every ground stays deep enough for it.
/// </summary>
public sealed record IntroPalette(Color Background, Color Accent, Color Ink)
{
    /// <summary>The lettering and the sheets, on every palette.</summary>
    public static Color TextInk { get; } = Color.FromRgb(0xF4, 0xF1, 0xEA);

    private static readonly IntroPalette Dark =
        new(Color.FromRgb(0x11, 0x13, 0x18), Color.FromRgb(0xD4, 0xA7, 0x3A), Color.FromRgb(0x23, 0x26, 0x2E));

    private static readonly IntroPalette Light =
        new(Color.FromRgb(0x2A, 0x31, 0x40), Color.FromRgb(0xE0, 0xB5, 0x4A), Color.FromRgb(0x3A, 0x43, 0x54));

    /// <summary>"light" for the light theme; anything else is the dark one.</summary>
    public static IntroPalette For(string key) => key == "light" ? Light : Dark;
}
