using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using MeldeDor.Client.Executor;
using MeldeDor.Client.Launcher;
using MeldeDor.Client.Net;
using MeldeDor.Client.Scripts;
using MeldeDor.Client.Sync;
using MeldeDor.Shared.Packets;

namespace MeldeDor.Client;

/// <summary>
/// The client core, as a class: everything the standalone exe carries, built so the
/// launcher can run it on a thread inside its own process.
/// </summary>
/// <remarks>
/// <see cref="Step"/> may be called from any thread as long as nothing else steps the same core at once.
/// </remarks>
internal sealed partial class Core : IDisposable
{
    static readonly HttpClient ResourceHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    const int AttachEveryMs = 1000;
    const int StatusEveryMs = 5000;
    const int HelloEveryMs = 1000;
    const int StallMs = 2000;
    const int ExecutorSilentMs = 15000;

    readonly CoreOptions _o;
    readonly ServerLink _server = new("core");
    readonly Backoff _backoff = new();
    readonly ExecutorLink _executor;
    readonly ModelKeys _models = new();
    readonly RemotePlayers _remotes;
    readonly PlaybackBuffer _buffer;
    readonly ServerPeds _peds;
    readonly ServerObjects _objects;
    readonly RemoteVehicles _vehicles;
    readonly VehicleLooks _vlooks;
    readonly VehicleState _vstate;
    uint _modelsPid;
    readonly HitBuffer _hits = new();
    readonly GxSend _sendToExecutor;
    readonly WorldReset _worldReset = new();
    readonly Looks _looks;

    // Set from any thread by RequestLeave; the run loop leaves once it is set.
    string? _leaveReason;
    const int WorldResetMinMinor = 20; // the executor minor that supports the world reset
    const ulong AttachResetHoldMs = 1000;
    bool _welcomedNow; // every welcome resets: a re-welcome is still a new session.

    // The executor pid and epoch the attach-time world reset last ran for.
    (uint Pid, ulong Epoch)? _resetKey;

    bool _attachResetPending;
    ulong _attachResetSince;
    bool _stageAttached, _stageResources, _stageJoined;

    // The last position from the server, applied once the executor is attached.
    TeleportPacket? _teleport;

    // The last health and armour from the server, written until the game's sample confirms them (<see cref="ApplyHealth"/>).
    float? _health, _serverArmour;
    float _maxSeen;
    bool _healthFull; // the server's word for what "full" is on this server
    const int HealthMaxMinor = 23, TrailerSirenMinor = 24;
    const int HealthRetryMs = 500, HealthMaxTries = 8;
    int _healthTries;
    ulong _healthSentAt;

    // Remote events that arrived before the server welcomed us.
    const int RemoteBeforeWelcomeMax = 256;
    readonly Queue<ClientEventPacket> _remoteBeforeWelcome = new();

    readonly LocalPlayer _local;
    readonly LocalVehicle _localVehicle;
    readonly LocalSeat _seat;

    // Entity sync data, by kind, id and whether it is the entity's own.
    readonly Dictionary<(EntityDataKind Kind, uint Id, bool Own), Dictionary<string, JsonNode?>> _data = new();

    // Every entity the server placed, with its position, so a script that starts later
    // gets them too; dummies as well.
    readonly Dictionary<(EntityDataKind Kind, uint Id), GxVec3> _worldSeen = new();
    readonly Dictionary<uint, int> _dummies = new();

    // The last refusal to attach, logged once.
    string _lastWhy = string.Empty;
    ulong _lockWaitSince;
    readonly ulong _startMs;

    readonly NativeCalls _natives = new();
    readonly ChatKeyPoll _chatKeys = new(null);
    readonly SystemState _system = new(null, null, null);
    Bot? _bot;
    ulong _lastAttachTry, _lastStatus, _lastBeat, _helloSentAt, _lastEventsTry;
    bool _helloAcked, _executorLive, _serverWanted;
    GxWorld _world;
    bool _haveWorld;

    // Whether the game's load-in is over: the server's player-ready moves wait for it.
    bool _loadinOver;
    uint _loadinSeen = uint.MaxValue;
    long _statesIn, _statesOut;
    int _hellos;
    ScriptRuntime? _scripts;
    ScriptStorage? _storage;
    bool _scriptsReady; // the scripts' side answered to ready and is listening
    uint _announcedPlayer; // the player id last sent to the scripts
    WorldStatePacket? _worldState;
    bool _scriptsStarted;
    int _runtimeRestarts; // the count last seen, a change means the runtime came back up

    // The world frame the runtime was handed last.
    ulong _lastTickFrame;
    long _remoteCalls;

    readonly Browsers _browsers;
    bool _freezeWanted, _freezeApplied;
    bool _chatTyping; // the chat line is open
    readonly ShownJournal? _shown;
    Task<ResourceSync.Result>? _resourcesTask;
    ulong _resourcesNextTry;
    bool _resourcesDone, _resourcesRefused;
    ulong _resourcesProgressAt;
    int? _resourcesStageTotal; // set when the server's total is known
    const ulong ResourcesStageEveryMs = 250;

    // The last transfer progress, for the launcher's splash. Written by the downloading
    // thread, read by this one: a count and a total, -1 while there was nothing to say.
    long _resourcesProgress = -1, _resourcesProgressSent = -1;

