using System;
using System.Collections.Generic;

namespace PrivaFen.Services
{
    /// <summary>
    /// v1 of the privafen protocol, owned once for every game that speaks it.
    /// It is pure - no sockets, no files, no Unity, no game types - so each game
    /// keeps its own server client and hands this object the text it reads and
    /// the text it would send.
    ///
    /// Nothing here is specific to one game.  A message this client does not
    /// recognise is ignored, and a section the server does not carry is never
    /// asked of it.
    /// </summary>
    internal sealed class QualeniaProtocolClient
    {
        public const int Version = 1;

        /// <summary>
        /// How many times one section is asked again reactively in a minute,
        /// after a gap or a rejected get.  Above that the section is marked
        /// unavailable and left alone until the next reconnect, so a section
        /// the server cannot serve is not turned into a busy loop - and the
        /// counter decays, so a one-off burst of gaps does not sit there
        /// poisoning the section all evening.
        /// </summary>
        public const int MaxResyncsPerMinute = 6;

        /// <summary>How long a set waits for its result before being resent, and the same again before re-reading.</summary>
        public static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(5);

        /// <summary>How long a subscription lingers after its last user goes, so a control that blinks off and straight back on does not pay an unsubscribe and a full snapshot both ways.</summary>
        public static readonly TimeSpan UnsubLinger = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Whether routine traffic is logged: answered sets, snapshots and
        /// prefs deltas.  Rejected sets are logged either way.
        /// </summary>
        public static Func<bool> LogSnapshots = () => false;
        private readonly string _client, _game;
        private readonly Func<DateTime> _now;
        private readonly string _idPrefix;
        private int _counter;

        public bool Ready { get; private set; }
        public string Epoch { get; private set; }
        public readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>(StringComparer.Ordinal);
        public readonly HashSet<string> Unavailable = new HashSet<string>(StringComparer.Ordinal);
        public readonly List<string> Notes = new List<string>();

        /// <summary>What is asked of a server that advertised no sections.</summary>
        static readonly string[] V1Sections = { "prefs" };

        public enum Delivery { Core, Sub, Pull }

        /// <summary>The server's own word for how each section is delivered, read from `ready`.  Empty when the server advertised none - a v1 daemon - and then only the v1 section is known.</summary>
        public readonly Dictionary<string, Delivery> Advertised = new Dictionary<string, Delivery>(StringComparer.Ordinal);

        /// <summary>People asking, per live section: the sidebar and whatever panel is open.  When the last one stops, the subscription is dropped - on this client and, through a linger, on the server.</summary>
        readonly Dictionary<string, int> _subRefs = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>When each parked subscription is let go, and what cancels a pending release - another acquire.</summary>
        readonly Dictionary<string, DateTime> _releaseAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>Sections we have a subscription on: re-subscribed, or got afresh, after a reconnect, and unsubscribed only when their last user is done with them.</summary>
        readonly HashSet<string> _subscribed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>When (now) each outstanding get or sub was sent, so one that is never answered is asked again instead of blocking its section forever.</summary>
        readonly Dictionary<string, DateTime> _getSentAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>Jitter for the retry delay after a rejected get; replaceable so a test can pin it.</summary>
        public static Func<double> Random01 = () => Random.Shared.NextDouble();

        /// <summary>A get the server never answers is asked again: it restarted between the hello and the answer, it dropped the id, or the reply was lost.  Without this the section never resyncs and its gate stays shut for the whole session.</summary>
        public static readonly TimeSpan GetTimeout = TimeSpan.FromSeconds(10);

        /// <summary>The first wait before a rejected get is asked again, doubled for each recent resync.</summary>
        static readonly TimeSpan ErrorRetryBase = TimeSpan.FromSeconds(2);

        /// <summary>A section's rev, content revision and data as of its last accepted snapshot or delta.</summary>
        public sealed class Section
        {
            /// <summary>
            /// Rev orders snapshots and deltas; Crev stays null when the server gave none.
            /// </summary>
            public int Rev;
            public string Crev;
            public Dictionary<string, object> Data = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Sends is 1 after the first send and 2 after the one resend.
        /// </summary>
        sealed class Pending
        {
            public string Id, Section, Key, Message;
            public string[] ReRead;
            public DateTime SentAt;
            public int Sends;
        }
        /// <summary>
        /// Several sections can map to the same get id when they were asked for together.
        /// </summary>
        readonly Dictionary<string, string> _pendingGet = new Dictionary<string, string>(StringComparer.Ordinal); // section -> get id
        /// <summary>
        /// Send times of recent resyncs per section, oldest first, for the per-minute budget.
        /// </summary>
        readonly Dictionary<string, Queue<DateTime>> _resyncs = new Dictionary<string, Queue<DateTime>>(StringComparer.Ordinal);
        readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>(StringComparer.Ordinal);

