using System.Numerics;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Sync;

// The remote players this client knows of: their wire samples turned into game samples, and the
// nearest ShownMax of them placed into the executor's player slots.
internal sealed class RemotePlayers
{
    public const int ShownMax = 96;
    // Swaps only promote from the first EnterRank; a shown player leaves only once past the edge by LeaveFactor.
    public const int EnterRank = 90;
    public const float LeaveFactor = 1.1f;
    // The driver of a shown vehicle ranks as if this much closer.
    public const float DriverBonus = 100f;
    // Swaps per second while the cap is full, and how often the ranking is redone.
    public const int SwapsPerSecond = 8;
    public const ulong RerankEveryMs = 500;

    private readonly IPlayerSlots _slots;
    // Every player this client has met, keyed by id, between stream-in and stream-out.
    private readonly Dictionary<uint, Remote> _byId = new();

    // Which slots are taken.
    private readonly bool[] _used = new bool[GxBlock.Slots];
    // The generation each slot was last taken under, kept past stream-outs so a fresh spawn never repeats one.
    private readonly uint[] _generation = new uint[GxBlock.Slots];

    public RemotePlayers(IPlayerSlots slots)
    {
        _slots = slots;
    }

    // Whether a vehicle is shown, for the driver bonus; unknown counts as shown.
    public Func<uint, bool>? VehicleShown { get; set; }
    public event Action<uint, int>? Shown;  // playerId, slot
    public event Action<uint>? Hidden;      // playerId

    // Raised on every sample, shown or not.
    public event Action<uint, GxPlayerSample>? Sampled;

    // A player's new state: playerId, arrival time, and how far the arrival is past the previous state's sample time.
    public event Action<uint, ulong, ulong>? Delivered;

    public int Count => _byId.Count;

    // On screen right now.
    public int ShownCount => _shownCount;
    private int _shownCount;

    // Every shown player with its slot.
    public IEnumerable<(uint PlayerId, int Slot)> Slots =>
        _byId.Where(kv => kv.Value.Slot >= 0).Select(kv => (kv.Key, kv.Value.Slot));

    // Every player this client knows of, shown or not.
    public IEnumerable<uint> Ids => _byId.Keys;

    public bool Has(uint playerId) => _byId.ContainsKey(playerId);

    // Every player this client has a sample of, shown or not, for the recordings.
    public IEnumerable<(uint Id, GxPlayerSample Sample)> Latest =>
        _byId.Where(kv => kv.Value.Samples > 0).Select(kv => (kv.Key, kv.Value.Last));

    public bool TryGetLast(uint playerId, out GxPlayerSample last)
    {
        if (_byId.TryGetValue(playerId, out var r) && r.Samples > 0) {
            last = r.Last;
            return true;
        }
        last = default;
        return false;
    }

    // The model a player is given when none was declared for him.
    public ulong DefaultModel { get; set; }

    // Every model any player in the session declares, so a player arriving later is drawn as what he is.
    private readonly Dictionary<uint, ulong> _modelOf = new();

    // Whether a shown player's slot was taken under a new generation for the new model.
    public bool SetModel(uint playerId, ulong model)
    {
        _modelOf[playerId] = model;
        if (!_byId.TryGetValue(playerId, out var r) || r.Model == model) return false;
        r.Model = model;
        if (r.Slot < 0) return false;
        _generation[r.Slot] = Math.Max(_generation[r.Slot], _slots.PlayerGeneration(r.Slot)) + 1;
        r.Generation = _generation[r.Slot];
        if (r.Samples > 0) _slots.WritePlayer(r.Slot, r.PlayerId, r.Generation, r.Model, r.Last);
        return true;
    }

    // The slot a remote player stands in, while one is.
    public bool TryGetSlot(uint playerId, out int slot)
    {
        if (_byId.TryGetValue(playerId, out var r) && r.Slot >= 0) {
            slot = r.Slot;
            return true;
        }
        slot = -1;
        return false;
    }

