using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text;

namespace FilesLock.Core;

/// <summary>
/// Creates, mounts and releases encrypted containers by driving VeraCrypt, and wraps the key
/// each one needs in a FilesLock key file protected by a password and backup codes.
/// </summary>
public static class VeraCryptService
{
    /// <summary>The size in bytes of the random key file a volume is formatted with.</summary>
    public const int KeyfileSize = 512;

    /// <summary>The extension appended to a volume name to form its key file, e.g. <c>photos.hc.flockkey</c>.</summary>
    public const string KeyExtension = ".flockkey";

    /// <summary>The extension appended to a vault's own name to form its container, e.g. <c>projects.hc</c>.</summary>
    public const string VolumeExtension = ".hc";

    /// <summary>Locates VeraCrypt, wherever it was installed.</summary>
    public static VeraCryptInstallation? Find()
    {
        // The first path that exists wins, so the 64-bit Program Files copy is chosen over an x86
        // one when both are present.
        foreach (var path in CandidatePaths())
        {
            if (!File.Exists(path))
            {
                continue;
            }

            // Version stays null when it cannot be read, and the installation is still returned.
            string? version = null;
            try
            {
                version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A version we could not read is not a reason to pretend the install is missing.
            }
            return new VeraCryptInstallation(path, version);
        }

        return null;
    }

    /// <summary>Finds <c>VeraCrypt Format.exe</c>, which is the one that actually formats a volume.</summary>
    /// <returns>The path, or <see langword="null"/> if VeraCrypt is missing or lacks its wizard.</returns>
    public static string? FindWizard()
    {
        var installation = Find();
        if (installation is null)
        {
            return null;
        }

        var directory = Path.GetDirectoryName(installation.ExecutablePath);
        if (directory is null)
        {
            return null;
        }

        var wizard = Path.Combine(directory, "VeraCrypt Format.exe");
        return File.Exists(wizard) ? wizard : null;
    }

