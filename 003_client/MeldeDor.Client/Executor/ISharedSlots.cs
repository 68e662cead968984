/*
 * Slot stores for players, vehicles and peds: each writes an id, generation, model and sample into
 * a numbered slot, deactivates a slot, and reports a slot's generation. The vehicle sample is
 * nullable, so a vehicle slot can be written without motion data.
 */
namespace MeldeDor.Client.Executor;

internal interface IPlayerSlots
{
    void WritePlayer(int slot, uint playerId, uint generation, ulong model, in GxPlayerSample sample);
    void DeactivatePlayer(int slot);
    uint PlayerGeneration(int slot);
}

internal interface IVehicleSlots
{
    bool HasVehicles { get; }
    void WriteVehicle(int slot, uint vehicleId, uint generation, ulong model, uint ownerId, bool localOwner, in GxVehicleSample? sample);
    void DeactivateVehicle(int slot);
    uint VehicleGeneration(int slot);
    GxVehicleFeedback VehicleFeedback(int slot);
}

internal interface IPedSlots
{
    bool HasPeds { get; }
    void WritePed(int slot, uint pedId, uint generation, ulong model, uint flags, in GxPlayerSample sample);
    void DeactivatePed(int slot);
    uint PedGeneration(int slot);
}
