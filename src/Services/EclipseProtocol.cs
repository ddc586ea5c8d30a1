/*
 * Signs and checks the chat feed's messages, and parses their payloads into progress and config
 * objects. Sign builds "{type}:{payload}" and appends ";mac" and a base64 HMAC-SHA256 of that
 * body. TryOpen reverses this, rejecting a bad signature or an undefined type. TryParseProgress
 * and TryParseConfig split the opened payload on commas and need exact field counts. Any field
 * that fails to parse makes the whole message fail, with no partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrivaFen.Services;

/// <summary>
/// The chat feed's wire: "{type}:{payload};mac{signature}", the signature being the base64 HMAC-SHA256
/// of "{type}:{payload}" under the shared key. A payload is comma-separated fields; text fields are
/// URI-escaped, int lists are dot-separated, float lists bar-separated, and packed stat strings hold two digits per index.
/// </summary>
internal static class EclipseProtocol
{
    /// <summary>
    /// The numbers are the wire values written before the colon.
    /// </summary>
    internal enum EventType
    {
        RegisterUser = 0,
        ProgressToClient = 1,
        ConfigsToClient = 2
    }

    const string Mac = ";mac";
    /// <summary>
    /// The number of fields in each quest; a progress payload holds two quests, daily then weekly.
    /// </summary>
    const int QuestFields = 6;

    /// <summary>The registration a client sends in local chat: its platform id, signed.</summary>
    internal static string BuildRegistration(byte[] key, ulong steamId) =>
        Sign(key, EventType.RegisterUser, steamId.ToString(CultureInfo.InvariantCulture));

    internal static string Sign(byte[] key, EventType type, string payload)
    {
        // For example, ProgressToClient with payload "5,1" gives the body "1:5,1". The signature
        // covers exactly this body.
        var body = (int)type + ":" + payload;
        return body + Mac + Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body)));
    }

    /// <summary>False for anything that is not a well-formed message with a valid signature.</summary>
    internal static bool TryOpen(byte[] key, string text, out EventType type, out string payload)
    {
        type = default;
        payload = null;
        // The last ";mac" is used, so a payload that itself contains ";mac" still splits at the
        // signature. Null text gives -1 and fails.
        var at = text?.LastIndexOf(Mac, StringComparison.Ordinal) ?? -1;
        if (at < 0) return false;
        var body = text.Substring(0, at);
        byte[] given;
        // A tail that is not valid base64 fails instead of throwing.
        try { given = Convert.FromBase64String(text.Substring(at + Mac.Length)); }
        catch (FormatException) { return false; }
        // The comparison takes time independent of where the bytes differ. Arrays of different
        // lengths compare unequal.
        if (!CryptographicOperations.FixedTimeEquals(given, HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body))))
            return false;
        var colon = body.IndexOf(':');
        // NumberStyles.None rejects signs and spaces. The number must also be a defined type, so
        // "3:..." fails.
        if (colon < 0 || !int.TryParse(body.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out var t)
            || !Enum.IsDefined(typeof(EventType), t))
            return false;
        type = (EventType)t;
        payload = body.Substring(colon + 1);
        return true;
    }

    /// <summary>The stat indexes of a packed string, two digits each; null or empty gives none.</summary>
    internal static IEnumerable<int> PackedIndexes(string packed)
    {
        if (string.IsNullOrEmpty(packed)) yield break;
        // Reads two characters at a time: "0512" → 5, 12. An odd last character is ignored, and a
        // pair that is not two digits is skipped, e.g. "05a1" → 5 only.
        for (var i = 0; i + 1 < packed.Length; i += 2)
            if (int.TryParse(packed.AsSpan(i, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                yield return index;
    }

    internal static bool TryParseProgress(string payload, out EclipseProgress progress)
    {
        progress = null;
        var f = payload?.Split(',');
        // Exactly 32 fields: 20 fixed ones, then 6 for the daily quest and 6 for the weekly quest.
        if (f == null || f.Length != 20 + 2 * QuestFields) return false;
        try
        {
            // ReceivedAt is stamped with local time when the message is parsed, not when it was
            // sent.
            progress = new EclipseProgress
            {
                ReceivedAt = DateTime.Now,
                Level = Int(f[0]), Prestige = Int(f[1]), ExpPercent = Int(f[2]), ClassIndex = Int(f[3]),
                ExpertiseType = Int(f[4]), ExpertiseLevel = Int(f[5]), ExpertisePrestige = Int(f[6]), ExpertisePercent = Int(f[7]),
                ExpertiseStats = Text(f[8]),
                LegacyType = Int(f[9]), LegacyLevel = Int(f[10]), LegacyPrestige = Int(f[11]), LegacyPercent = Int(f[12]),
                LegacyStats = Text(f[13]),
                FamiliarName = Text(f[14]), FamiliarLevel = Int(f[15]), FamiliarPrestige = Int(f[16]), FamiliarPercent = Int(f[17]),
                FamiliarStats = Text(f[18]),
                Professions = Ints(f[19]),
                Daily = Quest(f, 20),
                Weekly = Quest(f, 20 + QuestFields),
            };
            // Enum.Parse in Quest throws ArgumentException for an unknown target name, which is
            // why that exception is caught here as well.
            return true;
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
        catch (ArgumentException) { return false; }
    }

    internal static bool TryParseConfig(string payload, out EclipseConfig config)
    {
        config = null;
        var f = payload?.Split(',');
        // Exactly 10 fields, the last being the class list.
        if (f == null || f.Length != 10) return false;
        try
        {
            var c = new EclipseConfig
            {
                MaxPlayerLevel = Int(f[0]), MaxExpertiseLevel = Int(f[1]), MaxLegacyLevel = Int(f[2]),
                MaxFamiliarLevel = Int(f[3]), MaxProfessionLevel = Int(f[4]),
                ClassStatMultiplier = Float(f[5]), PrestigeStatMultiplier = Float(f[6]),
                WeaponStatCaps = Floats(f[7]), BloodStatCaps = Floats(f[8]),
            };
            // Classes: "index/weapon synergies/blood synergies" joined by ';', 1-based.
            foreach (var entry in f[9].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('/');
                // Any class entry without exactly three parts fails the whole config.
                if (parts.Length != 3) return false;
                // For example, "1/2.5/3" gives class 1 weapon synergies [2, 5] and blood synergies
                // [3]. A repeated index overwrites the earlier entry.
                c.Classes[Int(parts[0])] = new EclipseConfig.ClassSynergies { WeaponSynergies = Ints(parts[1]), BloodSynergies = Ints(parts[2]) };
            }
            config = c;
            return true;
        }
        catch (FormatException) { return false; }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// The target name is matched ignoring case. A flag counts as true only when it is exactly "1".
    /// </summary>
    static EclipseQuest Quest(string[] f, int at) => new EclipseQuest
    {
        Type = Enum.Parse<EclipseQuest.TargetType>(f[at], true),
        Progress = Int(f[at + 1]),
        Goal = Int(f[at + 2]),
        Target = Text(f[at + 3]),
        IsVBlood = f[at + 4] == "1",
        IsActive = f[at + 5] == "1",
    };

    /// <summary>
    /// A leading sign is allowed ("-3", "+3"), but spaces or decimals throw FormatException.
    /// </summary>
    static int Int(string s) => int.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
    static float Float(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    static string Text(string s) => Uri.UnescapeDataString(s);
    /// <summary>
    /// An empty field gives an empty array, but an empty item inside a list, as in "1..2", throws
    /// and fails the parse.
    /// </summary>
    static int[] Ints(string s) => s.Length == 0 ? Array.Empty<int>() : s.Split('.').Select(Int).ToArray();
    static float[] Floats(string s) => s.Length == 0 ? Array.Empty<float>() : s.Split('|').Select(Float).ToArray();
}

/// <summary>One progress push: the character's level, class, weapon and blood tracks, familiar, professions and quests.</summary>
internal sealed class EclipseProgress
{
    /// <summary>
    /// Local time of parsing.
    /// </summary>
    public DateTime ReceivedAt;
    public int Level, Prestige, ExpPercent;
    /// <summary>1-based; 0 is no class.</summary>
    public int ClassIndex;
    public int ExpertiseType, ExpertiseLevel, ExpertisePrestige, ExpertisePercent;
    public string ExpertiseStats;
    public int LegacyType, LegacyLevel, LegacyPrestige, LegacyPercent;
    public string LegacyStats;
    public string FamiliarName;
    public int FamiliarLevel, FamiliarPrestige, FamiliarPercent;
    public string FamiliarStats;
    /// <summary>(percent, level) pairs in profession order.</summary>
    public int[] Professions;
    public EclipseQuest Daily, Weekly;
}

internal sealed class EclipseQuest
{
    internal enum TargetType { Kill, Craft, Gather, Fish }

    public TargetType Type;
    public int Progress, Goal;
    public string Target;
    /// <summary>
    /// Set only from a wire value of exactly "1".
    /// </summary>
    public bool IsVBlood, IsActive;
}

/// <summary>One config push: the server's level caps, stat multipliers and caps, and each class's synergies.</summary>
internal sealed class EclipseConfig
{
    internal sealed class ClassSynergies
    {
        /// <summary>
        /// Index lists parsed from dot-separated fields; either can be empty.
        /// </summary>
        public int[] WeaponSynergies, BloodSynergies;
    }

    public int MaxPlayerLevel, MaxExpertiseLevel, MaxLegacyLevel, MaxFamiliarLevel, MaxProfessionLevel;
    public float ClassStatMultiplier, PrestigeStatMultiplier;
    /// <summary>
    /// Parsed from bar-separated fields; an empty field gives an empty array.
    /// </summary>
    public float[] WeaponStatCaps, BloodStatCaps;
    /// <summary>By 1-based class index.</summary>
    public Dictionary<int, ClassSynergies> Classes = new();
}
