using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Net;

/// <summary>
/// Env-driven artificial network conditions for local testing. Control condition = <see cref="Off"/>.
///
/// <para>Only outbound traffic is simulated: everything leaving a process passes through
/// its local <see cref="NetSim"/>. Inbound is never delayed.</para>
/// </summary>
public sealed class NetProfile
{
    public const string EnvName = "MELDEDOR_NET_PROFILE";

    /// <summary>
    /// All four figures are zero, so IsOff holds and Send goes straight to the real peer.
    /// </summary>
    public static readonly NetProfile Off = new("off", 0, 0, 0);
    public static readonly NetProfile Good = new("good", 40, 10, 0);
    public static readonly NetProfile Medium = new("medium", 120, 30, 1);
    public static readonly NetProfile Bad = new("bad", 250, 80, 3);

    /// <summary>
    /// Parse compares against this list after lowercasing its input, so every profile name must
    /// stay lowercase to be reachable.
    /// </summary>
    public static IReadOnlyList<NetProfile> All { get; } = [Off, Good, Medium, Bad];

    private NetProfile(string name, int latencyMs, int jitterMs, double lossPercent)
    {
        Name = name;
        LatencyMs = latencyMs;
        JitterMs = jitterMs;
        LossPercent = lossPercent;
    }

    public string Name { get; }

    /// <summary>Fixed one-way delay.</summary>
    public int LatencyMs { get; }

    /// <summary>Symmetric per-packet ±jitter drawn from the seeded generator.</summary>
    public int JitterMs { get; }

    /// <summary>Per-packet loss probability in percent; see <see cref="NetSim.Plan"/>.</summary>
    public double LossPercent { get; }

    /// <summary>
    /// A zero or negative loss counts as none.
    /// </summary>
    public bool IsOff => LatencyMs == 0 && JitterMs == 0 && LossPercent <= 0;

    /// <summary>Resolves a profile name; unset/empty is <see cref="Off"/>. Unknown names throw.</summary>
    public static NetProfile Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Off;
        // Case and surrounding whitespace are ignored: " Bad " resolves to Bad.
        string wanted = text.Trim().ToLowerInvariant();
        foreach (NetProfile profile in All)
            if (profile.Name == wanted)
                return profile;
        throw new ArgumentException($"{EnvName}={text} is not a network profile: use off, good, medium or bad");
    }

    public static NetProfile FromEnvironment() => Parse(Environment.GetEnvironmentVariable(EnvName));

    /// <summary>One-way figures for logs and overlays.</summary>
    public string Describe() =>
        IsOff ? "off" : string.Create(CultureInfo.InvariantCulture, $"{Name} (one-way {LatencyMs} ms +-{JitterMs}, loss {LossPercent:0.##} %)");

    public override string ToString() => Name;
}

/// <summary>
/// The simulating seam: impairs <i>outbound</i> packets and releases them on a timer.
///
/// <para>Loss rules per delivery method: unreliable and sequenced packets may drop outright;
/// reliable packets are never dropped but pay one retransmit interval per lost take, up to
/// <see cref="MaxRetransmits"/> takes.</para>
///
/// <para>Every method but Unreliable stays order-correct after the delay: a send's due time is
/// clamped to at least the previous one for the same target — delayed, never reordered.
/// Unreliable packets may reorder under jitter.</para>
/// </summary>
public sealed class NetSim : IDisposable
{
    public const int MaxRetransmits = 4;
    public const string SeedEnvName = "MELDEDOR_NET_SEED";
    /// <summary>
    /// Fixed so that runs without an override repeat the same jitter and loss draws.
    /// </summary>
    public const int DefaultSeed = 20261130;

    private readonly Random rng;
    private readonly Func<long> clock;
    private readonly Action<object, byte[], DeliveryMethod> deliver;
    private readonly object gate = new();
    /// <summary>
    /// Packets with the same due time fall back to the enqueue sequence, so they leave in send
    /// order.
    /// </summary>
    private readonly PriorityQueue<Queued, (long Due, long Seq)> queue = new();
    /// <summary>
    /// Lanes key on object identity rather than Equals, so each target object keeps its own lane.
    /// </summary>
    private readonly Dictionary<object, long> lastDue = new(ReferenceEqualityComparer.Instance);
    private readonly Thread? pump;
    private long seq;
    private long dropped, delayed;
    private volatile bool disposed;