        /// <summary>
        /// Fires when a section's data changes, when it is dropped, and when
        /// it becomes unavailable.
        /// </summary>
        public event Action<string> SectionChanged;

        /// <summary>
        /// Fires when the server's epoch differs from one held before: the
        /// server restarted, and everything held from the old session has
        /// been discarded.
        /// </summary>
        public event Action EpochChanged;

        /// <summary>A set's or action's key, then its status and code: the server's, or unknown/error when no result settled it.</summary>
        public event Action<string, string, string> SetOutcome;

        /// <summary>A result's own data, for actions whose reply is not a resync.</summary>
        public event Action<string, Dictionary<string, object>> ResultData;

        /// <summary>The verb's id - what Act returned and result.act names - then its verdict.</summary>
        public event Action<string, string, string, string, Dictionary<string, object>> ActOutcome;

        /// <summary>
        /// Whether the server carries a section.
        /// </summary>
        public bool Offers(string section) =>
            // Nothing advertised means a v1 server, and that server carries only prefs.
            Advertised.Count == 0 ? section == "prefs" : Advertised.ContainsKey(section);

        /// <summary>The verbs the server carries: one message for all of them, rather than a verb each in caps.</summary>
        public readonly HashSet<string> Actions = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Forgets what was said to a server that is no longer there: pulls,
        /// subscriptions and the ready.  Sets and actions still waiting for
        /// their result finish as unknown.
        /// </summary>
        public void MarkDisconnected()
        {
            // Sections, Epoch and the subscription counts are kept. Snapshots stay readable, and
            // the next ready re-subscribes whatever is still held.
            Ready = false;
            Unavailable.Clear();
            _pendingGet.Clear();
            _getSentAt.Clear();
            _retryAt.Clear();
            _subscribed.Clear();
            // Copied and cleared before any handler runs, so a handler that calls Set or IsPending
            // sees no stale entries.
            var lost = new List<Pending>(_pending.Values);
            _pending.Clear();
            foreach (var p in lost)
            {
                // Unknown is what it is at every site, so it is said - not the seconds a timeout would have taken.
                Notes.Add($"set {p.Key} ({p.Id}): link dropped before the result; outcome unknown");
                // SetOutcome fires for acts too, keyed by the verb.
                SetOutcome?.Invoke(p.Key, "unknown", "disconnected");
                if (p.Section == "act") ActOutcome?.Invoke(p.Id, p.Key, "unknown", "disconnected", null);
            }
        }

        public QualeniaProtocolClient(string client, string game, Func<DateTime> now, string idPrefix)
        {
            _client = client; _game = game; _now = now; _idPrefix = idPrefix;
        }

        /// <summary>
        /// The counter is bumped before use, so ids run prefix-1, prefix-2 and so on, unique only
        /// within this instance.
        /// </summary>
        string NextId() => _idPrefix + "-" + (++_counter);

        /// <param name="expect">
        /// Revision the caller is moving from.
        /// </param>
        /// <summary>
        /// Returns the message to send, or null when there is no ready session
        /// to receive it.
        /// </summary>
        public string Set(string section, string key, object value,
                          int? expect = null)
        {
            // Nothing is recorded as pending when the message is not produced.
            if (!Ready) return null;
            var msg = new Dictionary<string, object>
            {
                ["t"] = "set", ["id"] = NextId(),
                ["section"] = section, ["key"] = key, ["value"] = value,
            };
            if (expect.HasValue) msg["expect"] = expect.Value;
            var id = (string)msg["id"];
            var text = QualeniaJson.Write(msg);
            // The written section is the one re-read when the result goes missing.
            _pending[id] = new Pending
            {
                Id = id, Section = section, Key = key, Message = text,
                SentAt = _now(), Sends = 1, ReRead = new[] { section },
            };
            return text;
        }

        /// <summary>The id of the act() this session last produced, or null - for a call site that needs to remember its own.</summary>
        public string LastActId { get; private set; }

