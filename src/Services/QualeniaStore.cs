using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BepInEx;
using PrivaFen.Config;
using PrivaFen.Kit;
using PrivaFen.Utils;
using static PrivaFen.Services.QualeniaSections;

namespace PrivaFen.Services;

/// <summary>
/// The data the panels read. Primed by the push transport; a renderer must build its full list on each Changed.
/// </summary>
internal static class QualeniaStore
{
    /// <summary>
    /// Each one stays null until its section arrives, and again after Reset.
    /// </summary>
    internal static QualeniaSections.Config Config { get; private set; }
    internal static QualeniaSections.Char Char { get; private set; }
    internal static QualeniaSections.Tracks Tracks { get; private set; }
    internal static QualeniaSections.Fam Fam { get; private set; }
    internal static QualeniaSections.Quests Quests { get; private set; }
    internal static Dictionary<string, QualeniaSections.Track> Prof { get; private set; }
    internal static QualeniaSections.Boxes Boxes { get; private set; }
    internal static QualeniaSections.Echoes Echoes { get; private set; }
    internal static QualeniaSections.Exo Exo { get; private set; }
    internal static QualeniaSections.Stats Stats { get; private set; }
    internal static QualeniaSections.Boards Leaderboard { get; private set; }
    internal static QualeniaSections.Boards Collection { get; private set; }

    internal static event Action<string> Changed;

    internal static QualeniaLinkState State => QualeniaLink.State;

    internal static DateTime StaleSince => QualeniaLink.LiveLostAt;

    // A section is served while the link is live or reconnecting and its data has arrived.
    internal static bool Serves(string section) => (State is QualeniaLinkState.Live or QualeniaLinkState.Reconnecting) && Held(section);

    /// <summary>
    /// An unknown name is never held, so Serves is false for it.
    /// </summary>
    private static bool Held(string section) => section switch
    {
        "config" => Config != null,
        "char" => Char != null,
        "tracks" => Tracks != null,
        "fam" => Fam != null,
        "quests" => Quests != null,
        "prof" => Prof != null,
        "boxes" => Boxes != null,
        "echoes" => Echoes != null,
        "exo" => Exo != null,
        "stats" => Stats != null,
        "leaderboard" => Leaderboard != null,
        "collection" => Collection != null,
        _ => false,
    };

    // The config section carries the server's policy: a renderer with its own data must wait for it too.
    internal static bool Live(string section) => Serves(section) && Serves("config");

    /// <summary>
    /// The same link condition as Serves, without needing any data.
    /// </summary>
    internal static bool LinkWanted => State is QualeniaLinkState.Live or QualeniaLinkState.Reconnecting;

    internal static void Acquire(string section) => QualeniaLink.Acquire(section);

    internal static void Release(string section) => QualeniaLink.Release(section);

    internal static void OnSection(QualeniaProtocolClient protocol, string name)
    {
        // A name absent from Sections hands its parser null data.
        protocol.Sections.TryGetValue(name, out var sec);
        Perf.Note("section " + name);
        switch (name)
        {
            case "config":
                Config = ParseConfig(sec?.Data, sec?.Crev);
                // Only a config that parses schedules the recipe conversion.
                if (Config != null) ScheduleRecipes();
                break;
            case "char": Char = ParseChar(sec?.Data); break;
            case "tracks": Tracks = ParseTracks(sec?.Data); break;
            case "fam": Fam = ParseFam(sec?.Data); break;
            case "quests": Quests = ParseQuests(sec?.Data); break;
            case "prof": Prof = ParseProf(sec?.Data); break;
            case "boxes": Boxes = ParseBoxes(sec?.Data); break;
            case "echoes": Echoes = ParseEchoes(sec?.Data); break;
            case "exo": Exo = ParseExo(sec?.Data); break;
            case "stats": Stats = ParseStats(sec?.Data); break;
            case "leaderboard": Leaderboard = ParseBoards(sec?.Data); break;
            case "collection": Collection = ParseBoards(sec?.Data); break;
            // Prefs are read from the protocol client's section; the store only raises them.
            case "prefs": break;
            // Unknown sections raise nothing.
            default: return;
        }
        Raise(name);
    }

