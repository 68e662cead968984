using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// The objects this client's own scripts own in the game.
/// </summary>
/// <remarks>
/// When the server sends <c>objectStreamIn</c> the client asks the game for a
/// prop of that model, which gives it an index; when the server sends
/// <c>objectStreamOut</c> the client deletes it. The lookup is the table the
/// rest of this file is about.
/// </remarks>
internal sealed class ServerObjects
{
    /// <summary>Bit 30 of the executor request id, marking an <c>object.create</c> CALL. Bit 31 is the reply bit; the two are disjoint.</summary>
    public const uint CallBit = 1u << 30;

    /// <summary>
    /// The most live objects this client will ever own. Over the cap an object
    /// is marked failed and not asked for.
    /// </summary>
    public const int MaxPerSession = 256;

    /// <summary>
    /// Maps one wire object id to one game object index, and records that the
    /// index exists.
    /// </summary>
    /// <param name="id">The id <c>objectStreamIn</c> carries.</param>
    /// <param name="index">The game object index.</param>
    /// <param name="modelHash">That model's hash, as the server spoke it.</param>
    /// <param name="at">Where the object was put, in game coordinates.</param>
    /// <param name="heading">Its heading in game radians.</param>
    public event Action<uint, int, uint, GxVec3, float>? Placed;

    /// <summary>An object that had been made is gone; a holder of its index must drop it.</summary>
    /// <param name="id">The id the server streamed the object to this client under.</param>
    public event Action<uint>? Removed;

    /// <summary />
    public event Action<string>? Log;

    private readonly ModelKeys _models;
    private readonly Dictionary<uint, Obj> _byId = new();
    private readonly Dictionary<uint, Obj> _pending = new();
    // Call ids that must no longer be read as index results: the object was
    // streamed out while its `object.create` was in flight. A result that still
    // arrives for one carries an index nobody here tracks, so `OnResult`
    // deletes it.
    private readonly HashSet<uint> _cancelled = new();
    // The low bits of the next `object.create` request id. Bit 31 stays clear
    // and the counter wraps back to 1 before it reaches bit 30; a stale
    // in-flight call is discarded on arrival through `_cancelled`.
    private uint _next = 1;

    /// <summary>
    /// Wires in the model cache, which is what gives each object its hash.
    /// </summary>
    /// <param name="models">The server's model decorations.</param>
    public ServerObjects(ModelKeys models)
    {
        _models = models;
        _models.Resolved += OnModel;
    }

    /// <summary>How many objects this client is keeping track of.</summary>
    public int Count => _byId.Count;

    /// <summary>How many of those currently have an index, or a call in flight for one.</summary>
    public int Live => _byId.Values.Count(o => o.CallId != 0 || o.Index >= 0);

    /// <summary>
    /// The objects this client has made, for handing to anything that takes
    /// entities.
    /// </summary>
    public IEnumerable<(uint Id, int Index, uint ModelHash, GxVec3 At, float Heading)> MadeObjects =>
        _byId.Values.Where(o => o.Made).Select(o => (o.Id, o.Index, o.ModelHash, o.At, o.Heading));

    /// <summary>The index for a server object id, if the game has one for it.</summary>
    /// <param name="id">The id <c>objectStreamIn</c> carried.</param>
    /// <param name="index">The game object index, or -1.</param>
    /// <returns>Whether the object currently has an index the game will answer to.</returns>
    public bool TryGetIndex(uint id, out int index)
    {
        index = _byId.TryGetValue(id, out var o) && o.Made ? o.Index : -1;
        return index >= 0;
    }

    /// <summary>
    /// Records one of the server's object decorations, to be made in the game.
    /// </summary>
    /// <param name="packet">The decoded <c>objectStreamIn</c> packet.</param>
    public void StreamIn(in ObjectStreamInPacket packet)
    {
        if (_byId.ContainsKey(packet.ObjectId)) return;
        var name = packet.Model ?? string.Empty;
        // A numeric model name is a raw key; its low 32 bits stand in as the hash.
        var hasRaw = ModelKeys.TryRawKey(name, out var raw);
        var hash = hasRaw ? (uint)raw : ModelKeys.Hash(name);
        var heading = Axes.Wrap(packet.Rotation.Y * (MathF.PI / 180f));
        var o = new Obj(packet.ObjectId, hash, Axes.ToGame(packet.Position), heading) { RawKey = raw };
        _byId[packet.ObjectId] = o;
        if (hasRaw) { o.Key = raw; return; }
        if (_models.TryGet(hash, out var key)) o.Key = key;
        else _models.Want(hash);
    }