    // A player streaming in without samples gets a first one at the stream-in pose, on foot.
    public void StreamIn(uint playerId, Vector3 wirePosition, Quaternion wireRotation, ulong nowMs)
    {
        var r = Ensure(playerId);
        if (r.Samples > 0) return;
        var heading = Axes.Heading(wireRotation);
        Write(r, new GxPlayerSample {
            T = nowMs, Position = Axes.ToGame(wirePosition), Heading = heading,
            Rotation = Axes.GameRotation(heading),
            Flags = 1, Seat = LocalSeat.NoSeat,
        });
    }

    public void State(in MeldeDor.Shared.Packets.PlayerStateEntry e, ulong arrivalMs)
    {
        if (!_byId.TryGetValue(e.PlayerId, out var r)) return;
        if (!r.Timeline.Place(e.SentAtMs, arrivalMs, out var t)) return;
        if (r.NewestStateT is { } seen && arrivalMs >= seen) Delivered?.Invoke(r.PlayerId, arrivalMs, arrivalMs - seen);
        var heading = Axes.Heading(e.Rotation);
        var sample = new GxPlayerSample {
            T = t, Position = Axes.ToGame(e.Position), Heading = heading, Rotation = Axes.GameRotation(heading),
            InputMagnitude = e.InputMagnitude, InputVertical = e.InputVertical, InputHorizontal = e.InputHorizontal,
            Flags = (byte)e.Flags, StateId = e.StateId, HandEquipment = e.HandEquipment,
            Seat = e.OccupiedVehicleId == 0 ? LocalSeat.NoSeat : e.SeatIndex,
            Weapon = e.WeaponHash != 0 ? e.WeaponHash : Weapons.ToGame(e.HandEquipment),
            VehicleId = e.OccupiedVehicleId,
            AnimationId = e.CustomAnimationId,
            Shots = e.Shots,
            Aim = e.Aim,
        };
        Write(r, sample);
        r.NewestStateT = r.Last.T;
    }

    public void StreamOut(uint playerId)
    {
        if (!_byId.Remove(playerId, out var r)) return;
        if (r.Slot >= 0) Take(r);
    }

    // Every player leaves with the session.
    public void Clear()
    {
        foreach (var id in _byId.Keys.ToList()) StreamOut(id);
    }

    public void Rewrite()
    {
        foreach (var r in _byId.Values)
            if (r.Slot >= 0 && r.Samples > 0) _slots.WritePlayer(r.Slot, r.PlayerId, r.Generation, r.Model, r.Last);
    }

    // Ranks every player by distance from `from`, at most once per RerankEveryMs: free slots are filled
    // nearest first, then shown players past the edge are swapped for nearer hidden ones, as many as the
    // swap tokens allow.
    public void Rerank(GxVec3 from, ulong nowMs)
    {
        if (_ranked && nowMs - _lastRank < RerankEveryMs) return;
        if (_ranked) _swapTokens = Math.Min(SwapsPerSecond, _swapTokens + (nowMs - _lastRank) * SwapsPerSecond / 1000.0);
        _ranked = true;
        _lastRank = nowMs;
        if (_byId.Count == 0) return;
        var ranked = new List<(Remote R, float D)>(_byId.Count);
        foreach (var kv in _byId) {
            var r = kv.Value;
            var dx = r.Last.Position.X - from.X;
            var dy = r.Last.Position.Y - from.Y;
            var dz = r.Last.Position.Z - from.Z;
            var d = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            if (r.Last.Seat == 0 && r.Last.VehicleId != 0 && VehicleShown?.Invoke(r.Last.VehicleId) != false) d -= DriverBonus;
            ranked.Add((r, d));
        }
        ranked.Sort((a, b) => a.D == b.D ? a.R.PlayerId.CompareTo(b.R.PlayerId) : a.D.CompareTo(b.D));
        // Fill to the cap in range order, then trade past it, swaps bounded.
        foreach (var (r, _) in ranked) {
            if (_shownCount >= ShownMax) break;
            if (r.Slot < 0 && Give(r)) Shown?.Invoke(r.PlayerId, r.Slot);
        }
        if (ranked.Count <= ShownMax) return;
        var edge = ranked[ShownMax - 1].D;
        var outside = edge >= 0f ? edge * LeaveFactor : edge / LeaveFactor;
        var leaving = new List<Remote>();
        for (var i = ranked.Count - 1; i >= ShownMax; i--)
            if (ranked[i].R.Slot >= 0 && ranked[i].D > outside) leaving.Add(ranked[i].R);
        var slipped = 0;
        for (var i = 0; i < EnterRank && slipped < leaving.Count && _swapTokens >= 1; i++) {
            var r = ranked[i].R;
            if (r.Slot >= 0) continue;
            var old = leaving[slipped++];
            _swapTokens -= 1;
            Take(old);
            Hidden?.Invoke(old.PlayerId);
            if (Give(r)) Shown?.Invoke(r.PlayerId, r.Slot);
        }
    }

