namespace MeldeDor.Server;

/// <summary>
/// Which ports a server holds, and the check that they fit together:
///
///   TCP gamePort          entry: information, join
///   UDP gamePort + 1      voice
///   UDP gamePort + 2 ..   one game shard each
///   TCP bridgePort        Node.js bridge
///   TCP bridgePort + 1    HTTP shutdown and status endpoint
/// </summary>
public static class PortLayout
{
    /// <summary>The voice UDP port, next to the entry port.</summary>
    public const int VoiceOffset = 1;

    /// <summary>Shard 0's port; each shard after it takes the next.</summary>
    public const int FirstShardOffset = 2;

    /// <summary>The port of one shard's UDP listener.</summary>
    public static int ShardPort(int gamePort, int index) => gamePort + FirstShardOffset + index;

    /// <summary>Why this set of ports cannot hold together, or null when it can.</summary>
    public static string? Check(int gamePort, int shardCount, int? bridgePort)
    {
        if (shardCount < 1)
            return $"gameShardCount is {shardCount}: at least 1 game shard is needed";
        if (gamePort is < 1 or > 65535)
            return $"gamePort {gamePort} is not a port (1..65535)";

        // Shards take gamePort+2 through gamePort+1+shardCount. The sum is done in long so a huge
        // shardCount cannot wrap. Example: gamePort 65530 with 4 shards reaches 65535, while 5
        // shards would reach 65536 and fail.
        var farthest = (long)gamePort + FirstShardOffset + shardCount - 1L;
        if (farthest > 65535)
            return $"gamePort {gamePort} with {shardCount} game shards needs UDP ports up to {farthest}, past 65535: " +
                   $"lower gameShardCount (at most {65535 - gamePort - FirstShardOffset + 1}) or gamePort";

        if (bridgePort is { } b)
        {
            if (b is < 1 || b + 1 > 65535)
                return $"bridgePort {b} is not a usable port (its HTTP endpoint takes {b + 1})";
            // Only the TCP entry port is compared with the bridge: voice and shard ports are UDP,
            // a separate port space from the bridge's TCP ports.
            if (gamePort == b || gamePort == b + 1)
                return $"gamePort {gamePort} (TCP entry) clashes with the bridge's TCP ports {b} (bridge) and {b + 1} (HTTP)";
        }
        return null;
    }
}