        /// <summary>Whether a set or action for this section and key is still waiting for its result.</summary>
        public bool IsPending(string section, string key)
        {
            foreach (var p in _pending.Values)
                if (p.Section == section && p.Key == key) return true;
            return false;
        }

        /// <summary>Whether the server offers an action - and only then may a client send it, since a verb nobody implements is refused.</summary>
        public bool OffersAct(string action) => Ready && Actions.Contains(action);

        /// <param name="action">Which verb: every affordance in the browser is one of these, so there is one wire message for all of them.</param>
        /// <param name="args">The verb's own fields, read against what hello advertised.</param>
        /// <param name="expect">What must be true when it lands - the optimistic concurrency the sets already use.</param>
        /// <returns>The message to send, or null when there is no ready session.</returns>
        public string Act(string action, Dictionary<string, object> args,
                          Dictionary<string, object> expect = null)
        {
            // Cleared first, so a refused act leaves null rather than the previous id.
            LastActId = null;
            if (!OffersAct(action)) return null;
            var msg = new Dictionary<string, object>
            {
                ["t"] = "act", ["id"] = NextId(), ["action"] = action, ["args"] = args,
            };
            if (expect != null) msg["expect"] = expect;
            var id = (string)msg["id"];
            var text = QualeniaJson.Write(msg);
            _pending[id] = new Pending
            {
                Id = id, Section = "act", Key = action, Message = text,
                SentAt = _now(), Sends = 1, ReRead = ConfirmedBy(action),
            };
            LastActId = id;
            return text;
        }

        /// <summary>
        /// The sections a verb's effect shows up in, so a lost result can be
        /// settled by reading them rather than by retrying a write the server
        /// cannot have applied exactly once.  An unknown verb names char and
        /// tracks.
        /// </summary>
        public static string[] ConfirmedBy(string action)
        {
            switch (action)
            {
                case "fam.bind": case "fam.move": case "fam.unbind": case "fam.delete": case "fam.prestige":
                    return new[] { "fam", "boxes" };
                case "fam.call": case "fam.combat":
                    return new[] { "fam" };
                case "box.delete": case "box.rename": case "box.add":
                    return new[] { "boxes" };
                case "quest.track":
                    return new[] { "quests" };
                case "fam.echoes": case "fam.claim":
                    return new[] { "echoes", "boxes" };
                case "exo.form": case "exo.stat":
                    return new[] { "exo" };
                default:
                    return new[] { "char", "tracks" };
            }
        }

        /// <summary>
        /// What this client may send right now: results overdue get a resend
        /// (the same id - the server dedupes) and then a re-read, and anything
        /// still unanswered after that finishes as an unknown - a frozen UI is
        /// what missing results used to cause.
        /// </summary>
        public List<string> Tick()
        {
            var outgoing = new List<string>();
            var now = _now();
            FlushReleases(now, outgoing);
            ExpireGets(now, outgoing);
            FlushRetries(now, outgoing);
            if (_pending.Count == 0) return outgoing;
            // Iterates a copy, since settled entries are removed from _pending inside the loop.
            foreach (var p in new List<Pending>(_pending.Values))
            {
                // A set or act gets two chances. Sent at t=0, it is resent at t=5 s and given up
                // as unknown at t=10 s.
                if (now - p.SentAt < ResultTimeout) continue;
                if (p.Sends == 1)
                {
                    p.Sends = 2;
                    p.SentAt = now;
                    Notes.Add($"set {p.Key} ({p.Id}): no result in {ResultTimeout.TotalSeconds:F0} s, resending with the same id");
                    outgoing.Add(p.Message);
                    continue;
                }
                _pending.Remove(p.Id);
                Notes.Add($"{p.Section} {p.Key} ({p.Id}): still no result; outcome unknown, re-reading {string.Join(", ", p.ReRead)}");
                SetOutcome?.Invoke(p.Key, "unknown", "timeout");
                if (p.Section == "act") ActOutcome?.Invoke(p.Id, p.Key, "unknown", "timeout", null);
                var reread = new List<string>();
                foreach (var name in p.ReRead)
                    if (Sections.ContainsKey(name) && !_pendingGet.ContainsKey(name)) reread.Add(name);
                if (reread.Count > 0) outgoing.Add(Get(reread));
            }
            return outgoing;
        }

        /// <summary>Retries scheduled after a rejected get, and whether each comes back as a sub rather than a get, so the updates keep coming after the answer.</summary>
        readonly Dictionary<string, (DateTime At, bool Resubscribe)> _retryAt = new(StringComparer.Ordinal);