    private Remote Ensure(uint playerId)
    {
        if (_byId.TryGetValue(playerId, out var r)) return r;
        r = new Remote(playerId, _modelOf.TryGetValue(playerId, out var model) ? model : DefaultModel);
        _byId[playerId] = r;
        if (_shownCount < ShownMax) Give(r);
        return r;
    }

    private bool Give(Remote r)
    {
        var slot = Array.IndexOf(_used, false);
        if (slot < 0) return false;
        _used[slot] = true;
        _shownCount++;
        _generation[slot] = Math.Max(_generation[slot], _slots.PlayerGeneration(slot)) + 1;
        r.Slot = slot;
        r.Generation = _generation[slot];
        if (r.Samples > 0) _slots.WritePlayer(slot, r.PlayerId, r.Generation, r.Model, r.Last);
        return true;
    }

    private void Take(Remote r)
    {
        _slots.DeactivatePlayer(r.Slot);
        _used[r.Slot] = false;
        _shownCount--;
        r.Slot = -1;
    }

    private void Write(Remote r, GxPlayerSample sample)
    {
        if (r.Samples > 0 && sample.T <= r.Last.T) sample.T = r.Last.T + 1;
        r.Last = sample;
        r.Samples++;
        Sampled?.Invoke(r.PlayerId, sample);
        if (r.Slot >= 0) _slots.WritePlayer(r.Slot, r.PlayerId, r.Generation, r.Model, sample);
    }

    private bool _ranked;
    private ulong _lastRank;
    private double _swapTokens = SwapsPerSecond;

    private sealed class Remote(uint playerId, ulong model)
    {
        public uint PlayerId { get; } = playerId;
        public int Slot { get; set; } = -1;
        public uint Generation { get; set; }
        public ulong Model { get; set; } = model;
        public SenderTimeline Timeline { get; } = new();
        public ulong? NewestStateT { get; set; }
        public GxPlayerSample Last { get; set; }
        public int Samples { get; set; }
    }
}

// Remote vehicles, placed into the executor's vehicle slots once their model key is known.
internal sealed class RemoteVehicles
{
    private readonly IVehicleSlots _slots;
    private readonly ModelKeys _models;
    private readonly Dictionary<uint, Car> _byId = new();
    private readonly bool[] _used = new bool[GxBlock.Slots];
    // Placement history across stream-outs, same invariant as the players'.
    private readonly uint[] _generation = new uint[GxBlock.Slots];

    public RemoteVehicles(IVehicleSlots slots, ModelKeys models)
    {
        _slots = slots;
        _models = models;
        _models.Resolved += OnModel;
    }

    // Our own player id, so a car we own is written as locally owned.
    public uint LocalPlayerId { get; set; }
    public int Count => _byId.Count;

    // Raised when a vehicle is first written to its slot: vehicle id, slot, model hash, position, yaw.
    public event Action<uint, int, uint, GxVec3, float>? Placed;

    // Raised when a slot reports a new local id for its vehicle: vehicle id, local id.
    public event Action<uint, uint>? Shown;

    public event Action<uint>? Removed;

    // Asked before each first write of a placed vehicle; declining holds the vehicle until Release.
    public Func<uint, int, ulong, bool>? BeforeFirstWrite { get; set; }
    public bool IsHeld(uint vehicleId) => _byId.TryGetValue(vehicleId, out var car) && car.Held;

