/*
 * Keeps each ready player's view of the world in step with positions and dimensions, and runs the
 * vehicle, object, ped and player commands that change it. Each entity kind is streamed by a
 * per-player pass: candidates come from the spatial grid, are filtered by dimension and range, and
 * differences are sent as stream-in or stream-out packets, with the entity's data snapshot ahead
 * of each stream-in. Update calls the full pass every half second and the state broadcast every 50
 * ms; handlers and commands call the per-player passes straight away. Vehicle ownership decides
 * whose state reports count, with owner 0 meaning none. Disconnects and backed-up events wait in
 * concurrent queues that Update drains.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public partial class GameServer
{
    // === Streaming zone management ===

    private void UpdateStreamingZones()
    {
        // Full re-computation only for the periodic timer path (also catches entities that
        // changed streams without triggering a spatial cell change).
        var now = DateTime.UtcNow;
        // The full pass holds lockObject throughout, so grid-driven passes from state handlers
        // cannot interleave with it.
        lock (lockObject)
        {
            foreach (var player in playersById.Values)
            {
                // Order per player is players, vehicles, objects, then peds, and the ped pass also
                // refreshes world entities.
                UpdatePlayerStreaming(player, now);
                UpdateVehicleStreaming(player, now);
                UpdateObjectStreaming(player, now);
            UpdatePedStreaming(player, now);
            }
        }
    }

    /// <summary>
    /// Computes which players should be streamed to this player
    /// and sends stream-in/stream-out packets for any differences.
    /// </summary>
    private void UpdatePlayerStreaming(PlayerConnection player, DateTime now)
    {
        // A player not yet ready keeps empty streamed sets; FinishReady runs the first pass after
        // setting IsReady.
        if (!player.IsReady) return;

        // Any player that is a neighbour; the streaming-range check still applies below.
        var nearbyCandidates = spatialGrid.GetNearbyPlayers(player.Position, player.PlayerId);

        // In-range candidates with their distance, for the stream limit selection.
        var nearbyProcessed = new List<(uint Id, float Distance)>();

        // Grid candidates are only neighbours by cell; dimension and exact range are checked for
        // each one here.
        foreach (var targetId in nearbyCandidates)
        {
            if (!playersById.TryGetValue(targetId, out var target)) continue;

            // Dimension filtering
            if (!CanSeeDimension(player.Dimension, target.Dimension)) continue;

            if (SpatialGrid.IsInStreamingRange(player.Position, target.Position))
            {
                // The distance used for ranking is horizontal only, on X and Z: dx 30 and dz 40
                // give 50 whatever the height difference.
                float dx = player.Position.X - target.Position.X;
                float dz = player.Position.Z - target.Position.Z;
                nearbyProcessed.Add((targetId, MathF.Sqrt(dx * dx + dz * dz)));
            }
        }

        // Select up to the stream limit by distance
        // Stream: create for newly in-range, destroy for no longer in-range
        var toStream = StreamSelection.Select(player.StreamedPlayers, nearbyProcessed, StreamSelection.MaxStreamedPlayers);

        // toStream is the capped choice from StreamSelection, given the current held set; only
        // candidates that are selected and not yet held get a stream-in.
        foreach (var targetId in nearbyProcessed.Select(c => c.Id))
        {
            if (toStream.Contains(targetId) && !player.StreamedPlayers.Contains(targetId))
            {
                // New player in range — create on this client
                var target = playersById[targetId];
                // The id is added before the packets go out, and SendPlayerStreamIn sends the
                // target's data snapshot ahead of the create packet.
                player.StreamedPlayers.Add(targetId);
                SendPlayerStreamIn(player.Peer, target);
                // The event arguments are the streamed player first and the receiving player
                // second.
                OnPlayerStreamIn?.Invoke(target, player);
            }
        }

        // Removals are gathered first because the held set cannot change while it is enumerated.
        var toRemove = new List<uint>();
        foreach (var id in player.StreamedPlayers)
        {
            // A held player leaves when the selection dropped them, for range, dimension or the
            // cap, or when they are no longer connected.
            if (!toStream.Contains(id) || !playersById.ContainsKey(id))
            {
                toRemove.Add(id);
            }
        }

        foreach (var id in toRemove)
        {
            player.StreamedPlayers.Remove(id);
            // Clearing the last-sent time makes ShouldSendPlayerState send at once if the target
            // streams in again.
            player.LastPlayerStateSent.Remove(id);
            SendPlayerStreamOut(player.Peer, id);
            // The stream-out event is raised only while the target still exists; a departed
            // player's removal raises none.
            if (playersById.TryGetValue(id, out var p)) OnPlayerStreamOut?.Invoke(p, player);
        }
    }

    // === Dimension helpers ===
    internal static bool CanSeeDimension(int observerDimension, int targetDimension)
    {
        // Dimension 0 sees and is seen by every dimension; other dimensions see only their own.
        // Observer 0 and target 5 can see each other; 3 and 5 cannot.
        if (observerDimension == 0 || targetDimension == 0) return true;
        return observerDimension == targetDimension;
    }

    /// <summary>Listeners for a voice sender: nearby players in a visible dimension, plus channel
    /// listeners, minus those who muted the sender. Takes lockObject only to read positions and
    /// releases it before calling into the voice router.</summary>
    internal List<uint> CollectVoiceListeners(uint senderId)
    {
        // Builds the listener list for one voice sender, called from the voice server with a
        // sender id.
        var candidates = new HashSet<uint>();
        lock (lockObject)
        {
            // An unknown sender gets an empty list.
            if (!playersById.TryGetValue(senderId, out var sender)) return new List<uint>();
            foreach (var candidateId in spatialGrid.GetNearbyPlayers(sender.Position, senderId))
            {
                if (!playersById.TryGetValue(candidateId, out var listener)) continue;
                // The listener is the observer here, so a sender in dimension 0 reaches listeners
                // in every dimension.
                if (!CanSeeDimension(listener.Dimension, sender.Dimension)) continue;
                // Only grid neighbours within streaming range count as nearby; the streaming cap
                // on players does not apply to voice.
                if (!SpatialGrid.IsInStreamingRange(sender.Position, listener.Position)) continue;
                candidates.Add(candidateId);
            }
        }
        // Channel members are added after the lock is released and skip the distance and dimension
        // checks.
        voiceRouter.AddChannelListeners(senderId, candidates);
        // a listener who muted the sender hears nothing from them
        candidates.RemoveWhere(listener => voiceRouter.HasMuted(listener, senderId));
        // The sender is removed last, since a channel may have added them back.
        candidates.Remove(senderId);
        return new List<uint>(candidates);
    }

    /// <summary>
    /// Same diff as for players but with no cap and no ranking: every vehicle in range and in a
    /// visible dimension is streamed.
    /// </summary>
    private void UpdateVehicleStreaming(PlayerConnection player, DateTime now)
    {
        if (!player.IsReady) return;

        // The grid result is copied once into a set, which serves both the stream-in pass and the
        // membership test in the removal pass.
        var nearbyIds = new HashSet<uint>(spatialGrid.GetNearbyVehicles(player.Position));

        foreach (var id in nearbyIds)
        {
            // Vehicles already held are left to the removal pass.
            if (player.StreamedVehicles.Contains(id)) continue;

            if (!vehiclesById.TryGetValue(id, out var vehicle)) continue;

            // Dimension filtering
            if (!CanSeeDimension(player.Dimension, vehicle.Dimension)) continue;

            if (SpatialGrid.IsInStreamingRange(player.Position, vehicle.Position))
            {
                player.StreamedVehicles.Add(id);
                SendVehicleStreamIn(player.Peer, vehicle);
            }
        }

        // A held vehicle is dropped when it left the neighbouring cells, no longer exists, is in a
        // dimension the player cannot see, or is out of range.
        var toRemove = new List<uint>();
        foreach (var id in player.StreamedVehicles)
        {
            if (!nearbyIds.Contains(id) || !vehiclesById.ContainsKey(id))
            {
                toRemove.Add(id);
                continue;
            }

            if (vehiclesById.TryGetValue(id, out var vehicle))
            {
                // Dimension filtering
                if (!CanSeeDimension(player.Dimension, vehicle.Dimension))
                {
                    toRemove.Add(id);
                    continue;
                }

                if (!SpatialGrid.IsInStreamingRange(player.Position, vehicle.Position))
                {
                    toRemove.Add(id);
                }
            }
        }

        foreach (var id in toRemove)
        {
            player.StreamedVehicles.Remove(id);
            // The last-sent record is cleared together with the streamed id.
            player.LastVehicleStateSent.Remove(id);
            SendVehicleStreamOut(player.Peer, id);
        }
    }

    // === State broadcast with streaming filter ===
    private void BroadcastStatesWithStreaming()
    {
        // With no players online the broadcast events are not raised either.
        if (playersById.Count == 0) return;
        var now = DateTime.UtcNow;

        // Each receiver's players and vehicles are written under one lock, so streamed sets cannot
        // change mid-batch.
        lock (lockObject)
        {
            foreach (var player in playersById.Values)
            {
                try
                {
                    SendStreamedPlayersState(player, now);
                    SendStreamedVehiclesState(player, now);
                }
                catch (Exception ex)
                {
                    // A failure for one receiver is logged and the loop goes on to the next.
                    Logger.Trace(nameof(GameServer), $"Error broadcasting to player {player.PlayerId}: {ex.Message}");
                }
            }
        }

        // Both events get the live dictionary views after the lock is released.
        OnPlayersBroadcast?.Invoke(playersById.Values);
        OnVehiclesBroadcast?.Invoke(vehiclesById.Values);
    }

    /// <summary>Sends only players currently streamed in to this receiver.</summary>
    private void SendStreamedPlayersState(PlayerConnection receiver, DateTime now)
    {
        // A receiver with nothing streamed costs no allocation.
        if (receiver.StreamedPlayers.Count == 0) return;

        var streamedList = new List<PlayerConnection>();
        foreach (var id in receiver.StreamedPlayers)
        {
            if (!playersById.TryGetValue(id, out var target)) continue;
            // Targets skipped by the change filter keep their old send time, so their periodic
            // refresh clock keeps running.
            if (!ShouldSendPlayerState(receiver, target, now)) continue;

            streamedList.Add(target);
            // Stamped as the entry is chosen; the packet itself goes out below.
            receiver.LastPlayerStateSent[id] = now;
        }

        if (streamedList.Count == 0) return;

        // Entries are split into packets of at most MaxPlayersPerPacket. With 45 entries and a
        // limit of 20, packets hold 20, 20 and 5.
        for (int i = 0; i < streamedList.Count; i += MaxPlayersPerPacket)
        {
            int chunkSize = Math.Min(MaxPlayersPerPacket, streamedList.Count - i);
            var writer = PooledWriter.Rent();
            // The count is written as one byte, so a chunk can hold at most 255 entries.
            PlayersStateBatch.WriteHeader(writer, (byte)chunkSize);
            for (int j = i; j < i + chunkSize; j++)
            {
                var p = streamedList[j];
                new PlayerStateEntry
                {
                    PlayerId = p.PlayerId,
                    Position = p.Position,
                    Rotation = p.Rotation,
                    InputMagnitude = p.InputMagnitude,
                    InputVertical = p.InputVertical,
                    InputHorizontal = p.InputHorizontal,
                    Flags = p.Flags,
                    StateId = p.StateId,
                    HandEquipment = p.HandEquipment,
                    CustomAnimationId = p.CustomAnimationId,
                    SentAtMs = p.SentAtMs,
                    Shots = p.Shots,
                    Aim = p.Aim,
                    WeaponHash = p.WeaponHash,
                    OccupiedVehicleId = p.OccupiedVehicleId,
                    SeatIndex = p.SeatIndex
                }.Serialize(writer);
            }
            // Sequenced delivery is unreliable and drops packets that arrive older than one
            // already received, so a late batch never rolls a client back.
            receiver.Peer.SendSim(writer, DeliveryMethod.Sequenced);
        }
    }

    /// <summary>
    /// Decides whether a target's state goes to one receiver on this broadcast.
    /// </summary>
    private bool ShouldSendPlayerState(PlayerConnection receiver, PlayerConnection target, DateTime now)
    {
        // Always send when something important changed
        if (target.Position != target.PreviousPosition ||
            target.Flags != target.PreviousFlags ||
            target.StateId != target.PreviousStateId ||
            target.HandEquipment != target.PreviousHandEquipment ||
            target.WeaponHash != target.PreviousWeaponHash ||
            target.CustomAnimationId != target.PreviousCustomAnimationId ||
            MathF.Abs(target.InputMagnitude - target.PreviousInputMagnitude) > InputChangeThreshold ||
            MathF.Abs(target.InputVertical - target.PreviousInputVertical) > InputChangeThreshold ||
            MathF.Abs(target.InputHorizontal - target.PreviousInputHorizontal) > InputChangeThreshold ||
            (target.InputMagnitude == 0 && target.PreviousInputMagnitude != 0) ||
            (target.InputMagnitude != 0 && target.PreviousInputMagnitude == 0))
        {
            // The previous values are from the target's prior report, not from the last send, so a
            // changed report is sent on each 50 ms broadcast until a report arrives with no
            // change.
            return true;
        }

        // Even when stationary, periodically refresh so new joiners / packet loss heal
        if (receiver.LastPlayerStateSent.TryGetValue(target.PlayerId, out var lastSent))
        {
            // Unchanged targets are resent to each receiver every DistantUpdateInterval, 3 s, so a
            // lost packet heals. The zero tests above also catch moves under the threshold: input
            // going from 0.03 to 0 changes by less than 0.05 yet still sends.
            return (now - lastSent).TotalSeconds >= DistantUpdateInterval;
        }

        // No record for this receiver means the target has not been sent since it streamed in, so
        // it goes out now.
        return true;
    }

    /// <summary>
    /// Sends only vehicles currently streamed in to this receiver, excluding
    /// vehicles the receiver owns (owner is authoritative and doesn't need echo).
    /// </summary>
    private void SendStreamedVehiclesState(PlayerConnection receiver, DateTime now)
    {
        // Vehicles have no change filter: every streamed vehicle the receiver does not own goes
        // out on each broadcast.
        if (receiver.StreamedVehicles.Count == 0) return;

        var streamedList = new List<VehicleConnection>();
        foreach (var id in receiver.StreamedVehicles)
        {
            if (!vehiclesById.TryGetValue(id, out var vehicle)) continue;
            // The owner simulates the vehicle and is the source of its state, so sending it back
            // is skipped.
            if (vehicle.OwnerId == receiver.PlayerId) continue; // Owner already knows

            streamedList.Add(vehicle);
        }

        if (streamedList.Count == 0) return;

        // Same chunking as for players, with the vehicle batch limit and a one-byte count.
        for (int i = 0; i < streamedList.Count; i += MaxVehiclesPerPacket)
        {
            int chunkSize = Math.Min(MaxVehiclesPerPacket, streamedList.Count - i);
            var writer = PooledWriter.Rent();
            VehiclesStateBatch.WriteHeader(writer, (byte)chunkSize);
            for (int j = i; j < i + chunkSize; j++)
            {
                var v = streamedList[j];
                new VehicleStateEntry
                {
                    VehicleId = v.VehicleId,
                    OwnerId = v.OwnerId,
                    SimTime = v.SimTime,
                    Position = v.Position,
                    Rotation = v.Rotation,
                    Velocity = v.Velocity,
                    AngularVelocity = v.AngularVelocity,
                    Flags = v.Flags,
                    Health = v.Health,
                    EngineHealth = v.EngineHealth
                }.Serialize(writer);
            }
            // Sequenced, like the player batches, so only the newest vehicle state is applied.
            receiver.Peer.SendSim(writer, DeliveryMethod.Sequenced);
        }
    }

    // === Send helpers ===
    private void SendPlayerStreamIn(NetPeer peer, PlayerConnection player)
    {
        // The data snapshot goes before the create packet, so the client has the player's
        // variables when it builds them.
        SendEntityData(peer, EntityDataKind.Player, player.PlayerId);
        Send(peer, new PlayerStreamInPacket
        {
            PlayerId = player.PlayerId,
            Position = player.Position,
            Rotation = player.Rotation,
            Health = player.Health,
            Name = player.Name ?? string.Empty
        });
    }

    /// <summary>
    /// Stream-out means out of range or filtered; PlayerLeave in SendPlayerLeave means the player
    /// disconnected.
    /// </summary>
    private void SendPlayerStreamOut(NetPeer peer, uint playerId)
    {
        Send(peer, new PlayerStreamOutPacket { PlayerId = playerId });
    }

    private void SendPlayerLeave(NetPeer peer, uint playerId)
    {
        Send(peer, new PlayerLeavePacket { PlayerId = playerId });
    }

    private void SendVehicleStreamIn(NetPeer peer, VehicleConnection vehicle)
    {
        // The vehicle's data snapshot first, then the create packet, then the game object id event
        // when one can be built.
        SendEntityData(peer, EntityDataKind.Vehicle, vehicle.VehicleId);
        Send(peer, new VehicleStreamInPacket
        {
            VehicleId = vehicle.VehicleId,
            Model = vehicle.Model,
            Position = vehicle.Position,
            Heading = vehicle.Heading,
            OwnerId = vehicle.OwnerId
        });
        // replays the game object id when one is known
        if (VehicleGameObjectIdEvent.TryBuild(vehicle, out var goId))
            Send(peer, new ServerEventPacket { EventName = "Vehicle/GameObjectId", JsonData = goId });
    }

    /// <summary>Broadcasts the vehicle's game object id to everyone streaming the vehicle.</summary>
    public void BroadcastVehicleGameObjectId(VehicleConnection vehicle)
    {
        // With no id to build nothing is sent; the same event is replayed on each later stream-in.
        if (!VehicleGameObjectIdEvent.TryBuild(vehicle, out var goId)) return;
        // Only players currently streaming the vehicle get the event.
        foreach (var p in playersById.Values)
            if (p.StreamedVehicles.Contains(vehicle.VehicleId))
                Send(p.Peer, new ServerEventPacket { EventName = "Vehicle/GameObjectId", JsonData = goId });
    }

    private void SendVehicleStreamOut(NetPeer peer, uint vehicleId)
    {
        Send(peer, new VehicleStreamOutPacket { VehicleId = vehicleId });
    }

    // === Vehicle packet handlers ===
    private void HandleVehicleState(PlayerConnection player, NetPacketReader reader)
    {
        // Accepts a state report only from the vehicle's current owner; others are ignored without
        // a log line.
        var state = VehicleStatePacket.Deserialize(reader);

        if (!vehiclesById.TryGetValue(state.VehicleId, out var vehicle)) return;
        if (vehicle.OwnerId != player.PlayerId) return;

        // The owner's values are taken as reported, and the grid position is updated after the
        // trailer below.
        vehicle.UpdateFromPacket(state.Position, state.Rotation, state.Velocity, state.AngularVelocity, state.SimTime,
                                 state.Flags, state.Health, state.EngineHealth);
        // TrailerId becomes 0 when no trailer is reported, the reported id when it names another
        // known vehicle, and uint.MaxValue for the vehicle itself or an unknown id.
        vehicle.ReportsTrailerSiren = state.ReportsTrailerSiren;
        // no trailer, a known trailer, or uint.MaxValue for an id the server does not know
        vehicle.TrailerId = !state.ReportsTrailerSiren || state.TrailerId == 0 ? 0u
            : state.TrailerId != state.VehicleId && vehiclesById.ContainsKey(state.TrailerId) ? state.TrailerId : uint.MaxValue;

        // Spatial index: track this vehicle's cell independently of its player owner.
        spatialGrid.UpdateVehiclePosition(state.VehicleId, state.Position);
    }

    /// <summary>
    /// Completes an entry, either finishing a started enter or seating the player directly.
    /// </summary>
    private void HandleVehicleEnter(PlayerConnection player, NetPacketReader reader)
    {
        var packet = VehicleEnterPacket.Deserialize(reader);
        var vehicleId = packet.VehicleId;
        var seatIndex = packet.SeatIndex;
        var isDriver = packet.IsDriver;

        // An unknown vehicle id is only logged.
        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle))
        {
            Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} tried to enter non-existent vehicle {vehicleId}");
            return;
        }

        // The start half already sat the player here — the completion finishes
        // it, so neither takes the other's seat twice.
        if (player.EnteringVehicle && player.OccupiedVehicleId == vehicleId && player.SeatIndex == seatIndex)
        {
            // Same vehicle and seat as the started enter: the seat is already held, so only the
            // entering flag clears and Seated runs.
            player.EnteringVehicle = false;
            Seated(player, vehicle, vehicleId, seatIndex, isDriver);
            return;
        }

        // A direct enter must pass the same seat and driver checks as a start.
        if (!CanTakeSeat(player, vehicle, seatIndex, isDriver)) return;

        // An enter without a start half: vacating first frees the old seat
        // before SetOccupant (which refuses an occupied seat) takes the new one.
        OnPlayerStartEnterVehicle?.Invoke(player, vehicle, seatIndex);
        // The start event fires first so listeners see the same sequence as a two-step enter.
        // Vacating frees any old seat, raising its exit event, before SetOccupant takes the new
        // one.
        VacatePlayerSeat(player);
        vehicle.SetOccupant(seatIndex, player.PlayerId);
        player.OccupiedVehicleId = vehicleId;
        player.SeatIndex = seatIndex;
        // Clearing the flag makes a later vacate raise the exit event for this vehicle.
        player.EnteringVehicle = false;

        // Seated grants ownership to a driver or confirms a passenger's seat.
        Seated(player, vehicle, vehicleId, seatIndex, isDriver);
    }

    /// <summary>
    /// The client reports when it starts entering a vehicle — the seat is held from that
    /// moment, so only one player at a time can be walking to it.
    /// Ownership is NOT claimed here, only the seat.
    /// </summary>
    private void HandleVehicleStartEnter(PlayerConnection player, NetPacketReader reader)
    {
        // Holds a seat from the start of the enter animation, without claiming ownership.
        var packet = VehicleStartEnterPacket.Deserialize(reader);
        var vehicleId = packet.VehicleId;
        var seatIndex = packet.SeatIndex;
        var isDriver = packet.IsDriver;

        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle))
        {
            Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} started entering non-existent vehicle {vehicleId}");
            return;
        }

        // a resent start — the seat is already ours
        if (player.EnteringVehicle && player.OccupiedVehicleId == vehicleId && player.SeatIndex == seatIndex)
            return;

        // A seat held by another player, or a vehicle not streamed to this player, refuses the
        // start.
        if (!CanTakeSeat(player, vehicle, seatIndex, isDriver)) return;

        // Any previous seat is freed before the new one is marked occupied.
        VacatePlayerSeat(player);
        vehicle.SetOccupant(seatIndex, player.PlayerId);
        player.OccupiedVehicleId = vehicleId;
        player.SeatIndex = seatIndex;
        // EnteringVehicle makes HandleVehicleEnter treat the matching completion as finishing this
        // start, and keeps VacatePlayerSeat from raising an exit event if the player gives up.
        player.EnteringVehicle = true;

        Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} getting into vehicle {vehicleId} seat {seatIndex}");
        OnPlayerStartEnterVehicle?.Invoke(player, vehicle, seatIndex);
    }

    /// <summary>Refuses a seat some other player is walking to or already sitting in, or in a
    /// vehicle the player is not streaming.</summary>
    private bool CanTakeSeat(PlayerConnection player, VehicleConnection vehicle, byte seatIndex, bool isDriver)
    {
        // Checks streaming and dimension first, then the seat, then the driver slot.
        uint vehicleId = vehicle.VehicleId;
        if (!player.StreamedVehicles.Contains(vehicleId) || !CanSeeDimension(player.Dimension, vehicle.Dimension))
        {
            Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} tried to take a seat in unstreamed vehicle {vehicleId}");
            return false;
        }
        // The player's own id is passed along with the seat index; a refusal logs who holds it.
        if (vehicle.IsSeatOccupied(seatIndex, player.PlayerId))
        {
            Logger.Trace(nameof(GameServer), $" Vehicle {vehicleId} seat {seatIndex} already taken by {vehicle.SeatOccupants[seatIndex]}");
            return false;
        }

        // A driver is refused only when the current owner is sitting in this vehicle. An owner who
        // is elsewhere does not block, and Seated then moves ownership to the new driver.
        if (isDriver && vehicle.OwnerId != 0 && vehicle.OwnerId != player.PlayerId &&
            playersById.TryGetValue(vehicle.OwnerId, out var currentOwner) && currentOwner.OccupiedVehicleId == vehicleId)
        {
            Logger.Trace(nameof(GameServer), $" Vehicle {vehicleId} already has driver {vehicle.OwnerId}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The last step of an enter, after the seat is held.
    /// </summary>
    private void Seated(PlayerConnection player, VehicleConnection vehicle, uint vehicleId, byte seatIndex, bool isDriver)
    {
        Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} entered vehicle {vehicleId} seat {seatIndex} (driver={isDriver})");
        // The enter event is raised before ownership changes.
        OnPlayerEnterVehicle?.Invoke(player, vehicle, seatIndex);

        if (isDriver)
        {
            // A driver becomes the owner through SetVehicleOwner, which broadcasts the change; no
            // seat grant packet is sent to drivers.
            SetVehicleOwner(vehicleId, player.PlayerId);
        }
        else
        {
            // Passengers get a seat confirmation instead, and ownership does not change.
            SendVehicleSeatGranted(player, vehicleId, seatIndex);
        }
    }

    /// <summary>
    /// The vehicle id in the packet is only logged; the player leaves whatever seat the server has
    /// for them.
    /// </summary>
    private void HandleVehicleExit(PlayerConnection player, NetPacketReader reader)
    {
        var vehicleId = VehicleExitPacket.Deserialize(reader).VehicleId;

        // An exit without a start half still raises the start-exit event.
        if (player.OccupiedVehicleId != 0 && !player.EnteringVehicle && !player.ExitStarted &&
            vehiclesById.TryGetValue(player.OccupiedVehicleId, out var exiting))
            OnPlayerStartExitVehicle?.Invoke(player, exiting);

        // Clears the seat and raises the exit event unless the player was mid-enter.
        VacatePlayerSeat(player);
        Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} exited vehicle {vehicleId}");
    }

    private void HandleVehicleStartExit(PlayerConnection player, NetPacketReader reader)
    {
        var vehicleId = VehicleStartExitPacket.Deserialize(reader).VehicleId;

        // A start-exit counts only for the vehicle the server has the player in.
        if (player.OccupiedVehicleId == 0 || player.OccupiedVehicleId != vehicleId) return;
        // A player mid-enter or already exiting gets no second start event, so a resent packet is
        // harmless.
        if (player.EnteringVehicle || player.ExitStarted) return; // the client may resend the start packet

        if (vehiclesById.TryGetValue(vehicleId, out var vehicle))
        {
            player.ExitStarted = true;
            OnPlayerStartExitVehicle?.Invoke(player, vehicle);
        }
    }

    /// <summary>
    /// Ownership is granted, not inherited: a player simulates a vehicle only after asking,
    /// and only while the vehicle is ownerless.
    /// </summary>
    private void HandleVehicleOwnerRequest(PlayerConnection player, NetPacketReader reader)
    {
        // Grants simulation of a vehicle with no owner to a player who asks.
        var vehicleId = VehicleOwnerRequestPacket.Deserialize(reader).VehicleId;

        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle)) return;
        // Only a vehicle streamed to the player, in a dimension they can see, can be simulated by them.
        if (!player.StreamedVehicles.Contains(vehicleId) || !CanSeeDimension(player.Dimension, vehicle.Dimension)) return;
        // A vehicle with an owner is never taken over.
        if (vehicle.OwnerId != 0) return;

        // Ownership goes to the first qualifying request; later ones see a nonzero OwnerId and are
        // ignored.
        SetVehicleOwner(vehicleId, player.PlayerId);
        Logger.Trace(nameof(GameServer), $" Player {player.PlayerId} granted simulation of ownerless vehicle {vehicleId}");
    }

    /// <summary>
    /// The owner's way out of a stale assignment. Refused while they still
    /// occupy the vehicle — that path uses Exit.
    /// </summary>
    private void HandleVehicleOwnerRelease(PlayerConnection player, NetPacketReader reader)
    {
        // Lets an owner who is not in the vehicle give it up.
        var vehicleId = VehicleOwnerReleasePacket.Deserialize(reader).VehicleId;

        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle) || vehicle.OwnerId != player.PlayerId) return;
        // An owner still seated cannot release this way; leaving the vehicle is handled through
        // the exit path.
        if (player.OccupiedVehicleId == vehicleId) return;

        // Setting owner 0 makes the vehicle free for HandleVehicleOwnerRequest.
        SetVehicleOwner(vehicleId, 0);
        Logger.Trace(nameof(GameServer), $" Ghost owner {player.PlayerId} released vehicle {vehicleId}");
    }

    /// <summary>
    /// Raises the owner-changed event, then sends the change to every player streaming the vehicle.
    /// </summary>
    private void BroadcastVehicleOwnerChange(uint vehicleId, uint newOwnerId)
    {
        if (vehiclesById.TryGetValue(vehicleId, out var vehicle))
            OnVehicleOwnerChanged?.Invoke(vehicle, newOwnerId);

        // One writer is filled once and sent to each streaming player.
        var writer = PooledWriter.Rent();
        PacketWriter.WriteServer(writer, new VehicleOwnerChangePacket { VehicleId = vehicleId, NewOwnerId = newOwnerId });
        foreach (var player in playersById.Values)
        {
            if (player.StreamedVehicles.Contains(vehicleId))
                player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
        }
    }

    // === Admin commands (server console) ===
    public VehicleConnection CreateVehicle(uint clientId, string model, Vector3 position, float heading,
        int dimension = 0, string numberPlate = "")
    {
        // A clientId of 0 is logged as a server-created vehicle, and any other value as a
        // node-assigned id.
        lock (lockObject)
        {
            // The allocator turns the caller's id into the vehicle id; an id already in use is
            // overwritten below, with a warning.
            uint vehicleId = vehicleIds.Resolve(clientId);

            // An occupied id replaces the vehicle under every client already streaming it.
            if (vehiclesById.TryGetValue(vehicleId, out var previous))
                Logger.Warning(nameof(GameServer), $"Vehicle id {vehicleId} already exists ({previous.Model}) — overwriting with {model}; clients that already stream it will never see the new one");

            // The dimension and plate are set before the vehicle is added to the map, so no
            // streaming pass sees it half set up.
            var vehicle = new VehicleConnection(vehicleId, model, position, heading);
            vehicle.Dimension = dimension;
            vehicle.NumberPlate = numberPlate;
            vehiclesById[vehicleId] = vehicle;
            // Entering it in the grid lets the next streaming pass find it; nothing is streamed to
            // clients here.
            spatialGrid.UpdateVehiclePosition(vehicleId, position);
            Logger.Info(nameof(GameServer), $"Vehicle {vehicleId} ({model}) created at {position} dim={dimension} source={(clientId != 0 ? "node" : "server")}");
            OnVehicleCreated?.Invoke(vehicle);
            return vehicle;
        }
    }

    /// <summary>
    /// Removes the vehicle from the map, its data and the grid, unseats its occupants and tells the
    /// players streaming it.
    /// </summary>
    public bool DestroyVehicle(uint vehicleId)
    {
        lock (lockObject)
        {
            if (!vehiclesById.TryGetValue(vehicleId, out var vehicle)) return false;

            vehiclesById.Remove(vehicleId);
            // Ids are reused, so the data must go now or a later vehicle with the same id would
            // inherit it.
            Data.Remove(EntityDataKind.Vehicle, vehicleId);                          // ids reuse on destroy
            spatialGrid.RemoveVehicle(vehicleId);

            // Occupants still recorded in this vehicle lose their seat fields, but no exit event
            // is raised for them.
            foreach (var occupantId in vehicle.SeatOccupants.Values)
            {
                if (playersById.TryGetValue(occupantId, out var player) && player.OccupiedVehicleId == vehicleId)
                {
                    player.OccupiedVehicleId = 0;
                    player.SeatIndex = 0;
                }
            }
            vehicle.SeatOccupants.Clear();

            Logger.Trace(nameof(GameServer), $" Vehicle {vehicleId} destroyed");

            // One destroy packet is built and sent to each player that streamed the vehicle.
            var writer = PooledWriter.Rent();
            PacketWriter.WriteServer(writer, new VehicleDestroyPacket { VehicleId = vehicleId });

            // Notify all players that had this vehicle streamed in
            foreach (var player in playersById.Values)
            {
                // Remove returning true doubles as the streamed test, and it keeps the next
                // streaming pass from sending a stream-out as well.
                if (player.StreamedVehicles.Remove(vehicleId))
                {
                    player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
                }
            }

            OnVehicleDestroyed?.Invoke(vehicle);
            return true;
        }
    }

    public VehicleConnection? GetVehicle(uint vehicleId)
    {
        return vehiclesById.TryGetValue(vehicleId, out var v) ? v : null;
    }

    /// <summary>
    /// Sets the owner without checks and broadcasts; owner 0 releases the vehicle.
    /// </summary>
    public void SetVehicleOwner(uint vehicleId, uint playerId)
    {
        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle)) return;

        uint oldOwner = vehicle.OwnerId;
        vehicle.OwnerId = playerId;
        // Refreshing LastUpdate gives a new owner the full StaleOwnerTimeoutSeconds before the
        // stale check can release the vehicle.
        vehicle.LastUpdate = DateTime.UtcNow;

        Logger.Trace(nameof(GameServer), $" Vehicle {vehicleId} owner changed: {oldOwner} -> {playerId}");

        BroadcastVehicleOwnerChange(vehicleId, playerId);
    }

    private void SendVehicleSeatGranted(PlayerConnection player, uint vehicleId, byte seatIndex)
    {
        Send(player.Peer, new VehicleSeatGrantedPacket { VehicleId = vehicleId, SeatIndex = seatIndex });
    }

    private void VacatePlayerSeat(PlayerConnection player)
    {
        // A player who holds no seat needs nothing.
        if (player.OccupiedVehicleId == 0) return;

        if (vehiclesById.TryGetValue(player.OccupiedVehicleId, out var vehicle))
        {
            // RemoveOccupant is given the player's id, so it frees that player's seat in the
            // vehicle.
            vehicle.RemoveOccupant(player.PlayerId); // only ever frees the seat this player held
            // A player still walking to the seat never entered, so no exit event is raised for
            // them.
            if (!player.EnteringVehicle) OnPlayerExitVehicle?.Invoke(player, vehicle);
        }

        // The seat fields are cleared even when the vehicle no longer exists.
        player.OccupiedVehicleId = 0;
        player.SeatIndex = 0;
    }

    public void BanHardwareId(string hardwareId, string? reason)
    {
        // An empty id is never stored, matching IsHardwareIdBanned, which treats empty as not
        // banned.
        if (string.IsNullOrEmpty(hardwareId)) return;

        // The set has its own lock because the join path reads it without lockObject.
        lock (bannedHardwareIds)
            bannedHardwareIds.Add(hardwareId);

        // Kick if already connected
        lock (lockObject)
        {
            // The player list is copied before the loop; the disconnects themselves are only
            // queued.
            foreach (var player in playersById.Values.ToArray())
            {
                if (player.HardwareId == hardwareId)
                    DisconnectWithReason(player, "banned", reason ?? string.Empty);
            }
        }
    }

    public bool IsHardwareIdBanned(string? hardwareId)
    {
        if (string.IsNullOrEmpty(hardwareId)) return false;
        // Matches the exact stored string, so the normalised spelling used at join matters.
        lock (bannedHardwareIds) return bannedHardwareIds.Contains(hardwareId);
    }

    /// <summary>
    /// Tells the client why it is about to leave so it can show
    /// distinct text. The disconnect is queued so the notice is actually delivered.
    /// </summary>
    public void DisconnectWithReason(PlayerConnection player, string code, string text = "")
    {
        // Any non-null KickReason, even an empty one, makes OnPeerDisconnected record the exit as
        // kicked.
        player.KickReason = text;

        var writer = new NetDataWriter();
        // The notice holds the code and the text, and it is passed to Disconnect as the reason
        // data once the peer has flushed.
        KickNotice.Write(writer, code, text);

        QueueDisconnect(player, writer.CopyData());
    }

    /// <summary>Disconnects without a kick notice.</summary>
    public void DisconnectSilently(PlayerConnection player)
    {
        // An empty KickReason still counts as a kick in OnPeerDisconnected; only the notice
        // payload is missing.
        player.KickReason = string.Empty;
        QueueDisconnect(player, null);
    }

    /// <summary>How long a queued disconnect waits for the peer's reliable queue to flush.</summary>
    private const long KickFlushBoundMs = 500;

    private sealed record PendingDisconnect(PlayerConnection Player, byte[]? Notice, long DeadlineMs);

    /// <summary>
    /// One pending disconnect per player id; TryAdd keeps the first queued notice if a second
    /// arrives.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PendingDisconnect> pendingDisconnects = new();

    private void QueueDisconnect(PlayerConnection player, byte[]? notice)
    {
        // The deadline is KickFlushBoundMs past now: queued at tick 2000, the disconnect happens
        // by the first processing pass at or after 2500.
        pendingDisconnects.TryAdd(player.PlayerId,
            new PendingDisconnect(player, notice, Environment.TickCount64 + KickFlushBoundMs));
    }

    /// <summary>Disconnects each peer once it has nothing left to flush, or its deadline passes.</summary>
    private void ProcessPendingDisconnects()
    {
        // Called from Update after DrainPendingEvents, so deferred events get a chance to go out
        // first.
        if (pendingDisconnects.IsEmpty) return;

        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var (id, pending) in pendingDisconnects)
        {
            var peer = pending.Player.Peer;

            // A peer that already left needs no disconnect; its entry is just dropped.
            if (peer.ConnectionState != ConnectionState.Connected)                 // timed out or left on its own
            {
                pendingDisconnects.TryRemove(id, out _);
                continue;
            }

            // Flushed means both reliable queues on channel 0 are empty and no deferred events
            // remain.
            bool flushed = peer.GetPacketsCountInReliableQueue(0, ordered: true) == 0 &&
                           peer.GetPacketsCountInReliableQueue(0, ordered: false) == 0 &&
                           (pending.Player.PendingEvents is not { Count: > 0 });
            if (flushed || Environment.TickCount64 >= pending.DeadlineMs)
            {
                pendingDisconnects.TryRemove(id, out _);
                // The notice goes in the disconnect payload when there is one; otherwise a plain
                // disconnect is sent.
                if (pending.Notice != null) peer.Disconnect(pending.Notice);
                else peer.Disconnect();
            }
        }
    }

    public PlayerConnection? GetPlayer(uint playerId)
    {
        return playersById.TryGetValue(playerId, out var p) ? p : null;
    }

    // === Player control commands ===
    public void TeleportPlayer(uint playerId, Vector3 position, float heading)
    {
        // Moves a player on the server, refreshes streaming around the new spot, and tells the
        // client.
        if (!playersById.TryGetValue(playerId, out var player)) return;

        lock (lockObject)
        {
            // The heading in degrees becomes the stored rotation through RotationMath.
            player.Position = position;
            player.Rotation = RotationMath.FromYawDegrees(heading);

            // The grid is updated directly, since this move did not come through
            // HandlePlayerState.
            spatialGrid.UpdatePlayerPosition(playerId, position);
            var now = DateTime.UtcNow;
            UpdatePlayerStreaming(player, now);
            UpdateVehicleStreaming(player, now);
            UpdateObjectStreaming(player, now);
            UpdatePedStreaming(player, now);
            // Neighbours at the destination are refreshed; players near the old spot are corrected
            // by the next periodic pass.
            foreach (var nearby in spatialGrid.GetNearbyPlayers(position, playerId))
            {
                if (playersById.TryGetValue(nearby, out var np)) UpdatePlayerStreaming(np, now);
            }
        }

        // The teleport packet goes after the streaming packets for the new area.
        Send(player.Peer, new TeleportPacket { Position = position, Heading = heading });
    }

    /// <summary>
    /// Sets a player's health and armour and sends them to the player.
    /// </summary>
    public void UpdatePlayerHealth(uint playerId, float health, float armour)
    {
        // Sets health and armour on the server and tells the client.
        if (!playersById.TryGetValue(playerId, out var player)) return;

        player.Health = health;
        player.Armour = armour;
        // The raised sequence makes HandlePlayerState ignore client health until a report
        // acknowledges this value.
        player.HealthSetSeq++;

        Send(player.Peer, new HealthUpdatePacket { Health = health, Armour = armour, Seq = player.HealthSetSeq });
    }

    /// <summary>
    /// Brings a player back to full health at the maximum health the server knows for them.
    /// </summary>
    public void RestorePlayerHealth(uint playerId)
    {
        // Restores health to the reported maximum, or asks the client for a full restore.
        if (!playersById.TryGetValue(playerId, out var player)) return;

        // A known maximum is sent as an exact value through UpdatePlayerHealth, keeping the
        // current armour.
        if (player.MaxHealthKnown) { UpdatePlayerHealth(playerId, player.MaxHealth, player.Armour); return; }

        // without a reported maximum the client is asked for a full restore
        player.Health = player.MaxHealth;
        // Without a known maximum the Full flag asks the client to restore itself, and the
        // sequence still rises so stale reports are ignored.
        player.HealthSetSeq++;
        Send(player.Peer, new HealthUpdatePacket { Health = player.Health, Armour = player.Armour, Seq = player.HealthSetSeq, Full = true });
    }

    /// <summary>Sends a chat line to every connected player.</summary>
    public void SendChatMessage(uint senderId, string message)
    {
        // One packet is built once and sent to every connected player, ready or not.
        var writer = PooledWriter.Rent();
        PacketWriter.WriteServer(writer, new ChatMessagePacket { SenderId = senderId, Message = message });
        foreach (var player in playersById.Values)
            player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Sends a chat line to the specified players only — how channels
    /// reach their members.</summary>
    public void SendChatMessageTo(IEnumerable<uint> playerIds, uint senderId, string message)
    {
        // Unknown ids are skipped without a log line.
        var writer = PooledWriter.Rent();
        PacketWriter.WriteServer(writer, new ChatMessagePacket { SenderId = senderId, Message = message });
        foreach (var id in playerIds)
        {
            if (playersById.TryGetValue(id, out var player))
                player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
        }
    }

    /// <summary>
    /// Sends an event to one player, after any pending entity data,
    /// or queues it while the player's reliable channel is backed up.
    /// </summary>
    public void SendEventToPlayer(uint playerId, string eventName, string jsonData)
    {
        // An unknown player id drops the event.
        if (!playersById.TryGetValue(playerId, out var player)) return;
        // Pending data goes out first, since it may be what the event refers to.
        FlushEntityDataBeforeEvent();
        // Once a queue exists, every later event also waits in it, so the order is kept.
        if (ShouldDeferEvents(player))
        {
            // The JSON is queued as UTF-8 bytes, the form DrainPendingEvents writes.
            DeferEvent(player, eventName, Encoding.UTF8.GetBytes(jsonData));
            return;
        }
        Send(player.Peer, new ServerEventPacket { EventName = eventName, JsonData = jsonData });
    }

    /// <summary>Payload as raw bytes: already JSON UTF-8, so it
    /// is copied straight into the packet with no string encode and no JSON parse.</summary>
    public void SendEventToPlayer(uint playerId, string eventName, byte[] payload, int payloadOffset, int payloadLength)
    {
        // Same flow as the string overload, but the payload is already UTF-8 JSON bytes.
        if (!playersById.TryGetValue(playerId, out var player)) return;
        FlushEntityDataBeforeEvent();
        if (ShouldDeferEvents(player))
        {
            // The slice is copied so the queued event owns its bytes after the caller's buffer is
            // reused.
            var copy = new byte[payloadLength];
            Buffer.BlockCopy(payload, payloadOffset, copy, 0, payloadLength);
            DeferEvent(player, eventName, copy);
            return;
        }
        var writer = PooledWriter.Rent();
        // Written by hand as the type byte, the event name and then the length-prefixed payload,
        // skipping a string encode.
        writer.Put((byte)ServerPacketType.ServerEvent);
        writer.Put(eventName);
        PutRawUtf8String(writer, payload, payloadOffset, payloadLength);
        player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Sends one event to many players from a packed id array.
    /// idData holds `count` little-endian uint32 ids starting at idOffset.
    /// </summary>
    public void SendEventToPlayers(byte[] playerIdData, int idOffset, int count, string eventName, string data)
    {
        // Encodes the JSON once and uses the byte overload.
        var payload = Encoding.UTF8.GetBytes(data);
        SendEventToPlayers(playerIdData, idOffset, count, eventName, payload, 0, payload.Length);
    }

    public void SendEventToPlayers(byte[] playerIdData, int idOffset, int count, string eventName, byte[] payload, int payloadOffset, int payloadLength)
    {
        // Data is flushed once for the whole fan-out.
        FlushEntityDataBeforeEvent();

        // The packet is built once and sent to each recipient that is not backed up.
        var writer = PooledWriter.Rent();
        writer.Put((byte)ServerPacketType.ServerEvent);
        writer.Put(eventName);
        PutRawUtf8String(writer, payload, payloadOffset, payloadLength);

        // The copy for deferred recipients is made at most once and shared by all of their queues.
        byte[]? saved = null;
        for (int i = 0; i < count; i++)
        {
            // Each id takes four bytes read with BitConverter, so entry 2 starts at idOffset + 8.
            // Ids not online are skipped.
            uint playerId = BitConverter.ToUInt32(playerIdData, idOffset + i * 4);
            if (playersById.TryGetValue(playerId, out var player))
            {
                if (ShouldDeferEvents(player))
                {
                    saved ??= [.. payload.AsSpan(payloadOffset, payloadLength)];
                    DeferEvent(player, eventName, saved);
                }
                else player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    /// <summary>
    /// Writes the payload as a string the receiver reads as UTF-8: a ushort of length + 1,
    /// then the bytes. An empty or oversized payload is written as a bare 0.
    /// </summary>
    public static void PutRawUtf8String(NetDataWriter writer, byte[] payload, int offset, int length)
    {
        // An empty payload, or one too long for length + 1 to fit a ushort, is written as a bare
        // 0. A 10-byte payload is written as 11 followed by the 10 bytes.
        if (length <= 0 || length >= ushort.MaxValue)
        {
            writer.Put((ushort)0);
            return;
        }
        writer.Put((ushort)(length + 1));
        writer.Put(payload, offset, length);
    }

    /// <summary>
    /// Players whose events are queued until their reliable channel has headroom.
    /// </summary>
    private readonly ConcurrentDictionary<uint, PlayerConnection> pendingEventPlayers = new();

    /// <summary>
    /// True when the player has events queued or channel 0's ordered reliable queue holds
    /// FlowHighWaterPackets (96) or more.
    /// </summary>
    private bool ShouldDeferEvents(PlayerConnection player)
    {
        // A non-empty queue keeps later events behind earlier ones even after the channel clears.
        if (player.PendingEvents is { Count: > 0 }) return true;

        return player.Peer.GetPacketsCountInReliableQueue(0, true) >= FlowHighWaterPackets;
    }

    /// <summary>
    /// Queues an event for a player, bounded by a byte cap; past the cap the event is dropped
    /// and logged.
    /// </summary>
    private void DeferEvent(PlayerConnection player, string eventName, byte[] payload)
    {
        // The per-player lock guards the queue and its byte count, which the drain and the
        // disconnect handler also change.
        lock (player.PendingEventsLock)
        {
            // The cap is 8 MiB per player. With 100 bytes of room left, a 200-byte event is
            // dropped and logged, and later smaller events can still fit.
            if (player.PendingEventsBytes + payload.Length > PendingEventsMaxBytes)
            {
                Logger.Error(nameof(GameServer), $"Player {player.PlayerId}: pending-events cap hit ({player.PendingEventsBytes / 1024}KB), dropping '{eventName}' ({payload.Length}B)");
                return;
            }

            (player.PendingEvents ??= []).Enqueue((eventName, payload));
            // The byte count tracks payload size only; event names are not counted.
            player.PendingEventsBytes += payload.Length;
        }
        // Registering the player makes DrainPendingEvents visit them on the next Update.
        pendingEventPlayers[player.PlayerId] = player;
    }

    /// <summary>
    /// Flushes the queue into each peer's reliable channel while it has headroom,
    /// preserving order.
    /// </summary>
    private void DrainPendingEvents()
    {
        // Runs on each Update before ProcessPendingDisconnects.
        if (pendingEventPlayers.IsEmpty) return;

        foreach (var (playerId, player) in pendingEventPlayers)
        {
            // A peer no longer connected has its queue emptied and is taken out of the drain.
            if (player.Peer.ConnectionState != ConnectionState.Connected)
            {
                pendingEventPlayers.TryRemove(playerId, out _);
                lock (player.PendingEventsLock)
                {
                    player.PendingEvents?.Clear();
                    player.PendingEventsBytes = 0;
                }
                continue;
            }

            // The budget is the room below the high-water mark: with 90 packets queued, 6 remain.
            int budget = FlowHighWaterPackets - player.Peer.GetPacketsCountInReliableQueue(0, true);
            // A peer at or above the mark waits for a later Update.
            if (budget <= 0) continue;

            lock (player.PendingEventsLock)
            {
                var queue = player.PendingEvents;
                // Events are sent oldest first until the budget or the queue runs out.
                while (budget > 0 && queue is { Count: > 0 })
                {
                    var (name, payload) = queue.Dequeue();
                    // The byte count drops as each event leaves the queue.
                    player.PendingEventsBytes -= payload.Length;

                    var writer = PooledWriter.Rent();
                    writer.Put((byte)ServerPacketType.ServerEvent);
                    writer.Put(name);
                    PutRawUtf8String(writer, payload, 0, payload.Length);

                    // Each event costs one packet plus one per full KB of payload: a 3000-byte
                    // payload uses 3 of the budget.
                    player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
                    // ~one packet per KB of payload, so a large batch
                    // cannot outpace the peer's queue ceiling
                    budget -= 1 + payload.Length / 1024;
                }

                // The player leaves the drain only once the queue has emptied.
                if (queue is { Count: 0 })
                    pendingEventPlayers.TryRemove(playerId, out _);
            }
        }
    }

    /// <summary>
    /// Routes a player into a dimension and retriggers streaming: peers in a
    /// different dimension are streamed out of this player's client, and peers now
    /// in the same dimension can stream in.
    /// </summary>
    public void SetPlayerDimension(uint playerId, int dimension)
    {
        // An unknown player id does nothing.
        if (!playersById.TryGetValue(playerId, out var player)) return;

        int oldDimension = player.Dimension;
        // Setting the same dimension does nothing: no streaming pass and no packet.
        if (oldDimension == dimension) return;

        player.Dimension = dimension;
        Logger.Trace(nameof(GameServer), $" Player {playerId} dimension changed: {oldDimension} -> {dimension}");

        var now = DateTime.UtcNow;
        // The player's own sets are refreshed at once, and so are the neighbours' sets, so both
        // sides drop or gain each other together.
        lock (lockObject)
        {
            UpdatePlayerStreaming(player, now);
            UpdateVehicleStreaming(player, now);
            UpdateObjectStreaming(player, now);
            UpdatePedStreaming(player, now);
            foreach (var nearby in spatialGrid.GetNearbyPlayers(player.Position, player.PlayerId))
            {
                if (playersById.TryGetValue(nearby, out var np)) UpdatePlayerStreaming(np, now);
            }
        }

        // The client learns its new dimension after the stream changes are sent.
        Send(player.Peer, new DimensionChangePacket { Dimension = dimension });
    }

    /// <summary>
    /// Routes a vehicle into a dimension; streaming picks it up on the next update.
    /// </summary>
    public void SetVehicleDimension(uint vehicleId, int dimension)
    {
        // Only the field changes; players streaming the vehicle are updated by the next periodic
        // pass, within StreamingCheckInterval.
        if (!vehiclesById.TryGetValue(vehicleId, out var vehicle)) return;

        vehicle.Dimension = dimension;
        Logger.Trace(nameof(GameServer), $" Vehicle {vehicleId} dimension changed to {dimension}");
    }

    /// <summary>Routes an object into a dimension.</summary>
    public void SetObjectDimension(uint objectId, int dimension)
    {
        // Like vehicles, the object is restreamed by the next periodic pass.
        if (!objectsById.TryGetValue(objectId, out var obj)) return;

        obj.Dimension = dimension;
        Logger.Trace(nameof(GameServer), $" Object {objectId} dimension changed to {dimension}");
    }

    /// <summary>
    /// Expose spatial grid diagnostics. Returns (playerCells, vehicleCells, players, vehicles).
    /// </summary>
    public (int PlayerCells, int VehicleCells, int Players, int Vehicles) GetGridStats()
    {
        // Returns the grid's own counts.
        return spatialGrid.GetStats();
    }

    // === Object management (commands) ===
    public ObjectConnection CreateObject(uint clientId, string model, Vector3 position, Vector3 rotation,
        int dimension = 0)
    {
        // Same id rules as CreateVehicle: the allocator resolves the id, and an id in use is
        // overwritten with a warning.
        lock (lockObject)
        {
            uint objectId = objectIds.Resolve(clientId);
            if (objectsById.ContainsKey(objectId))
                Logger.Warning(nameof(GameServer), $"Object id {objectId} already exists — overwriting with {model} (see #109)");
            var obj = new ObjectConnection(objectId, model, position, rotation);
            // The dimension is set before the object joins the map.
            obj.Dimension = dimension;

            objectsById[objectId] = obj;
            // Only the grid is updated; clients get the object on their next streaming pass.
            spatialGrid.UpdateObjectPosition(objectId, position);
            Logger.Trace(nameof(GameServer), $" Object {objectId} ({model}) created at {position}");
            OnObjectCreated?.Invoke(obj);
            return obj;
        }
    }

    /// <summary>
    /// Removes the object's map entry, data and grid cell, then sends a destroy to the players that
    /// held it.
    /// </summary>
    public bool DestroyObject(uint objectId)
    {
        lock (lockObject)
        {
            if (!objectsById.TryGetValue(objectId, out var obj)) return false;

            objectsById.Remove(objectId);
            // Ids are reused, so the data must go with the object.
            Data.Remove(EntityDataKind.Object, objectId);                            // ids reuse on destroy
            spatialGrid.RemoveObject(objectId);
            Logger.Trace(nameof(GameServer), $" Object {objectId} destroyed");

            var writer = PooledWriter.Rent();
            PacketWriter.WriteServer(writer, new ObjectDestroyPacket { ObjectId = objectId });

            // A successful Remove doubles as the streamed test, so each holder gets exactly one
            // destroy packet.
            foreach (var player in playersById.Values)
            {
                if (player.StreamedObjects.Remove(objectId))
                {
                    player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
                }
            }

            // Listeners see the destroy after the clients were told.
            OnObjectDestroyed?.Invoke(obj);
            return true;
        }
    }

    public ObjectConnection? GetObject(uint objectId)
    {
        return objectsById.TryGetValue(objectId, out var o) ? o : null;
    }

    /// <summary>
    /// Sends the object's current position and rotation, which the caller has already changed, to
    /// every player streaming it.
    /// </summary>
    public void BroadcastObjectUpdate(uint objectId)
    {
        if (!objectsById.TryGetValue(objectId, out var obj)) return;

        // The grid is re-indexed first so the next streaming pass works from the new position.
        spatialGrid.UpdateObjectPosition(objectId, obj.Position);
        var writer = PooledWriter.Rent();
        PacketWriter.WriteServer(writer, new ObjectUpdatePacket
        {
            ObjectId = objectId,
            Position = obj.Position,
            Rotation = obj.Rotation
        });

        // Only current holders get the update; players coming into range get the object through a
        // stream-in.
        foreach (var player in playersById.Values)
        {
            if (player.StreamedObjects.Contains(objectId))
            {
                player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
            }
        }
    }

    // === Object streaming ===
    private void SendObjectStreamIn(NetPeer peer, ObjectConnection obj)
    {
        // The object's data goes before the create packet.
        SendEntityData(peer, EntityDataKind.Object, obj.ObjectId);
        Send(peer, new ObjectStreamInPacket
        {
            ObjectId = obj.ObjectId,
            Model = obj.Model,
            Position = obj.Position,
            Rotation = obj.Rotation
        });
    }

    private void SendObjectStreamOut(NetPeer peer, uint objectId)
    {
        Send(peer, new ObjectStreamOutPacket { ObjectId = objectId });
    }

    /// <summary>
    /// Same diff as for vehicles, with no cap and no last-sent record.
    /// </summary>
    private void UpdateObjectStreaming(PlayerConnection player, DateTime now)
    {
        if (!player.IsReady) return;

        // One grid query gives the set used in both passes.
        var nearbyIds = new HashSet<uint>(spatialGrid.GetNearbyObjects(player.Position));
        foreach (var id in nearbyIds)
        {
            if (player.StreamedObjects.Contains(id)) continue;
            if (!objectsById.TryGetValue(id, out var o)) continue;
            if (!CanSeeDimension(player.Dimension, o.Dimension)) continue;
            if (SpatialGrid.IsInStreamingRange(player.Position, o.Position))
            {
                player.StreamedObjects.Add(id);
                SendObjectStreamIn(player.Peer, o);
            }
        }

        var toRemove = new List<uint>();
        foreach (var id in player.StreamedObjects)
        {
            // A held object is dropped when it left the nearby cells or no longer exists, or
            // below, when its dimension is hidden or it is out of range.
            if (!nearbyIds.Contains(id) || !objectsById.ContainsKey(id)) { toRemove.Add(id); continue; }
            if (objectsById.TryGetValue(id, out var o))
            {
                if (!CanSeeDimension(player.Dimension, o.Dimension)) { toRemove.Add(id); continue; }
                if (!SpatialGrid.IsInStreamingRange(player.Position, o.Position)) toRemove.Add(id);
            }
        }
        // Stream-outs are sent after the loop, since the held set cannot change while it is
        // enumerated.
        foreach (var id in toRemove)
        {
            player.StreamedObjects.Remove(id);
            SendObjectStreamOut(player.Peer, id);
        }
    }

    // === Ped management (commands) ===
    public PedConnection CreatePed(uint clientId, string model, Vector3 position, float heading, bool invincible = false, bool frozen = false,
        int dimension = 0)
    {
        // Same id rules as vehicles and objects.
        lock (lockObject)
        {
            uint pedId = pedIds.Resolve(clientId);
            if (pedsById.ContainsKey(pedId))
                Logger.Warning(nameof(GameServer), $"Ped id {pedId} already exists — overwriting with {model} (see #109)");
            // Invincible and frozen are fixed at creation and sent in each stream-in.
            var ped = new PedConnection(pedId, model, position, heading)
            {
                Invincible = invincible,
                Frozen = frozen,
                Dimension = dimension
            };

            pedsById[pedId] = ped;
            // The grid entry lets the next streaming pass find the ped.
            spatialGrid.UpdatePedPosition(pedId, position);
            Logger.Trace(nameof(GameServer), $" Ped {pedId} ({model}) created at {position}");
            OnPedCreated?.Invoke(ped);
            return ped;
        }
    }

    /// <summary>
    /// Removes the ped's map entry, grid cell and data, then sends a destroy to its holders.
    /// </summary>
    public bool DestroyPed(uint pedId)
    {
        lock (lockObject)
        {
            if (!pedsById.TryGetValue(pedId, out var ped)) return false;

            pedsById.Remove(pedId);
            spatialGrid.RemovePed(pedId);
            // Ids are reused, so the data goes with the ped.
            Data.Remove(EntityDataKind.Ped, pedId);                                  // ids reuse on destroy
            Logger.Trace(nameof(GameServer), $" Ped {pedId} destroyed");

            var writer = PooledWriter.Rent();
            PacketWriter.WriteServer(writer, new PedDestroyPacket { PedId = pedId });

            foreach (var player in playersById.Values)
            {
                // As with objects, Remove decides who receives the destroy.
                if (player.StreamedPeds.Remove(pedId))
                {
                    player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
                }
            }
            OnPedDestroyed?.Invoke(ped);
            return true;
        }
    }

    public PedConnection? GetPed(uint pedId)
    {
        return pedsById.TryGetValue(pedId, out var p) ? p : null;
    }

    /// <summary>
    /// Moves a ped on the server and sends the new position to its holders at once.
    /// </summary>
    public bool MovePed(uint pedId, Vector3 position, float? headingDegrees)
    {
        lock (lockObject)
        {
            if (!pedsById.TryGetValue(pedId, out var ped)) return false;
            ped.Position = position;
            // Without a heading only the position changes; a given heading becomes the rotation.
            if (headingDegrees.HasValue) ped.Rotation = RotationMath.FromYawDegrees(headingDegrees.Value);
            ped.LastUpdate = DateTime.UtcNow;

            // The grid moves with the ped, but stream-in or stream-out for players waits for their
            // next streaming pass.
            spatialGrid.UpdatePedPosition(pedId, position);
            // One update is built and sent to each player that currently streams the ped.
            var update = new PedUpdatePacket { PedId = pedId, Position = ped.Position, Heading = ped.Heading };
            foreach (var p in playersById.Values)
            {
                if (p.StreamedPeds.Contains(pedId))
                    Send(p.Peer, update);
            }
            return true;
        }
    }

    private void SendPedStreamIn(NetPeer peer, PedConnection ped)
    {
        // The ped's data first, then the create packet, then the replay events.
        SendEntityData(peer, EntityDataKind.Ped, ped.PedId);
        Send(peer, new PedStreamInPacket
        {
            PedId      = ped.PedId,
            Model      = ped.Model,
            Position   = ped.Position,
            Heading    = ped.Heading,
            Invincible = ped.Invincible,
            Frozen     = ped.Frozen
        });
        // Replay events from PedAnimationReplay go straight after creation, so a player streaming
        // in later sees the ped's current animation.
        foreach (var (eventName, json) in PedAnimationReplay.BuildReplayEvents(ped))
            Send(peer, new ServerEventPacket { EventName = eventName, JsonData = json });
    }

    private void SendPedStreamOut(NetPeer peer, uint pedId)
    {
        Send(peer, new PedStreamOutPacket { PedId = pedId });
    }

    /// <summary>
    /// Streams peds like objects, and also runs the world-entity pass for the same player.
    /// </summary>
    private void UpdatePedStreaming(PlayerConnection player, DateTime now)
    {
        if (!player.IsReady) return;

        // World entities have no pass of their own: every call here, periodic or event-driven,
        // also refreshes them.
        UpdateWorldStreaming(player);

        // One grid query serves both passes.
        var nearbyIds = new HashSet<uint>(spatialGrid.GetNearbyPeds(player.Position));

        foreach (var id in nearbyIds)
        {
            if (player.StreamedPeds.Contains(id)) continue;
            if (!pedsById.TryGetValue(id, out var ped)) continue;
            if (!CanSeeDimension(player.Dimension, ped.Dimension)) continue;
            if (SpatialGrid.IsInStreamingRange(player.Position, ped.Position))
            {
                player.StreamedPeds.Add(id);
                SendPedStreamIn(player.Peer, ped);
            }
        }

        var toRemove = new List<uint>();
        foreach (var id in player.StreamedPeds)
        {
            // The removal rules match objects: outside the cells or gone, then a hidden dimension
            // or out of range.
            if (!nearbyIds.Contains(id) || !pedsById.ContainsKey(id))
            {
                toRemove.Add(id);
                continue;
            }
            if (pedsById.TryGetValue(id, out var ped))
            {
                if (!CanSeeDimension(player.Dimension, ped.Dimension))
                {
                    toRemove.Add(id);
                    continue;
                }
                if (!SpatialGrid.IsInStreamingRange(player.Position, ped.Position))
                {
                    toRemove.Add(id);
                }
            }
        }
        // Stream-outs go after both passes, so a ped is never sent in and out in the same call.
        foreach (var id in toRemove)
        {
            player.StreamedPeds.Remove(id);
            SendPedStreamOut(player.Peer, id);
        }
    }
}
