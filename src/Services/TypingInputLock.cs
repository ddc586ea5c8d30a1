/*
 * While InputGate.ShouldBlock holds, registers a chat-focused input context with the game's input
 * action system, and removes it once blocking stops. CaptureFrom, fed by
 * GameplayInputCapturePatch, keeps the first system it reads along with its world; ShiftPadBinding
 * also reads it through Captured. Tick runs on each session frame tick and acts only when the
 * wanted state differs from _registered.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM;
using ProjectM.UI;
using Unity.Entities;

namespace PrivaFen.Services;

/// <summary>
/// Registers the chat's input context with the game while the mod's panels should take the input,
/// so the game ignores keys typed into them.
/// </summary>
internal static class TypingInputLock
{
    static InputActionSystem _inputActionSystem;
    static World _world;
    static ClientChatSystem.ChatFocusedInputContext _contextObject;
    static IInputContext _context;
    static bool _registered;
    static bool _announced;
    static bool _initialized;
    static DateTime _retryAfter = DateTime.MinValue;

    internal static InputActionSystem Captured => _inputActionSystem;

    public static void Initialize()
    {
        if (_initialized)
            return;

        _initialized = true;
        SessionTick.Frame += Tick;
    }

    internal static void CaptureFrom(GameplayInputSystem gameplayInput)
    {
        // Capture happens once; after Release clears the system, the next gameplay input update
        // captures again. Errors while reading are ignored and retried on the next update.
        if (_inputActionSystem is not null || gameplayInput is null)
            return;

        try
        {
            var inputActions = gameplayInput._InputActionSystem;
            if (inputActions is null)
                return;

            _inputActionSystem = inputActions;
            _world = inputActions.World;
            if (Settings.PerfLog)
                LogUtils.LogInfo("[InputLock] InputActionSystem captured.");
        }
        catch
        {
        }
    }

    static void Tick()
    {
        try
        {
            var inputActions = _inputActionSystem;
            if (inputActions is null || DateTime.Now < _retryAfter)
                return;

            bool block = InputGate.ShouldBlock();
            if (block == _registered)
                return;

            // If the captured world is gone, everything is released and nothing more happens until
            // a new capture.
            if (_world is null || !_world.IsCreated)
            {
                Release();
                return;
            }

            if (block)
            {
                // The context object and its cast are created once and reused, so removal later
                // targets the same context that was added.
                if (_contextObject is null)
                    _contextObject = new ClientChatSystem.ChatFocusedInputContext();
                if (_context is null)
                    _context = _contextObject.Cast<IInputContext>();

                // Checking registration first avoids adding the same context twice.
                if (!inputActions.IsContextRegistered(_context))
                    inputActions.AddInputContext(_context, _world, 100);

                _registered = true;
                if (!_announced)
                {
                    _announced = true;
                    if (Settings.PerfLog)
                        LogUtils.LogInfo("[InputLock] Game input is now suppressed while typing in, or hovering over, PrivaFen panels.");
                }
            }
            else
            {
                if (_context is not null && inputActions.IsContextRegistered(_context))
                    inputActions.RemoveInputContext(_context);

                _registered = false;
            }
        }
        catch (Exception ex)
        {
            // _registered is left as it was, so after the 500 ms pause the same add or remove is
            // tried again.
            LogUtils.LogWarning("[InputLock] add/remove failed, will retry: " + ex.Message);
            _retryAfter = DateTime.Now.AddMilliseconds(500d);
        }
    }

    public static void Release()
    {
        _inputActionSystem = null;
        _world = null;
        _contextObject = null;
        _context = null;
        _registered = false;
        _retryAfter = DateTime.MinValue;
    }
}