    public void Release(uint vehicleId)
    {
        if (!_byId.TryGetValue(vehicleId, out var car) || !car.Held || car.Slot < 0) return;
        car.Held = false;
        FirstWrite(car);
    }

    // The same slot under a new generation, written again with the last sample so the new entity is
    // born where the car is. False while the car holds no slot or is held.
    public bool Remake(uint vehicleId)
    {
        if (!_byId.TryGetValue(vehicleId, out var car) || car.Slot < 0 || car.Held) return false;
        _generation[car.Slot] = Math.Max(_generation[car.Slot], _slots.VehicleGeneration(car.Slot)) + 1;
        car.Generation = _generation[car.Slot];
        car.Local = 0;
        _slots.WriteVehicle(car.Slot, car.VehicleId, car.Generation, car.Model, car.OwnerId,
            localOwner: car.OwnerId != 0 && car.OwnerId == LocalPlayerId, car.Last);
        return true;
    }

    // Every vehicle holding a slot, with its slot.
    public IEnumerable<(uint VehicleId, int Slot)> Slots =>
        _byId.Values.Where(c => c.Slot >= 0).Select(c => (c.VehicleId, c.Slot));

    // Every vehicle holding a slot, held or not.
    public IEnumerable<(uint VehicleId, int Slot, uint ModelHash, GxVehicleSample Last, uint Local)> PlacedVehicles =>
        from c in _byId.Values where c.Slot >= 0 select (c.VehicleId, c.Slot, c.ModelHash, c.Last, c.Local);

    // The slot, generation and local id of a vehicle that holds a slot and is not held.
    public bool TryGetPlacement(uint vehicleId, out int slot, out uint generation, out uint local)
    {
        if (_byId.TryGetValue(vehicleId, out var car) && car.Slot >= 0 && !car.Held) {
            (slot, generation, local) = (car.Slot, car.Generation, car.Local);
            return true;
        }
        slot = -1;
        generation = 0;
        local = 0;
        return false;
    }

    // Placed, unheld cars with their owner, by vehicle id.
    public IEnumerable<(uint VehicleId, uint Owner, uint Local, int Slot)> Cars =>
        _byId.Values.Where(c => c.Slot >= 0 && !c.Held).OrderBy(c => c.VehicleId).Select(c => (c.VehicleId, c.OwnerId, c.Local, c.Slot));

    public bool TryGetSlot(uint vehicleId, out int slot)
        => (slot = _byId.TryGetValue(vehicleId, out var car) ? car.Slot : -1) >= 0;

    public bool TryGet(uint vehicleId, out uint ownerId, out GxVehicleSample last)
    {
        if (_byId.TryGetValue(vehicleId, out var car)) { ownerId = car.OwnerId; last = car.Last; return true; }
        ownerId = 0;
        last = default;
        return false;
    }

    public void StreamIn(in MeldeDor.Shared.Packets.VehicleStreamInPacket p, ulong nowMs)
    {
        var hash = p.Model ?? string.Empty;
        var rotation = Axes.Wrap(p.Heading * (MathF.PI / 180f));
        var sample = new GxVehicleSample {
            T = nowMs, Position = Axes.ToGame(p.Position), Rotation = Axes.GameRotation(rotation),
            Health = 1000f, EngineHealth = 1000f,
        };
        if (_byId.TryGetValue(p.VehicleId, out var c0)) {
            c0.OwnerId = p.OwnerId;
            Write(c0, sample);
            return;
        }
        uint modelHash;
        bool rawName;
        ulong raw = 0;
        if (ModelKeys.TryRawKey(hash, out var key)) {
            (rawName, raw, modelHash) = (true, key, (uint)key);
        } else {
            (rawName, modelHash) = (false, ModelKeys.Hash(hash));
        }
        var car = new Car(p.VehicleId, modelHash) { OwnerId = p.OwnerId, Last = sample, RawKey = raw };
        _byId[p.VehicleId] = car;
        if (rawName) { Place(car, raw); return; }
        if (_models.TryGet(modelHash, out var k)) Place(car, k);
        else _models.Want(modelHash);
    }