    /// <summary>
    /// Deletes an object's index from the game.
    /// </summary>
    /// <param name="id">The id to leave.</param>
    /// <param name="send">The way packets go out.</param>
    public void StreamOut(uint id, GxSend send)
    {
        if (!_byId.Remove(id, out var o)) return;
        if (o.CallId != 0) { _pending.Remove(o.CallId); _cancelled.Add(o.CallId); }
        else if (o.Index >= 0) Delete(o.Index, send);
        if (o.Made) Removed?.Invoke(id);
    }

    /// <summary>Ends every object this client owns.</summary>
    /// <param name="send">The way packets go out.</param>
    public void Clear(GxSend send)
    {
        foreach (var id in _byId.Keys.ToList()) StreamOut(id, send);
    }

    /// <summary>
    /// Asks for an index for every object that has a model key but no index yet.
    /// </summary>
    /// <param name="send">The way packets go out.</param>
    /// <param name="ready">False while the executor link is not live, in which case nothing is sent.</param>
    public void Pump(GxSend send, bool ready)
    {
        if (!ready) return;
        foreach (var o in _byId.Values.Where(o => o.Key != 0 && o.CallId == 0 && o.Index < 0 && !o.Failed).ToList())
        {
            if (Live >= MaxPerSession)
            {
                o.Failed = true;
                Log?.Invoke($"object {o.Id}: the executor's 256 object indices are in use");
                continue;
            }
            var id = CallBit | _next++;
            if (_next >= CallBit) _next = 1;
            var at = (ulong)BitConverter.SingleToUInt32Bits(o.At.X) | ((ulong)BitConverter.SingleToUInt32Bits(o.At.Y) << 32);
            var args = new[] { o.Key, at, BitConverter.SingleToUInt32Bits(o.At.Z), BitConverter.SingleToUInt32Bits(o.Heading), o.Id };
            if (!send(GxMessage.CallForResult, NativeCalls.Encode("object.create", args, false, 1), id)) return;
            o.CallId = id;
            _pending[id] = o;
        }
    }

    /// <summary>
    /// Looks at a result before the caller reads it, so this answers only for
    /// its own ids.
    /// </summary>
    /// <param name="callId">Which call this answers.</param>
    /// <param name="payload">The payload, for the index inside it.</param>
    /// <param name="send">The way packets go out, to discard an index that arrived too late.</param>
    /// <returns>Whether this resource made the call, so the caller leaves the rest.</returns>
    public unsafe bool OnResult(uint callId, ReadOnlySpan<byte> payload, GxSend send)
    {
        if ((callId & CallBit) == 0 || (callId & 0x80000000u) != 0) return false;
        var header = sizeof(GxResult);
        var status = -1;
        long result = -1;
        if (payload.Length >= header)
            fixed (byte* p = &payload[0])
            {
                var v = *(GxResult*)p;
                status = v.Status;
                // `object.create` answers with one cell: the object's index.
                if (v.Status == 0 && v.CellCount >= 1 && payload.Length >= header + sizeof(long))
                    result = *(long*)(p + header);
            }
        // Only a status of 0 with an index in 0..255 is an index at all.
        var accept = status == 0 && result is >= 0 and < 256;
        if (_cancelled.Remove(callId))
        {
            if (accept) Delete((int)result, send);
            return true;
        }
        if (!_pending.Remove(callId, out var o)) return false;
        o.CallId = 0;
        if (!accept)
        {
            // A prop the game will not spawn: it simply does not appear, and
            // retrying a name the game refuses is a loop.
            o.Failed = true;
            Log?.Invoke($"object {o.Id}: object.create refused (status {status})");
            return true;
        }
        o.Index = (int)result;
        return true;
    }

