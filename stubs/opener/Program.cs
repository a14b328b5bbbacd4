// Stand-in for the opener program (Unlock.exe), a separate program not in this repository: a console
// opener that does its work through FilesLock.Core's own calls.
using FilesLock.Core;

namespace FilesLock.Opener;

/// <summary>
/// Run from a self-opening file, it unlocks the payload beside itself; started with
/// <c>--vault &lt;root&gt;</c>, or from inside a vault, it opens that vault with its password and
/// locks it back when the person is done.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        var self = Environment.ProcessPath!;
        var at = Array.FindIndex(args, a => a.Equals("--vault", StringComparison.OrdinalIgnoreCase));
        var root = at >= 0 && at + 1 < args.Length ? args[at + 1]
            // A vault's own opener, started with no arguments, opens the vault it sits in.
            : FolderVault.IsVault(Path.GetDirectoryName(self)!) ? Path.GetDirectoryName(self)! : null;
        try
        {
            if (root is not null) return OpenVault(root, self);
            if (SelfExtracting.FindPayload(self) is not null) return UnlockSelf(self);
            Console.Error.WriteLine("Nothing to open: start this from a self-opening file, or with --vault <folder>.");
            return 2;
        }
        catch (Exception ex) when (ex is FilesLockException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>The payload out beside the self-opening file, under the name it was locked with.</summary>
    static int UnlockSelf(string self)
    {
        var secret = Ask($"Password or backup code for {Path.GetFileName(self)}: ");
        // A running program's own file cannot be rewritten, so a backup code is not spent from it.
        var result = FileLocker.UnlockFile(self, null, secret, overwrite: false, consumeBackupCode: false);
        Console.WriteLine($"Unlocked: {result.OutputPath}");
        return 0;
    }

    /// <summary>A store's files out to its workspace, or a whole vault out on its drive; locked back on Enter.</summary>
    static int OpenVault(string root, string self)
    {
        if (!FolderVault.IsVault(root)) throw new FilesLockException("That folder is not a Files Lock vault.");
        var secret = Ask($"Password or backup code for {FolderVault.NameFor(root)}: ");
        if (VaultStore.IsStore(root))
        {
            var workspace = StoreWorkspace.For(root);
            using (var index = VaultStore.Open(root, secret))
            {
                // Paid for only once the key has opened it.
                if (FolderVault.SpendBackupCode(root, secret) is { } left) Console.WriteLine($"Backup codes left: {left}");
                foreach (var entry in index.Entries) workspace.OpenFile(index, entry);
            }
            Console.WriteLine($"Open in {workspace.FilesFolder}");
            WaitForDone();
            Console.WriteLine($"Locked back: {workspace.LockBack()} changed file(s).");
            return 0;
        }
        FolderVault.Open(root, secret);
        Console.WriteLine($"Open in {FolderVault.PayloadFolder(root)}");
        WaitForDone();
        FolderVault.Close(root, Path.GetFileName(self));
        Console.WriteLine("Locked.");
        return 0;
    }

    static void WaitForDone()
    {
        Console.WriteLine("Press Enter when you are done, to lock it again.");
        Console.ReadLine();
    }

    /// <summary>A line from the person, not shown on screen while typed there.</summary>
    static string Ask(string prompt)
    {
        Console.Write(prompt);
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";
        var typed = new System.Text.StringBuilder();
        for (var key = Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(intercept: true))
        {
            if (key.Key == ConsoleKey.Backspace) { if (typed.Length > 0) typed.Length--; }
            else if (key.KeyChar != '\0') typed.Append(key.KeyChar);
        }
        Console.WriteLine();
        return typed.ToString();
    }
}
