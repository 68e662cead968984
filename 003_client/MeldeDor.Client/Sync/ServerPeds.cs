using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// Server-owned peds: the server's model, at every joined client, as a real
/// <c>CPed</c> the game is driving.
/// </summary>
/// <remarks>
/// Each ped is written into one of the ped slots, under the server's own ped
/// id rather than a fresh one here, so the ids the server uses to find a ped
/// and the ids its slot is written with are the same number and there is
/// nothing to translate.
/// </remarks>
internal sealed class ServerPeds
{
    /// <summary>Fires when a ped has a slot in the game.</summary>
    /// <param name="pedId">The server's ped id.</param>
    /// <param name="slot">The shared-memory slot the game mind reads its placement from.</param>
    /// <param name="modelHash">The ped's model.</param>
    /// <param name="last">The placement last sent, for the mind's first frame.</param>
    public event Action<uint, int, uint, GxPlayerSample>? Placed;

    /// <summary>Fires when a ped's slot has been given back.</summary>
    /// <param name="pedId">The server's ped id.</param>
    public event Action<uint>? Removed;

    private readonly IPedSlots _slots;
    private readonly ModelKeys _models;
    private readonly Dictionary<uint, Ped> _byId = new();
    private readonly bool[] _used = new bool[GxBlock.Slots];
    private readonly uint[] _generation = new uint[GxBlock.Slots];
    private readonly Dictionary<uint, uint> _weapons = new();

    /// <summary>Wires in the slot array and the model cache behind it.</summary>
    /// <param name="slots">The ped slot array.</param>
    /// <param name="models">The server's model decorations.</param>
    public ServerPeds(IPedSlots slots, ModelKeys models)
    {
        _slots = slots;
        _models = models;
        _models.Resolved += OnModel;
    }

    /// <summary>How many peds this session is carrying.</summary>
    public int Count => _byId.Count;

    /// <summary>Every ped that currently has a slot, for the mind that drives it.</summary>
    public IEnumerable<(uint PedId, int Slot, uint ModelHash, GxPlayerSample Last)> PlacedPeds =>
        _byId.Values.Where(p => p.Slot >= 0).Select(p => (p.PedId, p.Slot, p.ModelHash, p.Last));

    /// <summary>
    /// Every occupied ped id and its slot, for a resource that is about to give
    /// one of them a task of its own.
    /// </summary>
    public IEnumerable<(uint PedId, int Slot)> Slots =>
        _byId.Values.Where(p => p.Slot >= 0).Select(p => (p.PedId, p.Slot));

    /// <summary>The slot a server ped id occupies here.</summary>
    /// <param name="pedId">The id <c>pedStreamIn</c> carried.</param>
    /// <param name="slot">Where it is, or -1 while it has no room in the game yet.</param>
    /// <returns>Whether it has one.</returns>
    public bool TryGetSlot(uint pedId, out int slot)
    {
        slot = _byId.TryGetValue(pedId, out var p) ? p.Slot : -1;
        return slot >= 0;
    }

    /// <summary>
    /// The placement last sent for a ped, whether or not it has a slot yet.
    /// </summary>
    /// <param name="pedId">The server's ped id.</param>
    /// <param name="last">The placement, or the default when the ped is unknown.</param>
    /// <returns>Whether the ped is known here.</returns>
    public bool TryGetLast(uint pedId, out GxPlayerSample last)
    {
        if (_byId.TryGetValue(pedId, out var p)) { last = p.Last; return true; }
        last = default;
        return false;
    }

    /// <summary>
    /// Places a ped the server has decorated with its model.
    /// </summary>
    /// <param name="packet">The decoded packet.</param>
    /// <param name="nowMs">The wall clock, for the placement's stamp.</param>
    public void StreamIn(in PedStreamInPacket packet, ulong nowMs)
    {
        var flags = (packet.Invincible ? 1u : 0u) | (packet.Frozen ? 2u : 0u);
        var sample = Sample(packet.Position, packet.Heading, nowMs, WeaponOf(packet.PedId));
        if (_byId.TryGetValue(packet.PedId, out var existing))
        {
            existing.Flags = flags;
            Write(existing, sample);
            return;
        }
        var name = packet.Model ?? string.Empty;
        // A numeric model name is a raw key; its low 32 bits stand in as the hash.
        var hasRaw = ModelKeys.TryRawKey(name, out var raw);
        var hash = hasRaw ? (uint)raw : ModelKeys.Hash(name);
        var ped = new Ped(packet.PedId, hash, flags) { Last = sample, RawKey = raw };
        _byId[packet.PedId] = ped;
        if (hasRaw) Place(ped, raw);
        else if (_models.TryGet(hash, out var key)) Place(ped, key);
        else _models.Want(hash);
    }

    /// <summary>
    /// The placement a ped's own client last reported.
    /// </summary>
    /// <param name="packet">The decoded packet.</param>
    /// <param name="nowMs">The wall clock.</param>
    public void Update(in PedUpdatePacket packet, ulong nowMs)
    {
        if (_byId.TryGetValue(packet.PedId, out var p)) Write(p, Sample(packet.Position, packet.Heading, nowMs, WeaponOf(packet.PedId)));
    }

    /// <summary>
    /// Removes a ped's slot from the game.
    /// </summary>
    /// <param name="pedId">The id the server named.</param>
    public void StreamOut(uint pedId)
    {
        _weapons.Remove(pedId);
        if (!_byId.Remove(pedId, out var p) || p.Slot < 0) return;
        _slots.DeactivatePed(p.Slot);
        _used[p.Slot] = false;
        Removed?.Invoke(pedId);
        // A ped waiting for room takes the freed slot.
        foreach (var w in _byId.Values.Where(w => w.Slot < 0).ToList())
        {
            if (w.RawKey != 0) Place(w, w.RawKey);
            else if (_models.TryGet(w.ModelHash, out var key)) Place(w, key);
        }
    }

