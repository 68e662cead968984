/*
 * Turns a web join into a connected player and routes what that player sends. HandleJoin checks
 * the protocol, the ban list and capacity, picks a shard in turn and issues a token bound to the
 * caller's address and that shard. OnConnectionRequest redeems the token and parks the join
 * identity in the peer's Tag, and OnPeerConnected replaces it with a PlayerConnection that every
 * later callback looks up. OnNetworkReceive reads one type byte and calls a handler, and a thrown
 * handler only loses that packet. Ready is a gate: FinishReady streams the nearby world, dummies
 * and the player's own data, then sends InitComplete.
 */
using System.Net;
using System.Numerics;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldeDor.Server.Utils;
using MeldeDor.Shared.Net;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Server.Network;

public partial class GameServer
{
    // Without required tokens every connection is accepted; otherwise the request must carry
    // the magic and a join token issued by HandleJoin for this shard and address.
    private void OnConnectionRequest(NetworkShard shard, ConnectionRequest request)
    {
        // With tokens optional the request is accepted with no Tag, so OnPeerConnected finds no
        // JoinIdentity and the player starts with no hardware id, login or lobby id from the
        // handshake.
        if (!tokensRequired) { request.Accept(); return; }

        // Both reads share one try, and each GetString call gets a maximum length. A short or
        // malformed payload leaves magic or token null, and the check below turns that into a
        // forced reject.
        string? magic = null, token = null;
        try { magic = request.Data.GetString(16); token = request.Data.GetString(64); }
        catch (Exception) { /* malformed → rejected below */ }

        // The token must match the remote address and this shard's index. On success the returned
        // identity rides in the peer's Tag until OnPeerConnected swaps it for the
        // PlayerConnection.
        if (magic == "MeldeDor" && Tokens!.TryTake(token, request.RemoteEndPoint.Address, shard.Index, out var identity))
            request.Accept().Tag = identity;
        else
            request.RejectForce();
    }

    /// <summary>
    /// Issues the join token a client presents once on its UDP connection request
    /// together with the port of the shard it was assigned to.
    /// </summary>
    private (int Status, string Body) HandleJoin(string body, IPAddress from)
    {
        // These are declared outside the try so the checks after parsing can use them; loginToken,
        // nonce and sig stay null unless the body supplies strings.
        ushort protocol;
        string? hardwareId, loginToken = null;
        string? nonce = null, sig = null;
        try
        {
            // Any parse or conversion failure in this block is caught below and answered with 400
            // bad_request.
            var join = JObject.Parse(body);
            // A protocol field that is missing or cannot convert to ushort throws here and ends as
            // 400, not as the 426 version reply.
            protocol = (ushort)join["protocol"]!;
            // A missing hardwareId becomes an empty string, and TryNormalise below decides whether
            // that form is acceptable.
            hardwareId = (string?)join["hardwareId"] ?? string.Empty;
            var sentToken = join["lobbyToken"];
            // Only a JSON string counts as a login token; a number, object or null leaves
            // loginToken null, and the join goes on as a guest.
            loginToken = sentToken != null && sentToken.Type == JTokenType.String ? (string?)join["lobbyToken"] : null;

            // The point-of-presence proof: a /join/challenge nonce and its signature.
            if (join["pop"] is JObject pop)
            {
                // The nonce and the signature get the same string-only check as the login token,
                // so a malformed proof becomes null rather than an error.
                var popNonce = pop["nonce"];
                nonce = popNonce != null && popNonce.Type == JTokenType.String ? (string?)pop["nonce"] : null;
                var popSig = pop["sig"];
                sig = popSig != null && popSig.Type == JTokenType.String ? (string?)pop["sig"] : null;
            }
        }
        catch (Exception) { return (400, Refusal("bad_request")); }

        // The 426 reply carries the server's own protocol version, so a client can tell which
        // build it needs.
        if (protocol != Protocol.Version)
            return (426, $"{{\"ok\":false,\"reason\":\"version\",\"protocol\":{Protocol.Version}}}");

        // the connection leg repeats the same normalisation, so the ban list keeps one spelling of an id
        if (!SerialFormat.TryNormalise(hardwareId, out hardwareId))
            return (400, Refusal("bad_request"));

        // The ban check runs on the normalised id, the same spelling BanHardwareId stores and the
        // connection leg produces.
        if (IsHardwareIdBanned(hardwareId))
            return (403, Refusal("banned"));

        // Issued tokens not yet redeemed count as taken seats. With MaxPlayers 32, 30 online and 2
        // pending, a third join gets full. Until EnableInfo replaces info, MaxPlayers is
        // int.MaxValue.
        if (OnlinePlayers + Tokens!.Pending >= info.MaxPlayers)
            return (403, Refusal("full"));

        // Round robin over shards: the atomic increment gives 1, 2, 3 and so on, so with 3 shards
        // joins go to shards 1, 2, 0, 1 and so on.
        int shardIndex = (int)(Interlocked.Increment(ref joinCounter) % shards.Count);
        var shard = shards[shardIndex];
        // Empty login and lobby id mark a guest, and they stay empty unless verification succeeds.
        string login = string.Empty, lobbyId = string.Empty;

        // A login token is verified against the lobby keys; a refused one still joins as a guest.
        if (!string.IsNullOrEmpty(loginToken))
        {
            // A missing nonce or signature is passed on as null, and the verifier's result decides
            // whether the login stands.
            var verdict = VerifyLobbyLogin(loginToken!, nonce, sig);
            if (verdict.Ok)
            {
                // The account fields are filled only on an accepted verdict; a refused one leaves
                // the guest values set above.
                login = verdict.Login;
                lobbyId = verdict.LobbyId;
            }

            // Both outcomes go through the settable LoginLog, and a refusal still falls through to
            // issuing a guest token.
            LoginLog(verdict.Ok
                ? $"login accepted: lobby account {verdict.LobbyId}"
                : $"login refused ({verdict.Code}): joins as a guest");
        }

        // The token carries the address, the shard index and the identity fields that
        // OnPeerConnected later copies onto the player; a null result is answered as busy.
        var token = Tokens!.Issue(from, shardIndex, hardwareId, login, lobbyId);
        if (token == null)
            return (503, Refusal("busy"));

        // The reply names the assigned shard's port, which the client must use with this token.
        // The expiresIn value is a fixed 30 written into the text.
        Logger.Debug(nameof(GameServer), $"Join from {from}: shard {shardIndex} (port {shard.Port})");
        return (200, $"{{\"ok\":true,\"port\":{shard.Port},\"token\":\"{token}\",\"expiresIn\":30}}");
    }

