/*
 * Connects server-side vehicles to the JavaScript side through the node bridge, in two directions.
 * Named handlers take JSON arguments, read or change vehicles and players on the game server, and
 * return plain values or anonymous objects. Server events are forwarded as bridge events. The
 * constructor wires the server events at once, but the handlers and the look event are hooked up
 * only when RegisterAll runs. Positions are stored on the server as (x, z, y), so every handler
 * swaps the last two axes when reading or writing the JavaScript (x, y, z).
 */
using System.Numerics;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// Vehicle-related bridge handlers and event wiring.
/// </summary>
public class VehicleHandlers
{
    private readonly GameServer server;
    private readonly NodeBridge bridge;

    /// <summary>Sent per vehicle in the <c>vehicleStates</c> batched event:
    /// id, vx, vz, vy, health, engineHealth, destroyed, x, y, z, rot, tilt, compass,
    /// sirenState, trailerId = 15 values.</summary>
    public const int StateStride = 15;

    /// <summary>Last <see cref="VehicleConnection.LastUpdate"/> stamp emitted to JS per vehicle.</summary>
    private readonly Dictionary<uint, DateTime> lastSentUpdate = [];

    /// <summary>
    /// Subscribes to the four server events here, so create, destroy, owner and state broadcasts
    /// are forwarded even before RegisterAll is called.
    /// </summary>
    public VehicleHandlers(GameServer server, NodeBridge bridge)
    {
        this.server = server;
        this.bridge = bridge;

        server.OnVehicleCreated += OnVehicleCreated;
        server.OnVehicleDestroyed += OnVehicleDestroyed;
        server.OnVehiclesBroadcast += OnVehiclesBroadcast;
        server.OnVehicleOwnerChanged += (v, ownerId) => bridge.EmitEvent("vehicleOwner", new { id = v.VehicleId, ownerId });
    }

    /// <summary>
    /// Packs every changed vehicle into one flat list of doubles, StateStride values per vehicle,
    /// in the order given by StateStride's summary. A vehicle whose LastUpdate equals the stamp
    /// last emitted for it is skipped. Example: three vehicles with only one changed gives a data
    /// list of 15 values.
    /// </summary>
    private void OnVehiclesBroadcast(IEnumerable<VehicleConnection> vehicles)
    {
        // Stays null until the first changed vehicle, so a broadcast where nothing changed emits
        // no event at all.
        List<double>? data = null;
        foreach (var v in vehicles)
        {
            // The lock is shared with the removal in OnVehicleDestroyed, because both touch the
            // same dictionary.
            lock (lastSentUpdate)
            {
                if (lastSentUpdate.TryGetValue(v.VehicleId, out var sent) && sent == v.LastUpdate)
                    continue;
                // The test is equality, so any change in LastUpdate triggers a resend, including a
                // move backwards in time.
                lastSentUpdate[v.VehicleId] = v.LastUpdate;
            }

            data ??= [];
            // A uint always fits exactly in a double, so ids survive the numeric list unchanged.
            data.Add(v.VehicleId);
            data.Add(v.Velocity.X);        // vx
            data.Add(v.Velocity.Z);        // vz
            data.Add(v.Velocity.Y);        // vy
            data.Add(v.Health);
            data.Add(v.EngineHealth);
            // Destroyed flag — 0/1.
            data.Add((v.Flags & VehicleFlags.Destroyed) != 0 ? 1.0 : 0.0);
            // Server position (x z y) → (x y z).
            data.Add(v.Position.X);
            data.Add(v.Position.Z);
            data.Add(v.Position.Y);
            // Euler angles derived from the quaternion.
            var fwd = Vector3.Transform(Vector3.UnitZ, v.Rotation);
            var rgt = Vector3.Transform(Vector3.UnitX, v.Rotation);
            // The clamp keeps float drift just past ±1 from making Asin return NaN. Example:
            // identity rotation gives fwd = (0,0,1), so rot = 0.
            data.Add(Math.Asin(Math.Clamp(fwd.Y, -1f, 1f)) * (180.0 / Math.PI));   // rot
            // The Y component is negated, so a right side raised by rgt.Y = 0.5 gives a tilt of
            // −30 degrees.
            data.Add(Math.Asin(Math.Clamp(-rgt.Y, -1f, 1f)) * (180.0 / Math.PI));  // tilt
            data.Add(RotationMath.YawDegrees(v.Rotation));                          // compass
            // -1 when the vehicle doesn't report siren/trailer state.
            data.Add(!v.ReportsTrailerSiren ? -1.0 : (v.Flags & VehicleFlags.SirenOn) != 0 ? 1.0 : 0.0);
            // -1 = none/unknown, -2 = sender has a trailer but this vehicle isn't it.
            data.Add(!v.ReportsTrailerSiren ? -1.0 : v.TrailerId == uint.MaxValue ? -2.0 : v.TrailerId);
        }

        // The stride travels with the data so the receiver can slice the list into per-vehicle
        // chunks.
        if (data != null)
            bridge.EmitEvent("vehicleStates", new { stride = StateStride, data });
    }

