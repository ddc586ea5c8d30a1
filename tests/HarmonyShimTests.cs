/*
 * Checks that Harmony can detour a game UI method in the test runtime. A patch class records its
 * prefix and postfix in a shared list while patched, and unpatching removes both, so a second call
 * adds nothing. Patching a method that does not exist must throw.
 */
using System.Collections.Generic;
using HarmonyLib;
using ProjectM.UI;
using Xunit;

namespace PrivaFen.Tests;

/// <summary>The plug-in's patches need Harmony to detour a game method on this runtime.</summary>
[Collection("in-process")]
public class HarmonyShimTests
{
    /// <summary>
    /// Static so the patch methods, which Harmony calls statically, can append to it.
    /// </summary>
    static readonly List<string> Calls = new();

    [HarmonyPatch(typeof(UICanvasSystem), nameof(UICanvasSystem.UpdateHideIfDisabled))]
    static class Probe
    {
        static void Prefix() => Calls.Add("prefix");
        /// <summary>
        /// Harmony fills the canvas parameter with the patched method's argument of the same name.
        /// </summary>
        static void Postfix(UICanvasBase canvas) => Calls.Add("postfix " + canvas.name);
    }

    [HarmonyPatch(typeof(UICanvasSystem), "NoSuchMethod")]
    static class Missing
    {
        static void Prefix() { }
    }

    [Fact]
    public void APatchClassRunsItsPrefixAndPostfixUntilUnpatched()
    {
        var system = new UICanvasSystem();
        var canvas = new UnityEngine.GameObject("HUD").AddComponent<UICanvasBase>();
        var harmony = Harmony.CreateAndPatchAll(typeof(Probe));
        system.UpdateHideIfDisabled(canvas);
        harmony.UnpatchSelf();
        system.UpdateHideIfDisabled(canvas);
        // One prefix and one postfix only: the call made after UnpatchSelf leaves no entries.
        Assert.Equal(new[] { "prefix", "postfix HUD" }, Calls);
        Assert.ThrowsAny<System.Exception>(() => Harmony.CreateAndPatchAll(typeof(Missing)));
    }
}