    /// <summary>
    /// What a join body's login token and point-of-presence proof yield: the accepting
    /// lobby's account id, or a reason. No key set means the server never connected to a lobby —
    /// not a failure, just no accounts layer.
    /// </summary>
    private LobbyJoinVerifier.Result VerifyLobbyLogin(string lobbyToken, string? nonce, string? sig)
    {
        // With no keys the result has code no_keys and is not Ok, so HandleJoin logs a refusal and
        // the player joins as a guest.
        var keys = LobbyKeys;
        if (keys == null || keys.Count == 0) return new LobbyJoinVerifier.Result(string.Empty, string.Empty, "no_keys");
        // A fresh verifier per call reads OwnServerId through a lambda, so the id current at
        // verification time is what the proof must name.
        return new LobbyJoinVerifier(keys, Challenges!, () => OwnServerId, null).Verify(lobbyToken, nonce, sig);
    }

    /// <summary>
    /// Answers a challenge request with a nonce bound to the caller's address and this instance's
    /// id, which a later join can include as its pop proof.
    /// </summary>
    private (int Status, string Body) HandleChallenge(IPAddress from)
    {
        string? id = OwnServerId;
        var keys = LobbyKeys;
        // Without lobby keys the challenge answers 404, as if there were no such endpoint.
        if (keys == null || keys.Count == 0) return (404, "{\"error\":\"not found\"}");
        // Keys but no id is a configuration gap: neither LobbyServerId nor PublicAddressId is set,
        // so the reply is 503 no_server_id.
        if (string.IsNullOrEmpty(id)) return (503, Refusal("no_server_id"));

        // A null nonce means Challenges would not issue one, and the reply is busy.
        var nonce = Challenges!.Issue(from);
        if (nonce == null) return (503, Refusal("busy"));
        return (200, JsonConvert.SerializeObject(new { nonce, serverId = id }));
    }

    /// <summary>
    /// The reason is placed into the JSON text as given; every caller in this code passes a fixed
    /// lowercase code.
    /// </summary>
    private static string Refusal(string reason) => "{\"ok\":false,\"reason\":\"" + reason + "\"}";

