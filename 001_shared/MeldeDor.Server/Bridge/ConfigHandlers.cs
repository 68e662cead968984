using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;

namespace MeldeDor.Server.Bridge;

/// <summary>
/// JS ↔ C# bridge for the **Config** plane — exposes the server's startup
/// configuration as one object so resources read it instead of hardcoding
/// the same literals.
///
/// Wire protocol:
///   • JS→C#  `config.get` = []                            → the config object
/// </summary>
public class ConfigHandlers
{
    private readonly ServerConfig config;
    private readonly NodeBridge bridge;

    public ConfigHandlers(ServerConfig config, NodeBridge bridge)
    {
        this.config = config;
        this.bridge = bridge;
    }

    /// <summary>Snapshot of the loaded configuration.</summary>
    public Dictionary<string, object?> Values() => new()
    {
        ["name"] = config.Name,
        ["gamemode"] = config.Gamemode,
        ["maxplayers"] = config.MaxPlayers,
        ["port"] = config.GamePort,
        ["announce"] = config.Announce,
        ["language"] = config.Language,
        ["url"] = config.Url,
        ["bind"] = config.Bind,
        ["encryption"] = false,
        ["csharp"] = false
    };

    public void RegisterAll()
    {
        // The handler ignores its arguments.
        bridge.RegisterHandler("config.get", _ => Values());
    }
}
