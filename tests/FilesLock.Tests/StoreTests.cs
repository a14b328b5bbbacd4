/*
 * Tests the store form of a folder vault. Its files are moved into separate encrypted objects, and
 * later puts, moves and deletes are written as journal batches without the password; Open applies
 * these batches to the index. MakeStore builds a store in its two steps, CreateStore and then
 * ContinueLocking, and most tests change it afterwards through the journal, the workspace and
 * Compact. StoreWorkspace.BaseFolder is static, so the constructor points it into the test's
 * temporary folder and Dispose puts back the value saved before.
 */
using FilesLock.Core;

namespace FilesLock.Tests;

/// <summary>The drive store: made over a folder, filled, opened, changed and tidied as the program does it.</summary>
public sealed class StoreTests : TempFolder
{
    const string OpenerName = "Open me.exe";
    readonly string _root;
    /// <summary>
    /// This initialiser runs before the constructor body, so it captures the value in place before
    /// this test changes it.
    /// </summary>
    readonly string _savedBase = StoreWorkspace.BaseFolder;

    public StoreTests()
    {
        _root = Path.Combine(_dir, "vault");
        StoreWorkspace.BaseFolder = Path.Combine(_dir, "open");
    }

    public override void Dispose()
    {
        // Restoring the static base folder first keeps later tests from using a folder that
        // base.Dispose is about to delete.
        StoreWorkspace.BaseFolder = _savedBase;
        base.Dispose();
    }

