using LiteNetLib;

namespace MeldeDor.Server.Utils;

/// <summary>Routes LiteNetLib's own log lines into the server log.</summary>
public sealed class LiteNetLibLogAdapter : INetLogger
{
    public void WriteNet(NetLogLevel level, string str, params object[] args)
    {
        string message = args.Length == 0 ? str : string.Format(str, args);
        switch (level)
        {
            case NetLogLevel.Error: Logger.Error("LiteNetLib", message); break;
            case NetLogLevel.Warning: Logger.Warning("LiteNetLib", message); break;
            case NetLogLevel.Info: Logger.Info("LiteNetLib", message); break;
            default: Logger.Trace("LiteNetLib", message); break;
        }
    }
}
