using System;

namespace FilesLock.Licensing;

/// <summary>The time the licence is judged at, from the machine clock and the marks the store keeps.</summary>
public static class LicenseClock
{
    /// <summary>How far the machine clock may stand behind the high-water mark; the verifier refuses beyond it.</summary>
    private static readonly TimeSpan Tolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// The furthest of the machine clock, the high-water mark and the newest server time, so a
    /// clock set back within the tolerance cannot stretch a licence. A clock set back further is
    /// returned as it is, so the verifier sees it against the mark and reports ClockTampered.
    /// </summary>
    public static DateTimeOffset Effective(DateTimeOffset machine, DateTimeOffset? highWater, DateTimeOffset? serverSeen)
    {
        if (highWater is DateTimeOffset mark && machine < mark - Tolerance)
        {
            return machine;
        }
        DateTimeOffset effective = machine;
        if (highWater is DateTimeOffset h && h > effective)
        {
            effective = h;
        }
        if (serverSeen is DateTimeOffset s && s > effective)
        {
            effective = s;
        }
        return effective;
    }

    /// <summary>
    /// The server time to witness from a verified answer, in UTC. The machine clock plays no part:
    /// a clock set back must not be able to refuse the server's signed time.
    /// </summary>
    public static DateTimeOffset? AcceptServerTime(DateTimeOffset server, DateTimeOffset machine) => server.ToUniversalTime();
}