    /// <summary>
    /// Only yields where to look. Whether the file exists is checked by Find.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        // Both Program Files folders are checked, so a 32-bit install is found as well.
        foreach (var root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            // A special folder the system does not define comes back empty and is skipped, so no
            // relative path is ever produced.
            if (!string.IsNullOrEmpty(root))
            {
                yield return Path.Combine(root, "VeraCrypt", "VeraCrypt.exe");
            }
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetShortPathNameW(string longPath, StringBuilder shortPath, uint buffer);

    /// <summary>The short (8.3) form of <paramref name="path"/>, or the path itself if it has none or it cannot be obtained.</summary>
    internal static string ShortPath(string path)
    {
        try
        {
            // The buffer length reuses KeyfileSize, so it holds 512 characters. A short form that
            // needs more than that falls back to the long path.
            var builder = new StringBuilder(KeyfileSize);
            var written = GetShortPathNameW(path, builder, (uint)builder.Capacity);

            // GetShortPathNameW returns 0 on failure and the required size when the buffer is too
            // small. Only a result below the capacity means the string fit. A volume without 8.3
            // names gives back the long form, spaces included.
            return written > 0 && written < (uint)builder.Capacity
                ? builder.ToString()
                : path;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or System.Runtime.InteropServices.MarshalDirectiveException)
        {
            return path;
        }
    }

    /// <summary>VeraCrypt cannot handle a path that contains a blank, so such a path is shortened before it is given to anything.</summary>
    internal static bool HasSpace(string path) => path.Contains(' ');

    /// <summary>The exact argument list VeraCrypt's command line wanted for one operation.</summary>
    public static string[] BuildCreateArguments(string volumePath, long sizeBytes, string keyfilePath) =>
    [
        "/create", volumePath,
        "/size", sizeBytes.ToString(),
        "/encryption", "AES",
        "/hash", "sha512",
        "/filesystem", "NTFS",
        "/keyfile", keyfilePath,
        "/pim", "0",
        "/quick", "/silent", "/force",
    ];

    /// <summary>The arguments for mounting <paramref name="volumePath"/> at <paramref name="driveLetter"/>.</summary>
    public static string[] BuildMountArguments(string volumePath, char driveLetter, string keyfilePath, bool readOnly = false)
    {
        // The key comes only from the keyfile, so the password argument is passed empty.
        var list = new List<string>
        {
            "/volume", volumePath,
            "/letter", driveLetter.ToString(),
            "/password", "",
            "/keyfile", keyfilePath,
            "/pim", "0",
            "/quit", "/silent",
        };

        if (readOnly)
        {
            list.Add("/mountoption");
            list.Add("ro");
        }

        return [.. list];
    }

    /// <summary>The arguments for dismounting one drive, silently and in the foreground.</summary>
    public static string[] BuildDismountArguments(char driveLetter) =>
        ["/dismount", driveLetter.ToString(), "/quit", "/silent"];

    /// <summary>
    /// The <c>msiexec</c> arguments for installing a verified MSI unattended.
    /// 'ACCEPTLICENSE=YES' accepts the VeraCrypt licence on the user's behalf so no window stops
    /// the install; 'norestart' stops Windows rebooting under the user.
    /// </summary>
    public static string[] BuildInstallArguments(string msiPath) =>
        ["/i", msiPath, "/qn", "ACCEPTLICENSE=YES", "/norestart"];

    /// <summary>
    /// Runs a <i>verified</i> installer under elevation.
    /// </summary>
    /// <remarks>
    /// It will run as Administrator, so it runs only if <paramref name="check"/> accepted it.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public static void RunInstaller(InstallerCheck check, CancellationToken cancellationToken = default)
    {
        if (!check.Accepted)
        {
            throw new FilesLockException("This installer did not pass verification, so it will not be run.");
        }

        if (!File.Exists(check.Path))
        {
            throw new FileNotFoundException("The installer is no longer there.", check.Path);
        }

        // The extension alone decides whether msiexec or the file itself is launched.
        var isMsi = check.Path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);

        // Verb "runas" only takes effect with UseShellExecute set, which also rules out
        // redirecting the installer's output.
        var start = new ProcessStartInfo
        {
            FileName = isMsi ? "msiexec.exe" : check.Path,
            UseShellExecute = true,
            Verb = "runas",
        };

        // A non-MSI installer is started with no arguments at all.
        if (isMsi)
        {
            // 'msiexec' needs the file passed as its own argument, not as part of the command.
            foreach (var argument in BuildInstallArguments(check.Path))
            {
                start.ArgumentList.Add(argument);
            }
        }

        // A refused elevation is reported as an exception with code 1223: the user cancelled
        // the consent screen, so the install did not happen.
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new FilesLockException("The installer could not be started.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new FilesLockException("Administrator permission was declined, so nothing was installed.");
        }

        using (process)
        {
            // Cancelling stops the wait with an exception; nothing here ends the installer
            // process.
            process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();

            // 3010 is success with a request to restart, which is not a failure to install.
            if (process.ExitCode != 0 && process.ExitCode != 3010)
            {
                // 1602 is msiexec's own code for the user cancelling at a prompt.
                throw process.ExitCode == 1602
                    ? new FilesLockException("The installation was cancelled.")
                    : new FilesLockException($"The installer stopped with code {process.ExitCode}.");
            }
        }
    }

