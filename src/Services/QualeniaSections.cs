/*
 * Turns the server's decoded JSON sections (string-keyed dictionaries holding lists, doubles,
 * bools and strings) into the small typed models nested here: character, weapon and blood tracks,
 * familiar, quests, boxes, echoes, exo, stats, leaderboards, professions and config. Each Parse
 * method takes one section, returns null when the section itself is null, and otherwise fills
 * defaults for missing keys instead of failing. The private helpers Objects, Int and Num do the
 * type-checked reads, so a key with the wrong JSON type behaves like a missing key. A few helpers
 * on the models, such as Fraction, TierFor, ChargeAt and Breakdown, work out display values from
 * the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrivaFen.Services;

internal static class QualeniaSections
{
    // A copy pasted name can carry TMP markup. Underlines, strikethrough and highlights are rejected
    // server side but a size tag is not, so an unstripped name can blow the header past its layout.
    internal static string PlainSchool(string school)
    {
        // Returns the input itself, null and empty included, when it has no '<', so a plain name
        // costs no allocation.
        if (string.IsNullOrEmpty(school) || school.IndexOf('<') < 0)
        {
            return school;
        }

        StringBuilder clean = new(school.Length);
        // True between a '<' and the next '>'. The brackets and everything between them are
        // dropped, so "<size=200>Ashen</size>" becomes "Ashen". A '>' outside a tag is dropped
        // too, and a '<' with no closing '>' drops the rest of the string.
        bool inside = false;
        foreach (char c in school)
        {
            if (c == '<') { inside = true; continue; }
            if (c == '>') { inside = false; continue; }
            if (!inside)
            {
                clean.Append(c);
            }
        }

        return clean.ToString();
    }

    /// <summary>
    /// Inside this class, Char resolves to the nested model below rather than System.Char, because
    /// a nested type is found before the using System import.
    /// </summary>
    public static Char ParseChar(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Char c = new Char();
        // Xp and Next are read only when a level is present. Without "lv", Level stays null and Xp
        // and Next stay 0.
        if (Int(d, "lv") is int lv)
        {
            c.Level = lv;
            c.Xp = Int(d, "xp") ?? 0;
            c.Next = Int(d, "nx") ?? 0;
        }
        // Even at max level, that's relevant information.
        c.Prestige = Int(d, "pr");
        c.Exo = Int(d, "exo");
        c.Rested = Int(d, "rst");
        c.Class = QualeniaJson.Str(d, "cls");
        // The weapon, blood and shift here are the character's current ones. ParseTracks holds
        // every track.
        c.Weapon = ParseTrack(QualeniaJson.Obj(d, "wep"));
        c.Blood = ParseTrack(QualeniaJson.Obj(d, "bld"));
        c.Shift = ParseNamed(QualeniaJson.Obj(d, "sft"));
        return c;
    }

    public static Tracks ParseTracks(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Tracks tracks = new Tracks();
        // Both maps use ordinal keys, so track names are matched case-sensitively.
        Fill(tracks.Weapons, QualeniaJson.Obj(d, "wep"));
        Fill(tracks.Bloods, QualeniaJson.Obj(d, "bld"));
        return tracks;

        void Fill(Dictionary<string, Track> into, Dictionary<string, object> from)
        {
            if (from is null) { return; }
            foreach (KeyValuePair<string, object> kv in from)
            {
                // Entries whose value is not an object are skipped, so one malformed track does
                // not stop the others.
                if (ParseTrack(kv.Value as Dictionary<string, object>) is not Track t)
                {
                    continue;
                }
                // A track with no "k" of its own takes its map key as its name.
                t.Key ??= kv.Key;
                into[kv.Key] = t;
            }
        }
    }

    // One weapon or blood track.
    public static Track ParseTrack(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Track t = new Track
        {
            Key = QualeniaJson.Str(d, "k"),
            Level = Int(d, "lv") ?? 0,
            Xp = Int(d, "xp") ?? 0,
            Next = Int(d, "nx") ?? 0,
            Prestige = Int(d, "pr")
        };
        // "st" is a list of [name, value] pairs. A pair is kept only when it has exactly two
        // elements, a string name and a value boxed as double. Anything else is skipped without
        // error.
        if (d.TryGetValue("st", out object st) && st is List<object> stats)
        {
            foreach (object o in stats)
            {
                if (o is not List<object> pair || pair.Count != 2) { continue; }
                if (pair[0] is not string key) { continue; }
                if (pair[1] is not double v) { continue; }
                t.Stats.Add((key, v));
            }
        }
        return t;
    }

    public static Fam ParseFam(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Fam f = new Fam();
        // With no guid there is no familiar bound. The Fam comes back with Bound false and every
        // other field at its default.
        if (Int(d, "g") is not int guid)
        {
            return f;
        }
        f.Bound = true;
        f.Guid = guid;
        f.Name = QualeniaJson.Str(d, "n");
        f.Level = Int(d, "lv") ?? 0;
        f.Xp = Int(d, "xp") ?? 0;
        f.Next = Int(d, "nx") ?? 0;
        f.Prestige = Int(d, "pr");
        // Live defaults to true and is false only when "live" is explicitly the boolean false. A
        // missing key or a non-bool value counts as live.
        f.Live = !(d.TryGetValue("live", out object live) && live is bool lv && lv == false);
        // Combat keeps three states: true, false, or null when the server did not say.
        f.Combat = d.TryGetValue("cb", out object cb) && cb is bool cv ? cv : default(bool?);
        f.Current = ParseFamValues(QualeniaJson.Obj(d, "st"));
        // Current and Base both go through ParseFamValues, so either is null when its section is
        // absent.
        Dictionary<string, object> bs = QualeniaJson.Obj(d, "base");
        f.Base = ParseFamValues(bs);
        // The split and step blocks are read only from inside "base". Without them PpSplit,
        // SpSplit, StepPp and StepSp stay null, and FamPart then falls back to showing the base.
        if (QualeniaJson.Obj(bs, "split") is Dictionary<string, object> split)
        {
            f.PpSplit = SplitOf(split, "pp");
            f.SpSplit = SplitOf(split, "sp");
        }
        if (QualeniaJson.Obj(bs, "step") is Dictionary<string, object> step)
        {
            f.StepPp = Num(step, "pp");
            f.StepSp = Num(step, "sp");
        }
        f.Schematics = Int(d, "sch");
        f.PrestigeNow = QualeniaJson.Str(d, "prNow");
        f.Shiny = QualeniaJson.Str(d, "sh");
        f.Dust = Int(d, "dust");
        return f;
    }

    public static Quests ParseQuests(Dictionary<string, object> d)
    {
        // Builds one quest from its sub-object, or returns null when that slot is absent. Daily
        // and weekly are parsed independently, so either can be null alone.
        Quest One(Dictionary<string, object> q)
        {
            if (q is null) { return null; }
            // VBlood and Done are true only when the key holds the boolean true. ResetAt truncates
            // the seconds double toward zero into a long.
            return new Quest
            {
                Type = QualeniaJson.Str(q, "ty"),
                Progress = Int(q, "p") ?? 0,
                Goal = Int(q, "gl") ?? 0,
                Target = ParseNamed(QualeniaJson.Obj(q, "tg")),
                VBlood = q.TryGetValue("vb", out object vb) && vb is bool vbb && vbb,
                Done = q.TryGetValue("done", out object done) && done is bool donee && donee,
                ResetAt = (long?)Num(q, "rs")
            };
        }
        // The null check sits after the local function because a local function declaration runs
        // no code. The check still happens before any read.
        if (d is null) { return null; }
        return new Quests
        {
            Daily = One(QualeniaJson.Obj(d, "d")),
            Weekly = One(QualeniaJson.Obj(d, "w"))
        };
    }

    public static Boxes ParseBoxes(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        // Bound, PerBox and MaxBoxes default to 0 when the server omits them.
        Boxes boxes = new Boxes { Active = QualeniaJson.Str(d, "act") };
        boxes.Bound = Int(d, "bound") ?? 0;
        if (QualeniaJson.Obj(d, "max") is Dictionary<string, object> max)
        {
            boxes.PerBox = Int(max, "perBox") ?? 0;
            boxes.MaxBoxes = Int(max, "boxes") ?? 0;
        }
        // Every box in the list is kept, even one with no familiars, so box positions match the
        // server's list.
        foreach (Dictionary<string, object> box in Objects(d, "list"))
        {
            Box entry = new Box { Name = QualeniaJson.Str(box, "n") };
            foreach (Dictionary<string, object> fam in Objects(box, "f"))
            {
                // A familiar without a guid is skipped. Level and prestige default to 0.
                if (Int(fam, "g") is not int guid)
                {
                    continue;
                }
                entry.Familiars.Add(new BoxFamiliar
                {
                    Guid = guid,
                    Level = Int(fam, "lv") ?? 0,
                    Prestige = Int(fam, "pr") ?? 0,
                    // These are markup names exactly like a character school, so strip here
                    // before it reaches a label the card layout was sized for plain text.
                    Shiny = PlainSchool(QualeniaJson.Str(fam, "sh"))
                });
            }
            // Boxes.Find later scans these boxes in this order and returns the first guid match.
            boxes.List.Add(entry);
        }
        return boxes;
    }

    public static Echoes ParseEchoes(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        // Buy is true only for an explicit boolean true. Tokens stays null when "tok" is absent,
        // which TierFor reads as having no tokens.
        Echoes e = new Echoes
        {
            Currency = Int(d, "cur") ?? 0,
            Buy = d.TryGetValue("buy", out object buy) && buy is bool buyB && buyB,
            Balance = Int(d, "bal") ?? 0,
            Tokens = Int(d, "tok")
        };
        foreach (Dictionary<string, object> item in Objects(d, "cat"))
        {
            // Catalogue items need a guid. A missing state falls back to "na".
            if (Int(item, "g") is not int g)
            {
                continue;
            }
            e.Catalogue.Add(new EchoItem
            {
                Guid = g,
                Level = Int(item, "lvl") ?? 0,
                Cost = Int(item, "cost") ?? 0,
                State = QualeniaJson.Str(item, "st") ?? "na"
            });
        }
        // Tier to owned count. Older servers send none of this, so equipping there cannot be gated.
        if (QualeniaJson.Obj(d, "tk") is Dictionary<string, object> tk)
        {
            foreach (KeyValuePair<string, object> kv in tk)
            {
                // Only tiers with a positive count are kept, so TierFor can treat a missing tier
                // and an empty one alike.
                if (QualeniaJson.TryInt(tk, kv.Key, out int count) && count > 0)
                {
                    e.TokenTiers[kv.Key] = count;
                }
            }
        }
        // Per tier level cap, so the client can stop offering the equip instead of failing at click.
        if (QualeniaJson.Obj(d, "tkc") is Dictionary<string, object> tkc)
        {
            foreach (KeyValuePair<string, object> kv in tkc)
            {
                // Caps are kept at any value, zero included. With a cap of 0, TierCovers refuses
                // every level for that tier.
                if (QualeniaJson.TryInt(tkc, kv.Key, out int cap))
                {
                    e.TokenCaps[kv.Key] = cap;
                }
            }
        }
        if (d.TryGetValue("own", out object own) && own is List<object> owned)
        {
            foreach (object o in owned)
            {
                // Only whole numbers within int range are kept. For example 12.0 becomes 12, while
                // 12.5 or 1e12 is ignored. The HashSet drops duplicate guids.
                if (o is double v && v == Math.Floor(v) && v >= int.MinValue && v <= int.MaxValue)
                {
                    e.Owned.Add((int)v);
                }
            }
        }
        return e;
    }

    public static Exo ParseExo(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        // Defaults when absent: Minimum 15, charge values 0, and At 0 seconds, which ChargeAt then
        // treats as a very old measurement.
        Exo ex = new Exo
        {
            Rank = Int(d, "rank") ?? 0,
            Charge = Num(d, "chg") ?? 0d,
            At = (long)(Num(d, "at") ?? 0d),
            Duration = Num(d, "dur") ?? 0d,
            Minimum = Num(d, "min") ?? 15d,
            Selected = QualeniaJson.Str(d, "sel")
        };
        if (QualeniaJson.Obj(d, "forms") is Dictionary<string, object> forms)
        {
            foreach (KeyValuePair<string, object> kv in forms)
            {
                if (kv.Value is bool b) ex.Forms[kv.Key] = b;
            }
        }
        // Immortal stays null unless "imm" is a boolean.
        if (d.TryGetValue("imm", out object imm) && imm is bool immB) { ex.Immortal = immB; }
        ex.ImmortalAt = Int(d, "immAt") ?? 0;
        ex.Milestones = Int(d, "ms") ?? 0;
        ex.Step = Int(d, "step") ?? 0;
        ex.PickMax = Int(d, "pickMax") ?? 0;
        ex.Gear = Int(d, "gear") ?? 0;
        ex.GearStep = Int(d, "gearStep") ?? 0;
        // Scale defaults to 1 both here and in the field initializer, so the parsed model is the
        // same either way.
        ex.Scale = Num(d, "scale") ?? 1d;
        Exo.Strings(ex.Picks, d, "picks");
        // Stats stays null unless the server sends a "stats" list, even an empty one. MilestonesOn
        // depends on that null, so an empty list still turns milestones on when PickMax is
        // positive.
        if (d.TryGetValue("stats", out object st) && st is List<object>)
        {
            ex.Stats = new List<string>();
            Exo.Strings(ex.Stats, d, "stats");
        }
        return ex;
    }

    public static Stats ParseStats(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        // UnixOrZero turns a missing or out-of-range stamp into 0 rather than null.
        Stats st = new Stats { At = UnixOrZero(Num(d, "at")) };
        foreach (Dictionary<string, object> e in Objects(d, "stats"))
        {
            // The cap counts only rows actually added, so skipped entries do not use up the
            // 160-row limit.
            if (st.Rows.Count >= MaxStats) { break; }
            string key = QualeniaJson.Str(e, "k");
            // A row needs a non-empty key and a numeric "v". Keys longer than 64 characters are
            // cut to their first 64.
            if (string.IsNullOrEmpty(key) || Num(e, "v") is not double v)
            {
                continue;
            }
            StatRow row = new StatRow
            {
                Key = key.Length > 64 ? key.Substring(0, 64) : key,
                Value = v,
                Bloodcraft = Num(e, "bc"),
                BloodcraftMultiply = Num(e, "bcm")
            };
            // The cap values are read only when a "cap" object is present. Otherwise all three
            // stay null, which the StatRow model treats as a stat with no cap.
            if (QualeniaJson.Obj(e, "cap") is Dictionary<string, object> cap)
            {
                row.CapStart = Num(cap, "s");
                row.CapSoft = Num(cap, "sc");
                row.CapHard = Num(cap, "h");
            }
            st.Rows.Add(row);
        }
        return st;
    }

    public static Boards ParseBoards(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Boards b = new Boards { Since = UnixOrZero(Num(d, "since")) };
        foreach (Dictionary<string, object> raw in Objects(d, "boards"))
        {
            // At most MaxBoards boards are kept, and each board keeps at most MaxBoardRows top
            // rows. Boards without an id are skipped, and ids are cut to 48 characters.
            if (b.List.Count >= MaxBoards) { break; }
            string id = QualeniaJson.Str(raw, "id");
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            Board board = new Board { Id = id.Length > 48 ? id.Substring(0, 48) : id, Of = Int(raw, "of") };
            foreach (Dictionary<string, object> row in Objects(raw, "top"))
            {
                if (board.Top.Count >= MaxBoardRows) { break; }
                // Top rows missing a rank or count are dropped rather than shown with zeros.
                if (ParseBoardRow(row) is BoardRow br)
                {
                    board.Top.Add(br);
                }
            }
            // The "me" row is marked Me = true here whatever its own flag says, so the caller can
            // rely on board.Me.Me.
            if (QualeniaJson.Obj(raw, "me") is Dictionary<string, object> me && ParseBoardRow(me) is BoardRow mine)
            {
                mine.Me = true;
                board.Me = mine;
            }
            b.List.Add(board);
        }
        return b;
    }

    /// <summary>
    /// Keeps a stamp only when it is strictly between 0 and 4_102_444_800, truncating any fraction.
    /// For example 1.9 becomes 1. A null, negative or larger value becomes 0.
    /// </summary>
    private static long UnixOrZero(double? v) => v is > 0 and < 4_102_444_800d ? (long)v.Value : 0;

    private static BoardRow ParseBoardRow(Dictionary<string, object> r)
    {
        // Both rank and count must be numbers or the row is dropped. A missing name becomes "" and
        // is cut to MaxNameLength characters.
        if (Int(r, "r") is not int rank || Int(r, "c") is not int count)
        {
            return null;
        }
        string name = QualeniaJson.Str(r, "n") ?? "";
        return new BoardRow
        {
            Rank = rank,
            Count = count,
            Name = name.Length > MaxNameLength ? name.Substring(0, MaxNameLength) : name,
            At = Num(r, "at") is double t && UnixOrZero(t) > 0 ? UnixOrZero(t) : (long?)null,
            Me = r.TryGetValue("me", out object me) && me is bool b && b
        };
    }

    /// <summary>
    /// The profession section is a flat map of name to track, handled the same way as ParseTracks'
    /// inner Fill.
    /// </summary>
    public static Dictionary<string, Track> ParseProf(Dictionary<string, object> d)
    {
        if (d is null) { return null; }
        Dictionary<string, Track> profs = new Dictionary<string, Track>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, object> kv in d)
        {
            if (ParseTrack(kv.Value as Dictionary<string, object>) is Track t)
            {
                t.Key ??= kv.Key;
                profs[kv.Key] = t;
            }
        }
        return profs;
    }

    // Days first once it is over a day away. Minutes down to the minute, "<1m" beneath that.
    // "refresh due" is the reset time already passed and the cache just has not caught up.
    public static string ResetIn(long? resetAt, long nowUnix, out bool due)
    {
        // due is always assigned first, so it is false on the null path.
        due = false;
        if (resetAt is not long at)
        {
            return null;
        }
        // Worked cases: 90_061 seconds left gives "1d 1h"; 3_700 gives "1h 1m"; 120 gives "2m"; 59
        // gives "<1m". Exactly zero counts as due.
        long left = at - nowUnix;
        if (left <= 0)
        {
            due = true;
            return "refresh due";
        }
        long days = left / 86_400;
        long hours = left % 86_400 / 3600;
        long minutes = left % 3600 / 60;
        if (days > 0)
        {
            return $"{days}d {hours}h";
        }
        if (hours > 0)
        {
            return $"{hours}h {minutes}m";
        }
        if (minutes > 0)
        {
            return $"{minutes}m";
        }
        return "<1m";
    }

    public static Config ParseConfig(Dictionary<string, object> d, string crev)
    {
        // Reads a list of {k, n} objects into (key, name) pairs. An entry without "k" is skipped,
        // and a missing name shows the key.
        void Pairs(List<(string key, string name)> into, Dictionary<string, object> from, string key)
        {
            foreach (Dictionary<string, object> entry in Objects(from, key))
            {
                if (QualeniaJson.Str(entry, "k") is string k)
                {
                    into.Add((k, QualeniaJson.Str(entry, "n") ?? k));
                }
            }
        }

        void Strings(List<string> into, Dictionary<string, object> from, string key)
        {
            if (from.TryGetValue(key, out object o) && o is List<object> l)
            {
                foreach (object e in l)
                {
                    if (e is string s) into.Add(s);
                }
            }
        }

        // The crev value is passed in by the caller and stored as is.
        if (d is null) { return null; }
        Config c = new Config { Crev = crev };
        if (QualeniaJson.Obj(d, "max") is Dictionary<string, object> max)
        {
            c.MaxLevel = Int(max, "lv") ?? 0;
            c.MaxBlood = Int(max, "bld") ?? 0;
            c.MaxWeapon = Int(max, "wep") ?? 0;
            c.MaxFamiliar = Int(max, "fam") ?? 0;
            c.MaxProfession = Int(max, "prof") ?? 0;
            c.MaxFamiliarPrestige = Int(max, "famPr") ?? 0;
            // Null when Bloodcraft has that axis off.
            if (QualeniaJson.Obj(max, "pr") is Dictionary<string, object> pr)
            {
                c.MaxPrestigeXp = Int(pr, "xp");
                c.MaxPrestigeWeapon = Int(pr, "wep");
                c.MaxPrestigeBlood = Int(pr, "bld");
                c.MaxExo = Int(pr, "exo");
            }
        }
        // Defaults differ by path. Without "mult", both multipliers stay at the field default of
        // 0. With "mult" but no "synergy", SynergyMultiplier is 1.
        if (QualeniaJson.Obj(d, "mult") is Dictionary<string, object> mult)
        {
            c.PrestigeMultiplier = Num(mult, "prestige") ?? 0d;
            c.SynergyMultiplier = Num(mult, "synergy") ?? 1d;
        }
        if (QualeniaJson.Obj(d, "on") is Dictionary<string, object> on)
        {
            foreach (KeyValuePair<string, object> kv in on)
            {
                // Non-bool flags are ignored, and Feature later reports them as off.
                if (kv.Value is bool b) c.On[kv.Key] = b;
            }
        }
        if (QualeniaJson.Obj(d, "stats") is Dictionary<string, object> stats)
        {
            FillStats(c.WeaponStats, stats, "wep");
            FillStats(c.BloodStats, stats, "bld");
        }
        Pairs(c.Weapons, d, "weapons");
        Pairs(c.Bloods, d, "bloods");
        Pairs(c.Professions, d, "professions");
        foreach (Dictionary<string, object> row in Objects(d, "classes"))
        {
            // A class without a key is skipped. A missing name falls back to the key.
            ClassDef cd = new ClassDef { Key = QualeniaJson.Str(row, "k"), Name = QualeniaJson.Str(row, "n") };
            if (cd.Key is null)
            {
                continue;
            }
            cd.Name ??= cd.Key;
            Strings(cd.WeaponStats, row, "wep");
            Strings(cd.BloodStats, row, "bld");
            foreach (Dictionary<string, object> sg in Objects(row, "spells"))
            {
                // Spells need a guid. A missing prestige requirement becomes 0.
                if (Int(sg, "g") is not int g)
                {
                    continue;
                }
                cd.Spells.Add(new Spell
                {
                    Guid = g,
                    Name = QualeniaJson.Str(sg, "n"),
                    Prestige = Int(sg, "prestige") ?? 0
                });
            }
            // Without "onHit", both on-hit references stay null, the debuff flag false and the
            // chance 0.
            if (QualeniaJson.Obj(row, "onHit") is Dictionary<string, object> oh)
            {
                cd.OnHitPrimary = ParseNamed(QualeniaJson.Obj(oh, "primary"));
                cd.OnHitSecondary = ParseNamed(QualeniaJson.Obj(oh, "secondary"));
                cd.OnHitDebuff = oh.TryGetValue("debuff", out object db) && db is bool dbb && dbb;
                cd.OnHitChance = Num(oh, "chance") ?? 0d;
            }
            c.Classes.Add(cd);
        }
        if (QualeniaJson.Obj(d, "cost") is Dictionary<string, object> cost)
        {
            // Each cost is null when its entry is missing or has no guid.
            c.ClassChange = ParseCost(QualeniaJson.Obj(cost, "classChange"));
            c.WeaponReset = ParseCost(QualeniaJson.Obj(cost, "wepReset"));
            c.BloodReset = ParseCost(QualeniaJson.Obj(cost, "bldReset"));
            c.PrimalJewel = ParseCost(QualeniaJson.Obj(cost, "primalJewel"));
            c.FamiliarPrestige = ParseCost(QualeniaJson.Obj(cost, "famPrestige"));
            c.Shiny = ParseCost(QualeniaJson.Obj(cost, "shiny"));
            c.ShinyChange = ParseCost(QualeniaJson.Obj(cost, "shinyChange"));
        }
        if (QualeniaJson.Obj(d, "slots") is Dictionary<string, object> slots)
        {
            c.WeaponSlots = Int(slots, "wep");
            c.BloodSlots = Int(slots, "bld");
        }
        // RestedRate stays null when absent, while the two rested counts become 0.
        if (QualeniaJson.Obj(d, "rested") is Dictionary<string, object> rst)
        {
            c.RestedRate = Num(rst, "rate");
            c.RestedMaxLevels = Int(rst, "maxLevels") ?? 0;
            c.RestedTickMinutes = Int(rst, "tickMinutes") ?? 0;
        }
        return c;
    }

    /// <summary>
    /// Returns null unless a numeric guid is present. The name can still be null.
    /// </summary>
    private static Named ParseNamed(Dictionary<string, object> d)
        => d is not null && Int(d, "g") is int g
            ? new Named { Guid = g, Name = QualeniaJson.Str(d, "n") }
            : null;

    private static Cost ParseCost(Dictionary<string, object> d)
        => d is not null && Int(d, "g") is int g
            ? new Cost { Guid = g, Name = QualeniaJson.Str(d, "n"), Quantity = Int(d, "q") }
            : null;

    /// <summary>
    /// Yields lazily and never returns null. A missing key, a non-list value or a null dictionary
    /// gives an empty sequence, and non-object elements are skipped. Callers can therefore foreach
    /// over it without checks.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> d, string key)
    {
        if (d is null || !d.TryGetValue(key, out object v) || v is not List<object> l)
        {
            yield break;
        }
        foreach (object o in l)
        {
            if (o is Dictionary<string, object> obj)
            {
                yield return obj;
            }
        }
    }

    /// <summary>
    /// Null whenever QualeniaJson.TryInt reports failure. Callers then choose their own default
    /// with ??.
    /// </summary>
    private static int? Int(Dictionary<string, object> d, string key)
        => QualeniaJson.TryInt(d, key, out int v) ? v : (int?)null;

    /// <summary>
    /// Accepts only a value boxed as double. A number stored as any other type, or a numeric
    /// string, reads as missing.
    /// </summary>
    private static double? Num(Dictionary<string, object> d, string key)
        => d is not null && d.TryGetValue(key, out object v) && v is double num ? num : (double?)null;

    // Formatted here so every surface agrees on the unit. int is truncated same as Bloodcraft.
    public static string FormatBonus(double value, string format)
        => format switch
        {
            "int" => "+" + Math.Truncate(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
            "f2" => "+" + value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            _ => "+" + (value * 100d).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
        };

    internal static FamValues ParseFamValues(Dictionary<string, object> v)
    {
        // Missing hp, pp or sp become 0, while a missing section gives null.
        return v is null
            ? null
            : new FamValues { Hp = Num(v, "hp") ?? 0, Pp = Num(v, "pp") ?? 0, Sp = Num(v, "sp") ?? 0 };
    }

    internal static (double, double)? SplitOf(Dictionary<string, object> v, string key)
    {
        // The pair is [level part, prestige part]. Both must be doubles, or the result is null.
        if (v.TryGetValue(key, out object raw) && raw is List<object> pair && pair.Count == 2
            && pair[0] is double lvl && pair[1] is double pr)
        {
            return (lvl, pr);
        }
        return null;
    }

    internal static void FillStats(List<StatDef> into, Dictionary<string, object> from, string key)
    {
        foreach (Dictionary<string, object> row in Objects(from, key))
        {
            if (QualeniaJson.Str(row, "k") is not string k)
            {
                continue;
            }
            // A missing format falls back to "pct", the same case FormatBonus uses for unknown
            // formats.
            into.Add(new StatDef
            {
                Key = k,
                Name = QualeniaJson.Str(row, "n") ?? k,
                Cap = Num(row, "cap") ?? 0,
                Format = QualeniaJson.Str(row, "fmt") ?? "pct"
            });
        }
    }

    // One weapon or blood track.
    internal sealed class Track
    {
        public string Key;
        public int Level;
        public int Xp;
        public int Next;
        public int? Prestige;

        /// <summary>
        /// When set, PercentOnly replaces the Xp/Next ratio, and Exact turns false.
        /// </summary>
        public float? PercentOnly;
        public bool Exact => PercentOnly is null;
        /// <summary>
        /// Example: Xp 50 with Next 200 gives 0.25. Next 0 or below gives 0, and an Xp above Next
        /// is clamped to 1.
        /// </summary>
        public float Fraction => PercentOnly ?? (Next <= 0 ? 0f : Math.Clamp((float)Xp / Next, 0f, 1f));
        /// <summary>
        /// Holds the (stat, value) pairs from the track's "st" list, in server order.
        /// </summary>
        public readonly List<(string k, double v)> Stats = new List<(string, double)>();
    }

    // A shift or spell reference carries the guid for the icon and the name beside it.
    internal sealed class Named
    {
        public int Guid;
        public string Name;
    }
    // The character line.
    internal sealed class Char
    {
        /// <summary>
        /// Null when the server sent no level. In that case Xp and Next are 0, and Fraction shows
        /// an empty bar.
        /// </summary>
        public int? Level;
        public int Xp;
        public int Next;
        public int? Prestige;
        public int? Exo;
        public int? Rested;
        public string Class;
        public Track Weapon;
        public Track Blood;
        public Named Shift;
        // Set when Bloodcraft reports a percentage only rather than whole xp.
        public float? PercentOnly;
        public bool Exact => PercentOnly is null;
        public float Fraction => PercentOnly ?? (Next <= 0 ? 0f : Math.Clamp((float)Xp / Next, 0f, 1f));
    }

    // Every weapon and blood track, keyed by its name.
    internal sealed class Tracks
    {
        /// <summary>
        /// Filled by ParseTracks, with each track under the server's map key.
        /// </summary>
        public readonly Dictionary<string, Track> Weapons = new Dictionary<string, Track>(StringComparer.Ordinal);
        public readonly Dictionary<string, Track> Bloods = new Dictionary<string, Track>(StringComparer.Ordinal);
    }

    internal sealed class FamValues
    {
        public double Hp;
        public double Pp;
        public double Sp;
    }

    // The surfaced stat, split the way Bloodcraft does it: buffs go on top of level plus prestige.
    internal readonly struct FamPart
    {
        /// <summary>
        /// Total is the current value and Base the unbuffed one. Buffs is their difference and can
        /// be negative.
        /// </summary>
        public readonly double Total;
        public readonly double Base;
        public readonly double Buffs;
        public readonly double? Level;
        public readonly double? Prestige;
        public FamPart(double total, double @base, (double, double)? split)
        {
            Total = total;
            Base = @base;
            Buffs = total - @base;
            // Level and Prestige come from the base split and are both null when no split was
            // sent.
            Level = split?.Item1;
            Prestige = split?.Item2;
        }

        public string Breakdown(int decimals)
        {
            // decimals picks the pattern: 0 gives "0" and 2 gives "0.00".
            string f = decimals == 0 ? "0" : "0." + new string('0', decimals);
            string N(double v) => v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
            // The parts are not always whole numbers, doubling the prestige step is 0.7 and that
            // rounded to 0 and left "level 125 + prestige 0" next to a total above the base.
            string s = Level is double lv ? "level " + N(lv) + " + prestige " + N(Prestige.GetValueOrDefault())
                : "base " + N(Base);
            // Buff differences below 0.05 in size are left out. Example: total 130, base 125 and
            // split (100, 25) give "level 100 + prestige 25 + buffs 5"; total 120 gives "... -
            // buffs 5".
            if (Math.Abs(Buffs) >= 0.05)
            {
                s += Buffs > 0 ? " + buffs " + N(Buffs) : " - buffs " + N(-Buffs);
            }
            return s;
        }
    }

    // The active familiar, the one used here and in Bloodcraft.
    internal sealed class Fam
    {
        /// <summary>
        /// False when the server sent no guid. ParseFam then leaves every other field at its
        /// default.
        /// </summary>
        public bool Bound;
        public int Guid;
        public string Name;
        public int Level;
        public int Xp;
        public int Next;
        public int? Prestige;
        public bool Live;
        public bool? Combat;
        public FamValues Current;
        public FamValues Base;
        /// <summary>
        /// (level, prestige) parts of the base pp and sp, passed as the split to FamPart.
        /// </summary>
        public (double, double)? PpSplit;
        public (double, double)? SpSplit;
        public double? StepPp;
        public double? StepSp;
        public int? Schematics;
        public string PrestigeNow;
        public string Shiny;
        public int? Dust;
        // Set when Bloodcraft reports a percentage only rather than whole xp.
        public float? PercentOnly;
        public bool Exact => PercentOnly is null;
        public float Fraction => PercentOnly ?? (Next <= 0 ? 0f : Math.Clamp((float)Xp / Next, 0f, 1f));
    }

    internal sealed class Quest
    {
        public string Type;
        public int Progress;
        public int Goal;
        public Named Target;
        public bool VBlood;
        public bool Done;
        public long? ResetAt;
        /// <summary>
        /// Example: Progress 3 of Goal 10 gives 0.3. A done quest is always full, and a goal of 0
        /// or below gives 0.
        /// </summary>
        public float Fraction => Done ? 1f : Goal <= 0 ? 0f : Math.Clamp((float)Progress / Goal, 0f, 1f);
        /// <summary>
        /// Only unfinished Kill quests that are not V Blood count as trackable.
        /// </summary>
        public bool Trackable => !Done && Type == "Kill" && !VBlood;
        /// <summary>
        /// Kind shows "V Blood" first, then the type, then "Quest" when no type was sent.
        /// </summary>
        public string Kind => VBlood ? "V Blood" : Type ?? "Quest";
    }

    internal sealed class Quests
    {
        public Quest Daily;
        public Quest Weekly;
    }

    internal sealed class BoxFamiliar
    {
        public int Guid;
        public int Level;
        public int Prestige;
        public string Shiny;
    }

    internal sealed class Box
    {
        public string Name;
        public readonly List<BoxFamiliar> Familiars = new List<BoxFamiliar>();
    }

    internal sealed class Boxes
    {
        public string Active;
        public int Bound;
        public int PerBox;
        public int MaxBoxes;
        /// <summary>
        /// Searches boxes in list order and returns the first familiar with that guid, or (null,
        /// null) when none matches.
        /// </summary>
        public (Box box, BoxFamiliar fam) Find(int guid)
        {
            foreach (Box b in List)
            {
                foreach (BoxFamiliar f in b.Familiars)
                {
                    if (f.Guid == guid)
                    {
                        return (b, f);
                    }
                }
            }
            return (null, null);
        }

        public readonly List<Box> List = new List<Box>();
    }

    internal sealed class EchoItem
    {
        public int Guid;
        public int Level;
        public int Cost;
        // "buy", "owned", "eq" or "na".
        public string State;
    }

    internal sealed class Echoes
    {
        /// <summary>
        /// The other two counts default to 0 when absent.
        /// </summary>
        public int Currency;
        public bool Buy;
        public int Balance;
        // -1 unlimited, 0 spent, null when the server is too old to say.
        public int? Tokens;
        // bronze, silver, gold, in that order. Bloodcraft resolves an equipped echo by scanning
        // this order and taking the first tier with a count above zero. The client has to predict
        // that exact pick or the card advances as if a bind had landed.
        public static readonly string[] TierOrder = { "bronze", "silver", "gold" };

        public readonly List<EchoItem> Catalogue = new List<EchoItem>();
        public readonly HashSet<int> Owned = new HashSet<int>();
        // Tier to owned count. Empty when the server predates this map.
        public readonly Dictionary<string, int> TokenTiers = new Dictionary<string, int>();
        // Whether a held tier pays an item at this level.
        public bool TierCovers(string tier, int level)
            => !TokenCaps.TryGetValue(tier, out int cap) || level < cap;

        // Tier to the level at or above which Bloodcraft refuses a bind. Empty on older servers.
        public readonly Dictionary<string, int> TokenCaps = new Dictionary<string, int>();

        /// <summary>
        /// Produces text such as "below level 40", or "any level" when the tier has no cap.
        /// </summary>
        public string CapText(string tier) => TokenCaps.TryGetValue(tier, out int c) ? $"below level {c}" : "any level";

        public static string TierName(string tier)
            => string.IsNullOrEmpty(tier) ? "" : char.ToUpperInvariant(tier[0]) + tier.Substring(1);

        // The tier a level takes, mirroring Bloodcraft's scan, "" when the server sends no tiers,
        // null when there are no tokens or no held tier covers the level. Drives the tile so it
        // never promises what the server will refuse.
        public string TierFor(int level)
        {
            // Tokens of -1, meaning unlimited, pass this check. Only null and 0 return null.
            if (Tokens is null or 0) { return null; }
            if (TokenTiers.Count == 0) { return ""; }
            foreach (string t in TierOrder)
            {
                // Example: tiers {silver: 2, gold: 1}, caps {silver: 30}, level 35. Bronze is not
                // held and silver's cap refuses 35, so the result is "gold".
                if (TokenTiers.TryGetValue(t, out int c) && c > 0 && TierCovers(t, level))
                {
                    return t;
                }
            }
            return null;
        }

        public bool Owns(int guid) => Owned.Contains(guid);
        public EchoItem Find(int guid)
        {
            // A linear scan that returns the first catalogue item with this guid, or null.
            foreach (EchoItem i in Catalogue)
            {
                if (i.Guid == guid)
                {
                    return i;
                }
            }
            return null;
        }
    }

    internal sealed class Exo
    {
        /// <summary>
        /// Filled only with form entries whose value is a boolean.
        /// </summary>
        public readonly Dictionary<string, bool> Forms = new Dictionary<string, bool>();
        public int Rank;
        public double Charge;
        // Seconds the charge was measured at. The charge moves without anyone watching, so the
        // client extrapolates from here rather than waiting for a refresh.
        public long At;
        public double Duration;
        public double Minimum;
        public string Selected;
        /// <summary>
        /// Needs both a positive PickMax and a Stats list. ParseExo creates Stats only when the
        /// server sends one.
        /// </summary>
        public bool MilestonesOn => PickMax > 0 && Stats is not null;
        public bool? Immortal;
        public int ImmortalAt;
        public int Milestones;
        public int Step;
        public int PickMax;
        public int Gear;
        public int GearStep;
        public double Scale = 1d;
        public readonly List<string> Picks = new List<string>();
        public List<string> Stats;

        internal static void Strings(List<string> into, Dictionary<string, object> from, string key)
        {
            if (from.TryGetValue(key, out object o) && o is List<object> l)
            {
                foreach (object e in l)
                {
                    // Stops adding after 64 entries and skips anything that is not a string.
                    if (e is string s && into.Count < 64) into.Add(s);
                }
            }
        }

        public double ChargeAt(long nowUnix)
            => Duration <= 0 ? 0
                : Math.Min(Charge + Math.Max(0L, nowUnix - At) / 86400d * Duration, Duration);

        public double SecondsUntil(double target, long nowUnix)
        {
            double now = ChargeAt(nowUnix);
            // Example continued: at charge 40, reaching 50 takes (10 / 60) × 86_400 = 14_400
            // seconds. Returns 0 when the target is already met or Duration is not positive.
            return now >= target || Duration <= 0 ? 0 : (target - now) / Duration * 86400d;
        }
    }

    // One surfaced stat as Bloodcraft reports it, with its cap so the card can draw a bar.
    internal sealed class StatRow
    {
        public string Key;
        public double Value;
        /// <summary>
        /// Bloodcraft and BloodcraftMultiply stay null when the server sends no such values.
        /// </summary>
        public double? Bloodcraft;
        public double? BloodcraftMultiply;
        public double? CapStart;
        public double? CapSoft;
        public double? CapHard;
    }

    // One leaderboard row: rank, count, name, and when the server stamped it (null when unknown).
    // Me marks the signed-in character's own row.
    internal sealed class BoardRow
    {
        public int Rank;
        public int Count;
        public string Name;
        public long? At;
        public bool Me;
    }

    // One leaderboard: the server's top rows and, when signed in, the character's own row.
    internal sealed class Board
    {
        public string Id;
        /// <summary>
        /// Null when the server sends no "of".
        /// </summary>
        public int? Of;
        public readonly List<BoardRow> Top = new List<BoardRow>();
        public BoardRow Me;
    }

    internal sealed class Stats
    {
        /// <summary>
        /// Stamp of the stats snapshot, or 0 when missing or out of range.
        /// </summary>
        public long At;
        public readonly List<StatRow> Rows = new List<StatRow>();
    }

    // Every leaderboard the server sent.
    internal sealed class Boards
    {
        /// <summary>
        /// Leaderboard start stamp, or 0 when missing or out of range, as with Stats.At.
        /// </summary>
        public long Since;
        public readonly List<Board> List = new List<Board>();
    }

    // Hard ceilings on how much of the server's lists a parse keeps.
    public const int MaxStats = 160;
    public const int MaxBoards = 40;
    public const int MaxBoardRows = 10;
    /// <summary>
    /// Applies to leaderboard row names in ParseBoardRow.
    /// </summary>
    public const int MaxNameLength = 32;

    // A weapon or blood stat as the server's config describes it.
    internal sealed class StatDef
    {
        public string Key;
        public string Name;
        public double Cap;
        // pct, int or f2.
        public string Format;
    }

    internal sealed class Spell
    {
        public int Guid;
        public string Name;
        public int Prestige;
    }

    // A class from config, so the class choices never come from a hardcoded list that drifts
    // when a class is added.
    internal sealed class ClassDef
    {
        public string Key;
        public string Name;
        public readonly List<string> WeaponStats = new List<string>();
        public readonly List<string> BloodStats = new List<string>();
        public readonly List<Spell> Spells = new List<Spell>();
        // The class's on-hit effects.
        public Named OnHitPrimary;
        public Named OnHitSecondary;
        public bool OnHitDebuff;
        public double OnHitChance;
    }

    internal sealed class Cost
    {
        public int Guid;
        public string Name;
        public int? Quantity;
    }

    // The server's gates and pricing. The client keeps its own copy rather than hardcoding
    // Bloodcraft's numbers, which are operator configurable.
    internal sealed class Config
    {
        public string Crev;
        public int MaxLevel;
        public int MaxBlood;
        public int MaxWeapon;
        public int MaxFamiliar;
        public int MaxProfession;
        public int MaxFamiliarPrestige;
        // Null where prestige is off for that axis.
        public int? MaxPrestigeXp;
        public int? MaxPrestigeWeapon;
        public int? MaxPrestigeBlood;
        public int? MaxExo;
        public double PrestigeMultiplier;
        public double SynergyMultiplier;
        /// <summary>
        /// False for a missing key as well as for an explicit false, so an older server that omits
        /// a flag reads as off.
        /// </summary>
        public bool Feature(string key) => On.TryGetValue(key, out bool on) && on;
        public readonly Dictionary<string, bool> On = new Dictionary<string, bool>(StringComparer.Ordinal);

        public readonly List<StatDef> WeaponStats = new List<StatDef>();
        public readonly List<StatDef> BloodStats = new List<StatDef>();
        /// <summary>
        /// Picks the weapon or blood list by the flag and returns the first exact key match, or
        /// null.
        /// </summary>
        public StatDef Stat(bool weapon, string key)
        {
            foreach (StatDef s in weapon ? WeaponStats : BloodStats)
            {
                if (s.Key == key)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first class whose key matches exactly, or null, so the caller must handle a
        /// class missing from config.
        /// </summary>
        public ClassDef Class(string key)
        {
            foreach (ClassDef c in Classes)
            {
                if (c.Key == key)
                {
                    return c;
                }
            }
            return null;
        }

        public readonly List<(string key, string name)> Weapons = new List<(string, string)>();
        public readonly List<(string key, string name)> Bloods = new List<(string, string)>();
        public readonly List<(string key, string name)> Professions = new List<(string, string)>();
        /// <summary>
        /// Falls back to the key itself when no display name matches. Professions are not searched
        /// here.
        /// </summary>
        public string Name(bool weapon, string key)
        {
            foreach ((string k, string n) p in weapon ? Weapons : Bloods)
            {
                if (p.k == key)
                {
                    return p.n;
                }
            }
            return key;
        }

        public readonly List<ClassDef> Classes = new List<ClassDef>();
        public Cost ClassChange;
        public Cost WeaponReset;
        public Cost BloodReset;
        public Cost PrimalJewel;
        public Cost FamiliarPrestige;
        public Cost Shiny;
        public Cost ShinyChange;
        /// <summary>
        /// Null when the server sends no "rested" object or no rate. The other two rested values
        /// default to 0.
        /// </summary>
        public double? RestedRate;
        public int RestedMaxLevels;
        public int RestedTickMinutes;
        // Base slot counts. These size the local grid only, the server answers the click.
        // Null when the server reports none.
        public int? WeaponSlots;
        public int? BloodSlots;
    }
}
