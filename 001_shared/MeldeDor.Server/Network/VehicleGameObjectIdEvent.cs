using Newtonsoft.Json.Linq;

namespace MeldeDor.Server.Network;

/// <summary>
/// Builder for the client's `Vehicle/GameObjectId` event. The game object id
/// is read from the vehicle's `gameObjectId` variable.
/// </summary>
public static class VehicleGameObjectIdEvent
{
    public const string EventName = "Vehicle/GameObjectId";
    public const string VariableKey = "gameObjectId";

    public static string BuildJson(uint vehicleId, string gameObjectId)
    {
        var obj = new JObject
        {
            ["vehicleId"]   = vehicleId,
            [VariableKey]   = gameObjectId
        };
        return obj.ToString(Newtonsoft.Json.Formatting.None);
    }

    public static bool TryBuild(VehicleConnection vehicle, out string json)
    {
        // json is always empty when this returns false.
        json = string.Empty;
        // Only a non-empty string qualifies. A value stored as a number is not converted, and no
        // event is built.
        if (vehicle.GetVariable(VariableKey) is not string id || string.IsNullOrEmpty(id))
            return false;
        json = BuildJson(vehicle.VehicleId, id);
        return true;
    }
}
