using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using FilesLock.Core;

namespace FilesLock.Wpf.Infrastructure;

/// <summary>
/// Everything opened on purpose — used from another program or by hand in the app. It is
/// what powers Home's "Open now", the tray's "Lock all open", and the <b>timer</b> that locks
/// quiet open files on its own.
/// </summary>
/// <remarks>
/// Entries taken on again are recognised by case-insensitive path, so the same file found twice
/// is one entry, not two
/// </remarks>
public static class Sessions
{
    /// <summary>
    /// Not synchronised. CommitWork and CommitAllWork, the parts meant for a worker thread, never
    /// touch this list; adding and removing happen in the other methods.
    /// </summary>
    private static readonly List<OpenSession> Open = [];
    private static DispatcherTimer? _timer;

    /// <summary>How often the timer looks at what is open — seldom, because a file idle for
    /// minutes is not in any hurry, and looking is what costs the CPU.</summary>
    private static readonly TimeSpan Beat = TimeSpan.FromSeconds(10);

    /// <summary>Whatever is open right now — safe to read, never null.</summary>
    public static IReadOnlyList<OpenSession> All => Open;

    /// <summary>How many files are open at this moment — the tray tooltip's job.</summary>
    public static int Count => Open.Count;

    /// <summary>
    /// Raised whenever somebody should rebuild their surface — every window showing open files
    /// refreshes itself when it hears it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// ONE signal for every reason to change: a file opened or closed, a timer closing one,
    /// a failed lock, a warning given or taken back
    /// </para>
    /// <para>
    /// Each surface paints itself again on it, so nothing has to call anything in order not to
    /// forget a surface
    /// </para>
    /// </remarks>
    public static event Action? Changed;

    /// <summary>
    /// Raised when an open file has been quiet for too long — the caller puts up the message and
    /// calls <see cref="KeepOpen"/> when the file is to stay open
    /// </summary>
    public static event Action<OpenSession>? Warning;

    /// <summary>Remembers what has been opened, so the tray can lock it back without you having
    /// to come back here.</summary>
    public static void Add(OpenSession session)
    {
        Open.Add(session);
        // AdoptStores finds vaults opened end to end and drives again from their own leftovers, so
        // only the other kinds go into the journal that AdoptFound reads.
        if (!session.IsStore && !session.IsMount)
        {
            OpenJournal.Remember(session.Location);
        }
        Start();
        Changed?.Invoke();
    }

    /// <summary>
    /// Puts back anything the last program left open when it went away without using Lock.
    /// </summary>
    /// <remarks>
    /// Only the entries not already recognised — the same file met again is one entry, whoever
    /// found it first.
    /// </remarks>
    /// <returns>How many were taken on again.</returns>
    public static int AdoptFound(IEnumerable<OpenItem> items)
    {
        var taken = 0;
        foreach (var item in items)
        {
            // Full paths, so a relative and an absolute spelling of one file, or differing
            // separators, compare equal.
            var known = Open.Any(s => string.Equals(
                Path.GetFullPath(s.WorkingPath), Path.GetFullPath(item.WorkingPath),
                StringComparison.OrdinalIgnoreCase));
            if (known) continue;

            var session = OpenSession.For(item);
            // Added at once, so a second copy of the same item later in this batch is already
            // known and skipped.
            Open.Add(session);
            OpenJournal.Remember(session.Location);   // it is open again, so it is to remember it again
            taken++;
        }

        // When nothing is taken there is no repaint and no timer start, so a Sync that finds
        // nothing new stays quiet.
        if (taken > 0)
        {
            Start();
            Changed?.Invoke();
        }
        return taken;
    }

    /// <summary>Drops the sessions that are no longer open; a disconnected drive counts as still open.</summary>
    /// <returns>What was just dropped from the list.</returns>
    public static IReadOnlyList<OpenSession> Prune()
    {
        // Listed first, because removing from Open while its query is still being walked would
        // throw.
        var dropped = Open.Where(s => !s.IsStillOpen()).ToList();
        if (dropped.Count == 0) return dropped;

        foreach (var session in dropped)
        {
            Open.Remove(session);
            session.Forget();
        }
        Changed?.Invoke();
        return dropped;
    }

    /// <summary>Pruning plus putting back anything the last program left open, so an open file
    /// is never invisible.</summary>
    public static void Sync()
    {
        // Prune before adopting, or a stale entry with the same working path would block the fresh
        // one from being taken on.
        Prune();
        AdoptFound(OpenJournal.Recall());
        AdoptStores();
    }

