using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// JS ↔ C# bridge for the **Dummy** plane — headless simulated players.
/// A thin dummy.setVariable here pins the entity kind to dummy.
///
/// Handlers:
///   dummy.create         id:u32, dummyType:int, variables:{k:v}
///   dummy.setVariable    id:u32, key:string, value:any
///   dummy.destroy        id:u32
/// </summary>
public static class DummyHandlers
{
    public static void Register(GameServer server, NodeBridge bridge)
    {
        bridge.RegisterHandler("dummy.create", (JObject args) => Create(server, bridge, args));
        bridge.RegisterHandler("dummy.setVariable", (JObject args) =>
        {
            var key = (string?)args["key"];
            // A null or empty key returns false before the store is touched.
            if (string.IsNullOrEmpty(key)) return false;
            return EntityDataBridge.Set(server, bridge, EntityDataKind.Dummy, Id(args), key, args["value"]);
        });
        bridge.RegisterHandler("dummy.destroy", (JObject args) =>
        {
            server.DummyDestroy(Id(args));
            return true;
        });
    }

    /// <summary>
    /// A missing id maps to 0, so calls without an id all target dummy 0.
    /// </summary>
    private static uint Id(JObject args) => (uint?)args["id"] ?? 0;

    private static object? Create(GameServer server, NodeBridge bridge, JObject args)
    {
        uint id = Id(args);
        int dummyType = (int?)args["dummyType"] ?? 0;
        // Variables land in the store BEFORE the dummy is created.
        if (args["variables"] is JObject vars)
            foreach (var (key, value) in vars)
                if (key.Length > 0)
                    EntityDataBridge.Set(server, bridge, EntityDataKind.Dummy, id, key, value);
        server.DummyCreate(id, dummyType);
        return true;
    }
}
