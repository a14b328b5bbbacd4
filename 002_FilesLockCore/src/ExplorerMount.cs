namespace FilesLock.Core;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Mounts a vault in Windows Explorer as a cloud drive.  The receiving end is Microsoft's
/// cloud filter (cldapi.dll).  All the unsafe machinery is here and nowhere else.
///
/// Folders are created whole up front.  Every file is a placeholder whose identity is a
/// small JSON record of its vault path and the size, date and hash of the entry it stands
/// for, so a changed file can be spotted when the folder is locked again.  A file's bytes
/// are decrypted only when a program asks for them.
/// </summary>
public sealed partial class ExplorerMount : IDisposable {
    /// <summary>
    /// This id stays fixed because every registration this provider makes passes it to Windows.
    /// </summary>
    static readonly Guid ProviderId = new("5d3a2c1e-7b4f-4e8a-9c61-2f0b8e4d1a77");

    // Programs that read a file only to index it or to draw a preview or thumbnail of it:
    // they are refused.  Everything else that wants a file gets it.
    static readonly string[] PictureTakers = [
        "dllhost.exe", "prevhost.exe", "SearchProtocolHost.exe", "SearchIndexer.exe", "SearchFilterHost.exe",
    ];

    /// <summary>
    /// The callbacks are static and unmanaged-callable, so they find their mount through the
    /// connection key Windows passes back.
    /// </summary>
    static readonly ConcurrentDictionary<long, ExplorerMount> Connected = new();

    /// <summary>
    /// This is Windows' FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, which System.IO.FileAttributes has no
    /// member for.
    /// </summary>
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    readonly StoreIndex _index;
    long _key;
    int _fetched;
    int _refused;

    ExplorerMount(StoreIndex index, MountRecord record) {
        _index = index;
        Record = record;
    }

    public MountRecord Record { get; }
    public string Folder => Record.Folder;
    public int Fetched => _fetched;
    public int Refused => _refused;

    /// <summary>Whether the machine has a cloud filter at all (Windows 10 1709 or later).</summary>
    public static bool IsAvailable() {
        try {
            // TryLoad reports a missing library by returning false. The catch covers loads that
            // throw instead.
            return NativeLibrary.TryLoad("cldapi.dll", out _);
        } catch (Exception e) when (e is DllNotFoundException or BadImageFormatException) {
            return false;
        }
    }

    // ------------------------------------------------------------------ mounting

