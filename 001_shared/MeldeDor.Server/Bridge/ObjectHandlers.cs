/*
 * Exposes the server's world objects to callers over the bridge, converting between the server's
 * axis order and Unity's by swapping Y and Z in both directions. The constructor subscribes to the
 * server's object created and destroyed events and forwards them as bridge events. RegisterAll
 * must be called separately to map command names to the handlers. Each handler reads its arguments
 * from a JObject, filling in defaults for missing fields, then queries or changes GameServer and
 * returns an anonymous object, a primitive, or null as the reply.
 */
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using System.Linq;
using System.Numerics;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// Handles object-related bridge commands.
/// </summary>
public class ObjectHandlers
{
    private readonly GameServer server;
    private readonly NodeBridge bridge;
    
    /// <summary>
    /// The event subscriptions are made here, not in RegisterAll, so objectCreated and
    /// objectDestroyed events are forwarded even if RegisterAll is never called.
    /// </summary>
    public ObjectHandlers(GameServer server, NodeBridge bridge)
    {
        this.server = server;
        this.bridge = bridge;
        
        // Subscribe to object events
        server.OnObjectCreated += OnObjectCreated;
        server.OnObjectDestroyed += OnObjectDestroyed;
    }
    
    /// <summary>
    /// Registers all object handlers.
    /// </summary>
    public void RegisterAll()
    {
        // Command names mix the "objects." and "object." prefixes, so callers must use these exact
        // strings; for example, destroy is "object.destroy".
        bridge.RegisterHandler("objects.new", HandleNew);
        bridge.RegisterHandler("objects.at", HandleAt);
        bridge.RegisterHandler("objects.exists", HandleExists);
        bridge.RegisterHandler("object.destroy", HandleDestroy);
        bridge.RegisterHandler("objects.toArray", HandleToArray);
        bridge.RegisterHandler("objects.length", HandleLength);
        bridge.RegisterHandler("objects.forEachInRange", HandleForEachInRange);
        bridge.RegisterHandler("object.getPosition", HandleGetPosition);
        bridge.RegisterHandler("object.getRotation", HandleGetRotation);
        bridge.RegisterHandler("object.getDimension", HandleGetDimension);
        bridge.RegisterHandler("object.getVariable", HandleGetVariable);
        bridge.RegisterHandler("object.setPosition", HandleSetPosition);
        bridge.RegisterHandler("object.setRotation", HandleSetRotation);
        bridge.RegisterHandler("object.setDimension", HandleSetDimension);
        bridge.RegisterHandler("object.setVariable", HandleSetVariable);
        
        Logger.Debug("ObjectHandlers", "All handlers registered");
    }
    
    private void OnObjectCreated(ObjectConnection obj)
    {
        // The payload is in Unity axes, so a server position of (1, 2, 3) is sent as x=1, y=3,
        // z=2.
        bridge.EmitEvent("objectCreated", new
        {
            id = obj.ObjectId,
            model = obj.Model,
            position = new
            {
                x = obj.Position.X,
                y = obj.Position.Z,      // Server Z -> Unity Y
                z = obj.Position.Y       // Server Y -> Unity Z
            },
            rotation = new
            {
                x = obj.Rotation.X,
                y = obj.Rotation.Z,      // Server Z -> Unity Y
                z = obj.Rotation.Y       // Server Y -> Unity Z
            }
        });
    }
    
    private void OnObjectDestroyed(ObjectConnection obj)
    {
        bridge.EmitEvent("objectDestroyed", new { id = obj.ObjectId });
    }
    
    // ========== Handlers ==========
    
    private object? HandleNew(JObject args)
    {
        // A missing id becomes 0 and is passed to CreateObject unchanged.
        uint id = args["id"]?.Value<uint>() ?? 0;
        string model = args["model"]?.Value<string>() ?? "prop_default";
        float unityX = args["x"]?.Value<float>() ?? 0;
        float unityY = args["y"]?.Value<float>() ?? 0;  // Unity height -> Server Z
        float unityZ = args["z"]?.Value<float>() ?? 0;  // Unity depth -> Server Y
        float rotX = args["rotX"]?.Value<float>() ?? 0;
        float rotY = args["rotY"]?.Value<float>() ?? 0;
        float rotZ = args["rotZ"]?.Value<float>() ?? 0;
        int dimension = args["dimension"]?.Value<int>() ?? 0;
        // Unity (x, y, z) is stored in server order (x, z, y), so Unity (10, 5, 20) becomes server
        // (10, 20, 5). Rotation is swapped the same way.
        var position = new Vector3(unityX, unityZ, unityY);
        var rotation = new Vector3(rotX, rotZ, rotY);
        var obj = server.CreateObject(id, model, position, rotation, dimension);
        
        // The reply echoes the request's Unity-space values instead of reading them back from obj.
        // Only id and model come from the created object.
        return new
        {
            id = obj.ObjectId,
            model = obj.Model,
            position = new
            {
                x = unityX,
                y = unityY,
                z = unityZ
            },
            rotation = new
            {
                x = rotX,
                y = rotY,
                z = rotZ
            }
        };
    }
    
    private object? HandleAt(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        
        // An unknown id gives a null reply rather than an error.
        if (obj == null) return null;
        
        return new
        {
            id = obj.ObjectId,
            model = obj.Model,
            position = new
            {
                x = obj.Position.X,
                y = obj.Position.Z,      // Server Z -> Unity Y
                z = obj.Position.Y       // Server Y -> Unity Z
            },
            rotation = new
            {
                x = obj.Rotation.X,
                y = obj.Rotation.Z,      // Server Z -> Unity Y
                z = obj.Rotation.Y       // Server Y -> Unity Z
            }
        };
    }
    