    // The sender's sim time stamps each state.
    public void State(in MeldeDor.Shared.Packets.VehicleStateEntry e, ulong arrivalMs)
    {
        if (!_byId.TryGetValue(e.VehicleId, out var car)) return;
        // A new owner's clock is not the old one's.
        if (e.OwnerId != car.OwnerId) { car.OwnerId = e.OwnerId; car.Timeline = new(); }
        var sentMs = (uint)Math.Clamp(e.SimTime * 1000.0, 1, uint.MaxValue);
        if (!car.Timeline.Place(sentMs, arrivalMs, out var t)) return;
        var sample = new GxVehicleSample {
            T = t, Position = Axes.ToGame(e.Position), SimTime = e.SimTime,
            Rotation = Axes.GameRotation(e.Rotation),
            Velocity = Axes.ToGame(e.Velocity),
            AngularVelocity = Axes.GameAngular(e.AngularVelocity),
            Health = e.Health, EngineHealth = e.EngineHealth, Flags = (ushort)e.Flags,
        };
        Write(car, sample);
    }

    public void OwnerChange(uint vehicleId, uint ownerId)
    {
        if (_byId.TryGetValue(vehicleId, out var car) && car.OwnerId != ownerId) {
            car.OwnerId = ownerId;
            car.Timeline = new();
            // The slot is written again without a sample, only the owner and whether we drive it.
            if (car.Slot >= 0 && !car.Held)
                _slots.WriteVehicle(car.Slot, car.VehicleId, car.Generation, car.Model, car.OwnerId,
                    localOwner: car.OwnerId != 0 && car.OwnerId == LocalPlayerId, sample: null);
        }
    }

    public void StreamOut(uint vehicleId)
    {
        if (!_byId.Remove(vehicleId, out var car) || car.Slot < 0) return;
        _slots.DeactivateVehicle(car.Slot);
        _used[car.Slot] = false;
        Removed?.Invoke(vehicleId);
        // A vehicle waiting for room takes the freed slot.
        foreach (var c in _byId.Values.Where(c => c.Slot < 0).ToList()) {
            if (c.RawKey != 0) Place(c, c.RawKey);
            else if (_models.TryGet(c.ModelHash, out var key)) Place(c, key);
        }
    }

    public void Clear()
    {
        // the ones waiting for a slot first, so none takes a slot the clear frees
        foreach (var id in _byId.OrderBy(kv => kv.Value.Slot >= 0).Select(kv => kv.Key).ToList()) StreamOut(id);
    }

    // The host's world was re-created: every slot is freed and every vehicle is placed again, or waits
    // for its model key.
    public void Rewrite()
    {
        foreach (var c in _byId.Values) if (c.Slot >= 0) {
            _used[c.Slot] = false;
            c.Slot = -1;
            c.Local = 0;
            c.Held = false;
        }
        foreach (var c in _byId.Values.ToList()) {
            if (c.RawKey != 0) { Place(c, c.RawKey); continue; }
            if (_models.TryGet(c.ModelHash, out var key)) Place(c, key);
            else _models.Want(c.ModelHash);
        }
    }

    // Reads the local id each slot reports for its vehicle; a new nonzero one raises Shown.
    public void Poll()
    {
        foreach (var c in _byId.Values) {
            if (c.Slot < 0 || c.Held) continue;
            var f = _slots.VehicleFeedback(c.Slot);
            var local = f.Shown != 0 ? f.VehicleLocal : 0;
            if (local == c.Local) continue;
            c.Local = local;
            if (local != 0) Shown?.Invoke(c.VehicleId, local);
        }
    }

    // A model key resolved: every vehicle of it still awaiting a slot is placed now.
    private void OnModel(uint hash, ulong key)
    {
        foreach (var c in _byId.Values.Where(c => c.Slot < 0 && c.RawKey == 0 && c.ModelHash == hash).ToList())
            Place(c, key);
    }

