/*
 * Each test exercises the protocol client on its own by building messages as JSON, with single
 * quotes swapped for double, and feeding them to Handle. Whatever Handle, Tick, Set or Act returns
 * is the text the client wants sent, and the tests parse that text back to check its type and
 * sections. Time comes from _now, which only the tests move, and jitter is pinned at 0.5. That
 * makes timed resends, backoff and lingers reproducible by advancing the clock and calling Tick.
 * The section cache is an in-memory dictionary wired to LoadCached and SaveCached, so whatever the
 * client persists can be inspected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrivaFen.Services;
using Xunit;

namespace PrivaFen.Tests;

public class ProtocolClientTests
{
    DateTime _now = new DateTime(2026, 1, 1, 12, 0, 0);
    readonly QualeniaProtocolClient _client;
    readonly Dictionary<string, (string Crev, Dictionary<string, object> Data)> _disk = new();

    public ProtocolClientTests()
    {
        // Random01 is static, so the pin reaches every client created afterwards, including the
        // extra ones made inside tests.
        QualeniaProtocolClient.Random01 = () => 0.5;
        _client = new QualeniaProtocolClient("privafen", "vrising", () => _now, "t");
        _client.LoadCached = s => _disk.TryGetValue(s, out var c) ? c : null;
        _client.SaveCached = (s, crev, data) => _disk[s] = (crev, data);
    }

    static Dictionary<string, object> Msg(string json)
    {
        Assert.True(QualeniaJson.TryParseObject(json.Replace('\'', '"'), out var m));
        return m;
    }

    static Dictionary<string, object> Sent(string text) => Msg(text);

    /// <summary>
    /// Advertises two actions and five sections, one of each mode (core, pull, sub), under the
    /// given epoch.
    /// </summary>
    List<string> Ready(string epoch = "e1") => _client.Handle(Msg(
        "{'t':'ready','v':1,'epoch':'" + epoch + "','actions':['fam.call','class.select']," +
        "'sections':{'char':'core','prefs':'core','config':'pull','stats':'pull','fam':'sub'}}"));

    /// <summary>A ready whose get is answered with empty sections at rev 0.</summary>
    void Connect()
    {
        // The get is answered with an empty rev-0 snapshot for every section it names, leaving the
        // client connected with nothing held.
        var get = Sent(Assert.Single(Ready()));
        foreach (string section in (List<object>)get["sections"]) Snapshot((string)get["id"], section, 0, "'data':{}");
    }

    List<string> Snapshot(string id, string section, int rev, string body) =>
        _client.Handle(Msg("{'t':'snapshot','id':'" + id + "','sections':{'" + section + "':{'rev':" + rev + "," + body + "}}}"));

    [Fact]
    public void ReadyAdvertisesSectionsAndActionsAndFetchesCoreAndEagerPulls()
    {
        var sent = Ready();
        Assert.True(_client.Ready);
        var get = Sent(Assert.Single(sent));
        Assert.Equal("get", get["t"]);
        // Only char, prefs and config are fetched. stats is offered but waits for a Pull, fam
        // waits for an Acquire, and boxes was never advertised.
        Assert.Equal(new object[] { "char", "prefs", "config" }, ((List<object>)get["sections"]).ToArray());
        Assert.True(_client.Offers("stats"));
        Assert.False(_client.Offers("boxes"));
        Assert.True(_client.OffersAct("fam.call"));
        // An action not in the ready's list yields null, so nothing is sent.
        Assert.Null(_client.Act("fam.bind", new Dictionary<string, object>()));

        var v1 = new QualeniaProtocolClient("c", "g", () => _now, "v");
        // A ready with no sections list still makes the client ask for prefs and treat it as
        // offered.
        var asked = Sent(Assert.Single(v1.Handle(Msg("{'t':'ready','v':1}"))));
        Assert.Equal(new object[] { "prefs" }, ((List<object>)asked["sections"]).ToArray());
        Assert.True(v1.Offers("prefs"));

        var v2 = new QualeniaProtocolClient("c", "g", () => _now, "w");
        // A ready of version 2 is not accepted: nothing is sent, Ready stays false and Set has
        // nothing to send.
        Assert.Empty(v2.Handle(Msg("{'t':'ready','v':2}")));
        Assert.False(v2.Ready);
        Assert.Null(v2.Set("prefs", "k", true));
    }

    [Fact]
    public void SnapshotsApplyByRevAndUnchangedIsServedFromTheCache()
    {
        Connect();
        Snapshot("t-1", "char", 3, "'crev':'c3','data':{'lv':10}");
        // Rev 2 arriving after rev 3 is ignored, so the held data keeps level 10.
        Snapshot("t-1", "char", 2, "'data':{'lv':5}");
        Assert.Equal(3, _client.Sections["char"].Rev);
        Assert.Equal(10.0, _client.Sections["char"].Data["lv"]);
        Assert.Equal("c3", _disk["char"].Crev);

        // A pull section asked again sends the crev it holds, and an unchanged answer keeps the data.
        Snapshot("t-1", "config", 1, "'crev':'k1','data':{'max':{'lv':90}}");
        // Marking the client disconnected and clearing sections mimics a reconnect. The disk cache
        // still holds config's crev k1, so the new get reports it under have.
        _client.MarkDisconnected();
        _client.Sections.Clear();
        var get = Sent(Ready().First());
        Assert.Equal("k1", ((Dictionary<string, object>)get["have"])["config"]);
        Snapshot((string)get["id"], "config", 2, "'crev':'k1','unchanged':true");
        Assert.Equal(2, _client.Sections["config"].Rev);
        Assert.True(_client.Sections["config"].Data.ContainsKey("max"));

        // Unchanged against a crev nobody holds is asked again in full, not applied blank.
        var again = Snapshot("t-9", "stats", 1, "'crev':'zz','unchanged':true");
        Assert.False(_client.Sections.ContainsKey("stats"));
        Assert.False(Sent(Assert.Single(again)).ContainsKey("have"));
    }

    [Fact]
    public void DeltasApplyOnTheirBaseAndAGapResyncs()
    {
        Connect();
        Snapshot("t-1", "char", 3, "'data':{'lv':10,'cls':'a'}");
        // The base 3 equals the held rev, so the change is applied and keys it does not name, such
        // as cls, are kept.
        Assert.Empty(_client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':4,'base':3,'changes':{'lv':11}}}}")));
        Assert.Equal(11.0, _client.Sections["char"].Data["lv"]);
        Assert.Equal("a", _client.Sections["char"].Data["cls"]);

        // At or below the held rev: dropped.
        Assert.Empty(_client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':4,'base':3,'changes':{'lv':1}}}}")));
        Assert.Equal(11.0, _client.Sections["char"].Data["lv"]);

        // A base of 6 against a held rev of 4 is a gap: the delta is not applied and char alone is
        // fetched again.
        var gap = _client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':7,'base':6,'changes':{'lv':12}}}}"));
        var get = Sent(Assert.Single(gap));
        Assert.Equal("get", get["t"]);
        Assert.Equal(new object[] { "char" }, ((List<object>)get["sections"]).ToArray());
        Assert.Equal(4, _client.Sections["char"].Rev);
        // A second gap while that get is open sends nothing more.
        Assert.Empty(_client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':8,'base':7,'changes':{}}}}")));
    }

    [Fact]
    public void AnEpochChangeDiscardsHeldStateAndFetchesAgain()
    {
        var changed = 0;
        _client.EpochChanged += () => changed++;
        Connect();
        Snapshot("t-1", "char", 9, "'data':{'lv':10}");
        // A snapshot under a new epoch raises EpochChanged once and discards all held sections,
        // including the data it carried itself, before a fresh get is sent.
        var sent = _client.Handle(Msg("{'t':'snapshot','epoch':'e2','id':'x','sections':{'char':{'rev':1,'data':{'lv':1}}}}"));
        Assert.Equal(1, changed);
        Assert.Equal("e2", _client.Epoch);
        Assert.Empty(_client.Sections);
        Assert.Equal("get", Sent(Assert.Single(sent))["t"]);
    }

    [Fact]
    public void ASetIsResentAfterFiveSecondsAndSettledUnknownAfterTen()
    {
        var outcomes = new List<string>();
        _client.SetOutcome += (key, status, code) => outcomes.Add($"{key} {status} {code}");
        Connect();
        Snapshot("t-1", "prefs", 1, "'data':{'shiftLock':true}");
        var text = _client.Set("prefs", "shiftLock", false);
        Assert.True(_client.IsPending("prefs", "shiftLock"));

        // At 4 s nothing is due. At 5 s the identical text is resent, and at 10 s the set is given
        // up as unknown and prefs is reread.
        _now += TimeSpan.FromSeconds(4);
        Assert.Empty(_client.Tick());
        _now += TimeSpan.FromSeconds(1);
        Assert.Equal(text, Assert.Single(_client.Tick()));
        _now += TimeSpan.FromSeconds(5);
        var reread = Sent(Assert.Single(_client.Tick()));
        Assert.Equal(new object[] { "prefs" }, ((List<object>)reread["sections"]).ToArray());
        Assert.Equal(new[] { "shiftLock unknown timeout" }, outcomes);
        Assert.False(_client.IsPending("prefs", "shiftLock"));
    }

    [Fact]
    public void AnActSettlesByItsResultAndAStaleRevisionRereads()
    {
        var acts = new List<string>();
        _client.ActOutcome += (id, action, status, code, data) => acts.Add($"{id} {action} {status} {code} {data?["n"]}");
        Connect();
        Snapshot("t-1", "char", 1, "'data':{}");
        Sent(_client.Act("class.select", new Dictionary<string, object> { ["cls"] = "x" }));
        var id = _client.LastActId;
        // The ok result's data reaches ActOutcome, which is how n shows as 2.
        Assert.Empty(_client.Handle(Msg("{'t':'result','id':'" + id + "','status':'ok','data':{'n':2}}")));
        _client.Act("class.select", new Dictionary<string, object>());
        var second = _client.LastActId;
        // A stale_revision rejection sends nothing for the action itself; it triggers a reread
        // instead.
        var reread = _client.Handle(Msg("{'t':'result','id':'" + second + "','status':'rejected','code':'stale_revision'}"));
        // Only the held section of the two an unknown verb touches is asked again.
        Assert.Equal(new object[] { "char" }, ((List<object>)Sent(Assert.Single(reread))["sections"]).ToArray());
        // The empty code of the ok result and the missing data of the rejection leave blank
        // fields, hence the double spaces.
        Assert.Equal(new[] { $"{id} class.select ok  2", $"{second} class.select rejected stale_revision " }, acts);
    }

    [Fact]
    public void ARejectedGetBacksOffAndTheBudgetMarksTheSectionUnavailable()
    {
        Connect();
        var get = Sent(Assert.Single(_client.Pull("stats")));
        // A second pull while the first get is open sends nothing.
        Assert.Empty(_client.Pull("stats"));
        // Each refusal waits 2 s, doubled for each resync of the last minute (jitter pinned at 1).
        var waits = new List<double>();
        for (var i = 0; i < 3; i++)
        {
            _client.Handle(Msg("{'t':'error','id':'" + get["id"] + "','code':'bad'}"));
            Assert.Empty(_client.Pull("stats"));
            var waited = 0.0;
            List<string> sent;
            // The clock moves in half-second steps until Tick sends the retry, so each wait is
            // measured to the nearest 0.5 s.
            do { _now += TimeSpan.FromSeconds(0.5); waited += 0.5; sent = _client.Tick(); } while (sent.Count == 0);
            waits.Add(waited);
            get = Sent(Assert.Single(sent));
        }
        // With jitter at 1 the base wait is 2 s, doubled once per resync already in the minute: 2,
        // 4, then 8.
        Assert.Equal(new[] { 2.0, 4.0, 8.0 }, waits);

        // Gaps resync at most six times a minute; the seventh marks the section unavailable.
        Snapshot("t-1", "char", 1, "'data':{}");
        var rev = 1;
        for (var i = 0; i < 6; i++)
        {
            // Each delta's base sits four revs above the held rev, forcing a gap; the snapshot
            // answer then jumps rev by 10 so the next delta can gap again.
            var resync = Sent(Assert.Single(_client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':" + (rev + 5) + ",'base':" + (rev + 4) + ",'changes':{}}}}"))));
            rev += 10;
            Snapshot((string)resync["id"], "char", rev, "'data':{}");
        }
        // The clock has not moved, so this is the seventh gap in the same minute: nothing is sent
        // and char is marked unavailable.
        Assert.Empty(_client.Handle(Msg("{'t':'delta','sections':{'char':{'rev':" + (rev + 5) + ",'base':" + (rev + 4) + ",'changes':{}}}}")));
        Assert.Contains("char", _client.Unavailable);
    }

    [Fact]
    public void AReleasedSubscriptionLingersBeforeItsUnsubscribe()
    {
        Connect();
        // Acquire sends sub only for the first holder; the second call only adds a holder.
        var sub = Sent(Assert.Single(_client.Acquire("fam")));
        Assert.Equal("sub", sub["t"]);
        Assert.Empty(_client.Acquire("fam"));
        Snapshot((string)sub["id"], "fam", 1, "'data':{'n':'Wolf'}");
        _client.Release("fam");
        // Two releases balance the two acquires, which starts the linger.
        _client.Release("fam");
        _now += TimeSpan.FromSeconds(4);
        Assert.Empty(_client.Tick());
        // Acquired again inside the linger: nothing is sent, the snapshot stays.
        Assert.Empty(_client.Acquire("fam"));
        // Six seconds have now passed since the first release, but the re-acquire cancelled the
        // pending unsub.
        _now += TimeSpan.FromSeconds(2);
        Assert.Empty(_client.Tick());
        Assert.True(_client.Sections.ContainsKey("fam"));

        _client.Release("fam");
        // Five seconds after this release the unsub goes out and the section's data is dropped.
        _now += TimeSpan.FromSeconds(5);
        var unsub = Sent(Assert.Single(_client.Tick()));
        Assert.Equal("unsub", unsub["t"]);
        Assert.Equal(new object[] { "fam" }, ((List<object>)unsub["sections"]).ToArray());
        Assert.False(_client.Sections.ContainsKey("fam"));
    }
}
