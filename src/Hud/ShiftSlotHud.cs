/*
 * Draws a small Shift-spell panel above the ability bar. Initialize hooks Tick onto
 * SessionTick.Frame once. Each frame, Tick pauses or resumes ShiftCooldown from the setting, hides
 * the panel when the cooldown is paused or invalid, and builds the panel lazily once KitHost is
 * ready. It redraws only when ShiftCooldown.Version differs from the last drawn version.
 * ResetSession destroys the panel so the next session builds a fresh one.
 */
using System.Globalization;
using PrivaFen.Config;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Hud;

/// <summary>
/// The Shift spell on the game's ability bar: its name, its cooldown and its charges, over the bar's
/// place at the bottom of the screen, while the ShiftCooldownSlot setting is on. The cooldown is read
/// only while it shows.
/// </summary>
internal static class ShiftSlotHud
{
    static bool _initialized;
    static RectTransform _slot;
    static KText _name, _cooldown, _charges;
    /// <summary>
    /// The version last drawn. -1 makes the next tick compare unequal and redraw.
    /// </summary>
    static int _drawn = -1;

    internal static void Initialize()
    {
        // Repeated calls return here, so Tick is subscribed only once.
        if (_initialized) return;
        _initialized = true;
        SessionTick.Frame += Tick;
    }

    internal static void ResetSession()
    {
        // After this, Tick's null check rebuilds the panel on the next frame it is shown.
        if (_slot != null) Object.Destroy(_slot.gameObject);
        _slot = null;
        _drawn = -1;
    }

    static void Tick()
    {
        // Writing Paused every frame stops the cooldown from being read while the setting is off.
        ShiftCooldown.Paused = !Settings.ShiftCooldownSlot;
        if (ShiftCooldown.Paused || !ShiftCooldown.Current.Valid)
        {
            if (_slot != null && _slot.gameObject.activeSelf) _slot.gameObject.SetActive(false);
            return;
        }
        // Build fails while KitHost is not ready, and the tick simply tries again on the next
        // frame.
        if (_slot == null && !Build()) return;
        if (!_slot.gameObject.activeSelf) _slot.gameObject.SetActive(true);
        if (_drawn == ShiftCooldown.Version) return;
        _drawn = ShiftCooldown.Version;
        var state = ShiftCooldown.Current;
        _name.Set(Names.Of(state.Group.GuidHash) ?? "Shift");
        var left = state.Remaining;
        // Under ten seconds one decimal shows, otherwise none: 7.34 → "7.3 s", 12.6 → "13 s"; zero
        // or less → "Ready".
        _cooldown.Set(left > 0f ? left.ToString(left < 10f ? "0.0" : "0", CultureInfo.InvariantCulture) + " s" : "Ready");
        _cooldown.Color = left > 0f ? KTheme.Warn : KTheme.Good;
        // Charges show only for a spell with more than one, e.g. "1/2". Otherwise the text is
        // emptied.
        _charges.Set(state.MaxCharges > 1 ? $"{state.Charges}/{state.MaxCharges}" : "");
    }

    static bool Build()
    {
        if (!KitHost.Ready) return false;
        _slot = Ui.Column(KitHost.Root, 2f, false);
        _slot.name = "ShiftSlot";
        _slot.anchorMin = _slot.anchorMax = new Vector2(0.5f, 0f);
        _slot.pivot = new Vector2(0.5f, 0f);
        _slot.sizeDelta = new Vector2(96f, 54f);
        // Anchored at the bottom centre, shifted 150 right and 96 up from there.
        _slot.anchoredPosition = new Vector2(150f, 96f);
        var bg = _slot.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded;
        bg.type = Image.Type.Sliced;
        bg.color = KTheme.FrameBg;
        bg.raycastTarget = false;
        _name = Ui.Text(_slot, KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.Center);
        _cooldown = Ui.Text(_slot, KTheme.FontBody, KTheme.Good, TextAlignmentOptions.Center);
        _charges = Ui.Text(_slot, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.Center);
        _drawn = -1;
        return true;
    }
}
