namespace FilesLock.Core;

/// <summary>
/// The half of the mount that talks to the cloud filter itself: connecting the callbacks, and
/// reading back the identity a placeholder was made with.
/// </summary>
public sealed partial class ExplorerMount {
    /// <summary>
    /// The table Windows calls through: data wanted, and data no longer wanted. It ends with a
    /// NONE entry, and is allocated pinned once so it stays where Windows was told it is.
    /// </summary>
    static readonly CF_CALLBACK_REGISTRATION[] Callbacks = MakeCallbacks();

    static unsafe CF_CALLBACK_REGISTRATION[] MakeCallbacks() {
        var table = GC.AllocateArray<CF_CALLBACK_REGISTRATION>(3, pinned: true);
        table[0] = new CF_CALLBACK_REGISTRATION {
            Type = 0, // CF_CALLBACK_TYPE_FETCH_DATA
            Callback = (nint)(delegate* unmanaged[Stdcall]<nint, nint, void>)&OnFetchData,
        };
        table[1] = new CF_CALLBACK_REGISTRATION {
            Type = 2, // CF_CALLBACK_TYPE_CANCEL_FETCH_DATA
            Callback = (nint)(delegate* unmanaged[Stdcall]<nint, nint, void>)&OnCancel,
        };
        table[2] = new CF_CALLBACK_REGISTRATION { Type = -1 }; // CF_CALLBACK_TYPE_NONE ends the table
        return table;
    }

    /// <summary>
    /// Connects this mount's callbacks to its registered folder. Windows is asked for the
    /// process behind every request, which is how picture takers are told apart.
    /// </summary>
    unsafe void Connect() {
        fixed (CF_CALLBACK_REGISTRATION* table = Callbacks) {
            Check(CfConnectSyncRoot(Folder, table, nint.Zero, 2 /* CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO */, out _key),
                "connect the vault to Explorer");
        }
        Connected[_key] = this;
    }

    /// <summary>
    /// The record a placeholder was made with, or null for a file that is no placeholder of ours:
    /// one made in the folder, or a folder's plain-text identity.
    /// </summary>
    static unsafe MountIdentity? PlaceholderIdentity(string file) {
        // Reading attributes only: the file is neither opened for its contents nor brought down.
        using var handle = CreateFile(file, 0x80 /* FILE_READ_ATTRIBUTES */, 7 /* share read, write and delete */,
            nint.Zero, 3 /* OPEN_EXISTING */, 0, nint.Zero);
        if (handle.IsInvalid) {
            return null;
        }
        // CF_PLACEHOLDER_BASIC_INFO: the identity's length at 24 and its bytes from 28. Identities
        // are cut to 4000 bytes when made, so this buffer always holds a whole one.
        var buffer = new byte[28 + 4096];
        fixed (byte* info = buffer) {
            if (CfGetPlaceholderInfo(handle, 0 /* CF_PLACEHOLDER_INFO_BASIC */, info, (uint)buffer.Length, out _) < 0) {
                return null;
            }
            uint length = *(uint*)(info + 24);
            return ReadIdentity(buffer.AsSpan(28, (int)Math.Min(length, (uint)buffer.Length - 28)));
        }
    }
}
