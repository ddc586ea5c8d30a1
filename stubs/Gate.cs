// Stand-in for the link's gate on the game server: a WebSocket server on 127.0.0.1 that speaks the
// wire of QualeniaProtocolClient. It checks the token the hello over chat handed out (403 otherwise),
// answers hello with ready, get and sub with snapshots (unchanged when the client's crev matches), set
// and act with results, and pushes deltas of the sections that changed. The host can drop, refuse or
// mute it, as a failing or restarting gate would.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StandIn
{
    public sealed class Gate : IDisposable
    {
        static readonly string[] Core = { "char", "prefs" };
        static readonly string[] Pull = { "config", "stats", "leaderboard", "collection" };

        readonly CharacterState _state;
        readonly HttpListener _listener = new();
        readonly ConcurrentDictionary<Session, byte> _sessions = new();
        readonly CancellationTokenSource _stop = new();

        public int Port { get; }
        public string Address => $"ws://127.0.0.1:{Port}/ws";
        public string Token { get; } = Guid.NewGuid().ToString("N");
        public string Epoch { get; private set; } = Guid.NewGuid().ToString("N")[..8];

        /// <summary>Refuse every connect with 403, as for a revoked token.</summary>
        public bool Refusing { get; set; }

        /// <summary>Leave sets and acts unanswered.</summary>
        public bool Muted { get; set; }

        /// <summary>Connections made so far, and the lines each client sent, for the host to read.</summary>
        public int Connects, Closes;
        public readonly ConcurrentQueue<string> Received = new();

        public string Status => $"gate: {Connects} connection(s), {_sessions.Count} open, {Closes} closed by the client; received "
            + string.Join(", ", Received.Select(r => JsonNode.Parse(r)?["t"]?.GetValue<string>()).GroupBy(t => t).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"));

        public Gate(CharacterState state)
        {
            _state = state;
            Port = FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/ws/");
            _listener.Start();
            _state.Changed += sections => { foreach (var s in _sessions.Keys) s.Push(sections); };
            _ = Task.Run(AcceptLoop);
        }

        static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Accept(context));
            }
        }

        async Task Accept(HttpListenerContext context)
        {
            var auth = context.Request.Headers["Authorization"];
            if (!context.Request.IsWebSocketRequest || Refusing || auth != "Qualenia " + Token)
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                return;
            }
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            Interlocked.Increment(ref Connects);
            var session = new Session(this, ws, context);
            _sessions[session] = 0;
            try { await session.Run(_stop.Token); }
            catch (Exception) { }
            finally { _sessions.TryRemove(session, out _); ws.Dispose(); }
        }

        /// <summary>Drops every connection without a close frame, as a crashed gate does.</summary>
        public void Drop()
        {
            foreach (var s in _sessions.Keys) s.Abort();
        }

        /// <summary>The server restarted: a new epoch, and every connection dropped.</summary>
        public void Restart()
        {
            Epoch = Guid.NewGuid().ToString("N")[..8];
            Drop();
        }

        public void Dispose()
        {
            _stop.Cancel();
            Drop();
            _listener.Close();
        }

        /// <summary>One client's connection.</summary>
        sealed class Session
        {
            readonly Gate _gate;
            readonly WebSocket _ws;
            readonly HttpListenerContext _context;
            readonly SemaphoreSlim _sending = new(1, 1);
            readonly HashSet<string> _subs = new();

            public Session(Gate gate, WebSocket ws, HttpListenerContext context) { _gate = gate; _ws = ws; _context = context; }

            /// <summary>Cuts the connection under the socket.</summary>
            public void Abort()
            {
                _context.Response.Abort();
                _ws.Abort();
            }

            public async Task Run(CancellationToken ct)
            {
                var buffer = new byte[65536];
                var message = new StringBuilder();
                while (_ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(buffer, ct);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        Interlocked.Increment(ref _gate.Closes);
                        await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                        return;
                    }
                    message.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    var text = message.ToString();
                    message.Clear();
                    _gate.Received.Enqueue(text);
                    await Handle(JsonNode.Parse(text).AsObject());
                }
            }

            async Task Send(JsonObject m)
            {
                var bytes = Encoding.UTF8.GetBytes(m.ToJsonString());
                await _sending.WaitAsync();
                try { if (_ws.State == WebSocketState.Open) await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { _sending.Release(); }
            }

            static string Delivery(string section) =>
                Core.Contains(section) ? "core" : Pull.Contains(section) ? "pull" : "sub";

            JsonObject Body(string section, JsonObject have)
            {
                var state = _gate._state;
                lock (state)
                {
                    var body = new JsonObject { ["rev"] = state.Rev(section), ["crev"] = state.Crev(section) };
                    if (have?[section]?.GetValue<string>() == state.Crev(section)) body["unchanged"] = true;
                    else body["data"] = state[section]?.DeepClone() ?? new JsonObject();
                    return body;
                }
            }

            async Task Snapshot(JsonObject m, bool subscribe)
            {
                var sections = new JsonObject();
                foreach (var name in (m["sections"] as JsonArray ?? new JsonArray()).Select(n => n.GetValue<string>()))
                {
                    if (_gate._state[name] == null) continue;
                    if (subscribe) lock (_subs) _subs.Add(name);
                    sections[name] = Body(name, m["have"] as JsonObject);
                }
                await Send(new JsonObject { ["t"] = "snapshot", ["id"] = m["id"]?.DeepClone(), ["epoch"] = _gate.Epoch, ["sections"] = sections });
            }

            /// <summary>Whole-section deltas of what changed, for the sections this client holds.</summary>
            public void Push(IReadOnlyList<string> changed)
            {
                var sections = new JsonObject();
                foreach (var name in changed)
                {
                    bool held;
                    lock (_subs) held = Core.Contains(name) || _subs.Contains(name);
                    if (!held) continue;
                    var state = _gate._state;
                    lock (state) sections[name] = new JsonObject { ["rev"] = state.Rev(name), ["data"] = state[name]?.DeepClone() };
                }
                if (sections.Count > 0) _ = Send(new JsonObject { ["t"] = "delta", ["epoch"] = _gate.Epoch, ["sections"] = sections });
            }

            async Task Handle(JsonObject m)
            {
                var id = m["id"]?.DeepClone();
                switch (m["t"]?.GetValue<string>())
                {
                    case "hello":
                        var advertised = new JsonObject();
                        foreach (var name in _gate._state.Names) advertised[name] = Delivery(name);
                        await Send(new JsonObject
                        {
                            ["t"] = "ready", ["v"] = 1, ["epoch"] = _gate.Epoch, ["sections"] = advertised,
                            ["actions"] = new JsonArray("class.select", "class.change", "class.spell", "stats.choose", "stats.reset",
                                "fam.bind", "fam.unbind", "fam.call", "fam.combat", "fam.move", "fam.delete", "fam.prestige", "fam.shiny",
                                "fam.echoes", "fam.claim", "box.add", "box.rename", "box.delete", "quest.track", "prestige", "exo.form", "exo.stat"),
                        });
                        break;
                    case "get": await Snapshot(m, false); break;
                    case "sub": await Snapshot(m, true); break;
                    case "unsub":
                        lock (_subs) foreach (var n in m["sections"] as JsonArray ?? new JsonArray()) _subs.Remove(n.GetValue<string>());
                        break;
                    case "ping": await Send(new JsonObject { ["t"] = "pong" }); break;
                    case "set":
                        if (_gate.Muted) break;
                        var refused = m["section"]?.GetValue<string>() == "prefs"
                            ? _gate._state.SetPref(m["key"]?.GetValue<string>(), m["value"])
                            : "invalid_args";
                        await Result(id, refused, null);
                        break;
                    case "act":
                        if (_gate.Muted) break;
                        var (refusal, data) = _gate._state.Act(m["action"]?.GetValue<string>(), m["args"] as JsonObject);
                        await Result(id, refusal, data);
                        break;
                    default:
                        await Send(new JsonObject { ["t"] = "error", ["id"] = id, ["code"] = "unknown_message" });
                        break;
                }
            }

            Task Result(JsonNode id, string refusal, JsonObject data) => Send(new JsonObject
            {
                ["t"] = "result", ["id"] = id, ["status"] = refusal == null ? "ok" : "rejected", ["code"] = refusal, ["data"] = data,
            });
        }
    }
}
