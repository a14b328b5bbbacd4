using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace FilesLock.Licensing;

/// <summary>Where the licence and the time marks live on this machine.</summary>
/// <remarks>
/// The licence is an envelope around a signature you cannot forge; the remaining weak point is stopping the clock going backwards. Two independent places, per-user: HKCU and a folder the user owns.
/// </remarks>
public sealed class LicenseStore
{
    private const string RegistryPath = @"Software\FilesLock";
    private const string HighWaterValue = "LastSeenUtc";
    private const string ServerSeenValue = "ServerSeenUtc";

    private readonly string _folder;
    private readonly bool _useRegistry;

    public LicenseStore(string? root = null, bool useRegistry = true)
    {
        // The default is the roaming per-user folder, so both marks and the licence follow the
        // same user.
        _folder = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FilesLock");
        _useRegistry = useRegistry;
    }

    private string Folder => _folder;
    private string LicensePath => Path.Combine(Folder, "license.json");
    private string MarkPath => Path.Combine(Folder, "seen.dat");
    private string ServerMarkPath => Path.Combine(Folder, "server-seen.dat");

    #region The licence document (roaming)

    /// <summary>The licence document, or null when this machine has none.</summary>
    public SignedDocument? Load()
    {
        try
        {
            // A missing, unreadable or malformed file all give null, and the session then runs on
            // the free plan.
            return File.Exists(LicensePath)
                ? JsonSerializer.Deserialize<SignedDocument>(File.ReadAllText(LicensePath), SignedDocument.JsonOptions)
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Saves the signed licence document (after verification).</summary>
    public void Save(SignedDocument licence)
    {
        // Unlike Load and Clear, errors here are not caught and reach the caller.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(licence, SignedDocument.JsonOptions));
    }

    /// <summary>Removes any stored licence.</summary>
    public void Clear()
    {
        // A file that cannot be deleted stays in place. The next Load may still find it.
        try
        {
            if (File.Exists(LicensePath))
            {
                File.Delete(LicensePath);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    #endregion

    #region The time marks (local)

    /// <summary>The furthest time this machine has been seen at, or null. Registry and file, newer wins.</summary>
    public DateTimeOffset? HighWaterMark()
    {
        // Reading both places means deleting one mark cannot roll the clock floor back while the
        // other remains.
        DateTimeOffset? a = ReadStamp(MarkPath);
        DateTimeOffset? b = ReadStampRegistry(HighWaterValue);
        if (!a.HasValue)
        {
            return b;
        }
        if (!b.HasValue)
        {
            return a;
        }
        // When the two marks disagree the later one wins. Equal values return the registry copy.
        return a.Value > b.Value ? a : b;
    }

    /// <summary>Records the time seen now, if later than anything recorded before.</summary>
    public void ObserveTime(DateTimeOffset now)
    {
        DateTimeOffset? current = HighWaterMark();
        if (current.HasValue)
        {
            DateTimeOffset c = current.GetValueOrDefault();
            // The mark only moves forward. A clock set back never lowers it.
            if (now <= c)
            {
                return;
            }
        }
        WriteStamp(MarkPath, HighWaterValue, now);
    }

    /// <summary>The newest server time this machine has ever learned. Null until the first successful check-in.</summary>
    public DateTimeOffset? ServerSeen()
    {
        DateTimeOffset? a = ReadStamp(ServerMarkPath);
        DateTimeOffset? b = ReadStampRegistry(ServerSeenValue);
        if (!a.HasValue)
        {
            return b;
        }
        if (!b.HasValue)
        {
            return a;
        }
        return a.Value > b.Value ? a : b;
    }

    /// <summary>Witness a server-signed time (a status response) without treating it directly as now.</summary>
    /// <remarks>
    /// The store can only hold a server time already signed and verified by the caller.
    /// </remarks>
    public void ObserveServerTime(DateTimeOffset serverTime)
    {
        // This write is not compared with the stored value, unlike ObserveTime.
        WriteStamp(ServerMarkPath, ServerSeenValue, serverTime);
        // A server time ahead of the local clock also raises the local high-water mark.
        ObserveTime(serverTime);
    }

    /// <summary>Writes a round-trip UTC time stamp in both places. Best effort; IO and security errors are ignored.</summary>
    /// <remarks>
    /// A failed write degrades the design to the single remaining mark, never to unlocking.
    /// </remarks>
    private void WriteStamp(string file, string registryValue, DateTimeOffset value)
    {
        // The round-trip "O" form of a UTC value carries a +00:00 offset, so it parses back to the
        // same instant.
        string stamp = value.ToUniversalTime().ToString("O");
        try
        {
            Directory.CreateDirectory(Folder);
            // The file and the registry are written in separate try blocks, so a failure in one
            // still leaves the other written.
            File.WriteAllText(file, stamp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // With the registry off, only the file mark exists, and it is the only mark read back.
        if (!_useRegistry)
        {
            return;
        }
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // If the key cannot be opened the value is skipped, the same as a write error.
            key?.SetValue(registryValue, stamp);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }

    /// <summary>Reads a round-trip UTC time stamp from a file, or null.</summary>
    private static DateTimeOffset? ReadStamp(string file)
    {
        try
        {
            // Unparseable content counts as no mark, not as an error.
            return File.Exists(file) && DateTimeOffset.TryParse(File.ReadAllText(file), out DateTimeOffset v) ? v : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Reads a round-trip UTC time stamp from the registry, or null.</summary>
    private DateTimeOffset? ReadStampRegistry(string registryValue)
    {
        if (!_useRegistry)
        {
            return null;
        }
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // A non-string value or text that does not parse reads as no mark.
            return key?.GetValue(registryValue) is string s && DateTimeOffset.TryParse(s, out DateTimeOffset v) ? v : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    #endregion
}
