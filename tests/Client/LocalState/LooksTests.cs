using System.Text.Json.Nodes;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Scripts;
using MeldeDor.Client.Sync;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Tests.Client.LocalState;

public class LooksTests
{
    [Fact]
    public void LookIsWrittenToTheSlotOnceShownAndAgainForANewBody()
    {
        var logged = new List<string>();
        var looks = new Looks(logged.Add);
        var sent = new List<(ushort Type, byte[] Payload)>();
        bool Send(ushort type, byte[] payload, uint callId) { sent.Add((type, payload)); return true; }
        var shown = false;
        (int Slot, bool Shown)? SlotOf(GxHandleKind kind, uint id) => kind == GxHandleKind.RemotePlayer && id == 5 ? (3, shown) : null;

        Assert.Equal(0ul, looks.OnData(EntityDataKind.Player, 1, 1, JsonNode.Parse(Look.ToJson(1, 1ul << 32, 9))));
        Assert.Equal(0ul, looks.OnData(EntityDataKind.Player, 6, 1, JsonNode.Parse("[\"1\",\"2\"]")));
        Assert.Single(logged);
        Assert.Equal(9ul, looks.OnData(EntityDataKind.Player, 5, 1, JsonNode.Parse(Look.ToJson(0xAB, 1ul << 32, 9))));

        looks.Pump(1000, Send, SlotOf);
        Assert.Empty(sent);

        shown = true;
        looks.Pump(1010, Send, SlotOf);
        looks.Pump(1020, Send, SlotOf);
        var (type, payload) = Assert.Single(sent);
        Assert.Equal(3, type);
        Assert.Equal(NativeCalls.Encode("player.setSlotLook", [3, 0xAB, 1ul << 32, 9], false, 0, 0), payload);

        looks.Remade(5, 2000);
        looks.Pump(2000 + Looks.RemadeHoldMs - 1, Send, SlotOf);
        Assert.Single(sent);
        looks.Pump(2000 + Looks.RemadeHoldMs, Send, SlotOf);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void AVehicleWhoseLookReadIsNeverAnsweredIsPaintedOnceItsLookIsKnown()
    {
        var slots = new LocalVehicleTests.Slots();
        var vehicles = new RemoteVehicles(slots, new ModelKeys());
        var sent = new List<byte[]>();
        var live = false;
        var looks = new VehicleLooks(vehicles, (_, payload, _) => { sent.Add(payload); return true; }, () => live);
        vehicles.Shown += looks.OnShown;
        vehicles.StreamIn(new VehicleStreamInPacket { VehicleId = 12, Model = "1234" }, 0);
        live = true;
        slots.Feedback[0] = new GxVehicleFeedback { VehicleLocal = 77, Shown = 1 };
        vehicles.Poll();

        // Shown without a look: read back from the game, which never answers; the server's look comes later.
        var now = ExecutorLink.NowMs() + 2000;
        looks.Pump(now);
        Assert.Equal(NativeCalls.Encode("veh.getLook", [Gx.Handle(3, 77), 0], true, 8, 0), Assert.Single(sent));
        looks.OnData(12, JsonNode.Parse(VehicleLook.ToJson([0xAB, 0, 1, 1234, 0, 0, 0, 0])));
        looks.Pump(now + NativeCalls.TimeoutMs + 1);
        Assert.Equal(NativeCalls.Encode("veh.setSlotLook", [0, 0xAB, 0, 1, 1234], false, 1, 0), sent[^1]);
    }
}
