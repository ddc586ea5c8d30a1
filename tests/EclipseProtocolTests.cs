/*
 * Tests the static EclipseProtocol helpers: signing chat lines under a shared key and opening them
 * again, then parsing the progress and config payloads into typed values. One 32-byte key and one
 * comma-separated progress sample drive every case. Each malformed input must make the Try methods
 * return false rather than yield a partial result.
 */
using System.Linq;
using System.Text;
using PrivaFen.Services;
using Xunit;

namespace PrivaFen.Tests;

public class EclipseProtocolTests
{
    /// <summary>
    /// The key is 32 bytes, the same length as the other key used below, so the two differ only in
    /// content.
    /// </summary>
    static readonly byte[] Key = Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef");
    const string Progress = "62,1,30,1,0,45,0,30,0006,3,30,0,6,01,Alpha%20Wolf,40,1,22,0850,10.20.0.35,Kill,3,10,Bandit%20Thug,0,1,Gather,40,200,Copper%20Ore,0,0";

    [Fact]
    public void OnlyAWellSignedLineOpens()
    {
        var line = EclipseProtocol.Sign(Key, EclipseProtocol.EventType.ProgressToClient, Progress);
        Assert.True(EclipseProtocol.TryOpen(Key, line, out var type, out var payload));
        Assert.Equal(EclipseProtocol.EventType.ProgressToClient, type);
        Assert.Equal(Progress, payload);

        // Changing the payload, signing with another key, or replacing the last four characters
        // all make TryOpen fail, as does ordinary chat that only contains ";mac".
        Assert.False(EclipseProtocol.TryOpen(Key, line.Replace("62,1", "90,9"), out _, out _));
        Assert.False(EclipseProtocol.TryOpen(Encoding.UTF8.GetBytes("another key entirely, 32 bytes!!"), line, out _, out _));
        Assert.False(EclipseProtocol.TryOpen(Key, line[..^4] + "!!!!", out _, out _));
        Assert.False(EclipseProtocol.TryOpen(Key, "plain chat ;mac", out _, out _));
        // A registration is a signed line in its own right; its payload is the numeric id in
        // decimal.
        var registration = EclipseProtocol.BuildRegistration(Key, 76561198000000001);
        Assert.True(EclipseProtocol.TryOpen(Key, registration, out type, out payload));
        Assert.Equal((EclipseProtocol.EventType.RegisterUser, "76561198000000001"), (type, payload));
    }

    [Fact]
    public void ProgressAndConfigParseTheirFieldsAndRefuseAMalformedPayload()
    {
        Assert.True(EclipseProtocol.TryParseProgress(Progress, out var p));
        // ExpertiseType is compared after adding one, so it parses to 0 here; the percent-escaped
        // name comes back with a space.
        Assert.Equal((62, 1, 1, "Alpha Wolf", "0850"), (p.Level, p.ClassIndex, p.ExpertiseType + 1, p.FamiliarName, p.FamiliarStats));
        Assert.Equal(new[] { 10, 20, 0, 35 }, p.Professions);
        Assert.Equal((EclipseQuest.TargetType.Kill, "Bandit Thug", true), (p.Daily.Type, p.Daily.Target, p.Daily.IsActive));
        Assert.False(p.Weekly.IsActive);
        // One extra field, a non-numeric level, or an unknown quest type word each make the whole
        // progress payload refuse.
        Assert.False(EclipseProtocol.TryParseProgress(Progress + ",1", out _));
        Assert.False(EclipseProtocol.TryParseProgress(Progress.Replace("62,", "x,"), out _));
        Assert.False(EclipseProtocol.TryParseProgress(Progress.Replace("Kill", "Hunt"), out _));

        Assert.True(EclipseProtocol.TryParseConfig("90,100,100,90,100,1.5,0.1,25|0.1,0.1|0.2,1/0.6/1;2//", out var c));
        // The "25|0.1" field becomes the two weapon stat caps.
        Assert.Equal(new[] { 25f, 0.1f }, c.WeaponStatCaps);
        Assert.Equal(new[] { 0, 6 }, c.Classes[1].WeaponSynergies);
        Assert.Empty(c.Classes[2].BloodSynergies);
        // This shorter config, with its caps field unsplit, is refused.
        Assert.False(EclipseProtocol.TryParseConfig("90,100,100,90,100,1.5,0.1,25,0.1,1/0.6", out _));

        // PackedIndexes reads two-digit groups: "00061" yields 0 and 6 with the odd trailing digit
        // dropped, "11" yields 11, and null yields nothing.
        Assert.Equal(new[] { 0, 6, 11 }, EclipseProtocol.PackedIndexes("00061").Concat(EclipseProtocol.PackedIndexes("11")));
        Assert.Empty(EclipseProtocol.PackedIndexes(null));
    }
}
