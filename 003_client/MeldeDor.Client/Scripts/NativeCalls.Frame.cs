using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using MeldeDor.Client.Executor;

namespace MeldeDor.Client.Scripts;

internal sealed partial class NativeCalls
{
    /// <summary>
    /// A call as the executor reads it (GxCall): the name in its 48 byte field, the rest of a
    /// longer name in the cells before the arguments, and the number of cells wanted back.
    /// </summary>
    public static unsafe byte[] Encode(string name, ulong[] cells, bool handles, int results, uint flags = 0)
    {
        var tail = TailCells(name);
        var bytes = Encoding.ASCII.GetBytes(name);
        var field = Math.Min(bytes.Length, 48);
        var call = new GxCall
        {
            Flags = flags | (handles ? GxCallFlag.Handles : 0),
            NameLength = (byte)bytes.Length,
            CellCount = (byte)cells.Length,
            TailCount = (byte)tail,
            Results = (byte)results,
        };
        bytes.AsSpan(0, field).CopyTo(new Span<byte>(call.Name, 48));

        var payload = new byte[sizeof(GxCall) + (tail + cells.Length) * sizeof(ulong)];
        MemoryMarshal.Write(payload, in call);
        bytes.AsSpan(field).CopyTo(payload.AsSpan(sizeof(GxCall)));
        MemoryMarshal.AsBytes(cells.AsSpan()).CopyTo(payload.AsSpan(sizeof(GxCall) + tail * sizeof(ulong)));
        return payload;
    }

    /// <summary>
    /// The answer to one of these calls: its script id, status and cells (decimal strings, as
    /// the scripts send theirs); null when the id is none of its calls, or the call expired.
    /// </summary>
    public unsafe (long ScriptId, int Status, string[] Cells)? Complete(uint callId, ReadOnlySpan<byte> payload)
    {
        if (!_pending.Remove(callId, out var pending)) return null;
        if (!MemoryMarshal.TryRead(payload, out GxResult result)) return (pending.ScriptId, -1, []);

        var cells = MemoryMarshal.Cast<byte, ulong>(payload[sizeof(GxResult)..]);
        cells = cells[..(int)Math.Min(result.CellCount, (uint)cells.Length)];
        var text = new string[cells.Length];
        for (int i = 0; i < text.Length; i++) text[i] = cells[i].ToString(CultureInfo.InvariantCulture);
        return (pending.ScriptId, result.Status, text);
    }
}
