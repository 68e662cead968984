/*
 * Turns player commands beginning with "test:" into direct GameServer calls, such as teleporting,
 * setting health, and spawning or destroying vehicles, objects and peds. Most spawn and query
 * commands reply with an event the client can match. Register attaches three handlers to server
 * events; nothing is handled before it runs, and a second call would subscribe each handler again.
 * A command is split on spaces: the first token picks the action and the rest are positional
 * arguments. Missing arguments and bad numbers surface as exceptions, which are caught in one
 * place and sent back as a test:error event.
 */
using System;
using System.Text.Json;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network
{
    /// <summary>
    /// Handles test:* commands from clients for self-play testing.
    /// Only activated when the server is started with --test-mode.
    /// Commands are sent as regular chat/event messages prefixed with "test:".
    /// </summary>
    public class TestModeHandler
    {
        private readonly GameServer server;

        public TestModeHandler(GameServer server)
        {
            this.server = server;
        }

        public void Register()
        {
            server.OnPlayerCommand += HandleCommand;
            server.OnPlayerChat += HandleChat;
            server.OnClientEvent += HandleClientEvent;
            Logger.Info("TestMode", "Test mode enabled — test:* commands active");
        }

        private void HandleChat(PlayerConnection player, string message)
        {
            // Every chat message, with or without the test prefix, is sent back to its sender
            // unchanged.
            server.SendChatMessage(player.PlayerId, message); // echo
        }

        private void HandleClientEvent(PlayerConnection player, string eventName, string jsonData)
        {
            // Only test:echo is answered, with the same JSON payload returned; other event names
            // are ignored here.
            if (eventName == "test:echo")
                server.SendEventToPlayer(player.PlayerId, "test:echo", jsonData);
        }

        private void HandleCommand(PlayerConnection player, string command)
        {
            // Anything without the exact, case-sensitive prefix is ignored here. Text that passes
            // starts with "test:", so the split below yields at least one token and parts[0]
            // exists.
            if (!command.StartsWith("test:", StringComparison.Ordinal)) return;

            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Read outside the try block so the catch block can name the verb in its log line and
            // error event.
            var verb = parts[0];

            try
            {
                // Matching is ordinal and case-sensitive, so "test:Ping" falls through to the
                // default branch.
                switch (verb)
                {
                    case "test:ping":
                        server.SendEventToPlayer(player.PlayerId, "test:pong", "{}");
                        break;

                    case "test:teleport":
                        // test:teleport x y z [heading]
                        CmdTeleport(player, parts);
                        break;

                    case "test:health":
                        // test:health health [armour]
                        CmdHealth(player, parts);
                        break;

                    case "test:dimension":
                        // test:dimension dim
                        CmdDimension(player, parts);
                        break;

                    case "test:spawnVehicle":
                        // test:spawnVehicle model x y z [heading]
                        CmdSpawnVehicle(player, parts);
                        break;

                    case "test:destroyVehicle":
                        // test:destroyVehicle vehicleId
                        CmdDestroyVehicle(player, parts);
                        break;

                    case "test:getVehicle":
                        // test:getVehicle vehicleId
                        CmdGetVehicle(player, parts);
                        break;

                    case "test:spawnObject":
                        // test:spawnObject model x y z [rx ry rz]
                        CmdSpawnObject(player, parts, 0);
                        break;

                    case "test:spawnObjectDim":
                        // test:spawnObjectDim model x y z rx ry rz dim
                        CmdSpawnObjectDim(player, parts);
                        break;

                    case "test:destroyObject":
                        // test:destroyObject objectId
                        CmdDestroyObject(player, parts);
                        break;

                    case "test:moveObject":
                        // test:moveObject objectId x y z
                        CmdMoveObject(player, parts);
                        break;

                    case "test:spawnPed":
                        // test:spawnPed model x y z [heading] [isMale]
                        CmdSpawnPed(player, parts);
                        break;

                    case "test:destroyPed":
                        // test:destroyPed pedId
                        CmdDestroyPed(player, parts);
                        break;

                    default:
                        // Unknown verbs are only traced; the client gets no reply.
                        Logger.Trace("TestMode", $"Unknown test command: {verb}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Trace("TestMode", $"Error in {verb}: {ex.Message}");
                // Too few tokens throws IndexOutOfRangeException and a malformed number throws
                // FormatException, and both end up here. For example, "test:teleport 1 2" produces
                // an error event with verb "test:teleport" and the exception's message.
                server.SendEventToPlayer(player.PlayerId, "test:error",
                    JsonSerializer.Serialize(new { verb, message = ex.Message }));
            }
        }

        private void CmdTeleport(PlayerConnection player, string[] parts)
        {
            // Needs at least four tokens; an optional fifth sets the heading, which otherwise
            // defaults to 0.
            float x = F(parts[1]), y = F(parts[2]), z = F(parts[3]);
            float heading = parts.Length > 4 ? F(parts[4]) : 0f;
            server.TeleportPlayer(player.PlayerId, new System.Numerics.Vector3(x, y, z), heading);
        }

        private void CmdHealth(PlayerConnection player, string[] parts)
        {
            float health = F(parts[1]);
            float armour = parts.Length > 2 ? F(parts[2]) : 0f;
            server.UpdatePlayerHealth(player.PlayerId, health, armour);
        }

        private void CmdDimension(PlayerConnection player, string[] parts)
        {
            // int.Parse here uses the current culture, unlike the float arguments, which go
            // through F.
            int dim = int.Parse(parts[1]);
            server.SetPlayerDimension(player.PlayerId, dim);
        }

        private void CmdSpawnVehicle(PlayerConnection player, string[] parts)
        {
            string model = parts[1];
            var pos = new System.Numerics.Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
            float heading = parts.Length > 5 ? F(parts[5]) : 0f;

            // The doubled braces in the interpolated string below are literal braces, so vehicle
            // 42 is reported as {"vehicleId":42}.
            var vehicle = server.CreateVehicle(0, model, pos, heading);
            // Send confirmation with vehicleId
            server.SendEventToPlayer(player.PlayerId, "test:vehicleSpawned",
                $"{{\"vehicleId\":{vehicle.VehicleId}}}");
            Logger.Trace("TestMode", $"Spawned vehicle {vehicle.VehicleId} ({model}) at {pos}");
        }

        private void CmdDestroyVehicle(PlayerConnection player, string[] parts)
        {
            // uint.Parse throws on negative or oversized ids, and HandleCommand turns that into
            // test:error. On success, no confirmation event is sent.
            uint vehicleId = uint.Parse(parts[1]);
            server.DestroyVehicle(vehicleId);
        }

        private void CmdGetVehicle(PlayerConnection player, string[] parts)
        {
            uint vehicleId = uint.Parse(parts[1]);
            var vehicle = server.GetVehicle(vehicleId);
            if (vehicle != null)
            {
                // Position and health are rounded to one decimal, e.g. an X of 12.34 becomes 12.3.
                var json = JsonSerializer.Serialize(new
                {
                    vehicleId = vehicle.VehicleId,
                    model = vehicle.Model,
                    posX = Math.Round(vehicle.Position.X, 1),
                    posY = Math.Round(vehicle.Position.Y, 1),
                    posZ = Math.Round(vehicle.Position.Z, 1),
                    health = Math.Round(vehicle.Health, 1),
                    ownerId = vehicle.OwnerId
                });
                server.SendEventToPlayer(player.PlayerId, "test:vehicleInfo", json);
            }
            else
            {
                // A missing vehicle still gets a test:vehicleInfo reply, carrying the requested id
                // and an error field instead of the data.
                server.SendEventToPlayer(player.PlayerId, "test:vehicleInfo",
                    $"{{\"vehicleId\":{vehicleId},\"error\":\"not found\"}}");
            }
        }

        /// <summary>
        /// Each rotation token is optional and defaults to 0. The dimension comes from the caller,
        /// and the test:spawnObject branch always passes 0.
        /// </summary>
        private void CmdSpawnObject(PlayerConnection player, string[] parts, int dimension)
        {
            string model = parts[1];
            var pos = new System.Numerics.Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
            var rot = new System.Numerics.Vector3(
                parts.Length > 5 ? F(parts[5]) : 0f,
                parts.Length > 6 ? F(parts[6]) : 0f,
                parts.Length > 7 ? F(parts[7]) : 0f);

            var obj = server.CreateObject(0, model, pos, rot, dimension);
            server.SendEventToPlayer(player.PlayerId, "test:objectSpawned",
                $"{{\"objectId\":{obj.ObjectId}}}");
        }

        private void CmdSpawnObjectDim(PlayerConnection player, string[] parts)
        {
            string model = parts[1];
            var pos = new System.Numerics.Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
            var rot = new System.Numerics.Vector3(
                parts.Length > 5 ? F(parts[5]) : 0f,
                parts.Length > 6 ? F(parts[6]) : 0f,
                parts.Length > 7 ? F(parts[7]) : 0f);
            // Every token after the position is optional here: "test:spawnObjectDim m 1 2 3"
            // spawns with zero rotation in dimension 0, the same as test:spawnObject.
            int dim = parts.Length > 8 ? int.Parse(parts[8]) : 0;
            var obj = server.CreateObject(0, model, pos, rot, dim);
            server.SendEventToPlayer(player.PlayerId, "test:objectSpawned",
                $"{{\"objectId\":{obj.ObjectId}}}");
        }

        private void CmdDestroyObject(PlayerConnection player, string[] parts)
        {
            uint objectId = uint.Parse(parts[1]);
            server.DestroyObject(objectId);
        }

        private void CmdMoveObject(PlayerConnection player, string[] parts)
        {
            uint objectId = uint.Parse(parts[1]);
            var pos = new System.Numerics.Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
            // An unknown object id is skipped silently, with no reply event.
            var obj = server.GetObject(objectId);
            if (obj != null)
            {
                // Only the position changes; the current rotation is passed back unchanged, and
                // the broadcast is made after the update.
                obj.UpdateTransform(pos, obj.Rotation);
                server.BroadcastObjectUpdate(objectId);
            }
        }

        private void CmdSpawnPed(PlayerConnection player, string[] parts)
        {
            string model = parts[1];
            var pos = new System.Numerics.Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
            float heading = parts.Length > 5 ? F(parts[5]) : 0f;
            // True only for the exact token "1"; "true", "0" or a missing token all give false.
            bool isMale = parts.Length > 6 && parts[6] == "1";
            var ped = server.CreatePed(0, model, pos, heading, isMale);
            server.SendEventToPlayer(player.PlayerId, "test:pedSpawned",
                $"{{\"pedId\":{ped.PedId}}}");
        }

        private void CmdDestroyPed(PlayerConnection player, string[] parts)
        {
            uint pedId = uint.Parse(parts[1]);
            server.DestroyPed(pedId);
        }

        /// <summary>
        /// Invariant culture makes '.' the decimal separator whatever the server's locale, so "1.5"
        /// parses the same on every machine.
        /// </summary>
        private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    }
}