    /// <summary>
    /// Puts back anything the last run left behind — a mounted drive Explorer still shows, a
    /// folder still being worked in and a copy outside its vault — so the <b>timer still locks</b>
    /// them.
    /// </summary>
    /// <returns>How many were taken on again.</returns>
    public static int AdoptStores(bool leftOpen = true)
    {
        // leftOpen only reaches the vault workspaces; the drive and copy factories always mark
        // their sessions as left open.
        var taken = 0;

        foreach (var mount in ExplorerMount.Leftovers())
        {
            // One this program did not show — another running copy — is not an orphan to be
            // taken on as our own.
            if (ExplorerMount.ShownElsewhere(mount)) continue;

            var known = Open.Any(s => string.Equals(
                s.WorkingPath, mount.Folder, StringComparison.OrdinalIgnoreCase));
            if (known) continue;

            Open.Add(OpenSession.For(mount));
            taken++;
        }

        foreach (var workspace in StoreWorkspace.All())
        {
            var known = Open.Any(s => string.Equals(
                s.WorkingPath, workspace.FilesFolder, StringComparison.OrdinalIgnoreCase));
            if (known) continue;

            Open.Add(OpenSession.For(workspace, leftOpen));
            taken++;
        }

        foreach (var copy in ComputerCopies.Left())
        {
            if (Open.Any(s => string.Equals(
                    s.WorkingPath, copy.Working, StringComparison.OrdinalIgnoreCase))) continue;
            Open.Add(OpenSession.For(copy));
            taken++;
        }

        if (taken > 0)
        {
            Start();
            Changed?.Invoke();
        }
        return taken;
    }

    /// <summary>
    /// Locks one session back without a user secret and forgets it.
    /// </summary>
    /// <remarks>
    /// The work is <b>synchronous</b> file work
    /// </remarks>
    public static void Commit(OpenSession session)
    {
        // If the lock throws, Settle is not reached and the session stays in the list.
        CommitWork(session, null);
        Settle(session);
    }

    /// <summary>A session locked back with a user secret — otherwise the same as
    /// <see cref="Commit(OpenSession)"/>.</summary>
    public static void Commit(OpenSession session, string secret)
    {
        CommitWork(session, secret);
        Settle(session);
    }

    /// <summary>Locks one session back — the actual work, on its own so a box can run it off
    /// the UI thread.</summary>
    public static void CommitWork(OpenSession session, string? secret,
        IProgress<double>? sealing = null, IProgress<double>? removing = null)
    {
        // This only forgets; taking the session off the list is left to Settle, so this part can
        // run off the UI thread.
        if (!session.IsStillOpen())
        {
            session.Forget();   // it has gone without saying — there is nothing to lock
            return;
        }
        // The progress reporters are used only without a secret; the secret path reports nothing.
        if (secret is null) session.Commit(sealing, removing);
        else session.Commit(secret);
    }

    /// <summary>Forgets a session that has been locked back.</summary>
    public static void Settle(OpenSession session)
    {
        Open.Remove(session);
        Changed?.Invoke();
    }

    /// <summary>Drops the change of one session and forgets it.</summary>
    public static void Discard(OpenSession session)
    {
        session.Discard();
        Open.Remove(session);
        Changed?.Invoke();
    }

    /// <summary>Takes back the warning about a quiet file, so it stays open.</summary>
    public static void KeepOpen(OpenSession session)
    {
        session.WarnedAt = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Locks every session back — walking the list and committing each in turn — and says which
    /// stayed open and why.
    /// </summary>
    /// <remarks>
    /// SYNCHRONOUS file work. A session that needs a secret is counted and left; nothing is asked here
    /// </remarks>
    /// <returns>What stayed open, ready to name.</returns>
    public static IReadOnlyList<StuckSession> CommitAll()
    {
        // A snapshot, so the work can walk it while Open stays untouched until SettleAll.
        var (done, stuck) = CommitAllWork(Open.ToList());
        SettleAll(done);
        return stuck;
    }

    /// <summary>
    /// The locking of every session, EXCEPT forgetting what was done — split so the work can run off
    /// the UI thread.
    /// </summary>
    public static (List<OpenSession> Done, List<StuckSession> Stuck) CommitAllWork(
        IReadOnlyList<OpenSession> sessions)
    {
        var done = new List<OpenSession>();
        var stuck = new List<StuckSession>();
        foreach (var session in sessions)
        {
            // The first match wins, so each stuck session gets one reason. AutoLocking comes first
            // so a lock the timer is already running is not started a second time.
            if (session.AutoLocking)
            {
                stuck.Add(new StuckSession(session, Loc.T("session.reasonLocking")));
            }
            else if (session.IsStrayCopy)
            {
                stuck.Add(new StuckSession(session, Loc.T("session.reasonStray")));
            }
            else if (!session.IsReachable)
            {
                stuck.Add(new StuckSession(session, Loc.T("session.reasonUnreachable")));
            }
            else if (session.NeedsSecret)
            {
                stuck.Add(new StuckSession(session, Loc.T("session.reasonNoSecret")));
            }
            else
            {
                try
                {
                    // A session that has already gone counts as done, so it still leaves the list.
                    if (session.IsStillOpen()) session.Commit();
                    else session.Forget();
                    done.Add(session);
                }
                // Every app failure — a disc, a store — and nothing else, so a
                // crash still reaches the crash box
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or FilesLockException)
                {
                    stuck.Add(new StuckSession(session, ErrorText.For(ex)));
                }
            }
        }
        return (done, stuck);
    }

