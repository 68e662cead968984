/*
 * Routes player commands that start with "cheat:", received through the server's OnPlayerCommand
 * event once Register is called, to handlers that spawn a vehicle in front of the player or
 * destroy vehicles within 10 units in the player's dimension. Each handler answers only the
 * issuing player with a JSON event string built by hand. An exception from any handler is logged
 * and sent back as a "cheat:error" event naming the command. Other commands are ignored here, and
 * unknown cheat names are only traced.
 */
using System.Globalization;
using System.Numerics;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>
/// Processes cheat commands received from clients.
/// Commands are prefixed with "cheat:" and consumed silently.
/// </summary>
public class CheatCommandHandler(GameServer server)
{
    /// <summary>
    /// A vehicle spawns 4.5 units ahead along the flattened facing and 1 unit up; a player at the
    /// origin facing +Z gets a vehicle at (0, 1, 4.5).
    /// </summary>
    private const float
        SpawnForwardOffset = 4.5f,
        SpawnUpwardOffset = 1.0f;

    public void Register()
    {
        server.OnPlayerCommand += HandleCommand;
        Logger.Info("CheatCmd", "cheat:* commands active");
    }

    private void HandleCommand(PlayerConnection player, string command)
    {
        if (!command.StartsWith("cheat:", StringComparison.Ordinal))
        {
            return;
        }

        // Empty entries are dropped, so "cheat:spawnVehicle  car" still yields
        // ["cheat:spawnVehicle", "car"]; parts[0] always exists because the command starts with
        // the prefix.
        string[] parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = parts[0];

        try
        {
            switch (cmd)
            {
                case "cheat:spawnVehicle":
                    CmdSpawnVehicle(player, parts);
                    break;
                case "cheat:destroyMyVehicle":
                    CmdDestroyNearbyVehicles(player);
                    break;
                case "cheat:destroyVehicle":
                    CmdDestroyVehicle(player, parts);
                    break;
                default:
                    Logger.Trace("CheatCmd", "Unknown cheat command: " + cmd);
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("CheatCmd", $"Error in {cmd} from player {player.PlayerId}: {ex}");
            server.SendEventToPlayer(player.PlayerId, "cheat:error", $"{{\"cmd\":\"{cmd}\",\"error\":\"{EscapeJson(ex.Message)}\"}}");
        }
    }

    private void CmdSpawnVehicle(PlayerConnection player, string[] parts)
    {
        if (parts.Length < 2)
        {
            server.SendEventToPlayer(player.PlayerId, "cheat:error", "{\"cmd\":\"cheat:spawnVehicle\",\"error\":\"missing model arg\"}");
            return;
        }

        string model = parts[1];

        Vector3 forward = ForwardFromRotation(player.Rotation);
        Vector3 spawnPos = player.Position + forward * SpawnForwardOffset +
                           new Vector3(0f, 1f, 0f) * SpawnUpwardOffset;

        float heading = HeadingFromRotation(player.Rotation);

        VehicleConnection vehicle = server.CreateVehicle(0, model, spawnPos, heading, player.Dimension, "");

        Logger.Info("CheatCmd", $"Player {player.PlayerId} spawned vehicle {vehicle.VehicleId} ({model}) at {spawnPos} (dim={player.Dimension})");

        // Coordinates use the invariant culture and one decimal, so the separator is always '.'
        // and the JSON stays readable whatever the server's locale.
        string response = $"{{\"vehicleId\":{vehicle.VehicleId},\"model\":\"{EscapeJson(model)}\"," +
                          $"\"x\":{spawnPos.X.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},\"y\":{spawnPos.Y.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)},\"z\":{spawnPos.Z.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}," +
                          $"\"dim\":{player.Dimension}}}";
        server.SendEventToPlayer(player.PlayerId, "cheat:vehicleSpawned", response);
    }

    private void CmdDestroyNearbyVehicles(PlayerConnection player)
    {
        // Ids are collected first and destroyed afterwards, so no vehicle is destroyed while
        // server.Vehicles is still being enumerated.
        List<uint> toDestroy = new();

        foreach (VehicleConnection v in server.Vehicles)
        {
            if (v.Dimension != player.Dimension)
            {
                continue;
            }
            float distSq = Vector3.DistanceSquared(v.Position, player.Position);
            // 100 is the squared radius, so this matches vehicles within 10 units, edge included.
            if (distSq <= 100f)
            {
                toDestroy.Add(v.VehicleId);
            }
        }

        foreach (uint vid in toDestroy)
        {
            server.DestroyVehicle(vid);
        }

        server.SendEventToPlayer(player.PlayerId, "cheat:vehiclesDestroyed", $"{{\"count\":{toDestroy.Count}}}");

        Logger.Info("CheatCmd", $"Player {player.PlayerId} destroyed {toDestroy.Count} vehicles in radius 10");
    }

    private void CmdDestroyVehicle(PlayerConnection player, string[] parts)
    {
        if (parts.Length < 2 || !uint.TryParse(parts[1], out uint vehicleId))
        {
            server.SendEventToPlayer(player.PlayerId, "cheat:error", "{\"cmd\":\"cheat:destroyVehicle\",\"error\":\"missing or bad vehicle id\"}");
            return;
        }

        VehicleConnection? v = server.GetVehicle(vehicleId);
        // The same rules as the nearby sweep apply: the vehicle must exist, share the player's
        // dimension and be within 10 units, or the player gets an error.
        if (v == null || v.Dimension != player.Dimension || Vector3.DistanceSquared(v.Position, player.Position) > 100f)
        {
            server.SendEventToPlayer(player.PlayerId, "cheat:error", $"{{\"cmd\":\"cheat:destroyVehicle\",\"error\":\"vehicle {vehicleId} not found nearby\"}}");
            return;
        }

        server.DestroyVehicle(vehicleId);
        server.SendEventToPlayer(player.PlayerId, "cheat:vehiclesDestroyed", $"{{\"count\":1,\"vehicleId\":{vehicleId}}}");

        Logger.Info("CheatCmd", $"Player {player.PlayerId} destroyed vehicle {vehicleId}");
    }

    private static Vector3 ForwardFromRotation(Quaternion rot)
    {
        Vector3 forward = Vector3.Transform(new Vector3(0, 0, 1), rot);
        // The vertical part is dropped so the spawn offset stays horizontal; facing straight up or
        // down leaves a near-zero vector, which falls back to +Z instead of being normalized.
        forward.Y = 0;
        if (forward.LengthSquared() < 0.0001f)
        {
            return new Vector3(0, 0, 1);
        }
        return Vector3.Normalize(forward);
    }

    private static float HeadingFromRotation(Quaternion rot)
    {
        // The raw forward-axis angle, not RotationMath.YawDegrees, which negates and wraps it.
        Vector3 forward = Vector3.Transform(new Vector3(0f, 0f, 1f), rot);
        // Atan2(x, z) in degrees: facing +Z gives 0, facing +X gives 90.
        return MathF.Atan2(forward.X, forward.Z) * (180f / MathF.PI);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes are
    /// not doubled again.
    /// </summary>
    private static string EscapeJson(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
