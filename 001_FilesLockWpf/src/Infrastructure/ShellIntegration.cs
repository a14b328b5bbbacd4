using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FilesLock.Wpf.Infrastructure;

public static class ShellIntegration
{
    /// <summary>
    /// The same verb name is used under files, folders, folder backgrounds and drives. IsInstalled
    /// inspects only the files entry.
    /// </summary>
    private const string VerbId = "FilesLock.Lock";

    private const string OpenVerbId = "FilesLock.OpenTemporarily";
    private const string ExtractVerbId = "FilesLock.UnlockPermanently";

    // The container's own file-type registration.
    private const string ProgId = "FilesLock.Container";
    private const string ClassesRoot = @"Software\Classes";
    private const string Extension = ".flock";

    private const string AppRegistration =
        @"Software\Classes\Applications\FilesLock.exe";

    private const string Capabilities = @"Software\RalneTec\FilesLock\Capabilities";
    private const string RegisteredApplications = @"Software\RegisteredApplications";
    private const string CapabilityName = "Files Lock";

    private const string FileExts =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.flock";

    // Shell strings follow the Windows display language, because Explorer
    // renders its menus in that language.
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    // Looks up a string in the Windows display language.
    private static string Outside(string key) => Loc.TIn(WindowsLanguage(), key);

    /// <summary>"ar" or "en" from the OS UI Language.</summary>
    public static string WindowsLanguage() =>
        (GetUserDefaultUILanguage() & 0x3FF) == 0x01 ? "ar" : "en";

    // The container's own icon, sitting in the exe's folder. Falls back to
    // the exe when the icon file is missing.
    private static string FileTypeIcon(string exe)
    {
        // GetDirectoryName returns null for a root path, and then the executable's own icon is
        // used.
        var dir = System.IO.Path.GetDirectoryName(exe);
        if (dir is null)
            return exe;

        var icon = System.IO.Path.Combine(dir, "files-lock-filetype.ico");
        return System.IO.File.Exists(icon) ? icon : exe;
    }

    /// <summary>
    /// The process path is tried first, then the main module's file name. If neither is known, this
    /// throws.
    /// </summary>
    private static string ExecutablePath =>
        Environment.ProcessPath
        ?? Process.GetCurrentProcess().MainModule?.FileName
        ?? throw new InvalidOperationException(
            "Cannot determine where this program is running from.");

    // Whether our "Lock" entry is registered and points at this executable.
    public static bool IsInstalled()
    {
        // InvalidOperationException is caught here because ExecutablePath throws it when the
        // process path is unknown. IsRegisteredAtAll never reads that path, so it does not catch
        // it.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Classes\*\shell\{VerbId}\command");

            if (key?.GetValue(null) is not string cmd)
                return false;

            // Must point at this exact executable — a stale entry left by a
            // previous install location does not count.
            return cmd.Contains(ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                      or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            return false;
        }
    }