    internal static void OnLinkChanged() => Raise("link");

    // The server's process restarted: the sections that live only as long as that process are dropped.
    internal static void OnEpochChanged()
    {
        // Only these three are dropped; the other sections survive an epoch change.
        Stats = null;
        Leaderboard = null;
        Collection = null;
        Raise("link");
    }

    // Recipe conversion runs on the main thread's frame, a few seconds after a config arrives. One deadline:
    // later configs before it is due do not push it back or pile up conversions.
    private static void ScheduleRecipes()
    {
        // Hooked once per process. While nothing is due, the handler stays on the tick and returns
        // at once.
        if (!_recipesHooked) { _recipesHooked = true; SessionTick.Frame += ApplyRecipesWhenDue; }
        // MaxValue means nothing is scheduled. Configs arriving at t=0 s and t=2 s give one
        // conversion, at about t=3 s.
        if (_recipesDue == DateTime.MaxValue)
            _recipesDue = DateTime.Now.AddSeconds(3);
    }

    private static bool _recipesHooked;
    private static DateTime _recipesDue = DateTime.MaxValue;

    private static void ApplyRecipesWhenDue()
    {
        if (DateTime.Now < _recipesDue) return;
        // Cleared before the work, so a throwing conversion is not retried on every frame.
        _recipesDue = DateTime.MaxValue;
        // A later config that failed to parse leaves Config null, and nothing is converted.
        if (Config == null) return;
        try
        {
            Perf.Note("ExtraRecipes");
            Perf.WatchFrames("extra recipes", 15f);
            using var span = Perf.Time("ExtraRecipes.ApplyFromQualenia");
            ExtraRecipes.ApplyFromQualenia(Config);
        }
        catch (Exception ex) { LogUtils.LogWarning("[QualeniaStore] extra recipes failed: " + ex.Message); }
    }

    /// <summary>
    /// The disk and memory cache of sections is not touched here.
    /// </summary>
    internal static void Reset(bool keepEclipse = false)
    {
        Config = null;
        // A pending recipe conversion is dropped along with the config.
        _recipesDue = DateTime.MaxValue;
        Char = null;
        Tracks = null;
        Fam = null;
        Quests = null;
        Prof = null;
        Boxes = null;
        Echoes = null;
        Exo = null;
        Stats = null;
        Leaderboard = null;
        Collection = null;
        if (keepEclipse) return;
        Eclipse.Reset();
        EclipseStoreAdapter.Reset();
    }

    private static void Raise(string name)
    {
        // A throwing subscriber ends the invocation list, so later subscribers miss this change.
        try { Changed?.Invoke(name); }
        catch (Exception ex) { LogUtils.LogWarning("[QualeniaStore] UI update for " + name + " failed: " + ex.Message); }
    }

    // The last values the server gave, kept on disk per host and section.
    private static string CacheDir => Path.Combine(Paths.ConfigPath, "PrivaFen", "cache");