    /// <summary>
    /// Maps bridge names to handlers. Both "vehicles.destroy" and "vehicle.destroy" reach
    /// HandleDestroy.
    /// </summary>
    public void RegisterAll()
    {
        // Creation
        bridge.RegisterHandler("vehicles.new", HandleNew);

        // Modding
        bridge.RegisterHandler("vehicle.setLook", HandleSetLook);
        // The stored look JSON is parsed into a JArray so that the JavaScript side gets an array
        // rather than a string; JArray.Parse throws if the text is not an array.
        server.OnVehicleLook += (vehicle, json) => bridge.EmitEvent("meldedor:vlook", new
        {
            id = vehicle.VehicleId,
            look = JArray.Parse(json),
        });

        // Query
        bridge.RegisterHandler("vehicles.at", HandleAt);
        bridge.RegisterHandler("vehicles.exists", HandleExists);
        bridge.RegisterHandler("vehicles.destroy", HandleDestroy);
        bridge.RegisterHandler("vehicles.toArray", HandleToArray);
        bridge.RegisterHandler("vehicles.length", HandleLength);
        bridge.RegisterHandler("vehicles.forEachInRange", HandleForEachInRange);

        // Properties
        bridge.RegisterHandler("vehicle.getPosition", HandleGetPosition);
        bridge.RegisterHandler("vehicle.getRotation", HandleGetRotation);
        bridge.RegisterHandler("vehicle.getHealth", HandleGetHealth);
        bridge.RegisterHandler("vehicle.getOwner", HandleGetOwner);
        bridge.RegisterHandler("vehicle.getDimension", HandleGetDimension);
        bridge.RegisterHandler("vehicle.getVariable", HandleGetVariable);

        // Setters
        bridge.RegisterHandler("vehicle.setPosition", HandleSetPosition);
        bridge.RegisterHandler("vehicle.setHealth", HandleSetHealth);
        bridge.RegisterHandler("vehicle.setOwner", HandleSetOwner);
        bridge.RegisterHandler("vehicle.setDimension", HandleSetDimension);
        bridge.RegisterHandler("vehicle.setVariable", HandleSetVariable);
        bridge.RegisterHandler("vehicle.setOccupant", HandleSetOccupant);
        bridge.RegisterHandler("vehicle.getOccupants", HandleGetOccupants);
        bridge.RegisterHandler("vehicle.setNumberPlate", HandleSetNumberPlate);
        bridge.RegisterHandler("vehicle.setMod", HandleSetMod);
        bridge.RegisterHandler("vehicle.getMod", HandleGetMod);

        // Delete
        bridge.RegisterHandler("vehicle.destroy", HandleDestroy);

        Logger.Debug("VehicleHandlers", "All handlers registered");
    }

