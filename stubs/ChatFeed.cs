// Stand-in for the server's chat feed and chat commands: a client that registers with a signed line in
// local chat gets signed progress and config pushes as System chat messages, every few seconds and
// after each command; the chat commands change the character as the matching acts do. Lines are
// "{type}:{payload};mac{base64 HMAC-SHA256 of type:payload}" under the key of src's secrets.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ProjectM.Network;

namespace StandIn
{
    public sealed class ChatFeed
    {
        const int Register = 0, Progress = 1, Configs = 2;
        static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

        /// <summary>The server's blood type numbering, which the feed's legacy type follows.</summary>
        static readonly string[] Bloods =
            { "Worker", "Warrior", "Scholar", "Rogue", "Mutant", "VBlood", "None", "GateBoss", "Draculin", "Immortal", "Creature", "Brute", "Corruption" };
        static readonly string[] Professions = { "Enchanting", "Alchemy", "Harvesting", "Blacksmithing", "Tailoring", "Woodcutting", "Mining", "Fishing" };

        readonly CharacterState _state;
        readonly byte[] _key;
        readonly HashSet<ulong> _registered = new();
        DateTime _next = DateTime.MaxValue;
        bool _dirty;

        /// <summary>Pushes and answers stop while paused, as on a server whose feed went quiet.</summary>
        public bool Paused { get; set; }

        public ChatFeed(CharacterState state, string secretsFile)
        {
            _state = state;
            var json = JsonNode.Parse(File.ReadAllText(secretsFile));
            _key = Convert.FromBase64String(json["NEW_SHARED_KEY"].GetValue<string>());
            _state.Changed += _ => _dirty = true;
        }

