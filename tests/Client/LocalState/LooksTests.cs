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
}
