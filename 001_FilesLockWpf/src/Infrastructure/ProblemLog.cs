using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// The last problems the app met, kept for a problem report — with every file name and path
/// taken out before anything is written — and the flag that says the last run crashed.
/// </summary>
/// <remarks>Best effort: a log that cannot be written costs the report its lines, nothing else.</remarks>
public static partial class ProblemLog
{
    /// <summary>How many lines are kept; the oldest go first.</summary>
    private const int Keep = 30;

    private static readonly object Gate = new();
    private static Exception? _crash;

    private static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FilesLock");
    private static string LogPath => Path.Combine(Folder, "problems.log");
    private static string FlagPath => Path.Combine(Folder, "crashed.flag");

    /// <summary>Quoted names ('…', "…", “…”, «…») whole, then paths: any word holding a backslash.</summary>
    [GeneratedRegex("""(?<![\p{L}\p{N}])'[^'\r\n]+'(?![\p{L}\p{N}])|"[^"\r\n]*"|“[^”]*”|«[^»]*»|\S*\\\S*""")]
    private static partial Regex Personal();

    /// <summary>Remembers <paramref name="message"/>, stripped, with the time it happened.</summary>
    public static void Note(string message)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "  "
                   + Personal().Replace(message, "…").ReplaceLineEndings(" ");
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllLines(LogPath, Read().Append(line).TakeLast(Keep));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The lines kept, oldest first.</summary>
    public static IReadOnlyList<string> Recent()
    {
        lock (Gate) return Read();
    }

    private static IReadOnlyList<string> Read()
    {
        try { return File.Exists(LogPath) ? File.ReadAllLines(LogPath) : []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The app is going down on <paramref name="error"/>: note it and raise the flag the next
    /// start reads. The same exception, reported by a second handler, is noted once.</summary>
    public static void Crashed(Exception error)
    {
        if (ReferenceEquals(error, _crash)) return;
        _crash = error;
        Note(error.GetType().Name + ": " + error.Message);
        try { File.WriteAllText(FlagPath, ""); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether the last run crashed; the flag is lowered, so it is answered yes once.</summary>
    public static bool TakeCrashFlag()
    {
        try
        {
            if (!File.Exists(FlagPath)) return false;
            File.Delete(FlagPath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
