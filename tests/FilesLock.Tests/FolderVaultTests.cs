/*
 * Exercises folder vaults, working folders and the open-item sweep against real folders inside the
 * temporary directory that TempFolder creates and deletes for each test. Most tests start from
 * NewVault, which writes two files, saves a minimal opener assembly and turns the folder into a
 * vault that is left open, so both its payload folder and its sealed container exist. The vault's
 * generation is checked across the tests: a new vault is at 0, a refused close leaves it there,
 * and each successful lock back raises it by one. CloseFromComputer compares that generation with
 * the one a copy was taken at.
 */
using System.Reflection;
using System.Reflection.Emit;
using FilesLock.Core;

namespace FilesLock.Tests;

/// <summary>Folder vaults, working folders and the sweep for open items, through the calls the program makes.</summary>
public sealed class FolderVaultTests : TempFolder
{
    const string OpenerName = "Open me.exe";

    /// <summary>
    /// An opener for the tests: a managed assembly whose product is the opener's. Off Windows,
    /// FileVersionInfo reads the product from the assembly's metadata (on Windows it reads the
    /// native version resource, which this file does not carry).
    /// </summary>
    string Opener()
    {
        var path = Path.Combine(_dir, "Unlock.exe");
        // The product attribute is all the assembly carries, with the constructor found by its
        // single string parameter; typeof(object).Assembly serves as the core assembly the saved
        // metadata refers to.
        var product = new CustomAttributeBuilder(
            typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, [FolderVault.OpenerProduct]);
        var assembly = new PersistedAssemblyBuilder(new AssemblyName("Unlock"), typeof(object).Assembly, [product]);
        // The module stays empty; nothing in the tests runs this file, and only its product is
        // read.
        assembly.DefineDynamicModule("Unlock");
        assembly.Save(path);
        return path;
    }

    /// <summary>A vault made of a folder of two files, left open as the program leaves it.</summary>
    string NewVault()
    {
        Write("vault/a.txt", "alpha");
        Write("vault/sub/b.txt", "beta");
        var root = Path.Combine(_dir, "vault");
        // leaveOpen: true keeps the payload folder unpacked next to the new container, so tests
        // can read or hold its files without opening the vault first.
        FolderVault.Create(root, Pw, Opener(), OpenerName, 0, leaveOpen: true, null);
        return root;
    }