        /// <summary>Retries scheduled for now or earlier, sent and dropped.</summary>
        void FlushRetries(DateTime now, List<string> outgoing)
        {
            if (_retryAt.Count == 0) return;
            // Iterates a copy, since due entries are removed while walking.
            foreach (var retry in new List<KeyValuePair<string, (DateTime At, bool Resubscribe)>>(_retryAt))
            {
                if (now < retry.Value.At) continue;
                // Removed before Resync for the same reason: Resync refuses a name that still has
                // a retry scheduled.
                _retryAt.Remove(retry.Key);
                if (!Ready) continue;       // one disconnect clears the lot; a later reply must not bring a name back
                // A resubscribe is only worth sending while the section is still subscribed and someone holds it.
                if (retry.Value.Resubscribe && (!_subscribed.Contains(retry.Key) || !_subRefs.TryGetValue(retry.Key, out var refs) || refs <= 0))
                    continue;
                // The gap seen is recorded as rev 0 because a retry has no delta behind it.
                Resync(retry.Key, Sections.TryGetValue(retry.Key, out var sec) ? sec.Rev : 0, 0, outgoing, retry.Value.Resubscribe);
            }
        }

        void OnError(Dictionary<string, object> m)
        {
            var code = QualeniaJson.Str(m, "code");
            var errId = QualeniaJson.Str(m, "id");
            Notes.Add($"server error {code}{(errId != null ? " for " + errId : "")}");
            // A rejected get must not keep its id in _pendingGet, or the section it feeds skips every resync for the rest of the session.  Forget the id and let the count drive the retry.
            if (errId == null) return;
            if (_pending.Remove(errId, out var rejected))
            {
                // An action is settled by its verb the same as a set is.
                SetOutcome?.Invoke(rejected.Key, "error", code);
                if (rejected.Section == "act") ActOutcome?.Invoke(errId, rejected.Key, "error", code, null);
                return;
            }
            // A get is untracked in _pending; match it by id instead.
            List<string> sections = null;
            // One get id can cover several sections, so every section it was asked for is
            // rescheduled.
            foreach (var kv in _pendingGet) if (kv.Value == errId) (sections ??= new()).Add(kv.Key);
            if (sections == null) return;
            _getSentAt.Remove(errId);
            var now = _now();
            foreach (var name in sections)
            {
                // Cleared first so the scheduled retry is the only thing that reopens the section;
                // a get still recorded here would block every resync of it.
                _pendingGet.Remove(name);
                if (_retryAt.ContainsKey(name)) continue;   // already scheduled
                // Resubscribe if the section is live on this connection - re-reading it would end its updates at that answer.
                var resub = Advertised.TryGetValue(name, out var kind) && kind == Delivery.Sub && _subscribed.Contains(name);
                // Back off by how often the section was resynced in the last minute, with jitter.
                var recent = 0;
                if (_resyncs.TryGetValue(name, out var stamps))
                    foreach (var t in stamps) if (now - t <= TimeSpan.FromMinutes(1)) recent++;
                // Backoff is 2 s doubled per resync in the last minute, capped at the retry
                // ceiling, then scaled by a jitter factor between 0.75 and 1.25. With two recent
                // resyncs that is 2 × 4 = 8 s, sent somewhere from 6 to 10 s later.
                var delay = Math.Min(QualeniaRetryPolicy.Ceiling.TotalSeconds, ErrorRetryBase.TotalSeconds * Math.Pow(2, recent)) * (0.75 + Random01() * 0.5);
                _retryAt[name] = (now + TimeSpan.FromSeconds(delay), resub);
                Notes.Add($"{name}: asking again in {delay:F0} s");
            }
        }

        void ExpireGets(DateTime now, List<string> outgoing)
        {
            if (_getSentAt.Count == 0) return;
            List<string> stale = null;
            foreach (var kv in _pendingGet)
                if (_getSentAt.TryGetValue(kv.Value, out var t) && now - t >= GetTimeout)
                    (stale ??= new()).Add(kv.Key);
            // Ids no pending section points at are done with - forgetting them is what the next pass would do, and the reply that does arrive is then ignored rather than read against a settled ledger.
            foreach (var id in new List<string>(_getSentAt.Keys))
                if (!_pendingGet.ContainsValue(id) || (stale != null && now - _getSentAt[id] >= GetTimeout))
                    _getSentAt.Remove(id);
            if (stale == null) return;
            foreach (var name in stale)
            {
                // The id is forgotten before Resync, whose guard would otherwise see the open get
                // and send nothing.
                _pendingGet.Remove(name);
                Notes.Add($"{name}: no answer to its get in {GetTimeout.TotalSeconds:F0} s; asking again");
                var resub = Advertised.TryGetValue(name, out var kind) && kind == Delivery.Sub && _subscribed.Contains(name);
                Resync(name, Sections.TryGetValue(name, out var sec) ? sec.Rev : 0, 0, outgoing, resub);
            }
        }

