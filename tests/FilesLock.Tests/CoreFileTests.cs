/*
 * Exercises the file jobs of FileLocker and the helpers around it through public calls only,
 * inside the temporary folder the base class gives through _dir, Write and Pw. Most tests start
 * from LockOne, which locks a small text file and deletes its source, so any plaintext seen
 * afterwards must have come out of the container. Many tests then change the container, for
 * example by spending a backup code or replacing the password, and later asserts in the same test
 * depend on that change, so the order of calls inside each test matters.
 */
using FilesLock.Core;

namespace FilesLock.Tests;

/// <summary>The file jobs of FileLocker and its neighbours, each through the public calls the program makes.</summary>
public sealed class CoreFileTests : TempFolder
{
    (string Container, IReadOnlyList<string> Codes) LockOne(int codes = 2)
    {
        // Known text lets later tests compare the unlocked content against "secret words".
        var source = Write("note.txt", "secret words");
        var result = FileLocker.LockFile(source, password: Pw, backupCodeCount: codes);
        // With the source gone, WrongSecret_IsRefused and DamagedContainer_IsCorrupt can assert
        // that no note.txt was written by a failed unlock.
        File.Delete(source);
        return (result.ContainerPath, result.BackupCodes);
    }

    [Fact]
    public void LockFile_UnlocksWithPassword()
    {
        var (container, codes) = LockOne();
        Assert.Equal(2, codes.Count);

        // No output path is given, so the plaintext is expected beside the container under the
        // name it was locked with, note.txt in _dir.
        var result = FileLocker.UnlockFile(container, secret: Pw);

        Assert.Equal(ProtectorKind.Password, result.UsedProtector);
        Assert.Equal("secret words", File.ReadAllText(result.OutputPath));
        Assert.Equal(Path.Combine(_dir, "note.txt"), result.OutputPath);
    }

    [Fact]
    public void BackupCode_UnlocksOnceOnly()
    {
        var (container, codes) = LockOne();

        // Typed in lower case without dashes: the code is normalised before it is matched.
        var typed = codes[0].Replace("-", "").ToLowerInvariant();
        // Opening with a code spends it: two were issued, so one remains.
        var result = FileLocker.UnlockFile(container, secret: typed);
        Assert.Equal(ProtectorKind.RecoveryCode, result.UsedProtector);
        Assert.Equal(1, result.RemainingBackupCodes);
        Assert.Equal("secret words", File.ReadAllText(result.OutputPath));

        // The second try sets overwrite, so an existing note.txt cannot be the cause; the refusal
        // comes from the spent code, and the header still counts one code left.
        Assert.Throws<InvalidSecretException>(() => FileLocker.UnlockFile(container, secret: codes[0], overwrite: true));
        Assert.Equal(1, FileLocker.Inspect(container).BackupCodeCount);
    }