    /// <summary>Ends every ped this session is carrying.</summary>
    public void Clear()
    {
        // the ones waiting for a slot first, so none takes a slot the clear frees
        foreach (var pedId in _byId.OrderBy(kv => kv.Value.Slot >= 0).Select(kv => kv.Key).ToList()) StreamOut(pedId);
    }

    /// <summary>
    /// Gives every ped a fresh slot, for the host's own notice that the slot
    /// array it had was wiped, and writes each ped its model again once the
    /// key is known.
    /// </summary>
    public void Rewrite()
    {
        foreach (var p in _byId.Values)
        {
            if (p.Slot >= 0) { _used[p.Slot] = false; p.Slot = -1; }
        }
        foreach (var p in _byId.Values.ToList())
        {
            if (p.RawKey != 0) { Place(p, p.RawKey); continue; }
            if (_models.TryGet(p.ModelHash, out var key)) Place(p, key);
            else _models.Want(p.ModelHash);
        }
    }

    /// <summary>Remembers what a ped is holding, so the next placement carries it.</summary>
    /// <param name="pedId">The server's ped id.</param>
    /// <param name="weapon">The hash the client reported.</param>
    public void SetWeapon(uint pedId, uint weapon)
    {
        _weapons[pedId] = weapon;
        if (!_byId.TryGetValue(pedId, out var p)) return;
        var s = p.Last;
        s.Weapon = weapon;
        s.T = p.Last.T + 1;
        Write(p, s);
    }

    /// <summary>What a ped is holding, or 0.</summary>
    /// <param name="pedId">The server's ped id.</param>
    private uint WeaponOf(uint pedId) => _weapons.TryGetValue(pedId, out var w) ? w : 0;

    /// <summary>
    /// A wire placement as the game's samples carry it.
    /// </summary>
    /// <param name="wirePosition">The server's own-space position.</param>
    /// <param name="headingDegrees">The heading as the wire carries it.</param>
    /// <param name="t">The sampling clock.</param>
    /// <param name="weapon">What the ped is holding.</param>
    private static GxPlayerSample Sample(System.Numerics.Vector3 wirePosition, float headingDegrees, ulong t, uint weapon)
    {
        var heading = Axes.Wrap(headingDegrees * MathF.PI / 180f);
        return new GxPlayerSample
        {
            T = t,
            Position = Axes.ToGame(wirePosition),
            Heading = heading,
            Rotation = Axes.GameRotation(heading),
            Flags = 1,
            // No vehicle seat; the server does not send one.
            Seat = LocalSeat.NoSeat,
            Weapon = weapon,
        };
    }

    /// <summary>Backfills a key into every ped that was waiting for this model.</summary>
    /// <param name="hash">The model's hash.</param>
    /// <param name="key">Its key in the game.</param>
    private void OnModel(uint hash, ulong key)
    {
        foreach (var p in _byId.Values.Where(p => p.Slot < 0 && p.RawKey == 0 && p.ModelHash == hash).ToList())
            Place(p, key);
    }

    /// <summary>Writes a ped into the first free slot, if there is one.</summary>
    /// <param name="p">The ped.</param>
    /// <param name="key">Its model's key.</param>
    private void Place(Ped p, ulong key)
    {
        var slot = Array.IndexOf(_used, false);
        if (slot < 0) return;
        _used[slot] = true;
        _generation[slot] = Math.Max(_generation[slot], _slots.PedGeneration(slot)) + 1;
        p.Slot = slot;
        p.Generation = _generation[slot];
        p.Model = key;
        _slots.WritePed(slot, p.PedId, p.Generation, p.Model, p.Flags, p.Last);
        Placed?.Invoke(p.PedId, slot, p.ModelHash, p.Last);
    }

    /// <summary>Replaces a slot's header and last sample, keeping the stamp strictly newer.</summary>
    /// <param name="p">The ped.</param>
    /// <param name="sample">The new sample.</param>
    private void Write(Ped p, GxPlayerSample sample)
    {
        if (sample.T <= p.Last.T) sample.T = p.Last.T + 1; // the engine stamps strictly newer, so a replay must not read stale
        p.Last = sample;
        if (p.Slot >= 0) _slots.WritePed(p.Slot, p.PedId, p.Generation, p.Model, p.Flags, sample);
    }

    /// <summary>One ped as this client presents it.</summary>
    private sealed class Ped(uint pedId, uint modelHash, uint flags)
    {
        /// <summary>The server's own ped id.</summary>
        public uint PedId { get; } = pedId;

        /// <summary>The model's hash, for when the key turns up later.</summary>
        public uint ModelHash { get; } = modelHash;

        /// <summary>The model's raw key when the name was numeric; 0 otherwise. Carried separately because <see cref="ModelHash"/> then holds only its low 32 bits.</summary>
        public ulong RawKey { get; init; }

        /// <summary>What Invincible and Frozen mean, kept so a weapon change can rebuild the header.</summary>
        public uint Flags { get; set; } = flags;

        /// <summary>The slot's generation.</summary>
        public uint Generation { get; set; }

        /// <summary>The model's key in the game, or 0 while it has not arrived.</summary>
        public ulong Model { get; set; }

        /// <summary>The shared-memory slot the game mind reads from, or -1 while the ped has none.</summary>
        public int Slot { get; set; } = -1;

        /// <summary>The last placement, kept for the mind's first frame.</summary>
        public GxPlayerSample Last { get; set; }
    }
}
