using System;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// Entity-data bridge helpers (JS↔C# plumbing). Values ride the bridge as
/// raw JSON text, so what JS wrote is what gets stored.
/// </summary>
public static class EntityDataBridge
{
    /// <summary>
    /// Validate and store one variable; on a refused write the reason is
    /// emitted as the `meldedor:dataRefused` event.
    /// </summary>
    public static bool Set(GameServer server, NodeBridge bridge, EntityDataKind kind,
                           uint id, string key, JToken? value, bool own = false)
    {
        var raw = value == null || value.Type == JTokenType.Undefined
            ? "null"                     // explicit clear
            : value.ToString(Newtonsoft.Json.Formatting.None);
        var reason = server.Data.Set(kind, id, key, raw, Environment.TickCount64, own);
        if (reason == null) return true;
        bridge.EmitEvent("meldedor:dataRefused", new { kind = kind.ToString().ToLowerInvariant(), id, key, own, reason });
        return false;
    }
}
