/*
 * Plays a timed intro that builds a folder icon, seals it with a padlock, reveals the app tile and
 * shows the name, then closes itself. The constructor builds a fixed tree of WPF shapes and
 * transforms once, and Render(T) only sets their properties from one authored time T, so any T can
 * be drawn on its own. OnFrame turns stopwatch seconds into T through ToAuthored, scene by scene,
 * on each render tick. Finish is the single exit, reached from the end of the timeline, any click
 * or key, the backstop timer or the no-animation path.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FilesLock.Wpf.Infrastructure;
using Brushes = System.Windows.Media.Brushes;

namespace FilesLock.Wpf;

/// <summary>
/// Intro animation: a folder opens, three sheets rise into it, the folder closes
/// behind a padlock seal, the silhouette melts into the app tile and the name
/// appears in Arabic and English.
///
/// Every frame is computed from one clock mapped onto an authored timeline, so
/// each frame is continuously displayable and a skipped frame changes nothing.
/// </summary>
public partial class IntroWindow : Window
{
    /// <summary>
    /// The folder is drawn in the icon's 256-unit space, with its bottom edge at y 220 spanning x
    /// 28..228, which is why the squash, pop, tab and front-cover pivots sit on y 220.
    /// </summary>
    private const string FolderPath = "M48 44 H104 L128 80 H208 a20 20 0 0 1 20 20 V200 a20 20 0 0 1 -20 20 H48 a20 20 0 0 1 -20 -20 V64 a20 20 0 0 1 20 -20 Z";
    private const string SealPath = "M156 140 H212 L232 160 V216 L212 236 H156 L136 216 V160 Z";
    /// <summary>
    /// This is the perimeter of SealPath: four straight sides of 56 plus four diagonals of 20√2
    /// (about 28.28), so 224 + 113.137; the stroke drawing around the seal only meets itself if
    /// this matches the path.
    /// </summary>
    private const double SealLength = 337.1370849898476;

    private readonly IntroPalette _palette;
    /// <summary>
    /// Selects the end of playback (_endAt) and whether OnFrame adds its own fade after a short
    /// play.
    /// </summary>
    private readonly bool _full;

    // ---------------- the composition, authored once ----------------

    private readonly Canvas _scene;
    /// <summary>
    /// The camera scales about (960, 540), the centre of the 1920×1080 scene canvas.
    /// </summary>
    private readonly ScaleTransform _camera;

    private readonly Path _glow;
    private readonly EllipseGeometry _glowGeometry;

    private readonly Canvas _iconG;
    private readonly ScaleTransform _iconScale;
    private readonly TranslateTransform _iconMove;

    private readonly EllipseGeometry _dot;
    /// <summary>
    /// Centred on the seal centre (184, 188) with radius 0, so the tile it clips stays hidden until
    /// the melt grows it.
    /// </summary>
    private readonly EllipseGeometry _tileWindow;
    private readonly Path[] _rings;
    private readonly EllipseGeometry[] _ringGeometry;

    // Content masked by a rotating keyhole cut-out.
    private readonly Canvas _masked;
    private readonly EllipseGeometry _keyHole;
    private readonly RectangleGeometry _keySlot;
    private readonly RotateTransform _keyTurn;

    // Container parent chain: squash/stretch outside, overshoot deform inside.
    private readonly Canvas _squashG;
    private readonly ScaleTransform _squash;
    private readonly Canvas _popG;
    private readonly ScaleTransform _pop;
    private readonly Canvas _tabG;
    private readonly RotateTransform _tab;
    private readonly Path _back;

    // Three rectangular sheets peeking over the folder edge.
    private readonly Canvas _sheetG;
    private readonly Path[] _sheetFill;
    private readonly Path[] _sheetStroke;
    private readonly RectangleGeometry[] _sheetGeometry;
    private readonly RotateTransform[] _sheetTurn;

    // The front cover, scaled up from its base edge.
    private readonly Canvas _frontG;
    private readonly ScaleTransform _frontScale;
    private readonly Path _frontFill;
    private readonly Path _frontStroke;

    // The seal, with an inner stroke that draws around its outline.
    private readonly Canvas _sealG;
    private readonly ScaleTransform _sealLift;
    private readonly Path _sealFill;
    private readonly Path _sealStroke;

    // A single reflection, clipped to the container shape.
    private readonly Canvas _shineG;
    private readonly Path _shine;
    private readonly RectangleGeometry _shineGeometry;

    // Arabic name and the Latin letters laid out one by one.
    private readonly Canvas _arG;
    private readonly TextBlock _arabic;
    private readonly TranslateTransform _arabicMove;
    private const string LatinText = "FILES LOCK";
    /// <summary>
    /// Index 6 of "FILES LOCK" is the L after the space, so the letters of LOCK get the accent
    /// brush and the rest get text ink.
    /// </summary>
    private const int LatinAccentFrom = 6;
    private readonly Canvas _enG;
    private readonly TextBlock[] _latin;
    private readonly double[] _latinWidth;

    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Checks once a second and closes the window if the clock has run well past the end, even when
    /// no frame callback gets there.
    /// </summary>
    private readonly DispatcherTimer _backstop = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly double _endAt;
    /// <summary>
    /// Set by the first Finish call so later calls from the click, key, timer or frame paths do
    /// nothing.
    /// </summary>
    private bool _closing;

    // (name, wall-time seconds, authored scene units).
    private static readonly (string Name, double Seconds, double Units)[] Scenes =
    {
        ("Open", 0.40, 1.00),
        ("Folder", 0.80, 1.60),
        ("Files", 0.80, 1.40),
        ("Lock", 0.90, 1.60),
        ("Reveal", 0.60, 1.20),
        ("Name", 1.00, 2.00),
        ("Hold", 1.60, 1.40)
    };

    /// <summary>
    /// Holds the authored start of each scene: Open 0, Folder 1.0, Files 2.6, Lock 4.0, Reveal 5.6,
    /// Name 6.8, Hold 8.8.
    /// </summary>
    private static readonly Dictionary<string, double> Cue = new(StringComparer.Ordinal);
    private static readonly double AuthoredTotal;
    private static readonly double PlayTotal;
    private static readonly double ShortPlay;
    private const double FadeOut = 0.25;                       // fade-out after a short play

    /// <summary>
    /// ShortPlay covers the first four scenes, 0.4 + 0.8 + 0.8 + 0.9 = 2.9 s. The loop gives
    /// AuthoredTotal 10.2, and the wall total of 6.1 s is rounded to hundredths to drop
    /// floating-point noise from the sum.
    /// </summary>
    static IntroWindow()
    {
        ShortPlay = Scenes[0].Seconds + Scenes[1].Seconds + Scenes[2].Seconds + Scenes[3].Seconds;
        double wall = 0, units = 0;
        foreach (var s in Scenes) { Cue[s.Name] = units; units += s.Units; wall += s.Seconds; }
        AuthoredTotal = units;
        PlayTotal = Math.Round(wall * 100) / 100;
    }

    // Maps wall-clock seconds onto authored scene units, scene by scene.
    private static double ToAuthored(double t)
    {
        // Example: t = 0.8 passes Open (0.4 s, 1.0 units) and lands halfway through Folder's 0.8
        // s, giving 1.0 + 0.5 × 1.6 = 1.8 units.
        double wall = 0, units = 0;
        for (int i = 0; i < Scenes.Length; i++)
        {
            var s = Scenes[i];
            // The last scene always returns, and the clamp pins any t past the end to 10.2 and any
            // negative t to 0.
            if (t <= wall + s.Seconds || i == Scenes.Length - 1)
                return units + Math.Clamp((t - wall) / s.Seconds, 0, 1) * s.Units;
            wall += s.Seconds; units += s.Units;
        }
        // Reached only when Scenes is empty.
        return AuthoredTotal;
    }

    private static double Enter(double t) => 1 - Math.Pow(1 - t, 3);   // easeOutCubic

    private static double Draw(double t) => t < .5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2; // easeInOutCubic
    /// <summary>
    /// Equals 0 at 0 and 1 at 1 but rises above 1 in between, so values driven by it overshoot
    /// their target before settling.
    /// </summary>
    private static double Pop(double t) => 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2); // easeOutBack

    // from + (to - from)·ease(p), p clamped to 0..1.
    private static double Anim(double T, double from, double to, double start, double end, Func<double, double>? ease = null)
    {
        // Before start the result is exactly from, after end exactly to. Every call in Render
        // passes an end later than its start.
        double p = Math.Clamp((T - start) / (end - start), 0, 1);
        return from + (to - from) * (ease ?? Enter)(p);
    }

    public static void Play(bool full, string paletteKey)
    {
        // ShowDialog blocks until the window closes. Any exception from building or showing it is
        // swallowed, so the caller carries on without the intro.
        try { new IntroWindow(full, paletteKey).ShowDialog(); }
        catch (Exception) { }
    }

    public IntroWindow(bool full, string paletteKey)
    {
        // The readonly parts are all created here, before InitializeComponent, and wired together
        // only after it has run.
        _scene = new Canvas { Width = 1920, Height = 1080 };
        _camera = new ScaleTransform(1, 1, 960, 540);
        _glow = new Path();
        _glowGeometry = new EllipseGeometry(new Point(960, 540), 600, 540);
        _iconG = new Canvas();
        _iconScale = new ScaleTransform();
        _iconMove = new TranslateTransform();
        _dot = new EllipseGeometry(new Point(128, 128), 0, 0);
        _tileWindow = new EllipseGeometry(new Point(184, 188), 0, 0);
        _rings = new Path[2];
        _ringGeometry = new EllipseGeometry[2];
        _masked = new Canvas();
        _keyHole = new EllipseGeometry(new Point(184, 188), 0, 0);
        _keySlot = new RectangleGeometry(new Rect(179, 188, 10, 0), 5, 5);
        _keyTurn = new RotateTransform(0, 184, 188);
        _squashG = new Canvas();
        _squash = new ScaleTransform(1, 1, 128, 220);
        _popG = new Canvas();
        _pop = new ScaleTransform(1, 1, 128, 220);
        _tabG = new Canvas();
        _tab = new RotateTransform(0, 28, 220);
        _back = new Path();
        _sheetG = new Canvas();
        _sheetFill = new Path[3]; _sheetStroke = new Path[3];
        _sheetGeometry = new RectangleGeometry[3]; _sheetTurn = new RotateTransform[3];
        _frontG = new Canvas();
        _frontScale = new ScaleTransform(1, 1, 0, 220);
        _frontFill = new Path();
        _frontStroke = new Path();
        _sealG = new Canvas();
        _sealLift = new ScaleTransform(1, 1, 184, 188);
        _sealFill = new Path();
        _sealStroke = new Path();
        _shineG = new Canvas();
        _shine = new Path();
        _shineGeometry = new RectangleGeometry(new Rect(-140, -40, 38, 340));
        _arG = new Canvas();
        _arabic = new TextBlock();
        _arabicMove = new TranslateTransform();
        _enG = new Canvas();
        InitializeComponent();

        _palette = IntroPalette.For(paletteKey);
        _full = full;
        _endAt = full ? PlayTotal : ShortPlay;

        var work = SystemParameters.WorkArea;
        // Example: a 1920-wide work area gives 1190.4 wide and round(669.6) = 670 high, keeping
        // 16:9 within 960..1600.
        double width = Math.Clamp(work.Width * 0.62, 960, 1600);
        Width = width; Height = Math.Round(width * 9 / 16);
        Background = new SolidColorBrush(_palette.Background);
        _scene.RenderTransform = _camera;
        Stage.Children.Add(_scene);

        var accent = new SolidColorBrush(_palette.Accent);
        var neutral = new SolidColorBrush(_palette.Ink);
        var onAccent = new SolidColorBrush(IntroPalette.TextInk);
        var cut = new SolidColorBrush(_palette.Background);
        var textInk = new SolidColorBrush(IntroPalette.TextInk);
        // Frozen brushes can no longer change and are shared by many shapes below.
        accent.Freeze(); neutral.Freeze(); onAccent.Freeze(); cut.Freeze(); textInk.Freeze();

        var glowFill = new RadialGradientBrush();
        // The glow fades from 20% accent alpha at the centre to fully clear at 70% of the radius.
        glowFill.GradientStops.Add(new GradientStop(Colour(_palette.Accent, .20), 0));
        glowFill.GradientStops.Add(new GradientStop(Colour(_palette.Accent, 0), 0.70));
        _glow.Data = _glowGeometry; _glow.Fill = glowFill; _glow.Opacity = 0;
        _scene.Children.Add(_glow);

        // Accent dot + neutral tile revealed through a growing window.
        _iconG.RenderTransform = new TransformGroup { Children = { _iconScale, _iconMove } };
        _scene.Children.Add(_iconG);
        _iconG.Children.Add(new Path { Data = _dot, Fill = accent });
        // The 256-unit rounded tile sits under the dot but stays invisible until _tileWindow's
        // radius grows.
        _iconG.Children.Add(new Path { Data = new RectangleGeometry(new Rect(0, 0, 256, 256), 40, 40), Fill = neutral, Clip = _tileWindow });

        for (int i = 0; i < 2; i++)
        {
            _ringGeometry[i] = new EllipseGeometry(new Point(184, 188), 0, 0);
            _rings[i] = new Path { Data = _ringGeometry[i], Stroke = accent, StrokeThickness = 5 - i * 2, Opacity = 0 };
            _iconG.Children.Add(_rings[i]);
        }

        // Keyhole circle and slot share one rotation about the seal centre, so turning the key
        // turns both together.
        var keyWindow = new GeometryGroup { Transform = _keyTurn };
        keyWindow.Children.Add(_keyHole);
        keyWindow.Children.Add(_keySlot);
        // Exclude subtracts the keyhole from a rectangle larger than the icon, so everything
        // inside _masked is drawn except through the keyhole, where the layers beneath show.
        _masked.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(-300, -400, 900, 1000)), keyWindow);
        _iconG.Children.Add(_masked);

        // The nesting is _squashG → _popG → back, sheets, front, seal, and children draw in order,
        // so the sheets always sit between the folder back and its front cover.
        _squashG.RenderTransform = _squash;
        _masked.Children.Add(_squashG);
        _popG.RenderTransform = _pop;
        _squashG.Children.Add(_popG);
        _tabG.RenderTransform = _tab;
        _popG.Children.Add(_tabG);
        _back.Data = Geometry.Parse(FolderPath); _back.Fill = accent;
        _tabG.Children.Add(_back);

        // The clip's bottom edge at y 212 hides the parts of the sheets that sink below the
        // folder.
        _sheetG.Clip = new RectangleGeometry(new Rect(-100, -400, 456, 612));
        _popG.Children.Add(_sheetG);
        for (int i = 0; i < 3; i++)
        {
            _sheetGeometry[i] = new RectangleGeometry(new Rect(0, 0, 150, 118), 14, 14);
            _sheetTurn[i] = new RotateTransform();
            // The stroke is added before the fill and uses the background colour, so the fill
            // covers its inner half and leaves a 3-unit cut line around each sheet.
            _sheetStroke[i] = new Path { Data = _sheetGeometry[i], Stroke = cut, StrokeThickness = 6, RenderTransform = _sheetTurn[i] };
            _sheetFill[i] = new Path { Data = _sheetGeometry[i], Fill = onAccent, RenderTransform = _sheetTurn[i] };
            _sheetG.Children.Add(_sheetStroke[i]);
            _sheetG.Children.Add(_sheetFill[i]);
        }

        _frontG.RenderTransform = _frontScale;
        _popG.Children.Add(_frontG);
        // Its bottom edge is y 220, the ScaleY origin of _frontScale, so scaling grows the cover
        // upward from its base.
        var frontGeom = new RectangleGeometry(new Rect(28, 96, 200, 124), 20, 20);
        _frontStroke.Data = frontGeom; _frontStroke.Stroke = cut; _frontStroke.StrokeThickness = 5;
        _frontFill.Data = frontGeom; _frontFill.Fill = accent;
        _frontG.Children.Add(_frontStroke);
        _frontG.Children.Add(_frontFill);

        _sealG.RenderTransform = _sealLift;
        _popG.Children.Add(_sealG);
        var sealGeom = Geometry.Parse(SealPath);
        // Drawn under the fill like the sheet strokes, so only the outer half of the stroke shows
        // as a ring around the seal.
        _sealStroke.Data = sealGeom; _sealStroke.Stroke = cut; _sealStroke.StrokeLineJoin = PenLineJoin.Round;
        _sealFill.Data = sealGeom; _sealFill.Fill = accent;
        _sealG.Children.Add(_sealStroke);
        _sealG.Children.Add(_sealFill);

        // The shine is clipped to a geometry built from the folder and seal paths, so the sweep
        // stays on the icon shapes.
        var containerShape = new GeometryGroup();
        containerShape.Children.Add(Geometry.Parse(FolderPath));
        containerShape.Children.Add(Geometry.Parse(SealPath));
        _shineG.Clip = containerShape;
        _shineG.Opacity = 0;
        _masked.Children.Add(_shineG);
        _shine.Data = _shineGeometry; _shine.Fill = onAccent; _shine.Opacity = .35;
        // The shine bar is tilted 20° about the tile centre before it is swept across.
        _shine.RenderTransform = new RotateTransform(20, 128, 128);
        _shineG.Children.Add(_shine);

        // The clip band spans y 380..558, so the Arabic text starting 143 units lower is hidden
        // until it rises into it.
        _arG.Clip = new RectangleGeometry(new Rect(0, 380, 1920, 178));
        _scene.Children.Add(_arG);
        _arabic.Text = "فايلز لوك";
        _arabic.FontFamily = new FontFamily("IBM Plex Sans Arabic, Segoe UI, Tahoma");
        _arabic.FontWeight = FontWeights.SemiBold;
        _arabic.FontSize = 104;
        _arabic.Foreground = textInk;
        _arabic.FlowDirection = FlowDirection.RightToLeft;
        _arabic.RenderTransform = _arabicMove;
        _arabic.Opacity = 0;
        // Puts the text's right edge at x 1040 and its baseline at y 508.
        Canvas.SetLeft(_arabic, 1040 - Measure(_arabic.Text, _arabic.FontFamily, FontWeights.SemiBold, 104, FlowDirection.RightToLeft));
        Canvas.SetTop(_arabic, 508 - Baseline(_arabic.FontFamily, 104));
        _arG.Children.Add(_arabic);

        // Each letter is its own TextBlock so Render can animate the spacing between them.
        _latin = new TextBlock[LatinText.Length];
        _latinWidth = new double[LatinText.Length];
        var latinFamily = new FontFamily("Space Grotesk, Segoe UI, Arial");
        _scene.Children.Add(_enG);
        _enG.Opacity = 0;
        for (int i = 0; i < LatinText.Length; i++)
        {
            _latinWidth[i] = Measure(LatinText[i].ToString(), latinFamily, FontWeights.Medium, 30, FlowDirection.LeftToRight);
            var letter = new TextBlock
            {
                Text = LatinText[i].ToString(),
                FontFamily = latinFamily, FontWeight = FontWeights.Medium, FontSize = 30,
                Foreground = i < LatinAccentFrom ? textInk : accent
            };
            Canvas.SetTop(letter, 584 - Baseline(latinFamily, 30));
            _enG.Children.Add(letter);
            _latin[i] = letter;
        }

        // Draws the T = 0 state so the window's first frame already matches the start of the
        // timeline.
        Render(0);

        // Any mouse button or key ends the intro.
        PreviewMouseDown += (_, _) => Finish();
        PreviewKeyDown += (_, _) => Finish();
        Loaded += OnLoaded;
    }

    private static Color Colour(Color colour, double opacity) =>
        Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), colour.R, colour.G, colour.B);

    /// <summary>
    /// FontFamily.Baseline is a fraction of the em size, so multiplying by the size gives the
    /// distance from top to baseline.
    /// </summary>
    private static double Baseline(FontFamily family, double size) => family.Baseline * size;
    private static double Measure(string s, FontFamily family, FontWeight weight, double size, FlowDirection flow = FlowDirection.LeftToRight)
    {
        var text = new FormattedText(s, CultureInfo.InvariantCulture, flow,
            new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal), size, Brushes.Black, 1);
        // Including trailing whitespace gives the space in "FILES LOCK" a real width.
        return text.WidthIncludingTrailingWhitespace;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Example: a full play holds wall 5.1 s, that is 8.8 + 0.375 × 1.4 = 9.325 units; a short
        // play holds wall 1.9 s, that is 2.6 + 0.875 × 1.4 = 3.825 units. Either is shown for 600
        // ms.
        if (!SystemParameters.ClientAreaAnimation)
        {
            // Animations are turned off: show a late still frame briefly.
            Render(ToAuthored(Math.Max(0, _endAt - 1)));
            var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            hold.Tick += (_, _) => { hold.Stop(); Finish(); };
            hold.Start();
            return;
        }
        _clock.Start();
        CompositionTarget.Rendering += OnFrame;
        // For a full play the limit is 6.1 + 0.25 + 1.5 = 7.85 s of clock time.
        _backstop.Tick += (_, _) => { if (_clock.Elapsed.TotalSeconds > _endAt + FadeOut + 1.5) Finish(); };
        _backstop.Start();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        double wall = _clock.Elapsed.TotalSeconds;
        // Playback runs FadeOut past _endAt before closing.
        if (wall >= _endAt + FadeOut) { Finish(); return; }
        // Clamping to _endAt holds the last frame still while the fade runs.
        double T = ToAuthored(Math.Min(wall, _endAt));
        Render(T);
        // Render has just reset the scene opacity, so this multiplication applies the fade.
        // Example: 0.125 s past _endAt leaves 0.5. A full play instead fades inside Render over
        // its last half unit.
        if (!_full && wall > _endAt)
            _scene.Opacity *= 1 - Math.Clamp((wall - _endAt) / FadeOut, 0, 1);
    }

    private void Finish()
    {
        if (_closing) return;
        _closing = true;
        // Rendering is a static event, so the handler must be removed or it would keep firing
        // after close.
        CompositionTarget.Rendering -= OnFrame;
        _backstop.Stop();
        _clock.Stop();
        // An InvalidOperationException from Close, such as one raised while the window is already
        // closing, is ignored.
        try { Close(); } catch (InvalidOperationException) { }
    }

    private void Render(double T)
    {
        // This local function captures T so every Anim call below uses the same frame time.
        double Value(double from, double to, double start, double end, Func<double, double>? ease = null)
            => Anim(T, from, to, start, end, ease);

        // Each part reads its timing as an offset from a scene's cue, so retiming Scenes moves
        // every animation in that scene with it.
        double folderAt = Cue["Folder"];
        double filesAt = Cue["Files"];
        double lockAt = Cue["Lock"];
        double settleAt = Cue["Reveal"];
        double nameAt = Cue["Name"];

        // ---- dot, container, overshoot --------------------------------------
        double pDot = T < folderAt
            ? Value(0, 1, .25, .7, Pop) * (1 + .12 * Math.Sin(T * 9))
            : Value(1, 0, folderAt, folderAt + .3);
        // Before the folder cue the dot pops in with a sin(9T) wobble of ±12%, then shrinks to
        // nothing over 0.3 units. The result is kept non-negative.
        _dot.RadiusX = _dot.RadiusY = Math.Max(0, 10 * pDot);

        // `open` overshoots 1, which briefly makes the pop scale, 0.9 + 0.1 × open, exceed 1.
        double open = Value(0, 1, folderAt, folderAt + .5, Pop);                 // grow + part
        double cast = Value(-14, 0, folderAt + .2, folderAt + .8, Pop);          // the bounce's small tilt
        // The cover rises to 20% as the folder opens, then the remaining 80% closes it between
        // Files + 0.75 and Files + 1.2.
        double coverP = Value(0, .2, folderAt + .45, folderAt + .95)
                      + .8 * Value(0, 1, filesAt + .75, filesAt + 1.2, Draw);
        double solidP = Value(.5, 1, filesAt + 1.05, filesAt + 1.3);

        double overshootEnd = filesAt + 1.2;
        double lockOvershootEnd = lockAt + 1;
        // Just after overshootEnd, Value returns about 0.95, so the shape dips at once and springs
        // back to 1 over 0.4 units.
        double firstDip = T < overshootEnd ? 1 : Value(.95, 1, overshootEnd, overshootEnd + .4, Pop);
        double squeeze = (T < lockOvershootEnd ? 1 : Value(.97, 1, lockOvershootEnd, lockOvershootEnd + .35, Pop)) * firstDip;
        _squashG.Opacity = open > 0 ? 1 : 0;
        // Trades width for height: a squeeze of 0.95 gives 1.05 × 0.95. squeeze multiplies both
        // overshoot dips, so they can stack.
        _squash.ScaleX = 2 - squeeze;
        _squash.ScaleY = squeeze;
        _pop.ScaleX = _pop.ScaleY = 0.9 + 0.1 * open;
        _tab.Angle = cast * .25;
        _back.Opacity = solidP * Math.Clamp(open, 0, 1);

        // ---- sheets: each confirmed by its own soft overshoot ---------------
        double intoCut = Value(0, 40, filesAt + .8, filesAt + 1.2, Draw);
        // The sheets are hidden at Files + 1.25, just after the cover reaches full height at Files
        // + 1.2.
        _sheetG.Opacity = T < filesAt + 1.25 ? 1 : 0;
        for (int i = 0; i < 3; i++)
        {
            // Sheets start 0.16 units apart. At rest they sit at x 48, 58, 68 and y 56, 64, 72,
            // then intoCut lowers them another 40.
            double start = filesAt + i * .16;
            double s = Value(0, 1, start, start + .45, Pop);
            double x = 48 + i * 10;
            double y = -170 + (226 + i * 8) * s + intoCut;
            _sheetGeometry[i].Rect = new Rect(x, y, 150, 118);
            // Sheet 0 starts tilted +5°, sheet 1 level and sheet 2 −5°, each straightening as its
            // own s reaches 1. The pivot stays at the centre of its 150×118 sheet.
            _sheetTurn[i].Angle = (i - 1) * -5 * (1 - s);
            _sheetTurn[i].CenterX = x + 75; _sheetTurn[i].CenterY = y + 59;
            bool show = s > 0;
            _sheetFill[i].Opacity = show ? 1 : 0;
            _sheetStroke[i].Opacity = show ? 1 : 0;
        }

        // ---- the front cover, hinged at its base ----------------------------
        _frontG.Opacity = coverP > .001 ? 1 : 0;
        // The scale is floored at 0.001 rather than zero, and the cut stroke is dropped once the
        // cover is almost fully up.
        _frontScale.ScaleY = Math.Max(.001, coverP);
        _frontStroke.Opacity = coverP < .99 ? 1 : 0;

        // ---- the seal, with an inner stroke drawing around it ---------------
        double sealDraw = Value(0, 1, lockAt, lockAt + .5, Draw);
        // `ready` draws the ring in over half a unit, then thins it away between Lock + 1.1 and
        // Lock + 1.5.
        double ready = sealDraw * Value(1, 0, lockAt + 1.1, lockAt + 1.5);
        double rise = Value(0, 1, lockAt + .35, lockAt + .6, Pop);
        double keyTurn = Value(0, 90, lockAt + .6, lockAt + 1, Pop);
        double bodySq = Value(22, 0, lockAt + 1.05, lockAt + 1.3, Draw);
        double respring = Value(10 * rise, 16, lockAt + 1.05, lockAt + 1.35, Pop);
        // The seal grows to 106% while the key turns, holds there, and springs back to 100% after
        // lockOvershootEnd.
        double seat = T < lockAt + .4 ? 1
                   : T < lockOvershootEnd ? Value(1, 1.06, lockAt + .4, lockAt + .6)
                   :                        Value(1.06, 1, lockOvershootEnd, lockOvershootEnd + .3, Pop);
        _sealG.Opacity = T > lockAt ? 1 : 0;
        _sealLift.ScaleX = _sealLift.ScaleY = seat;
        double inner = 12 * ready;
        if (inner > .01)
        {
            _sealStroke.StrokeThickness = inner;
            // WPF dash lengths are in multiples of the stroke thickness, so dividing by `inner`
            // makes one dash and one gap each the full perimeter. The offset then reveals a share
            // of the outline equal to sealDraw.
            double arc = SealLength / inner;
            _sealStroke.StrokeDashArray = ready >= 1 ? new DoubleCollection() : new DoubleCollection { arc, arc };
            _sealStroke.StrokeDashOffset = (1 - sealDraw) * SealLength / inner;
            _sealStroke.Opacity = 1;
        }
        else _sealStroke.Opacity = 0;

        // ---- keyhole window --------------------------------------------------
        _keyTurn.Angle = keyTurn;
        // Before Lock + 1.05 the radius follows 10 × rise, then it grows to 16.
        _keyHole.RadiusX = _keyHole.RadiusY = Math.Max(0, respring);
        // The slot extends downward from the hole, up to 22 + 6 = 28 units long. It turns 90° with
        // the key, then shrinks and is removed once bodySq drops to 0.5 or below, leaving only the
        // 16-unit circle.
        double slotH = bodySq > .5 && rise > 0 ? bodySq * rise + 6 : 0;
        _keySlot.Rect = slotH > 0 ? new Rect(179, 188, 10, slotH) : Rect.Empty;

        // ---- the two soft rings ----------------------------------------------
        for (int i = 0; i < 2; i++)
        {
            // The two rings start 0.14 units apart from lockOvershootEnd and spread from the seal
            // centre from radius 18 to 150 while fading out.
            double at = lockOvershootEnd + i * .14;
            double r = Value(18, 150, at, at + .75);
            _ringGeometry[i].RadiusX = _ringGeometry[i].RadiusY = r;
            _rings[i].Opacity = T < at ? 0 : Value(.8, 0, at, at + .75);
        }

        // ---- the reveal: silhouette melts into the tile ----------------------
        double melt = Value(0, 330, settleAt, settleAt + .8, Draw);
        // A radius of 330 from (184, 188) is beyond the farthest tile corner at (0, 0), about 263
        // away, so the tile ends fully uncovered.
        _tileWindow.RadiusX = _tileWindow.RadiusY = melt;
        _shineG.Opacity = T > settleAt ? 1 : 0;
        _shineGeometry.Rect = new Rect(Value(-140, 360, settleAt + .35, settleAt + 1.15, Draw), -40, 38, 340);

        // ---- the composition resolves right; Arabic rises; Latin draws on ---
        double shift = Value(0, 1, nameAt, nameAt + .8, Draw);
        // 1.484375 is 380/256, which shows the 256-unit tile at 380 scene units. As the name
        // arrives it shrinks by 21% to about 300, and after the reveal it briefly pops from 96%.
        double tileScale = 1.484375 * (1 - 0.21 * shift)
                         * (T < settleAt ? 1 : Value(.96, 1, settleAt, settleAt + .7, Pop));
        double restX = 960 + 290 * shift;
        _iconScale.ScaleX = _iconScale.ScaleY = tileScale;
        // Subtracting the scaled centre of 128 places the tile's centre at (restX, 540), the point
        // the glow follows.
        _iconMove.X = restX - 128 * tileScale;
        _iconMove.Y = 540 - 128 * tileScale;
        _glowGeometry.Center = new Point(restX, 540);
        _glow.Opacity = Value(0, 1, settleAt, settleAt + 1.2) * .5;

        _arabicMove.Y = Value(1.1, 0, nameAt + .4, nameAt + 1) * 130;
        _arabic.Opacity = Value(0, 1, nameAt + .4, nameAt + .8);
        _enG.Opacity = Value(0, 1, nameAt + .8, nameAt + 1.3);
        // Spacing eases from 0.6 to 0.32 em at 30 units, that is from 18 to 9.6.
        double tracking = Value(.6, .32, nameAt + .8, nameAt + 1.7) * 30;
        double lineW = -tracking;
        foreach (var wide in _latinWidth) lineW += wide + tracking;
        // lineW starts at −tracking, so it counts one gap fewer than there are letters, and the
        // last letter ends exactly at x 1036.
        double left = 1036 - lineW;
        for (int i = 0; i < _latin.Length; i++)
        {
            Canvas.SetLeft(_latin[i], left);
            left += _latinWidth[i] + tracking;
        }

        // ---- the one restrained camera move --------------------------------
        double push = 1 + .035 * (T / AuthoredTotal);
        _camera.ScaleX = _camera.ScaleY = push;
        // Fades the scene over the last half unit of authored time. Only a full play reaches that
        // time.
        _scene.Opacity = Value(1, 0, AuthoredTotal - .5, AuthoredTotal);
    }
}
