/*
 * Every five seconds of session ticks, adds the stick press chosen in Settings.ShiftSpellPadButton
 * as a binding to the game action mapped to Ability4, using the input action system
 * TypingInputLock captured. An action that already has the path, or was already handled (tracked
 * by its native pointer), is left alone. Adds are capped at three per session and any exception
 * stops further attempts; ResetSession clears both so a new session can try again.
 */
using System;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM;
using UnityEngine.InputSystem;

namespace PrivaFen.Services;

/// <summary>
/// Adds a gamepad stick press as a binding for the shift spell, as chosen in the settings.
/// </summary>
internal static class ShiftPadBinding
{
    static bool _initialized;
    static DateTime _nextCheck;
    static bool _failed;
    static nint _boundAction;
    static int _adds;
    static string _applied;

    internal static string AppliedButton => _applied;

    public static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        SessionTick.Frame += Tick;
    }

    public static void ResetSession()
    {
        _boundAction = IntPtr.Zero;
        _adds = 0;
        _applied = null;
        _failed = false;
    }

    /// <summary>
    /// Accepts L3 or R3 in any case with surrounding spaces, so " r3" gives the right stick press;
    /// anything else, or null, returns null and Tick does nothing.
    /// </summary>
    static string DesiredPath()
    {
        switch ((Settings.ShiftSpellPadButton ?? "").Trim().ToUpperInvariant())
        {
            case "L3":
                return "<Gamepad>/leftStickPress";
            case "R3":
                return "<Gamepad>/rightStickPress";
            default:
                return null;
        }
    }

    static void Tick()
    {
        var now = DateTime.Now;
        if (_failed || now < _nextCheck)
            return;

        _nextCheck = now.AddSeconds(5d);
        var path = DesiredPath();
        if (path == null)
            return;

        var inputActions = TypingInputLock.Captured;
        if (inputActions is null)
            return;

        try
        {
            if (!inputActions.HasLoadedInputActions)
                return;

            var action = FindAbility4(inputActions);
            // Only an action whose pointer differs from the last one handled is checked again.
            if (action is null || action.Pointer == _boundAction)
                return;

            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                // A match on either the authored or the effective path counts as applied without
                // adding a duplicate binding.
                if (string.Equals(bindings[i].path, path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(bindings[i].effectivePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    _boundAction = action.Pointer;
                    _applied = Settings.ShiftSpellPadButton?.Trim().ToUpperInvariant();
                    return;
                }
            }

            // The counter rises before the check, so adds one to three go through and the fourth
            // attempt marks the session failed.
            if (++_adds > 3)
            {
                _failed = true;
                LogUtils.LogWarning("[ShiftPad] re-bound 3 times this session; stopping so input is not disturbed again.");
                return;
            }

            var map = action.actionMap;
            // The action map is disabled around AddBinding and re-enabled in finally only if it
            // was enabled before.
            bool wasEnabled = map is not null && map.enabled;
            if (wasEnabled)
                map.Disable();
            try
            {
                InputActionSetupExtensions.AddBinding(action, path, null, null, "Gamepad");
            }
            finally
            {
                if (wasEnabled)
                    map.Enable();
            }

            _boundAction = action.Pointer;
            _applied = Settings.ShiftSpellPadButton?.Trim().ToUpperInvariant();
            LogUtils.LogInfo($"[ShiftPad] Shift spell (Ability4) bound to {Settings.ShiftSpellPadButton} ({path}), add #{_adds}.");
        }
        catch (Exception ex)
        {
            _failed = true;
            LogUtils.LogWarning("[ShiftPad] could not bind: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    static InputAction FindAbility4(InputActionSystem inputActions)
    {
        foreach (var entry in inputActions._ButtonInputActions)
            if (entry.Value == ButtonInputAction.Ability4)
                return entry.Key;

        return null;
    }
}
