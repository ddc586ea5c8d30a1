/*
 * Exercises the chat feed path, with the link turned off in config, through a started Game: when
 * registration goes out, how the signed pushes fill the HUDs and window, what happens when pushes
 * stop, and how chat-mode buttons whisper paced commands. Feeding prepares that config and blocks
 * until the log reports incoming progress, so each test begins from a fed session. Assertions read
 * the log, the rendered screen, and the harness's "heard" and "chat" replies.
 */
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>The chat feed: the signed pushes, and the chat commands that stand in for the link's acts.</summary>
public class ChatFeedTests
{
    /// <summary>
    /// The config section that disables the link, leaving the chat feed as the only source; the
    /// paced-command test appends further keys to this same text.
    /// </summary>
    const string LinkOff = "[Connection]\nUseQualeniaLink = false\n";
    const string Window = @"QUALENIAUI$";

    /// <summary>
    /// Returns only once the log shows progress arriving, so the HUD and window assertions that
    /// follow have data to show.
    /// </summary>
    static Game Feeding(string cfg = LinkOff)
    {
        var game = new Game().Prepare("config/TorneLix.PrivaFen.cfg", cfg).Start();
        game.WaitLog("receiving progress from Bloodcraft");
        return game;
    }

    [Fact]
    public void RegistrationWaitsForTheReadySessionAndNotForALiveLink()
    {
        var clock = Stopwatch.StartNew();
        using (var game = new Game().Prepare("config/TorneLix.PrivaFen.cfg", LinkOff).Start())
        {
            game.WaitLog(@"registration sent \(attempt 1/3\)", 12);
            // The first attempt must arrive no sooner than 3 s and no later than 12 s after start,
            // so registration waits for the session rather than firing at launch.
            Assert.InRange(clock.Elapsed.TotalSeconds, 3, 12);
            game.WaitLog("receiving progress from Bloodcraft");
            Assert.Contains("Local: 0:76561198000000001;mac", game.Send("heard"));
        }
        // This run uses the default config, where the link goes live; eight seconds later the log
        // must still hold no registration.
        using (var game = new Game().Start())
        {
            game.WaitLog(@"\[QualeniaLink\] live");
            System.Threading.Thread.Sleep(8000);
            Assert.DoesNotContain("registration sent", game.Log);
        }
    }

    [Fact]
    public void TheFeedFillsTheHudsAndTheWindowAndLeavesOnlyOrdinaryChat()
    {
        using var game = Feeding();
        Assert.Contains("30%  exact XP unavailable", game.WaitScreen("Blood Knight"));
        var window = game.Open(Window);
        Assert.Contains("source: basic mode", window);
        Assert.Contains("Alpha Wolf", window);
        game.Send("say 1:5,0;macZm9yZ2Vk");
        game.Send("wait 0.3");
        var chat = game.Send("chat");
        Assert.Contains("1:5,0;macZm9yZ2Vk", chat);
        // Only the line the player said carries ";mac" in chat, so the signed pushes are consumed
        // and never reach the visible chat.
        Assert.Single(chat.Split('\n'), l => l.Contains(";mac"));
    }

    [Fact]
    public void WithoutPushesTheProgressGoesStaleAndRegistrationReArms()
    {
        using var game = Feeding();
        game.Send("feed pause");
        // Pausing the feed stops the pushes; within 20 s the progress is marked stale and the chat
        // fallback is taken.
        game.WaitLog("progress became stale; falling back to chat and scheduling re-registration", 20);
        // The pattern needs two "attempt 1/3" lines, which shows the attempt count starts over
        // when registration re-arms.
        game.WaitLog(@"registration sent \(attempt 1/3\)(.|\n)*registration sent \(attempt 1/3\)", 10);
    }

    [Fact]
    public void InChatModeTheFamiliarsPageDismissesAndUnbinds()
    {
        using var game = Feeding();
        game.Open(Window);
        Assert.Matches(@"\] Dismiss\n\s+\[\d+\] Unbind\n", game.Nav("Familiars"));
        game.Click(@"Unbind$");
        game.WaitScreen(@"Bound familiar\s+Nothing bound");
        Assert.Contains("Whisper: .fam ub", game.Send("heard"));
    }

    [Fact]
    public void ChatModeButtonsQueueTheirPacedCommandAndReadOnlyHidesThem()
    {
        // The 2000 ms pace sets how far apart queued chat commands are sent.
        using var game = Feeding(LinkOff + "CommandDelayInMilliseconds = 2000\n");
        game.Open(Window);
        game.Nav("Character");
        // The labels are clicked in turn: the class, its change button, then the confirming second
        // click.
        game.Open(@"Class$", "Demon Hunter", "Change to Demon Hunter", "Click again to become Demon Hunter");
        game.WaitScreen(@"Sent \.class c DemonHunter · waiting for update…");
        game.WaitScreen(@"Updated\.");
        game.GateHas("char", "\"cls\":\"DemonHunter\"");

        game.Click(@"Combat$");
        game.Click(@"Combat$");
        // Counts the ".fam c" whispers heard so far; each Combat click queues one.
        int Sent() => game.Send("heard").Split('\n').Count(l => l.Contains(".fam c"));
        // Polls for up to about 4 s until the first queued command goes out.
        for (var i = 0; i < 40 && Sent() == 0; i++) game.Send("wait 0.1");
        Assert.Equal(1, Sent());
        game.Send("wait 1.5");
        // After 1.5 s the second whisper is still held back by the 2000 ms pace; one more second
        // lets it through, giving 2.
        Assert.Equal(1, Sent());
        game.Send("wait 1");
        Assert.Equal(2, Sent());

        game.Send("feed pause");
        game.Nav("Character");
        game.Open(@"Class$", "Shadow Blade", "Change to Shadow Blade", "Click again to become Shadow Blade");
        // With the feed paused, no progress confirms the class change, so after the wait the page
        // asks the player to check chat.
        game.WaitScreen(@"No update seen\. Check chat before trying again\.", 15);

        game.Send("feed resume");
        game.Nav("Settings");
        game.Click(@"Read only");
        game.Nav("Character");
        var classes = game.Open(@"Class$", "Vampire Lord");
        // In read-only mode the class list still shows, but its change button is replaced by the
        // hidden-actions note.
        Assert.DoesNotContain("Change to Vampire Lord", classes);
        Assert.Contains("Actions: hidden (read only)", classes);
    }
}