        void OnResult(Dictionary<string, object> m, List<string> outgoing)
        {
            var id = QualeniaJson.Str(m, "id");
            // A result for an id not pending is ignored; disconnect or timeout has already settled
            // it.
            if (id == null || !_pending.Remove(id, out var done)) return;

            // One line per answered set - routine steering of a live game reads
            // as noise next to the session's other traffic, though a rejected
            // or stale one is always worth keeping.
            var status = QualeniaJson.Str(m, "status");
            var code = QualeniaJson.Str(m, "code");
            if (status != "ok" || LogSnapshots())
                Notes.Add($"set {done.Key} ({id}): {status}{(code != null ? " " + code : "")}");

            if (code == "stale_revision")
            {
                // The control disagrees with the game and snaps: re-read what
                // the write touches, unless a get for it is already open.
                var still = new List<string>();
                foreach (var name in done.ReRead)
                    // act re-reads only sections this client still holds.
                    if (!_pendingGet.ContainsKey(name)) { if (done.Section != "act" || Sections.ContainsKey(name)) still.Add(name); }
                if (still.Count > 0) outgoing.Add(Get(still));
            }
            SetOutcome?.Invoke(done.Key, status, code);
            // Result data reaches handlers only on ok.
            if (status == "ok" && m.TryGetValue("data", out var d) && d is Dictionary<string, object> dict)
                ResultData?.Invoke(done.Key, dict);
            if (done.Section == "act")
                ActOutcome?.Invoke(id, done.Key, status, code, status == "ok"
                    && m.TryGetValue("data", out var data) ? data as Dictionary<string, object> : null);
        }


        public string Hello() =>
            QualeniaJson.Write(new Dictionary<string, object>
            {
                ["t"] = "hello",
                ["v"] = new List<object> { Version },
                ["caps"] = new List<object>(),
                ["client"] = _client,
                ["game"] = _game,
            });

        /// <returns>Messages to send in response (an ack, a fetch, a resync).</returns>
        public List<string> Handle(Dictionary<string, object> m)
        {
            var outgoing = new List<string>();
            // A message type not listed is ignored.
            switch (QualeniaJson.Str(m, "t"))
            {
                case "ready":    OnReady(m, outgoing); break;
                case "snapshot": OnSnapshot(m, outgoing); break;
                case "delta":    OnDelta(m, outgoing); break;
                case "error":    OnError(m); break;
                case "result":   OnResult(m, outgoing); break;
                case "pong":     break;
            }
            return outgoing;
        }

        void OnReady(Dictionary<string, object> m, List<string> outgoing)
        {
            // A ready of any other version leaves Ready false, so Set and Act keep returning null.
            if (!QualeniaJson.TryInt(m, "v", out var v) || v != Version)
            {
                Notes.Add("ready with an unexpected version; ignoring");
                return;
            }
            Ready = true;
            // The epoch is adopted before the advertisement is rebuilt. The first epoch seen
            // clears held state without raising EpochChanged.
            AdoptEpoch(QualeniaJson.Str(m, "epoch"));
            Advertised.Clear();
            Actions.Clear();
            if (m.TryGetValue("actions", out var al) && al is List<object> alist)
                foreach (var a in alist) if (a is string s && s.Length <= 32) Actions.Add(s);
            if (QualeniaJson.Obj(m, "sections") is { } secs)
                foreach (var kv in secs)
                    switch (kv.Value as string)
                    {
                        case "core": Advertised[kv.Key] = Delivery.Core; break;
                        case "sub":  Advertised[kv.Key] = Delivery.Sub;  break;
                        case "pull": Advertised[kv.Key] = Delivery.Pull; break;
                    }
            FetchAll(outgoing);
        }

