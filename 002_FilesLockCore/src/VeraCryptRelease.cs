namespace FilesLock.Core;

/// <summary>
/// A VeraCrypt release: its version, installer file name, download address, SHA-256 and
/// whether it installs silently.
/// </summary>
public sealed record VeraCryptRelease(
    string Version,
    string FileName,
    string Url,
    string Sha256,
    bool Silent);
