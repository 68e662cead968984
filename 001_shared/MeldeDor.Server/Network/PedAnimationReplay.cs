using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Utils;

namespace MeldeDor.Server.Network;

/// <summary>
/// Replays a ped's stored animation set as client Animation/Play events.
/// Each event is wrapped in a JSON game-object envelope: the inner event body
/// is serialized compact and sent as a single part.
/// </summary>
public static class PedAnimationReplay
{
    /// <summary>
    /// The ped variable holding the animation set ({animName=weight} map).
    /// </summary>
    private const string AnimationStateVariable = "animationState";

    private const string EnvelopeEventName = "Global/GameObjectAvro";
    private const string AnimationsGameObjectId = "Animations";

    /// <summary>
    /// One envelope event per anim key with a non-empty name. The weight values
    /// are ignored. Empty or absent state → no events.
    /// </summary>
    public static IReadOnlyList<(string eventName, string eventBodyJson)> BuildReplayEvents(PedConnection ped)
    {
        // Only a JObject counts as a set. Any other stored type yields no events, the same as a
        // missing or empty variable.
        if (ped.GetVariable(AnimationStateVariable) is not JObject animationState || !animationState.HasValues)
            return System.Array.Empty<(string, string)>();

        var events = new List<(string, string)>();
        // Events follow the property order of the stored JObject.
        foreach (var prop in animationState.Properties())
        {
            string animName = prop.Name;
            if (string.IsNullOrEmpty(animName))
                continue;
            events.Add((EnvelopeEventName, BuildEnvelopeJson(ped.PedId, animName)));
        }
        return events;
    }

    private static string BuildEnvelopeJson(uint pedId, string animName)
    {
        var play = new JObject
        {
            ["entityId"] = pedId,
            ["entityType"] = "ped",
            ["animName"] = animName,
        };
        var envelope = new JObject
        {
            ["eventName"] = "Animation/Play",
            ["event"] = play.ToString(Formatting.None),
            ["gameObjectId"] = AnimationsGameObjectId,
            ["encoder"] = "JSON",
            ["messageId"] = 0,
            ["part"] = 0,
            ["partCount"] = 1,
        };
        return envelope.ToString(Formatting.None);
    }
}
