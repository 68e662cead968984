namespace MeldeDor.Server.Voice;

/// <summary>
///     Decides which listeners a speaker's frame may reach: per-listener mutes and the
///     channels players share.
/// </summary>
public sealed class VoiceRouter
{
    private readonly object gate = new();

    // listener -> who it has muted. Muting is per-listener: the listener opts out.
    private readonly Dictionary<uint, HashSet<uint>> mutedByListener = [];

    // channel id -> members.
    private readonly Dictionary<string, HashSet<uint>> channelMembers = [];

    // player -> the channels they joined; removed together with the player.
    private readonly Dictionary<uint, HashSet<string>> playerChannels = [];

    public void AddMute(uint listener, uint speaker)
    {
        // Id 0 is never recorded here, so a call with it is ignored.
        if (listener == 0 || speaker == 0)
            return;

        lock (gate)
        {
            if (!mutedByListener.TryGetValue(listener, out var muted))
            {
                muted = [];
                mutedByListener[listener] = muted;
            }

            muted.Add(speaker);
        }
    }

    public void RemoveMute(uint listener, uint speaker)
    {
        lock (gate)
        {
            if (mutedByListener.TryGetValue(listener, out var muted))
            {
                muted.Remove(speaker);
                // An emptied set is dropped, so the map only holds listeners with at least one
                // mute.
                if (muted.Count == 0)
                    mutedByListener.Remove(listener);
            }
        }
    }

    public bool HasMuted(uint listener, uint speaker)
    {
        lock (gate)
        {
            return mutedByListener.TryGetValue(listener, out var muted) && muted.Contains(speaker);
        }
    }

    public void JoinChannel(uint player, string channelId)
    {
        // A player of 0 or a null or empty channel id is ignored. Joining twice changes nothing,
        // because both sides are sets.
        if (player == 0 || string.IsNullOrEmpty(channelId))
            return;

        lock (gate)
        {
            if (!channelMembers.TryGetValue(channelId, out var members))
            {
                members = [];
                channelMembers[channelId] = members;
            }

            members.Add(player);

            if (!playerChannels.TryGetValue(player, out var joined))
            {
                joined = [];
                playerChannels[player] = joined;
            }

            // channelMembers and playerChannels mirror each other. A player is in a channel's
            // members exactly when that channel is in the player's joined set.
            joined.Add(channelId);
        }
    }

    public void LeaveChannel(uint player, string channelId)
    {
        lock (gate)
        {
            // Leaving a channel that was not joined changes nothing.
            RemoveFromChannelNoLock(player, channelId);
        }
    }

    /// <summary>
    ///     Adds the players sharing a channel with the speaker to a listener set. Called once
    ///     per speaker with that speaker's own set, so the cost does not scale with the
    ///     number of listeners.
    /// </summary>
    public void AddChannelListeners(uint speaker, HashSet<uint> listeners)
    {
        lock (gate)
        {
            if (!playerChannels.TryGetValue(speaker, out var joined))
                return;

            // A member sharing several channels with the speaker is added once, since listeners is
            // a set. The set is not cleared here. What the caller passed in stays.
            foreach (var channelId in joined)
            {
                if (!channelMembers.TryGetValue(channelId, out var members))
                    continue;

                foreach (var member in members)
                {
                    if (member != speaker)
                        listeners.Add(member);
                }
            }
        }
    }

    public void RemovePlayer(uint playerId)
    {
        lock (gate)
        {
            mutedByListener.Remove(playerId);

            // Drop anyone else's mute of this player too, or their set grows for as long
            // as they live.
            foreach (var muted in mutedByListener.Values)
                muted.Remove(playerId);

            if (playerChannels.TryGetValue(playerId, out var joined))
            {
                // A copy is iterated because RemoveFromChannelNoLock removes from joined.
                // Enumerating the live set while changing it would throw.
                foreach (var channelId in new List<string>(joined))
                    RemoveFromChannelNoLock(playerId, channelId);
            }
        }
    }

    /// <summary>
    /// The caller must hold gate. An emptied channel or player entry is removed so neither map
    /// keeps empty sets.
    /// </summary>
    private void RemoveFromChannelNoLock(uint player, string channelId)
    {
        if (channelMembers.TryGetValue(channelId, out var members))
        {
            members.Remove(player);
            if (members.Count == 0)
                channelMembers.Remove(channelId);
        }

        if (playerChannels.TryGetValue(player, out var joined))
        {
            joined.Remove(channelId);
            if (joined.Count == 0)
                playerChannels.Remove(player);
        }
    }
}
