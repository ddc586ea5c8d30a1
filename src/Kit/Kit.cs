/*
 * Holds a per-frame snapshot of the left mouse button and the pointer position for the whole kit,
 * filled in by UpdatePointer. It also switches the kit on or off with the game HUD. While the HUD
 * is hidden or no mouse exists, every pointer flag stays false and Pointer keeps its last value.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>Kit-wide state the panel reads.
///
/// The mouse is read straight off <see cref="Mouse.current"/>
/// once per frame.</summary>
internal static class Kit
{
    internal static bool  PointerOver      { get; private set; }
    internal static Vector2 Pointer        { get; private set; }
    internal static bool  PressedThisFrame { get; private set; }
    internal static bool  Held             { get; private set; }
    internal static bool  ReleasedThisFrame{ get; private set; }

    /// <summary>True while a search field is focused.</summary>
    internal static bool Typing => KSearch.AnyFocused;

    internal static void SetGameHudVisible(bool visible)
    {
        if (visible != GameHudVisible && PrivaFen.Config.Settings.PerfLog)
            KitLog.Info($"game HUD visible -> {visible}");
        GameHudVisible = visible;
        KitHost.SetVisible(visible);
        if (!visible)
        {
            // A drag or moving open at the menu would otherwise resume where it
            // stopped when the root is shown again.
            Frames.CancelGesture();

            // A game scene change drops an open list with everything else under
            // the root; clear its record too so the next open starts clean.
            KPopup.CloseAny();

            PointerOver = Held = ReleasedThisFrame = PressedThisFrame = false;
        }
    }

    internal static void ResetLayouts() => Frames.ResetAll();

    internal static bool GameHudVisible { get; private set; } = true;

    /// <summary>
    /// Called once per frame so that hover, pressing and dragging all
    /// agree about where the cursor is this frame.
    /// </summary>
    internal static void UpdatePointer()
    {
        var mouse = Mouse.current;
        if (mouse == null || !GameHudVisible) { PointerOver = Held = ReleasedThisFrame = PressedThisFrame = false; return; }

        Pointer              = mouse.position.ReadValue();
        PressedThisFrame     = mouse.leftButton.wasPressedThisFrame;
        ReleasedThisFrame    = mouse.leftButton.wasReleasedThisFrame;
        Held                 = mouse.leftButton.isPressed;
        // Runs after the button states are read, so gestures use this frame's press and release.
        Frames.UpdateGestures();

        // During a drag the pointer counts as over the kit even away from any window. It also
        // counts as over an open list, which window hit testing cannot see.
        PointerOver          = Frames.Dragging || Frames.HitTest(Pointer) != null || KPopup.Covers(Pointer);
    }
}