        /// <summary>What a fresh session is asked for: the core sections and the eager pulls in one get, then the live sections someone still holds in one sub.</summary>
        void FetchAll(List<string> outgoing)
        {
            // A v1 server advertises nothing and is asked only for prefs.
            if (Advertised.Count == 0)
            {
                outgoing.Add(Get(V1Sections));
                return;
            }
            var eager = new List<string>();
            foreach (var kv in Advertised)
                if (kv.Value == Delivery.Core || (kv.Value == Delivery.Pull && !OnDemand(kv.Key)))
                    eager.Add(kv.Key);
            if (eager.Count > 0) outgoing.Add(Get(eager));
            var live = new List<string>();
            // Live sections are re-subscribed only while someone holds them; a released one waits
            // for its next acquire.
            foreach (var kv in _subRefs)
                if (kv.Value > 0 && Advertised.TryGetValue(kv.Key, out var kind) && kind == Delivery.Sub)
                    live.Add(kv.Key);
            if (live.Count > 0) outgoing.Add(Sub(live));
        }

        /// <summary>Whether a pull section waits until someone opens it rather than being fetched with the ready.  Only config is fetched eagerly.</summary>
        public static bool OnDemand(string section) => section != "config";

        /// <summary>One pull, once someone wants the section.  No-op while it is unavailable, a get is already open for it or a retry is scheduled.</summary>
        public List<string> Pull(string section)
        {
            var outgoing = new List<string>();
            // Only advertised pull sections can be pulled; anything else yields no message.
            if (!Ready || !Advertised.TryGetValue(section, out var kind) || kind != Delivery.Pull) return outgoing;
            if (Unavailable.Contains(section) || _pendingGet.ContainsKey(section) || _retryAt.ContainsKey(section)) return outgoing;
            outgoing.Add(Get(new[] { section }));
            return outgoing;
        }

        /// <summary>A live section gains a user: get it and subscribe on first use, cancel a pending linger on reuse.</summary>
        public List<string> Acquire(string section)
        {
            var outgoing = new List<string>();
            // Counted even for sections that are not Sub, so a later ready can pick them up if
            // they become live.
            _subRefs[section] = (_subRefs.TryGetValue(section, out var n) ? n : 0) + 1;
            _releaseAt.Remove(section);
            // One sub per section per connection; further acquires only bump the count.
            if (Ready && !_subscribed.Contains(section) && Advertised.TryGetValue(section, out var kind) && kind == Delivery.Sub)
                outgoing.Add(Sub(new[] { section }));
            return outgoing;
        }

        /// <summary>Last user of a section gone: drop the subscription after a linger.  The snapshot stays readable meanwhile - a closed panel still answers its last question.</summary>
        public void Release(string section)
        {
            // A release with no matching acquire is ignored, so the count never goes below zero.
            if (!_subRefs.TryGetValue(section, out var n) || n <= 0) return;
            _subRefs[section] = --n;
            // Only the step to zero parks the section; earlier releases just count down.
            if (n == 0) _releaseAt[section] = _now() + UnsubLinger;
        }

        void FlushReleases(DateTime now, List<string> outgoing)
        {
            if (_releaseAt.Count == 0) return;
            var unsub = new List<object>();
            foreach (var kv in new List<KeyValuePair<string, DateTime>>(_releaseAt))
            {
                if (now < kv.Value) continue;
                _releaseAt.Remove(kv.Key);
                // The deadline passed, but a reader came back, so the subscription and snapshot
                // stay.
                if (_subRefs.TryGetValue(kv.Key, out var n) && n > 0) continue;   // a reader came back inside the window
                // The unsub is sent only on a ready link. _subscribed is cleared either way, since
                // a disconnect already ended the subscription.
                if (_subscribed.Remove(kv.Key) && Ready) unsub.Add(kv.Key);
                // Nobody holds it, so its snapshot goes too: a panel opened again must read it afresh.
                if (Sections.Remove(kv.Key)) SectionChanged?.Invoke(kv.Key);
            }
            if (unsub.Count > 0)
                outgoing.Add(QualeniaJson.Write(new Dictionary<string, object> { ["t"] = "unsub", ["sections"] = unsub }));
        }

        string Sub(IEnumerable<string> sections)
        {
            var id = NextId();
            // A sub is tracked like a get, so its first snapshot clears it and a missing one
            // expires.
            _getSentAt[id] = _now();
            var names = new List<object>();
            foreach (var s in sections)
            {
                _pendingGet[s] = id;
                _subscribed.Add(s);
                names.Add(s);
            }
            return QualeniaJson.Write(new Dictionary<string, object> { ["t"] = "sub", ["id"] = id, ["sections"] = names });
        }