    [Fact]
    public void Create_MakesAVaultThatIsFound()
    {
        var root = NewVault();

        Assert.True(FolderVault.IsVault(root));
        Assert.True(FolderVault.IsOpen(root));
        // The container is checked on its own through FileLocker, so it is known to be sealed even
        // while the vault is still open.
        Assert.True(FileLocker.Inspect(FolderVault.ContainerPath(root)).IsSealed);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(FolderVault.PayloadFolder(root), "a.txt")));
        Assert.Equal("vault", FolderVault.NameFor(root));

        // The opener is known by its product under any name; a self-opening file carrying it is not one.
        var opener = Path.Combine(root, OpenerName);
        // The opener is recognised by its product attribute, not its name: it was saved as
        // "Unlock.exe" and copied in under OpenerName, and it is still found.
        Assert.True(FolderVault.IsOpener(opener));
        var self = Path.Combine(_dir, "self.exe");
        // This wraps the container in a self-opening file built from the opener, so the file
        // carries the opener's product and still must not count as an opener.
        SelfExtracting.Create(opener, FolderVault.ContainerPath(root), self);
        Assert.False(FolderVault.IsOpener(self));
        var other = Path.Combine(_dir, "other.exe");
        File.Copy(typeof(FolderVaultTests).Assembly.Location, other);
        Assert.False(FolderVault.IsOpener(other));

        // VaultOf maps both the opener and the container back to the vault root; files in the
        // payload folder and the self-opening file outside the vault map to null.
        Assert.Equal(root, FolderVault.VaultOf(opener));
        Assert.Equal(root, FolderVault.VaultOf(FolderVault.ContainerPath(root)));
        Assert.Null(FolderVault.VaultOf(Path.Combine(FolderVault.PayloadFolder(root), "a.txt")));
        Assert.Null(FolderVault.VaultOf(self));

        var again = Assert.Throws<FilesLockException>(() => FolderVault.Create(root, Pw, opener, OpenerName, 0, true, null));
        Assert.Equal("That folder is already a Files Lock vault.", again.Message);
    }

    [Fact]
    public void Open_WithThePassword_CloseWithoutIt()
    {
        var root = NewVault();
        // This close takes the generation from 0 to 1.
        FolderVault.Close(root, OpenerName);
        Assert.False(FolderVault.IsOpen(root));
        // A closed vault has nothing for the sweep to report.
        Assert.Null(OpenItemScanner.FromVault(root));

        // A wrong secret is refused before anything comes out.
        Assert.Throws<InvalidSecretException>(() => FolderVault.Open(root, "not the password"));
        Assert.False(FolderVault.IsOpen(root));

        FolderVault.Open(root, Pw);
        var item = OpenItemScanner.FromVault(root);
        Assert.NotNull(item);
        Assert.Equal(OpenItemKind.Vault, item.Kind);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(item.WorkingPath, "sub", "b.txt")));
        var opened = Assert.Throws<FilesLockException>(() => FolderVault.Open(root, Pw));
        Assert.Equal("That folder is already open.", opened.Message);

        File.WriteAllText(Path.Combine(item.WorkingPath, "a.txt"), "changed");
        File.WriteAllText(Path.Combine(item.WorkingPath, "c.txt"), "new");
        // A vault item locks back without a secret, so null is passed. A null result is the
        // success case here, and it takes the generation to 2.
        Assert.Null(OpenItemActions.Lock(item, null!, OpenerName));

        Assert.False(Directory.Exists(FolderVault.PayloadFolder(root)));
        Assert.Equal(2, VaultGuard.Generation(root));
        var check = FileLocker.UnlockFile(FolderVault.ContainerPath(root), Path.Combine(_dir, "check"), Pw);
        // The count is 3: the two original files plus c.txt, which was added in the working folder
        // before it was locked back.
        Assert.Equal(3, check.FileCount);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(check.OutputPath, "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(check.OutputPath, "c.txt")));
    }

    [Fact]
    public void Close_RefusesWhileAFileIsHeldOpen()
    {
        var root = NewVault();
        var inner = FolderVault.PayloadFolder(root);
        var before = File.ReadAllBytes(FolderVault.ContainerPath(root));

        // FileShare.ReadWrite lets the test keep the handle while Close still finds the file in
        // use; the handle is released when the using block ends.
        using (File.Open(Path.Combine(inner, "sub", "b.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var held = Assert.Throws<FilesLockException>(() => FolderVault.Close(root, OpenerName));
            // The message names the file by its path relative to the payload folder, with forward
            // slashes.
            Assert.Equal("'sub/b.txt' is open in another program. Close it there, then lock the folder again.", held.Message);
        }
        Assert.Equal(before, File.ReadAllBytes(FolderVault.ContainerPath(root)));
        // The refused close leaves the container bytes and the generation untouched, so the vault
        // can still be closed once the file is released.
        Assert.Equal(0, VaultGuard.Generation(root));
        Assert.True(File.Exists(Path.Combine(inner, "sub", "b.txt")));

        // An emptied inner folder is not sealed over the vault either.
        File.Delete(Path.Combine(inner, "a.txt"));
        Directory.Delete(Path.Combine(inner, "sub"), recursive: true);
        var empty = Assert.Throws<FilesLockException>(() => FolderVault.Close(root, OpenerName));
        Assert.Equal("The vault's folder is empty, so there is nothing to lock back into it.", empty.Message);
        Assert.Equal(before, File.ReadAllBytes(FolderVault.ContainerPath(root)));
    }

    [Fact]
    public void CloseFromComputer_RefusesACopyTheVaultMovedPast()
    {
        var root = NewVault();
        FolderVault.Close(root, OpenerName);
        var copy = Path.GetDirectoryName(Write("copy/a.txt", "from the computer"))!;

        // The copy was taken at generation 0, but the vault has moved on to 1. The close is
        // refused, and the copy and the generation stay as they were.
        Assert.Throws<VaultMovedOnException>(() => FolderVault.CloseFromComputer(root, copy, 0, "s1"));
        Assert.True(File.Exists(Path.Combine(copy, "a.txt")));
        Assert.Equal(1, VaultGuard.Generation(root));

        // Giving the current generation, 1, seals the copy in, deletes the copy folder and raises
        // the generation to 2.
        FolderVault.CloseFromComputer(root, copy, 1, "s1");
        Assert.False(Directory.Exists(copy));
        Assert.Equal(2, VaultGuard.Generation(root));
        // Even with the now-current generation 2, a copy folder that is gone is refused with its
        // own message.
        var gone = Assert.Throws<FilesLockException>(() => FolderVault.CloseFromComputer(root, copy, 2, "s1"));
        Assert.Equal("The open copy on this computer is no longer there.", gone.Message);
    }

    [Fact]
    public void WorkingFolder_CommittedOrDiscarded()
    {
        var docs = Path.GetDirectoryName(Write("docs/a.txt", "alpha"))!;
        var container = FileLocker.LockFolder(docs, password: Pw, backupCodeCount: 0).ContainerPath;
        // The source folder is removed so that the session has to recreate it from the container.
        Directory.Delete(docs, recursive: true);
        var marker = container + FileSession.MarkerSuffix;

        var session = WorkspaceSession.Open(container, Pw);
        // The working folder is recreated at the path the folder was locked from.
        Assert.Equal(docs, session.WorkingFolder);
        Assert.Equal(OpenItemKind.Folder, OpenItemScanner.FromMarker(marker)?.Kind);
        File.WriteAllText(Path.Combine(docs, "a.txt"), "changed");
        // Committing writes the edit into the container, then removes both the working folder and
        // the marker that the sweep reads.
        session.CommitAndClose();
        Assert.False(Directory.Exists(docs));
        Assert.False(File.Exists(marker));
        Assert.Null(OpenItemScanner.FromMarker(marker));

        // The container holds the change; a discarded one leaves it as it was.
        var before = File.ReadAllBytes(container);
        var discarded = WorkspaceSession.Open(container, Pw);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(docs, "a.txt")));
        File.WriteAllText(Path.Combine(docs, "a.txt"), "thrown away");
        discarded.DiscardAndClose();
        // Discarding leaves the container byte for byte as it was, whatever was written in the
        // working folder.
        Assert.Equal(before, File.ReadAllBytes(container));
        Assert.False(Directory.Exists(docs));
        Assert.False(File.Exists(marker));
    }

    /// <summary>A working copy a run went away from is found again needing its secret, and locks back with it.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LeftOpen_LocksBackWithItsSecret(bool folder)
    {
        var source = folder ? Path.GetDirectoryName(Write("left/a.txt", "alpha"))! : Write("left.txt", "alpha");
        var container = (folder ? FileLocker.LockFolder(source, password: Pw, backupCodeCount: 0)
            : FileLocker.LockFile(source, password: Pw, backupCodeCount: 0)).ContainerPath;
        if (folder) Directory.Delete(source, recursive: true); else File.Delete(source);
        // The session is never committed or discarded, which leaves the working copy and its
        // marker behind the way an interrupted run would.
        var working = folder ? WorkspaceSession.Open(container, Pw).WorkingFolder : FileSession.Open(container, Pw).WorkingFile;
        File.WriteAllText(folder ? Path.Combine(working, "a.txt") : working, "changed");

        var item = OpenItemScanner.FromMarker(container + FileSession.MarkerSuffix)!;
        // An item found only through its marker needs the secret again before it can be locked
        // back.
        Assert.True(item.NeedsSecretToLock);
        OpenItemActions.Lock(item, Pw, OpenerName);

        Assert.False(File.Exists(working) || Directory.Exists(working));
        Assert.Null(OpenItemScanner.FromMarker(container + FileSession.MarkerSuffix));
        var back = FileLocker.UnlockFile(container, Path.Combine(_dir, "back"), Pw).OutputPath;
        Assert.Equal("changed", File.ReadAllText(folder ? Path.Combine(back, "a.txt") : back));
    }

    [Fact]
    public void Scan_FindsWhatWasLeftOpen()
    {
        var root = NewVault();
        var docs = Path.GetDirectoryName(Write("work/docs/a.txt", "alpha"))!;
        var container = FileLocker.LockFolder(docs, password: Pw, backupCodeCount: 0).ContainerPath;
        // Marked as the program marks a working folder it takes on again.
        WorkspaceSession.Adopt(container, Pw, docs, markIt: true);
        // A copy of the open vault's inner folder, mark and all, is a stray copy.
        var stray = Path.Combine(_dir, "stray");
        Directory.CreateDirectory(stray);
        // Only the top-level files of the payload folder are copied, so the subfolder is left out
        // but the files at its top come along.
        foreach (var file in Directory.EnumerateFiles(FolderVault.PayloadFolder(root)))
            File.Copy(file, Path.Combine(stray, Path.GetFileName(file)));

        var memory = new ScanMemory();
        var found = OpenItemScanner.Scan([_dir], null, CancellationToken.None, memory);

        // Three items are found: the adopted working folder, the open vault and the stray copy.
        // The vault's own payload folder is reported once, as the vault.
        Assert.Equal(3, found.Count);
        Assert.Contains(found, i => i.Kind == OpenItemKind.Folder && i.WorkingPath == docs && i.ContainerPath == container);
        Assert.Contains(found, i => i.Kind == OpenItemKind.Vault && i.VaultRoot == root);
        Assert.Contains(found, i => i.Kind == OpenItemKind.StrayVaultCopy && i.WorkingPath == stray);

        // A root walked to its end is remembered, so the next sweep is measured.
        Assert.True(memory.Seconds.ContainsKey(_dir));
        var reports = new List<ScanProgress>();
        // The same ScanMemory is passed again, so this second sweep can measure its progress
        // against the time remembered for _dir.
        OpenItemScanner.Scan([_dir], new Reports(reports), CancellationToken.None, memory);
        Assert.All(reports, r => Assert.True(r.Measured));
        // Reports arrive in order, so the last one shows the finished fraction of 1.
        Assert.Equal(1, reports[^1].Fraction);

        Assert.Throws<OperationCanceledException>(() =>
            OpenItemScanner.Scan([_dir], null, new CancellationToken(true), new ScanMemory()));
    }

    sealed class Reports(List<ScanProgress> list) : IProgress<ScanProgress>
    {
        /// <summary>
        /// Reports are appended in the order Scan makes them, so the test can check each of them
        /// and the last.
        /// </summary>
        public void Report(ScanProgress value) => list.Add(value);
    }
}
