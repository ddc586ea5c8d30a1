/*
 * Each test drives a scripted game session through the character window. It starts the game, waits
 * for the link to go live and the Combat screen, clicks the window open and navigates to one
 * section. From there it clicks and types into controls found by regular expressions over the
 * rendered screen text. Each result is checked where it lands: in the config file through
 * ConfigHas, in the gate's section data through GateHas, or on the screen. Every game is disposed
 * by its using declaration, so no session outlives its test.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>The character window's pages: each clicked through, with what reaches the gate or the chat.</summary>
public class PageTests
{
    /// <summary>
    /// The trailing $ anchors the match at the end of a label, so a longer label that only contains
    /// this text is not clicked.
    /// </summary>
    const string Window = @"QUALENIAUI$";

    /// <summary>
    /// The window can only be clicked once the link reports live and the Combat screen is drawn, so
    /// these waits come first. The extra arguments reach Start unchanged, which is how a test seeds
    /// state with "--state". The same game is returned so a caller can wrap the call in a using
    /// declaration.
    /// </summary>
    static Game Open(Game game, string section, params string[] extra)
    {
        game.Start(extra);
        game.WaitLog(@"\[QualeniaLink\] live");
        game.WaitScreen(@"\] Combat");
        game.Click(Window);
        game.Nav(section);
        return game;
    }

    [Fact]
    public void TheShellsRailTabsHelpAndStatusRebuildInPlace()
    {
        using var game = Open(new Game(), "Character");
        var screen = game.Screen();
        // (.|\n)* lets the match span lines, since . alone stops at a newline; the three rows must
        // appear in this order.
        Assert.Matches(@"CLASS\s+Blood Knight(.|\n)*EQUIPPED WEAPON\s+Sword(.|\n)*FAMILIAR\s+Alpha Wolf", screen);
        Assert.Matches(@"\] Class\s+\[\d+\] Weapon\s+\[\d+\] Blood\s+\[\d+\] Professions", screen);
        Assert.Contains("Master your weapons", screen);
        // The Blood tab rebuilds the page in place: the header text changes without any
        // navigation.
        game.Click("Blood$");
        Assert.Contains("Deepen your blood", game.Screen());
        // The ? is escaped because it is a regex quantifier; the help view also carries the status
        // line about how actions are sent.
        game.Click(@"\?$");
        Assert.Contains("How legacies work", game.Screen());
        Assert.Matches(@"Actions: sent directly", game.Screen());

        game.Nav("Familiars");
        Assert.Matches(@"\] Boxes\s+\[\d+\] Echoes shop", game.Screen());
        game.Nav("Overview");
        Assert.Matches(@"\] Summary\s+\[\d+\] Stats", game.Screen());
        game.Nav("Prestige");
        Assert.Matches(@"\] Tracks\s+\[\d+\] Leaderboards\s+\[\d+\] Collection", game.Screen());

        // Compact then Spacious checks that the last choice wins; the short wait lets the config
        // write finish before ConfigHas reads the file.
        game.Nav("Settings");
        game.Click("Compact$");
        game.Click("Spacious$");
        game.Send("wait 0.3");
        game.ConfigHas("Density = Spacious");
        Assert.Contains("Window density", game.Screen());
        // After the gate drops, the page must stay up and show the reconnecting banner over the
        // last data it held.
        game.Send("gate drop");
        game.WaitScreen("Reconnecting · showing last known progress");
    }

    [Fact]
    public void TheOverviewShowsTheHeroTilesThingsToDoQuestsAndProfessions()
    {
        using var game = Open(new Game(), "Overview");
        // WaitScreen returns the screen once this row is drawn, so the asserts below read a
        // complete overview rather than a partial one.
        var screen = game.WaitScreen(@"THINGS TO DO\s+\[\d+\] Rogue blood: 2 stat slots free BLOOD");
        Assert.Matches(@"Blood Knight\s+Level 62 · gear 0 · Prestige 1", screen);
        Assert.Matches(@"Weapon\s+Sword\s+LV 45(.|\n)*2 of 3 stats chosen\s+\[\d+\] Open Weapon", screen);
        Assert.Matches(@"THINGS TO DO\s+\[\d+\] Rogue blood: 2 stat slots free BLOOD", screen);
        Assert.Matches(@"QUESTS\s+Daily · Bandit Thug\s+3 / 10", screen);
        Assert.Contains("PROFESSIONS · 8", screen);
        // The Open Weapon button jumps to the Character section's Weapon page, recognised by its
        // header line.
        game.Click("Open Weapon");
        Assert.Contains("Master your weapons", game.Screen());
    }

    [Fact]
    public void StatsArePulledOnOpenRefreshedFilteredAndTheirFoldsSaved()
    {
        using var game = Open(new Game(), "Overview");
        game.Click("Stats$");
        // Stats are pulled when the page opens, so waiting for 1,450 waits for the pulled data;
        // rows without a value, such as Spell Power, start hidden.
        var stats = game.WaitScreen("1,450");
        Assert.DoesNotContain("Spell Power", stats);
        game.Click("Only stats with a value");
        Assert.Contains("Spell Power", game.Screen());
        game.ConfigHas("StatsOnlyWithValue = false");
        // Clicking a group header folds it, so its rows leave the screen, and the folded group
        // names are written to the config.
        game.Click("Offense");
        Assert.DoesNotContain("Physical Power 51.25", game.Screen());
        Assert.Matches(@"StatsFolded = .*Offense", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void TheClassPageChoosesChangesEquipsAndSwitchesShift()
    {
        using var game = new Game();
        // The seed state has the class and the shift spell removed, so the page opens on the
        // choose flow instead of the change flow.
        Open(game, "Character", "--state", game.State(s => { s["char"].AsObject().Remove("cls"); s["char"].AsObject().Remove("sft"); }));
        game.Open("Class$", "Demon Hunter", "Choose Demon Hunter", "Click again to become Demon Hunter");
        game.GateHas("char", "\"cls\":\"DemonHunter\"");
        game.Open("Vampire Lord", "Change to Vampire Lord", "Click again to become Vampire Lord");
        game.GateHas("char", "\"cls\":\"VampireLord\"");
        var spells = game.WaitScreen(@"\] 1 Vampire Lord Spell 2");
        // Control gives the number of the first control matching the pattern, and the click is
        // sent by that number.
        game.Send("click " + game.Control(spells, @"0 Vampire Lord Spell 1"));
        game.Click("Equip");
        // Equipping writes the shift spell into the char section's sft entry.
        game.GateHas("char", "\"sft\":{\"g\":1020");
        game.Click("Shift spell on");
        game.GateHas("prefs", "\"shiftLock\":false");
    }

    [Fact]
    public void TheWeaponAndBloodPagesChooseResetFindAndFilter()
    {
        using var game = Open(new Game(), "Character");
        var weapons = game.Screen();
        // Typing "Sp" into the find box narrows the list: Spear stays and Axe goes.
        game.Send($"type {game.Control(weapons, @"\[Find a weapon")} Sp");
        var found = game.Screen();
        Assert.Contains("] Spear", found);
        Assert.DoesNotContain("] Axe", found);
        // The box is now found by its current text "Sp"; typing a blank brings back the full list,
        // which the wait for Sword confirms.
        game.Send($"type {game.Control(found, @"\[Sp")} ");
        game.WaitScreen(@"\] Sword Lv 45");
        game.Click(@"Sword Lv 45");
        var stats = game.Screen();
        // After finds the Choose control that follows the Movement Speed row. It is clicked twice
        // because choosing needs a second, confirming click.
        var choose = game.After(stats, "Movement Speed", "Choose");
        game.Send("click " + choose);
        game.Send("click " + choose);
        game.GateHas("tracks", "\"MovementSpeed\"");
        game.Click("Reset choices");
        game.Click("Click again");
        // Resetting empties the st list but keeps the track's level and xp (45 and 300).
        game.GateHas("tracks", "\"Sword\":{\"lv\":45,\"xp\":300,\"nx\":1000,\"pr\":0,\"st\":[]}");

        game.Click("Blood$");
        var blood = game.Screen();
        choose = game.After(blood, "Healing Received", "Choose");
        game.Send("click " + choose);
        game.Send("click " + choose);
        game.GateHas("tracks", "\"HealingReceived\"");
    }

    [Fact]
    public void TheProfessionsPageShowsLevelsBarsAndTheHighest()
    {
        using var game = Open(new Game(), "Character");
        game.Click("Professions$");
        // Level 44 with 70 of 100 XP is drawn as 70% toward level 45.
        var screen = game.WaitScreen(@"Mining\s+Level 44");
        Assert.Matches(@"Highest\s+Woodcutting", screen);
        Assert.Matches(@"Mining\s+Level 44 / 100\s+70% to level 45\s+70 / 100 XP", screen);
    }

    [Fact]
    public void TheFamiliarsPageActsOnTheFamiliarAndItsBoxes()
    {
        using var game = Open(new Game(), "Familiars");
        var screen = game.WaitScreen(@"\[New box name");
        game.Click("Dismiss$");
        game.GateHas("fam", "\"live\":false");
        game.Click("Combat$");
        game.Send($"type {game.Control(game.Screen(), @"\[New box name")} box3");
        game.Click("Add$");
        game.GateHas("boxes", "\"n\":\"box3\"");
        game.Send($"type {game.Control(game.Screen(), @"\[Rename")} den");
        game.Click("Rename$");
        game.GateHas("boxes", "\"n\":\"den\"");
        game.Send($"type {game.Control(game.Screen(), @"\[Find in every box")} Bear");
        var found = game.WaitScreen("Forest Bear");
        game.Click("Forest Bear");
        game.Click("Move to box");
        game.Click(@"box2 \(");
        game.Click("Move$");
        // The move is confirmed by the familiar's g value appearing after a box entry in the boxes
        // data.
        game.GateHas("boxes", "\"sp\":5}},{\"g\":1106149033");
        game.Click("Unbind$");
        game.GateHas("fam", "{\"dust\":600}");
        Assert.Contains("act", game.Send("gate status"));
    }

    [Fact]
    public void TheEchoesShopFiltersFindsBuysAndClaims()
    {
        using var game = Open(new Game(), "Familiars");
        game.Click("Echoes shop");
        var shop = game.WaitScreen("Errol the Stonebreaker");
        // The find control's number is kept, so the second type call can clear the filter even
        // after the screen has changed.
        var find = game.Control(shop, @"\[Find a V Blood");
        game.Send($"type {find} Gray");
        Assert.DoesNotContain("] Errol", game.Screen());
        game.Send($"type {find} ");
        game.Click("Errol the Stonebreaker");
        game.Click("Buy · 500");
        // Spending 500 needs a confirming second click; the balance afterwards is 400.
        game.Click("Click again to spend 500");
        game.GateHas("echoes", "\"bal\":400");
        game.Click("Grayson the Armourer");
        game.Click("Claim with Bronze token");
        // The alternation matches the button whether it still reads "Claim with Bronze token" or
        // has switched to its confirm text.
        game.Click("Claim with Bronze token|Click again");
        game.GateHas("echoes", "\"tok\":0");
        game.Click("Owned$");
        game.WaitScreen(@"You own 2 of 2");
        game.Click("Errol the Stonebreaker");
        game.Click("Show it in Boxes");
        game.WaitScreen(@"Errol the Stonebreaker(.|\n)*Bind");
    }

    [Fact]
    public void TheQuestsPageTracksAndSetsTheHudAndLogPrefs()
    {
        using var game = Open(new Game(), "Quests");
        game.WaitScreen(@"\] Track target");
        game.Click("Track target");
        game.WaitScreen("150");
        game.Click("Quest HUD: daily");
        // The two toggles land in different stores: the HUD toggle in the local config, the chat
        // toggle in the gate's prefs.
        game.ConfigHas("QuestHudOpen = true");
        game.Click("Quest progress in chat");
        game.GateHas("prefs", "\"questLog\":false");
    }

    [Fact]
    public void ThePrestigePageSendsItsEntriesFormsStatsAndPrefs()
    {
        using var game = Open(new Game(), "Prestige");
        game.WaitScreen(@"\] Axe 2/10");
        game.Click("Axe ");
        game.Click("Reach prestige 3");
        game.Click("Reach prestige 3|Click again");
        // Reaching prestige 3 on Axe sets its lv, xp and nx to 0.
        game.GateHas("tracks", "\"Axe\":{\"lv\":0,\"xp\":0,\"nx\":0,\"pr\":3");
        game.Click("Experience ");
        game.Click("Permashroud");
        game.GateHas("prefs", "\"shroud\":true");
        game.Click("Exo ");
        game.Click("Evolved Vampire");
        game.GateHas("exo", "\"sel\":\"EvolvedVampire\"");
        game.Click("Pick$");
        game.Click("Confirm");
        game.GateHas("exo", "\"picks\":[\"MaxHealth\",\"PhysicalPower\"]");
        game.Click("Taunt enters Exo form");
        game.GateHas("prefs", "\"exoTaunt\":true");
        game.WaitScreen("Evolved Vampire selected. The Taunt emote transforms you", 5);
        game.Click("Open the Echoes shop");
        game.WaitScreen("Claim token");
    }

    [Fact]
    public void LeaderboardsAndCollectionShowTopTiesAndOwnRank()
    {
        using var game = Open(new Game(), "Prestige");
        game.Click("Leaderboards");
        var boards = game.WaitScreen("Vardoran");
        // The two tied players both show =2, and the next rank shown is 4, not 3, with "You" on
        // its own line.
        Assert.Matches(@"1\s+Vardoran(.|\n)*=2\s+Mairwyn(.|\n)*=2\s+Tristan(.|\n)*\n\s+4\s+You", boards);
        Assert.Contains("Your rank: #4 · 62 / 42", boards);
        game.Click("Collection");
        Assert.Contains("Your rank: #2 · 3 / 42", game.WaitScreen("Different V Bloods owned"));
    }

    [Fact]
    public void SettingsPageChangesSurviveARestart()
    {
        using var game = Open(new Game(), "Settings");
        var settings = game.Screen();
        game.Send("click " + game.Control(settings, "80%$"));
        game.Send("click " + game.After(game.Screen(), "Lock the top bar in place", "Off"));
        game.Send("click " + game.After(game.Screen(), "Shift spell on controller", "R3"));
        game.Send("click " + game.After(game.Screen(), "When disconnected", "Read only"));
        // Quit must report success so the config file is fully written before the second game
        // reads it.
        Assert.True(game.Quit());

        // Passing game.Root makes the second session use the same folder and so load the config
        // the first one saved.
        using var again = Open(new Game(game.Root), "Settings");
        again.ConfigHas("UIScale = 80%");
        again.ConfigHas("ShiftSpellPadButton = R3");
        again.ConfigHas("FallbackActions = ReadOnly");
        // The top-bar lock is read back from the screen rather than from the config.
        Assert.Matches(@"Lock the top bar in place\s+Stops accidental dragging\.\s+\[\d+\] On", again.Screen());
    }
}