    public static ExplorerMount Mount(StoreIndex index) {
        string root = index.Root;
        string id = StoreWorkspace.IdOf(root);
        // There is one record per vault id. Mounting again would overwrite the record that the
        // earlier mount's lock still needs.
        if (File.Exists(RecordFile(id))) {
            throw new FilesLockException(
                "This vault is still open in Explorer from before. Lock it first, then open it again.");
        }

        string name = FolderVault.NameFor(root);
        string folder = UniqueFolder(name);

        // Decide now what this mount looks like, and write that down before anything can
        // touch the folder: from this moment an unlock that dies leaves a record the next
        // lock or unlock looks at, instead of a plaintext folder Explorer still shows.
        var record = new MountRecord {
            VaultRoot = root,
            Folder = folder,
            VaultId = id,
            Name = name,
            Paths = index.Entries.Select(e => e.Path).ToList(),
            Nonce = Guid.NewGuid().ToString("N"),
            OwnerPid = Environment.ProcessId,
            OwnerStarted = StartedTicks(System.Diagnostics.Process.GetCurrentProcess()),
        };
        Save(record);

        var mount = new ExplorerMount(index, record);
        try {
            Directory.CreateDirectory(folder);
            // The folder is a window onto the vault, not somewhere to keep files: keep it
            // out of the Start search index for the same reason as everything else.
            File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.NotContentIndexed);

            Register(folder, id);
            mount.Connect();
            // Placeholders are made last. By then the root is registered and the callbacks are
            // connected, so any file that appears can be fetched.
            mount.CreatePlaceholders();
            return mount;
        } catch {
            // On any failure the connection, folder and record are cleaned up. The record survives
            // only if the folder cannot be removed.
            mount.DisconnectQuietly();
            TearDown(record, shredReadable: true);
            throw;
        }
    }

    static string UniqueFolder(string name) {
        Directory.CreateDirectory(FoldersParent);
        // Characters Windows forbids in a file name become '_', so "a:b" becomes "a_b". If that
        // folder exists, "a_b (2)" is tried, then "a_b (3)", and so on.
        string clean = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (clean.Length == 0) {
            clean = "Vault";
        }
        string candidate = Path.Combine(FoldersParent, clean);
        int n = 2;
        while (Directory.Exists(candidate)) {
            candidate = Path.Combine(FoldersParent, $"{clean} ({n})");
            n++;
        }
        return candidate;
    }

    // ------------------------------------------------------------------ cloud filter

    static unsafe void Register(string folder, string id) {
        // The vault id becomes the sync root identity, in UTF-8.
        byte[] idBytes = Encoding.UTF8.GetBytes(id);
        fixed (char* name = "Valrivel Files Lock")
        fixed (char* version = "1.0")
        fixed (byte* identity = idBytes) {
            var registration = new CF_SYNC_REGISTRATION {
                StructSize = (uint)sizeof(CF_SYNC_REGISTRATION),
                ProviderName = (nint)name,
                ProviderVersion = (nint)version,
                SyncRootIdentity = (nint)identity,
                SyncRootIdentityLength = (uint)idBytes.Length,
                ProviderId = ProviderId,
            };
            // A file is always brought down whole, and every folder is created up front,
            // so Windows never has to ask for a folder's contents.
            var policies = new CF_SYNC_POLICIES {
                StructSize = (uint)sizeof(CF_SYNC_POLICIES),
                HydrationPrimary = 2, // CF_HYDRATION_POLICY_FULL
                PopulationPrimary = 3, // CF_POPULATION_POLICY_ALWAYS_FULL
            };
            Check(CfRegisterSyncRoot(folder, &registration, &policies, 0),
                "show the vault in Explorer");
        }
    }

    /// <summary>
    /// The whole tree as folders, with a placeholder for every file.
    /// </summary>
    unsafe void CreatePlaceholders() {
        var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byParent = new Dictionary<string, List<StoreEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in _index.Entries) {
            int cut = entry.Path.LastIndexOf('/');
            string parent = cut < 0 ? "" : entry.Path[..cut];
            if (!byParent.TryGetValue(parent, out var list)) {
                byParent[parent] = list = [];
            }
            list.Add(entry);
            var parts = entry.Path.Split('/');
            for (int i = 1; i < parts.Length; i++) {
                dirs.Add(string.Join('/', parts[..i]));
            }
        }

        // Folders are created shallowest first, so every folder's parent exists before
        // CfCreatePlaceholders is asked to create inside it. For example, "a/b/c.txt" adds "a" and
        // then "a/b".
        foreach (var dir in dirs.OrderBy(d => d.Count(c => c == '/')).ThenBy(d => d, StringComparer.Ordinal)) {
            // For a top-level folder LastIndexOf gives -1. The parent then becomes "", the mount
            // folder itself, and the name is the whole string.
            string parent = dir[..Math.Max(0, dir.LastIndexOf('/'))];
            string name = dir[(dir.LastIndexOf('/') + 1)..];
            CreateBatch(parent, [(name, null)]);
        }
        // Files are created only after every folder exists, and each call takes at most 256 files
        // of one folder.
        foreach (var (parent, files) in byParent) {
            foreach (var part in files.Chunk(256)) {
                CreateBatch(parent, part.Select(e => (e.Name, (StoreEntry?)e)).ToList());
            }
        }
    }

    unsafe void CreateBatch(string parentVaultPath, IReadOnlyList<(string Name, StoreEntry? Entry)> items) {
        string parent = parentVaultPath.Length == 0 ? Folder : VaultStore.LocalPath(Folder, parentVaultPath);
        // CF_PLACEHOLDER_CREATE_INFO holds pointers, so every string Windows keeps a copy of
        // must stay where it is while the call goes through: pin the lot for its duration.
        var pinned = new List<GCHandle>();
        var creates = new CF_PLACEHOLDER_CREATE_INFO[items.Count];
        try {
            for (int i = 0; i < items.Count; i++) {
                var (name, entry) = items[i];
                // Folders carry their path as plain UTF-8 text. Files carry the JSON record that
                // Serve reads back through ReadIdentity.
                byte[] identity = entry is null
                    ? Encoding.UTF8.GetBytes(parentVaultPath.Length == 0 ? name : $"{parentVaultPath}/{name}")
                    : JsonSerializer.SerializeToUtf8Bytes(new MountIdentity {
                        Path = entry.Path,
                        Size = entry.Size,
                        ModifiedTicks = entry.ModifiedUtc.Ticks,
                        Sha256 = entry.Sha256,
                    }, MountJson.Default.MountIdentity);
                if (identity.Length > 4000) {
                    // Windows keeps this inside its own records; an absurdly long path keeps
                    // identifying the file by its leaf name instead of failing to appear.
                    identity = Encoding.UTF8.GetBytes(entry?.Path ?? name).Take(4000).ToArray();
                }

                // RelativeFileName is read as a null-terminated wide string, which is why the '\0'
                // is added.
                var leaf = GCHandle.Alloc((name + '\0').ToCharArray(), GCHandleType.Pinned);
                var ident = GCHandle.Alloc(identity, GCHandleType.Pinned);
                pinned.Add(leaf);
                pinned.Add(ident);

                // Folders have no vault entry, so they take the current time.
                DateTime time = entry?.ModifiedUtc ?? DateTime.UtcNow;
                long ticks = time.ToFileTimeUtc();
                creates[i] = new CF_PLACEHOLDER_CREATE_INFO {
                    RelativeFileName = leaf.AddrOfPinnedObject(),
                    CreationTime = ticks,
                    LastAccessTime = ticks,
                    LastWriteTime = ticks,
                    ChangeTime = ticks,
                    FileAttributes = entry is null
                        ? (uint)(FileAttributes.Directory | FileAttributes.NotContentIndexed)
                        : (uint)FileAttributes.NotContentIndexed,
                    FileSize = entry?.Size ?? 0,
                    FileIdentity = ident.AddrOfPinnedObject(),
                    FileIdentityLength = (uint)identity.Length,
                    // Everything is marked in sync (2); folders are also never populated on
                    // demand (1), since they are all created here.
                    Flags = (uint)(entry is null ? 3 : 2),
                };
            }
            fixed (CF_PLACEHOLDER_CREATE_INFO* arr = creates) {
                Check(CfCreatePlaceholders(parent, arr, (uint)creates.Length, 0, out _),
                    "list the vault in Explorer");
            }
        } finally {
            foreach (var handle in pinned) {
                handle.Free();
            }
        }
    }

    // ------------------------------------------------------------------ callbacks

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    static unsafe void OnFetchData(nint infoPtr, nint parametersPtr) {
        var info = (CF_CALLBACK_INFO*)infoPtr;
        // CF_CALLBACK_PARAMETERS.FetchData: the required offset and length.
        long required = *(long*)(parametersPtr + 16);
        long length = *(long*)(parametersPtr + 24);
        // No mount for this key means it has been disconnected. The request is still completed,
        // only with an error.
        if (!Connected.TryGetValue(info->ConnectionKey, out var mount)) {
            Fail(info, required, length);
            return;
        }
        try {
            mount.Serve(info, required, length);
        } catch {
            // Whatever went wrong, the program asking gets an error instead of Explorer
            // waiting forever on a read that stays open.
            Fail(info, required, length);
        }
    }

    /// <summary>
    /// Told the name of each program that asks for a file, and whether it was refused.
    /// </summary>
    public static Action<string, bool>? Asked { get; set; }

    unsafe void Serve(CF_CALLBACK_INFO* info, long requiredOffset, long requiredLength) {
        // Refusal goes by image file name only, compared without regard to case. A request with no
        // process information is never refused, and Asked then gets an empty name.
        bool refused = IsPictureTaker(info, out string exe);
        Asked?.Invoke(exe, refused);
        if (refused) {
            Interlocked.Increment(ref _refused);
            Fail(info, requiredOffset, requiredLength);
            return;
        }

        // A request is failed if its identity is not a file record or names a path the index no
        // longer holds.
        var identity = ReadIdentity(new ReadOnlySpan<byte>((void*)info->FileIdentity, (int)info->FileIdentityLength));
        var entry = identity is null ? null : _index.Find(identity.Path);
        if (entry is null) {
            Fail(info, requiredOffset, requiredLength);
            return;
        }

        // The stream is disposed on every path, which clears its plaintext buffer.
        using var output = new TransferStream(info);
        try {
            VaultStore.Decrypt(_index, entry, output);
            output.Finish();
            Interlocked.Increment(ref _fetched);
        } catch {
            // Windows insists every requested range is completed exactly once: finish what
            // was sent, error out the rest, and let nothing fail it a second time.
            output.FailRest(requiredOffset, requiredLength);
        }
    }

    static unsafe bool IsPictureTaker(CF_CALLBACK_INFO* info, out string exe) {
        exe = "";
        if (info->ProcessInfo == nint.Zero) {
            return false;
        }
        // CF_PROCESS_INFO.ImagePath
        nint imagePath = *(nint*)(info->ProcessInfo + 8);
        if (imagePath == nint.Zero) {
            return false;
        }
        exe = Path.GetFileName(Marshal.PtrToStringUni(imagePath) ?? "");
        return PictureTakers.Contains(exe, StringComparer.OrdinalIgnoreCase);
    }

    static unsafe void Fail(CF_CALLBACK_INFO* info, long offset, long length) {
        // Passing a null buffer with a failure status completes the given range as an error.
        Transfer(info, nint.Zero, offset, length, unchecked((int)0xC0000001) /* STATUS_UNSUCCESSFUL */);
    }

    static unsafe int Transfer(CF_CALLBACK_INFO* info, nint buffer, long offset, long length, int status) {
        var op = new CF_OPERATION_INFO {
            StructSize = (uint)sizeof(CF_OPERATION_INFO),
            Type = 0, // CF_OPERATION_TYPE_TRANSFER_DATA
            ConnectionKey = info->ConnectionKey,
            TransferKey = info->TransferKey,
            RequestKey = info->RequestKey,
        };
        var p = new CF_OPERATION_PARAMETERS_TRANSFER {
            ParamSize = 40,
            CompletionStatus = status,
            Buffer = buffer,
            Offset = offset,
            Length = length,
        };
        return CfExecute(&op, &p);
    }

    /// <summary>A reader that goes away needs nothing done here.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    static void OnCancel(nint infoPtr, nint parametersPtr) {
    }

    // ------------------------------------------------------------------ lock back

    /// <summary>
    /// Writes the folder's changes back into the vault and removes the folder.  Refuses
    /// while a file in it is still open somewhere.
    /// </summary>
    public int LockBack(IProgress<double>? progress = null) {
        RequireNothingHeld(Record);
        // This check runs before disconnecting, so a refusal leaves the mount connected and still
        // serving files.
        DisconnectQuietly();
        return LockBack(Record, progress);
    }

    /// <summary>
    /// Library-level counterpart the lock command uses: no connection of its own, so it can
    /// finish off a mount an earlier process left behind.
    /// </summary>
    public static int LockBack(MountRecord record, IProgress<double>? progress = null) {
        // Only a readable record on disk with a different nonce stops this. A missing or
        // unreadable record does not.
        if (!StillCurrent(record)) {
            // A newer mount of the same vault owns the record now: this one is not ours
            // to finish.
            return 0;
        }
        if (!Directory.Exists(record.Folder)) {
            // The folder is already gone: there is nothing of ours to write back.
            TryUnregister(record.Folder);
            Forget(record);
            return 0;
        }
        RequireNothingHeld(record);

        var (puts, moves, deletes) = Plan(record);
        int edited = puts.Count + moves.Count + deletes.Count;

        // With no edits the vault is never touched, so a drive that is not connected does not
        // block removing the folder.
        if (edited > 0) {
            if (!VaultIsThere(record)) {
                // The vault was saved on a drive that is not plugged in.  Pulling the mount
                // now would throw the edits away for good (the placeholders still name the
                // old bytes), so they stay exactly where they are, as clear files, until the
                // drive is back and this is run again.
                throw new FilesLockException(
                    "The drive this vault is on is not connected, so the changed files were kept on this computer. Plug it in, then lock it again.");
            }
            // Renames first, so a put that reuses one of those names cannot collide while
            // the old name is still taken. Each passes through a name of its own, so a rename
            // onto a name another rename frees ("b" to "c", "a" to "b") overwrites nothing.
            var aside = moves.Select(_ => ".flock-moving-" + Guid.NewGuid().ToString("N")).ToList();
            for (int i = 0; i < moves.Count; i++) {
                VaultStore.Move(record.VaultRoot, moves[i].Old, aside[i]);
            }
            for (int i = 0; i < moves.Count; i++) {
                VaultStore.Move(record.VaultRoot, aside[i], moves[i].New);
            }
            // The total is at least 1, so it is never zero, even when there is nothing to put or
            // every put is empty. For example, puts of 300 and 700 bytes report from 0 and from
            // 300 out of 1000.
            long totalBytes = Math.Max(1, puts.Sum(p => new FileInfo(p.Disk).Length));
            long reported = 0;
            foreach (var (vault, disk) in puts) {
                long length = new FileInfo(disk).Length;
                VaultStore.Put(record.VaultRoot, vault, disk, null,
                    new ScaledProgress(progress, reported, length, totalBytes), CancellationToken.None);
                reported += length;
            }
            if (deletes.Count > 0) {
                VaultStore.Delete(record.VaultRoot, deletes);
            }
        }

        // Files that were read but not changed still hold plaintext, so they are shredded too.
        TearDown(record, shredReadable: true);
        progress?.Report(1.0);
        // This counts files written, not renames or deletions.
        return puts.Count;
    }

    // ------------------------------------------------------------------ leftovers

    public static IReadOnlyList<MountRecord> Leftovers() {
        if (!Directory.Exists(RecordsFolder)) {
            return [];
        }
        var list = new List<MountRecord>();
        // Only *.json files are read, so a .tmp left by an interrupted Save is never taken for a
        // record.
        foreach (string file in Directory.EnumerateFiles(RecordsFolder, "*.json")) {
            try {
                var record = JsonSerializer.Deserialize(File.ReadAllBytes(file), MountJson.Default.MountRecord);
                if (record is not null) {
                    list.Add(record);
                }
            } catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) {
            }
        }
        return list;
    }

    /// <summary>The leftover mount of a vault, found by its root folder, or null.</summary>
    public static MountRecord? Leftover(string root) {
        try {
            string id = StoreWorkspace.IdOf(Path.GetFullPath(root));
            return Leftovers().FirstOrDefault(r => r.VaultId == id);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException) {
            return null;
        }
    }

    /// <summary>
    /// Whether the process that mounted this vault is still alive, per the record.
    /// <para>
    /// The record names the process's start time as well as its id, because Task Manager
    /// can kill it and Windows then reuses the id for something else: an alive id alone
    /// would let a stale record after a kill look shown.
    /// </para>
    /// </summary>
    public static bool ShownElsewhere(MountRecord record) {
        // Pid 0 means no owner was recorded. This process's own id means the mount is here, not
        // elsewhere.
        if (record.OwnerPid == 0 || record.OwnerPid == Environment.ProcessId) {
            return false;
        }
        try {
            // GetProcessById throws ArgumentException when no process has that id, which reads as
            // not shown.
            using var process = System.Diagnostics.Process.GetProcessById(record.OwnerPid);
            if (process.HasExited) {
                return false;
            }
            long started = StartedTicks(process);
            // A start time that cannot be read counts as a match, so an owner whose start time is
            // hidden is taken as alive.
            return started == 0 || started == record.OwnerStarted;
        } catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
            return false;
        }
    }

    static long StartedTicks(System.Diagnostics.Process process) {
        try {
            // The value 0 stands for unknown, both in the record and for the process looked at.
            return process.StartTime.ToUniversalTime().Ticks;
        } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) {
            return 0;
        }
    }

    /// <summary>Whether the record on disk for this vault is still this one, or there is none.</summary>
    static bool StillCurrent(MountRecord record) {
        try {
            string file = RecordFile(record.VaultId);
            if (!File.Exists(file)) {
                return true;
            }
            var current = JsonSerializer.Deserialize(File.ReadAllBytes(file), MountJson.Default.MountRecord);
            return current is null || current.Nonce == record.Nonce;
        } catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) {
            return true;
        }
    }

    /// <summary>Whether the machine still has a record stating this vault is open.</summary>
    public static bool IsShown(MountRecord record) => File.Exists(RecordFile(record.VaultId));

    /// <summary>
    /// Whether anything would stop this folder being unmounted safely: a file inside it
    /// that holds its contents and is open in another program.
    /// </summary>
    public static bool AnyHeld(MountRecord record) {
        try {
            RequireNothingHeld(record);
            return false;
        } catch (FilesLockException) {
            // Errors reading the folder also count as held, so an unreadable state never reports
            // the folder free.
            return true;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return true;
        }
    }

    /// <summary>
    /// The newest edit in the folder, as the machine's own clock sees it, or null when
    /// there is nothing to look at.
    /// <para>
    /// Dehydrated files are skipped: their timestamp is the one from the vault index, which
    /// says nothing about when anything here was last touched.
    /// </para>
    /// </summary>
    public static DateTime? LastWrite(MountRecord record) {
        if (!Directory.Exists(record.Folder)) {
            return null;
        }
        DateTime? newest = null;
        foreach (var (file, attributes) in FilesIn(record.Folder)) {
            if (IsDehydrated(attributes)) {
                continue;
            }
            var at = File.GetLastWriteTimeUtc(file);
            if (newest is null || at > newest) {
                newest = at;
            }
        }
        return newest;
    }

    static LockPlan Plan(MountRecord record) {
        var puts = new List<(string, string)>();
        var moves = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (file, attributes) in FilesIn(record.Folder)) {
            string path;
            try {
                path = VaultStore.NormalisePath(Path.GetRelativePath(record.Folder, file));
            } catch (FilesLockException) {
                continue; // Names with no place in a vault.
            }
            present.Add(path);

            var identity = PlaceholderIdentity(file);
            // A file with no identity was made in the folder rather than by the mount, so it is
            // written back in whole.
            if (identity is null) {
                puts.Add((path, file));
                continue;
            }
            seen.Add(identity.Path);
            // A file that was renamed and also edited gets both a move and a put. LockBack runs
            // the moves first, so the put lands on the new name.
            if (!string.Equals(identity.Path, path, StringComparison.Ordinal)) {
                moves.Add((identity.Path, path));
            }
            // A dehydrated placeholder is whatever the last mount put in it: either way the
            // vault already holds it, so there is nothing to write back.
            if (!IsDehydrated(attributes) && !VaultStore.Unchanged(file, identity.Size, identity.ModifiedTicks, identity.Sha256)) {
                puts.Add((path, file));
            }
        }

        // A file that is neither present nor moved was deleted in Explorer.
        var deletes = record.Paths.Where(p => !seen.Contains(p) && !present.Contains(p)).ToList();
        return new LockPlan(puts, moves, deletes);
    }

    /// <summary>Refuses rather than pulling the drive out from under something still writing.</summary>
    static void RequireNothingHeld(MountRecord record) {
        if (!Directory.Exists(record.Folder)) {
            return;
        }
        foreach (var (file, attributes) in FilesIn(record.Folder)) {
            // Dehydrated files hold no contents here and are not opened.
            if (IsDehydrated(attributes)) {
                continue;
            }
            try {
                // Opening for read and write with no sharing throws IOException whenever another
                // handle is open on the file.
                using var _ = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                throw new FilesLockException(
                    $"'{Path.GetFileName(file)}' is open in another program. Close it there, then lock the folder again.");
            } catch (UnauthorizedAccessException) {
                // Unreadable to us: nothing to tell from it.
            }
        }
    }

    static void TearDown(MountRecord record, bool shredReadable) {
        TryUnregister(record.Folder);
        if (Directory.Exists(record.Folder)) {
            foreach (var (file, attributes) in FilesIn(record.Folder)) {
                try {
                    if (shredReadable && !IsDehydrated(attributes)) {
                        // A file that holds its contents here holds plaintext, so it is not
                        // just unlinked but overwritten.
                        SecureDelete.Shred(file, 1);
                    } else {
                        // A dehydrated file holds no bytes here, so it is only deleted.
                        File.Delete(file);
                    }
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                }
            }
            try {
                Directory.Delete(record.Folder, recursive: true);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            }
        }
        if (!Directory.Exists(record.Folder)) {
            Forget(record);
        }
        // A folder that is still there keeps its record: that state is still one the next
        // lock or unlock has to find.
    }

    static IEnumerable<(string File, FileAttributes Attributes)> FilesIn(string folder) {
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) {
            FileAttributes attributes;
            try {
                // A file whose attributes cannot be read is left out for every caller. It is not
                // planned, not checked for being held and not shredded on its own.
                attributes = File.GetAttributes(file);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                continue;
            }
            yield return (file, attributes);
        }
    }

    /// <summary>
    /// Either bit alone marks a file with no local contents.
    /// </summary>
    static bool IsDehydrated(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | RecallOnDataAccess)) != 0;

    static MountIdentity? ReadIdentity(ReadOnlySpan<byte> bytes) {
        if (bytes.Length == 0) {
            return null;
        }
        try {
            // Only bytes starting with '{' are parsed, so the plain-text identities of folders
            // give null.
            if (bytes[0] == '{') {
                return JsonSerializer.Deserialize(bytes, MountJson.Default.MountIdentity);
            }
        } catch (JsonException) {
            return null;
        }
        return null;
    }

    /// <summary>Whether the drive the vault lives on carries the very same vault.</summary>
    static bool VaultIsThere(MountRecord record) {
        try {
            // Both checks are needed. A folder at the same root that holds a different vault has a
            // different id.
            return FolderVault.IsVault(record.VaultRoot) && StoreWorkspace.IdOf(record.VaultRoot) == record.VaultId;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or FilesLockException or ArgumentException) {
            return false;
        }
    }

    void DisconnectQuietly() {
        if (_key == 0) {
            return;
        }
        // The mount leaves the map before the disconnect, so a callback arriving meanwhile is
        // failed instead of reaching a mount that is going away.
        Connected.TryRemove(_key, out _);
        try {
            CfDisconnectSyncRoot(_key);
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
        }
        // Resetting the key to 0 makes a second call do nothing, for example Dispose after
        // LockBack.
        _key = 0;
    }

    static void TryUnregister(string folder) {
        try {
            CfUnregisterSyncRoot(folder);
        } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
        }
    }

    static void Check(int hr, string what) {
        // Negative HRESULTs are failures, while zero and positive ones pass.
        if (hr < 0) {
            throw new FilesLockException($"Windows could not {what} (0x{hr:X8}).");
        }
    }

    // ------------------------------------------------------- persistence (records)

    // Settable so a harness can keep its junk out of the real record area.
    internal static string RecordsFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock", "Mounts");

    internal static string FoldersParent { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FilesLock", "Vaults");

    static string RecordFile(string id) => Path.Combine(RecordsFolder, id + ".json");

    static void Save(MountRecord record) {
        Directory.CreateDirectory(RecordsFolder);
        string file = RecordFile(record.VaultId);
        string temp = file + ".tmp";
        // The record is written beside the real file and then moved over it, so a crash never
        // leaves a half-written record under the real name.
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(record, MountJson.Default.MountRecord));
        File.Move(temp, file, overwrite: true);
    }

    static void Forget(MountRecord record) {
        try {
            File.Delete(RecordFile(record.VaultId));
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
        }
    }

    public void Dispose() => DisconnectQuietly();

    // ------------------------------------------------------------- native plumbing

    sealed record LockPlan(List<(string Vault, string Disk)> Puts, List<(string Old, string New)> Moves, List<string> Deletes);

    /// <summary>
    /// Writes a file's bytes through the filter's transfer call.  The calls are issued
    /// synchronously from inside the request's callback, so one pinned buffer, reused for
    /// each call, is enough.
    /// </summary>
    sealed unsafe class TransferStream : Stream {
        /// <summary>
        /// The buffer is allocated pinned, so the address handed to Transfer stays valid. It holds
        /// plaintext and is cleared on Dispose.
        /// </summary>
        private readonly byte[] _buffer = GC.AllocateArray<byte>(Piece, pinned: true);
        private int _filled;
        private long _sent;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _sent + _filled;
        public override long Position { get => Length; set => throw new NotSupportedException(); }

        CF_CALLBACK_INFO* _info;

        public TransferStream(CF_CALLBACK_INFO* info) => _info = info;

        public override void Flush() { }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        // Bytes are handed to Windows a mebibyte at a time.
        const int Piece = 1 << 20;

        public override void Write(ReadOnlySpan<byte> data) {
            while (data.Length > 0) {
                // This fills the pinned buffer and sends it each time it holds a full piece. For
                // example, 2.5 MiB written into an empty buffer sends two 1 MiB pieces and keeps
                // 0.5 MiB back until Finish.
                int take = Math.Min(Piece - _filled, data.Length);
                data[..take].CopyTo(new Span<byte>(_buffer, _filled, take));
                _filled += take;
                data = data[take..];
                if (_filled == Piece) {
                    Send();
                }
            }
        }

        void Send() {
            if (_filled == 0) {
                return;
            }
            fixed (byte* p = _buffer) {
                // Bytes go out at _sent, which counts from the start of the file and not from the
                // requested offset. The whole file is always sent in order, which matches the full
                // hydration policy set at registration.
                int hr = Transfer(_info, (nint)p, _sent, _filled, 0);
                if (hr < 0) {
                    throw new IOException($"Windows did not take the file (0x{hr:X8}).");
                }
            }
            _sent += _filled;
            _filled = 0;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// This sends the last partial piece. Without it, a file whose size is not a whole number
        /// of mebibytes would lose its tail.
        /// </summary>
        public void Finish() => Send();

        public void FailRest(long requiredOffset, long requiredLength) {
            // Only what lies past both the bytes already sent and the start of the request is
            // failed. For example, a request for offset 0 and length 3 MiB that broke after 1 MiB
            // was sent fails 1 MiB to 3 MiB, a length of 2 MiB.
            long sent = Math.Max(_sent, requiredOffset);
            long end = requiredOffset + requiredLength;
            if (end > sent) {
                Fail(_info, sent, end - sent);
            }
        }

        protected override void Dispose(bool disposing) {
            CryptographicClear();
            base.Dispose(disposing);
        }

        void CryptographicClear() => Array.Clear(_buffer);
    }

    // ------------------------------------------------------------------ interop

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern unsafe int CfRegisterSyncRoot(string path, CF_SYNC_REGISTRATION* registration, CF_SYNC_POLICIES* policies, int flags);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern int CfUnregisterSyncRoot(string path);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern unsafe int CfConnectSyncRoot(string path, CF_CALLBACK_REGISTRATION* table, nint context, int flags, out long key);

    [DllImport("cldapi.dll")]
    static extern int CfDisconnectSyncRoot(long key);

    [DllImport("cldapi.dll", CharSet = CharSet.Unicode)]
    static extern unsafe int CfCreatePlaceholders(string baseDirectory, CF_PLACEHOLDER_CREATE_INFO* infos, uint count, int flags, out uint processed);

    [DllImport("cldapi.dll")]
    static extern unsafe int CfExecute(CF_OPERATION_INFO* info, CF_OPERATION_PARAMETERS_TRANSFER* parameters);

    [DllImport("cldapi.dll")]
    static extern unsafe int CfGetPlaceholderInfo(SafeFileHandle handle, int infoClass, byte* buffer, uint length, out uint returned);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [StructLayout(LayoutKind.Sequential)]
    struct CF_SYNC_REGISTRATION {
        public uint StructSize;
        public nint ProviderName;
        public nint ProviderVersion;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public Guid ProviderId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CF_SYNC_POLICIES {
        public uint StructSize;
        public ushort HydrationPrimary;
        public ushort HydrationModifier;
        public ushort PopulationPrimary;
        public ushort PopulationModifier;
        public uint InSync;
        public uint HardLink;
        public uint PlaceholderManagement;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CF_PLACEHOLDER_CREATE_INFO {
        public nint RelativeFileName;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
        public uint Padding;
        public long FileSize;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public uint Flags;
        public int Result;
        public long CreateUsn;
    }

    /// <summary>
    /// Transfer relies on these explicit offsets and the 48-byte size exactly as they are.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    struct CF_OPERATION_PARAMETERS_TRANSFER {
        [FieldOffset(0)] public uint ParamSize;
        [FieldOffset(8)] public uint Flags;
        [FieldOffset(12)] public int CompletionStatus;
        [FieldOffset(16)] public nint Buffer;
        [FieldOffset(24)] public long Offset;
        [FieldOffset(32)] public long Length;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CF_OPERATION_INFO {
        public uint StructSize;
        public int Type;
        public long ConnectionKey;
        public long TransferKey;
        public nint CorrelationVector;
        public nint SyncStatus;
        public long RequestKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CF_CALLBACK_REGISTRATION {
        public int Type;
        public nint Callback;
    }

    // The managed counterpart of Windows' CF_CALLBACK_INFO, on a 64-bit platform.
    [StructLayout(LayoutKind.Sequential)]
    struct CF_CALLBACK_INFO {
        /// <summary>
        /// Reordering or retyping any field shifts ConnectionKey, FileIdentity, ProcessInfo and the
        /// keys that the callbacks read.
        /// </summary>
        public uint StructSize;
        public long ConnectionKey;
        public nint CallbackContext;
        public nint VolumeGuidName;
        public nint VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public nint SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public nint FileIdentity;
        public uint FileIdentityLength;
        public nint NormalizedPath;
        public long TransferKey;
        public byte PriorityHint;
        public nint CorrelationVector;
        public nint ProcessInfo;
        public long RequestKey;
    }
}