    // Whether any command is registered under our entry, including one left
    // behind by a previous install location.
    public static bool IsRegisteredAtAll()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                $@"Software\Classes\*\shell\{VerbId}\command");

            var cmd = key?.GetValue(null) as string;
            // An empty default value counts as not registered.
            return cmd is not null && cmd.Length > 0;
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                      or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Writes the registration and returns the diagnosis taken right after.
    public static ShellDiagnosis Install()
    {
        var exe = ExecutablePath;

        // Classic context menu (File Explorer's "more options" on Windows 11).
        // Registered under HKCU so no UAC prompt is needed and the entries are
        // per-user, exactly like the default-app registration below.
        RegisterVerb($@"Software\Classes\*\shell\{VerbId}",
            Outside("shell.lockFile"), exe, "--lock", "%1", "NOT System.FileName:\"*.flock\"");

        // Folders, the empty background of a folder view, and drives.
        RegisterVerb($@"Software\Classes\Directory\shell\{VerbId}",
            Outside("shell.lockFolder"), exe, "--lock");
        // A folder background has no selected item for %1, so %V supplies the folder being viewed.
        RegisterVerb($@"Software\Classes\Directory\Background\shell\{VerbId}",
            Outside("shell.lockThisFolder"), exe, "--lock", "%V");
        RegisterVerb($@"Software\Classes\Drive\shell\{VerbId}",
            Outside("shell.lockDrive"), exe, "--lock");

        // Default-app integration, HKCU.
        using (var progIdKey = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{Extension}"))
            progIdKey.SetValue(null, ProgId);

        // Only the value's name matters here. It is written with no type and no data.
        using (var openWith = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{Extension}\OpenWithProgids"))
            openWith.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

        using (var app = Registry.CurrentUser.CreateSubKey(AppRegistration))
        {
            app.SetValue("FriendlyAppName", Outside("shell.appName"));

            using (var open = app.CreateSubKey(@"shell\open\command"))
                open.SetValue(null, $"\"{exe}\" --unlock \"%1\"");

            using var supported = app.CreateSubKey("SupportedTypes");
            // The value name lists the extension, and its data is left empty.
            supported.SetValue(Extension, "");
        }

        // Capabilities registration, which Settings ▸ Default apps lists.
        using (var capabilities = Registry.CurrentUser.CreateSubKey(Capabilities))
        {
            capabilities.SetValue("ApplicationName", Outside("shell.appName"));
            capabilities.SetValue("ApplicationDescription", Outside("shell.appDescription"));
            // ",0" selects the first icon resource in the executable.
            capabilities.SetValue("ApplicationIcon", $"{exe},0");

            using (var associations = capabilities.CreateSubKey("FileAssociations"))
                associations.SetValue(Extension, ProgId);
        }

        using (var registered = Registry.CurrentUser.CreateSubKey(RegisteredApplications))
            registered.SetValue(CapabilityName, Capabilities);

        // The container's own type, with its icon and the default open
        // command for a plain double-click.
        using (var containerType = Registry.CurrentUser.CreateSubKey($@"{ClassesRoot}\{ProgId}"))
        {
            containerType.SetValue(null, Outside("shell.containerType"));

            using (var icon = containerType.CreateSubKey("DefaultIcon"))
                icon.SetValue(null, $"\"{FileTypeIcon(exe)}\",0");

            using (var cmd = containerType.CreateSubKey(@"shell\open\command"))
                cmd.SetValue(null, $"\"{exe}\" --unlock \"%1\"");
        }

        // Classic context-menu verbs for the container.
        RegisterVerb($@"{ClassesRoot}\{ProgId}\shell\{OpenVerbId}",
            Outside("shell.openTemporarily"), exe, "--unlock");
        RegisterVerb($@"{ClassesRoot}\{ProgId}\shell\{ExtractVerbId}",
            Outside("shell.unlockPermanently"), exe, "--extract");

        // Sent once, after every key is written, so Explorer rereads the whole registration
        // together.
        NotifyExplorer();

        // The diagnosis reads the user's recorded choice, so a fresh install can still come back
        // Overridden while another program holds that choice.
        return Diagnose();
    }

    public static void Uninstall()
    {
        Delete($@"Software\Classes\*\shell\{VerbId}");
        Delete($@"Software\Classes\Directory\shell\{VerbId}");
        Delete($@"Software\Classes\Directory\Background\shell\{VerbId}");
        Delete($@"Software\Classes\Drive\shell\{VerbId}");
        // Deleting the ProgId subtree also removes the open-temporarily and extract verbs
        // registered beneath it.
        Delete($@"{ClassesRoot}\{ProgId}");
        Delete(AppRegistration);
        Delete(@"Software\RalneTec\FilesLock");

        try
        {
            // Opened writable so the value can be removed. The key is null when it does not exist,
            // and then nothing is done.
            using var registered = Registry.CurrentUser.OpenSubKey(RegisteredApplications, writable: true);
            registered?.DeleteValue(CapabilityName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Best-effort; the dedicated Capabilities subtree is harmless on
            // its own without a RegisteredApplications pointer.
        }

        // Remove the extension key only while its default still points at us;
        // another application may have claimed it since.
        try
        {
            using var progIdKey = Registry.CurrentUser.OpenSubKey(ClassesRoot + @"\" + Extension, writable: true);
            // Only an exact, case-sensitive match with our ProgId removes the key. A missing key
            // or a non-string default leaves it in place.
            if (progIdKey?.GetValue(null) is string progId && progId == ProgId)
            {
                // Release the open handle before deleting the subtree that contains it. The
                // enclosing using disposes it a second time, which RegistryKey tolerates.
                progIdKey.Dispose();
                Delete($@"{ClassesRoot}\{Extension}");
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Leave it; the user can clean it up manually if needed.
        }

        NotifyExplorer();
    }

    /// <summary>
    /// Whether the registration is present and whether the user's recorded
    /// choice for the extension points at another program.
    /// </summary>
    public static ShellDiagnosis Diagnose()
    {
        // A missing or stale registration is reported first, so Overridden only ever describes an
        // installation that points at this executable.
        if (!IsInstalled()) return new(ShellState.NotRegistered, OverriddenBy: null);

        var progId = UserChosenProgId();
        // No recorded choice at all counts as working. A recorded choice is compared
        // case-insensitively, so differently cased copies of our own ProgId are not reported as a
        // takeover.
        if (progId is not null && !progId.Equals(ProgId, StringComparison.OrdinalIgnoreCase))
            return new(ShellState.Overridden, FriendlyName(progId));

        return new(ShellState.Working, OverriddenBy: null);
    }

    private static string? UserChosenProgId()
    {
        // UserChoiceLatest is checked before UserChoice, and the first non-empty ProgId found
        // wins. An unreadable key only skips to the next location.
        foreach (var suffix in new[] { "UserChoiceLatest", "UserChoice" })
        {
            try
            {
                using var choice = Registry.CurrentUser.OpenSubKey(FileExts + $@"\{suffix}");
                if (choice is null) continue;

                // The choice is stored either as a ProgId value or as a
                // nested ProgId\ProgId; check both shapes.
                if (choice.GetValue("ProgId") is string direct && direct.Length > 0)
                    return direct;

                using var nested = choice.OpenSubKey("ProgId");
                if (nested?.GetValue("ProgId") is string mirrored && mirrored.Length > 0)
                    return mirrored;
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { /* try the other path */ }
        }
        return null;
    }

    private static string FriendlyName(string progId)
    {
        try
        {
            using var classKey = Registry.ClassesRoot.OpenSubKey(progId);
            if (classKey?.GetValue(null) is string text && text.Length > 0)
                return text;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { /* fall through */ }

        // A ProgId beginning with "AppX" gets a generic label instead of the raw identifier when
        // the class has no readable display name.
        return progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase)
            ? Loc.T("shell.someWindowsApp")
            : progId;
    }

    /// <summary>Opens the Settings page for our registered application (the standard entry point).</summary>
    public static void OpenOurPageInSettings() =>
        Launch("ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(CapabilityName));

    /// <summary>Generic default-apps entry point (fallback if the per-app deeplink is unavailable).</summary>
    public static void OpenDefaultAppsSettings() => Launch("ms-settings:defaultapps");

    private static void Launch(string uri)
    {
        // A ms-settings: URI only opens through the shell, which needs UseShellExecute.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        { /* no UI to report into; the user can open Settings ▸ Default apps ▸ Files Lock manually */ }
    }

    // Per-user context-menu verb, shown with the executable's own icon.
    private static void RegisterVerb(
        string path,
        string label,
        string exe,
        string switchName,
        string argument = "%1",
        string? appliesTo = null)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path);
        key.SetValue(null, label);
        key.SetValue("Icon", $"\"{exe}\",0");
        // Only the all-files entry passes a condition. It keeps "Lock" off files that already end
        // in .flock.
        if (appliesTo is not null)
            key.SetValue("AppliesTo", appliesTo);

        using var cmd = key.CreateSubKey("command");
        // Both the executable and the argument are quoted so paths with spaces stay one argument,
        // for example "C:\Apps\FilesLock.exe" --lock "%1".
        cmd.SetValue(null, $"\"{exe}\" {switchName} \"{argument}\"");
    }

    private static void Delete(string path)
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(path, throwOnMissingSubKey: false); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup; a locked subtree is only cosmetic leftovers.
        }
    }

    // SHCNE_ASSOCCHANGED, SHCNF_IDLIST — without this, Explorer keeps its
    // cached menu until it is left alone for a while or restarted.
    private static void NotifyExplorer() => SHChangeNotify(0x08000000, 0x1000, nint.Zero, nint.Zero);

    public enum ShellState
    {
        Working,        // our entry points at this exe and no other program holds the user's choice
        NotRegistered,  // our command is missing or points at another exe
        Overridden,     // the user's choice for the extension points at another program
    }

    public sealed record ShellDiagnosis(ShellState Status, string? OverriddenBy)
    {
        public bool IsWorking => Status == ShellState.Working;
    }
}
