using MeldeDor.Client.Executor;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client.Sync;

/// <summary>
/// The local player's seat as the server hears of it: from the executor's task state, seat and
/// vehicle it sends the start of an enter, the enter, the start of an exit and the exit, each once.
/// </summary>
/// <remarks>
/// The seat is 0 for the driver and <see cref="NoSeat"/> outside any vehicle. The task states are the
/// executor's <see cref="GxLocalPlayer.StateId"/> values beside the jump (2, as the server reads it).
/// </remarks>
internal sealed class LocalSeat(Func<uint, uint> vehicleIdOf)
{
    public const byte NoSeat = 0xFF;
    public const byte Entering = 3, Exiting = 4;

    private enum Phase { None, Entering, Seated, Exiting }

    private Phase _phase;
    private uint _vehicle;
    private byte _seat;

    public Action<VehicleStartEnterPacket>? SendStartEnter { get; init; }
    public Action<VehicleEnterPacket>? SendEnter { get; init; }
    public Action<VehicleStartExitPacket>? SendStartExit { get; init; }
    public Action<VehicleExitPacket>? SendExit { get; init; }

    /// <summary>A new session: the server knows this player in no seat.</summary>
    public void Reset() => _phase = Phase.None;

    public void Step(in GxLocalPlayer player)
    {
        var id = player.VehicleLocal != 0 && player.Seat != NoSeat ? vehicleIdOf(player.VehicleLocal) : 0;
        var phase = id == 0 ? Phase.None
            : player.StateId switch { Entering => Phase.Entering, Exiting => Phase.Exiting, _ => Phase.Seated };

        // Out of the vehicle, given up getting in, or straight into another one.
        if (_phase != Phase.None && (phase == Phase.None || id != _vehicle))
        {
            SendExit?.Invoke(new VehicleExitPacket { VehicleId = _vehicle });
            _phase = Phase.None;
        }

        if (phase == Phase.None) return;
        var seat = player.Seat;
        var moved = _phase != Phase.None && seat != _seat;
        var driver = seat == 0;
        if (phase == Phase.Entering)
        {
            if (_phase == Phase.None || moved)
                SendStartEnter?.Invoke(new VehicleStartEnterPacket { VehicleId = id, SeatIndex = seat, IsDriver = driver });
            else if (_phase != Phase.Entering) return; // a seated player's task is no new seat
        }
        else
        {
            if (_phase is Phase.None or Phase.Entering || moved || phase == Phase.Seated && _phase == Phase.Exiting)
                SendEnter?.Invoke(new VehicleEnterPacket { VehicleId = id, SeatIndex = seat, IsDriver = driver });
            if (phase == Phase.Exiting && _phase != Phase.Exiting)
                SendStartExit?.Invoke(new VehicleStartExitPacket { VehicleId = id });
        }

        (_phase, _vehicle, _seat) = (phase, id, seat);
    }

    /// <summary>A task state, seat and vehicle as the scripts read them: no seat outside a vehicle.</summary>
    public static (string State, int? Seat) ForScripts(byte stateId, byte seat, uint vehicle) =>
        vehicle == 0 || seat == NoSeat ? ("foot", null)
        : (stateId switch { Entering => "entering", Exiting => "exiting", _ => "vehicle" }, seat);
}