    public NetSim(
        NetProfile profile,
        int seed = DefaultSeed,
        bool autoPump = false,
        Func<long>? clock = null,
        Action<object, byte[], DeliveryMethod>? deliver = null)
    {
        Profile = profile;
        rng = new Random(seed);
        this.clock = clock ?? NowMs;
        this.deliver = deliver ?? DeliverToPeer;
        // The off profile gets no pump thread, since Send then bypasses the queue.
        if (autoPump && !profile.IsOff)
        {
            pump = new Thread(PumpLoop) { IsBackground = true, Name = "meldedor-netsim" };
            pump.Start();
        }
    }

    /// <summary>Process-wide instance configured from <see cref="NetProfile.EnvName"/>; deliveries fire on its pump thread.</summary>
    public static NetSim Shared => SharedInstance.Value;

    public NetProfile Profile { get; }

    /// <summary>Total packets dropped since start.</summary>
    public long Dropped => Interlocked.Read(ref dropped);

    /// <summary>Total packets that went through the delay queue since start.</summary>
    public long Delayed => Interlocked.Read(ref delayed);

    public int Pending
    {
        get
        {
            lock (gate)
                return queue.Count;
        }
    }

    /// <summary>Retransmit unit: one round trip, never below 20 ms.</summary>
    public static long RetransmitMs(NetProfile profile) =>
        Math.Max(20, 2L * profile.LatencyMs);

    /// <summary>
    /// Deterministic planner, the unit under test: the due time for one packet, or null
    /// when the packet is lost. Every method but Unreliable is clamped to the lane's
    /// previous due time.
    /// </summary>
    /// <param name="laneLastDue">The lane's previous due time; updated on return.</param>
    public long? Plan(DeliveryMethod method, long nowMs, ref long laneLastDue)
    {
        long delay;
        // Random is not thread-safe, so every draw happens under the gate. Enqueue already holds
        // it when calling here, and the lock is re-entrant.
        lock (gate)
        {
            delay = Profile.LatencyMs;
            // Random.Next excludes its upper bound, hence the +1. Good draws 40 + [-10, 10], which
            // is 30 to 50 ms.
            if (Profile.JitterMs > 0)
                delay += rng.Next(-Profile.JitterMs, Profile.JitterMs + 1);

            if (Profile.LossPercent > 0)
            {
                // Reliable methods turn loss into delay, capped at MaxRetransmits intervals. Bad
                // adds at most 4 × 500 = 2000 ms.
                bool reliable = method is DeliveryMethod.ReliableUnordered or DeliveryMethod.ReliableOrdered or DeliveryMethod.ReliableSequenced;
                if (!reliable)
                {
                    // NextDouble lies in [0, 1) and is scaled to percent. Medium drops when the
                    // scaled draw is below 1, about one packet in a hundred.
                    if (rng.NextDouble() * 100 < Profile.LossPercent)
                    {
                        // The return comes before the lane update, so a dropped packet never
                        // pushes later ones back.
                        Interlocked.Increment(ref dropped);
                        return null;
                    }
                }
                else
                {
                    // Each lost take costs one retransmit interval.
                    for (int takes = 0; takes < MaxRetransmits && rng.NextDouble() * 100 < Profile.LossPercent; takes++)
                        delay += RetransmitMs(Profile);
                }
            }
        }

        // Jitter larger than the latency gives a negative delay. It is floored at zero so a packet
        // is never due before now.
        long due = nowMs + Math.Max(0, delay);
        if (method != DeliveryMethod.Unreliable) // ordered lane: keep wire order
        {
            // Example: the previous due time is 1050 and this packet computes 1030, so it becomes
            // 1050. Being enqueued later, it still leaves after the earlier packet.
            due = Math.Max(due, laneLastDue);
            laneLastDue = due;
        }

        return due;
    }