    // The bound after which the core exits even if the leave has not finished.
    const int LeaveWatchdogMs = 9500;
    public Core(CoreOptions options)
    {
        _o = options;
        _executor = new ExecutorLink(options.SharedMemory)
        {
            Guard = pid => GameLock.Check(options.GameOwner, pid, options.GameLockDir),
        };
        _remotes = new RemotePlayers(_executor);
        _buffer = new PlaybackBuffer(options.BufferFixed ? options.BufferMs : null);
        _remotes.Delivered += _buffer.Delivered;
        _remotes.Shown += (id, slot) => _scripts?.Send(new { t = "shown", kind = "player", id, shown = true, slot });
        _remotes.Hidden += id => _scripts?.Send(new { t = "shown", kind = "player", id, shown = false, slot = -1 });
        _shown = ShownJournal.FromEnvironment(options.BufferMs, text => CoreLog.Write("net", text), options.GameLockDir);

        if (_shown is not null)
        {
            _remotes.Sampled += (id, sample) => _shown.Sample(id, sample.T, sample.Position);
        }

        _peds = new ServerPeds(_executor, _models);
        _objects = new ServerObjects(_models);

        _objects.Log += Log;
        _vehicles = new RemoteVehicles(_executor, _models);

        // A remote player in a vehicle is only placed once that vehicle is shown.
        _remotes.VehicleShown = id => _vehicles.TryGetSlot(id, out _);
        _vlooks = new VehicleLooks(_vehicles, (type, payload, callId) => _executor.Send(type, payload, callId),
            () => _executorLive && _executor.Attached)
        {
            Report = (id, b) => _server.Send(new VehicleLookPacket { VehicleId = id, Cells = b.Cells }),
        };

        _vstate = new VehicleState(_vehicles, (type, payload, callId) => _executor.Send(type, payload, callId),
            () => _executorLive && _executor.Attached);
        _vehicles.Shown += (id, local) => _vlooks.OnShown(id, local);

        _sendToExecutor = (type, payload, callId) => _executor.Send(type, payload, callId);

        _looks = new Looks(Log);

        _startMs = ExecutorLink.NowMs();
        _local = new LocalPlayer(_startMs);

        _localVehicle = new LocalVehicle(_startMs, _vehicles, _executor)
        {
            SendState = p => _server.Send(p),
            ReportsTrailerSiren = () => _executor.ExecutorMinor >= TrailerSirenMinor,
            SendRequest = id =>
            {
                Log($"vehicle {id}: asking the server for its physics");
                _server.Send(new VehicleOwnerRequestPacket { VehicleId = id });
            },
            SendRelease = id =>
            {
                Log($"vehicle {id}: settled, releasing it to the server");
                _server.Send(new VehicleOwnerReleasePacket { VehicleId = id });
            },
        };

        // The local vehicle handle is mapped back to the server's vehicle id.
        _seat = new LocalSeat(local => _vehicles.Cars.FirstOrDefault(c => c.Local == local).VehicleId)
        {
            SendStartEnter = p =>
            {
                Log($"vehicle {p.VehicleId}: getting into seat {p.SeatIndex}, telling the server");
                _server.Send(p);
            },
            SendEnter = p =>
            {
                Log($"vehicle {p.VehicleId}: seated in seat {p.SeatIndex}, telling the server");
                _server.Send(p);
            },
            SendStartExit = p =>
            {
                Log($"vehicle {p.VehicleId}: getting out, telling the server");
                _server.Send(p);
            },
            SendExit = p =>
            {
                Log($"vehicle {p.VehicleId}: left it (or gave up getting in), telling the server");
                _server.Send(p);
            },
        };

        _server.Welcomed += _ => _seat.Reset();

        _server.Welcomed += _ => _backoff.Connected();
        _server.Welcomed += _ =>
        {
            _welcomedNow = true;

            if (_resourcesDone)
            {
                ResourcesFinalStage();
            }

            if (!_stageJoined)
            {
                _stageJoined = true;
                _o.Events.Stage("joined");
            }
        };
        _server.Language = options.Language;
        _server.Kicked += (code, text) => _o.Events.Sink(LauncherEvents.Prefix + JsonSerializer.Serialize(new { @event = "kicked", code, text }));

        _server.Lost += (reason, kicked) =>
        {
            _welcomedNow = false; _stageJoined = false; _stageResources = false; ClearRemotes();
            _backoff.Lost(ExecutorLink.NowMs(), kicked);
            if (kicked)
            {
                Log("kicked: not reconnecting (restart the core to try again)");
            }
        };
        _server.PlayersState += OnPlayersState;
        _server.PlayerStreamIn += p =>
        {
            if (p.PlayerId != _server.PlayerId)
            {
                _remotes.StreamIn(p.PlayerId, p.Position, p.Rotation, ExecutorLink.NowMs());

                if (_remotes.TryGetLast(p.PlayerId, out var sample))
                {
                    _remotes.TryGetSlot(p.PlayerId, out var slot);
                    _scripts?.Send(new { t = "streamIn", kind = "player", id = p.PlayerId, name = p.Name, slot, shown = slot >= 0, health = p.Health, x = sample.Position.X, y = sample.Position.Y, z = sample.Position.Z, heading = sample.Heading });
                }

                Log($"stream in: player {p.PlayerId} '{p.Name}'");
            }
        };
        _server.PlayerStreamOut += id => { StreamOut(id); Log($"stream out: player {id}"); };

        // A quit is not stream out: a script must be able to tell "left the server"
        // from "walked out of the stream area".
        _server.PlayerLeave += id => StreamOut(id, true);
        _server.PedStreamIn += p => { _peds.StreamIn(in p, ExecutorLink.NowMs()); Log($"stream in: ped {p.PedId} '{p.Model}'"); };
        _server.PedStreamOut += (id, destroyed) => { _peds.StreamOut(id); Log(destroyed ? $"ped {id} destroyed" : $"stream out: ped {id}"); };
        _server.PedUpdate += p => _peds.Update(in p, ExecutorLink.NowMs());
        _peds.Placed += (id, slot, model, at) => SendPedIn(id, slot, model, at);
        _peds.Removed += id =>
        {
            ForgetData(EntityDataKind.Ped, id);
            _scripts?.Send(new { t = "streamOut", kind = "ped", id });
        };
        _server.ObjectStreamIn += o => { _objects.StreamIn(in o); Log($"stream in: object {o.ObjectId} '{o.Model}'"); };
        _server.ObjectStreamOut += (id, destroyed) =>
        {
            _objects.StreamOut(id, _sendToExecutor);
            Log(destroyed ? $"object {id} destroyed" : $"stream out: object {id}");
        };
        _objects.Placed += (id, index, model, at, h) => SendObjectIn(id, index, model, at, h);
        _objects.Removed += id =>
        {
            ForgetData(EntityDataKind.Object, id);
            _scripts?.Send(new { t = "streamOut", kind = "object", id });
        };
        _server.Welcomed += id => _vehicles.LocalPlayerId = id;
        _server.VehicleStreamIn += v => { _vehicles.StreamIn(in v, ExecutorLink.NowMs()); Log($"stream in: vehicle {v.VehicleId} '{v.Model}' owner {v.OwnerId}"); };
        _server.VehicleStreamOut += (id, destroyed) =>
        {
            _vehicles.StreamOut(id);
            Log(destroyed ? $"vehicle {id} destroyed" : $"stream out: vehicle {id}");
        };
        _server.VehicleOwnerChange += (id, owner) => _vehicles.OwnerChange(id, owner);
        _server.VehiclesState += OnVehiclesState;
        _vehicles.Placed += (id, slot, model, at, h) => SendVehicleIn(id, model, at, h, 0);
        _vehicles.Shown += (id, local) =>
        {
            // The local handle only, the model already went with the first stream-in.
            if (_vehicles.TryGet(id, out _, out var sample))
            {
                SendVehicleIn(id, 0, sample.Position, HeadingOf(sample.Rotation), local);
            }
        };
        _vehicles.Removed += id =>
        {
            ForgetData(EntityDataKind.Vehicle, id);
            _vstate.Forget(id);
            _scripts?.Send(new { t = "streamOut", kind = "vehicle", id });
        };

        // Server messages re-addressed to the scripts.
        _server.ServerEvent += (name, json) => _scripts?.Send(new { t = "event", name, json });
        _server.ChatMessage += (sender, text) => _scripts?.Send(new { t = "chat", from = sender, text });
        _server.Welcomed += _ => _announcedPlayer = 0;   // a new welcome is a new session
        _server.Welcomed += id => _scripts?.Send(new { t = "me", id });
        _server.Welcomed += _ => _looks.Clear();
        _server.Welcomed += _ =>
        {
            _vlooks.Clear();
            _vstate.Clear();
        };
        _server.Lost += (_, _) =>
        {
            _remoteBeforeWelcome.Clear();
            _worldState = null;
            _data.Clear();

            // The scripts drop their copies: a streamOut for each one.
            foreach (var key in _worldSeen.Keys.ToList())
            {
                var id = key.Id;

                _scripts?.Send(new { t = "streamOut", kind = DataKind(key.Kind), id });
            }

            _worldSeen.Clear();
            foreach (var id in _dummies.Keys.ToList())
            {
                _scripts?.Send(new { t = "dummyGone", id });
            }

            _dummies.Clear();
        };
        _server.EntityData += OnEntityData;
        _server.Teleport += teleport =>
        {
            _teleport = teleport;
            ApplyTeleport();
        };

        // The authoritative numbers, remembered for the attach; see <see cref="ApplyHealth"/>.
        _server.HealthUpdate += h =>
        {
            _healthFull = h.Full;
            _health = h.Full ? null : h.Health;
            _serverArmour = h.Armour;
            _healthTries = 0;
            _healthSentAt = 0;
            _local.HealthAck = h.Seq;
            _local.HoldHealth = true;
            ApplyHealth(ExecutorLink.NowMs());
        };
        _server.WorldStreamIn += w =>
        {
            var position = Axes.ToGame(w.Position);

            _worldSeen[(w.Kind, w.Id)] = position;
            _scripts?.Send(new { t = "streamIn", kind = DataKind(w.Kind), id = w.Id, x = position.X, y = position.Y, z = position.Z });
        };
        _server.WorldState += w =>
        {
            _worldState = w;
            SendWorldState(w);
        };
        _server.WorldStreamOut += (kind, id) =>
        {
            _worldSeen.Remove((kind, id));
            ForgetData(kind, id);
            _scripts?.Send(new { t = "streamOut", kind = DataKind(kind), id });
        };
        _server.DummyCreate += d =>
        {
            _dummies[d.Id] = d.DummyType;
            _scripts?.Send(new { t = "dummy", id = d.Id, dummyType = d.DummyType });
        };

        _server.DummyDestroy += id =>
        {
            // Only a dummy this run knows about is reported gone.
            if (!_dummies.Remove(id))
            {
                return;
            }

            _scripts?.Send(new { t = "dummyGone", id });
            ForgetData(EntityDataKind.Dummy, id);
        };
        _browsers = new(
            options.BrowserBackendFactory,
            options.ScriptsDir is null ? null : Path.GetFullPath(options.ScriptsDir),
            options.BrowserProfileDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "meldedor", "servers", SafeName($"{options.Host}_{options.Port}"), "browser"),
            message => _scripts?.Send(message), Log,
            options.FindGameWindow, options.Host, options.BrowsersServerOnly);