    /// <summary>
    /// Runs when a peer completes the connection, after OnConnectionRequest accepted it.
    /// </summary>
    private void OnPeerConnected(NetworkShard shard, NetPeer peer)
    {
        lock (lockObject)
        {
            // Player ids come from a counter under lockObject, start at 1 and are not reused
            // within the process. Id 0 is left free, and the vehicle code uses OwnerId 0 for no
            // owner.
            uint id = nextPlayerId++;
            var player = new PlayerConnection(id, peer) { ShardIndex = shard.Index };
            // Each identity field is copied only when non-empty; with no JoinIdentity in the Tag,
            // all three patterns fail and the fields keep their defaults.
            if (peer.Tag is JoinIdentity { Serial.Length: > 0 } identity) player.HardwareId = identity.Serial;
            if (peer.Tag is JoinIdentity { Login.Length: > 0 } login) player.Login = login.Login;
            if (peer.Tag is JoinIdentity { LobbyId.Length: > 0 } source) player.LobbyId = source.LobbyId;
            // From here the Tag holds the PlayerConnection, which OnNetworkReceive and
            // OnPeerDisconnected test for before they act.
            peer.Tag = player;
            playersById[id] = player;
            shard.PlayerCount++;
            Logger.Info(nameof(GameServer), $"Player {id} connected on shard {shard.Index} (port {shard.Port}) from {peer.Address}:{peer.Port}");

            // The voice token is bound to this player id and the peer's address, and it reaches
            // the client inside the Welcome packet.
            player.VoiceToken = voiceServer.IssueToken(id, peer.Address);
            Send(peer, new WelcomePacket { PlayerId = id, VoiceToken = player.VoiceToken });
            // Handlers of OnPlayerConnected run while lockObject is held.
            OnPlayerConnected?.Invoke(player);
        }
    }

    /// <summary>
    /// Tears down everything the player held: queued events, entity data, grid entry, vehicle
    /// ownership, seat, other players' streams and voice state.
    /// </summary>
    private void OnPeerDisconnected(NetworkShard shard, NetPeer peer, DisconnectInfo disconnectInfo)
    {
        lock (lockObject)
        {
            // A peer without a PlayerConnection tag never completed OnPeerConnected, so there is
            // nothing to undo.
            if (peer.Tag is not PlayerConnection player) return;

            Logger.Info(nameof(GameServer), $"Player {player.PlayerId} disconnected from shard {shard.Index} ({player.Peer.Address}:{player.Peer.Port}): {disconnectInfo.Reason}");

            // kicked | timeout | disconnect;
            // KickReason non-null means Kick ran for this player (even with empty text).
            player.ExitType = player.KickReason != null ? "kicked"
                : disconnectInfo.Reason == DisconnectReason.Timeout ? "timeout" : "disconnect";

            // The player is taken out of the deferred-event drain, and the queue and its byte
            // count are emptied so nothing is sent to a gone peer.
            pendingEventPlayers.TryRemove(player.PlayerId, out _);
            Data.Remove(EntityDataKind.Player, player.PlayerId);
            lock (player.PendingEventsLock) { player.PendingEvents?.Clear(); player.PendingEventsBytes = 0; }

            // The grid entry goes first, so the streaming loops below and later passes no longer
            // see this player as a neighbour.
            spatialGrid.RemovePlayer(player.PlayerId);

            // Ownership is cleared directly instead of through SetVehicleOwner, so LastUpdate is
            // not touched, but the same change packet and event still go out.
            foreach (var vehicle in vehiclesById.Values)
            {
                if (vehicle.OwnerId == player.PlayerId)
                {
                    Logger.Debug(nameof(GameServer), $"Releasing vehicle {vehicle.VehicleId} from disconnected player {player.PlayerId}");
                    vehicle.OwnerId = 0;
                    BroadcastVehicleOwnerChange(vehicle.VehicleId, 0);
                }
            }

            // Frees any seat the player held and raises the exit event unless they were only
            // mid-enter.
            VacatePlayerSeat(player);

            // Players that had this one streamed get PlayerLeave instead of a stream-out, so a
            // client can tell a departure from someone moving out of range.
            foreach (var other in playersById.Values)
            {
                if (other.PlayerId != player.PlayerId && other.StreamedPlayers.Remove(player.PlayerId))
                    SendPlayerLeave(other.Peer, player.PlayerId);
            }

            // The player is removed from the map only after the loops above, which skip it by id.
            playersById.Remove(player.PlayerId);
            voiceServer.OnPlayerDisconnected(player.PlayerId);
            voiceRouter.RemovePlayer(player.PlayerId);
            // The shard count feeds OnlinePlayers and the stall check, so it must drop by exactly
            // one per completed connect.
            shard.PlayerCount--;
            OnPlayerDisconnected?.Invoke(player);
        }
    }

    /// <summary>
    /// Dispatches one received datagram to its handler; the first byte is the client packet type.
    /// </summary>
    private void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        // Traffic from a peer without a PlayerConnection tag is ignored.
        if (peer.Tag is not PlayerConnection player) return;