        string Sign(int type, string payload)
        {
            var body = type + ":" + payload;
            return body + ";mac" + Convert.ToBase64String(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>A registration in local chat: its signature checked, then the feed starts.</summary>
        public void OnChat(GameClient client, ChatMessageType type, string text)
        {
            var at = text.LastIndexOf(";mac", StringComparison.Ordinal);
            if (Paused || type != ChatMessageType.Local || at < 0) return;
            if (Sign(Register, text[..at][2..]) != text || !text.StartsWith(Register + ":")) return;
            _registered.Add(ulong.Parse(text[2..at], CultureInfo.InvariantCulture));
            GameServer.Say(client, Sign(Configs, ConfigPayload()));
            Push(client);
        }

        /// <summary>Each frame: the periodic push, and one right after a change.</summary>
        public void Tick(GameClient client)
        {
            if (_registered.Count == 0 || Paused || !_registered.Contains(client.PlatformId)) return;
            if (_dirty || DateTime.Now >= _next) Push(client);
        }

        void Push(GameClient client)
        {
            _dirty = false;
            _next = DateTime.Now + Every;
            GameServer.Say(client, Sign(Progress, ProgressPayload()));
        }

        static int Int(JsonNode n) => CharacterState.Int(n);
        static string Str(JsonNode n) => CharacterState.Str(n);
        static int Percent(JsonNode t) => Int(t?["nx"]) > 0 ? Int(t["xp"]) * 100 / Int(t["nx"]) : 0;
        static string Text(string s) => Uri.EscapeDataString(s ?? "");

        List<string> Keys(string list) => (_state["config"]?[list] as JsonArray ?? new JsonArray()).Select(e => Str(e?["k"])).ToList();

        string Packed(JsonNode track, string statList)
        {
            var stats = StatKeys(statList);
            return string.Concat((track?["st"] as JsonArray ?? new JsonArray()).Select(p => stats.IndexOf(Str(p?[0]))).Where(i => i >= 0).Select(i => i.ToString("00")));
        }

        List<string> StatKeys(string track) => (_state["config"]?["stats"]?[track] as JsonArray ?? new JsonArray()).Select(e => Str(e?["k"])).ToList();

        string ProgressPayload()
        {
            lock (_state)
            {
                var ch = _state["char"];
                var fam = _state["fam"];
                var wep = ch?["wep"];
                var bld = ch?["bld"];
                var prof = _state["prof"];
                var fields = new List<object>
                {
                    Int(ch?["lv"]), Int(ch?["pr"]), Percent(ch), Keys("classes").IndexOf(Str(ch?["cls"])) + 1,
                    Keys("weapons").IndexOf(Str(wep?["k"])), Int(wep?["lv"]), Int(wep?["pr"]), Percent(wep), Packed(wep, "wep"),
                    Array.IndexOf(Bloods, Str(bld?["k"])), Int(bld?["lv"]), Int(bld?["pr"]), Percent(bld), Packed(bld, "bld"),
                    Text(Str(fam?["n"])), Int(fam?["lv"]), Int(fam?["pr"]), Percent(fam), Int(fam?["st"]?["hp"]).ToString("0000"),
                    string.Join(".", Professions.SelectMany(p => new[] { Percent(prof?[p]), Int(prof?[p]?["lv"]) })),
                };
                foreach (var q in new[] { _state["quests"]?["d"], _state["quests"]?["w"] })
                    fields.AddRange(new object[]
                    {
                        Str(q?["ty"]) ?? "Kill", Int(q?["p"]), Int(q?["gl"]), Text(Str(q?["tg"]?["n"])),
                        q?["vb"]?.GetValue<bool>() == true ? 1 : 0, q != null && q["done"]?.GetValue<bool>() != true ? 1 : 0,
                    });
                return string.Join(",", fields.Select(f => Convert.ToString(f, CultureInfo.InvariantCulture)));
            }
        }

        string ConfigPayload()
        {
            lock (_state)
            {
                var c = _state["config"];
                string Caps(string track) => string.Join("|", (c?["stats"]?[track] as JsonArray ?? new JsonArray())
                    .Select(s => ((double)s["cap"]).ToString(CultureInfo.InvariantCulture)));
                string Synergies(JsonNode cls, string track) => string.Join(".", (cls?[track] as JsonArray ?? new JsonArray())
                    .Select(s => StatKeys(track).IndexOf(Str(s))).Where(i => i >= 0));
                var classes = (c?["classes"] as JsonArray ?? new JsonArray()).Select((cls, i) => $"{i + 1}/{Synergies(cls, "wep")}/{Synergies(cls, "bld")}");
                return string.Join(",", new object[]
                {
                    Int(c?["max"]?["lv"]), Int(c?["max"]?["wep"]), Int(c?["max"]?["bld"]), Int(c?["max"]?["fam"]), Int(c?["max"]?["prof"]),
                    ((double?)c?["mult"]?["synergy"] ?? 1).ToString(CultureInfo.InvariantCulture),
                    ((double?)c?["mult"]?["prestige"] ?? 0).ToString(CultureInfo.InvariantCulture),
                    Caps("wep"), Caps("bld"), string.Join(";", classes),
                });
            }
        }

        /// <summary>The chat commands, each the chat form of an act.</summary>
        public void AddCommands(GameServer server)
        {
            server.Commands[".class"] = (client, line) => Run(client, line, w => w[1] switch
            {
                "s" => ("class.select", new JsonObject { ["class"] = w[2] }),
                "c" => ("class.change", new JsonObject { ["class"] = w[2] }),
                "csp" => ("class.spell", new JsonObject { ["spell"] = SpellOf(int.Parse(w[2], CultureInfo.InvariantCulture)) }),
                _ => (null, null),
            });
            server.Commands[".prestige"] = (client, line) => Run(client, line, w => w[1] == "me" ? ("prestige", new JsonObject { ["type"] = w[2] }) : (null, null));
            foreach (var (command, track) in new[] { (".wep", "wep"), (".bl", "bld") })
                server.Commands[command] = (client, line) => Run(client, line, w => w[1] switch
                {
                    "cst" => ("stats.choose", new JsonObject { ["track"] = track, ["type"] = w[2], ["stat"] = StatKeys(track)[int.Parse(w[3], CultureInfo.InvariantCulture) - 1] }),
                    "rst" => ("stats.reset", new JsonObject { ["track"] = track, ["type"] = Str(_state["char"]?[track]?["k"]) }),
                    _ => (null, null),
                });
            server.Commands[".fam"] = (client, line) => Run(client, line, w => w[1] switch
            {
                "t" => ("fam.call", new JsonObject { ["out"] = _state["fam"]?["live"]?.GetValue<bool>() == false }),
                "ub" => ("fam.unbind", new JsonObject()),
                "c" => ("fam.combat", new JsonObject { ["on"] = _state["fam"]?["cb"]?.GetValue<bool>() != true }),
                "pr" => ("fam.prestige", new JsonObject()),
                _ => (null, null),
            });
        }

        /// <summary>.qualenia exostat pick|unpick STAT</summary>
        public void ExoStat(GameClient client, string line) =>
            Run(client, line, w => w.Length > 3 && w[1] == "exostat" ? ("exo.stat", new JsonObject { ["op"] = w[2], ["stat"] = w[3] }) : (null, null));

        int SpellOf(int index)
        {
            var cls = (_state["config"]?["classes"] as JsonArray)?.FirstOrDefault(c => Str(c?["k"]) == Str(_state["char"]?["cls"]));
            return Int((cls?["spells"] as JsonArray)?.ElementAtOrDefault(index)?["g"]);
        }

        void Run(GameClient client, string line, Func<string[], (string Action, JsonObject Args)> parse)
        {
            var words = Regex.Split(line.Trim(), @"\s+");
            (string Action, JsonObject Args) act;
            try { act = parse(words); }
            catch (Exception) { act = (null, null); }
            if (act.Action == null) { GameServer.Say(client, "Invalid command: " + line); return; }
            var (refusal, _) = _state.Act(act.Action, act.Args);
            GameServer.Say(client, refusal == null ? "Done: " + line : $"Cannot {line}: {refusal}");
        }
    }
}