    private object? HandleExists(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        return server.GetObject(id) != null;
    }
    
    private object? HandleDestroy(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        // The reply is whatever DestroyObject returns for this id.
        return server.DestroyObject(id);
    }
    
    private object? HandleToArray(JObject args)
    {
        // ToArray takes a snapshot at call time, with the same Y/Z swap as the single-object
        // handlers.
        return server.Objects.Select(o => new
        {
            id = o.ObjectId,
            model = o.Model,
            position = new
            {
                x = o.Position.X,
                y = o.Position.Z,
                z = o.Position.Y
            },
            rotation = new
            {
                x = o.Rotation.X,
                y = o.Rotation.Z,
                z = o.Rotation.Y
            }
        }).ToArray();
    }

    private object? HandleLength(JObject args)
    {
        return server.Objects.Count();
    }

    private object? HandleForEachInRange(JObject args)
    {
        float unityX = args["x"]?.Value<float>() ?? 0;
        float unityY = args["y"]?.Value<float>() ?? 0;  // Unity height -> Server Z
        float unityZ = args["z"]?.Value<float>() ?? 0;  // Unity depth -> Server Y
        // The range defaults to 50 when it is omitted.
        float range = args["range"]?.Value<float>() ?? 50f;
        // Despite its name, unityCenter holds the center in server order, so it can be compared
        // directly with o.Position.
        var unityCenter = new Vector3(unityX, unityZ, unityY);
        // Comparing squared distances avoids a square root, and the test is inclusive. With range
        // 50, rangeSq is 2500, so an object offset by (30, 40, 0) has a squared distance of
        // exactly 2500 and is included.
        float rangeSq = range * range;

        // Only matching ids are returned; callers need other commands to fetch positions or
        // models.
        return server.Objects
            .Where(o => Vector3.DistanceSquared(o.Position, unityCenter) <= rangeSq)
            .Select(o => o.ObjectId)
            .ToArray();
    }
    
    private object? HandleGetPosition(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        
        if (obj == null) return null;
        
        return new
        {
            x = obj.Position.X,
            y = obj.Position.Z,
            z = obj.Position.Y
        };
    }
    
    private object? HandleGetRotation(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        
        if (obj == null) return null;
        
        return new
        {
            x = obj.Rotation.X,
            y = obj.Rotation.Z,
            z = obj.Rotation.Y
        };
    }
    
    private object? HandleGetDimension(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        
        // The reply is null for an unknown id, otherwise the object's integer dimension.
        return obj?.Dimension;
    }
    
    private object? HandleGetVariable(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        string? key = args["key"]?.Value<string>();
        
        // A missing key is rejected before any lookup, and the reply is null whether the key or
        // the object is missing.
        if (key == null) return null;
        
        var obj = server.GetObject(id);
        return obj?.GetVariable(key);
    }
    
    private object? HandleSetPosition(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        // Unknown ids reply false. Any omitted coordinate becomes 0, so callers must send all
        // three to avoid moving an axis to the origin.
        if (obj == null) return false;
        
        float unityX = args["x"]?.Value<float>() ?? 0;
        float unityY = args["y"]?.Value<float>() ?? 0;  // Unity height -> Server Z
        float unityZ = args["z"]?.Value<float>() ?? 0;  // Unity depth -> Server Y
        
        obj.Position = new Vector3(unityX, unityZ, unityY);
        // The broadcast comes after the assignment so that the update carries the new position.
        server.BroadcastObjectUpdate(id);
        return true;
    }
    
    private object? HandleSetRotation(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        var obj = server.GetObject(id);
        if (obj == null) return false;
        
        // Rotation arguments are named rotX/rotY/rotZ, not x/y/z, and are swapped into server
        // order like positions.
        float rotX = args["rotX"]?.Value<float>() ?? 0;
        float rotY = args["rotY"]?.Value<float>() ?? 0;
        float rotZ = args["rotZ"]?.Value<float>() ?? 0;
        
        obj.Rotation = new Vector3(rotX, rotZ, rotY);
        server.BroadcastObjectUpdate(id);
        return true;
    }
    
    private object? HandleSetDimension(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        // The object's existence is checked before the dimension is read. A missing dimension
        // becomes 0.
        if (server.GetObject(id) == null) return false;
        int dimension = args["dimension"]?.Value<int>() ?? 0;
        
        server.SetObjectDimension(id, dimension);
        return true;
    }
    
    private object? HandleSetVariable(JObject args)
    {
        uint id = args["id"]?.Value<uint>() ?? 0;
        string? key = args["key"]?.Value<string>();
        var value = args["value"];
        
        // Both a missing key and an unknown object reply false, and nothing is stored.
        if (key == null) return false;
        
        var obj = server.GetObject(id);
        if (obj == null) return false;

        // A missing value, or one that converts to null, is stored as an empty string rather than
        // null.
        obj.SetVariable(key, value?.ToObject<object?>() ?? string.Empty);
        // The raw JToken, which may be null, is handed to EntityDataBridge as an Object-kind entry
        // under the same id and key as the local store.
        EntityDataBridge.Set(server, bridge, MeldeDor.Shared.Packets.EntityDataKind.Object, id, key, value, false);
        return true;
    }
}
