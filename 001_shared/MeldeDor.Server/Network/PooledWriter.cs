using System;
using LiteNetLib.Utils;

namespace MeldeDor.Server.Network;

// Per-thread NetDataWriter for one-shot sends. Must NOT be used when the
// writer outlives the call (e.g. enqueued for async flush) — those need
// a private NetDataWriter.
static class PooledWriter
{
    [ThreadStatic] static NetDataWriter? cached;

    public static NetDataWriter Rent()
    {
        var writer = cached ??= new NetDataWriter(true, 2048);
        // Every Rent on this thread returns this same writer, so clear the previous send.
        writer.Reset();
        return writer;
    }
}
