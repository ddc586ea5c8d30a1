/*
 * Checks the HUDs, the top bar, movable frames and in-game services against a running Game. Live
 * starts the game and waits for the link, so every screen assertion has server data behind it.
 * Tests drive the harness through clicks, mouse moves and typed text, then read the screen, the
 * gate's recorded state, the saved config or the input status. One test restarts on the same root
 * to prove frame layout survives a restart; the last builds a tick mark directly and checks its
 * stroke geometry.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>The HUDs, the top bar, the frames and the in-game services, through the start.</summary>
public class HudTests
{
    /// <summary>
    /// Turns on perf logging; the recipe test looks for its "[perf]" lines, and the frame test
    /// needs the frame logs it adds.
    /// </summary>
    const string PerfLog = "[Debug]\nPerfLog = true\n";

    /// <summary>
    /// Blocks until the link reports live, so the HUDs are filled from the connection and not from
    /// chat.
    /// </summary>
    static Game Live(Game game)
    {
        game.Start();
        game.WaitLog(@"\[QualeniaLink\] live");
        return game;
    }

    /// <summary>Opens a HUD from its top bar menu.</summary>
    static string ShowHud(Game game, string menu, string hud)
    {
        game.Click(menu + "$");
        game.Click(hud + "$");
        return game.Screen();
    }

    [Fact]
    public void TheCharacterHudShowsClassLevelRestedWeaponAndBlood()
    {
        using var game = Live(new Game());
        var screen = game.WaitScreen("Sword · lv 45");
        // The Blood Knight HUD lists the level with its "+1" marker, rested ×2 and its XP, then
        // weapon and blood with their own XP lines, in that order.
        Assert.Matches(@"Blood Knight\s+lv 62  \+1\s+Level 62  · rested ×2\s+1,200 / 4,000\s+Sword · lv 45\s+300 / 1,000\s+Rogue · lv 30\s+50 / 800", screen);
    }

    [Fact]
    public void TheFamiliarHudShowsTheFollowersHealthAndItsControlsAct()
    {
        using var game = Live(new Game());
        game.WaitScreen(@"\] Combat");
        ShowHud(game, "Familiars", "Familiar HUD");
        var screen = game.WaitScreen(@"Alpha Wolf\s+lv 40  \+1\s+Health\s+850\s+Experience\s+200 / 900");
        // Captures the three icon buttons under the XP line; the second turns the familiar off and
        // the third sends an act.
        var controls = Regex.Match(screen, @"200 / 900\s+\[(\d+)\] IconButton\s+\[(\d+)\] IconButton\s+\[(\d+)\] IconButton");
        game.Send("click " + controls.Groups[2].Value);
        game.WaitScreen(".");
        game.GateHas("fam", "\"live\":false");
        game.Send("click " + controls.Groups[3].Value);
        // Polls for up to about 3 s until the gate's act count moves past 1.
        for (var i = 0; i < 30 && game.Send("gate status").Contains("act 1,"); i++) game.Send("wait 0.1");
        Assert.Contains("act 2", game.Send("gate status"));
    }

    [Fact]
    public void TheQuestHudTracksTheDailyTarget()
    {
        using var game = Live(new Game());
        game.WaitScreen(@"\] Combat");
        ShowHud(game, "Quests", "Quest HUD");
        // Daily and weekly rows show type, target and progress; only the active daily has a TRACK
        // button.
        game.WaitScreen(@"DAILY  Kill  Bandit Thug\s+3/10\s+\[\d+\] TRACK\s+resets in \d+d \d+h\s+WEEKLY  Gather  Copper Ore\s+40/200\s+resets");
        game.Click("TRACK");
        game.WaitScreen("Nearest was 150 away to the NE");
    }

    [Fact]
    public void TheCompactHudsOpenFromSettings()
    {
        using var game = Live(new Game());
        game.Click("QUALENIAUI$");
        var settings = game.Nav("Settings");
        // After returns the control of the given kind that follows a label, so each toggle is
        // found by its row name.
        game.Send("click " + game.After(settings, "Corner Compact", "Shown"));
        game.Send("click " + game.After(game.Screen(), "Line Compact", "Shown"));
        game.Click("QUALENIAUI$");
        game.ConfigHas("CornerCompactOpen = true");
        game.ConfigHas("LineCompactOpen = true");
        game.WaitScreen("Alpha Wolf");
    }

    [Fact]
    public void TheShiftSlotShowsCooldownAndChargesWhileItsSettingIsOn()
    {
        using var game = Live(new Game());
        game.WaitScreen("Ready");
        game.Send("leave");
        game.Send("join");
        // Leaving and rejoining resets the slot, so it starts Ready with full charges.
        Assert.Matches(@"Blood Knight Spell 2\s+Ready\s+2/2", game.WaitScreen("Ready"));
        game.Send("shift");
        var screen = game.WaitScreen(@"1/2");
        // Casting spends a charge, and the slot shows the remaining cooldown in seconds.
        Assert.Matches(@"Blood Knight Spell 2\s+\d\.\d s\s+1/2", screen);
        Assert.Single(Regex.Matches(screen, "Blood Knight Spell 2"));
        game.Click("QUALENIAUI$");
        var settings = game.Nav("Settings");
        game.Send("click " + game.After(settings, "Shift spell on the ability bar", "On"));
        game.Click("QUALENIAUI$");
        // The negative lookahead matches only once the spell name is gone from the whole screen.
        game.WaitScreen(@"^(?![\s\S]*Blood Knight Spell 2)");
    }

    [Fact]
    public void TheShiftSpellGetsTheChosenControllerButton()
    {
        using var game = new Game().Prepare("config/TorneLix.PrivaFen.cfg", "[Input]\nShiftSpellPadButton = R3\n").Start();
        // The log names both the bound ability and the input path that the R3 setting maps to.
        game.WaitLog(@"\[ShiftPad\] Shift spell \(Ability4\) bound to R3 \(<Gamepad>/rightStickPress\)", 10);
        game.Until("input", "<Gamepad>/rightStickPress$");
    }

    [Fact]
    public void GameInputIsBlockedWhileTypingAndOverAPanelWhenThatIsOn()
    {
        using var game = Live(new Game());
        game.Click("QUALENIAUI$");
        var screen = game.Nav("Character");
        // The corner at (5, 5) is off the panel, so only the focused text field can block input
        // here.
        game.Send("mouse 5 5");
        game.Send($"type {game.Control(screen, @"\[Find a weapon")} Sw");
        game.Until("input", "gameplay input: blocked");
        game.Send("unfocus");
        game.Until("input", "gameplay input: free");

        // The screen centre lies over the open window, which blocks input while the over-panel
        // setting is on.
        game.Send("mouse 960 540");
        game.Until("input", "gameplay input: blocked");
        var settings = game.Nav("Settings");
        game.Send("click " + game.After(settings, "Block game input over", "On"));
        game.Until("input", "gameplay input: free");
    }

    [Fact]
    public void TheTopBarOpensTheWindowItsPagesAndHudsAndChangesItsLayout()
    {
        using var game = Live(new Game());
        game.WaitScreen(@"\] Combat");
        game.Click("QUALENIAUI$");
        Assert.Contains("Your chronicle", game.Screen());
        game.Click("QUALENIAUI$");
        Assert.DoesNotContain("Your chronicle", game.Screen());

        game.Click("Prestige$");
        // last: true picks the final Prestige control, the one inside the opened menu rather than
        // the top bar entry.
        game.Send("click " + game.Control(game.Screen(), "Prestige$", last: true));
        Assert.Contains("Begin again, stronger", game.Screen());
        game.Click("QUALENIAUI$");

        game.Click("Combat$");
        game.GateHas("fam", "\"cb\":false");
        // Clicking the scale button steps it from 100% to 125%, which is saved to config.
        game.Click("100%$");
        game.WaitScreen(@"\] 125%");
        game.ConfigHas("UIScale = 125%");

        game.Click("Collapse$");
        Assert.DoesNotContain("] Quests", game.Screen());
        game.ConfigHas("AcrossCollapsed = true");
        game.Click("Collapse$");

        game.Click("QUALENIAUI$");
        game.Send("click " + game.After(game.Nav("Settings"), "Top bar layout", "Stacked"));
        game.ConfigHas("Layout = Stacked");
        // In the stacked layout the Settings entry appears twice on screen.
        game.WaitScreen(@"\] Settings\n[\s\S]*\] Settings\n");
    }

    [Fact]
    public void AFrameIsDraggedLockedFadedSavedRestoredAndReset()
    {
        using var game = Live(new Game().Prepare("config/TorneLix.PrivaFen.cfg", PerfLog));
        game.WaitScreen("Blood Knight");
        // Presses, moves halfway, then to the end before releasing, with pauses so the frame sees
        // a drag and not a click.
        void Drag(int x0, int y0, int x1, int y1)
        {
            foreach (var line in new[] { $"mouse {x0} {y0}", "wait 0.2", "press", "wait 0.2", $"mouse {(x0 + x1) / 2} {(y0 + y1) / 2}", "wait 0.2", $"mouse {x1} {y1}", "wait 0.2", "release", "wait 0.3" })
                game.Send(line);
        }
        Drag(100, 700, 300, 600);
        // The saved value reads size, position and lock flag; dragging by (+200, -100) moved the
        // frame from the reset position 24,-320 to 224,-420.
        game.ConfigHas("CharacterHud = 300,128|224,-420|false");

        game.Send("mouse 300 600");
        game.Send("wait 0.3");
        var screen = game.Screen();
        game.Send("click " + game.After(screen, "Rogue · lv 30", "IconButton"));
        var tray = game.Screen();
        Assert.True(tray.Contains("Frame opacity"), screen + "\n----\n" + tray);
        // The control one after the 90% button raises the opacity, which is saved as 95.
        game.Send("click " + (game.After(tray, "90%", "IconButton") + 1));
        game.Send("click " + game.After(tray, "Frame opacity", "Unlocked"));
        game.ConfigHas("CharacterHudOpacity = 95");
        game.ConfigHas("CharacterHud = 300,128|224,-420|true");
        Drag(300, 600, 500, 500);
        // A locked frame ignores the drag, so the saved value stays the same.
        game.ConfigHas("CharacterHud = 300,128|224,-420|true");
        // Quit must succeed so the restarted Game can reuse the same root and its saved config.
        Assert.True(game.Quit());

        using var again = new Game(game.Root).Start();
        // The restored frame spans 300 by 128 on screen, matching the saved size.
        again.WaitLog(@"CharacterHud: active True/True, screen \(224,532\)-\(524,660\)");
        again.Click("QUALENIAUI$");
        var settings = again.Nav("Settings");
        // Reset needs two clicks; positions return to 24,-320 and unlock, while opacity keeps its
        // 95.
        var reset = again.After(settings, "Reset sizes and positions", "Reset positions");
        again.Send("click " + reset);
        again.Send("click " + reset);
        again.ConfigHas("CharacterHud = 300,128|24,-320|false");
        again.ConfigHas("CharacterHudOpacity = 95");
    }

    [Fact]
    public void NamesComeFromTheGameDataRecipesFollowTheConfigAndPerfLogs()
    {
        using var game = Live(new Game().Prepare("config/TorneLix.PrivaFen.cfg", PerfLog));
        game.WaitLog(@"\[ExtraRecipes\] primal jewel takes 250 x Primal Stygian Shard");
        Assert.Contains("recipe 1320120339: 250 x 2103989354", game.Send("recipes"));
        Assert.Contains("[perf]", game.Log);
        game.Click("QUALENIAUI$");
        game.Nav("Familiars");
        game.WaitScreen(@"Forest Bear Lv 22");
    }

    [Fact]
    public void ATickMarksShortStrokeFallsToTheVertexAndItsLongStrokeRisesInsideTheMark()
    {
        var mark = new UnityEngine.GameObject("Mark").AddComponent<UnityEngine.RectTransform>();
        mark.sizeDelta = new UnityEngine.Vector2(10f, 10f);
        _ = new PrivaFen.Kit.KTick(mark, 10f, UnityEngine.Color.white);
        UnityEngine.Vector3 At(int stroke, float along)
        {
            var s = (UnityEngine.RectTransform)mark.GetChild(stroke);
            // Maps a point on a stroke's own x axis, from 0 to its rect's right edge, into the
            // mark's space so the two strokes can be compared.
            return mark.InverseTransformPoint(s.TransformPoint(new UnityEngine.Vector3(along * s.rect.xMax, 0f, 0f)));
        }
        Assert.True(At(0, 1f).y < At(0, 0f).y, "the short stroke falls");
        Assert.True(At(1, 1f).y > At(1, 0f).y, "the long stroke rises");
        // Both stroke ends must lie inside the 10 by 10 mark.
        Assert.True(mark.rect.Contains(At(1, 1f)), "the long stroke ends inside the mark");
    }
}