    /// <summary>A store over the vault folder with everything moved in, as the drive lock does it.</summary>
    void MakeStore(params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files) Write(Path.Combine("vault", path), text);
        var opener = Write("opener.exe", "not really a program");
        FolderVault.CreateStore(_root, Pw, opener, OpenerName, 0);
        // Continuing with no progress and a default token moves every file in and ends the
        // creating state, so the store can be opened.
        VaultStore.ContinueLocking(_root, OpenerName, null, default);
    }

    static string Read(StoreIndex index, StoreEntry entry)
    {
        using var output = new MemoryStream();
        // The decrypted bytes go to memory and are read back as UTF-8 text.
        VaultStore.Decrypt(index, entry, output);
        return System.Text.Encoding.UTF8.GetString(output.ToArray());
    }

    [Fact]
    public void Store_MovesTheFolderIn_AndOpensWithPasswordOrBackupCode()
    {
        Write("vault/a.txt", "alpha");
        Write("vault/empty.txt", "");
        Write("vault/sub/b.txt", "beta");
        Write("vault/sub/deep/c.bin", new string('x', 3000));
        var opener = Write("opener.exe", "not really a program");

        var made = FolderVault.CreateStore(_root, Pw, opener, OpenerName, 1);
        Assert.True(VaultStore.IsStore(_root));
        Assert.True(VaultStore.IsCreating(_root));
        // Four files still to lock, 3009 bytes in all: 5 + 0 + 4 + 3000, including the empty file.
        Assert.Equal((4, 3009L), VaultStore.StillToLock(_root, OpenerName));
        var creating = Assert.Throws<FilesLockException>(() => VaultStore.Open(_root, Pw));
        Assert.Equal("That vault is still being locked. Finish locking it first.", creating.Message);

        // Only this step moves the files out of the folder. Afterwards only the opener is left at
        // the top, and nothing remains to lock.
        VaultStore.ContinueLocking(_root, OpenerName, null, default);
        Assert.False(VaultStore.IsCreating(_root));
        Assert.Equal((0, 0L), VaultStore.StillToLock(_root, OpenerName));
        Assert.False(File.Exists(Path.Combine(_root, "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(_root, "sub")));
        Assert.True(File.Exists(Path.Combine(_root, OpenerName)));

        using (var index = VaultStore.Open(_root, Pw))
        {
            Assert.Empty(index.Problems);
            var (folders, files) = index.List("");
            // List returns the names directly under a folder, subfolders apart from files.
            Assert.Equal(["sub"], folders);
            Assert.Equal(["a.txt", "empty.txt"], files.Select(f => f.Name));
            Assert.Equal(["deep"], index.List("sub").Folders);
            var target = Path.Combine(_dir, "out", "c.bin");
            // Find accepts backslashes and ignores case.
            VaultStore.Extract(index, index.Find("SUB\\deep\\c.bin"), target);
            Assert.Equal(new string('x', 3000), File.ReadAllText(target));
            Assert.Equal("beta", Read(index, index.Find("sub/b.txt")));
        }

        using (var byCode = VaultStore.Open(_root, made.BackupCodes[0]))
            Assert.Equal(4, byCode.Entries.Count);
        Assert.Equal(0, FolderVault.SpendBackupCode(_root, made.BackupCodes[0]));
        // Spending the first code returns 0. A second spend of the same code returns null, while
        // opening with it still works above.
        Assert.Null(FolderVault.SpendBackupCode(_root, made.BackupCodes[0]));
        Assert.Throws<InvalidSecretException>(() => VaultStore.Open(_root, "not the password"));

        // VaultFor returns the full path of the root for the container, and null for a file
        // outside the vault.
        Assert.Equal(Path.GetFullPath(_root), FolderVault.VaultFor(FolderVault.ContainerPath(_root)));
        Assert.Null(FolderVault.VaultFor(opener));
    }

    [Fact]
    public void Journal_PutsMovesAndDeletesWithoutPassword_AndCompactKeepsThem()
    {
        MakeStore(("a.txt", "alpha"), ("b.txt", "beta"));
        var batches = VaultStore.JournalLength(_root);

        VaultStore.Put(_root, "new\\c.txt", Write("c.txt", "gamma"), null, null, default);
        VaultStore.Move(_root, "a.txt", "docs/a.txt");
        VaultStore.Delete(_root, ["b.txt"]);
        // Each of the three changes adds exactly one journal batch, none of them needing the
        // password.
        Assert.Equal(batches + 3, VaultStore.JournalLength(_root));

        using (var index = VaultStore.Open(_root, Pw))
        {
            Assert.Equal(["docs/a.txt", "new/c.txt"], index.Entries.Select(e => e.Path).Order());
            Assert.Equal("gamma", Read(index, index.Find("new/c.txt")));
            Assert.Equal("alpha", Read(index, index.Find("docs/a.txt")));

            // Written with no index, the next change through this one still brings it along.
            VaultStore.Put(_root, "d.txt", Write("d.txt", "delta"), null, null, default);
            // The Put above had no index, and this Move passes one; the index takes in the pending
            // Put as well as the move, and moving the docs folder moves the files under it.
            VaultStore.Move(_root, "docs", "papers", index);
            Assert.Equal(["d.txt", "new/c.txt", "papers/a.txt"], index.Entries.Select(e => e.Path).Order());

            VaultStore.Compact(index);
        }

        // Only the newest batch stays, already inside the index, to keep the numbering going.
        Assert.Equal(1, VaultStore.JournalLength(_root));
        // Three objects remain for a, c and d; the object of the deleted b is removed.
        Assert.Equal(3, Directory.GetFiles(VaultStore.ObjectsPath(_root)).Length);
        using var reopened = VaultStore.Open(_root, Pw);
        Assert.Empty(reopened.Problems);
        Assert.Equal(["d.txt", "new/c.txt", "papers/a.txt"], reopened.Entries.Select(e => e.Path).Order());
        Assert.Equal("alpha", Read(reopened, reopened.Find("papers/a.txt")));
    }

    [Fact]
    public void Damage_ABadBatchIsPassedOver_AndABadObjectIsRefused()
    {
        MakeStore(("a.txt", "alpha"));
        VaultStore.Put(_root, "b.txt", Write("b.txt", "beta"), null, null, default);
        VaultStore.Put(_root, "c.txt", Write("c.txt", "gamma"), null, null, default);
        var batches = Directory.GetFiles(VaultStore.JournalPath(_root)).Order().ToList();
        var damaged = batches[^2];
        var bytes = File.ReadAllBytes(damaged);
        // Flipping one byte near the end damages the batch that put b.txt. The later batch for
        // c.txt is still applied.
        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(damaged, bytes);

        using var index = VaultStore.Open(_root, Pw);
        // The damaged batch is reported by its file name, and its change is skipped.
        Assert.Equal([Path.GetFileName(damaged)], index.Problems);
        Assert.Equal(["a.txt", "c.txt"], index.Entries.Select(e => e.Path).Order());

        var entry = index.Find("a.txt");
        var file = Path.Combine(VaultStore.ObjectsPath(_root), entry.ObjectId);
        bytes = File.ReadAllBytes(file);
        bytes[^5] ^= 0xFF;
        File.WriteAllBytes(file, bytes);
        var target = Path.Combine(_dir, "out", "a.txt");
        Assert.Throws<CorruptContainerException>(() => VaultStore.Extract(index, entry, target));
        // A refused extract leaves neither the target nor its .partial file behind.
        Assert.False(File.Exists(target));
        Assert.False(File.Exists(target + ".partial"));

        // A seal that is not JSON, or whose stored key is altered, is refused the same way.
        file = Path.Combine(VaultStore.ObjectsPath(_root), index.Find("c.txt").ObjectId);
        var whole = File.ReadAllBytes(file);
        foreach (var at in new[] { 4, System.Text.Encoding.Latin1.GetString(whole).IndexOf("\"pub\":\"") + 40 })
        {
            // Each altered copy starts from the untouched bytes, so only one change is tested at a
            // time.
            bytes = (byte[])whole.Clone();
            // The swap only changes a letter, to A or B, so the byte stays printable.
            bytes[at] = (byte)(bytes[at] == 'A' ? 'B' : 'A');
            File.WriteAllBytes(file, bytes);
            Assert.Throws<CorruptContainerException>(() => VaultStore.Extract(index, index.Find("c.txt"), target));
        }
    }

    [Fact]
    public void Workspace_LockBack_WritesOnlyWhatChanged()
    {
        MakeStore(("notes/a.txt", "alpha"));
        using var index = VaultStore.Open(_root, Pw);
        var workspace = StoreWorkspace.For(_root);
        var batches = VaultStore.JournalLength(_root);

        var copy = workspace.OpenFile(index, index.Find("notes/a.txt"));
        Assert.Equal("alpha", File.ReadAllText(copy));
        // LockBack returns the number of files it wrote back. An unchanged copy writes nothing and
        // adds no batch, but the copy is still removed.
        Assert.Equal(0, workspace.LockBack());
        Assert.Equal(batches, VaultStore.JournalLength(_root));
        Assert.False(File.Exists(copy));
        Assert.False(workspace.HasOpenFiles);

        copy = workspace.OpenFile(index, index.Find("notes/a.txt"));
        File.WriteAllText(copy, "alpha, edited");
        // The edited copy is written back as one new batch.
        Assert.Equal(1, workspace.LockBack());
        Assert.False(File.Exists(copy));
        // Once the last copy is locked back, no workspace is left open.
        Assert.Empty(StoreWorkspace.All());

        Assert.Equal(batches + 1, VaultStore.JournalLength(_root));
        // The index opened before the change takes it in on compacting.
        VaultStore.Compact(index);
        Assert.Equal("alpha, edited", Read(index, index.Find("notes/a.txt")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("//")]
    [InlineData("a/../b")]
    [InlineData("./a")]
    [InlineData("a/b?.txt")]
    public void NormalisePath_RefusesWhatIsNoName(string path)
    {
        // Empty names, empty segments, . and .. segments and characters such as ? are refused.
        Assert.Throws<FilesLockException>(() => VaultStore.NormalisePath(path));
        // Backslashes become forward slashes, repeated separators collapse, and leading and
        // trailing ones are dropped; case and spaces are kept.
        Assert.Equal("Docs/a b/c.txt", VaultStore.NormalisePath("\\Docs//a b\\c.txt/"));
    }
}
