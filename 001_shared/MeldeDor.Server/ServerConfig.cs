/*
 * Reads the server's JSON settings file into a tree of settings objects, whose property
 * initializers supply the default for every key the file leaves out. Load parses the file once
 * into a JObject, warns about keys that match no JsonProperty name, deserializes that same object,
 * then runs Validate on the port layout. Each failure it detects becomes a ServerConfigException
 * whose message starts with the file path and, where one can be found, a line number. The nested
 * node and resources sections go through the same key check and deserialization as the top level.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldeDor.Server;

public class ServerConfig
{
    [JsonProperty("name")] public string Name { get; set; } = "MeldeDor server";
    [JsonProperty("gamemode")] public string Gamemode { get; set; } = "freeroam";

    [JsonProperty("maxPlayers")] public int MaxPlayers { get; set; } = 1000;

    [JsonProperty("language")] public string Language { get; set; } = "en";
    [JsonProperty("url")] public string Url { get; set; } = string.Empty;

    [JsonProperty("bind")] public string Bind { get; set; } = "0.0.0.0";
    [JsonProperty("gamePort")] public int GamePort { get; set; } = 31130;
    [JsonProperty("gameShardCount")] public int GameShardCount { get; set; } = 2;
    [JsonProperty("bindAddress")] public string BindAddress { get; set; } = "127.0.0.1";
    /// <summary>
    /// The default comes from the spatial grid's own constant, so a file without this key uses
    /// whatever range that grid defaults to.
    /// </summary>
    [JsonProperty("streamingRange")] public float StreamingRange { get; set; } = Network.SpatialGrid.DEFAULTSTREAMINGRANGE;

    [JsonProperty("sharedAddresses")] public List<string> SharedAddresses { get; set; } = [];

    [JsonProperty("lobbyToken")] public string LobbyToken { get; set; } = string.Empty;

    [JsonProperty("lobbyKeys")] public string LobbyKeys { get; set; } = string.Empty;

    [JsonProperty("publicAddress")] public string PublicAddress { get; set; } = string.Empty;

    [JsonProperty("lobbyUrl")] public string LobbyUrl { get; set; } = "http://lobby.example";

    [JsonProperty("lobbyProxy")] public string LobbyProxy { get; set; } = "http://127.0.0.1:31128";

    [JsonProperty("bridgePort")] public int BridgePort { get; set; } = 31151;
    [JsonProperty("announce")] public bool Announce { get; set; }
    [JsonProperty("logLevel")] public string LogLevelString { get; set; } = "Information";

    /// <summary>
    /// Derived on each read and never serialized: the string is parsed case-insensitively, so
    /// "warning" and "Warning" both give Warning, and text that does not parse falls back to
    /// Information instead of failing the load.
    /// </summary>
    [JsonIgnore]
    public LogLevel LogLevel =>
        Enum.TryParse<LogLevel>(LogLevelString, true, out var logLevel) ? logLevel : LogLevel.Information;

    [JsonProperty("node")] public NodeConfig Node { get; set; } = new();

    [JsonProperty("resources")] public ResourcesConfig Resources { get; set; } = new();

    public static ServerConfig Load(string path = "server.json", Action<string> warn = null)
    {
        // A missing file and a syntax error stop the server with a precise message, an
        // unknown key is warned about, and a wrong value is caught by the semantic validation below.
        warn ??= message => Console.WriteLine($"[Config] WARNING: {message}");

        if (!File.Exists(path))
            throw new ServerConfigException($"{path}: the config file does not exist " +
                                            "(the server does not start without it; --config <file> names another)");

        JObject obj;

        try
        {
            var root = JToken.Parse(File.ReadAllText(path));
            // Valid JSON that is not an object, such as an array, is rejected here; this exception
            // is not a JsonReaderException, so it passes through the catch below unchanged.
            obj = root as JObject ?? throw new ServerConfigException(
                $"{path}: line 1: the config must be a JSON object, not {root.Type}");
        }
        catch (JsonReaderException ex)
        {
            throw new ServerConfigException(
                $"{path}: line {ex.LineNumber}, position {ex.LinePosition}: not valid JSON: {ex.Message}");
        }

        // Runs on the raw tree before deserializing, because ToObject drops keys it does not know
        // without a word; it only warns, so a misspelled key leaves that setting at its default.
        WarnUnknownKeys(obj, typeof(ServerConfig), "", path, warn);

        try
        {
            // Properties the file omits keep the values set by the initializers above.
            var config = obj.ToObject<ServerConfig>() ?? new ServerConfig();
            // Validate throws ServerConfigException rather than a JsonException, so a bad port
            // layout bypasses the catch below and keeps its own message.
            config.Validate(path);

            Console.WriteLine($"[Config] Loaded from {path}");
            return config;
        }
        catch (Exception ex) when (ex is JsonException)
        {
            // Newtonsoft puts the dotted path and the line number into its exception itself;
            // what is missing is the file name, and the fallback walks the parsed document.
            var readerEx = ex as JsonReaderException;
            var serializationEx = ex as JsonSerializationException;

            // Path is the dotted location Newtonsoft reports, such as node.enabled; "?" marks an
            // exception that carries none.
            var field = readerEx?.Path ?? serializationEx?.Path ?? "?";
            var line = readerEx?.LineNumber ?? serializationEx?.LineNumber ?? 0;

            // When the exception has no line, the token at that path is looked up in the tree
            // parsed above, which holds line information from parsing.
            if (line == 0)
            {
                var token = obj.SelectToken(field);
                if (token is IJsonLineInfo li && li.HasLineInfo())
                    line = li.LineNumber;
            }

            throw new ServerConfigException($"{path}: line {line}: field '{field}': {ex.Message}");
        }
    }


    private static void WarnUnknownKeys(JObject obj, Type type, string prefix, string path, Action<string> warn)
    {
        // Known keys are the JsonProperty names of the type's public properties, matched
        // case-insensitively; properties marked JsonIgnore carry no such name, so they count as
        // unknown if they appear in the file.
        var known = type.GetProperties()
            .Select(p => (p, name: p.GetCustomAttributes(typeof(JsonPropertyAttribute), true)
                .Cast<JsonPropertyAttribute>().FirstOrDefault()?.PropertyName))
            .Where(x => x.name != null)
            .ToDictionary(x => x.name!, x => x.p.PropertyType, StringComparer.OrdinalIgnoreCase);

        foreach (var property in obj.Properties())
        {
            // The prefix turns nested keys into dotted paths: an unknown key "port" inside node is
            // reported as 'node.port'.
            var key = prefix + property.Name;

            if (!known.TryGetValue(property.Name, out var childType))
            {
                var line = ((IJsonLineInfo)property).HasLineInfo() ? ((IJsonLineInfo)property).LineNumber : 0;
                warn($"{path}: line {line}: unknown key '{key}' is ignored");
            }
            else if ((childType == typeof(NodeConfig) || childType == typeof(ResourcesConfig))
                     && property.Value is JObject childObj)
                WarnUnknownKeys(childObj, childType, key + ".", path, warn);
        }
    }

    /// <summary>
    ///     Checks the port layout, <see cref="PortLayout" />, the one place the lobby agrees with.
    /// </summary>
    public void Validate(string source = "server.json")
    {
        // A null result means the game port, shard count and bridge port fit together; any other
        // value is the reason, which is thrown prefixed with the source name.
        var layout = PortLayout.Check(GamePort, GameShardCount, BridgePort);
        if (layout != null)
            throw new ServerConfigException($"{source}: {layout}");
    }
}

public class ServerConfigException(string message) : Exception(message);

public class ResourcesConfig
{
    [JsonProperty("sourceDir")] public string SourceDir { get; set; } = "client_packages";

    [JsonProperty("buildDir")] public string BuildDir { get; set; } = "build/client_packages";

    /// <summary>
    /// Both limits default to the resource store's own constants.
    /// </summary>
    [JsonProperty("maxFileBytes")] public long MaxFileBytes { get; set; } = Network.ResourceStore.DefaultMaxFileBytes;

    [JsonProperty("maxFiles")] public int MaxFiles { get; set; } = Network.ResourceStore.DefaultMaxFiles;
    [JsonProperty("watch")] public bool Watch { get; set; } = true;
}

public class NodeConfig
{
    [JsonProperty("enabled")] public bool Enabled { get; set; } = true;

    [JsonProperty("executable")] public string Executable { get; set; } = "node";

    [JsonProperty("scriptsPath")] public string ScriptsPath { get; set; } = "../node";

    [JsonProperty("entryPoint")] public string EntryPoint { get; set; } = "index.js";

    [JsonProperty("traceWarnings")] public bool TraceWarnings { get; set; } = true;

    [JsonProperty("nodeArgs")] public string ExtraArgs { get; set; }

    /// <summary>
    /// Not read from the file, so after Load it stays null.
    /// </summary>
    [JsonIgnore] public string TestScript { get; set; }

    /// <summary>
    /// Also JsonIgnore, so a bridgePort key inside node is warned about and ignored; this default
    /// equals ServerConfig.BridgePort's default but nothing here ties the two together.
    /// </summary>
    [JsonIgnore] public int BridgePort { get; set; } = 31151;
}