    /// <summary>
    /// Hooks seat changes so each one emits "vehicleSeats", then announces the vehicle with its
    /// position converted to JavaScript axis order.
    /// </summary>
    private void OnVehicleCreated(VehicleConnection vehicle)
    {
        vehicle.OccupantsChanged += EmitSeats;
        bridge.EmitEvent("vehicleCreated", new { id = vehicle.VehicleId, model = vehicle.Model, pos = new { x = vehicle.Position.X, y = vehicle.Position.Z, z = vehicle.Position.Y }, heading = vehicle.Heading });
    }

    /// <summary>
    /// Unhooks the seat listener and drops the sent stamp, so a later vehicle with the same id is
    /// not skipped at its first broadcast.
    /// </summary>
    private void OnVehicleDestroyed(VehicleConnection vehicle)
    {
        vehicle.OccupantsChanged -= EmitSeats;
        lock (lastSentUpdate) lastSentUpdate.Remove(vehicle.VehicleId);
        bridge.EmitEvent("vehicleDestroyed", new { id = vehicle.VehicleId });
    }

    /// <summary>
    /// Keys are seat indexes as strings, so they can serve as JSON object keys, and seats holding
    /// player id 0 count as empty and are dropped. Example: {0:5, 1:0} becomes {"0":5}.
    /// </summary>
    private static Dictionary<string, uint> SeatMap(VehicleConnection vehicle) =>
        vehicle.SeatOccupants.Where(kv => kv.Value != 0).ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);

    private void EmitSeats(VehicleConnection vehicle) =>
        bridge.EmitEvent("vehicleSeats", new { id = vehicle.VehicleId, seats = SeatMap(vehicle) });

    /// <summary>
    /// A missing or null numberPlate sets the plate to an empty string.
    /// </summary>
    private object HandleSetNumberPlate(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        if (vehicle is null) return false;
        vehicle.NumberPlate = (string?)args["numberPlate"] ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Fails unless the vehicle, modType and modIndex are all present. The Mods lock matches
    /// HandleGetMod and ModMap, and after each change the full mod map is emitted, not just the one
    /// entry.
    /// </summary>
    private object HandleSetMod(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        var modType = (int?)args["modType"];
        var modIndex = (int?)args["modIndex"];
        if (vehicle is null || modType is null || modIndex is null) return false;
        lock (vehicle.Mods)
            vehicle.Mods[modType.Value] = modIndex.Value;
        bridge.EmitEvent("vehicleMods", new { id = vehicle.VehicleId, mods = ModMap(vehicle) });
        return true;
    }

    /// <summary>
    /// Returns −1 both for an unknown vehicle and for a mod type that was never set; a missing
    /// modType reads type 0.
    /// </summary>
    private object HandleGetMod(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        var modType = (int?)args["modType"] ?? 0;
        if (vehicle is null) return -1;
        lock (vehicle.Mods)
            return vehicle.Mods.TryGetValue(modType, out var index) ? index : -1;
    }

    private static Dictionary<string, int> ModMap(VehicleConnection vehicle)
    {
        lock (vehicle.Mods)
            return vehicle.Mods.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
    }

    /// <summary>
    /// Returns null for an unknown vehicle, otherwise the same seat map that EmitSeats sends.
    /// </summary>
    private object HandleGetOccupants(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        return vehicle is null ? null : SeatMap(vehicle);
    }

    /// <summary>
    /// Seats a player, or clears a seat when playerId is 0, while keeping each player's
    /// OccupiedVehicleId and SeatIndex in line with the vehicles' seat maps.
    /// </summary>
    private object HandleSetOccupant(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        var seat = (int?)args["seat"];
        if (vehicle is null || seat is null) return false;
        // playerId omitted/null → clear occupant
        uint playerId = args["playerId"]?.Type == JTokenType.Null ? 0 : (uint?)args["playerId"] ?? 0;
        if (playerId == 0)
        {
            // Clearing: invalidate the evicted player's occupancy reference.
            if (vehicle.SeatOccupants.TryGetValue(seat.Value, out var evicted)
                && server.GetPlayer(evicted) is { } evictedPlayer
                && evictedPlayer.OccupiedVehicleId == vehicle.VehicleId)
            { evictedPlayer.OccupiedVehicleId = 0; evictedPlayer.SeatIndex = 0; }
            return vehicle.ClearSeat(seat.Value);
        }

        var player = server.GetPlayer(playerId);
        // Takes the player out of any other vehicle first, so two vehicles never both list them.
        if (player is not null && player.OccupiedVehicleId != 0 && player.OccupiedVehicleId != vehicle.VehicleId)
            server.GetVehicle(player.OccupiedVehicleId)?.RemoveOccupant(playerId);
        // Whoever held the target seat before is unlinked from this vehicle, if they still point
        // at it.
        if (vehicle.SeatOccupants.TryGetValue(seat.Value, out var prev) && prev != playerId
            && server.GetPlayer(prev) is { } prevPlayer && prevPlayer.OccupiedVehicleId == vehicle.VehicleId)
        { prevPlayer.OccupiedVehicleId = 0; prevPlayer.SeatIndex = 0; }
        // Removing before setting moves a player already in another seat of this vehicle instead
        // of listing them twice. Example: a player in seat 1 set to seat 0 ends up only in seat 0.
        vehicle.RemoveOccupant(playerId);
        vehicle.SetOccupant(seat.Value, playerId);
        // An id with no known player still fills the seat; only the player's own references are
        // skipped.
        if (player is not null)
        {
            player.OccupiedVehicleId = vehicle.VehicleId;
            player.SeatIndex = (byte)seat.Value;
        }
        return true;
    }

    /// <summary>
    /// Missing fields default to id 0, model "default", the origin, heading 0, dimension 0 and an
    /// empty plate. The returned pos echoes the input coordinates rather than reading them back
    /// from the vehicle.
    /// </summary>
    private object HandleNew(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var model = (string?)args["model"] ?? "default";
        var x = (float?)args["x"] ?? 0f;
        var y = (float?)args["y"] ?? 0f;
        var z = (float?)args["z"] ?? 0f;
        var heading = (float?)args["heading"] ?? 0f;
        var dimension = (int?)args["dimension"] ?? 0;
        var numberPlate = (string?)args["numberPlate"] ?? string.Empty;

        var position = new Vector3(x, z, y);
        var vehicle = server.CreateVehicle(id, model, position, heading, dimension, numberPlate);

        return new { id = vehicle.VehicleId, model = vehicle.Model, pos = new { x, y, z }, heading };
    }

    private object HandleAt(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return null;

        return new
        {
            id = vehicle.VehicleId,
            model = vehicle.Model,
            pos = new { x = vehicle.Position.X, y = vehicle.Position.Z, z = vehicle.Position.Y },
            heading = vehicle.Heading,
            ownerId = vehicle.OwnerId,
            health = vehicle.Health
        };
    }

    private object HandleExists(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        return server.GetVehicle(id) is not null;
    }

    private object HandleDestroy(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        return server.DestroyVehicle(id);
    }

    /// <summary>
    /// Takes a snapshot array, so later changes to the server's vehicle list don't alter the
    /// result.
    /// </summary>
    private object HandleToArray(JObject args)
    {
        return server.Vehicles.Select(v => new
        {
            id = v.VehicleId,
            model = v.Model,
            pos = new { x = v.Position.X, y = v.Position.Z, z = v.Position.Y },
            heading = v.Heading,
            ownerId = v.OwnerId,
            health = v.Health
        }).ToArray();
    }

    private object HandleLength(JObject args)
    {
        return server.Vehicles.Count();
    }

    /// <summary>
    /// Compares squared distances, so no square root is needed; range defaults to 50. Example:
    /// range 10 gives rangeSq 100, so a vehicle 8 units away (64) is included. Swapping the
    /// centre's axes to match stored positions keeps the distance correct.
    /// </summary>
    private object HandleForEachInRange(JObject args)
    {
        var x = (float?)args["x"] ?? 0f;
        var y = (float?)args["y"] ?? 0f;
        var z = (float?)args["z"] ?? 0f;
        var range = (float?)args["range"] ?? 50f;

        // Unity coordinates: vehicle.Position is {x, z, y}
        var unityCenter = new Vector3(x, z, y);
        var rangeSq = range * range;

        return server.Vehicles
            .Where(v => Vector3.DistanceSquared(v.Position, unityCenter) <= rangeSq)
            .Select(v => v.VehicleId)
            .ToArray();
    }

    private object HandleGetPosition(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return null;

        // Convert server (x, z, y) → Unity (x, y, z)
        return new { x = vehicle.Position.X, y = vehicle.Position.Z, z = vehicle.Position.Y };
    }

    /// <summary>
    /// Returns the stored Heading, not an angle derived from the Rotation quaternion.
    /// </summary>
    private object HandleGetRotation(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return null;

        return vehicle.Heading;
    }

    /// <summary>
    /// Non-string entries in the look array become null before parsing. Returns false if the
    /// vehicle is unknown, the look fails to parse or the server rejects it; the look is stored as
    /// JSON re-serialised by VehicleLook.ToJson.
    /// </summary>
    private object HandleSetLook(JObject args)
    {
        var vehicle = server.GetVehicle((uint?)args["id"] ?? 0);
        var tokens = (args["look"] as JArray)?.Select(t => t.Type == JTokenType.String ? (string?)t : null).ToArray();
        return vehicle is not null
            && VehicleLook.TryParse(tokens, out var look)
            && server.SetVehicleLook(vehicle, VehicleLook.ToJson(look));
    }

    /// <summary>
    /// The null-conditional yields null for an unknown vehicle, so the caller sees null rather than
    /// false.
    /// </summary>
    private object HandleGetHealth(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        return vehicle?.Health;
    }

    private object HandleGetOwner(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        return vehicle?.OwnerId;
    }

    private object HandleGetDimension(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        return vehicle?.Dimension;
    }

    /// <summary>
    /// Returns true without checking whether the vehicle exists.
    /// </summary>
    private object HandleSetDimension(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var dimension = (int?)args["dimension"] ?? 0;
        server.SetVehicleDimension(id, dimension);
        return true;
    }

    private object HandleGetVariable(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var key = (string?)args["key"];
        if (key is null) return null;
        return server.GetVehicle(id)?.GetVariable(key);
    }

    /// <summary>
    /// Missing coordinates default to 0. Rotation is replaced only when a heading is supplied,
    /// otherwise the current rotation is kept.
    /// </summary>
    private object HandleSetPosition(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return false;

        var x = (float?)args["x"] ?? 0f;
        var y = (float?)args["y"] ?? 0f;
        var z = (float?)args["z"] ?? 0f;
        var heading = (float?)args["heading"];

        vehicle.Position = new Vector3(x, z, y);
        if (heading is not null)
            vehicle.Rotation = RotationMath.FromYawDegrees(heading.Value);
        return true;
    }

    private object HandleSetHealth(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        // A missing health value defaults to 1000.
        var health = (float?)args["health"] ?? 1000f;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return false;

        vehicle.Health = health;
        return true;
    }

    /// <summary>
    /// Returns true whatever SetVehicleOwner does; a missing playerId passes 0.
    /// </summary>
    private object HandleSetOwner(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var playerId = (uint?)args["playerId"] ?? 0;
        server.SetVehicleOwner(id, playerId);
        return true;
    }

    /// <summary>
    /// Stores the converted value on the vehicle, with a null token stored as an empty string, then
    /// passes the raw token on to EntityDataBridge. The key "gameObjectId" also triggers a
    /// broadcast of that id.
    /// </summary>
    private object HandleSetVariable(JObject args)
    {
        var id = (uint?)args["id"] ?? 0;
        var key = (string?)args["key"];
        var value = args["value"];
        if (key is null) return false;
        var vehicle = server.GetVehicle(id);
        if (vehicle is null) return false;
        vehicle.SetVariable(key, value?.ToObject<object?>() ?? string.Empty);
        EntityDataBridge.Set(server, bridge, EntityDataKind.Vehicle, id, key, value, false);
        if (key == "gameObjectId")
            server.BroadcastVehicleGameObjectId(vehicle);
        return true;
    }
}
