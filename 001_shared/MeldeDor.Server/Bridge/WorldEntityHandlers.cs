/*
 * Serves the worldEntity.* bridge commands for blips, markers, labels and checkpoints. Most values
 * are written to two places: the replicated entity-data store under a "meldedor:"-prefixed key
 * through EntityDataBridge.Set, and the server's WorldEntity through WorldSet and Apply. Kind maps
 * the kind string to the wire enum. An unknown kind makes create, set and setVariable return
 * false. For destroy, an unknown kind means nothing happens, but it still returns true.
 * setVariable stores its key unprefixed and leaves the entity untouched.
 */
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Network;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Bridge;

public static class WorldEntityHandlers
{
	// meldedor.* kind → wire kind.
	public static EntityDataKind? Kind(JObject args) => (string?)args["kind"] switch
	{
		"blip" => EntityDataKind.Blip,
		"marker" => EntityDataKind.Marker,
		"label" => EntityDataKind.Label,
		"checkpoint" => EntityDataKind.Checkpoint,
		_ => null,
	};

	// worldEntity.create — the state JObject carries the full initial state (position, dimension,
	// drawDistance, visible, shownFor/hiddenFor plus the type's own arg fields): every key rides the
	// replicated store, and WorldSet applies the visibility fields.
	public static void Register(GameServer server, NodeBridge bridge)
	{
		bridge.RegisterHandler("worldEntity.create", args => Create(server, bridge, args));
		bridge.RegisterHandler("worldEntity.set", args => Set(server, bridge, args));
		bridge.RegisterHandler("worldEntity.setVariable", args => SetVariable(server, bridge, args));
		bridge.RegisterHandler("worldEntity.destroy", args =>
		{
			// A missing id targets entity 0.
			if (Kind(args) is { } kind) server.WorldDestroy(kind, args["id"]?.Value<uint>() ?? 0);
			return true;
		});
	}

	private static object? Create(GameServer server, NodeBridge bridge, JObject args)
	{
		if (Kind(args) is not { } kind || args["state"] is not JObject state) return false;
		// A missing id becomes 0. Every state key except "id" is then stored under a prefixed
		// name, e.g. drawDistance becomes meldedor:drawDistance.
		uint id = args["id"]?.Value<uint>() ?? 0;
		// data.Set before WorldSet so a fresh create already carries the full state.
		foreach (var (k, v) in state) if (k != "id") EntityDataBridge.Set(server, bridge, kind, id, "meldedor:" + k, v, false);
		server.WorldSet(kind, id, e =>
		{
			// Apply ignores keys it does not know, so the type's own fields only reach the data
			// store.
			foreach (var (k, v) in state) Apply(e, k, v);
		});
		return true;
	}

	private static object? Set(GameServer server, NodeBridge bridge, JObject args)
	{
		// The key must be a non-empty string; a missing or empty key returns false before anything
		// changes.
		if (Kind(args) is not { } kind || (string?)args["key"] is not { Length: > 0 } key) return false;
		uint id = args["id"]?.Value<uint>() ?? 0;
		JToken? value = args["value"];
		// The entity is updated first, then the prefixed data key. The handler replies with
		// whatever EntityDataBridge.Set returns.
		server.WorldSet(kind, id, e => Apply(e, key, value));
		return EntityDataBridge.Set(server, bridge, kind, id, "meldedor:" + key, value, false);
	}

	private static object? SetVariable(GameServer server, NodeBridge bridge, JObject args)
	{
		if (Kind(args) is not { } kind || (string?)args["key"] is not { Length: > 0 } key) return false;
		// Unlike Set, the key is stored exactly as given, with no prefix, and the WorldEntity is
		// not touched.
		return EntityDataBridge.Set(server, bridge, kind, args["id"]?.Value<uint>() ?? 0, key, args["value"], false);
	}

	private static void Apply(WorldEntity e, string key, JToken? value)
	{
		switch (key)
		{
			case "position":
				// JSON y and z swap places in the vector: {x:1,y:2,z:3} becomes Vector3(1, 3, 2).
				// A missing axis is 0, and a non-object value leaves the position unchanged.
				if (value is JObject p) e.Position = new System.Numerics.Vector3(
					p.Value<float?>("x") ?? 0, p.Value<float?>("z") ?? 0, p.Value<float?>("y") ?? 0);
				break;
			// Only a JSON integer is taken; null, a float or any other type resets the dimension
			// to 0.
			case "dimension": e.Dimension = value?.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (int)value : 0; break;
			// An integer or a float is accepted, e.g. 50 or 50.5; anything else sets the range to
			// 0.
			case "drawDistance": e.Range = value?.Type is Newtonsoft.Json.Linq.JTokenType.Float or Newtonsoft.Json.Linq.JTokenType.Integer ? (float)value : 0; break;
			// Only an explicit false hides the entity; a null or non-boolean value leaves it
			// visible.
			case "visible": e.Visible = value == null || value.Type != Newtonsoft.Json.Linq.JTokenType.Boolean || (bool)value; break;
			case "shownFor": Players(e.ShownFor, value); break;
			case "hiddenFor": Players(e.HiddenFor, value); break;
		}
	}

	/// <summary>
	/// Replaces the set with the integer entries of the array. A non-array value just empties it,
	/// and entries that are not integers are skipped.
	/// </summary>
	private static void Players(HashSet<uint> set, JToken? value)
	{
		set.Clear();
		if (value is JArray a) foreach (var t in a) if (t.Type == Newtonsoft.Json.Linq.JTokenType.Integer) set.Add((uint)t);
	}
}
