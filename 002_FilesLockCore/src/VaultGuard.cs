using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace FilesLock.Core;

/// <summary>The choices one vault has made: where it opens, whether adding is blocked, and its identity.</summary>
public sealed record VaultOptions(OpenPlace Place, bool BlockAdding, string Id)
{
    /// <summary>The defaults a vault gets when none were chosen.</summary>
    public static VaultOptions Default => new(OpenPlace.OnDrive, false, NewId());

    internal static string NewId() => Guid.NewGuid().ToString("N");
}

/// <summary>Turns Windows write protection on and off around the time it is genuinely needed.</summary>
/// <remarks>
/// Only applied on NTFS drives, where the permissions can be set and taken off again.
/// </remarks>
public static class VaultGuard
{
    const string OptionsFile = "options";
    const string ReadOnlyRules = "D:PAI(D;OICI;0x10156;;;BA)(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1600a9;;;WD)";
    const string OpenRules = "D:PAI(A;OICI;FA;;;WD)";
    const int SeFileObject = 1;
    const uint DaclSecurityInformation = 4;
    const uint ProtectedDaclSecurityInformation = 0x8000_0000;

    /// <summary>What this vault has chosen.</summary>
    /// <remarks>
    /// Unreadable is the careless default rather than an error: the options sit beside the data they
    /// describe, and a half-applied choice must not make the vault unopenable.
    /// </remarks>
    public static VaultOptions ReadOptions(string root)
    {
        var file = Path.Combine(FolderVault.MetaPath(root), OptionsFile);
        try
        {
            // With no file, the id is left empty so WriteOptions and IdOf can tell that none was
            // ever assigned.
            if (!File.Exists(file)) return VaultOptions.Default with { Id = "" };
            var place = OpenPlace.OnDrive;
            var block = false;
            var id = "";
            foreach (var line in File.ReadAllLines(file))
            {
                var separator = line.IndexOf('=');
                // Lines with no '=' or an empty key are skipped; unknown keys, mac among them, are
                // ignored, and a repeated key keeps its last value.
                if (separator <= 0) continue;
                var value = line[(separator + 1)..].Trim();
                switch (line[..separator].Trim())
                {
                    // Any value other than "computer", misspellings included, reads as OnDrive.
                    case "open-on": place = value == "computer" ? OpenPlace.OnComputer : OpenPlace.OnDrive; break;
                    // Only exactly "1" blocks adding.
                    case "block-adding": block = value == "1"; break;
                    case "id": id = value; break;
                }
            }
            return new VaultOptions(place, block, id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return VaultOptions.Default with { Id = "" }; }
    }

    /// <summary>
    /// Records what this vault should do from now on, signed with a key derived from its secret,
    /// and puts protection on or takes it off to match.
    /// </summary>
    public static void WriteOptions(string root, VaultOptions options, string secret)
    {
        var current = ReadOptions(root);
        // The id passed in wins, else the one on disk, else a new one, so rewriting options never
        // drops an identity the vault already has.
        var id = options.Id.Length > 0 ? options.Id : current.Id.Length > 0 ? current.Id : VaultOptions.NewId();
        var signed = options with { Id = id };
        // The key is zeroed as soon as the mark is made, whether or not that succeeds.
        var key = FileLocker.VaultOptionsKey(FolderVault.ContainerPath(root), secret);
        string mac;
        // The mark covers the id as finally chosen, so the signed values and the written lines
        // agree.
        try { mac = Convert.ToBase64String(Mac(key, signed)); }
        finally { CryptographicOperations.ZeroMemory(key); }

        WithWriteAccess(root, () => File.WriteAllLines(
            Path.Combine(FolderVault.MetaPath(root), OptionsFile),
            new[] { "open-on=" + PlaceText(signed.Place), "block-adding=" + (signed.BlockAdding ? "1" : "0"), "id=" + id, "mac=" + mac }));

        // WithWriteAccess restores protection according to the options as they were before the
        // write, so the new choice is applied here: turning blocking on protects now unless the
        // vault is open, and turning it off lifts the protection the write just put back.
        if (options.BlockAdding && !FolderVault.IsOpen(root)) Protect(root);
        else if (!options.BlockAdding && current.BlockAdding) Unprotect(root);
    }

    static string PlaceText(OpenPlace place) => place == OpenPlace.OnComputer ? "computer" : "drive";

    /// <summary>
    /// Marks are checked by rebuilding this exact text from parsed values, so any change to its
    /// spelling or order makes every stored mark read as Tampered.
    /// </summary>
    static byte[] Mac(byte[] key, VaultOptions options)
        => HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes(
            "flock-options-v1\nopen-on=" + PlaceText(options.Place)
            + "\nblock-adding=" + (options.BlockAdding ? "1" : "0") + "\nid=" + options.Id + "\n"));

    /// <summary>The mark the options were last sealed with, or none if nothing there could be one.</summary>
    static byte[]? StoredMac(string root)
    {
        try
        {
            var file = Path.Combine(FolderVault.MetaPath(root), OptionsFile);
            if (!File.Exists(file)) return null;
            // Only the first mac= line counts.
            var line = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith("mac=", StringComparison.Ordinal));
            // A value that is not valid base64 counts as no mark, so it reads as Unsigned rather
            // than Tampered.
            return line == null ? null : Convert.FromBase64String(line[4..].Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException) { return null; }
    }

