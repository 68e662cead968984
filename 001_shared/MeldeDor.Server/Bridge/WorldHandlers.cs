/*
 * Keeps one world-state packet (time, weather, transition length, traffic lights) and two sets of
 * IPL names, changes them through bridge commands and pushes them to players. Each setter mutates
 * the shared state field; BroadcastState then serializes it once and sends it reliably and in
 * order to every connected player. OnPlayerReady, subscribed in the constructor, sends a joining
 * player the current state with a zero transition, then each requested and each removed IPL. The
 * getters answer from the same state, and CurrentState stays null until the first broadcast.
 */
using System.Numerics;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

// World / environment bridge. The server holds the authoritative time-of-day / weather /
// trafficlight state and broadcasts changes. IPL loads and removals are forwarded verbatim
// to every player and replayed to players that become ready later.
public class WorldHandlers
{
	private readonly GameServer server;
	private readonly NodeBridge bridge;
	/// <summary>
	/// Set by the first broadcast. Until then joining players get no state packet and CurrentState
	/// is null.
	/// </summary>
	private bool stateSet;
	/// <summary>
	/// A name sits in at most one of the two sets: requesting it drops it from removedIpls, and
	/// removing it drops it from requestedIpls.
	/// </summary>
	private readonly HashSet<string> requestedIpls = new();
	private readonly HashSet<string> removedIpls = new();

	/// <summary>
	/// Weather starts empty, so world.getWeather answers null until a weather is set.
	/// </summary>
	private WorldStatePacket state = new() { Weather = string.Empty };

	public WorldHandlers(GameServer server, NodeBridge bridge)
	{
		this.server = server;
		this.bridge = bridge;
		this.server.OnPlayerReady += OnPlayerReady;
	}

	public void RegisterAll()
	{
		bridge.RegisterHandler("world.requestIpl", HandleRequestIpl);
		bridge.RegisterHandler("world.removeIpl", HandleRemoveIpl);
		bridge.RegisterHandler("world.setTime", HandleSetTime);
		bridge.RegisterHandler("world.setWeather", HandleSetWeather);
		bridge.RegisterHandler("world.setWeatherTransition", HandleSetWeatherTransition);
		bridge.RegisterHandler("world.setTrafficLights", HandleSetTrafficLights);
		bridge.RegisterHandler("world.getTime", _ => new { hour = (int)state.Hour, minute = (int)state.Minute, second = (int)state.Second });
		bridge.RegisterHandler("world.getWeather", _ => string.IsNullOrEmpty(state.Weather) ? null : state.Weather);
		bridge.RegisterHandler("world.getTrafficLights", _ =>
			new { locked = state.TrafficLocked, state = (int)state.TrafficState });
		// The worldEntity.* commands and those of DummyHandlers are registered on the same bridge
		// here.
		WorldEntityHandlers.Register(server, bridge);
		DummyHandlers.Register(server, bridge);
		Logger.Debug("WorldHandlers", "All handlers registered");
	}

	public WorldStatePacket? CurrentState => stateSet ? state : null;

	// TS: server.setServerTime(hour, minute?, second?)
	public object? HandleSetTime(JObject args)
	{
		var hour = args["hour"]?.Value<int?>();
		// A missing hour rejects the call with false and changes nothing.
		if (!hour.HasValue) return false;
		// The hour wraps, including negatives: 25 becomes 1 and -1 becomes 23. Minute and second
		// are clamped instead, so 75 becomes 59.
		state.Hour = (byte)(((hour.Value % 24) + 24) % 24);
		state.Minute = (byte)Math.Clamp(args["minute"]?.Value<int?>() ?? 0, 0, 59);
		state.Second = (byte)Math.Clamp(args["second"]?.Value<int?>() ?? 0, 0, 59);
		// Only time changes raise TimeVersion; weather and traffic broadcasts leave it as it is.
		state.TimeVersion++;
		BroadcastState();
		return true;
	}

	// TS: server.setWeather(weather) — persistent, snap transition
	public object? HandleSetWeather(JObject args) => SetWeather(args["weather"]?.Value<string>(), 0f);

