using System.Globalization;
using System.Text;

namespace MeldeDor.Server.Network;

/// <summary>
/// Fixture capture: records inbound packets in JSONL. Only enabled
/// when the MELDEDOR_RECORD environment variable is set to the destination path; otherwise
/// nothing is written.
///
/// <para>
/// One line per packet: <c>{"t":&lt;ms&gt;,"p":&lt;playerId&gt;,"k":&lt;type&gt;,"b":"&lt;base64&gt;"}</c>.
/// <c>t</c> has millisecond resolution and never decreases within the file.
/// The payload is base64 of the bytes <c>offset..offset+length-1</c> of the datagram.
/// </para>
/// </summary>
public sealed class PacketRecorder : IDisposable
{
    private readonly StreamWriter writer;
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly object gate = new();
    private long lastFlushMs;

    public PacketRecorder(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        writer = new StreamWriter(new FileStream(Path, FileMode.Create, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
        writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
            $"{{\"hdr\":\"meldedor-record\",\"v\":1,\"protocol\":4,\"startedUnixMs\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}"));
        writer.Flush();
    }

    public string Path { get; }
    public long Count { get; private set; }

    /// <summary>Null when MELDEDOR_RECORD is unset; recording is opt-in, never implicit.</summary>
    public static PacketRecorder? FromEnvironment()
    {
        string? path = Environment.GetEnvironmentVariable("MELDEDOR_RECORD");
        return string.IsNullOrWhiteSpace(path) ? null : new PacketRecorder(path);
    }

    public void Write(uint playerId, byte type, byte[] data, int offset, int length)
    {
        string b = Convert.ToBase64String(data, offset, Math.Max(0, length));
        lock (gate)
        {
            long ms = clock.ElapsedMilliseconds;
            writer.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{{\"t\":{ms},\"p\":{playerId},\"k\":{type},\"b\":\"{b}\"}}"));
            Count++;
            if (ms - lastFlushMs >= 1000)
            {
                lastFlushMs = ms;
                writer.Flush();
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            writer.Flush();
            writer.Dispose();
        }
    }
}