        /// <summary>
        /// The session an epoch names.  A change invalidates everything held
        /// from before: a rev below the one held is what that looks like from
        /// inside, so counters alone bury a restart past every snapshot the
        /// panels are waiting on.
        /// </summary>
        bool AdoptEpoch(string epoch)
        {
            // A message without an epoch never counts as a restart.
            if (epoch == null || epoch == Epoch) return false;
            var restarted = Epoch != null;
            Epoch = epoch;
            Sections.Clear();
            _pendingGet.Clear();
            _getSentAt.Clear();
            _retryAt.Clear();
            Unavailable.Clear();
            if (restarted)
            {
                Notes.Add($"server epoch changed to {epoch}: state discarded");
                EpochChanged?.Invoke();
            }
            return restarted;
        }

        string Get(IEnumerable<string> sections)
        {
            var id = NextId();
            _getSentAt[id] = _now();
            var names = new List<object>();
            var have = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var s in sections)
            {
                _pendingGet[s] = id;
                names.Add(s);
                // A pull section whose crev this client knows may be answered with an unchanged marker instead of its data.
                if (KnownCrev(s) is { } crev) have[s] = crev;
            }
            var msg = new Dictionary<string, object>
            {
                ["t"] = "get",
                ["id"] = id,
                ["sections"] = names,
            };
            // Have is sent only when some crev is known; otherwise the server has nothing to
            // answer unchanged against.
            if (have.Count > 0) msg["have"] = have;
            return QualeniaJson.Write(msg);
        }

        /// <summary>The best crev this client can vouch for - held from this connection, else the survive-restart copy.</summary>
        string KnownCrev(string section)
        {
            // Only pull sections send a crev in have.
            if (!Advertised.TryGetValue(section, out var kind) || kind != Delivery.Pull) return null;
            if (Sections.TryGetValue(section, out var sec) && sec.Crev != null) return sec.Crev;
            return LoadCached?.Invoke(section)?.Crev;
        }

        /// <summary>A read of one pull section's stored copy, or null when the caller holds none.</summary>
        public Func<string, (string Crev, Dictionary<string, object> Data)?> LoadCached;

        /// <summary>The caller's cache slot for what the server returned.</summary>
        public Action<string, string, Dictionary<string, object>> SaveCached;

        void OnSnapshot(Dictionary<string, object> m, List<string> outgoing)
        {
            // A snapshot from a new session is not applied. Its rev would be read against the old
            // one, so everything is asked for afresh instead.
            if (AdoptEpoch(QualeniaJson.Str(m, "epoch")))
            {
                FetchAll(outgoing);
                return;
            }
            var id = QualeniaJson.Str(m, "id");
            if (QualeniaJson.Obj(m, "sections") is not { } secs) return;
            foreach (var kv in secs)
            {
                if (kv.Value is not Dictionary<string, object> body) continue;
                if (!QualeniaJson.TryInt(body, "rev", out var rev)) continue;
                // Only a reply to the get currently open clears it. A late reply to an older id
                // leaves the newer get open, to be answered or expired on its own.
                if (_pendingGet.TryGetValue(kv.Key, out var g) && g == id)
                    _pendingGet.Remove(kv.Key);

                // Rev guards real reorderings - a snapshot still in flight when
                // a delta overtook it - and re-gets mixing sections at different
                // revs, since those arrive independently rather than as one.
                if (Sections.TryGetValue(kv.Key, out var held) && rev < held.Rev) continue;

                var crev = QualeniaJson.Str(body, "crev");
                Dictionary<string, object> data = QualeniaJson.Obj(body, "data");
                // An unchanged marker answers the crev sent in `have`: the data comes from the copy held or the stored one.
                if (data == null && body.TryGetValue("unchanged", out var un) && un is bool b && b)
                {
                    // The unchanged marker must match the crev of whichever copy supplies the
                    // data; a copy at another crev is not used.
                    if (held != null && held.Crev == crev)
                        data = held.Data;
                    else if (LoadCached?.Invoke(kv.Key) is { } disk && disk.Crev == crev)
                        data = disk.Data;
                    if (data == null)
                    {
                        // An unchanged answer with nothing to apply it to would blank the section - re-read it in full, once.
                        Notes.Add($"snapshot {kv.Key}: unchanged {crev}, but no copy held; re-reading in full");
                        outgoing.Add(QualeniaJson.Write(new Dictionary<string, object>
                        {
                            ["t"] = "get", ["id"] = NoteGet(kv.Key), ["sections"] = new List<object> { kv.Key },
                        }));
                        continue;
                    }
                    if (LogSnapshots()) Notes.Add($"snapshot {kv.Key} rev {rev}: unchanged ({crev}), from cache");
                }
                else
                {
                    // A snapshot without data is held as an empty section, not skipped.
                    data ??= new Dictionary<string, object>(StringComparer.Ordinal);
                    // Only a snapshot carrying a crev can be answered unchanged later, so only
                    // those are stored.
                    if (crev != null) SaveCached?.Invoke(kv.Key, crev, data);
                    if (LogSnapshots()) Notes.Add($"snapshot {kv.Key} rev {rev}: {QualeniaJson.Write(data).Length} bytes");
                }

                // The held section is replaced wholesale rather than merged.
                Sections[kv.Key] = new Section { Rev = rev, Data = data, Crev = crev };
                SectionChanged?.Invoke(kv.Key);
            }
        }