    [Fact]
    public void FolderAndBundle_UnlockBackToTheirFiles()
    {
        Write("docs/a.txt", "alpha");
        Write("docs/sub/b.txt", "beta");
        // The empty file checks that a zero-length entry survives the round trip.
        Write("docs/empty.txt", "");
        var folder = FileLocker.LockFolder(Path.Combine(_dir, "docs"), password: Pw, backupCodeCount: 0);
        // Removing the source folder lets the assertions below prove the files were rebuilt at the
        // same relative places.
        Directory.Delete(Path.Combine(_dir, "docs"), recursive: true);

        var opened = FileLocker.UnlockFile(folder.ContainerPath, secret: Pw);
        Assert.True(opened.IsBundle);
        Assert.Equal(3, opened.FileCount);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(_dir, "docs", "sub", "b.txt")));
        Assert.Equal("", File.ReadAllText(Path.Combine(_dir, "docs", "empty.txt")));

        // Two files of one name: the second is stored as a copy, as Windows names one.
        var one = Write("x/report.txt", "first");
        var two = Write("y/report.txt", "second");
        // The order one, two decides which content keeps the plain name and which gets the
        // numbered one.
        var bundle = FileLocker.LockFiles([one, two], Path.Combine(_dir, "both.flock"), "both", Pw, backupCodeCount: 0);

        var files = FileLocker.UnlockFile(bundle.ContainerPath, secret: Pw);
        Assert.Equal(2, files.FileCount);
        Assert.Equal("first", File.ReadAllText(Path.Combine(files.OutputPath, "report.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(files.OutputPath, "report (2).txt")));
    }

    [Fact]
    public void WrongSecret_IsRefused()
    {
        var (container, _) = LockOne(codes: 1);
        Assert.Throws<InvalidSecretException>(() => FileLocker.UnlockFile(container, secret: "not the password"));
        // A freshly generated code is well-formed but was never added to this container, so it is
        // refused like a wrong password, and neither failed attempt leaves note.txt behind.
        Assert.Throws<InvalidSecretException>(() => FileLocker.UnlockFile(container, secret: RecoveryCode.Generate()));
        Assert.False(File.Exists(Path.Combine(_dir, "note.txt")));
    }

    [Fact]
    public void DamagedContainer_IsCorrupt()
    {
        var (container, _) = LockOne(codes: 0);
        var bytes = File.ReadAllBytes(container);
        // Only bytes past the body offset change, so the header still matches the correct password
        // and the refusal must come from the damaged body, with no partial output left.
        bytes[FileLocker.BodyOffset(container) + 6] ^= 0x40;   // inside the first chunk's ciphertext
        File.WriteAllBytes(container, bytes);

        Assert.Throws<CorruptContainerException>(() => FileLocker.UnlockFile(container, secret: Pw));
        Assert.False(File.Exists(Path.Combine(_dir, "note.txt")));

        // Text that is not a container at all is refused already by Inspect.
        File.WriteAllText(container, "not a container at all");
        Assert.Throws<CorruptContainerException>(() => FileLocker.Inspect(container));
    }

    [Fact]
    public void Inspect_ReadsThePublicHeader()
    {
        var (container, _) = LockOne(codes: 3);
        var info = FileLocker.Inspect(container);

        Assert.Equal(FileLocker.FormatVersion, info.Version);
        Assert.Equal(FileLocker.CipherName, info.Cipher);
        Assert.Equal(1, info.PasswordCount);
        Assert.Equal(3, info.BackupCodeCount);
        Assert.False(info.IsSealed);
        // ContainerSize is the whole file on disk, as FileInfo reports it.
        Assert.Equal(new FileInfo(container).Length, info.ContainerSize);
    }

    [Fact]
    public void ChangePassword_ReplacesTheOldOne()
    {
        var (container, codes) = LockOne(codes: 1);
        // The old backup code keeps working after the change, and one password protector remains
        // rather than two.
        FileLocker.ChangePassword(container, Pw, "a different passphrase");

        Assert.Throws<InvalidSecretException>(() => FileLocker.VerifyContainerOpens(container, Pw));
        FileLocker.VerifyContainerOpens(container, "a different passphrase");
        FileLocker.VerifyContainerOpens(container, codes[0]);
        Assert.Equal(1, FileLocker.Inspect(container).PasswordCount);
    }

    [Fact]
    public void RegenerateBackupCodes_VoidsTheOldSet()
    {
        var (container, old) = LockOne(codes: 2);
        // Regenerating needs the password and replaces the whole set: the count becomes three and
        // an old code stops opening.
        var fresh = FileLocker.RegenerateBackupCodes(container, Pw, 3);

        Assert.Equal(3, FileLocker.Inspect(container).BackupCodeCount);
        Assert.Throws<InvalidSecretException>(() => FileLocker.VerifyContainerOpens(container, old[1]));
        FileLocker.VerifyContainerOpens(container, fresh[2]);
    }

    [Fact]
    public void ResetAccess_WithABackupCode()
    {
        var (container, old) = LockOne(codes: 2);
        // A backup code alone resets access: the old password and the other old code both stop
        // working, while the new password and a fresh code open it.
        var fresh = FileLocker.ResetAccess(container, old[0], "the new passphrase", 2);

        Assert.Throws<InvalidSecretException>(() => FileLocker.VerifyContainerOpens(container, Pw));
        Assert.Throws<InvalidSecretException>(() => FileLocker.VerifyContainerOpens(container, old[1]));
        Assert.Equal("secret words", File.ReadAllText(FileLocker.UnlockFile(container, secret: "the new passphrase").OutputPath));
        FileLocker.VerifyContainerOpens(container, fresh[0]);
    }

    [Fact]
    public void RemoveOriginals_OnlyAfterTheContainerOpens()
    {
        var a = Write("src/a.txt", "a");
        var b = Write("src/b.txt", "b");
        var container = Path.Combine(_dir, "ab.flock");
        FileLocker.LockFiles([a, b], container, password: Pw, backupCodeCount: 0);

        FileLocker.VerifyContainerOpens(container, Pw);
        // A wrong secret throws before anything is deleted, so both originals must still exist.
        Assert.Throws<InvalidSecretException>(() => FileLocker.RemoveOriginals(container, "wrong secret!", [a, b], asFolder: false));
        Assert.True(File.Exists(a) && File.Exists(b));

        FileLocker.RemoveOriginals(container, Pw, [a, b], asFolder: false);
        Assert.False(File.Exists(a) || File.Exists(b));

        Write("src2/c.txt", "c");
        var folder = FileLocker.LockFolder(Path.Combine(_dir, "src2"), password: Pw, backupCodeCount: 0);
        // With asFolder true, the given path is removed as a whole folder.
        FileLocker.RemoveOriginals(folder.ContainerPath, Pw, [Path.Combine(_dir, "src2")], asFolder: true);
        Assert.False(Directory.Exists(Path.Combine(_dir, "src2")));
    }

    [Fact]
    public void SelfExtracting_OpensFromBehindItsOpener()
    {
        var (container, codes) = LockOne(codes: 1);
        var opener = Path.Combine(_dir, "opener.bin");
        // The opener is 3000 arbitrary bytes, so the payload is expected to start right after
        // them, at offset 3000.
        File.WriteAllBytes(opener, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
        var exe = Path.Combine(_dir, "note" + SelfExtracting.Extension);

        SelfExtracting.Create(opener, container, exe);

        Assert.Equal(3000, SelfExtracting.FindPayload(exe));
        // A plain container has nothing in front of it, so FindPayload returns null.
        Assert.Null(SelfExtracting.FindPayload(container));
        File.Delete(container);
        // The container is deleted first, so the unlock must read the payload from inside the
        // self-opening file.
        var result = FileLocker.UnlockFile(exe, secret: codes[0]);
        Assert.Equal("secret words", File.ReadAllText(result.OutputPath));
        // The spent code is written back into the header behind the opener.
        Assert.Equal(0, FileLocker.Inspect(exe).BackupCodeCount);
        // After the spent code is written back, the payload still starts at 3000, so the opener in
        // front was left unchanged.
        Assert.Equal(3000, SelfExtracting.FindPayload(exe));
    }

    [Fact]
    public void SecureDelete_RemovesFilesAndFolders()
    {
        var file = Write("shred/one.bin", new string('x', 10_000));
        long overwritten = 0;
        // The callback's counts add up to passes times length: 2 × 10 000 = 20 000 bytes.
        SecureDelete.Shred(file, 2, n => overwritten += n);
        Assert.False(File.Exists(file));
        Assert.Equal(20_000, overwritten);

        Write("shred/deep/two.txt", "two");
        // ShredFolder reaches into nested folders and returns true here, with the whole tree gone.
        Assert.True(SecureDelete.ShredFolder(Path.Combine(_dir, "shred")));
        Assert.False(Directory.Exists(Path.Combine(_dir, "shred")));
    }

    /// <summary>
    /// Each row names the single problem Check reports; the three-word passphrase reports none.
    /// </summary>
    [Theory]
    [InlineData("short1!", PasswordProblem.TooShort)]
    [InlineData("abcdabcdab", PasswordProblem.Repetitive)]
    [InlineData("aaabbbaaab", PasswordProblem.Repetitive)]
    [InlineData("5678901234", PasswordProblem.Sequence)]
    [InlineData("asdfghjkl;", PasswordProblem.Sequence)]
    [InlineData("P@ssw0rd!!", PasswordProblem.Common)]
    [InlineData("admin12345", PasswordProblem.Common)]
    [InlineData("river lamp october", PasswordProblem.None)]
    public void PasswordPolicy_NamesTheProblem(string password, PasswordProblem expected)
        => Assert.Equal(expected, PasswordPolicy.Check(password));

    [Fact]
    public void RecoveryCode_Normalises()
    {
        var code = RecoveryCode.Generate();
        // A code is six dash-separated groups of five, from a 32-symbol alphabet of digits and
        // letters without I, L, O and U.
        Assert.Matches("^([0-9A-HJKMNP-TV-Z]{5}-){5}[0-9A-HJKMNP-TV-Z]{5}$", code);
        var bare = code.Replace("-", "");
        // Normalise drops spaces, underscores and the line end and upper-cases, giving the bare
        // code; Format puts the dashes back.
        Assert.Equal(bare, RecoveryCode.Normalise(" " + code.ToLowerInvariant().Replace("-", " _ ") + "\n"));
        Assert.Equal(code, RecoveryCode.Format(bare));

        // Letters read as digits collapse onto them.
        Assert.Equal("0110" + bare[4..], RecoveryCode.Normalise("oIlO" + bare[4..]));
        // A wrong length or a letter outside the alphabet gives null rather than an exception.
        Assert.Null(RecoveryCode.Normalise(bare[1..]));          // too short
        Assert.Null(RecoveryCode.Normalise(bare + "0"));         // too long
        Assert.Null(RecoveryCode.Normalise("U" + bare[1..]));    // not in the alphabet
        // Five generated codes are all distinct.
        Assert.Equal(5, RecoveryCode.GenerateMany(5).Distinct().Count());
    }

    [Fact]
    public void ArchiveFormat_RoundTrips()
    {
        Write("tree/a.txt", "alpha");
        Write("tree/z/deep/b.bin", new string('b', 70_000));
        Write("tree/empty", "");
        // A fixed UTC write time on a.txt lets the test check that extraction restores it.
        var stamp = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(_dir, "tree", "a.txt"), stamp);
        var entries = ArchiveFormat.FromFolder(Path.Combine(_dir, "tree"));
        // Entries come back sorted by relative path with forward slashes, the empty file included.
        Assert.Equal(["a.txt", "empty", "z/deep/b.bin"], entries.Select(e => e.RelativePath));

        var target = Path.Combine(_dir, "out");
        using (var read = new ArchiveReadStream(entries))
        // A target given with its trailing separator is the same folder.
        using (var extract = new ArchiveExtractStream(target + Path.DirectorySeparatorChar))
        {
            // The read stream's length matches TotalLength computed ahead from the entries.
            Assert.Equal(ArchiveFormat.TotalLength(entries), read.Length);
            // Odd-sized pieces split headers across writes.
            var buffer = new byte[7];
            int n;
            while ((n = read.Read(buffer, 0, buffer.Length)) > 0) extract.Write(buffer, 0, n);
            // All three entries were written out whole before the file checks below.
            extract.AssertComplete();
            Assert.Equal(3, extract.EntryCount);
        }

        Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(target, "a.txt")));
        Assert.Equal(70_000, new FileInfo(Path.Combine(target, "z", "deep", "b.bin")).Length);
        Assert.Equal(0, new FileInfo(Path.Combine(target, "empty")).Length);

        // A bundle cut short is refused rather than taken as complete.
        using var partial = new ArchiveExtractStream(Path.Combine(_dir, "cut"));
        // A header with nothing after it leaves the bundle unfinished, so AssertComplete throws.
        var header = ArchiveFormat.BuildHeader(2);
        partial.Write(header, 0, header.Length);
        Assert.Throws<CorruptContainerException>(partial.AssertComplete);
    }
}
