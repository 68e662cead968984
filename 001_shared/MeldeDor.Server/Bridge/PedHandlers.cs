/*
 * Exposes the server's peds to a script bridge. RegisterAll maps request names to handlers; each
 * handler reads its arguments from a JObject, reads or changes peds through GameServer, and
 * returns an anonymous object for the bridge to send back. The constructor also forwards the
 * server's ped created and destroyed events as bridge events. Positions crossing the bridge have y
 * and z swapped: incoming script coordinates become Vector3(x, z, y), and outgoing ones are
 * reported as x = X, y = Z, z = Y. A missing id reads as 0, and most handlers answer an unknown id
 * with null or false instead of throwing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using System.Linq;
using System.Numerics;

namespace MeldeDor.Server.Bridge
{
    public class PedHandlers
    {
        private readonly GameServer server;
        private readonly NodeBridge bridge;

        /// <summary>
        /// Events are subscribed here, so pedCreated and pedDestroyed are emitted even if
        /// RegisterAll is never called. The subscriptions are never removed, so the server's events
        /// keep this instance alive.
        /// </summary>
        public PedHandlers(GameServer server, NodeBridge bridge)
        {
            this.server = server;
            this.bridge = bridge;

            server.OnPedCreated += OnPedCreated;
            server.OnPedDestroyed += OnPedDestroyed;
        }

        public void RegisterAll()
        {
            // Names under "peds." act on the whole collection, and names under "ped." act on one
            // ped by id. Both "peds.destroy" and "ped.destroy" go to the same HandleDestroy.
            bridge.RegisterHandler("peds.new",            HandleNew);
            bridge.RegisterHandler("peds.at",             HandleAt);
            bridge.RegisterHandler("peds.exists",         HandleExists);
            bridge.RegisterHandler("peds.destroy",        HandleDestroy);
            bridge.RegisterHandler("peds.toArray",        HandleToArray);
            bridge.RegisterHandler("peds.length",         HandleLength);
            bridge.RegisterHandler("peds.forEachInRange", HandleForEachInRange);

            bridge.RegisterHandler("ped.getPosition",  HandleGetPosition);
            bridge.RegisterHandler("ped.getRotation",  HandleGetRotation);
            bridge.RegisterHandler("ped.getHealth",    HandleGetHealth);
            bridge.RegisterHandler("ped.setLook",      HandleSetLook);
            bridge.RegisterHandler("ped.getDimension", HandleGetDimension);
            bridge.RegisterHandler("ped.getVariable",  HandleGetVariable);
            bridge.RegisterHandler("ped.setPosition",  HandleSetPosition);
            bridge.RegisterHandler("ped.setHealth",    HandleSetHealth);
            bridge.RegisterHandler("ped.setDimension", HandleSetDimension);
            bridge.RegisterHandler("ped.setVariable",  HandleSetVariable);
            bridge.RegisterHandler("ped.destroy",      HandleDestroy);

            Logger.Debug("PedHandlers", "All handlers registered");
        }

        // ==================== Events ====================

        private void OnPedCreated(PedConnection ped)
        {
            // The server position is mapped back to script axes. For example, a server position
            // (1, 3, 2) is sent as x 1, y 2, z 3. Health is not included, unlike the result of
            // HandleAt.
            bridge.EmitEvent("pedCreated", new
            {
                id = ped.PedId,
                model = ped.Model,
                position = new
                {
                    x = ped.Position.X,
                    y = ped.Position.Z,
                    z = ped.Position.Y
                },
                heading = ped.Heading,
                invincible = ped.Invincible,
                frozen = ped.Frozen
            });
        }

        private void OnPedDestroyed(PedConnection ped)
        {
            bridge.EmitEvent("pedDestroyed", new { id = ped.PedId });
        }

        // ==================== Handlers ====================

        private object? HandleNew(JObject args)
        {
            // An absent id is passed to CreatePed as 0, and CreatePed decides what that means. The
            // other absent fields get the defaults on the right.
            uint id = args["id"]?.Value<uint>() ?? 0;
            string model = args["model"]?.Value<string>() ?? "mp_m_freemode_01";
            float x = args["x"]?.Value<float>() ?? 0;
            float y = args["y"]?.Value<float>() ?? 0;
            float z = args["z"]?.Value<float>() ?? 0;
            float heading = args["heading"]?.Value<float>() ?? 0;
            bool invincible = args["invincible"]?.Value<bool>() ?? false;
            bool frozen = args["frozen"]?.Value<bool>() ?? false;
            int dimension = args["dimension"]?.Value<int>() ?? 0;

            // Script coordinates have y and z swapped relative to the server's.
            Vector3 vecPos = new Vector3(x, z, y);
            PedConnection ped = server.CreatePed(id, model, vecPos, heading, invincible, frozen, dimension);

            // The position and heading echo the requested values rather than being read back from
            // the created ped. Any change that CreatePed makes to them is therefore not reflected
            // here.
            return new
            {
                id = ped.PedId,
                model = ped.Model,
                position = new { x, y, z },
                heading = heading,
                invincible = ped.Invincible,
                frozen = ped.Frozen
            };
        }

        private object? HandleAt(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            PedConnection? ped = server.GetPed(id);
            // An unknown id gives null, and that null becomes the request's result.
            if (ped == null) return null;

            return new
            {
                id = ped.PedId,
                model = ped.Model,
                position = new
                {
                    x = ped.Position.X,
                    y = ped.Position.Z,
                    z = ped.Position.Y
                },
                heading = ped.Heading,
                health = ped.Health,
                invincible = ped.Invincible,
                frozen = ped.Frozen
            };
        }

        private object? HandleExists(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            return server.GetPed(id) != null;
        }

        private object? HandleDestroy(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            // The result is whatever DestroyPed returns, for both destroy request names.
            return server.DestroyPed(id);
        }

        private object? HandleToArray(JObject args)
        {
            // ToArray takes a snapshot, so the result does not enumerate server.Peds lazily after
            // the handler returns. Invincible and frozen are left out, unlike in HandleAt.
            return server.Peds.Select(p => new
            {
                id = p.PedId,
                model = p.Model,
                position = new { x = p.Position.X, y = p.Position.Z, z = p.Position.Y },
                heading = p.Heading,
                health = p.Health
            }).ToArray();
        }

        private object? HandleLength(JObject args)
        {
            // The LINQ Count enumerates the whole sequence on each call.
            return server.Peds.Count();
        }

        private object? HandleForEachInRange(JObject args)
        {
            float x = args["x"]?.Value<float>() ?? 0;
            float y = args["y"]?.Value<float>() ?? 0;
            float z = args["z"]?.Value<float>() ?? 0;
            // When range is absent it defaults to 50. Because squared values are compared, a
            // negative range acts like its absolute value.
            float range = args["range"]?.Value<float>() ?? 50;

            // The center is converted to server axes so that it can be compared with p.Position.
            // The handler returns only ids, and the caller does the iterating.
            Vector3 unityCenter = new Vector3(x, z, y);
            // Squared distances are compared to avoid a square root. With range 50, rangeSq is
            // 2500. A ped offset by 30 and 40 on two axes has a squared distance of 900 + 1600 =
            // 2500, and it is included because the test is <=.
            float rangeSq = range * range;

            return server.Peds
                .Where(p => Vector3.DistanceSquared(p.Position, unityCenter) <= rangeSq)
                .Select(p => p.PedId)
                .ToArray();
        }

        private object? HandleGetPosition(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            PedConnection? ped = server.GetPed(id);
            if (ped == null) return null;
            return new
            {
                x = ped.Position.X,
                y = ped.Position.Z,
                z = ped.Position.Y
            };
        }

        private object? HandleGetRotation(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            PedConnection? ped = server.GetPed(id);
            // This returns only the heading, or null for an unknown ped.
            return ped?.Heading;
        }

        private object? HandleSetLook(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            // Elements that are not strings become null entries, so the array keeps its length. A
            // missing or non-array "look" passes null to TryParse.
            string[]? look = (args["look"] as JArray)?.Select(t => t.Type == JTokenType.String ? t.Value<string>() : null!).ToArray();

            // The checks short-circuit in order: the ped exists, the look parses, then the look is
            // stored under "meldedor:look" with the current tick count. The result is true only
            // when Data.Set returns null.
            return server.GetPed(id) != null
                && MeldeDor.Shared.Packets.Look.TryParse(look, out ulong look1, out ulong look2, out ulong look3)
                && server.Data.Set(MeldeDor.Shared.Packets.EntityDataKind.Ped, id, "meldedor:look", MeldeDor.Shared.Packets.Look.ToJson(look1, look2, look3), Environment.TickCount64, false) == null;
        }

        private object? HandleGetHealth(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            return server.GetPed(id)?.Health;
        }

        private object? HandleGetDimension(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            return server.GetPed(id)?.Dimension;
        }

        private object? HandleGetVariable(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            string? key = args["key"]?.Value<string>();
            // A missing key and an unknown ped both give the caller null.
            if (key == null) return null;
            return server.GetPed(id)?.GetVariable(key);
        }

        private object? HandleSetPosition(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            // The ped's existence is checked before any coordinates are read. After that, the
            // result is whatever MovePed returns.
            if (server.GetPed(id) == null) return false;
            float x = args["x"]?.Value<float>() ?? 0;
            float y = args["y"]?.Value<float>() ?? 0;
            float z = args["z"]?.Value<float>() ?? 0;
            // Unlike the coordinates, an absent heading stays null instead of becoming 0, and
            // MovePed receives it as null.
            float? heading = args["heading"]?.Value<float>();
            // Script coordinates have y and z swapped relative to the server's.
            Vector3 vecPos = new Vector3(x, z, y);

            return server.MovePed(id, vecPos, heading);
        }

        private object? HandleSetHealth(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            // An absent health sets the ped to 100 rather than leaving its health unchanged.
            float health = args["health"]?.Value<float>() ?? 100;

            PedConnection? ped = server.GetPed(id);
            if (ped == null) return false;

            ped.Health = health;
            return true;
        }

        private object? HandleSetDimension(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            // An absent dimension moves the ped to dimension 0.
            int dimension = args["dimension"]?.Value<int>() ?? 0;

            PedConnection? ped = server.GetPed(id);
            if (ped == null) return false;

            ped.Dimension = dimension;
            return true;
        }

        private object? HandleSetVariable(JObject args)
        {
            uint id = args["id"]?.Value<uint>() ?? 0;
            string? key = args["key"]?.Value<string>();
            JToken? value = args["value"];

            // The key is checked before the ped lookup, so a missing key returns false even when
            // the ped exists.
            if (key == null) return false;

            PedConnection? ped = server.GetPed(id);
            if (ped == null) return false;

            // The local variable is written first, and a missing value is stored locally as an
            // empty string. The raw JToken, which may be null, is then passed to
            // EntityDataBridge.Set.
            ped.SetVariable(key, value?.ToObject<object>() ?? "");
            EntityDataBridge.Set(server, bridge, MeldeDor.Shared.Packets.EntityDataKind.Ped, id, key, value, false);
            return true;
        }
    }
}
