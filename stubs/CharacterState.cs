// Stand-in for the game server's record of one character: the sections the link serves, read from a
// JSON file at start (stubs/character.json is a sample), each with its revision. Every act, pref and
// chat command is applied to it with its plainest effect; a state that does not allow it is refused
// with the wire's refusal code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn
{
    public sealed class CharacterState
    {
        readonly JsonObject _sections;
        readonly Dictionary<string, int> _revs = new();

        /// <summary>Raised with the names of the sections an act, pref or command changed.</summary>
        public event Action<IReadOnlyList<string>> Changed;

        public CharacterState(string file)
        {
            _sections = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            foreach (var name in _sections.Select(kv => kv.Key)) _revs[name] = 1;
        }

        public IEnumerable<string> Names => _sections.Select(kv => kv.Key);
        public JsonObject this[string section] => _sections[section] as JsonObject;
        public int Rev(string section) => _revs.TryGetValue(section, out var r) ? r : 0;

        /// <summary>The section's content revision: a hash of its data.</summary>
        public string Crev(string section) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(this[section]?.ToJsonString() ?? ""))).Substring(0, 12).ToLowerInvariant();

        void Touch(List<string> changed, params string[] sections)
        {
            foreach (var s in sections)
            {
                _revs[s] = Rev(s) + 1;
                if (!changed.Contains(s)) changed.Add(s);
            }
        }

        /// <summary>A pref write: ok, or the refusal code.</summary>
        public string SetPref(string key, JsonNode value)
        {
            lock (this)
            {
                var prefs = this["prefs"];
                if (prefs == null || !prefs.ContainsKey(key)) return "invalid_args";
                if (key == "shiftLock" && this["char"]?["cls"] == null) return "no_class_yet";
                if (key == "exoTaunt" && !(this["exo"]?["forms"] as JsonObject ?? new JsonObject()).Any(f => f.Value?.GetValue<bool>() == true)) return "exo_locked";
                prefs[key] = value?.DeepClone();
                var changed = new List<string>();
                Touch(changed, "prefs");
                Changed?.Invoke(changed);
                return null;
            }
        }

        /// <summary>Applies an act: null and the result's data when done, or the refusal code.</summary>
        public (string Refusal, JsonObject Data) Act(string action, JsonObject args)
        {
            lock (this)
            {
                var changed = new List<string>();
                JsonObject data = null;
                var refusal = Apply(action, args ?? new JsonObject(), changed, ref data);
                if (refusal == null && changed.Count > 0) Changed?.Invoke(changed);
                return (refusal, data);
            }
        }

        internal static int Int(JsonNode n, int fallback = 0) =>
            n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? (int)double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : fallback;
        internal static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        JsonObject Obj(JsonObject parent, string key)
        {
            if (parent[key] is JsonObject o) return o;
            var made = new JsonObject();
            parent[key] = made;
            return made;
        }

        static readonly string[] Compass = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        JsonArray Boxes => this["boxes"]?["list"] as JsonArray ?? new JsonArray();

        (JsonObject Box, JsonObject Fam) FindFamiliar(int guid)
        {
            foreach (var box in Boxes.OfType<JsonObject>())
                foreach (var fam in (box["f"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (Int(fam["g"]) == guid) return (box, fam);
            return (null, null);
        }

        JsonObject FindBox(string name) => Boxes.OfType<JsonObject>().FirstOrDefault(b => Str(b["n"]) == name);

        string Apply(string action, JsonObject args, List<string> changed, ref JsonObject data)
        {
            var ch = this["char"];
            var fam = this["fam"];
            var config = this["config"];
            switch (action)
            {
                case "class.select":
                case "class.change":
                    if (ch == null) return "no_character";
                    var cls = Str(args["class"]);
                    if (config?["classes"] is JsonArray classes && !classes.Any(c => Str(c?["k"]) == cls)) return "invalid_args";
                    if (action == "class.select" && ch["cls"] != null) return "class_already_selected";
                    if (action == "class.change" && ch["cls"] == null) return "no_class_yet";
                    ch["cls"] = cls;
                    ch.Remove("sft");
                    Touch(changed, "char");
                    return null;
                case "class.spell":
                    if (ch?["cls"] == null) return "no_class_yet";
                    var spell = Int(args["spell"]);
                    var def = (config?["classes"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(c => Str(c["k"]) == Str(ch["cls"]));
                    var known = (def?["spells"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => Int(s["g"]) == spell);
                    if (known == null) return "not_configured";
                    if (Int(known["prestige"]) > Int(ch["pr"])) return "prestige_too_low";
                    ch["sft"] = new JsonObject { ["g"] = spell, ["n"] = Str(known["n"]) };
                    Touch(changed, "char");
                    return null;
                case "stats.choose":
                case "stats.reset":
                {
                    var track = Str(args["track"]);
                    var type = Str(args["type"]);
                    if (this["tracks"]?[track]?[type] is not JsonObject t) return "invalid_args";
                    var st = t["st"] as JsonArray ?? new JsonArray();
                    t["st"] = st;
                    if (action == "stats.reset")
                    {
                        if (st.Count == 0) return "no_track_data";
                        st.Clear();
                    }
                    else
                    {
                        var stat = Str(args["stat"]);
                        var slots = Int(config?["slots"]?[track], 3);
                        if (st.OfType<JsonArray>().Any(p => Str(p[0]) == stat)) return "stat_already_chosen";
                        if (st.Count >= slots) return "stat_limit";
                        var cap = (config?["stats"]?[track] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => Str(s["k"]) == stat);
                        if (cap == null) return "invalid_args";
                        st.Add(new JsonArray(stat, (double)cap["cap"] * Int(t["lv"]) / Math.Max(1, Int(config?["max"]?[track], 100))));
                    }
                    Touch(changed, "tracks");
                    if (ch?[track] is JsonObject held && Str(held["k"]) == type) { ch[track] = t.DeepClone(); ch[track]["k"] = type; Touch(changed, "char"); }
                    return null;
                }
                case "fam.call":
                    if (fam?["g"] == null) return "no_familiar_bound";
                    fam["live"] = args["out"]?.GetValue<bool>() ?? true;
                    Touch(changed, "fam");
                    return null;
                case "fam.combat":
                    if (fam?["g"] == null) return "no_familiar_bound";
                    if (fam["live"]?.GetValue<bool>() == false) return "familiar_dismissed";
                    fam["cb"] = args["on"]?.GetValue<bool>() ?? true;
                    Touch(changed, "fam");
                    return null;
                case "fam.unbind":
                    if (fam?["g"] == null) return "no_familiar_bound";
                    _sections["fam"] = new JsonObject { ["dust"] = fam["dust"]?.DeepClone() };
                    Touch(changed, "fam", "boxes");
                    this["boxes"]?.Remove("bound");
                    return null;
                case "fam.bind":
                {
                    var g = Int(args["g"]);
                    // Binding another familiar swaps it for the bound one; the bound one itself is refused.
                    if (fam?["g"] != null && Int(fam["g"]) == g) return "familiar_bound";
                    var (_, f) = FindFamiliar(g);
                    if (f == null) return "not_owned";
                    _sections["fam"] = new JsonObject
                    {
                        ["g"] = g, ["n"] = Str(f["n"]) ?? "Familiar " + g, ["lv"] = Int(f["lv"], 1), ["pr"] = Int(f["pr"]),
                        ["xp"] = 0, ["nx"] = 100, ["live"] = true, ["cb"] = true, ["sh"] = Str(f["sh"]),
                        ["st"] = f["st"]?.DeepClone(), ["dust"] = fam?["dust"]?.DeepClone(),
                    };
                    if (this["boxes"] is JsonObject bx) bx["bound"] = g;
                    Touch(changed, "fam", "boxes");
                    return null;
                }
                case "fam.prestige":
                    if (fam?["g"] == null) return "no_familiar_bound";
                    if (Int(fam["lv"]) < Int(config?["max"]?["fam"], 90)) return "not_max_level";
                    if (Int(fam["pr"]) >= Int(config?["max"]?["famPr"], 10)) return "max_prestige";
                    fam["pr"] = Int(fam["pr"]) + 1;
                    fam["lv"] = 1;
                    Touch(changed, "fam", "boxes");
                    return null;
                case "fam.shiny":
                {
                    var (_, f) = FindFamiliar(Int(args["g"]));
                    if (f == null) return "not_owned";
                    var school = Str(args["school"]);
                    if (Str(f["sh"]) == school) return "same_school";
                    // A first school costs the shiny price, a change the shinyChange price, paid from the bound familiar's dust.
                    var price = Int(config?["cost"]?[f["sh"] == null ? "shiny" : "shinyChange"]?["q"]);
                    if (Int(fam?["dust"]) < price) return "insufficient_items";
                    if (price > 0) { fam["dust"] = Int(fam["dust"]) - price; Touch(changed, "fam"); }
                    f["sh"] = school;
                    if (fam != null && Int(fam["g"]) == Int(args["g"])) { fam["sh"] = school; Touch(changed, "fam"); }
                    Touch(changed, "boxes");
                    return null;
                }
                case "fam.move":
                {
                    var (from, f) = FindFamiliar(Int(args["g"]));
                    if (f == null) return "not_owned";
                    var to = FindBox(Str(args["box"]));
                    if (to == null) return "no_such_box";
                    var list = to["f"] as JsonArray ?? new JsonArray();
                    to["f"] = list;
                    if (list.Count >= Int(this["boxes"]?["max"]?["perBox"], 10)) return "box_full";
                    ((JsonArray)from["f"]).Remove(f);
                    list.Add(f);
                    Touch(changed, "boxes");
                    return null;
                }
                case "fam.delete":
                {
                    var (from, f) = FindFamiliar(Int(args["g"]));
                    if (f == null) return "not_owned";
                    if (fam != null && Int(fam["g"]) == Int(args["g"])) return "familiar_bound";
                    ((JsonArray)from["f"]).Remove(f);
                    Touch(changed, "boxes");
                    return null;
                }
                case "box.add":
                {
                    var name = Str(args["name"]);
                    if (string.IsNullOrWhiteSpace(name)) return "invalid_args";
                    if (FindBox(name) != null) return "box_exists";
                    if (Boxes.Count >= Int(this["boxes"]?["max"]?["boxes"], 10)) return "box_limit";
                    Boxes.Add(new JsonObject { ["n"] = name, ["f"] = new JsonArray() });
                    Touch(changed, "boxes");
                    return null;
                }
                case "box.rename":
                {
                    var box = FindBox(Str(args["from"]));
                    if (box == null) return "no_such_box";
                    if (FindBox(Str(args["to"])) != null) return "box_exists";
                    box["n"] = Str(args["to"]);
                    Touch(changed, "boxes");
                    return null;
                }
                case "box.delete":
                {
                    var box = FindBox(Str(args["name"]));
                    if (box == null) return "no_such_box";
                    if ((box["f"] as JsonArray)?.Count > 0) return "box_not_empty";
                    Boxes.Remove(box);
                    Touch(changed, "boxes");
                    return null;
                }
                case "fam.echoes":
                case "fam.claim":
                {
                    var echoes = this["echoes"];
                    var g = Int(args["g"]);
                    var item = (echoes?["cat"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(i => Int(i["g"]) == g);
                    if (item == null) return "unavailable";
                    if (FindFamiliar(g).Fam != null) return "owned";
                    // It goes to the last box, or a new box when that one is full.
                    var box = Boxes.OfType<JsonObject>().LastOrDefault();
                    if (box == null || (box["f"] as JsonArray)?.Count >= Int(this["boxes"]?["max"]?["perBox"], 10))
                    {
                        if (Boxes.Count >= Int(this["boxes"]?["max"]?["boxes"], 10)) return "box_full";
                        box = new JsonObject { ["n"] = Enumerable.Range(Boxes.Count + 1, 100).Select(i => "box" + i).First(b => FindBox(b) == null), ["f"] = new JsonArray() };
                    }
                    if (action == "fam.echoes")
                    {
                        if (echoes["buy"]?.GetValue<bool>() != true) return "purchases_disabled";
                        if (Int(args["cost"]) != Int(item["cost"])) return "price_changed";
                        if (Int(echoes["bal"]) < Int(item["cost"])) return "insufficient_items";
                        echoes["bal"] = Int(echoes["bal"]) - Int(item["cost"]);
                    }
                    else
                    {
                        if (Int(echoes["tok"]) <= 0) return "no_token";
                        // The lowest held tier whose cap is above the V Blood's level pays.
                        if (echoes["tk"] is JsonObject tiers)
                        {
                            var tier = new[] { "bronze", "silver", "gold" }.FirstOrDefault(t => Int(tiers[t]) > 0 && (echoes["tkc"]?[t] == null || Int(item["lvl"], 1) < Int(echoes["tkc"][t])));
                            if (tier == null) return "token_tier";
                            tiers[tier] = Int(tiers[tier]) - 1;
                        }
                        echoes["tok"] = Int(echoes["tok"]) - 1;
                    }
                    if (box.Parent == null) Boxes.Add(box);
                    ((JsonArray)box["f"]).Add(new JsonObject { ["g"] = g, ["lv"] = Int(item["lvl"], 1), ["pr"] = 0 });
                    (echoes["own"] as JsonArray)?.Add(g);
                    item["st"] = "own";
                    Touch(changed, "echoes", "boxes");
                    return null;
                }
                case "quest.track":
                {
                    var quest = this["quests"]?[Str(args["type"]) == "weekly" ? "w" : "d"];
                    if (quest == null) return "no_quests";
                    if (quest["vb"]?.GetValue<bool>() == true) return "track_boss";
                    if (Str(quest["ty"]) != "Kill") return "not_kill_quest";
                    // The nearest of the target's spawn points from the character's position, with its compass heading.
                    var nearest = (quest["tg"]?["at"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Select(p => (X: (double)Int(p["x"]) - Int(ch?["pos"]?["x"]), Z: (double)Int(p["z"]) - Int(ch?["pos"]?["z"])))
                        .OrderBy(d => d.X * d.X + d.Z * d.Z).ToList();
                    if (nearest.Count == 0) return "targets_respawning";
                    var (dx, dz) = nearest[0];
                    var heading = (Math.Atan2(dx, dz) * 180 / Math.PI + 360) % 360;
                    data = new JsonObject { ["dist"] = (int)Math.Round(Math.Sqrt(dx * dx + dz * dz)), ["dir"] = Compass[(int)Math.Round(heading / 45) % 8] };
                    return null;
                }
                case "prestige":
                {
                    var type = Str(args["type"]) ?? "";
                    if (ch == null) return "no_character";
                    if (type == "Experience")
                    {
                        if (Int(ch["lv"]) < Int(config?["max"]?["lv"], 90)) return "not_max_level";
                        if (Int(ch["pr"]) >= Int(config?["max"]?["pr"]?["xp"], 10)) return "max_prestige";
                        ch["pr"] = Int(ch["pr"]) + 1;
                        ch["lv"] = 1;
                        Touch(changed, "char");
                        return null;
                    }
                    if (type == "Exo")
                    {
                        if (Int(ch["pr"]) < Int(config?["max"]?["pr"]?["xp"], 10)) return "exo_needs_max_experience_prestige";
                        if (this["exo"] is not JsonObject exo) return "feature_disabled";
                        // The character level starts over, and 500 Primal Stygian Shards are awarded.
                        var rank = Int(exo["rank"]) + 1;
                        exo["rank"] = rank;
                        ch["exo"] = rank;
                        ch["lv"] = 1;
                        Touch(changed, "exo", "char");
                        if (this["echoes"] is JsonObject shards) { shards["bal"] = Int(shards["bal"]) + 500; Touch(changed, "echoes"); }
                        return null;
                    }
                    var key = type.EndsWith("Expertise") ? "wep" : type.EndsWith("Legacy") ? "bld" : null;
                    var name = key == null ? null : type[..^(key == "wep" ? "Expertise".Length : "Legacy".Length)];
                    if (key == null || this["tracks"]?[key]?[name] is not JsonObject t) return "invalid_args";
                    if (Int(t["lv"]) < Int(config?["max"]?[key], 100)) return "not_max_level";
                    if (Int(t["pr"]) >= Int(config?["max"]?["pr"]?[key], 10)) return "max_prestige";
                    t["pr"] = Int(t["pr"]) + 1;
                    t["lv"] = 0;
                    Touch(changed, "tracks");
                    return null;
                }
                case "exo.form":
                {
                    var exo = this["exo"];
                    var form = Str(args["form"]);
                    if (exo?["forms"]?[form] == null) return "invalid_args";
                    if (exo["forms"][form].GetValue<bool>() != true) return "exo_locked";
                    exo["sel"] = form;
                    Touch(changed, "exo");
                    return null;
                }
                case "exo.stat":
                {
                    var exo = this["exo"];
                    if (exo == null) return "feature_disabled";
                    var picks = exo["picks"] as JsonArray ?? new JsonArray();
                    exo["picks"] = picks;
                    var stat = Str(args["stat"]);
                    var has = picks.Any(p => Str(p) == stat);
                    if (Str(args["op"]) == "pick")
                    {
                        if (has) return "exo_pick_dup";
                        if (picks.Count >= Int(exo["pickMax"])) return "exo_picks_full";
                        picks.Add(stat);
                    }
                    else
                    {
                        if (!has) return "exo_pick_missing";
                        picks.Remove(picks.First(p => Str(p) == stat));
                    }
                    Touch(changed, "exo");
                    return null;
                }
                default:
                    return "invalid_args";
            }
        }
    }
}