    private void Place(Car c, ulong key)
    {
        var slot = Array.IndexOf(_used, false);
        if (slot < 0) return;
        _used[slot] = true;
        // Never reuse a generation the slot has already seen.
        _generation[slot] = Math.Max(_generation[slot], _slots.VehicleGeneration(slot)) + 1;
        c.Slot = slot;
        c.Generation = _generation[slot];
        c.Model = key;
        // Whether the vehicle may be written now; declined, it is held until Release.
        if (BeforeFirstWrite?.Invoke(c.VehicleId, slot, key) == false) { c.Held = true; return; }
        FirstWrite(c);
    }

    private void FirstWrite(Car c)
    {
        var slot = c.Slot;
        _slots.WriteVehicle(slot, c.VehicleId, c.Generation, c.Model, c.OwnerId,
            localOwner: c.OwnerId != 0 && c.OwnerId == LocalPlayerId, sample: c.Last);
        // Yaw from the rotation quaternion of the last sample.
        var r = c.Last.Rotation;
        var yaw = MathF.Atan2(2f * (r.W * r.Z + r.X * r.Y), 1f - 2f * (r.Y * r.Y + r.Z * r.Z));
        Placed?.Invoke(c.VehicleId, slot, c.ModelHash, c.Last.Position, yaw);
    }

    private void Write(Car c, GxVehicleSample sample)
    {
        if (sample.T <= c.Last.T) sample.T = c.Last.T + 1;
        c.Last = sample;
        if (c.Slot >= 0 && !c.Held)
            _slots.WriteVehicle(c.Slot, c.VehicleId, c.Generation, c.Model, c.OwnerId,
                localOwner: c.OwnerId != 0 && c.OwnerId == LocalPlayerId, sample: sample);
    }

    private sealed class Car(uint vehicleId, uint modelHash)
    {
        public uint VehicleId { get; } = vehicleId;
        public uint ModelHash { get; } = modelHash;
        public ulong RawKey { get; init; }
        public int Slot { get; set; } = -1;
        public uint OwnerId { get; set; }
        public uint Generation { get; set; }
        public ulong Model { get; set; }
        // Holding a slot but not written until released.
        public bool Held { get; set; }
        public uint Local { get; set; }
        public SenderTimeline Timeline { get; set; } = new();
        public GxVehicleSample Last { get; set; }
    }
}

// One sender's clock mapped onto arrival time, per remote entity. Samples keep the sender's own spacing
// (`max(sent + offset, lastT + 1)`). The offset follows the arrival-minus-sent measure: a lower measure is
// adopted at once, a higher one is approached by at most CreepMs per sample. A sent-time jump of ResetMs or
// more in either direction re-anchors the offset; older or repeated samples are dropped.
internal sealed class SenderTimeline
{
    // per sample
    public const double CreepMs = 0.05;
    public const long ResetMs = 10_000;
    private bool _started;
    private uint _lastSent;
    private long _sent;     // cumulative sent time, so the sender's 32-bit clock's wrap is not a gap
    private double _offset; // arrival minus sent time, dropping at once and creeping up
    private ulong _lastT;

    public bool Place(uint sentAtMs, ulong arrivalMs, out ulong t)
    {
        // unstamped samples queue at their arrival time
        if (sentAtMs == 0) { t = Math.Max(arrivalMs, _lastT + 1); _lastT = t; return true; }
        if (_started) {
            var gap = (int)(sentAtMs - _lastSent);
            if (gap <= 0 && gap > -ResetMs) { t = _lastT; return false; } // reordered or duplicated
            if (gap <= -ResetMs || gap >= ResetMs) _started = false;  // a sender restart resets the base
            else _sent += gap;                                          // the common case: add, never trust the wrap
        }
        if (!_started) { (_sent, _offset, _started) = (sentAtMs, (double)arrivalMs - sentAtMs, true); }
        _lastSent = sentAtMs;
        var m = (double)arrivalMs - _sent;
        _offset = m < _offset ? m : _offset + Math.Min(CreepMs, m - _offset);
        var raw = _sent + _offset;
        var wire = raw > 0 ? (ulong)raw : 0;
        t = Math.Max(wire, _lastT + 1);
        _lastT = t;
        return true;
    }
}
