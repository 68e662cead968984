using System.Collections.Generic;
using System.Linq;

namespace MeldeDor.Server.Network;

// Identical damage reports arriving within WindowMs of each other are
// collapsed here. Per-sender caps bound how many reports each sender may make.
public sealed class DamageDedupe
{
    public const long WindowMs = 120;
    public const int PerSecond = 30;
    public const int MaxKeys = 512;

    private readonly Dictionary<(bool victimIsPlayer, uint victimId, byte attackerKind,
                                 uint attackerId, byte cause, uint weapon), long> seen = new();
    private readonly Dictionary<uint, (long windowMs, int count)> rate = new();
    private long lastPurge;

    // True if the report should be processed; false if it's an echo or flooding.
    public bool Accept(in GameDamage d, long nowMs)
    {
        // Purges at most once per WindowMs. Otherwise expired keys would fill the map, and new
        // keys would be refused at MaxKeys.
        if (nowMs - lastPurge >= WindowMs)
        {
            lastPurge = nowMs;
            foreach (var k in seen.Where(kv => nowMs - kv.Value >= WindowMs).Select(kv => kv.Key).ToList())
                seen.Remove(k);
            foreach (var k in rate.Where(kv => nowMs - kv.Value.windowMs >= 1000).Select(kv => kv.Key).ToList())
                rate.Remove(k);
        }

        if (!rate.TryGetValue(d.ReporterId, out var win) || nowMs - win.windowMs >= 1000)
            win = (nowMs, 0);
        if (win.count >= PerSecond)
            return false;
        // Counted before the duplicate check, so echoes and reports refused by a full map still
        // use up the sender's quota.
        rate[d.ReporterId] = (win.windowMs, win.count + 1);

        var key = (d.VictimIsPlayer, d.VictimId, d.AttackerKind, d.AttackerId, d.Cause, d.Weapon);
        if (seen.TryGetValue(key, out long at))
        {
            // A rejected echo keeps the old timestamp, so repeats never stretch the window past
            // the first accepted report.
            if (nowMs - at < WindowMs) return false;
        }
        else if (seen.Count >= MaxKeys)
        {
            return false; // map full: don't track, don't relay, don't credit
        }
        seen[key] = nowMs;
        return true;
    }
}
