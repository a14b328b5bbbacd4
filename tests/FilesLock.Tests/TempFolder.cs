namespace FilesLock.Tests;

/// <summary>A temporary folder for each test, removed after it, with the files a test writes into it.</summary>
public abstract class TempFolder : IDisposable
{
    protected const string Pw = "correct horse battery";
    protected readonly string _dir = Directory.CreateTempSubdirectory("flock-").FullName;

    public virtual void Dispose() => Directory.Delete(_dir, recursive: true);

    protected string Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }
}
