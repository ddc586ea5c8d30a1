// Stand-in for the engine's UnityEngine.UI, UnityEngine.EventSystems and UnityEngine.Events: graphics,
// buttons and layout settings as plain data on the object tree (no layout engine, no pixels); Button and
// EventTrigger callbacks run when the player stand-in clicks.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    /// <summary>A callback object, made from a System.Action as the IL2CPP wrappers allow.</summary>
    public sealed class UnityAction
    {
        readonly Action _action;
        UnityAction(Action action) { _action = action; }
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public void Invoke() => _action();
    }

    public sealed class UnityAction<T0>
    {
        readonly Action<T0> _action;
        UnityAction(Action<T0> action) { _action = action; }
        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
        public void Invoke(T0 arg) => _action(arg);
    }

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void AddListener(Action call) => _listeners.Add(call);
        public void Invoke() { foreach (var l in _listeners.ToArray()) l.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new();
        public void AddListener(Action<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in _listeners.ToArray()) l.Invoke(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
    }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new();
        }

        public List<Entry> triggers { get; } = new();
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// Gives null while the object still has a plain Transform, because this stub adds a
        /// RectTransform only for a Canvas; Unity gives every Graphic a RectTransform through its
        /// component requirements.
        /// </summary>
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float fadeDuration;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Defaults to mode None here, while a Unity Selectable starts with Automatic navigation.
        /// </summary>
        public Navigation navigation { get; set; }
        /// <summary>
        /// Defaults to all-zero colors here, while a Unity Selectable starts from
        /// ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        /// <summary>The scale the canvas gets on the current screen: a log-space blend of the width and height ratios.</summary>
        internal float Factor()
        {
            // Any mode but ScaleWithScreenSize gives 1, and screenMatchMode is ignored, so Expand
            // and Shrink also blend here; in Unity, Expand takes the smaller of the two ratios and
            // Shrink the larger.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            var w = MathF.Log2(Screen.width / referenceResolution.x);
            var h = MathF.Log2(Screen.height / referenceResolution.y);
            return MathF.Pow(2f, w + (h - w) * matchWidthOrHeight);
        }
    }

    public class GraphicRaycaster : Behaviour { }

    /// <summary>Scrolls its content inside its viewport; the player stand-in moves it by whole pixels.</summary>
    public class ScrollRect : Behaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
    }

    public class RectMask2D : Behaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>No layout engine: sizes stay as set.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
