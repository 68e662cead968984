/*
 * Bridges the game server and the JavaScript side reached through NodeBridge. Server events are
 * forwarded as named JS events, and named request handlers let scripts read and change players.
 * The constructor subscribes to the server events at once, but the request handlers exist only
 * after RegisterAll has been called. Every handler reads a JObject of arguments, looks up a
 * PlayerConnection through the server and returns a value, true/false or null. Setters change that
 * shared PlayerConnection and usually send a matching event to the affected client. Positions
 * cross the bridge with Y and Z swapped in both directions: the wire uses GTA Z-up and the stored
 * vector keeps height in Y.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// Handles all MP.functions calls and events from JavaScript.
/// </summary>
public class MPHandlers
{
    /// <summary>
    /// Supplies player lookup, the Players list and the teleport, health, dimension, chat and
    /// event-send operations that every handler uses.
    /// </summary>
    private readonly GameServer server;
    /// <summary>
    /// Carries events out to JavaScript through EmitEvent and routes incoming script calls to the
    /// handlers registered in RegisterAll.
    /// </summary>
    private readonly NodeBridge bridge;

    /// <summary>
    /// Every instance adds its own subscriptions to the server events, so two instances built on
    /// one server would emit each event twice.
    /// </summary>
    public MPHandlers(GameServer server, NodeBridge bridge)
    {
        this.server = server;
        this.bridge = bridge;
        
        // Subscribe to server events
        server.OnPlayerConnected += OnPlayerConnected;
        server.OnPlayerDisconnected += OnPlayerDisconnected;
        server.OnPlayerReady += OnPlayerReady;
        server.OnPlayerChat += OnPlayerChat;
        server.OnPlayerCommand += OnPlayerCommand;
        server.OnClientEvent += OnClientEvent;
        server.OnPlayerHit += OnPlayerHit;
        server.OnPedHit += OnPedHit;
        server.OnGameDamage += OnGameDamage;
        server.OnPlayersBroadcast += OnPlayersBroadcast;
        server.OnPlayerEnterVehicle += OnPlayerEnterVehicle;
        server.OnPlayerExitVehicle += OnPlayerExitVehicle;
        // These inline subscriptions forward the event straight to EmitEvent with no named method,
        // and each one copies only ids and small values into the payload.
        server.OnPlayerStartEnterVehicle += (player, vehicle, seat) =>
            bridge.EmitEvent("playerStartEnterVehicle", new { playerId = player.PlayerId, vehicleId = vehicle.VehicleId, seat = (int)seat });
        server.OnPlayerStartExitVehicle += (player, vehicle) =>
            bridge.EmitEvent("playerStartExitVehicle", new { playerId = player.PlayerId, vehicleId = vehicle.VehicleId });
        server.OnPlayerStreamIn += (target, observer) =>
            bridge.EmitEvent("playerStreamIn", new { targetPlayerId = target.PlayerId, observerPlayerId = observer.PlayerId });
        server.OnPlayerStreamOut += (target, observer) =>
            bridge.EmitEvent("playerStreamOut", new { targetPlayerId = target.PlayerId, observerPlayerId = observer.PlayerId });
        // The look arrives as a JSON string and is parsed here so scripts receive a real array,
        // not text; the string must therefore be a JSON array.
        server.OnPlayerLook += (player, json) =>
            bridge.EmitEvent("meldedor:look", new { id = player.PlayerId, look = JArray.Parse(json) });
        // The anonymous-object shorthand keeps the parameter names, so the payload fields are
        // named oldWeapon and newWeapon.
        server.OnPlayerWeaponChange += (player, oldWeapon, newWeapon) =>
            bridge.EmitEvent("playerWeaponChange", new { playerId = player.PlayerId, oldWeapon, newWeapon });
    }

    /// <summary>
    /// Maps each call name used by the scripts to a handler, and a call can only reach a handler
    /// once this has run; several names use the key "id" and fall back to "playerId".
    /// </summary>
    public void RegisterAll()
    {
        // Player property handlers
        bridge.RegisterHandler("player.getPosition", HandleGetPosition);
        bridge.RegisterHandler("player.getRotation", HandleGetRotation);
        bridge.RegisterHandler("player.getHealth", HandleGetHealth);
        bridge.RegisterHandler("player.getArmour", HandleGetArmour);
        bridge.RegisterHandler("player.getDimension", HandleGetDimension);
        bridge.RegisterHandler("player.getVariable", HandleGetVariable);
        bridge.RegisterHandler("player.getName", HandleGetName);

        bridge.RegisterHandler("player.setPosition", HandleSetPosition);
        bridge.RegisterHandler("player.setHeading", HandleSetHeading);
        bridge.RegisterHandler("player.setHealth", HandleSetHealth);
        bridge.RegisterHandler("player.setArmour", HandleSetArmour);
        bridge.RegisterHandler("player.setDimension", HandleSetDimension);
        bridge.RegisterHandler("player.setVariable", HandleSetVariable);
        bridge.RegisterHandler("player.setOwnVariable", HandleSetOwnVariable);
        bridge.RegisterHandler("player.setLook", HandleSetLook);
        bridge.RegisterHandler("player.setName", HandleSetName);
        bridge.RegisterHandler("player.spawn", HandleSpawn);
        bridge.RegisterHandler("player.kick", HandleKick);
        bridge.RegisterHandler("player.kickSilent", HandleKickSilent);
        bridge.RegisterHandler("player.ban", HandleBan);
        bridge.RegisterHandler("player.outputChatBox", HandleOutputChatBox);
        bridge.RegisterHandler("player.call", HandleCallClient);

        // Player visual handlers
        bridge.RegisterHandler("player.setModel", HandleSetModel);
        bridge.RegisterHandler("player.setClothes", HandleSetClothes);
        bridge.RegisterHandler("player.setProp", HandleSetProp);
        bridge.RegisterHandler("player.setDecoration", HandleSetDecoration);
        bridge.RegisterHandler("player.clearDecorations", HandleClearDecorations);
        bridge.RegisterHandler("player.setFaceFeature", HandleSetFaceFeature);
        bridge.RegisterHandler("player.setHeadOverlay", HandleSetHeadOverlay);
        bridge.RegisterHandler("player.setCustomization", HandleSetCustomization);

        // Player weapon handlers
        bridge.RegisterHandler("player.removeAllWeapons", HandleRemoveAllWeapons);
        bridge.RegisterHandler("player.giveWeapon", HandleGiveWeapon);
        bridge.RegisterHandler("player.removeWeapon", HandleRemoveWeapon);
        bridge.RegisterHandler("player.setWeaponAmmo", HandleSetWeaponAmmo);

        // Players collection
        bridge.RegisterHandler("players.call", HandlePlayersCall);
        bridge.RegisterHandler("players.chat", HandlePlayersChat);
        bridge.RegisterHandler("mp.players.toArray", HandlePlayersToArray);
        bridge.RegisterHandler("mp.players.length", HandlePlayersLength);
        bridge.RegisterHandler("players.at", HandlePlayersAt);
        bridge.RegisterHandler("players.exists", HandlePlayersExists);

        Logger.Debug("MPHandlers", "All handlers registered");
    }

    #region Event Handlers

    private void OnPlayerConnected(PlayerConnection player)
    {
            // Two events are emitted per connection, incomingConnection first and then playerJoin,
            // and only playerJoin carries name and lobbyId. When Peer is not an IPEndPoint, or has
            // no address, both report 127.0.0.1. A missing hardware id, login or lobby id is sent
            // as an empty string, never null.
            bridge.EmitEvent("incomingConnection", new
            {
                playerId = player.PlayerId,
                ip = (player.Peer as System.Net.IPEndPoint)?.Address?.ToString() ?? "127.0.0.1",
                hardwareId = player.HardwareId ?? string.Empty,
                login = player.Login ?? string.Empty
            });

        bridge.EmitEvent("playerJoin", new
        {
            playerId = player.PlayerId,
            ip = (player.Peer as System.Net.IPEndPoint)?.Address?.ToString() ?? "127.0.0.1",
            name = player.Name,
            hardwareId = player.HardwareId ?? string.Empty,
            login = player.Login ?? string.Empty,
            lobbyId = player.LobbyId ?? string.Empty
        });
    }

    private void OnPlayerDisconnected(PlayerConnection player)
    {
            // ExitType and KickReason are read from the connection as they stand when the event
            // fires; an unset reason goes out as an empty string.
            bridge.EmitEvent("playerQuit", new
            {
                playerId = player.PlayerId,
                exitType = player.ExitType,
                reason = player.KickReason ?? string.Empty
            });
    }

    private void OnPlayerReady(PlayerConnection player)
    {
        Console.WriteLine($"[MPHandlers] OnPlayerReady called for player {player.PlayerId}");
        // locale is passed through from player.Language without a null fallback, unlike
        // hardwareId.
        bridge.EmitEvent("playerReady", new
        {
            playerId = player.PlayerId,
            hardwareId = player.HardwareId ?? string.Empty,
            locale = player.Language
        });
    }

    private void OnPlayerChat(PlayerConnection player, string message)
    {
        bridge.EmitEvent("playerChat", new
        {
            playerId = player.PlayerId,
            message
        });
    }

    private void OnPlayerCommand(PlayerConnection player, string command)
    {
        // The split is limited to two parts, so only the first space separates the command from
        // its arguments. For example "/tp 1 2 3" gives command "tp" with args "1 2 3". "/help"
        // gives "help" with empty args. TrimStart drops every leading slash, so "//x" also gives
        // "x".
        var parts = command.Split(' ', 2);
        var cmd = parts[0].TrimStart('/');
        var text = parts.Length > 1 ? parts[1] : string.Empty;
        bridge.EmitEvent("playerCommand", new
        {
            playerId = player.PlayerId,
            command = cmd,
            args = text
        });
    }

    private void OnClientEvent(PlayerConnection player, string eventName, string jsonData)
    {
        // The client's JSON arguments are forwarded as one unparsed string in args, so the script
        // side must parse them itself.
        bridge.EmitEvent("clientEvent", new
        {
            playerId = player.PlayerId,
            eventName,
            args = jsonData
        });
    }

    private void OnPlayerHit(PlayerConnection attacker, uint targetId, byte bodyPart, float damage)
    {
        // Weapon, bone and hit point come from the attacker's LastHit fields, not from the event
        // parameters, so they describe whatever the connection last recorded. The point is sent
        // with its X, Y and Z as stored, without the Y/Z swap used for positions.
        bridge.EmitEvent("playerWeaponHit", new
        {
            attackerId = attacker.PlayerId,
            targetId = targetId,
            bodyPart = (int)bodyPart,
            damage = damage,
            weapon = attacker.LastHitWeapon,
            bone = attacker.LastHitBone,
            point = new { x = attacker.LastHitPoint.X, y = attacker.LastHitPoint.Y, z = attacker.LastHitPoint.Z }
        });
    }

    private void OnPedHit(PlayerConnection attacker, uint pedId, float damage)
    {
        // Built like playerWeaponHit, but bodyPart also comes from the attacker's last recorded
        // hit because this event carries no body part parameter.
        bridge.EmitEvent("pedWeaponHit", new
        {
            attackerId = attacker.PlayerId,
            pedId = pedId,
            damage = damage,
            weapon = attacker.LastHitWeapon,
            bone = attacker.LastHitBone,
            bodyPart = attacker.LastHitBodyPart,
            point = new { x = attacker.LastHitPoint.X, y = attacker.LastHitPoint.Y, z = attacker.LastHitPoint.Z }
        });
    }

    /// <summary>
    /// Forward a general, event-based client damage report (falls, melee,
    /// explosions, any weapon) to scripts via Node.js.
    /// </summary>
    private void OnGameDamage(GameDamage d)
    {
        // AttackerKind values 1, 2 and 3 map to "player", "ped" and "vehicle". Any other value, 0
        // included, becomes "none", so scripts should test attackerKind before trusting
        // attackerId. The victim kind has only the two values player and ped.
        bridge.EmitEvent("gameDamage", new
        {
            reporterId = d.ReporterId,
            victimKind = d.VictimIsPlayer ? "player" : "ped",
            victimId = d.VictimId,
            attackerKind = d.AttackerKind switch
            {
                1 => "player",
                2 => "ped",
                3 => "vehicle",
                _ => "none"
            },
            attackerId = d.AttackerId,
            cause = d.Cause,
            weapon = d.Weapon,
            damage = d.Damage,
            bone = d.Bone,
            bodyPart = d.BodyPart,
            point = new { x = d.Point.X, y = d.Point.Y, z = d.Point.Z }
        });
    }

    private void OnPlayerEnterVehicle(PlayerConnection player, VehicleConnection vehicle, byte seatIndex)
    {
        // The seat byte is widened to int so it serializes as a plain number.
        bridge.EmitEvent("playerEnterVehicle", new
        {
            playerId = player.PlayerId,
            vehicleId = vehicle.VehicleId,
            seat = (int)seatIndex
        });
    }

    private void OnPlayerExitVehicle(PlayerConnection player, VehicleConnection vehicle)
    {
        bridge.EmitEvent("playerExitVehicle", new
        {
            playerId = player.PlayerId,
            vehicleId = vehicle.VehicleId
        });
    }

    private void OnPlayersBroadcast(IEnumerable<PlayerConnection> players)
    {
        // Builds one snapshot per player, and ToArray evaluates every entry at once, including the
        // streamed-player set and the voice listeners, so the emitted data does not change after
        // this point. The position swaps Y and Z into the GTA layout, and the heading goes through
        // UnityRotationToGtaHeading. healthVersion and armourVersion are the values the setters
        // store from the "ver" argument.
        var states = players.Select(p => new
        {
            playerId = p.PlayerId,
            position = new { x = p.Position.X, y = p.Position.Z, z = p.Position.Y },
            heading = UnityRotationToGtaHeading(p.Rotation),
            health = p.Health,
            armour = p.Armour,
            healthVersion = p.HealthWriteVersion,
            armourVersion = p.ArmourWriteVersion,
            dimension = p.Dimension,
            pingMs = p.PingMs,
            packetLossPercent = p.PacketLossPercent,
            isAiming = p.IsAiming,
            weaponHash = p.WeaponHash,
            isReloading = p.IsReloading,
            isJumping = p.IsJumping,
            seenPlayerIds = p.StreamedPlayers.ToArray(),
            voiceListenerPlayerIds = server.CollectVoiceListeners(p.PlayerId).ToArray()
        }).ToArray();

        // All players go out in one playerStates event rather than one event per player.
        bridge.EmitEvent("playerStates", new { players = states });
    }

    #endregion

    #region Player Getters

    private object? HandleGetPosition(JObject args)
    {
        // A call with neither "id" nor "playerId" looks up player 0; an unknown player returns
        // null rather than throwing.
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        if (player == null) return null;
        // Undoes the storage swap: the stored Z becomes the wire y and the stored Y becomes the
        // wire z, matching the order HandleSetPosition writes.
        return new
        {
            x = player.Position.X,
            y = player.Position.Z,
            z = player.Position.Y
        };
    }

    private object? HandleGetRotation(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        // Returns a heading in degrees within [0, 360), computed from the stored quaternion, or
        // null when the player is unknown.
        return player == null ? null : UnityRotationToGtaHeading(player.Rotation);
    }

    private object? HandleGetHealth(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        // The null-conditional returns null for an unknown player, so the caller cannot tell "no
        // player" from a missing value only through the return type.
        return player?.Health;
    }

    private object? HandleGetArmour(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        return player?.Armour;
    }

    private object? HandleGetDimension(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        return player?.Dimension;
    }

    private object? HandleGetVariable(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // A missing key returns null before any player lookup takes place.
        var key = args["key"]?.Value<string>();
        if (key == null) return null;
        
        var player = server.GetPlayer(playerId);
        return player?.GetVariable(key);
    }

    private object? HandleGetName(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        return player?.Name;
    }

    #endregion

    #region Player Setters

    /// <summary>Set the player's world position in GTA coordinates (Z-up). Optionally updates the heading.</summary>
    internal object HandleSetPosition(JObject args)
    {
        // Returns false for an unknown player and true after teleporting. Missing coordinates
        // default to 0, so a call with only an id moves the player to the origin.
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        if (player == null) return false;

        var x = args["x"]?.Value<float>() ?? 0f;
        var y = args["y"]?.Value<float>() ?? 0f;
        var z = args["z"]?.Value<float>() ?? 0f;
        // Script y goes into the vector's Z and script z into its Y. For example x=10, y=20, z=30
        // is stored as (10, 30, 20), and HandleGetPosition reads it back as 10, 20, 30.
        var position = new Vector3(x, z, y);
        // When no heading is given, the current yaw from RotationMath.YawDegrees is passed, so the
        // teleport keeps the player's facing.
        var heading = args["heading"]?.Value<float>() ?? RotationMath.YawDegrees(player.Rotation);

        server.TeleportPlayer(playerId, position, heading);
        return true;
    }

    /// <summary>Set the player's world heading in GTA coordinates.</summary>
    internal object HandleSetHeading(JObject args)
    {
        // Teleports the player to their current stored position with the new heading. Unlike
        // setPosition there is no fallback: a missing heading returns false.
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var heading = args["heading"]?.Value<float>();
        var player = server.GetPlayer(playerId);
        if (player == null || heading == null) return false;

        server.TeleportPlayer(playerId, player.Position, heading.Value);
        return true;
    }

    private object? HandleSetHealth(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // A missing health value defaults to 100. The current armour is passed along so that
        // writing health leaves armour unchanged.
        var health = args["health"]?.Value<float>() ?? 100f;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        server.UpdatePlayerHealth(playerId, health, player.Armour);
        // When the script sends "ver", it becomes the player's HealthWriteVersion, which is
        // broadcast as healthVersion in playerStates. Without "ver" the old version is kept.
        player.HealthWriteVersion = args["ver"]?.Value<int>() ?? player.HealthWriteVersion;
        return true;
    }

    private object? HandleSetArmour(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // Mirrors setHealth: the current health is passed through, a missing armour defaults to 0,
        // and "ver" updates ArmourWriteVersion.
        var armour = args["armour"]?.Value<float>() ?? 0f;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        server.UpdatePlayerHealth(playerId, player.Health, armour);
        player.ArmourWriteVersion = args["ver"]?.Value<int>() ?? player.ArmourWriteVersion;
        return true;
    }

    private object? HandleSetDimension(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // Missing dimension defaults to 0; the call goes straight to the server with the id and
        // always returns true.
        var dimension = args["dimension"]?.Value<int>() ?? 0;
        
        server.SetPlayerDimension(playerId, dimension);
        return true;
    }

    private object? HandleSetVariable(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var key = args["key"]?.Value<string>();
        var value = args["value"];
        if (key == null) return false;
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        // Stores the converted value on the player, with an empty string in place of a missing
        // value. The raw JToken then goes to EntityDataBridge with false as the last argument, and
        // the result of that call becomes the handler's result.
        player.SetVariable(key, value?.ToObject<object?>() ?? string.Empty);
        return EntityDataBridge.Set(server, bridge, EntityDataKind.Player, playerId, key, value, false);
    }

    private object? HandleSetLook(JObject args)
    {
        // Reads only "id", not "playerId". Non-string entries of the look array become null before
        // parsing.
        var player = server.GetPlayer(args["id"]?.Value<uint>() ?? 0);
        var arr = args["look"] as JArray;
        var tokens = arr?.Select(t => t.Type == JTokenType.String ? t.Value<string>() : null).ToArray();
        // Short-circuit evaluation means SetPlayerLook runs only when the player exists and
        // Look.TryParse succeeds. The three parsed parts are re-serialized with Look.ToJson, and
        // any failure yields false.
        return player != null && Look.TryParse(tokens, out var c0, out var c1, out var c2)
            && server.SetPlayerLook(player, Look.ToJson(c0, c1, c2));
    }

    private object? HandleSetOwnVariable(JObject args)
    {
        // Same path as setVariable but with true as the last argument to EntityDataBridge.Set.
        // Nothing is stored through player.SetVariable here.
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var key = args["key"]?.Value<string>();
        if (key == null || server.GetPlayer(playerId) == null) return false;
        return EntityDataBridge.Set(server, bridge, EntityDataKind.Player, playerId, key, args["value"], true);
    }

    private object? HandleSetName(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var name = args["name"]?.Value<string>();
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        // The name is assigned as given, so a missing "name" sets it to null.
        player.Name = name;
        return true;
    }

    internal object? HandleSpawn(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        var x = args["x"]?.Value<float>() ?? 0f;
        var y = args["y"]?.Value<float>() ?? 0f;
        var z = args["z"]?.Value<float>() ?? 0f;

        // As in setPosition, a missing heading keeps the current yaw and the vector is built with
        // y and z swapped.
        var heading = args["heading"]?.Value<float>() ?? RotationMath.YawDegrees(player.Rotation);
        var position = new Vector3(x, z, y);
        server.TeleportPlayer(playerId, position, heading);
        // The order is teleport, clear IsDead, restore health, then emit playerSpawn, so scripts
        // handling playerSpawn see a living player at the new position.
        player.IsDead = false;
        server.RestorePlayerHealth(playerId);
        bridge.EmitEvent("playerSpawn", new { playerId });
        return true;
    }

    private object? HandleKick(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // The script's reason goes to the client as the event's message field, and to the
        // disconnect as its reason; the event's own reason field is always "kicked".
        var reason = args["reason"]?.Value<string>() ?? "Kicked by server";
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // Send kick event before disconnecting
        server.SendEventToPlayer(playerId, "kicked", Newtonsoft.Json.JsonConvert.SerializeObject(new { reason = "kicked", message = reason }));
        // The client-facing event is sent first, then the connection is closed with "kicked" and
        // the same text.
        server.DisconnectWithReason(player, "kicked", reason);
        return true;
    }

    private object? HandleKickSilent(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        // No event and no reason are sent before this disconnect.
        server.DisconnectSilently(player);
        return true;
    }

    private object? HandleBan(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // When the call gives no reason, the text "Banned" is used in both branches below.
        var reason = args["reason"]?.Value<string>() ?? "Banned";
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;

        // Hardware id is the stable identity (survives IP changes); fall back
        // to disconnecting with a ban reason for clients without one.
        if (!string.IsNullOrEmpty(player.HardwareId))
        {
            server.BanHardwareId(player.HardwareId, reason);
        }
        else
        {
            server.DisconnectWithReason(player, "banned", reason);
        }
        // Returns true whichever branch ran, so a true result does not show whether the hardware
        // id was banned.
        return true;
    }

    private object? HandleOutputChatBox(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        var message = args["message"]?.Value<string>() ?? string.Empty;
        
        // The target list has one id and the player is not looked up first, so this returns true
        // even for an unknown id. The 0 is the same second argument that players.chat passes.
        server.SendChatMessageTo([playerId], 0, message);
        return true;
    }

    private object? HandleCallClient(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? args["playerId"]?.Value<uint>() ?? 0;
        // The event name is taken from "event" first, then "eventName", else an empty string.
        var eventName = args["event"]?.Value<string>() ?? args["eventName"]?.Value<string>() ?? string.Empty;
        var eventArgs = args["args"];
        // Bridge convention: MP calls pass ...args where args = [[packet...]].
        // Unwrap that single-array wrapper so receivers get the packet items.
        string argsJson;
        // Examples: args [[1,"a"]] is unwrapped to [1,"a"]; args [1,2] is sent as [1,2]; a lone
        // scalar is sent as its JSON text; a missing args becomes []. An outer array with two or
        // more elements, such as [[1],[2]], is not unwrapped.
        if (eventArgs is JArray wrap && wrap.Count == 1 && wrap[0] is JArray inner)
            argsJson = inner.ToString(Formatting.None);
        else if (eventArgs is JArray flat)
            argsJson = flat.ToString(Formatting.None);
        else if (eventArgs != null)
            argsJson = eventArgs.ToString(Formatting.None);
        else
            argsJson = "[]";

        // The player id is not checked here, and the handler returns true whatever was sent.
        server.SendEventToPlayer(playerId, eventName, argsJson);
        return true;
    }

    private object? HandlePlayersCall(JObject args)
    {
        // Reads only "event", not "eventName". The argument JSON is built once and reused for
        // every player. Unlike player.call, a non-wrapped array is not separately handled, but it
        // still serializes the same way.
        var eventName = args["event"]?.Value<string>() ?? string.Empty;
        // Unwrap the [[packet...]] wrapper as player.call does.
        var eventArgs = (args["args"] is JArray { Count: 1 } wrap && wrap[0] is JArray inner ? inner : args["args"])?.ToString(Formatting.None) ?? "[]";

        // Sends to every player in server.Players regardless of dimension or streaming.
        foreach (var player in server.Players)
        {
            server.SendEventToPlayer(player.PlayerId, eventName, eventArgs);
        }
        return true;
    }

    private object? HandlePlayersChat(JObject args)
    {
        var message = args["message"]?.Value<string>() ?? string.Empty;
        // Each element of "ids" is read as a uint. A missing or non-array "ids" gives an empty
        // list, so the message goes to no one and the call still returns true.
        var ids = (args["ids"] as JArray)?.Select(t => t.Value<uint>()).ToList() ?? new List<uint>();

        server.SendChatMessageTo(ids, 0, message);
        return true;
    }

    #endregion

    #region Players Collection

    private object HandlePlayersToArray(JObject args)
    {
        // Returns a snapshot array with positions in the wire layout (Y and Z swapped). Unlike
        // players.at it carries identity fields and no heading.
        return server.Players.Select(p => new
        {
            playerId = p.PlayerId,
            name = p.Name,
            hardwareId = p.HardwareId ?? string.Empty,
            login = p.Login ?? string.Empty,
            lobbyId = p.LobbyId ?? string.Empty,
            health = p.Health,
            armour = p.Armour,
            dimension = p.Dimension,
            position = new { x = p.Position.X, y = p.Position.Z, z = p.Position.Y }
        }).ToArray();
    }

    private object HandlePlayersLength(JObject args)
    {
        // Count() enumerates server.Players on each call.
        return server.Players.Count();
    }

    private object? HandlePlayersAt(JObject args)
    {
        // The lookup is by player id, not by position in the list; an unknown id returns null.
        var id = args["id"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(id);
        if (player == null) return null;
        
        return new
        {
            playerId = player.PlayerId,
            name = player.Name,
            position = new { x = player.Position.X, y = player.Position.Z, z = player.Position.Y },
            heading = UnityRotationToGtaHeading(player.Rotation),
            health = player.Health,
            armour = player.Armour,
            dimension = player.Dimension
        };
    }

    private object? HandlePlayersExists(JObject args)
    {
        var id = args["id"]?.Value<uint>() ?? 0;
        // Only "id" is read; a missing id checks player 0.
        return server.GetPlayer(id) != null;
    }

    #endregion

    #region Player Visuals - Appearance

    private object? HandleSetModel(JObject args)
    {
        // Only "id" is read here and in the other appearance and weapon handlers below.
        var playerId = args["id"]?.Value<uint>() ?? 0;
        // model may be a JS number (e.g. 1885233650) or a JS string ("mp_m_freemode_01");
        // JValue.Value never converts JSON number -> string, so use Convert on the raw value.
        var model = (args["model"] as JValue)?.Value is {} mv
            ? Convert.ToString(mv, CultureInfo.InvariantCulture) ?? string.Empty
            : string.Empty;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        player.Model = model;
        return true;
    }

    private object? HandleSetClothes(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        // Each missing field defaults to 0. The entry for a component is overwritten, so each
        // component keeps only its latest setting.
        var component = args["component"]?.Value<int>() ?? 0;
        var drawable = args["drawable"]?.Value<int>() ?? 0;
        var texture = args["texture"]?.Value<int>() ?? 0;
        var palette = args["palette"]?.Value<int>() ?? 0;

        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        player.Clothes[component] = (drawable, texture, palette);
        
        // The JSON is built by hand; the values are ints, so the text has no culture-dependent
        // formatting.
        server.SendEventToPlayer(playerId, "setClothes", $"{{\"component\":{component},\"drawable\":{drawable},\"texture\":{texture},\"palette\":{palette}}}");
        return true;
    }

    private object? HandleSetProp(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        // prop defaults to -1 so that a call without "prop" fails the check below. A missing
        // drawable also defaults to -1, and that value is stored as given.
        var prop = args["prop"]?.Value<int>() ?? -1;
        var drawable = args["drawable"]?.Value<int>() ?? -1;
        var texture = args["texture"]?.Value<int>() ?? 0;

        var player = server.GetPlayer(playerId);
        if (player == null || prop < 0) return false;
        player.Props[prop] = (drawable, texture);
        
        server.SendEventToPlayer(playerId, "setProp", $"{{\"prop\":{prop},\"drawable\":{drawable},\"texture\":{texture}}}");
        return true;
    }

    private object? HandleSetDecoration(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var collection = args["collection"]?.Value<uint>() ?? 0;
        var overlay = args["overlay"]?.Value<uint>() ?? 0;
        
        var player = server.GetPlayer(playerId);
        // A zero collection or overlay, including a missing one, is rejected with false.
        if (player == null || collection == 0 || overlay == 0) return false;
        
        var add = (collection, overlay);
        // The same collection/overlay pair is stored only once, but the event is sent to the
        // client even when the pair was already present.
        if (!player.Decorations.Contains(add))
            player.Decorations.Add(add);
        
        server.SendEventToPlayer(playerId, "setDecoration", $"{{\"collection\":{collection},\"overlay\":{overlay}}}");
        return true;
    }

    private object? HandleClearDecorations(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // Clears the stored list and tells the client to clear its decorations with an empty JSON
        // object.
        player.Decorations.Clear();
        server.SendEventToPlayer(playerId, "clearDecorations", "{}");
        return true;
    }

    private object? HandleSetFaceFeature(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var index = args["index"]?.Value<int>() ?? 0;
        var value = args["value"]?.Value<float>() ?? 0f;

        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        // The index is used as given, and a later call with the same index replaces the value.
        player.FaceFeatures[index] = value;
        
        // The float is formatted with the invariant culture so the decimal mark is always a point;
        // under a culture that writes 0.5 as "0,5" the hand-built JSON would otherwise be invalid.
        server.SendEventToPlayer(playerId, "setFaceFeature", $"{{\"index\":{index},\"value\":{value.ToString(CultureInfo.InvariantCulture)}}}");
        return true;
    }

    private object? HandleSetHeadOverlay(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var overlayId = args["overlayId"]?.Value<int>() ?? 0;
        var overlayValue = args["overlayValue"]?.Value<int>() ?? 0;
        // Opacity defaults to 1 while the other overlay fields default to 0. The stored tuple is
        // keyed by overlayId, so it replaces any earlier entry for that overlay.
        var opacity = args["opacity"]?.Value<float>() ?? 1f;
        var colorType = args["colorType"]?.Value<int>() ?? 0;
        var color = args["color"]?.Value<int>() ?? 0;

        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        player.HeadOverlays[overlayId] = (overlayValue, opacity, colorType, color);
        
        server.SendEventToPlayer(playerId, "setHeadOverlay", $"{{\"overlayId\":{overlayId},\"overlayValue\":{overlayValue},\"opacity\":{opacity.ToString(CultureInfo.InvariantCulture)},\"colorType\":{colorType},\"color\":{color}}}");
        return true;
    }

    private object? HandleSetCustomization(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // DeepClone stores an independent copy of the whole argument object, "id" included, so
        // later changes to args do not reach the stored customization.
        player.Customization = args.DeepClone();
        // The client receives the complete argument object as sent by the script, "id" included.
        var customJson = args.ToString(Formatting.None);
        server.SendEventToPlayer(playerId, "setCustomization", customJson);
        return true;
    }

    #endregion

    #region Player Stats - Weapons

    private object? HandleRemoveAllWeapons(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // The stored list and the client are both cleared; an unknown player returns false before
        // anything is sent.
        player.Weapons.Clear();
        server.SendEventToPlayer(playerId, "removeAllWeapons", "{}");
        return true;
    }

    private object? HandleGiveWeapon(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var weapon = args["weapon"]?.Value<uint>() ?? 0;
        // A missing weapon is 0 and missing ammo defaults to 100, unlike setWeaponAmmo which
        // defaults to 0.
        var ammo = args["ammo"]?.Value<int>() ?? 100;

        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // Remove existing weapon of same type
        player.Weapons.RemoveAll(w => w.Weapon == weapon);
        // After the removal above, this path keeps at most one entry per weapon hash. For example,
        // giving the same weapon with ammo 50 and then 30 leaves a single entry with 30.
        player.Weapons.Add((weapon, ammo));
        server.SendEventToPlayer(playerId, "giveWeapon", $"{{\"weapon\":{weapon},\"ammo\":{ammo}}}");
        return true;
    }

    private object? HandleRemoveWeapon(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var weapon = args["weapon"]?.Value<uint>() ?? 0;
        
        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // Removes every entry for the hash and sends the event even if nothing was stored.
        player.Weapons.RemoveAll(w => w.Weapon == weapon);
        server.SendEventToPlayer(playerId, "removeWeapon", $"{{\"weapon\":{weapon}}}");
        return true;
    }

    private object? HandleSetWeaponAmmo(JObject args)
    {
        var playerId = args["id"]?.Value<uint>() ?? 0;
        var weapon = args["weapon"]?.Value<uint>() ?? 0;
        var ammo = args["ammo"]?.Value<int>() ?? 0;

        var player = server.GetPlayer(playerId);
        if (player == null) return false;
        
        // Upsert: an existing entry for the hash has its ammo replaced, otherwise a new entry is
        // added. In either case the client receives the same event.
        var index = player.Weapons.FindIndex(w => w.Weapon == weapon);
        if (index >= 0)
            player.Weapons[index] = (weapon, ammo);
        else
            player.Weapons.Add((weapon, ammo));
        server.SendEventToPlayer(playerId, "setWeaponAmmo", $"{{\"weapon\":{weapon},\"ammo\":{ammo}}}");
        return true;
    }

    #endregion

    /// <summary>
    /// Gives the yaw that RotationMath.WireYawDegrees computes from the quaternion; the heading
    /// conversion below starts from this value.
    /// </summary>
    internal static float UnityYawDegrees(Quaternion q) => RotationMath.WireYawDegrees(q);

    internal static float UnityRotationToGtaHeading(Quaternion rotation)
    {
        // The yaw is negated and reduced with %, which keeps the dividend's sign in C#, then moved
        // into [0, 360). For example yaw 90 gives -90 and then 270, yaw -90 gives 90, and yaw 450
        // gives -450 % 360 = -90 and then 270.
        var heading = -UnityYawDegrees(rotation) % 360f;
        return heading < 0f ? heading + 360f : heading;
    }
}