    /// <summary>Forgets the sessions <see cref="CommitAllWork"/> finished.</summary>
    public static void SettleAll(IEnumerable<OpenSession> done)
    {
        foreach (var session in done) Open.Remove(session);
        Changed?.Invoke();
    }

    /// <summary>
    /// A session that has come to rest — routed through the same commit the app already has,
    /// and marked while it goes
    /// </summary>
    private static async Task AutoLock(OpenSession session)
    {
        // Set before the await, so ticks during the work skip it and CommitAll reports it as
        // locking.
        session.AutoLocking = true;
        try
        {
            // OFF the UI thread — this can be hashing or removing half a drive, and the app
            // must not freeze for it.
            await Task.Run(() => CommitWork(session, null));
            // This runs after the await on the dispatcher context the timer tick started from, so
            // the list is changed there.
            Settle(session);
        }
        // Every app failure and nothing else, so a real crash still reaches the crash box
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or FilesLockException)
        {
            // The warning is cleared so the session can be warned afresh. For example, a failure
            // at 10:00 is skipped by every tick until 10:05.
            session.WarnedAt = null;
            session.AutoLockProblem = ErrorText.For(ex);
            session.RetryAutoLockAfter = DateTimeOffset.UtcNow.AddMinutes(5);
            Changed?.Invoke();
        }
        finally
        {
            // In finally, so the flag drops on any exception, not only the caught ones.
            session.AutoLocking = false;
        }
    }

    /// <summary>Starts the <b>timer</b> the first time something is open — it stops again
    /// once nothing is.</summary>
    private static void Start()
    {
        // Called on every add, so there is one timer at most.
        if (_timer is not null) return;

        _timer = new DispatcherTimer { Interval = Beat };
        _timer.Tick += (_, _) => OnBeat();
        _timer.Start();
    }

    private static void OnBeat()
    {
        // Prune first, so dropping the last gone session also stops the timer on this tick.
        Prune();
        if (Open.Count == 0)
        {
            _timer?.Stop();   // wakes again with the next file — never wake for nothing
            _timer = null;
            return;
        }

        // Read once per tick and shared by every session below.
        var idle = UserPresence.IdleFor();
        var limit = AppSettings.Current.AutoLockAfter;

        // A copy — the lock itself takes entries out of the list while this looks through it
        foreach (var session in Open.ToList())
        {
            // A secret you have to type and a stray copy are never locked silently in the
            // background
            if (!session.CanAutoLock || session.AutoLocking) continue;

            if (session.RetryAutoLockAfter is { } retryAt && DateTimeOffset.UtcNow < retryAt)
                continue;   // a failed lock waits out its own window before being tried again

            // Nothing about it can be looked at while its drive is gone — it simply waits,
            // rather than counting as idle.
            if (!session.IsReachable) continue;

            var decision = AutoLockPolicy.Decide(
                idle, limit,
                heldOpen: session.IsHeldOpen(),
                sinceLastWrite: session.SinceLastWrite(),
                warnedAgo: session.WarnedAt is { } warnedAt ? DateTimeOffset.UtcNow - warnedAt : null);

            switch (decision)
            {
                // A Warn for a session already warned does nothing. That keeps the first WarnedAt,
                // so warnedAgo keeps growing towards the lock.
                case AutoLockAction.Warn when session.WarnedAt is null:  // a session is warned about only once
                    session.WarnedAt = DateTimeOffset.UtcNow;
                    Warning?.Invoke(session);
                    Changed?.Invoke();
                    break;
                case AutoLockAction.Lock:
                    // Not awaited, so the tick returns at once; the AutoLocking flag keeps later
                    // ticks off this session meanwhile.
                    _ = AutoLock(session);
                    break;
                case AutoLockAction.Wait when session.WarnedAt is not null:
                    // Somebody is using the file after all — the warning is taken back
                    session.WarnedAt = null;
                    Changed?.Invoke();
                    break;
            }
        }
    }

    /// <summary>Opens the working copy in whatever program is registered for it.</summary>
    public static void OpenInDefaultProgram(OpenSession session)
    {
        try
        {
            // UseShellExecute is false by default on .NET Core and later, and without it a
            // document path cannot be started.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            { FileName = session.WorkingPath, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
