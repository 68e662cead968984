using MeldeDor.Client.Executor;
using MeldeDor.Client.Sync;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Tests.Client.LocalState;

public class LocalVehicleTests
{
    internal sealed class Slots : IVehicleSlots
    {
        public readonly GxVehicleFeedback[] Feedback = new GxVehicleFeedback[256];
        public bool HasVehicles => true;
        public void WriteVehicle(int slot, uint vehicleId, uint generation, ulong model, uint ownerId, bool localOwner, in GxVehicleSample? sample) { }
        public void DeactivateVehicle(int slot) { }
        public uint VehicleGeneration(int slot) => 0;
        public GxVehicleFeedback VehicleFeedback(int slot) => Feedback[slot];
    }

    [Fact]
    public void TouchedVehicleIsAskedForDrivenAndReleasedOnceSettled()
    {
        var slots = new Slots();
        var vehicles = new RemoteVehicles(slots, new ModelKeys()) { LocalPlayerId = 1 };
        vehicles.StreamIn(new VehicleStreamInPacket { VehicleId = 12, Model = "1234" }, 0);
        slots.Feedback[0] = new GxVehicleFeedback { VehicleLocal = 77, Shown = 1, Touched = 1 };
        vehicles.Poll();

        var (asked, released, states) = (new List<uint>(), new List<uint>(), new List<VehicleStatePacket>());
        var local = new LocalVehicle(0, vehicles, slots)
        {
            SendRequest = asked.Add, SendRelease = released.Add, SendState = states.Add,
        };
        var world = new GxWorld { Frame = 1 };
        local.Step(in world, 1000);
        local.Step(in world, 1100);
        Assert.Equal([12u], asked);

        // Granted and driven: its state goes out.
        vehicles.OwnerChange(12, 1);
        (world.Player.VehicleLocal, world.Vehicle.VehicleLocal) = (77, 77);
        world.Vehicle.Position = new GxVec3(5, 6, 7);
        slots.Feedback[0].Settled = 1;
        local.Step(in world, 1200);
        Assert.Equal(12u, local.Current);
        Assert.Equal(12u, Assert.Single(states).VehicleId);
        Assert.Empty(released);

        // Out of it: once settled it goes back to the server, once.
        world.Player.VehicleLocal = 0;
        slots.Feedback[0].Settled = 0;
        local.Step(in world, 1300);
        Assert.Empty(released);
        slots.Feedback[0].Settled = 1;
        local.Step(in world, 1400);
        local.Step(in world, 1500);
        Assert.Equal([12u], released);
    }
}
