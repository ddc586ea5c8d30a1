/*
 * Tests the link end to end: the hello over chat, the gate's session, and how the window reacts.
 * Live starts the game with optional command-line arguments and waits for the link to go live.
 * Each test then works the fake gate (dropping, refusing or muting it) and checks the log, the
 * screen and the gate status counters for retries, fallbacks to chat, cached sections and pending
 * or refused actions.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>The link end to end: the hello over chat, the gate's session, and what the window does with it.</summary>
public class LinkTests
{
    const string PerfLog = "[Debug]\nPerfLog = true\n";
    const string Window = @"QUALENIAUI$";

    /// <summary>
    /// Extra arguments go straight to Start, so tests can pick hello behaviour or a saved state
    /// file.
    /// </summary>
    static Game Live(Game game, params string[] extra)
    {
        game.Start(extra);
        game.WaitLog(@"\[QualeniaLink\] live");
        return game;
    }

    [Fact]
    public void TheHelloIsAnsweredAndTheLinkGoesLive()
    {
        using var game = Live(new Game());
        Assert.Contains("Blood Knight", game.WaitScreen("Blood Knight"));
        var settings = game.Open(Window, "Settings$");
        Assert.Matches(@"Connected", settings);
        Assert.Matches(@"Link status\s+live", settings);
        Assert.Contains("source: PrivaFen connection", settings);
    }

    [Fact]
    public void WithoutTheHelloCommandOrAnAnswerTheChatFeedIsUsed()
    {
        // With no hello command the link gives up at once and falls back to chat registration.
        using (var game = new Game().Start("--hello", "missing"))
        {
            game.WaitLog("this server has no link; using chat");
            game.WaitLog(@"Eclipse sync: registration sent \(attempt 1/3\)");
        }
        using (var game = new Game().Start("--hello", "silent"))
        {
            game.WaitLog("no answer from the server; using chat", 25);
            // A silent server gets three hellos before chat is used, and the gate receives
            // nothing.
            Assert.Contains("saying hello (3/3)", game.Log);
            // Appending a newline lets "received " match even when it is the reply's last line.
            Assert.Contains("received \n", game.Send("gate status") + "\n");
        }
    }

    [Fact]
    public void ADroppedGateIsRetriedAndARefusalStops()
    {
        using var game = Live(new Game());
        game.Open(Window);
        game.Send("gate drop");
        game.WaitLog(@"reconnecting in \d+ s");
        // While the gate is reconnecting, window actions show as paused.
        Assert.Contains("Actions: paused", game.Screen());
        game.WaitLog(@"live(.|\n)*live", 40);
        // The pattern needs a second connection, a second hello and at least two subscriptions.
        game.Until("gate status", @"2 connection\(s\).*hello 2.*sub [2-9]");
        Assert.Contains("Actions: sent directly", game.Screen());

        game.Send("gate refuse");
        game.WaitLog("refused by the server; using chat", 40);
        Assert.Contains("2 connection(s)", game.Send("gate status"));
    }

    [Fact]
    public void CachedSectionsAreShownAgainWhenTheGateSaysUnchanged()
    {
        using var first = Live(new Game().Prepare("config/TorneLix.PrivaFen.cfg", PerfLog));
        // Polls for up to about 5 s until the cached config file is written, before quitting.
        var cached = Path.Combine(first.ConfigDir, "PrivaFen", "cache", "kebuncrom_config.json");
        for (var i = 0; i < 50 && !File.Exists(cached); i++) System.Threading.Thread.Sleep(100);
        Assert.True(first.Quit());

        // The second run reuses the root, so the cache survives; the gate then answers unchanged
        // and the section is read back from the file.
        using var again = Live(new Game(first.Root), "--state", Path.Combine(System.AppContext.BaseDirectory, "character.json"));
        again.WaitLog(@"snapshot config rev \d+: unchanged \(\w+\), from cache");
        Assert.Contains("server limits: level 90", again.Open(Window, "Settings$"));
    }

    [Fact]
    public void APreferenceIsSetPendingWhileUnansweredAndRestoredWhenRefused()
    {
        using var game = new Game();
        // The saved state lacks the first Exo form, so the Exo taunt preference is later refused.
        Live(game, "--state", game.State(s => s["exo"]["forms"]["EvolvedVampire"] = false));
        game.Open(Window);
        var settings = game.Nav("Settings");
        var xpLog = game.Control(settings, @"Row$");
        game.Send("click " + xpLog);
        game.GateHas("prefs", "\"xpLog\":false");
        game.WaitScreen($@"\[{xpLog}\] Row");

        // While muted, the gate takes requests but does not answer, so the toggle shows "…" until
        // an answer comes.
        game.Send("gate mute");
        game.Send("click " + xpLog);
        Assert.Matches($@"\[{xpLog}\] …", game.Screen());
        game.Send("gate unmute");
        game.GateHas("prefs", "\"xpLog\":true");
        game.WaitScreen($@"\[{xpLog}\] Row");

        game.Nav("Prestige");
        game.Open("Exo", "Taunt enters Exo form");
        // The refused preference is restored, and the gate keeps exoTaunt false.
        game.WaitScreen("Exo form's Taunt: Exo form needs your first Exo prestige.");
        Assert.Contains("\"exoTaunt\":false", game.Send("gate state prefs"));
    }

    [Fact]
    public void PulledSectionsAreAskedWhenTheirPageOpensAndOnRefresh()
    {
        using var game = Live(new Game());
        game.Open(Window, "Stats");
        game.WaitScreen("1,450");
        // Opening Stats pulls one section, and Refresh pulls it again.
        Assert.Matches(@"get 2", game.Send("gate status"));
        game.Click("Refresh");
        game.Until("gate status", "get 3");

        game.Nav("Prestige");
        game.Open("Leaderboards");
        game.WaitScreen("Vardoran");
        game.Open("Collection");
        game.WaitScreen("You");
        // Leaderboards and Collection each pull when opened, taking the count from 3 to 5.
        Assert.Matches(@"get 5", game.Send("gate status"));
    }

    [Fact]
    public void AnActIsSettledByItsOutcome()
    {
        using var game = Live(new Game());
        game.WaitScreen(@"\] Combat");
        game.Click(@"Combat$");
        game.GateHas("fam", "\"cb\":false");

        game.Open(Window);
        game.Nav("Familiars");
        var familiars = game.WaitScreen(@"\[New box name");
        var field = game.Control(familiars, @"\[New box name");
        game.Send($"type {field} box2");
        game.Click(@"Add$");
        // A duplicate box name is refused by the server, and its reason is shown.
        game.WaitScreen("A box with that name already exists.");

        game.Send("gate mute");
        game.Send($"type {field} box3");
        game.Click(@"Add$");
        // With the gate muted, the act times out and the page asks the player to check before
        // retrying.
        game.WaitScreen("No answer from the server. Check the page before trying again.", 20);
    }

    [Fact]
    public void TurningTheLinkOffLeavingAndQuittingCloseTheSocket()
    {
        using var game = Live(new Game());
        var settings = game.Open(Window, "Settings$");
        // Turning the link off closes the first socket from the client side.
        game.Send("click " + game.Control(settings, @"On\n\s+Link status"));
        game.WaitScreen(@"Link status\s+off");
        game.Until("gate status", "1 closed by the client");

        game.Click(@"Off\n\s+Link status");
        game.WaitLog(@"live(.|\n)*live");
        game.Send("leave");
        // Leaving closes the second connection opened when the link was turned back on.
        game.Until("gate status", "2 closed by the client");

        game.Send("join");
        game.WaitLog(@"live(.|\n)*live(.|\n)*live");
        Assert.True(game.Quit());
        // Quitting closes the third, so all three closes come from the client.
        Assert.Matches(@"3 connection\(s\), 0 open, 3 closed by the client", game.Output);
    }
}
