/*
 * Most tests here start the game process under a different setup and then read its log, screen and
 * config file. They check plugin load, staying idle under the server's product name, the config
 * file's move to its new name, and the session's start and end. PatchTests instead loads the
 * plugin into this test process so it can inspect Harmony patches and the UI root directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PrivaFen.Kit;
using PrivaFen.Utils;
using StandIn;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>Loading, the old config's move, and the session's start and end, through the start.</summary>
public class StartTests
{
    /// <summary>
    /// The seeded debug flag must still be present once the plugin has bound its settings.
    /// </summary>
    const string PerfLog = "[Debug]\nPerfLog = true\n";

    [Fact]
    public void LoadBindsTheSettingsAndAppliesThePatches()
    {
        using var game = new Game().Prepare("config/TorneLix.PrivaFen.cfg", PerfLog).Start();
        game.WaitScreen(@"== QualeniaKit");
        game.WaitLog(@"\[InputLock\] InputActionSystem captured");
        game.WaitLog(@"\[QualeniaLink\] live");
        Assert.Contains("Plugin TorneLix.PrivaFen v1.0.1 is loaded", game.Log);
        // No [Compat] line means every patch applied.
        Assert.DoesNotContain("[Compat]", game.Log);
        game.ConfigHas("[HUDs]");
        game.ConfigHas("CharacterHudOpen = true");
        game.ConfigHas("PerfLog = true");
    }

    [Fact]
    public void UnderTheServersProductNameThePluginStaysIdle()
    {
        // Under the server's product name no UI is built and no HUD settings are written.
        using var game = new Game().Start("--product", "VRisingServer");
        Assert.DoesNotContain("QualeniaKit", game.Screen());
        Assert.Contains("only runs on the game client, so it stays idle in VRisingServer", game.Log);
        Assert.DoesNotContain("[HUDs]", File.ReadAllText(game.ConfigFile));
    }

    [Fact]
    public void AnOldConfigMovesWithItsValuesAndAFailedCopyRetriesNextLaunch()
    {
        // Each run gets its own temp root, so the config folder's contents can be asserted
        // exactly; the finally block removes it.
        var root = Path.Combine(Path.GetTempPath(), "privafen-" + Guid.NewGuid().ToString("N"));
        try
        {
            var old = Path.Combine(root, "config", "zalvilia.PrivaFen.cfg");
            var moved = Path.Combine(root, "config", "TorneLix.PrivaFen.cfg");
            // A folder stands at the new name: the copy fails.
            using (var game = new Game(root).Prepare("config/zalvilia.PrivaFen.cfg", "[HUDs]\nCharacterHudOpen = false\n"))
            {
                // A folder at the new file name makes the copy fail, and the old file must stay so
                // the next launch can try again.
                Directory.CreateDirectory(moved);
                game.Start();
                game.WaitLog("could not move zalvilia.PrivaFen.cfg .*retrying next launch");
                Assert.Contains("No data yet", game.WaitScreen("QualeniaKit"));
                Assert.True(game.Quit());
            }
            // Only the blocking folder and the old file exist: nothing half-copied is left behind.
            Assert.Equal(new[] { moved, old }, Directory.GetFileSystemEntries(Path.Combine(root, "config"), "*", SearchOption.AllDirectories).Order());
            Assert.True(File.Exists(old));
            Directory.Delete(moved);

            // With the folder gone, the move succeeds, deletes the old file and carries
            // CharacterHudOpen = false over.
            using (var game = new Game(root).Start())
            {
                game.WaitLog("settings moved from zalvilia.PrivaFen.cfg to TorneLix.PrivaFen.cfg");
                Assert.DoesNotContain("No data yet", game.WaitScreen("QualeniaKit"));
            }
            Assert.False(File.Exists(old));
            Assert.Contains("CharacterHudOpen = false", File.ReadAllText(moved));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ASessionEndsByTheEscapeMenuTheWorldOrUnloadAndStartsAgain()
    {
        using var game = new Game().Start();
        // Each end reason is tried in turn (leave, drop, unload), and each must remove the UI;
        // join brings it back each time.
        game.WaitLog(@"saying hello \(1/3\)");
        game.Send("leave");
        game.WaitLog("Client session ended: escape menu destroyed");
        Assert.DoesNotContain("QualeniaKit", game.Screen());
        game.ConfigHas("CharacterHudOpen = true");

        game.Send("join");
        Assert.Contains("No data yet", game.WaitScreen("QualeniaKit"));
        game.Send("drop");
        game.WaitLog("Client session ended: client world disposed");
        Assert.DoesNotContain("QualeniaKit", game.Screen());

        game.Send("join");
        game.WaitScreen("QualeniaKit");
        game.Send("unload");
        game.WaitLog("Client session ended: plugin unload");
        Assert.DoesNotContain("QualeniaKit", game.Screen());
    }

    [Fact]
    public void TheHudsHideWhileAGameMenuIsOpen()
    {
        using var game = new Game().Start();
        game.WaitScreen("QualeniaKit");
        game.Send("menu");
        // "^$" waits for an empty screen while the menu is open.
        game.WaitScreen("^$");
        game.Send("menu");
        game.WaitScreen("No data yet");
    }
}

/// <summary>What the screen can't show: the patches themselves, in this process.</summary>
[Collection("in-process")]
public class PatchTests
{
    /// <summary>
    /// The target method name does not exist on the type, which drives the failure path of
    /// TryPatch.
    /// </summary>
    [HarmonyPatch(typeof(ProjectM.UI.UICanvasSystem), "RemovedInAnUpdate")]
    static class MovedTarget
    {
        static void Postfix() { }
    }

    [Fact]
    public void TheFontIsTakenOnceAndTheUiBuiltOnce()
    {
        var root = Path.Combine(Path.GetTempPath(), "privafen-" + Guid.NewGuid().ToString("N"));
        var client = new GameClient(root);
        try
        {
            client.Load(typeof(Plugin).Assembly);
            client.MainMenu();
            var start = AccessTools.Method(typeof(VersionString), nameof(VersionString.Start));
            Assert.Equal("Game Font", KitHost.Font.name);
            // After the main menu, no postfix is left on VersionString.Start, so the font capture
            // cannot run a second time.
            Assert.Empty(Harmony.GetPatchInfo(start)?.Postfixes ?? new System.Collections.ObjectModel.ReadOnlyCollection<Patch>(new Patch[0]));

            client.JoinSession();
            var kit = KitHost.Root;
            // A second CharacterHUDEntry waking must not rebuild the UI root.
            new UnityEngine.GameObject("Another entry").AddComponent<ProjectM.UI.CharacterHUDEntry>().Awake();
            Assert.Same(kit, KitHost.Root);

            var lines = new System.Collections.Generic.List<string>();
            ManualLogSource.Logged += (_, _, text) => lines.Add(text);
            // TryPatch is private and called by reflection; on failure it returns null and logs a
            // [Compat] line naming the feature that was turned off.
            var tryPatch = typeof(Plugin).GetMethod("TryPatch", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Null(tryPatch.Invoke(client.Plugins.Values.Single(), new object[] { typeof(MovedTarget), "the moved feature" }));
            Assert.Contains(lines, l => l.StartsWith("[Compat] MovedTarget failed, so the moved feature is off"));
        }
        finally
        {
            // The plugin is unloaded before the client is disposed and the folder is deleted.
            client.Unload();
            client.Dispose();
            Directory.Delete(root, true);
        }
    }
}