        /// <summary>An unchanged marker with no prior copy: asked in full, and the new get id recorded so a reply to one already in flight is not mistaken for it.</summary>
        string NoteGet(string section)
        {
            var id = NextId();
            _getSentAt[id] = _now();
            _pendingGet[section] = id;
            return id;
        }

        void OnDelta(Dictionary<string, object> m, List<string> outgoing)
        {
            if (AdoptEpoch(QualeniaJson.Str(m, "epoch")))
            {
                FetchAll(outgoing);
                return;
            }
            if (QualeniaJson.Obj(m, "sections") is not { } secs) return;
            foreach (var kv in secs)
            {
                var name = kv.Key;
                if (kv.Value is not Dictionary<string, object> body) continue;
                if (!QualeniaJson.TryInt(body, "rev", out var rev)) continue;
                // An unavailable section takes no updates until reconnect clears the mark.
                if (Unavailable.Contains(name)) continue;
                // A delta needs a held snapshot to apply to, so one for a section not held is
                // dropped, as is one at or below the held rev.
                if (!Sections.TryGetValue(name, out var section) || rev <= section.Rev) continue;

                // A delta may carry the whole section instead of changes: adopt
                // it rather than asking for a resync nobody needed.
                if (QualeniaJson.Obj(body, "data") is { } value)
                {
                    // A whole-section delta replaces the data but keeps the held crev.
                    section.Rev = rev;
                    section.Data = value;
                    SectionChanged?.Invoke(name);
                    continue;
                }
                // Changes apply only on top of exactly the rev they were built from. Any other
                // base, a missing base or missing changes falls through to a resync.
                if (QualeniaJson.TryInt(body, "base", out var baseRev) && baseRev == section.Rev &&
                    QualeniaJson.Obj(body, "changes") is { } changes)
                {
                    // Each change adds or replaces one top-level key; keys not named keep their
                    // held value.
                    foreach (var c in changes) section.Data[c.Key] = c.Value;
                    section.Rev = rev;
                    if (name == "prefs" && LogSnapshots())
                        Notes.Add($"delta {name} {baseRev}->{rev}: {changes.Count} key(s)");
                    SectionChanged?.Invoke(name);
                    continue;
                }

                Resync(name, section.Rev, rev, outgoing);
            }
        }

        void Resync(string name, int held, int seen, List<string> outgoing, bool asSub = false)
        {
            // One get is one resync: a gap that arrives while one is open must
            // not send a second and spend the budget doubling itself.
            if (_pendingGet.ContainsKey(name) || _retryAt.ContainsKey(name)) return;
            if (!_resyncs.TryGetValue(name, out var stamps))
                _resyncs[name] = stamps = new Queue<DateTime>();
            var now = _now();
            while (stamps.Count > 0 && now - stamps.Peek() > TimeSpan.FromMinutes(1)) stamps.Dequeue();
            if (stamps.Count >= MaxResyncsPerMinute)
            {
                Unavailable.Add(name);
                Notes.Add($"{name}: too many resyncs; unavailable until reconnect");
                SectionChanged?.Invoke(name);   // let the sidebar say so
                return;
            }
            stamps.Enqueue(now);
            Notes.Add(asSub
                ? $"{name}: re-subscribing"
                : $"gap in {name}: held rev {held}, saw {seen}; resyncing");
            outgoing.Add(asSub ? Sub(new[] { name }) : Get(new[] { name }));
        }
    }
}