        // Without a scripts directory the core hosts the resources the server sends (PumpResources).
        if (options.ScriptsDir is not null)
        {
            MakeRuntime(Path.GetFullPath(options.ScriptsDir));
        }
    }

    void MakeRuntime(string dir)
    {
        var storage = _o.StorageDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldeDor", "storage");
        _storage = new ScriptStorage(storage, _o.Host, _o.Port);

        var main = ScriptRuntime.FindMain(_o.RuntimeMain);
        if (main is null)
        {
            Log("no scripts runtime (client/runtime/dist/main.js; build it: cd client/runtime && npm install && npm run build)");
            return;
        }

        var (node, via) = ScriptRuntime.ResolveNode(_o.NodePath, AppContext.BaseDirectory);
        _scripts = new(node, main, dir, _storage) { Language = _o.Language, NodeSource = via };
    }

    /// <summary>Whether the resource transfer is this core's to do.</summary>
    bool ResourcesWanted => _o.DownloadResources && _o.ScriptsDir is null;

    /// <summary>Whether connecting waits for the resource transfer.</summary>
    bool ResourcesHold => ResourcesWanted && !_resourcesDone && (_resourcesTask is not null || _resourcesRefused);

    /// <summary>The outcome of the resource transfer, refused included.</summary>
    public ResourceSync.Outcome? ResourcesOutcome { get; private set; }

    /// <summary>The folder the scripts were taken from.</summary>
    public string? ResourcesFolder { get; private set; }

    void PumpResources(ulong now)
    {
        if (!ResourcesWanted || _resourcesDone)
        {
            return;
        }

        if (_resourcesTask is null)
        {
            if (now >= _resourcesNextTry)
            {
                _resourcesRefused = false;
                var root = _o.ResourcesDir ?? ResourceSync.DefaultRoot;
                Interlocked.Exchange(ref _resourcesProgress, -1);
                _resourcesTask = Task.Run(() => ResourceSync.SyncAsync(ResourceHttp, _o.Host, _o.Port, root,
                    progress: (done, total) =>
                        Interlocked.Exchange(ref _resourcesProgress, (long)done << 32 | (uint)total)));
            }

            return;
        }

        if (!_resourcesTask.IsCompleted)
        {
            ResourcesProgressStage(now);

            return;
        }

        var task = _resourcesTask;
        _resourcesTask = null;

        var outcome = task.IsCompletedSuccessfully
            ? task.Result
            : new ResourceSync.Result(ResourceSync.Outcome.Refused, null, task.Exception?.GetBaseException().Message ?? "failed", 0, 0);
        ResourcesOutcome = outcome.Outcome;
        Log($"resources: {outcome.Outcome}: {outcome.Message}");

        if (outcome.Outcome is ResourceSync.Outcome.Ready or ResourceSync.Outcome.NoResources)
        {
            // The final bar before the stage is announced: total = current marks its end.
            _resourcesStageTotal = outcome.Outcome == ResourceSync.Outcome.Ready ? outcome.Total : null;
            ResourcesFinalStage();
        }

        switch (outcome.Outcome)
        {
            case ResourceSync.Outcome.Ready:
                _resourcesDone = true;
                ResourcesFolder = outcome.Dir;
                _browsers.PackageRoot = outcome.Dir;
                MakeRuntime(outcome.Dir!);
                break;
            case ResourceSync.Outcome.NoResources:
                _resourcesDone = true;
                break;
            case ResourceSync.Outcome.Unreachable:
                _resourcesNextTry = now + 3000;
                break;
            default:
                _resourcesRefused = true;
                _resourcesNextTry = now + 15000;
                break;
        }
    }

    /// <summary>
    /// The splash's bar from the downloading thread's progress: silent until there is
    /// something to say, then at most a line per 250 ms of changed counters.
    /// </summary>
    void ResourcesProgressStage(ulong now)
    {
        var seen = Interlocked.Read(ref _resourcesProgress);
        if (seen < 0 || seen == _resourcesProgressSent || _stageResources || now - _resourcesProgressAt < ResourcesStageEveryMs)
        {
            return;
        }

        _resourcesProgressSent = seen;
        _resourcesProgressAt = now;
        _o.Events.Stage("resources", (int)(seen >> 32), (int)(uint)seen);
    }

    /// <summary>
    /// The final bar, once: total = current, or no numbers when the total was never learned.
    /// </summary>
    void ResourcesFinalStage()
    {
        if (_stageResources)
        {
            return;
        }

        _stageResources = true;
        if (_resourcesStageTotal is { } t)
        {
            _o.Events.Stage("resources", t, t);
        }
        else
        {
            _o.Events.Stage("resources");
        }
    }

    public ScriptRuntime? Scripts => _scripts;
    public long RemoteCalls => _remoteCalls;
    public ExecutorLink Executor => _executor;
    public ServerLink Server => _server;
    public RemotePlayers Remotes => _remotes;
    public ServerPeds Peds => _peds;
    public ServerObjects Objects => _objects;
    public RemoteVehicles Vehicles => _vehicles;

    /// <summary>Every line a script logs: its level and its text.</summary>
    public event Action<string, string>? ScriptLog;

    public Bot? Bot => _bot;
    internal Browsers Browsers => _browsers;

    /// <summary>The endpoint in a file name, but recognisable when tidying a machine up by hand.</summary>
    static string SafeName(string s) => string.Concat(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_'));

    /// <summary>Whether a running executor has been found and attached.</summary>
    public bool ExecutorLive => _executorLive;

    /// <summary>
    /// Whether the core is waiting for the game's load-in: the executor is silent but
    /// its process is still there.
    /// </summary>
    public bool WaitingForWorld => _waitingWorldLogged;
    bool _waitingWorldLogged;

    /// <summary>
    /// How long a game lock not yet recorded by the launcher is waited for before the
    /// refusal is final.
    /// </summary>
    const ulong LockWaitMs = 20000;

    /// <summary>Hellos sent, including re-handshakes after an executor restart.</summary>
    public int Hellos => _hellos;

    /// <summary>
    /// The refusal, once the executor's game lock has turned this core away; <see cref="Run"/> ends on it.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>
    /// Runs the core for the given time, stopping early when asked to.
    /// </summary>
    public void Run(CancellationToken stop)
    {
        var until = _o.Seconds > 0 ? _startMs + (ulong)_o.Seconds * 1000 : ulong.MaxValue;
        while (!stop.IsCancellationRequested && Refusal is null && ExecutorLink.NowMs() < until
            && Volatile.Read(ref _leaveReason) is null)
        {
            Step(ExecutorLink.NowMs());

            // The executor's event wakes the loop early; without it the loop sleeps 5 ms.
            if (_executor.ToCoreEvent is { } toCore)
            {
                toCore.WaitOne(5);
            }
            else
            {
                Thread.Sleep(5);
            }
        }

        if (Volatile.Read(ref _leaveReason) is { } reason)
        {
            Leave(reason);
        }
    }

    /// <summary>
    /// Asks the core to leave the server: safe to call from any thread, the loop sees it on its
    /// next pass.
    /// </summary>
    public void RequestLeave(string reason) => Interlocked.CompareExchange(ref _leaveReason, reason, null);

    /// <summary>How the leave went: its steps, their times, any failures. Set once the leave has run.</summary>
    public LeaveReport? LeaveReport { get; private set; }

    /// <summary>
    /// Leaves the server and puts the game back: the quit, the scripts, the executor's
    /// world reset and the core's own per-server state (<see cref="LeaveSequence"/>).
    /// </summary>
    internal void Leave(string reason)
    {
        Log("leaving (" + reason + "): quit the server, stop the scripts, reset the world");
        var watchdog = Environment.TickCount64;
        using var watchdogTimer = new Timer(_ =>
        {
            if (_o.Events.LeftTimedOut(reason, Environment.TickCount64 - watchdog))
            {
                Log("leave did not finish in time: exiting");
                Environment.Exit(0);
            }
        }, null, LeaveWatchdogMs, Timeout.Infinite);

        var report = LeaveSequence.Run(new CoreLeaveSteps(this), reason,
            () => Environment.TickCount64, LeaveSequence.TotalMs, LeaveSequence.WorldResetMs, LeaveSequence.QuitMs);
        LeaveReport = report;

        foreach (var error in report.Errors)
        {
            Log("leave: " + error);
        }

        _o.Events.Left(reason, report);
        Log($"left ({reason}) in {report.ElapsedMs} ms");
    }

    void QuitServer(int budgetMs)
    {
        _serverWanted = false;
        var sent = _server.Quit(budgetMs);
        _welcomedNow = false;
        Log(sent ? "server: quit sent (the server's playerQuit gets disconnect)" : "server: no link to quit");
    }

    void StopScripts()
    {
        if (_scripts is null)
        {
            Log("scripts: none running");
            return;
        }

        _scripts.Dispose();
        _scripts.Drain(OnScriptMessage);
        Log("scripts: stopped");
    }

    ResetOutcome ResetWorldNow(int budgetMs)
    {
        if (!_o.UseExecutor || !_executorLive || !_executor.Attached)
        {
            return ReportReset(ResetOutcome.Skipped("no game attached"));
        }

        if (_executor.ExecutorMinor < WorldResetMinMinor)
        {
            return ReportReset(ResetOutcome.Skipped(
                $"executor 1.{_executor.ExecutorMinor} predates 1.{WorldResetMinMinor}"));
        }

        var start = ExecutorLink.NowMs();

        _worldReset.Begin(start, _sendToExecutor);

        while (_worldReset.Active)
        {
            var now = ExecutorLink.NowMs();
            if (now - start >= (ulong)Math.Max(0, budgetMs))
            {
                _worldReset.GiveUp($"no answer in {budgetMs} ms");
                break;
            }

            // Beats and reads continue while the reset waits for its answer.
            _executor.Beat(now);
            _executor.Receive(OnExecutorMessage);

            _worldReset.Pump(now, _sendToExecutor);
            if (!_worldReset.Active)
            {
                break;
            }

            var toCore = _executor.ToCoreEvent;
            if (toCore is not null)
            {
                toCore.WaitOne(10);
            }
            else
            {
                Thread.Sleep(10);
            }
        }

        return ReportReset(_worldReset.Last ?? ResetOutcome.Skipped("no outcome"));
    }

    /// <summary>Logs one outcome, plus the weapons warning.</summary>
    static ResetOutcome ReportReset(ResetOutcome outcome)
    {
        Log(outcome.Describe());

        if (outcome.State == ResetState.Clean && outcome.WeaponsSurvive)
        {
            Log("WARNING: weapons given by the previous server survive the reset (VI has no native to take them away)");
        }

        return outcome;
    }

    /// <summary>
    /// The per-server dictionaries and state, back to empty: they are keyed by ids the next
    /// server renumbers.
    /// </summary>
    void ResetOwnState()
    {
        ClearRemotes();
        _browsers.Reset();
        _freezeWanted = false;
        _chatTyping = false;
        ApplyFreeze();
        _data.Clear();
        _worldSeen.Clear();
        _dummies.Clear();
        _worldState = null;
        _teleport = null;
        _health = null;
        _serverArmour = null;
        _healthTries = 0;
        _healthFull = false;
        _maxSeen = 0;
        _local.MaxHealth = 0;
        _local.HoldHealth = false;
        _local.HealthAck = 0;
        _remoteBeforeWelcome.Clear();
        _announcedPlayer = 0;
        _looks.Clear();
        _vlooks.Clear();
        _vstate.Clear();
        Log("core: per-server state reset");
    }

    /// <summary>
    /// While an attach-time reset may still want to run: connecting waits a short window for it.
    /// </summary>
    bool AttachResetHold(ulong now) =>
        _attachResetPending && now - _attachResetSince < AttachResetHoldMs;

    /// <summary>
    /// The attach reset runs only while nobody has joined meanwhile.
    /// </summary>
    void PumpAttachReset(ulong now)
    {
        if (!_worldReset.Active)
        {
            return;
        }

        if (_welcomedNow)
        {
            _worldReset.GiveUp("joined meanwhile");
            Log(_worldReset.Last?.Describe() ?? "world reset given up");
        }
        else
        {
            _worldReset.Pump(now, _sendToExecutor);
        }
    }

    /// <summary>
    /// First contact with the executor: the launcher's "attached" stage, and -- once
    /// per executor and epoch -- the world reset.
    /// </summary>
    void OnHelloAcked()
    {
        if (!_stageAttached)
        {
            _stageAttached = true;
            _o.Events.Stage("attached");
        }

        if (!_attachResetPending)
        {
            return;
        }

        _attachResetPending = false;

        if (_welcomedNow || _executor.ExecutorMinor < WorldResetMinMinor)
        {
            return;
        }

        _resetKey = (_executor.ExecutorPid, _executor.Epoch);
        _worldReset.Begin(ExecutorLink.NowMs(), _sendToExecutor);
    }

    /// <summary>One pass of the core: resources, executor, scripts, server and status.</summary>
    public void Step(ulong now)
    {
        PumpResources(now);
        if (_scripts is not null && !_scriptsStarted)
        {
            _scriptsStarted = true;
            _scripts.Start();
        }
        if (_o.UseExecutor)
        {
            Exchange(now);
            PumpAttachReset(now);
            FlushHits();
            _models.Pump(_sendToExecutor, _executorLive && _executor.Attached, now);
            _objects.Pump(_sendToExecutor, _executorLive && _executor.Attached);

            if (_executorLive && _executor.Attached && _server.Ready)
            {
                _looks.Pump(now, _sendToExecutor, LookSlot);
                _looks.AskOwn(now, _sendToExecutor);
            }

            _vlooks.Pump(now);
            _vstate.Pump();
            ApplyFreeze();
            ApplyTeleport();
            ApplyHealth(now);

            _vehicles.Poll();
        }

        // A restarted runtime is handed what the old one had.
        if (_scripts is not null)
        {
            _scripts.Watch(now);
            if (_scripts.Restarts != _runtimeRestarts)
            {
                _runtimeRestarts = _scripts.Restarts;
                _browsers.Reset();
                _freezeWanted = false;
                _chatTyping = false;
                ApplyFreeze();
                if (_server.PlayerId != 0)
                {
                    _scripts.Send(new { t = "me", id = _server.PlayerId });
                }
            }
            _scripts.Drain(OnScriptMessage);
            foreach (var expired in _natives.Expire(now))
            {
                NativeResult(expired, NativeCalls.NoAnswer, []);
            }
        }
        // Connecting waits for a live executor, the resources and the attach reset.
        var modeReady = !_o.UseExecutor || _executorLive;
        if (modeReady && !_serverWanted && !ResourcesHold && !AttachResetHold(now))
        {
            _serverWanted = true;
            _backoff.Connected();
            _server.Connect(_o.Host, _o.Port);
        }
        else if (!modeReady && _serverWanted)
        {
            _serverWanted = false;
            Log("no game: leaving the server");
            _server.Disconnect();
            _welcomedNow = false;
            ClearRemotes();
        }
        // While the game's load-in is not over, the player's readiness is withheld from the server.
        _server.HoldPlayerReady = _o.UseExecutor && !_loadinOver;
        _server.Poll();

        SendRemotesBeforeWelcome();
        if (_serverWanted && _backoff.Due(now))
        {
            _server.Connect(_o.Host, _o.Port);
        }

        AnnouncePlayer();
        _browsers.Pump(now, _executorLive && _executor.Attached ? _executor.ExecutorPid : 0);

        if (_haveWorld && _server.Ready && _local.Next(in _world, now, out var state))
        {
            _server.Send(state);
            _statesOut++;
        }

        if (_haveWorld && _server.Ready)
        {
            _seat.Step(in _world.Player);
            _localVehicle.Step(in _world, now);
        }

        if (_o.BotShape is not null && _bot is null)
        {
            _bot = new(_o.BotShape, _o.BotSize, _o.BotSpeed, _o.BotAt, _startMs);
            _bot.Connect(_o.Host, _o.Port);
        }

        _bot?.Update(now, _haveWorld ? _world : null);

        // A changed target goes to the executor.
        if (_buffer.Update(now))
        {
            var ms = _buffer.TargetMs;
            Log($"playback buffer -> {ms} ms (the 95th percentile of the remote states' delivery, +20 ms)");
            if (_o.UseExecutor && _executor.Attached)
            {
                _executor.Send(GxMessage.PlaybackMs, ms);
                _buffer.Sent(now);
            }
        }

        _shown?.Tick(now,
            id => _o.UseExecutor && _executor.Attached && _remotes.TryGetSlot(id, out var slot)
                ? _executor.PlayerFeedback(slot).ErrorM : null,
            id =>
            {
                if (!_o.UseExecutor || !_executor.Attached || !_remotes.TryGetSlot(id, out var slot)
                    || _executor.PlayerFeedback(slot).Shown == 0
                    || !_executor.TryPlayerShown(slot, out var shown, out var hidden))
                {
                    return null;
                }

                return new PuppetShown(shown.At, shown.Heading, hidden);
            },
            _buffer.AppliedMs);

        if (now - _lastStatus >= StatusEveryMs)
        {
            _lastStatus = now;
            Status();
        }
    }

    /// <summary>A remote player is gone: <paramref name="quit"/> when they left the server.</summary>
    void StreamOut(uint id, bool quit = false)
    {
        if (_remotes.Has(id))
        {
            _scripts?.Send(new { t = "streamOut", kind = "player", id, quit });
        }

        _remotes.StreamOut(id);
        _buffer.Forget(id);
        _shown?.Forget(id);
        ForgetData(EntityDataKind.Player, id);
    }

    void SendVehicleIn(uint id, uint model, in GxVec3 at, float h, uint local) =>
        _scripts?.Send(new { t = "streamIn", kind = "vehicle", id, model, local, x = at.X, y = at.Y, z = at.Z, heading = h });

    /// <summary>The yaw of a rotation: the angle about the up axis, z.</summary>
    static float HeadingOf(in GxQuat q) =>
        MathF.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z));

    void OnVehiclesState(NetPacketReader reader)
    {
        var now = ExecutorLink.NowMs();
        var n = VehiclesStateBatch.ReadCount(reader);
        for (var i = 0; i < n; i++)
        {
            var state = VehicleStateEntry.Deserialize(reader);
            _vehicles.State(in state, now);
        }
    }

    IEnumerable<string> PedsShown() => from p in _peds.Slots
        let feedback = _executor.PedFeedback(p.Slot)
        select $"{p.PedId}@{p.Slot}:{(feedback.Shown ? "shown" : "-")} err {feedback.ErrorM:F2}";

    /// <summary>
    /// The server's health, written to the game and retried on a clock until the game's
    /// sample of the player's own health confirms it; after eight tries the game's value stands.
    /// </summary>
    void ApplyHealth(ulong now)
    {
        if (_haveWorld && _loadinOver && _executorLive && _executor.Attached)
        {
            // A real maximum when the executor publishes one; otherwise the largest
            // health seen this session stands in.
            _maxSeen = _executor.ExecutorMinor >= HealthMaxMinor && _world.Player.MaxHealth > 0f
                ? _world.Player.MaxHealth : MathF.Max(_maxSeen, _world.Player.Health);
            _local.MaxHealth = _maxSeen;
        }

        // "Full" becomes a number once a maximum is known.
        if (_healthFull && _maxSeen > 0f)
        {
            _health = _maxSeen;
            _healthFull = false;
        }

        if (_health is not { } health || !_executorLive || !_executor.Attached)
        {
            return;
        }

        var want = (int)MathF.Round(health);
        if (_haveWorld && _loadinOver && MathF.Abs(_world.Player.Health - want) <= 1)
        {
            Log($"health: {want} confirmed by the game's sample after {_healthTries} send(s)");
            _health = null;

            _local.HoldHealth = false;
            return;
        }

        if (!_loadinOver || _healthTries > 0 && now - _healthSentAt < HealthRetryMs)
        {
            return;
        }

        if (_healthTries >= HealthMaxTries)
        {
            Log($"health: {want} sent {_healthTries} times and the game still shows {_world.Player.Health:F0}: the game's value stands");
            _health = null;

            _local.HoldHealth = false;
            return;
        }

        ulong[] arg = [Gx.Handle((uint)GxHandleKind.LocalPlayer, 0), 0, (ulong)want, 0, 0, 0, 0];
        if (_executor.Send(GxMessage.Call, NativeCalls.Encode("SET_ENTITY_HEALTH", arg, true, 0, 0)))
        {
            _healthTries++;
            _healthSentAt = now;
            Log($"health: {want} from the server (send {_healthTries})");
        }
    }

    /// <summary>
    /// The server's position, sent once as a native placement.
    /// </summary>
    void ApplyTeleport()
    {
        if (_teleport is not { } teleport || !_executorLive || !_executor.Attached)
        {
            return;
        }

        var at = Axes.ToGame(teleport.Position);

        // Degrees to radians.
        var radians = Axes.Wrap(teleport.Heading * (MathF.PI / 180f));
        var low = BitConverter.SingleToUInt32Bits(at.X) | (ulong)BitConverter.SingleToUInt32Bits(at.Y) << 32;
        ulong[] arg = [low, BitConverter.SingleToUInt32Bits(at.Z), BitConverter.SingleToUInt32Bits(radians), 0];
        if (_executor.Send(GxMessage.Call, NativeCalls.Encode("player.setPosition", arg, false, 0, 0)))
        {
            Log($"teleport: {at} heading {teleport.Heading:F0} degrees");

            _teleport = null;
        }
    }

    void OnHit(in GxEvent e)
    {
        if (!_server.Ready)
        {
            return;
        }

        if (MapHit(e, _remotes.Slots, _peds.Slots) is { } report && _hits.Push(report, e.Id, ExecutorLink.NowMs()) is { } ready)
        {
            Release(new HitOutcome(ready, false, false));
        }
    }

    void OnHitPart(in GxEvent e)
    {
        if (_server.Ready)
        {
            _hits.CompletePart(in e);
        }
    }

    void OnHitBy(in GxEvent e)
    {
        if (!_server.Ready)
        {
            return;
        }

        var attacker = MapAttacker(in e, _server.PlayerId, _localVehicle.Current, _remotes.Slots, _peds.Slots, _vehicles.Slots);
        if (_hits.CompleteBy(in e, attacker) is { } outcome)
        {
            Release(outcome);
        }
    }

    /// <summary>
    /// The report that goes to the server, if any (<see cref="Judge"/>).
    /// </summary>
    void Release(HitOutcome outcome)
    {
        if (!_server.Ready)
        {
            return;
        }

        if (Judge(in outcome) is { } report)
        {
            SendHit(report);
        }
    }

    void SendHit(HitReportPacket report)
    {
        _server.Send(report);
        if (report.Observed == 0)
        {
            _scripts?.Send(new
            {
                t = "hit", kind = report.TargetKind == 1 ? "ped" : "player", id = report.TargetId,
                weapon = report.Weapon, bone = report.Bone, damage = report.Damage,
            });
        }
        else if (report.TargetKind == 0)
        {
            _scripts?.Send(new
            {
                t = "hurt", kind = report.AttackerKind switch { 1 => "player", 2 => "ped", 3 => "vehicle", _ => "none" },
                id = report.AttackerId, cause = report.Cause, weapon = report.Weapon, bone = report.Bone, damage = report.Damage,
            });
        }
    }

    void FlushHits()
    {
        if (_hits.ExpireOutcome(ExecutorLink.NowMs()) is { } due)
        {
            Release(due);
        }
    }

    /// <summary>The attacker of a hit on the local character, as this client knows it.</summary>
    internal static HitAttacker MapAttacker(in GxEvent by, uint localPlayerId, uint localVehicleId,
        IEnumerable<(uint Id, int Slot)> players, IEnumerable<(uint Id, int Slot)> peds, IEnumerable<(uint Id, int Slot)> vehicles)
    {
        switch ((GxHandleKind)(by.A & 0xFF))
        {
            case GxHandleKind.LocalPlayer:
                return new(0x01, localPlayerId, true);
            case GxHandleKind.LocalVehicle:
                return new(0x03, localVehicleId, true);
            case GxHandleKind.RemotePlayer:
                return BySlot(players, by.B, 0x01);
            case GxHandleKind.ServerPed:
                return BySlot(peds, by.B, 0x02);
            case GxHandleKind.VehicleSlot:
                return BySlot(vehicles, by.B, 0x03);
            default:
                return new(0x00, 0, false);
        }
    }

    /// <summary>
    /// The decision over one hit outcome: the report to send, or none when a remote
    /// player or vehicle hurt a non-local target and the attacker's own client reports it.
    /// </summary>
    internal static HitReportPacket? Judge(in HitOutcome o)
    {
        var packet = o.Report;
        if (packet.Observed != 0)
        {
            return packet;
        }

        if (!o.BySeen || (o.Ours && packet.AttackerKind == 0x01))
        {
            return packet;
        }

        if (packet.TargetKind == 0)
        {
            return null;
        }

        var byClient = !o.Ours && packet.AttackerKind is 0x01 or 0x03;
        if (byClient)
        {
            return null;
        }

        packet.Observed = 1;
        return packet;
    }

    /// <summary>The executor hit event as a report: the local character, or a remote player or ped by slot.</summary>
    internal static HitReportPacket? MapHit(in GxEvent e, IEnumerable<(uint Id, int Slot)> players, IEnumerable<(uint Id, int Slot)> peds)
    {
        var h = e.A & 0xFF;

        if (h == (uint)GxHandleKind.LocalPlayer)
        {
            return new HitReportPacket
            {
                Damage = float.IsFinite(e.F) ? e.F : 0,
                Weapon = e.C,
                Observed = 0x01,
            };
        }

        var ped = h == (uint)GxHandleKind.ServerPed;
        if (!ped && h != (uint)GxHandleKind.RemotePlayer)
        {
            return null;
        }

        foreach (var peer in ped ? peds : players)
        {
            if (peer.Slot == (int)e.B)
            {
                return new HitReportPacket
                {
                    TargetId = peer.Id,
                    BodyPart = 0,
                    Damage = float.IsFinite(e.F) ? e.F : 0,
                    Weapon = e.C,
                    TargetKind = (byte)(ped ? 0x01 : 0x00),
                };
            }
        }

        return null;
    }

    void SendLook(Looks.Block b) => _server.Send(new PlayerLookPacket { C0 = b.C0, C1 = b.C1, C2 = b.C2 });

    /// <summary>Merges the packet's changes into the remembered sync data (nulls delete).</summary>
    void OnEntityData(EntityDataPacket p)
    {
        if (JsonNode.Parse(p.Changes) is not JsonObject changes)
        {
            return;
        }

        var key = (p.Kind, p.Id, p.Own);
        if (!_data.TryGetValue(key, out var all))
        {
            _data[key] = all = [];
        }

        foreach (var (name, value) in changes)
        {
            if (value is null)
            {
                all.Remove(name);
            }
            else
            {
                all[name] = value.DeepClone();
            }
        }

        // A remote vehicle's look comes from its own data.
        if (!p.Own && p.Kind == EntityDataKind.Vehicle && changes.ContainsKey("meldedor:vlook"))
        {
            _vlooks.OnData(p.Id, changes["meldedor:vlook"]);
        }

        if (!p.Own && p.Kind == EntityDataKind.Vehicle)
        {
            _vstate.OnData(p.Id, changes);
        }

        // A ped's weapon: a missing, wrongly-typed or out-of-range value counts as 0.
        if (!p.Own && p.Kind == EntityDataKind.Ped && changes.ContainsKey("meldedor:weapon"))
        {
            var weapon = changes["meldedor:weapon"] is JsonValue wv && wv.TryGetValue<double>(out var wd) && wd is >= 0 and <= uint.MaxValue
                ? (uint)wd : 0;
            _peds.SetWeapon(p.Id, weapon);
        }

        // A player's or ped's look, applied after the cache above.
        if (!p.Own && p.Kind is EntityDataKind.Player or EntityDataKind.Ped && changes.ContainsKey("meldedor:look"))
        {
            var model = _looks.OnData(p.Kind, p.Id, _server.PlayerId, changes["meldedor:look"]);
            if (model != 0 && _remotes.SetModel(p.Id, model))
            {
                _looks.Remade(p.Id, ExecutorLink.NowMs());
            }
        }

        _scripts?.Send(new { t = "data", kind = DataKind(p.Kind), id = p.Id, own = p.Own, changes = p.Changes });
    }

    /// <summary>
    /// The slot behind a remote player or ped, and whether it is shown.
    /// </summary>
    (int Slot, bool Shown)? LookSlot(GxHandleKind kind, uint id)
    {
        if (kind == GxHandleKind.RemotePlayer && _remotes.TryGetSlot(id, out var slot))
        {
            return (slot, _executor.PlayerFeedback(slot).Shown != 0);
        }

        if (kind == GxHandleKind.ServerPed && _peds.TryGetSlot(id, out var p))
        {
            return (p, _executor.PedFeedback(p).Shown);
        }

        return null;
    }

    static string DataKind(EntityDataKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>An entity is gone (stream out, world stream out, dummy destroy): its sync data goes with it.</summary>
    void ForgetData(EntityDataKind kind, uint id)
    {
        _data.Remove((kind, id, false));
        _data.Remove((kind, id, true));
    }

    void SendPedIn(uint id, int slot, uint model, in GxPlayerSample at) =>
        _scripts?.Send(new { t = "streamIn", kind = "ped", id, slot, model, x = at.Position.X, y = at.Position.Y, z = at.Position.Z, heading = at.Heading });

    void SendObjectIn(uint id, int index, uint model, in GxVec3 at, float heading) =>
        _scripts?.Send(new { t = "streamIn", kind = "object", id, slot = index, model, x = at.X, y = at.Y, z = at.Z, heading });

    /// <summary>Every remote streamed out, then peds, objects and vehicles cleared.</summary>
    void ClearRemotes()
    {
        foreach (var id in _remotes.Ids.ToList())
        {
            StreamOut(id);
        }

        _peds.Clear();
        _objects.Clear(_sendToExecutor);
        _vehicles.Clear();
    }

    /// <summary>The executor exchange: attach, hello, then beat and read.</summary>
    void Exchange(ulong now)
    {
        if (_executor.Attached)
        {
            var beat = _executor.ExecutorBeat;
            if (_executor.EpochChanged)
            {
                Log("executor re-initialised its block (new epoch): attaching again");
                DropExecutor();
                _lastAttachTry = 0;
            }
            else if (beat == 0)
            {
                Log("executor closed its block");
                DropExecutor();
            }
            else if (now > beat && now - beat > ExecutorSilentMs && _executorLive && !_loadinOver && _o.UseExecutor && ExecutorProcessAlive())
            {
                // Silent during the load-in while the process is still there: waiting for the world.
                if (!_waitingWorldLogged)
                {
                    _waitingWorldLogged = true;
                    Log($"executor silent for {(now - beat) / 1000} s: waiting for the world (load-in not over), the game is there");
                }
            }
            else if (now > beat && now - beat > ExecutorSilentMs)
            {
                if (_executorLive)
                {
                    Log($"executor silent for {(now - beat) / 1000} s: the game is gone");
                    _executorLive = false;
                    _haveWorld = false;
                }
            }
            else if (!_executorLive)
            {
                _waitingWorldLogged = false;
                Log("executor beats again");
                _executorLive = true;
                Handshake(now);
            }
        }

        if (!_executor.Attached)
        {
            if (now - _lastAttachTry < AttachEveryMs)
            {
                return;
            }

            _lastAttachTry = now;
            var found = _executor.TryAttach(out var why);
            if (!found || _executor.ExecutorBeat == 0)
            {
                why = found ? "executor block closed" : why;

                _executor.Detach();

                // The game's lock is held by someone else: final for this core, unless the
                // launcher has not recorded the game yet.
                if (why.StartsWith(GameLock.RefusalPrefix, StringComparison.Ordinal))
                {
                    if (GameLock.IsNotRecordedYet(why))
                    {
                        _lockWaitSince = _lockWaitSince == 0 ? now : _lockWaitSince;
                        if (now - _lockWaitSince <= LockWaitMs)
                        {
                            Log($"{why}; waiting for the launcher to record the game ({(now - _lockWaitSince) / 1000} s of {LockWaitMs / 1000})");
                            return;
                        }
                    }

                    Refusal = why;
                    Log(why);
                    return;
                }

                if (why != _lastWhy && why != "no executor block")
                {
                    Log("executor: " + why);
                }

                _lastWhy = why;

                return;
            }

            _lastWhy = string.Empty;
            _lockWaitSince = 0;
            _waitingWorldLogged = false;

            Log($"attached to executor 1.{_executor.ExecutorMinor} (pid {_executor.ExecutorPid}, epoch {_executor.Epoch})");
            _executorLive = true;
            _haveWorld = false;
            ResetLoadin();
            _lastBeat = now;
            Handshake(now);
        }

        if (_lastBeat != 0 && now - _lastBeat > StallMs)
        {
            Log($"the core stood still for {now - _lastBeat} ms: hello again");
            Handshake(now);
        }

        _executor.Beat(now);
        _lastBeat = now;

        if (!_helloAcked && now - _helloSentAt >= HelloEveryMs)
        {
            Handshake(now);
        }

        if (!_executor.HasEvents && now - _lastEventsTry >= AttachEveryMs)
        {
            _lastEventsTry = now;
            _executor.OpenEvents();
        }

        _executor.Receive(OnExecutorMessage);

        // Key presses while the chat line is open go to the scripts.
        foreach (var vk in _chatKeys.Poll(_chatTyping, _chatTyping ? ChatKeyPoll.ForegroundPid() : 0, [_executor.ExecutorPid, (uint)Environment.ProcessId]))
        {
            _scripts?.Send(new { t = "key", vk, down = true });
        }

        if (_executor.ReadWorld(out var world) && world.Frame > 0)
        {
            _world = world;
            _haveWorld = _executorLive;
            ObserveLoadin(world.Loadin, world.LoadinMs);
            _local.Observe(in world);
            _remotes.Rerank(world.Player.Position, now);
            if (_scripts is not null && world.Frame != _lastTickFrame && _haveWorld)
            {
                _lastTickFrame = world.Frame;
                SendCamera(in world);
                var sys = _system.Next(now, _executor.ExecutorPid, (uint)Environment.ProcessId,
                    _server.Ready ? _server.PingMs : -1, $"{_o.Host}:{_o.Port}");
                _scripts.Send(Tick(in world, now, _remotes, _serverArmour, sys));
            }
        }
    }

    /// <summary>The render camera for the browsers.</summary>
    void SendCamera(in GxWorld w)
    {
        var aspect = w.AspectRatio > 0 ? w.AspectRatio
            : w.RenderWidth > 0 && w.RenderHeight > 0 ? (float)w.RenderWidth / w.RenderHeight : 16f / 9f;
        _browsers.SetCamera(
            w.CameraPosition.X, w.CameraPosition.Y, w.CameraPosition.Z,
            w.CameraRotation.X * (180f / MathF.PI), w.CameraRotation.Y * (180f / MathF.PI), w.CameraRotation.Z * (180f / MathF.PI),
            w.CameraFov, aspect);
    }

    /// <summary>The runtime's world tick: the camera, the remote players and the local player.</summary>
    internal static object Tick(in GxWorld w, ulong now, RemotePlayers remotes, float? serverArmour = null, object? sys = null) => new
    {
        t = "tick", frame = w.Frame, at = now, sys,
        camera = new { x = w.CameraPosition.X, y = w.CameraPosition.Y, z = w.CameraPosition.Z, dirX = w.CameraRotation.X * (180f / MathF.PI), dirY = w.CameraRotation.Y * (180f / MathF.PI), dirZ = w.CameraRotation.Z * (180f / MathF.PI), fov = w.CameraFov, aspectRatio = w.AspectRatio, width = w.RenderWidth, height = w.RenderHeight },
        remotes = remotes.Latest.Select(r =>
        {
            var cs = LocalSeat.ForScripts(r.Sample.StateId, r.Sample.Seat, r.Sample.VehicleId);
            return new { id = r.Id, x = r.Sample.Position.X, y = r.Sample.Position.Y, z = r.Sample.Position.Z, heading = r.Sample.Heading, state = cs.State, seat = cs.Seat, flags = r.Sample.Flags };
        }).ToList(),
        local = new
        {
            x = w.Player.Position.X, y = w.Player.Position.Y, z = w.Player.Position.Z, heading = w.Player.Heading,
            velocityX = w.Player.Velocity.X, velocityY = w.Player.Velocity.Y, velocityZ = w.Player.Velocity.Z,
            health = w.Player.Health, armour = serverArmour ?? w.Player.Armour,
            seat = LocalSeat.ForScripts(w.Player.StateId, w.Player.Seat, w.Player.VehicleLocal).Seat,
            taskState = LocalSeat.ForScripts(w.Player.StateId, w.Player.Seat, w.Player.VehicleLocal).State,
            weapon = w.Player.Weapon, flags = w.Player.Flags, shots = w.Player.Shots,
            aimX = w.Player.Aim.X, aimY = w.Player.Aim.Y, aimZ = w.Player.Aim.Z,
        },
    };

    /// <summary>
    /// Sends the remote events queued before the welcome, once the server is ready.
    /// </summary>
    void SendRemotesBeforeWelcome()
    {
        while (_server.Ready && _remoteBeforeWelcome.TryDequeue(out var remote))
        {
            _server.Send(remote);
            _remoteCalls++;
        }
    }

    void OnScriptMessage(JsonObject m)
    {
        switch ((string?)m["t"])
        {
            case "remote":
            {
                var name = (string?)m["name"] ?? string.Empty;
                var args = (string?)m["args"] ?? "[]";
                if (name.Length == 0)
                {
                    break;
                }

                if (_server.Ready)
                {
                    _server.Send(new ClientEventPacket { EventName = name, JsonData = args });
                    _remoteCalls++;
                }
                else if (_remoteBeforeWelcome.Count < RemoteBeforeWelcomeMax)
                {
                    _remoteBeforeWelcome.Enqueue(new() { EventName = name, JsonData = args });
                }

                break;
            }
            case "storage":
                if (m["data"] is JsonObject initialData)
                {
                    _storage?.Save(initialData.ToJsonString());
                }
                break;
            case "log":
                // A script's own line, prefixed so it cannot be mistaken for the core's own log.
                Log("script " + ((string?)m["level"] ?? "info") + ": " + (string?)m["text"]);
                CoreLog.Runtime($"{DateTime.Now:HH:mm:ss.fff} [{(string?)m["level"] ?? "info"}] {(string?)m["text"]}");
                ScriptLog?.Invoke((string?)m["level"] ?? "info", (string?)m["text"] ?? string.Empty);
                break;
            case "native":
            {
                // One native call: a failed send is answered at once by id.
                var status = _natives.Send(_executor, _executorLive && _haveWorld, m, ExecutorLink.NowMs(), out var id);
                if (status != 0 && id is not 0)
                {
                    NativeResult(id, status, []);
                }
                break;
            }
            case "chatSend":
                SendChatLine((bool?)m["command"] == true, (string?)m["text"] ?? string.Empty);
                break;
            case "chatInput":
                _chatTyping = (bool?)m["open"] == true;
                ApplyFreeze();
                break;
            case "browser":
                _browsers.OnMessage(m);
                break;
            case "worldItems":
                _browsers.OnWorldItems(m["items"]?.ToJsonString() ?? "[]");
                break;
            case "screen":
                _browsers.OnScreen(m["items"]?.ToJsonString() ?? "[]");
                break;
            case "cursor":
                // The freeze applies only while the cursor is visible.
                var visible = (bool?)m["visible"] == true;
                _browsers.SetCursor(visible);
                _freezeWanted = visible && (bool?)m["freeze"] == true;
                ApplyFreeze();
                break;
            case "ready":
                Log("scripts ready: " + ((string?)m["scripts"] ?? "none"));
                _scriptsReady = true;
                _announcedPlayer = 0;   // everything known so far goes to the fresh runtime
                foreach (var (id, slot, model, at) in _peds.PlacedPeds)
                {
                    SendPedIn(id, slot, model, at);
                }

                foreach (var (id, index, model, at, heading) in _objects.MadeObjects)
                {
                    SendObjectIn(id, index, model, at, heading);
                }

                foreach (var (id, slot, model, sample, local) in _vehicles.PlacedVehicles)
                {
                    SendVehicleIn(id, model, sample.Position, HeadingOf(sample.Rotation), local);
                }

                foreach (var ((kind, id), at) in _worldSeen)
                {
                    _scripts?.Send(new { t = "streamIn", kind = DataKind(kind), id, x = at.X, y = at.Y, z = at.Z });
                }

                if (_worldState is { } world)
                {
                    SendWorldState(world);
                }

                foreach (var ((kind, id, own), all) in _data)
                {
                    var changes = new JsonObject(all.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value?.DeepClone())));
                    _scripts?.Send(new { t = "data", kind = DataKind(kind), id, own, changes = changes.ToJsonString() });
                }

                foreach (var (id, type) in _dummies)
                {
                    _scripts?.Send(new { t = "dummy", id, dummyType = type });
                }

                break;
        }
    }

    void SendWorldState(WorldStatePacket w) => _scripts?.Send(new
    {
        t = "world", timeVersion = w.TimeVersion, hour = w.Hour, minute = w.Minute, second = w.Second,
        weather = w.Weather, transitionMs = w.TransitionMs, trafficLocked = w.TrafficLocked, trafficState = w.TrafficState,
    });

    void Handshake(ulong now)
    {
        _helloAcked = false;
        _helloSentAt = now;
        _hellos++;

        _executor.Beat(now);
        _executor.SendHello(_o.Build);

        if (_o.PopulationOff is { } off)
        {
            _executor.Send(GxMessage.PopulationOff, off ? 1u : 0);
        }

        _executor.Send(GxMessage.PlaybackMs, _buffer.TargetMs);
        _buffer.Sent(now);

        // Everything the executor held is written again.
        _vstate.Reset();
        _vlooks.Reset();
        _remotes.Rewrite();
        if (_executor.ExecutorPid != _modelsPid)
        {
            _modelsPid = _executor.ExecutorPid;
            _models.Reset();
        }

        _freezeApplied = false;
        _browsers.ExecutorChanged();
        _looks.Reset();
        _peds.Rewrite();
        _objects.Rewrite();
        _vehicles.Rewrite();

        // The attach-time world reset: once per executor pid and epoch, before joining.
        if (!_welcomedNow && _resetKey != (_executor.ExecutorPid, _executor.Epoch) && _executor.ExecutorMinor >= WorldResetMinMinor)
        {
            _attachResetPending = true;
            _attachResetSince = now;
        }
    }

    /// <summary>Forgets the executor link's state and answers pending native calls.</summary>
    void DropExecutor()
    {
        foreach (var pending in _natives.DropAll())
        {
            NativeResult(pending, NativeCalls.NoGame, []);
        }

        _executor.Detach();
        _executorLive = false;
        _haveWorld = false;
        ResetLoadin();
        _helloAcked = false;
        _lastBeat = 0;
        _stageAttached = false;
        _attachResetPending = false;
        _worldReset.GiveUp("executor dropped");
    }

    void OnPlayersState(NetPacketReader reader)
    {
        var now = ExecutorLink.NowMs();
        var n = PlayersStateBatch.ReadCount(reader);
        for (var i = 0; i < n; i++)
        {
            var state = PlayerStateEntry.Deserialize(reader);
            if (state.PlayerId != _server.PlayerId)
            {
                _remotes.State(in state, now);
                _statesIn++;
            }
        }
    }

    void Status()
    {
        var slots = new List<string>();
        foreach (var (id, slot) in _remotes.Slots)
        {
            var s = _executor.PlayerFeedback(slot);
            slots.Add($"{id}@{slot}:{(s.Shown != 0 ? "shown" : "-")} err {s.ErrorM:F2}");
        }

        var link = !_o.UseExecutor ? "off" : !_executor.Attached ? "-" : !_executorLive ? "silent" : _helloAcked ? "attached" : "attached, no ack";
        var world = _haveWorld ? $"frame {_world.Frame} rate {_world.TimeRate:F2} at {_world.Player.Position}" : "no snapshot";
        var wire = _server.Ready ? $"player {_server.PlayerId}, ping {_server.PingMs} ms" : _backoff.Stopped ? "kicked" : "-";
        Log($"status: executor {link}, {world}; server {wire}; states in {_statesIn} out {_statesOut}; "
            + $"buffer {_buffer.TargetMs} ms{(_buffer.Adaptive ? string.Empty : " (fixed)")}; "
            + $"remotes {_remotes.Count} (shown {_remotes.ShownCount}) [{string.Join(", ", slots)}]"
            + (_peds.Count > 0 ? $"; peds {_peds.Count} [{string.Join(", ", PedsShown())}]" : string.Empty)
            + (_vehicles.Count > 0 ? $"; vehicles {_vehicles.Count} [{string.Join(", ", _vehicles.Slots.Select(v =>
                $"{v.VehicleId}@{v.Slot}:{(_executor.VehicleFeedback(v.Slot).Shown != 0 ? $"shown #{_executor.VehicleFeedback(v.Slot).VehicleLocal}" : "-")}")) }]" : string.Empty)
            + (_bot is not null ? "; bot " + (_bot.Ready ? $"player {_bot.PlayerId} at {_bot.Origin}" : "-") : string.Empty));
    }

    /// <summary>Whether the attached executor's process still exists.</summary>
    bool ExecutorProcessAlive()
    {
        try
        {
            using var process = Process.GetProcessById((int)_executor.ExecutorPid);
            return !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;  // exited meanwhile (ArgumentException) or unqueryable
        }
    }

    void ResetLoadin()
    {
        _loadinOver = false;
        _loadinSeen = uint.MaxValue;
    }

    /// <summary>Follows the game's load-in state until it is over; executors before 1.18 give no signal.</summary>
    void ObserveLoadin(uint state, uint ms)
    {
        if (_loadinOver)
        {
            return;
        }

        if (_executor.ExecutorMinor < 18)
        {
            _loadinOver = true;
            Log($"load-in: executor 1.{_executor.ExecutorMinor} predates 1.18, no signal: ready at once");
            return;
        }

        if (state != _loadinSeen)
        {
            _loadinSeen = state;
            Log($"load-in: state {state} ({ms} ms)");
        }

        if (GxLoadin.Over(state))
        {
            _loadinOver = true;
            Log($"load-in over ({(state == GxLoadin.Done ? "done" : "not seen")}, {ms} ms): the player is ready");
        }
    }

    /// <summary>Tells the scripts the local player id once the scripts, the server and the world are ready.</summary>
    void AnnouncePlayer()
    {
        var worldReady = !_o.UseExecutor || _haveWorld && _loadinOver;
        if (_scripts is null || !_scriptsReady || !_server.Ready || !worldReady || _announcedPlayer == _server.PlayerId)
        {
            return;
        }

        _announcedPlayer = _server.PlayerId;
        _scripts.Send(new { t = "player", id = _server.PlayerId });
    }

    /// <summary>A chat line from the scripts: a command or a message to the server.</summary>
    void SendChatLine(bool command, string text)
    {
        if (text.Length == 0 || !_server.Ready)
        {
            return;
        }

        if (command)
        {
            _server.Send(new CommandPacket { Command = text });
            return;
        }

        _server.Send(new ChatPacket { Message = text });
    }

    /// <summary>Freezes the game's input while a script's cursor wants it or the chat line is open.</summary>
    void ApplyFreeze()
    {
        var freeze = _freezeWanted || _chatTyping;
        if (freeze == _freezeApplied || !_executorLive || !_executor.Attached)
        {
            return;
        }

        ulong[] arg = [freeze ? 1ul : 0ul];
        if (_executor.Send(GxMessage.Call, NativeCalls.Encode("input.freeze", arg, false, 0, 0)))
        {
            _freezeApplied = freeze;
            Log(FreezeLine(freeze, _freezeWanted, _chatTyping));
        }
    }

    public static string FreezeLine(bool on, bool cursorFreeze, bool chatOpen)
    {
        if (on)
        {
            return chatOpen ? "input freeze on (chat line open)" : "input freeze on (cursor shown by a script)";
        }

        return "input freeze off (chat line closed, no script freeze)";
    }

    void NativeResult(long scriptId, int status, string[] cells) =>
        _scripts?.Send(new { t = "nativeResult", id = scriptId, status, cells });

    static string Clip(string s, int n) => s.Length > n ? s[..n] + "…" : s;

    static void Log(string text)
    {
        CoreLog.Write("core", text);
    }

    public void Dispose()
    {
        _scripts?.Dispose();
        _scripts?.Drain(OnScriptMessage);
        _freezeWanted = false;
        ApplyFreeze();
        _browsers.Dispose();
        _bot?.Dispose();
        _shown?.Dispose();
        _remotes.Clear();
        _peds.Clear();
        _objects.Clear(_sendToExecutor);
        _vehicles.Clear();
        _server.Dispose();
        _executor.Dispose();
    }

    /// <summary>The entity in the given slot as an attacker of the given kind, or none.</summary>
    internal static HitAttacker BySlot(IEnumerable<(uint Id, int Slot)> slots, uint slot, byte kind)
    {
        foreach (var peer in slots)
        {
            if (peer.Slot == (int)slot)
            {
                return new(kind, peer.Id, false);
            }
        }

        return new(0x00, 0, false);
    }

    /// <summary>
    /// The core's answers to the leave sequence's steps (<see cref="LeaveSequence"/>).
    /// </summary>
    sealed class CoreLeaveSteps : ILeaveSteps
    {
        readonly Core _core;

        public CoreLeaveSteps(Core core) => _core = core;

        public void QuitServer(int budgetMs) => _core.QuitServer(budgetMs);

        public void StopScripts() => _core.StopScripts();

        public ResetOutcome ResetWorld(int budgetMs) => _core.ResetWorldNow(budgetMs);

        public void ResetCore() => _core.ResetOwnState();
    }
}