    /// <summary>Whether the options carry a mark at all.</summary>
    public static bool IsSigned(string root) => StoredMac(root) != null;

    /// <summary>Whether what is written is what the person chose, from this computer or another.</summary>
    /// <remarks>
    /// The password has to be in hand, so someone with write access to the drive cannot rewrite the
    /// options to make the unlocked copy come from somewhere else.
    /// </remarks>
    public static OptionsTrust CheckOptions(string root, string secret)
    {
        var stored = StoredMac(root);
        if (stored == null) return OptionsTrust.Unsigned;
        var key = FileLocker.VaultOptionsKey(FolderVault.ContainerPath(root), secret);
        try
        {
            // Recomputed from the values as parsed, so line order, spacing and unknown lines in
            // the file do not affect it; the comparison takes the same time whatever bytes differ.
            return CryptographicOperations.FixedTimeEquals(Mac(key, ReadOptions(root)), stored)
                ? OptionsTrust.Signed : OptionsTrust.Tampered;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Where the unlocked copy of this vault belongs — chosen by the vault, not by whatever this copy of the program feels like.</summary>
    /// <remarks>
    /// A vault set to open on a drive that needs confirming opens on the computer instead while its
    /// options have never been signed.
    /// </remarks>
    public static OpenPlace EffectivePlace(string root)
    {
        var place = ReadOptions(root).Place;
        // Only ever turns OnDrive into OnComputer; a vault with a mark, or one that needs no
        // confirming, keeps its choice.
        return place == OpenPlace.OnDrive && MustConfirmDriveOpen(root) && !IsSigned(root) ? OpenPlace.OnComputer : place;
    }

    /// <summary>Whether opening this vault on its drive must be confirmed first.</summary>
    /// <remarks>
    /// True for a vault at a drive's root or on a removable drive, and whenever the drive cannot be told.
    /// </remarks>
    public static bool MustConfirmDriveOpen(string root)
    {
        try
        {
            var full = Path.GetFullPath(root);
            // Any failure to tell the drive falls to the catch below and counts as needing
            // confirmation.
            return ArchiveFormat.IsDriveRoot(full) || new DriveInfo(full).DriveType == DriveType.Removable;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return true; }
    }

    /// <summary>This vault's identity, made the first time it is asked for on a vault of options made before it had one.</summary>
    public static string IdOf(string root)
    {
        var current = ReadOptions(root);
        if (current.Id.Length > 0) return current.Id;
        var assigned = current with { Id = VaultOptions.NewId() };
        // The file written here holds these three lines and no mac line.
        WithWriteAccess(root, () => File.WriteAllLines(
            Path.Combine(FolderVault.MetaPath(root), OptionsFile),
            new[] { "open-on=" + PlaceText(assigned.Place), "block-adding=" + (assigned.BlockAdding ? "1" : "0"), "id=" + assigned.Id }));
        return assigned.Id;
    }

    const string GenerationFile = "generation";

    /// <summary>How many generations this vault has been given in its lifetime, or 0 when none can be read.</summary>
    public static long Generation(string root)
    {
        try
        {
            var file = Path.Combine(FolderVault.MetaPath(root), GenerationFile);
            // A missing or non-numeric file reads as 0 here, where NextGeneration refuses the
            // non-numeric case.
            return File.Exists(file) && long.TryParse(File.ReadAllText(file).Trim(), out var value) ? value : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Advances the vault's generation counter and returns the new value.</summary>
    /// <remarks>
    /// A counter rather than a clock: a clock works differently on every computer, and two
    /// changes a second apart on machines set differently cannot be put in order by it.
    /// </remarks>
    internal static long NextGeneration(string root)
    {
        var file = Path.Combine(FolderVault.MetaPath(root), GenerationFile);
        long current = 0;
        // A missing file starts the count at 0, so the first call returns 1.
        if (File.Exists(file) && !long.TryParse(File.ReadAllText(file).Trim(), out current))
            // Unreadable must not become "start from 0".
            throw new FilesLockException("The vault's state could not be read, so it was not changed.");
        var next = current + 1;
        File.WriteAllText(file, next.ToString());
        return next;
    }

    /// <summary>Runs a change to the vault that needs write access to it, and puts protection back afterwards.</summary>
    /// <remarks>
    /// Every path that writes opens this way, so none can be forgotten. One writer at a time per
    /// vault, across every window.
    /// </remarks>
    public static void WithWriteAccess(string root, Action action)
    {
        // Taken before the options are read, so two windows cannot both see protection on and race
        // to lift and restore it.
        using var _ = OneWriter(root);
        // Decided once, from the options before the action runs, and used both to lift protection
        // and to put it back.
        var wasProtected = ReadOptions(root).BlockAdding && CanBlockAdding(root);
        try
        {
            if (wasProtected) Unprotect(root);
            action();
        }
        finally
        {
            if (wasProtected)
            {
                try
                {
                    // An open vault keeps its payload folder writable.
                    if (FolderVault.IsOpen(root)) ProtectAroundOpenPayload(root);
                    else Protect(root);
                }
                catch (FilesLockException) { }
            }
        }
    }

    /// <summary>One writer at a time for a vault.</summary>
    /// <remarks>
    /// A named mutex per vault path, waited on for up to ten minutes; one left abandoned by a killed
    /// writer is taken over.
    /// </remarks>
    static IDisposable OneWriter(string root)
    {
        // The full path is upper-cased before hashing, so spellings differing only in case share
        // one mutex; 24 hex characters of the hash are kept.
        var name = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant()))).Substring(0, 24);
        // "Local\" scopes the mutex to the current session, so only windows in this session wait
        // on each other.
        var mutex = new Mutex(false, @"Local\FilesLock.Vault." + name);
        // On timeout the mutex is disposed here because no Releaser will own it; an abandoned
        // mutex still passes ownership to this thread, so the writer goes ahead.
        try { if (!mutex.WaitOne(TimeSpan.FromMinutes(10))) { mutex.Dispose(); throw new FilesLockException("This vault is being locked or opened by another window. Try again when it has finished."); } }
        catch (AbandonedMutexException) { }
        return new Releaser(mutex);
    }

    sealed class Releaser(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            // ApplicationException means this thread does not own the mutex; it is disposed either
            // way.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Puts protection back on an open vault while leaving its payload folder writable.
    /// </summary>
    internal static void ProtectAroundOpenPayload(string root)
    {
        if (!ReadOptions(root).BlockAdding || !CanBlockAdding(root)) return;
        var folder = FolderVault.PayloadFolder(root);
        // Set both before and after the root's rules go on, so the payload folder ends with its
        // own rules whatever applying the root's did to it.
        if (Directory.Exists(folder)) AllowInside(folder);
        Apply(root, ReadOnlyRules);
        if (Directory.Exists(folder)) AllowInside(folder);
    }

    /// <summary>
    /// Whether this vault's permissions can be used at all.
    /// </summary>
    /// <remarks>
    /// Decided by the disk under the vault rather than by the idea of removable media: a portable
    /// container placed on an internal NTFS drive is exactly where this is wanted, and a USB stick
    /// formatted another way has nothing to change here at all.
    /// </remarks>
    public static bool CanBlockAdding(string root)
    {
        try
        {
            var drive = new DriveInfo(Path.GetFullPath(root));
            // A drive that is not ready counts as not yet.
            return drive.IsReady && string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Puts the read-only protection on. Only where this vault asked for it and the drive allows.</summary>
    public static void Protect(string root)
    {
        if (!ReadOptions(root).BlockAdding || !CanBlockAdding(root)) return;
        Apply(root, ReadOnlyRules);
    }

    /// <summary>
    /// Lifts the read-only protection wherever the drive supports it, whatever the vault chose.
    /// </summary>
    public static void Unprotect(string root)
    {
        // Ignores the vault's choice, so protection left on from an earlier choice can still be
        // lifted.
        if (!CanBlockAdding(root)) return;
        Apply(root, OpenRules);
    }

    /// <summary>Allows writing under a path while everything else here stays protected.</summary>
    /// <remarks>
    /// Used for the one exception: changes made to the files of an open vault are genuine and wanted.
    /// </remarks>
    public static void AllowInside(string payload)
    {
        if (!CanBlockAdding(payload)) return;
        Apply(payload, OpenRules);
    }

    static void Apply(string path, string sddl)
    {
        // Anywhere but Windows this is a no-op.
        if (!OperatingSystem.IsWindows()) return;
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out var descriptor, IntPtr.Zero))
            throw new FilesLockException("The drive's permissions could not be prepared.");
        // The DACL points into the descriptor, so the descriptor is freed only after
        // SetNamedSecurityInfoW has used it.
        try
        {
            if (!GetSecurityDescriptorDacl(descriptor, out _, out var dacl, out _))
                throw new FilesLockException("The drive's permissions could not be prepared.");
            // The protected flag keeps entries inherited from the parent out, so the rules given
            // are the whole DACL.
            const uint security = DaclSecurityInformation | ProtectedDaclSecurityInformation;
            // Returns a Win32 error code, 0 on success, rather than setting the last error.
            if (SetNamedSecurityInfoW(Path.GetFullPath(path), SeFileObject, security,
                                      IntPtr.Zero, IntPtr.Zero, dacl, IntPtr.Zero) != 0)
                throw new FilesLockException("The drive's permissions could not be changed. It may be read-only, or in use.");
        }
        finally { LocalFree(descriptor); }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(string sddl, uint revision, out IntPtr descriptor, IntPtr size);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetSecurityDescriptorDacl(IntPtr descriptor, [MarshalAs(UnmanagedType.Bool)] out bool present, out IntPtr dacl, [MarshalAs(UnmanagedType.Bool)] out bool defaulted);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    static extern uint SetNamedSecurityInfoW(string name, int type, uint info, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);

    [DllImport("kernel32.dll")]
    static extern IntPtr LocalFree(IntPtr memory);
}
