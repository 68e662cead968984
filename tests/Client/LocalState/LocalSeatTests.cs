using MeldeDor.Client.Executor;
using MeldeDor.Client.Sync;

namespace MeldeDor.Tests.Client.LocalState;

public class LocalSeatTests
{
    [Fact]
    public void GettingInAndOutTellsTheServerEachStepOnce()
    {
        var sent = new List<string>();
        var seat = new LocalSeat(local => local == 77 ? 12u : 0)
        {
            SendStartEnter = p => sent.Add($"start-enter {p.VehicleId} {p.SeatIndex} {p.IsDriver}"),
            SendEnter = p => sent.Add($"enter {p.VehicleId} {p.SeatIndex} {p.IsDriver}"),
            SendStartExit = p => sent.Add($"start-exit {p.VehicleId}"),
            SendExit = p => sent.Add($"exit {p.VehicleId}"),
        };
        var player = new GxLocalPlayer { Seat = LocalSeat.NoSeat };
        void Step(uint vehicle, byte seatIndex, byte state)
        {
            (player.VehicleLocal, player.Seat, player.StateId) = (vehicle, seatIndex, state);
            seat.Step(in player);
            seat.Step(in player);
        }

        Step(0, LocalSeat.NoSeat, 0);
        Step(77, 0, LocalSeat.Entering);
        Step(77, 0, 0);
        Step(77, 0, LocalSeat.Exiting);
        Step(0, LocalSeat.NoSeat, 0);
        Step(77, 1, LocalSeat.Entering);
        Step(0, LocalSeat.NoSeat, 0);

        // A new session: a player already seated is seated again, without a start.
        Step(77, 1, 0);
        seat.Reset();
        Step(77, 1, 0);

        Assert.Equal(
        [
            "start-enter 12 0 True", "enter 12 0 True", "start-exit 12", "exit 12",
            "start-enter 12 1 False", "exit 12",
            "enter 12 1 False", "enter 12 1 False",
        ], sent);
    }
}