    /// <summary>
    /// Creates a new encrypted container and the key file that will open it.
    /// </summary>
    /// <param name="volumePath">Where the container is to be written. The key file is written next to it as <c>&lt;name&gt;.flockkey</c>.</param>
    /// <param name="sizeBytes">The size of the volume in bytes; at least 3 MB.</param>
    /// <param name="password">The password that protects the key file.</param>
    /// <param name="backupCodeCount">How many single-use backup codes to create.</param>
    /// <returns>The backup codes, shown once and never again.</returns>
    public static IReadOnlyList<string> CreateVault(
        string volumePath,
        long sizeBytes,
        string password,
        int backupCodeCount = FileLocker.DefaultBackupCodes,
        CancellationToken cancellationToken = default)
    {
        // Find is checked first so a missing install and a missing wizard give different messages.
        if (Find() is null)
        {
            throw new FilesLockException("VeraCrypt is not installed, so an encrypted drive cannot be created.");
        }

        var wizard = FindWizard()
            ?? throw new FilesLockException("VeraCrypt is installed but 'VeraCrypt Format.exe' is missing, and a vault cannot be created without it.");

        // 3 MB here is 3 × 1024 × 1024 = 3,145,728 bytes.
        if (sizeBytes < 3 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeBytes), "A volume must be at least 3 MB.");
        }

        if (File.Exists(volumePath))
        {
            throw new IOException($"'{volumePath}' already exists.");
        }

        // The keyfile the volume is formatted with is short-lived and lives in the temp folder
        // rather than beside the volume, and it is shredded whatever happens.
        var keyfilePath = TemporaryKeyfile();
        // The volume is formatted under a temporary name and only moved to volumePath after the
        // checks below. A failed create never leaves a partial container at the requested path.
        // The temp folder exists, so it is the part shortened; the volume file does not exist yet.
        var tempPath = Path.Combine(ShortPath(Path.GetTempPath()), "flock-vc-" + Guid.NewGuid().ToString("N") + VolumeExtension);

        // This check runs before the keyfile is written and before the try, so a refusal leaves
        // nothing to shred.
        if (HasSpace(tempPath))
        {
            // A temporary folder under a space in the user's name cannot be handed to VeraCrypt.
            throw new FilesLockException("This computer's temporary folder has a space in its path and cannot be shortened, which VeraCrypt cannot handle. Set TEMP to a path without spaces and try again.");
        }

        try
        {
            // 512 bytes from the cryptographic generator. This is the only copy of the volume key
            // until LockFile wraps it.
            File.WriteAllBytes(keyfilePath, System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyfileSize));

            // The keyfile path is shortened because the temp folder may sit under a space.
            Run(wizard, BuildCreateArguments(tempPath, sizeBytes, ShortPath(keyfilePath)), cancellationToken);

            if (!File.Exists(tempPath))
            {
                throw new FilesLockException("VeraCrypt finished without producing a volume.");
            }

            // For example, a request for 100 MB is rejected if the file is under 50 MB.
            if (new FileInfo(tempPath).Length < sizeBytes / 2)
            {
                throw new FilesLockException("VeraCrypt produced a volume far smaller than asked for, so it was not kept.");
            }

            // The target folder is created if needed. The full path of a file always has a parent
            // directory, hence the null-forgiving operator.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(volumePath))!);
            // File.Move across volumes copies and then deletes, so a move from the temp folder to
            // another drive takes time proportional to the size.
            File.Move(tempPath, volumePath, overwrite: true);

            // The key file IS the FilesLock key: the container itself carries no password of its own.
            try
            {
                return FileLocker.LockFile(keyfilePath, volumePath + KeyExtension, password,
                    backupCodeCount: backupCodeCount).BackupCodes;
            }
            catch
            {
                // Without its key the container can never be opened, so it does not stay at the
                // requested path.
                File.Delete(volumePath);
                throw;
            }
        }
        finally
        {
            // Shred runs whether formatting, the move or LockFile threw. A failed delete of the
            // temp volume is swallowed so it cannot replace the real exception or the returned
            // codes.
            SecureDelete.Shred(keyfilePath);
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException)
            {
                // Deliberately continuing: the failure is not surfaced, and no work already done is abandoned because of it.
            }
        }
    }

    /// <summary>Opens a container by handing VeraCrypt its key, without ever showing the key.</summary>
    /// <param name="volumePath">The container; its sibling <c>&lt;name&gt;.flockkey</c> must be present.</param>
    /// <param name="driveLetter">The drive the container appears under.</param>
    /// <param name="secret">The password or backup code that unlocks the key file.</param>
    public static void Mount(string volumePath, char driveLetter, string secret, CancellationToken cancellationToken = default)
    {
        // Both the install and the key file are checked before any key material is written to
        // disk.
        var installation = Find() ?? throw new FilesLockException("VeraCrypt is not installed.");
        var lockPath = volumePath + KeyExtension;

        if (!File.Exists(lockPath))
        {
            throw new FilesLockException($"The key for this volume is missing. Without '{Path.GetFileName(lockPath)}' it cannot be opened.");
        }

        var keyfilePath = TemporaryKeyfile();

        try
        {
            // From here the decrypted key exists on disk. The finally shreds it on every path,
            // including the space refusal just below.
            FileLocker.UnlockFile(lockPath, keyfilePath, secret, consumeBackupCode: false);

            // The volume path is shortened only after the key has been unlocked, so a path problem
            // still costs the unlock work but never the backup code.
            var shortPath = ShortPath(volumePath);

            if (HasSpace(shortPath))
            {
                // Refuse up front with a message aimed at the user rather than whatever VeraCrypt prints.
                throw new FilesLockException($"VeraCrypt cannot open a vault whose path contains a space: '{volumePath}'. Move it to a folder without spaces in its name, then open it again.");
            }

            // The keyfile path is shortened separately, since the temp folder may contain a space
            // even when the volume path does not.
            Run(installation.ExecutablePath, BuildMountArguments(shortPath, driveLetter, ShortPath(keyfilePath)), cancellationToken);

            // The code is only spent once the drive is actually there, so a failed mount costs
            // nothing and the same code still works the second time round.
            if (!Directory.Exists(driveLetter + ":\\"))
            {
                throw new FilesLockException("VeraCrypt reported success but no drive appeared.");
            }

            FileLocker.SpendBackupCode(lockPath, secret);
        }
        finally
        {
            SecureDelete.Shred(keyfilePath);
        }
    }

    /// <summary>Releases a container before its drive is removed; leaving one mounted at removal is what turns an unplugged disk into a corrupted file system.</summary>
    public static void Dismount(char driveLetter, CancellationToken cancellationToken = default)
    {
        var installation = Find() ?? throw new FilesLockException("VeraCrypt is not installed.");
        Run(installation.ExecutablePath, BuildDismountArguments(driveLetter), cancellationToken);
    }

    /// <summary>The letters not already taken by a drive the user can see.</summary>
    public static IReadOnlyList<char> FreeDriveLetters()
    {
        // DriveInfo names look like "C:\", so the first character is the letter. The result only
        // ever ranges over E..Z, which is 'Z' − 'E' + 1 = 22 letters.
        var taken = DriveInfo.GetDrives()
            .Select(d => char.ToUpperInvariant(d.Name[0]))
            .ToHashSet();

        // D: is left alone because many machines still map it by default.
        return Enumerable.Range('E', 'Z' - 'E' + 1)
            .Select(c => (char)c)
            .Where(c => !taken.Contains(c))
            .ToList();
    }

    /// <summary>
    /// The reason a drive must never be offered for locking, or <see langword="null"/> if it may be.
    /// </summary>
    /// <remarks>
    /// Both paths are normalized with <see cref="Path.GetFullPath(string)"/> and compared
    /// ignoring case, so <c>"C:\"</c> and <c>"c:\"</c> are the same drive.
    /// </remarks>
    public static string? IsRefusedForLocking(string root)
    {
        try
        {
            // Roots are expected in the "E:\" form that DriveInfo.Name gives. A bare "E:" resolves
            // to that drive's current directory and would not equal a root.
            var path = Path.GetFullPath(root);

            // A system drive is refused by what it is, never by how large it happens to be.
            var windows = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (windows is not null && string.Equals(path, windows, StringComparison.OrdinalIgnoreCase))
            {
                return "drive.refuseSystem";
            }

            // The drive this program runs from is refused as well.
            var own = Path.GetPathRoot(Environment.ProcessPath);
            // ProcessPath can be null, and GetPathRoot of null is null, so this check is then
            // skipped.
            if (own is not null && string.Equals(path, own, StringComparison.OrdinalIgnoreCase))
            {
                return "drive.refuseOurs";
            }

            // A drive carrying a page, swap or hibernation file or an installed system at its
            // top level is in use by Windows.
            foreach (var name in new[] { "pagefile.sys", "swapfile.sys", "hiberfil.sys", "Windows", "Program Files", "Program Files (x86)" })
            {
                // The list mixes files and folders, so each name is tested both ways.
                if (File.Exists(Path.Combine(path, name)) || Directory.Exists(Path.Combine(path, name)))
                {
                    return "drive.refuseInUse";
                }
            }

            // Null means the drive may be offered.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unanswerable question is not a license to proceed.
            return "drive.refuseUnknown";
        }
    }

    /// <summary>
    /// The drives a user could plausibly want to protect: ready removable drives, and fixed
    /// drives when <paramref name="includeFixed"/> is set.
    /// </summary>
    /// <remarks>
    /// Any drive <see cref="IsRefusedForLocking"/> refuses is left out rather than offered and
    /// rejected afterwards.
    /// </remarks>
    public static IReadOnlyList<DriveCandidate> ExternalDrives(bool includeFixed = false)
    {
        var drives = new List<DriveCandidate>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive that is not ready throws when its label or sizes are read, so it is dropped
            // first.
            if (!drive.IsReady)
            {
                continue;
            }

            // Network, optical and RAM drives are never offered.
            if (drive.DriveType is not (DriveType.Removable or DriveType.Fixed))
            {
                continue;
            }

            if (drive.DriveType == DriveType.Fixed && !includeFixed)
            {
                continue;
            }

            // Refusal is checked before any size or label is read, so a refused drive costs no
            // further I/O.
            if (IsRefusedForLocking(drive.Name) is not null)
            {
                continue;
            }

            string? label = null;
            try
            {
                label = drive.VolumeLabel;
            }
            catch (IOException)
            {
                // A label we could not read is not a reason to pretend the drive is absent.
            }

            // Letters are stored upper-case to match FreeDriveLetters.
            drives.Add(new DriveCandidate(
                char.ToUpperInvariant(drive.Name[0]),
                string.IsNullOrWhiteSpace(label) ? null : label,
                drive.DriveFormat,
                drive.TotalSize,
                drive.TotalFreeSpace,
                drive.DriveType == DriveType.Removable));
        }

        return drives;
    }


    /// <summary>
    /// A fresh GUID per call keeps concurrent creates and mounts from sharing a keyfile.
    /// </summary>
    private static string TemporaryKeyfile() =>
        Path.Combine(Path.GetTempPath(), $"flock-{Guid.NewGuid():N}.key");

    /// <summary>Runs VeraCrypt without a window and reports its own error output on failure.</summary>
    /// <remarks>
    /// The error pipe is drained before waiting for exit, or a full pipe blocks the child.
    /// </remarks>
    private static void Run(string executable, string[] arguments, CancellationToken cancellationToken)
    {
        // Redirecting standard error requires UseShellExecute to be false.
        var start = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        };

        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start) ?? throw new FilesLockException("VeraCrypt could not be started.");

        // Only standard error is redirected, so reading it to the end cannot stall on an unread
        // standard output. Cancellation takes effect only after VeraCrypt closes the error pipe.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExitAsync(cancellationToken).GetAwaiter().GetResult();

        if (process.ExitCode != 0)
        {
            // The hint is added when any argument contained a space, even if the error had another
            // cause.
            var hint = arguments.Any(a => a.Contains(' '))
                ? " VeraCrypt cannot read a path with a space in it; the path given had one."
                : "";

            // TrimEnd drops the trailing blank left when VeraCrypt wrote nothing to standard
            // error.
            throw new FilesLockException($"VeraCrypt reported an error (code {process.ExitCode}).{hint} {error}".TrimEnd());
        }
    }
}