	// TS: server.setWeatherTransition(weather, duration) — `duration` is in milliseconds.
	public object? HandleSetWeatherTransition(JObject args)
	{
		var weather = args["weather"]?.Value<string>();
		float duration = args["duration"]?.Value<float?>() ?? 0f;
		// A negative duration is raised to 0, the same snap transition that setWeather uses.
		return SetWeather(weather, Math.Max(duration, 0f));
	}

	// TS: server.setTrafficLights(locked, state)
	public object? HandleSetTrafficLights(JObject args)
	{
		// Missing fields reset to unlocked and state 0 rather than keeping the old values. The
		// state is clamped to byte range, so 300 becomes 255.
		state.TrafficLocked = args["locked"]?.Value<bool?>() ?? false;
		state.TrafficState = (byte)Math.Clamp(args["state"]?.Value<int?>() ?? 0, 0, 255);
		BroadcastState();
		return true;
	}

	private object? SetWeather(string? weather, float transitionMs)
	{
		// An empty or missing weather name returns false and keeps the old weather and transition.
		if (string.IsNullOrEmpty(weather)) return false;
		state.Weather = weather;
		// The transition length stays in the state, so later time or traffic broadcasts send it
		// again.
		state.TransitionMs = transitionMs;
		BroadcastState();
		return true;
	}

	private void BroadcastState()
	{
		stateSet = true;
		var writer = new NetDataWriter();
		// A single writer is built and reused for every player's send.
		PacketWriter.WriteServer(writer, in state);
		foreach (var player in server.Players) player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
	}

	// Re-apply world state for a (re)connecting client: one snap-transition state send, then
	// the loads and removals verbatim.
	private void OnPlayerReady(PlayerConnection player)
	{
		if (stateSet)
		{
			// The replayed packet carries TransitionMs 0, so a joining player snaps to the current
			// weather instead of fading.
			var snap = state;
			snap.TransitionMs = 0f;
			var writer = new NetDataWriter();
			PacketWriter.WriteServer(writer, in snap);
			player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
		}
		// Each IPL gets its own packet; requested names go first, then removed ones. Within one
		// set, HashSet gives no fixed order.
		foreach (var name in requestedIpls)
		{
			var writer = new NetDataWriter();
			var packet = new IplRequestPacket { IplName = name };
			PacketWriter.WriteServer(writer, in packet);
			player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
		}
		foreach (var name in removedIpls)
		{
			var writer = new NetDataWriter();
			var packet = new IplRemovePacket { IplName = name };
			PacketWriter.WriteServer(writer, in packet);
			player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
		}
	}

	private object? HandleRequestIpl(JObject args)
	{
		string? ipl = args["ipl"]?.Value<string>();
		if (string.IsNullOrEmpty(ipl)) return false;
		// Recording the name before broadcasting lets players who become ready later receive it
		// through OnPlayerReady. A repeated request is broadcast again to everyone.
		requestedIpls.Add(ipl);
		removedIpls.Remove(ipl);
		Logger.Debug("WorldHandlers", $"RequestIpl: {ipl}");
		var writer = new NetDataWriter();
		var packet = new IplRequestPacket { IplName = ipl };
		PacketWriter.WriteServer(writer, in packet);
		foreach (var player in server.Players) player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
		return true;
	}

	private object? HandleRemoveIpl(JObject args)
	{
		string? ipl = args["ipl"]?.Value<string>();
		if (string.IsNullOrEmpty(ipl)) return false;
		// Mirrors HandleRequestIpl, so a later ready player is told to remove this IPL.
		removedIpls.Add(ipl);
		requestedIpls.Remove(ipl);
		Logger.Debug("WorldHandlers", $"RemoveIpl: {ipl}");
		var writer = new NetDataWriter();
		var packet = new IplRemovePacket { IplName = ipl };
		PacketWriter.WriteServer(writer, in packet);
		foreach (var player in server.Players) player.Peer.SendSim(writer, DeliveryMethod.ReliableOrdered);
		return true;
	}
}
