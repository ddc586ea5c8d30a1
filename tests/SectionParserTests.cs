/*
 * Hand-built dictionaries shaped like parsed JSON, with every number a double, are fed to the
 * section parsers. The tests check that each parser keeps within its row limits and drops a bad
 * row or field instead of failing the whole parse.
 */
using System.Collections.Generic;
using System.Linq;
using PrivaFen.Services;
using Xunit;

namespace PrivaFen.Tests;

public class SectionParserTests
{
    static Dictionary<string, object> Obj(params (string Key, object Value)[] fields) =>
        fields.ToDictionary(f => f.Key, f => f.Value);

    static List<object> List(IEnumerable<object> items) => items.ToList();

    [Fact]
    public void StatsKeepAtMost160RowsAndSkipMalformedOnesWithoutCountingThem()
    {
        // Three malformed rows come first and 200 good ones follow. The first kept row is s0, so
        // the bad rows took none of the MaxStats slots.
        var rows = new List<object> { Obj(("k", "noValue")), Obj(("v", 1.0)), Obj(("k", "text"), ("v", "1")) };
        rows.AddRange(Enumerable.Range(0, 200).Select(i => (object)Obj(("k", "s" + i), ("v", (double)i), ("cap", Obj(("h", 2.0))))));
        var stats = QualeniaSections.ParseStats(Obj(("stats", rows), ("at", -5.0)));
        Assert.Equal(QualeniaSections.MaxStats, stats.Rows.Count);
        Assert.Equal("s0", stats.Rows[0].Key);
        Assert.Equal(2.0, stats.Rows[0].CapHard);
        // The negative at is stored as 0.
        Assert.Equal(0, stats.At);
        // A null section parses to null, not to an empty result.
        Assert.Null(QualeniaSections.ParseStats(null));
    }

    [Fact]
    public void BoardsKeepFortyOfTenAndDropRowsWithoutRankOrCount()
    {
        // Each row has rank r and count 10 - r, and a 40-character name that the parser cuts to
        // MaxNameLength.
        object Row(int r) => Obj(("r", (double)r), ("c", 10.0 - r), ("n", new string('x', 40)));
        var boards = Enumerable.Range(0, 50).Select(b => (object)Obj(
            ("id", "b" + b), ("top", List(new object[] { Obj(("r", 1.0)) }.Concat(Enumerable.Range(1, 15).Select(Row)))),
            ("me", Obj(("r", 99.0), ("c", 1.0), ("me", false)))));
        // The leading board with an empty id is dropped, so b0 comes first. Each top list starts
        // with a rank-only row that is dropped, leaving rank 1 first and 15 rows cut to
        // MaxBoardRows.
        var parsed = QualeniaSections.ParseBoards(Obj(("boards", List(new object[] { Obj(("id", "")) }.Concat(boards)))));
        Assert.Equal(QualeniaSections.MaxBoards, parsed.List.Count);
        Assert.Equal("b0", parsed.List[0].Id);
        Assert.All(parsed.List, b => Assert.Equal(QualeniaSections.MaxBoardRows, b.Top.Count));
        Assert.Equal(1, parsed.List[0].Top[0].Rank);
        Assert.Equal(QualeniaSections.MaxNameLength, parsed.List[0].Top[0].Name.Length);
        // The me entry is flagged as the player's own even though its own field says false.
        Assert.True(parsed.List[0].Me.Me);
    }

    [Fact]
    public void AMalformedFieldIsSkippedNotFatal()
    {
        // A string level, a fractional prestige and a numeric class are each left null while the
        // rest of the parse continues. Only the stat pair of a string and a number is kept.
        var ch = QualeniaSections.ParseChar(Obj(("lv", "10"), ("xp", 5.0), ("pr", 2.5), ("cls", 3.0),
            ("wep", Obj(("lv", 4.0), ("st", List(new object[] { List(new object[] { "a", 1.0 }), List(new object[] { "b" }), List(new object[] { 2.0, 1.0 }) }))))));
        Assert.Null(ch.Level);
        Assert.Equal(0, ch.Xp);
        Assert.Null(ch.Prestige);
        Assert.Null(ch.Class);
        Assert.Equal(4, ch.Weapon.Level);
        Assert.Equal(new[] { ("a", 1.0) }, ch.Weapon.Stats);

        // A string g means no familiar is bound, and the name is not kept either.
        var fam = QualeniaSections.ParseFam(Obj(("g", "12"), ("n", "Wolf")));
        Assert.False(fam.Bound);
        Assert.Null(fam.Name);

        // The familiar without g and the "junk" entry are skipped, and the shiny name loses its
        // rich-text tags.
        var boxes = QualeniaSections.ParseBoxes(Obj(("list", List(new object[] { Obj(("n", "A"), ("f", List(new object[] { Obj(("lv", 3.0)), Obj(("g", 7.0), ("sh", "<size=200>Ash</size>")) }))), "junk" }))));
        var box = Assert.Single(boxes.List);
        Assert.Equal("Ash", Assert.Single(box.Familiars).Shiny);
    }

    [Fact]
    public void UnlimitedEchoTokensTakeTheFirstHeldTierThatCoversTheLevel()
    {
        // Each wallet holds one bronze token with a level cap of 30 and no silver tokens.
        Dictionary<string, object> Wallet(double tok) => Obj(("tok", tok), ("tk", Obj(("bronze", 1.0), ("silver", 0.0))), ("tkc", Obj(("bronze", 30.0))));
        var unlimited = QualeniaSections.ParseEchoes(Wallet(-1));
        // With tok at -1, bronze covers level 20 but not 30; the empty silver tier is never
        // chosen.
        Assert.Equal("bronze", unlimited.TierFor(20));
        Assert.Null(unlimited.TierFor(30));
        Assert.Null(QualeniaSections.ParseEchoes(Wallet(0)).TierFor(20));
    }
}