    /// <summary>Sends through the simulator; drop-in for <c>NetPeer.Send(NetDataWriter, …)</c>. Off profile short-circuits to the real send.</summary>
    public void Send(NetPeer peer, NetDataWriter writer, DeliveryMethod method)
    {
        if (Profile.IsOff)
        {
            peer.Send(writer, method);
            return;
        }

        // The writer buffer is reused by callers right after Send returns — copy it.
        byte[] data = new byte[writer.Length];
        // Only writer.Length bytes are copied; the writer's buffer may be longer.
        Buffer.BlockCopy(writer.Data, 0, data, 0, writer.Length);
        Enqueue(peer, data, method);
    }

    /// <summary>Queues a raw payload for delivery at a computed time; <see cref="Send"/> without the writer hop. Lane clamp keys on the target.</summary>
    public void Enqueue(object target, byte[] data, DeliveryMethod method)
    {
        long now = clock();
        lock (gate)
        {
            // An unseen target reads as lane 0, so its first packet is not clamped.
            lastDue.TryGetValue(target, out long lane);
            long? due = Plan(method, now, ref lane);
            if (due is null)
                return;
            // The lane is stored only for packets that were queued; lost packets leave it as it
            // was.
            lastDue[target] = lane;
            queue.Enqueue(new Queued(target, data, method), (due.Value, seq++));
            Interlocked.Increment(ref delayed);
        }
    }

    /// <summary>Releases everything due at or before <paramref name="nowMs"/>; returns how many were delivered. Deterministic pump for tests.</summary>
    public int Pump(long nowMs)
    {
        List<Queued>? due = null;
        lock (gate)
        {
            // The queue is ordered by due time, so the first item that is not yet due ends the
            // scan.
            while (queue.TryPeek(out Queued item, out (long Due, long Seq) key) && key.Due <= nowMs)
            {
                queue.Dequeue();
                (due ??= []).Add(item);
            }

            // With nothing pending, the lane map is emptied so it does not keep every target sent
            // to so far. The next packet per target then starts unclamped.
            if (queue.Count == 0)
                lastDue.Clear();
        }

        if (due is null)
            return 0;
        // Delivery runs outside the gate, so a slow send does not hold up Enqueue on other
        // threads.
        foreach (Queued item in due)
            deliver(item.Target, item.Data, item.Method);
        return due.Count;
    }

    public void Dispose()
    {
        // This is set before the join so the pump loop exits. Packets still queued are then
        // discarded, not delivered.
        disposed = true;
        pump?.Join(1000);
        lock (gate)
            queue.Clear();
    }

    /// <summary>
    /// Multiplying before dividing keeps tick counts below one millisecond from truncating to zero.
    /// </summary>
    private static long NowMs() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

    private static void DeliverToPeer(object target, byte[] data, DeliveryMethod method)
    {
        // Packets for a peer that disconnected while queued are dropped silently. Targets that are
        // not peers are ignored by this default.
        if (target is NetPeer peer && peer.ConnectionState == ConnectionState.Connected)
            peer.Send(data, 0, data.Length, method);
    }

    private void PumpLoop()
    {
        while (!disposed)
        {
            Pump(clock());
            // Releases are therefore granular to about a millisecond at best.
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Built on the first use of Shared; the profile and seed are read from the environment only at
    /// that point.
    /// </summary>
    private static readonly Lazy<NetSim> SharedInstance = new(() =>
        new NetSim(NetProfile.FromEnvironment(), SeedFromEnvironment(), autoPump: true));

    /// <summary>Seed override for a shared instance: a missing or unparsable variable falls back to <see cref="DefaultSeed"/>.</summary>
    public static int SeedFromEnvironment() =>
        int.TryParse(Environment.GetEnvironmentVariable(SeedEnvName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : DefaultSeed;

    private readonly record struct Queued(object Target, byte[] Data, DeliveryMethod Method);
}

/// <summary>Simulation-aware wrappers so call sites read like the plain LiteNetLib API.</summary>
public static class NetSimExtensions
{
    /// <summary>Sends through the process-wide simulator; identical to <c>Send</c> while the profile is off.</summary>
    public static void SendSim(this NetPeer peer, NetDataWriter writer, DeliveryMethod method) =>
        NetSim.Shared.Send(peer, writer, method);
}