    /// <summary>
    /// Characters invalid in file names are dropped from the host.
    /// </summary>
    private static string SafeHost(string host) => string.Concat(host.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Host "h" and section "char" give cache/h_char.json.
    /// </summary>
    private static string CachePath(string host, string section) => Path.Combine(CacheDir, SafeHost(host) + "_" + section + ".json");

    // Filled once, on a pool thread, by Prefetch.
    private static readonly ConcurrentDictionary<string, (string Crev, Dictionary<string, object> Data)> _cache = new();
    private static Task _cacheRead;

    /// <summary>Start reading the cached sections of <paramref name="host"/> now, on a pool thread; the files of
    /// <paramref name="oldHost"/> are deleted first. Runs once per process.</summary>
    internal static void Prefetch(string host, string oldHost) {
        // A second call does nothing, even for another host.
        if (_cacheRead != null) return;
        var prefix = SafeHost(host) + "_";
        _cacheRead = Task.Run(() => {
            var sw = Stopwatch.StartNew();
            int n = 0;
            try {
                // With no directory, the task completes empty and every LoadCached call misses.
                if (!Directory.Exists(CacheDir)) return;
                // Files written under the previous host's name are no longer read.
                foreach (var old in Directory.GetFiles(CacheDir, SafeHost(oldHost) + "_*.json")) {
                    try { File.Delete(old); }
                    catch { }
                }
                foreach (var f in Directory.GetFiles(CacheDir, prefix + "*.json")) {
                    // For "h_char.json" with prefix "h_", this gives section "char".
                    var sec = Path.GetFileNameWithoutExtension(f).Substring(prefix.Length);
                    if (QualeniaJson.TryParseObject(File.ReadAllText(f), out var o)) {
                        var crev = QualeniaJson.Str(o, "crev");
                        var data = QualeniaJson.Obj(o, "data");
                        // A file missing crev or data is ignored.
                        if (crev != null && data != null) { _cache[host + "|" + sec] = (crev, data); n++; }
                    }
                }
            } catch (Exception ex) { LogUtils.LogWarning("[QualeniaStore] cache read failed: " + ex.Message); }
            if (Settings.PerfLog) LogUtils.LogInfo($"[perf] QualeniaStore cache read {n} section(s) in {sw.ElapsedMilliseconds} ms (background)");
        });
    }

    internal static (string Crev, Dictionary<string, object> Data)? LoadCached(string host, string section) {
        // Not yet read: the server is asked for the section in full.
        if (_cacheRead is not { IsCompleted: true }) {
            LogUtils.LogInfo("[QualeniaStore] cache for " + section + " not read yet; asking the server for it in full");
            return null;
        }
        return _cache.TryGetValue(host + "|" + section, out var e) ? e : null;
    }

    internal static void SaveCached(string host, string section, string crev, Dictionary<string, object> data) {
        // Memory is updated at once and the file later, so a failed write leaves memory ahead of
        // disk until the next start.
        _cache[host + "|" + section] = (crev, data);
        var json = QualeniaJson.Write(new Dictionary<string, object> { ["crev"] = crev, ["data"] = data });
        var path = CachePath(host, section);
        // Written on a pool thread, through a temporary file.
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                // The target is replaced only after the temporary file was written in full, so a
                // failed write keeps the old file.
                File.Copy(tmp, path, overwrite: true);
                File.Delete(tmp);
            }
            catch (Exception e) { LogUtils.LogWarning("[QualeniaStore] cache write failed for " + section + ": " + e.Message); }
        });
    }

    /// <summary>
    /// The sections kept for the Eclipse side, with their own Changed event, raised per section.
    /// </summary>
    internal static class Eclipse
    {
        internal static QualeniaSections.Char Char;
        internal static QualeniaSections.Fam Fam;
        internal static QualeniaSections.Quests Quests;
        internal static Dictionary<string, QualeniaSections.Track> Prof;
        internal static QualeniaSections.Config Config;

        internal static event Action<string> Changed;

        /// <summary>
        /// Unlike QualeniaStore.Raise, this lets a subscriber's exception reach the caller.
        /// </summary>
        internal static void Raise(string section) => Changed?.Invoke(section);

        internal static void Reset()
        {
            Char = null;
            Fam = null;
            Quests = null;
            Prof = null;
            Config = null;
        }
    }

    /// <summary>One handle per remote section: acquires the section from the link while wanted and releases it
    /// when no longer wanted. Single-threaded.</summary>
    internal sealed class Hold
    {
        private readonly string _section;
        private QualeniaProtocolClient _on;

        internal Hold(string section) => _section = section;

        internal void Want(bool want)
        {
            // A link that came back as a different protocol client no longer holds what this one acquired.
            if (_on != null && !ReferenceEquals(_on, QualeniaLink.Protocol)) _on = null;
            // Already in the wanted state: nothing to do.
            if (want == (_on != null)) return;
            // The returned client is kept so a later protocol change can be detected. A null
            // result leaves the handle unheld, and the next Want(true) tries again.
            if (want) _on = QualeniaLink.Acquire(_section);
            else { QualeniaLink.Release(_section); _on = null; }
        }
    }
}
