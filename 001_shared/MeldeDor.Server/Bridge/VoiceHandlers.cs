/*
 * Passes four voice commands from the node bridge to the voice router. RegisterAll binds each
 * command name to a private handler. Each handler reads player ids from the JSON arguments, and
 * for channel commands also a channel string. It then calls the matching router method, logs at
 * trace level and replies null. A missing id falls back to 0 and a missing channel to an empty
 * string, so the router gets those values rather than an error.
 */
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using MeldeDor.Server.Voice;

namespace MeldeDor.Server.Bridge;

public class VoiceHandlers
{
	private readonly GameServer server;
	private readonly NodeBridge bridge;
	private readonly VoiceRouter router;

	public VoiceHandlers(GameServer server, NodeBridge bridge, VoiceRouter router)
	{
		this.server = server;
		this.bridge = bridge;
		this.router = router;
	}

	public void RegisterAll()
	{
		bridge.RegisterHandler("voice.mute", new Func<JObject, object?>(HandleMute));
		bridge.RegisterHandler("voice.unmute", new Func<JObject, object?>(HandleUnmute));
		bridge.RegisterHandler("voice.channelJoin", new Func<JObject, object?>(HandleChannelJoin));
		bridge.RegisterHandler("voice.channelLeave", new Func<JObject, object?>(HandleChannelLeave));

		Logger.Debug("VoiceHandlers", "All handlers registered");
	}

	private object? HandleMute(JObject args)
	{
		// An absent key gives null through ?. and then 0. A present value that cannot convert to
		// uint makes Value<uint> throw.
		uint listener = args["listener"]?.Value<uint>() ?? 0;
		uint speaker = args["speaker"]?.Value<uint>() ?? 0;
		router.AddMute(listener, speaker);
		Logger.Trace("VoiceHandlers", $"voice.mute listener={listener} speaker={speaker}");
		return null;
	}

	private object? HandleUnmute(JObject args)
	{
		uint listener = args["listener"]?.Value<uint>() ?? 0;
		uint speaker = args["speaker"]?.Value<uint>() ?? 0;
		router.RemoveMute(listener, speaker);
		Logger.Trace("VoiceHandlers", $"voice.unmute listener={listener} speaker={speaker}");
		return null;
	}

	private object? HandleChannelJoin(JObject args)
	{
		uint player = args["player"]?.Value<uint>() ?? 0;
		// A JSON null and an absent key both end up as an empty channel id.
		string channelId = args["channelId"]?.Value<string>() ?? string.Empty;
		router.JoinChannel(player, channelId);
		Logger.Trace("VoiceHandlers", $"voice.channelJoin player={player} channel={channelId}");
		return null;
	}

	private object? HandleChannelLeave(JObject args)
	{
		uint player = args["player"]?.Value<uint>() ?? 0;
		string channelId = args["channelId"]?.Value<string>() ?? string.Empty;
		router.LeaveChannel(player, channelId);
		Logger.Trace("VoiceHandlers", $"voice.channelLeave player={player} channel={channelId}");
		return null;
	}
}