    /// <summary>Records that an object's prop model has loaded, which is when it exists.</summary>
    /// <param name="index">The object index the game made.</param>
    /// <param name="outcome">1 when the object was made; anything else is a failure.</param>
    /// <param name="cookie">This object's id.</param>
    public void OnEvent(uint index, uint outcome, uint cookie)
    {
        var o = _byId.Values.FirstOrDefault(x => x.Index == (int)index && x.Id == cookie);
        if (o is null) { Log?.Invoke($"object event for index {index}, cookie {cookie}, outcome {outcome}: no such object here"); return; }
        if (outcome == 1)
        {
            if (!o.Made) { o.Made = true; Placed?.Invoke(o.Id, o.Index, o.ModelHash, o.At, o.Heading); }
        }
        else { o.Failed = true; Log?.Invoke($"object {o.Id}: the game could not make it (model {o.ModelHash:X8})"); }
    }

    /// <summary>
    /// Forgets every index and makes each object again, for the game's own
    /// notice that every object it made is gone.
    /// </summary>
    public void Rewrite()
    {
        _pending.Clear();
        _cancelled.Clear();
        foreach (var o in _byId.Values)
        {
            var wasMade = o.Made;
            o.Index = -1; o.CallId = 0; o.Made = false; o.Failed = false;
            o.Key = o.RawKey != 0 ? o.RawKey : _models.TryGet(o.ModelHash, out var key) ? key : 0;
            if (wasMade) Removed?.Invoke(o.Id);
            if (o.Key == 0) _models.Want(o.ModelHash);
        }
    }

    /// <summary>Ends an object's index, leaving the id free for the server to reuse.</summary>
    /// <param name="index">The index to free.</param>
    /// <param name="send">The way packets go out.</param>
    private static void Delete(int index, GxSend send)
        => send(GxMessage.Call, NativeCalls.Encode("object.delete", new ulong[] { (ulong)index }, false, 0), 0);

    /// <summary>Backfills a model's key into objects that were waiting on it.</summary>
    /// <param name="hash">The model's hash.</param>
    /// <param name="key">Its key.</param>
    private void OnModel(uint hash, ulong key)
    {
        foreach (var o in _byId.Values.Where(o => o.Key == 0 && o.RawKey == 0 && o.ModelHash == hash))
        {
            if (key == 0) { o.Failed = true; Log?.Invoke($"object {o.Id}: model {hash:X8} is not in this game"); continue; }
            o.Key = key;
        }
    }

    /// <summary>One server object as this client presents it.</summary>
    /// <param name="id">The wire id.</param>
    /// <param name="modelHash">The model's hash.</param>
    /// <param name="at">Where the object was put, in game coordinates.</param>
    /// <param name="heading">Its heading in game radians.</param>
    private sealed class Obj(uint id, uint modelHash, GxVec3 at, float heading)
    {
        /// <summary>The wire id.</summary>
        public uint Id { get; } = id;

        /// <summary>The model's hash, for when the key turns up later.</summary>
        public uint ModelHash { get; } = modelHash;

        /// <summary>Where the object was put, in game coordinates.</summary>
        public GxVec3 At { get; } = at;

        /// <summary>Its heading in game radians.</summary>
        public float Heading { get; } = heading;

        /// <summary>The model's raw key when the name was numeric; 0 otherwise. Carried separately because <see cref="ModelHash"/> then holds only its low 32 bits.</summary>
        public ulong RawKey { get; init; }

        /// <summary>The model's cache key, or 0 while it has not arrived.</summary>
        public ulong Key { get; set; }

        /// <summary>The in-flight <c>object.create</c>'s request id, or 0.</summary>
        public uint CallId { get; set; }

        /// <summary>Set once the game has announced the object made.</summary>
        public bool Made { get; set; }

        /// <summary>Whether the prop would not spawn, so nothing is tried again.</summary>
        public bool Failed { get; set; }

        /// <summary>The game's own index for this object, or -1 until it has one.</summary>
        public int Index { get; set; } = -1;
    }
}
