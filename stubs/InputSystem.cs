// Stand-in for the engine's UnityEngine.InputSystem: the mouse that the host moves and presses, and
// input actions with their bindings and maps.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }

    public sealed class ButtonControl
    {
        internal bool Down, WasDown;
        public bool isPressed => Down;
        public bool wasPressedThisFrame => Down && !WasDown;
        public bool wasReleasedThisFrame => !Down && WasDown;
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();

        /// <summary>The host's input for the coming frame.</summary>
        public void Set(Vector2 at, bool down)
        {
            leftButton.WasDown = leftButton.Down;
            leftButton.Down = down;
            position.Value = at;
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }
        public string groups { get; set; }
        public string effectivePath => path;
    }

    public sealed class InputActionMap
    {
        /// <summary>
        /// A map starts enabled in this stub, unlike the Input System, where a new map stays
        /// disabled until Enable is called.
        /// </summary>
        public bool enabled { get; private set; } = true;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }

    public sealed class InputAction
    {
        static nint _next;
        internal readonly List<InputBinding> Bindings = new();
        public string name { get; }
        public nint Pointer { get; } = ++_next;
        public InputActionMap actionMap { get; }
        public IReadOnlyList<InputBinding> bindings => Bindings;

        public InputAction(string name, InputActionMap map, params string[] paths)
        {
            this.name = name;
            actionMap = map;
            foreach (var p in paths) Bindings.Add(new InputBinding { path = p });
        }
    }

    public static class InputActionSetupExtensions
    {
        public static void AddBinding(InputAction action, string path, string interactions, string processors, string groups)
        {
            if (action.actionMap is { enabled: true }) throw new InvalidOperationException("cannot add a binding while the action map is enabled");
            action.Bindings.Add(new InputBinding { path = path, groups = groups });
        }
    }
}