        try
        {
            var packetType = (ClientPacketType)reader.GetByte();
            // The recorder gets the bytes after the type byte: the reader's position has already
            // moved past it.
            Recorder?.Write(player.PlayerId, (byte)packetType, reader.RawData, reader.Position, reader.AvailableBytes);

            // A type with no case is read and then ignored without a log line.
            switch (packetType)
            {
                case ClientPacketType.PlayerState:
                    HandlePlayerState(player, reader);
                    break;
                case ClientPacketType.PlayerReady:
                    HandlePlayerReady(player, reader);
                    break;
                case ClientPacketType.Chat:
                    HandleChat(player, reader);
                    break;
                case ClientPacketType.Command:
                    HandleCommand(player, reader);
                    break;
                case ClientPacketType.HitReport:
                    HandleHitReport(player, reader);
                    break;
                case ClientPacketType.VehicleState:
                    HandleVehicleState(player, reader);
                    break;
                case ClientPacketType.VehicleEnter:
                    HandleVehicleEnter(player, reader);
                    break;
                case ClientPacketType.VehicleExit:
                    HandleVehicleExit(player, reader);
                    break;
                case ClientPacketType.VehicleStartEnter:
                    HandleVehicleStartEnter(player, reader);
                    break;
                case ClientPacketType.VehicleStartExit:
                    HandleVehicleStartExit(player, reader);
                    break;
                case ClientPacketType.VehicleOwnerRequest:
                    HandleVehicleOwnerRequest(player, reader);
                    break;
                case ClientPacketType.VehicleOwnerRelease:
                    HandleVehicleOwnerRelease(player, reader);
                    break;
                case ClientPacketType.ClientEvent:
                    HandleClientEvent(player, reader);
                    break;
                case ClientPacketType.PlayerLook:
                    // Look packets are read here and passed by readonly reference, unlike the
                    // handlers that read the packet themselves.
                    HandlePlayerLook(player, PlayerLookPacket.Deserialize(reader));
                    break;
                case ClientPacketType.VehicleLook:
                    HandleVehicleLook(player, VehicleLookPacket.Deserialize(reader));
                    break;
            }
        }
        catch (Exception ex)
        {
            // A thrown handler is logged at trace level and only that packet is lost; the
            // connection stays open.
            Logger.Trace(nameof(GameServer), $" Error processing packet from {player.PlayerId}: {ex.Message}");
        }
    }

    // Health and armour reported by a client must be finite and inside a ceiling no game mode reaches;
    // anything else comes from a buggy or hostile client.
    private static bool IsHealthValue(float v) => float.IsFinite(v) && v >= 0f && v <= 100000f;

    // === Packet handlers ===
    private void HandlePlayerState(PlayerConnection player, NetPacketReader reader)
    {
        // Applies one state report: movement fields, guarded health, weapon and, on a cell change,
        // streaming.
        var state = PlayerStatePacket.Deserialize(reader);
        var position = state.Position;

        // These previous values are the baseline ShouldSendPlayerState compares with, so they must
        // be copied before UpdateFromPacket overwrites the current ones.
        player.PreviousPosition = player.Position;
        player.PreviousFlags = player.Flags;
        player.PreviousStateId = player.StateId;
        player.PreviousHandEquipment = player.HandEquipment;
        player.PreviousCustomAnimationId = player.CustomAnimationId;
        player.PreviousInputMagnitude = player.InputMagnitude;
        player.PreviousInputVertical = player.InputVertical;
        player.PreviousInputHorizontal = player.InputHorizontal;

        player.UpdateFromPacket(
            state.Position, state.Rotation,
            state.InputMagnitude, state.InputVertical, state.InputHorizontal,
            state.Flags, state.StateId, state.HandEquipment, state.CustomAnimationId,
            state.SentAtMs);
        // Once set, a later ready packet skips the hold in HandlePlayerReady.
        player.HasReportedState = true;

        // Client health is taken only after the client has acknowledged the latest server-set
        // value. After UpdatePlayerHealth raises HealthSetSeq to 4, a report with ack 3 is
        // ignored, so a stale client value cannot undo a server change.
        if (state.HasHealth && state.HealthAck >= player.HealthSetSeq && IsHealthValue(state.Health) && IsHealthValue(state.Armour))
        {
            player.Health = state.Health;
            player.Armour = state.Armour;
            // The maximum is stored only when positive and in range, and MaxHealthKnown then lets
            // RestorePlayerHealth send an exact value.
            if (state.MaxHealth > 0 && IsHealthValue(state.MaxHealth)) { player.MaxHealth = state.MaxHealth; player.MaxHealthKnown = true; }
        }

        // Shots, aim and weapon are copied as reported, and the weapon hash keeps its previous
        // value so the broadcast filter can see a change.
        player.Shots = state.Shots;
        player.Aim = state.Aim;
        player.PreviousWeaponHash = player.WeaponHash;
        player.WeaponHash = state.WeaponHash;

        // A change to or from hash 0 raises no event; only a switch between two nonzero weapons
        // does.
        if (player.PreviousWeaponHash != 0 && player.WeaponHash != 0 && player.PreviousWeaponHash != player.WeaponHash)
        {
            OnPlayerWeaponChange?.Invoke(player, player.PreviousWeaponHash, player.WeaponHash);
        }

        // Spatial index: only call for players position (grid no-ops when integer cell is unchanged).
        if (spatialGrid.UpdatePlayerPosition(player.PlayerId, position))
        {
            // Movement crossed a spatial cell boundary — update streaming state for this player
            // and for nearby players (their neighbour candidate sets changed).
            var now = DateTime.UtcNow;
            // The state fields above are written without the lock; only the streaming
            // recomputation runs under lockObject.
            lock (lockObject)
            {
                // This player's own sets for all four entity kinds are refreshed, and the ped pass
                // also refreshes world entities.
                UpdatePlayerStreaming(player, now);
                UpdateVehicleStreaming(player, now);
        UpdateObjectStreaming(player, now);
        UpdatePedStreaming(player, now);
                // Neighbours are refreshed too, because this player entering or leaving their
                // cells changes what they should stream.
                foreach (var neighbourId in spatialGrid.GetNearbyPlayers(position, player.PlayerId))
                {
                    if (playersById.TryGetValue(neighbourId, out var neighbour))
                        UpdatePlayerStreaming(neighbour, now);
                }
            }
        }

        // A held ready is released by the first state report.
        if (player.ReadyHeldSinceMs >= 0) FinishReady(player);
    }

    /// <summary>
    /// Accepts a client's own look at most once per LookIntervalMs and only after ready.
    /// </summary>
    private void HandlePlayerLook(PlayerConnection player, in PlayerLookPacket p)
    {
        long now = Environment.TickCount64;
        // LookAtMs equal to long.MinValue means never set. With a look accepted at tick 1000, one
        // at 1300 is dropped and one at 1500 passes.
        if (!player.IsReady || !Look.IsValid(p.C0, p.C1, p.C2) ||
            (player.LookAtMs != long.MinValue && now - player.LookAtMs < LookIntervalMs)) return;
        // The time is stamped before SetPlayerLook runs, so a write the data store refuses still
        // uses up the interval.
        player.LookAtMs = now;
        SetPlayerLook(player, Look.ToJson(p.C0, p.C1, p.C2));
    }

    private void HandleVehicleLook(PlayerConnection player, in VehicleLookPacket p)
    {
        long now = Environment.TickCount64;
        // A client may set a vehicle's look only while that vehicle has none, only for a vehicle
        // it streams, and with valid cells, under the same rate limit.
        var vehicle = GetVehicle(p.VehicleId);
        if (!player.IsReady || vehicle == null || vehicle.Look != null || !player.StreamedVehicles.Contains(p.VehicleId) ||
            p.Cells == null || !VehicleLook.IsValid(p.Cells) ||
            (player.VehicleLookAtMs != long.MinValue && now - player.VehicleLookAtMs < LookIntervalMs)) return;
        player.VehicleLookAtMs = now;
        SetVehicleLook(vehicle, VehicleLook.ToJson(p.Cells));
    }

    /// <summary>Replaces a vehicle's look through the entity data channel — the whole look is
    /// one key, so a refused write keeps the previous look.</summary>
    public bool SetVehicleLook(VehicleConnection vehicle, string? json)
    {
        // An identical string returns true with no write and no event.
        if (json == vehicle.Look) return true;                              // unchanged
        // A non-null result from Data.Set means the write was refused; the previous look and Look
        // field then stay as they were.
        if (Data.Set(EntityDataKind.Vehicle, vehicle.VehicleId, "meldedor:vlook", json, Environment.TickCount64,
                false) != null)
            return false;
        // The cached Look and the event follow only an accepted write, so they always match what
        // the data channel holds.
        vehicle.Look = json;
        OnVehicleLook?.Invoke(vehicle, json);
        return true;
    }

    /// <summary>Replaces a player's look — the whole look is one key,
    /// and a refused write keeps the previous look.</summary>
    public bool SetPlayerLook(PlayerConnection player, string? json)
    {
        // Same flow as SetVehicleLook, under the player look key.
        if (json == player.Look) return true;
        if (Data.Set(EntityDataKind.Player, player.PlayerId, "meldedor:look", json, Environment.TickCount64,
                false) != null)
            return false;
        player.Look = json;
        OnPlayerLook?.Invoke(player, json);
        return true;
    }

    /// <summary>
    /// Handles the client's ready signal: identity fill-in, ban check, then an optional hold before
    /// the initial stream.
    /// </summary>
    private void HandlePlayerReady(PlayerConnection player, NetPacketReader reader)
    {
        // A resent ready after the stream went out does nothing.
        if (player.IsReady) return;                                        // already streamed

        try
        {
            // A read failure is only logged, and the player goes on with the handshake's hardware
            // id and the existing language.
            var readyPacket = PlayerReadyPacket.Deserialize(reader);
            // the packet's id only fills in when the handshake carried none
            if (SerialFormat.TryNormalise(readyPacket.HardwareId, out var onReady) && onReady.Length > 0 && string.IsNullOrEmpty(player.HardwareId))
                player.HardwareId = onReady;
            // A null language from the packet becomes "en".
            player.Language = readyPacket.Language ?? "en";
        }
        catch (Exception ex)
        {
            Logger.Trace(nameof(GameServer), $"Failed to read hardwareId from PlayerReady for {player.PlayerId}: {ex.Message}");
        }

        // The ban check covers an id from either the handshake or this packet, and the disconnect
        // is queued so the banned notice can reach the client.
        if (IsHardwareIdBanned(player.HardwareId))
        {
            Logger.Info(nameof(GameServer), $"Player {player.PlayerId} refused: hardware id is banned");
            DisconnectWithReason(player, "banned");
            return;
        }

        // A ready repeated while held is ignored; FinishReady or FlushHeldReady releases the hold.
        if (player.ReadyHeldSinceMs >= 0)
            return;

        // The hold applies only before any state report and only when ReadyWaitMs is positive.
        // Held at tick 10000 with 800 ms, the player is released by the first state report or by
        // the first FlushHeldReady at or after 10800.
        if (!player.HasReportedState && ReadyWaitMs > 0)
        {
            player.ReadyHeldSinceMs = Environment.TickCount64;
            // heldReady is shared with FlushHeldReady on the Update path, so it changes only under
            // lockObject.
            lock (lockObject) heldReady.Add(player);
            return;
        }

        // A player who already reported state, or a zero ReadyWaitMs, goes straight to the initial
        // stream.
        FinishReady(player);
    }

    /// <summary>Streams the initial world and marks the player ready once their hold elapses.</summary>
    private void FlushHeldReady()
    {
        // Called at the start of each Update: due players are gathered under the lock into an
        // array, then finished one by one.
        PlayerConnection[]? due = null;
        lock (lockObject)
        {
            if (heldReady.Count == 0) return;
            long now = Environment.TickCount64;
            // A player is due once ReadyWaitMs has passed since the hold began.
            due = heldReady.Where(p => now - p.ReadyHeldSinceMs >= ReadyWaitMs).ToArray();
        }
        foreach (var player in due!) FinishReady(player);
    }

    /// <summary>
    /// Idempotent: it clears the hold first and returns if the player is already ready or no longer
    /// connected.
    /// </summary>
    private void FinishReady(PlayerConnection player)
    {
        lock (lockObject)
        {
            // The hold is cleared whichever path got here, so FlushHeldReady never picks this
            // player again.
            heldReady.Remove(player);
            player.ReadyHeldSinceMs = -1;
            // A hold can expire while the player drops (FlushHeldReady streams them).
            if (player.IsReady || !playersById.ContainsKey(player.PlayerId)) return;
        }
        // IsReady must be true before the Update*Streaming calls below, which return early for
        // players who are not ready.
        player.IsReady = true;

        Logger.Info(nameof(GameServer), $"Player {player.PlayerId} is ready, sending initial stream...");

        var now = DateTime.UtcNow;
        lock (lockObject)
        {
            // The first streaming pass for this player, then a pass for each neighbour so they can
            // stream the newcomer in.
            UpdatePlayerStreaming(player, now);
            UpdateVehicleStreaming(player, now);
            UpdateObjectStreaming(player, now);
            UpdatePedStreaming(player, now);
            foreach (var nearby in spatialGrid.GetNearbyPlayers(player.Position, player.PlayerId))
            {
                if (playersById.TryGetValue(nearby, out var np)) UpdatePlayerStreaming(np, now);
            }
        }

        // Dummies created before the player was ready reach them only here, since DummyCreate
        // sends only to ready players.
        lock (lockObject)
            foreach (var (id, dummyType) in dummies) SendDummy(player.Peer, id, dummyType);

        // The player's public data goes first and their own-only data second, both before
        // InitComplete, so the client holds its variables when it finishes loading.
        SendEntityData(player.Peer, EntityDataKind.Player, player.PlayerId);         // before init-complete
        SendEntityData(player.Peer, EntityDataKind.Player, player.PlayerId, own: true);
        SendInitComplete(player.Peer);

        // Handlers of OnPlayerReady run after InitComplete has been sent, outside the lock.
        OnPlayerReady?.Invoke(player);
    }

    /// <summary>
    /// Sends any entity data changes still pending before an event goes out, so a client
    /// sees the data a resource set before the event that follows it.
    /// </summary>
    private void FlushEntityDataBeforeEvent()
    {
        // Called before each event send, so data a resource set just before raising the event
        // reaches the client first on the same reliable channel.
        if (Data.HasPending) FlushEntityData();
    }

    /// <summary>
    /// Sends each pending data batch to the players that hold the entity it belongs to.
    /// </summary>
    private void FlushEntityData()
    {
        // Drain returns the pending batches; with none, nothing is locked or sent.
        var batches = Data.Drain();
        if (batches.Count == 0) return;

        lock (lockObject)
        {
            foreach ((EntityDataKind kind, uint id, bool own, string changes) in batches)
            {
                var packet = new EntityDataPacket { Kind = kind, Id = id, Own = own, Changes = changes };
                foreach (var p in playersById.Values)
                {
                    // An own batch goes only to the player whose id it carries, whatever the kind.
                    // Otherwise the target is whoever streams the entity, every player for an
                    // existing dummy, or the player itself for player data.
                    bool targets = own
                        ? p.PlayerId == id
                        : kind switch
                        {
                            EntityDataKind.Player => p.PlayerId == id || p.StreamedPlayers.Contains(id),
                            EntityDataKind.Vehicle => p.StreamedVehicles.Contains(id),
                            EntityDataKind.Ped => p.StreamedPeds.Contains(id),
                            EntityDataKind.Object => p.StreamedObjects.Contains(id),
                            EntityDataKind.Dummy => dummies.ContainsKey(id),
                            _ => p.StreamedWorld.Contains((kind, id)),
                        };
                    // Players who are not ready are skipped; their stream-in later sends a full
                    // snapshot through SendEntityData.
                    if (targets && p.IsReady) Send(p.Peer, packet);
                }
            }
        }
    }

    // === Entity data ===
    /// <summary>Sends an entity's current variables to one peer in its own batch — the
    /// catch-up a stream-in performs.</summary>
    private void SendEntityData(NetPeer peer, EntityDataKind kind, uint id, bool own = false)
    {
        // A null snapshot means the entity has no variables, so nothing is sent.
        var changes = Data.Snapshot(kind, id, own);
        if (changes == null) return;
        Send(peer, new EntityDataPacket { Kind = kind, Id = id, Own = own, Changes = changes });
    }

    private void SendInitComplete(NetPeer peer)
    {
        Send(peer, new InitCompletePacket());
        Logger.Info(nameof(GameServer), "Sent InitComplete");
    }

    // === Handlers for callbacks ===
    private void HandleChat(PlayerConnection player, NetPacketReader reader)
    {
        // Chat text is written to the console and passed to handlers as received; broadcasting it
        // is left to the listener.
        var p = ChatPacket.Deserialize(reader);
        Console.WriteLine($"[Chat] Player {player.PlayerId}: {p.Message}");
        OnPlayerChat?.Invoke(player, p.Message);
    }

    private void HandleCommand(PlayerConnection player, NetPacketReader reader)
    {
        // The command text is logged and passed on as is; parsing belongs to the listener.
        var p = CommandPacket.Deserialize(reader);
        Logger.Info(nameof(GameServer), $"[Command] Player {player.PlayerId}: {p.Command}");
        OnPlayerCommand?.Invoke(player, p.Command);
    }

    /// <summary>
    /// Splits hit reports into the observed-damage path and the target-checked hit path.
    /// </summary>
    private void HandleHitReport(PlayerConnection player, NetPacketReader reader)
    {
        var hit = HitReportPacket.Deserialize(reader);

        // A nonzero Observed flag sends the report to HandleGameDamage with its own bounds and
        // dedupe.
        if (hit.Observed != 0) { HandleGameDamage(player, hit); return; }

        // Legacy hit path: damage is bounded, and the target must be known, streamed and visible.
        if (hit.Damage <= 0 || hit.Damage > 200f || float.IsNaN(hit.Damage))
        {
            // Damage must be above 0 and at most 200. NaN fails every comparison, so it needs its
            // own test, and infinity fails the upper bound.
            Console.WriteLine($"[Hit] Player {player.PlayerId} sent invalid damage {hit.Damage} — dropped");
            return;
        }

        // Target kind 1 is a ped; every other kind is treated as a player id below.
        if (hit.TargetKind == 1)                                                     // ped
        {
            lock (lockObject)
            {
                // The ped must exist, be streamed to the reporter and share a visible dimension,
                // so a client cannot hit something it was never shown.
                if (!pedsById.TryGetValue(hit.TargetId, out var ped) || !player.StreamedPeds.Contains(hit.TargetId) ||
                    !CanSeeDimension(player.Dimension, ped.Dimension))
                {
                    Console.WriteLine($"[Hit] Player {player.PlayerId} hit unknown/unstreamed ped {hit.TargetId} — dropped");
                    return;
                }
            }
            // Last-hit details are stored on the attacker before the events, so handlers can read
            // them.
            player.LastHitWeapon = hit.Weapon;
            player.LastHitBone = hit.Bone;
            player.LastHitPoint = hit.Point;
            player.LastHitBodyPart = hit.BodyPart;
            OnPedHit?.Invoke(player, hit.TargetId, hit.Damage);
            // The ped hit is also raised as a GameDamage with the reporter as a kind 1 attacker
            // and observed set to false.
            OnGameDamage?.Invoke(new GameDamage(player.PlayerId, false, hit.TargetId, 1, player.PlayerId, 1, hit.Weapon, hit.Damage, hit.Bone, hit.BodyPart, DamageRules.CleanPoint(hit.Point)));
            return;
        }

        lock (lockObject)
        {
            // A player target must exist and be streamed to the reporter.
            if (!playersById.TryGetValue(hit.TargetId, out var target) || !player.StreamedPlayers.Contains(hit.TargetId))
            {
                Console.WriteLine($"[Hit] Player {player.PlayerId} hit unknown/unstreamed target {hit.TargetId} — dropped");
                return;
            }
            // A dimension mismatch drops the hit without a log line, unlike the unknown-target
            // case.
            if (!CanSeeDimension(player.Dimension, target.Dimension)) return;
        }

        Console.WriteLine($"[Hit] Player {player.PlayerId} hit {hit.TargetId} (part {hit.BodyPart}) for {hit.Damage} damage");

        // A player hit raises only OnPlayerHit; no GameDamage is raised on this path.
        player.LastHitWeapon = hit.Weapon;
        player.LastHitBone = hit.Bone;
        player.LastHitPoint = hit.Point;
        player.LastHitBodyPart = hit.BodyPart;
        OnPlayerHit?.Invoke(player, hit.TargetId, hit.BodyPart, hit.Damage);
    }

    private void HandleGameDamage(PlayerConnection player, HitReportPacket packet)
    {
        // Damage from 0 up to 1000 is allowed; zero passes because a zero report still carries a
        // cause.
        if (packet.Damage > 1000f || float.IsNaN(packet.Damage) || packet.Damage < 0) return;            // 0 is a pure callback type

        // Target kind 0 means the damage was taken by the reporting player, so the target id is
        // theirs and the packet's id is ignored.
        bool observedTarget = packet.TargetKind == 0;                                    // the reporting player
        uint targetId = observedTarget ? player.PlayerId : packet.TargetId;
        byte attackerKind = packet.AttackerKind;
        uint attackerId = packet.AttackerId;

        GameDamage damage;
        lock (lockObject)
        {
            if (!observedTarget)
            {
                // Any other target must be a ped of kind 1 that the reporter streams in a visible
                // dimension; anything else drops the report.
                if (packet.TargetKind != 1 || !pedsById.TryGetValue(targetId, out var ped) ||
                    !player.StreamedPeds.Contains(targetId) || !CanSeeDimension(player.Dimension, ped.Dimension)) return;
            }

            // attacker kinds: 1 player, 2 ped, 3 vehicle
            bool attackerValid = attackerKind switch
            {
                1 => attackerId == player.PlayerId || (player.StreamedPlayers.Contains(attackerId) && playersById.TryGetValue(attackerId, out var attacker) && CanSeeDimension(player.Dimension, attacker.Dimension)),
                2 => player.StreamedPeds.Contains(attackerId) && pedsById.TryGetValue(attackerId, out var attackerPed) && CanSeeDimension(player.Dimension, attackerPed.Dimension),
                3 => player.StreamedVehicles.Contains(attackerId) && vehiclesById.TryGetValue(attackerId, out var vehicle) && CanSeeDimension(player.Dimension, vehicle.Dimension),
                _ => false,
            };
            // An attacker that cannot be checked is blanked to kind 0, id 0 instead of dropping
            // the damage. A kind 1 attacker 7 that the reporter does not stream is reported as
            // 0/0.
            if (!attackerValid) { attackerKind = 0; attackerId = 0; }

            // Cause and point go through DamageRules before the record is built.
            damage = new GameDamage(player.PlayerId, observedTarget, targetId, attackerKind, attackerId,
                DamageRules.CleanCause(packet.Cause), packet.Weapon, packet.Damage, packet.Bone, packet.BodyPart,
                DamageRules.CleanPoint(packet.Point));
            // The dedupe check runs under the lock with the current tick, and an accepted repeat
            // of the same damage is dropped here.
            if (!damageDedupe.Accept(in damage, Environment.TickCount64)) return;
        }

        // The event is raised after the lock is released.
        OnGameDamage?.Invoke(damage);
    }

    private void HandleClientEvent(PlayerConnection player, NetPacketReader reader)
    {
        var evt = ClientEventPacket.Deserialize(reader);
        // The event name and raw JSON go to the console and then to handlers unparsed.
        Console.WriteLine($"[ClientEvent] Player {player.PlayerId}: {evt.EventName} -> {evt.JsonData}");
        OnClientEvent?.Invoke(player, evt.EventName, evt.JsonData);
    }
}
