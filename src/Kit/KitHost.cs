/*
 * Builds one screen-space overlay canvas on a persistent root, with a centred holder rect scaled
 * by the UI size, and a separate persistent ticker object whose Update calls RunFrame every frame.
 * While the root is active, each frame runs the queued next-frame actions, then the diagnosis,
 * layout, pointer and tick stages. The Always handlers run even while the root is hidden. Each
 * stage and each handler is isolated by try/catch, and its first failure is logged once through
 * the shared _failedStages set. Init must run before anything is laid out. Shutdown hides the root
 * and keeps it for reuse.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using System.Runtime.CompilerServices;

namespace PrivaFen.Kit
{
    internal static class KitHost
    {
        /// <summary>
        /// The canvas sorting order. Overlay canvases with a lower order draw beneath this one.
        /// </summary>
        private const int SortOrder = 30010;

        /// <summary>
        /// The ticker lives on its own object because Unity does not call Update on an inactive
        /// object, and the root is deactivated whenever the panel is hidden.
        /// </summary>
        private static GameObject _root, _ticker;
        private static RectTransform _rootRect;
        private static Canvas _canvas;
        private static RectTransform _holder;
        private static readonly List<Action> _nextFrame = new List<Action>();
        /// <summary>
        /// Queued actions are moved here before running, so any action queued during the run lands
        /// in _nextFrame for the following frame instead of changing the list being walked.
        /// </summary>
        private static readonly List<Action> _running = new List<Action>();
        private static readonly List<Action> _tick = new List<Action>();
        private static readonly List<Action> _always = new List<Action>();
        /// <summary>
        /// Keeps the last valid canvas size for frames where Screen reports a zero dimension.
        /// </summary>
        private static Vector2 _lastCanvas = new Vector2(1920f, 1080f);
        private static float _uiSize = 1f;

        internal static bool Ready { get { return _root != null; } }
        internal static int Tickers { get { return _ticker != null ? 1 : 0; } }
        internal static Canvas Canvas { get { return _canvas; } }
        /// <summary>
        /// Content is parented under the holder rather than the root, so it picks up the UI-size
        /// scale.
        /// </summary>
        internal static RectTransform Root { get { return _holder; } }

        // handler snapshots, rebuilt only when a handler is added or removed
        private static Action[] _tickSnapshot, _alwaysSnapshot;

        internal static event Action Tick
        {
            add { _tick.Add(value); _tickSnapshot = null; }
            remove { _tick.Remove(value); _tickSnapshot = null; }
        }

        internal static event Action Always
        {
            add { _always.Add(value); _alwaysSnapshot = null; }
            remove { _always.Remove(value); _alwaysSnapshot = null; }
        }

        private static void RunTick()
        {
            RunEach(_tickSnapshot ?? (_tickSnapshot = _tick.ToArray()), "tick");
        }

        private static void RunAlways()
        {
            RunEach(_alwaysSnapshot ?? (_alwaysSnapshot = _always.ToArray()), "always");
        }

        private static void RunEach(Action[] run, string what)
        {
            foreach (var c in run)
            {
                try { c(); }
                catch (Exception e)
                {
                    // The warning key includes the stage name, so the same handler failing in two
                    // stages logs once for each.
                    var who = c.Method.DeclaringType?.Name + "." + c.Method.Name;
                    if (_failedStages.Add(what + " " + who)) // one line per failing handler, not per frame
                        KitLog.Warn($"{what} {who} failed (logged once): {e}");
                }
            }
        }

        // the game's TMP font + material for every panel
        internal static event Action FontChanged;
        internal static TMP_FontAsset Font { get; private set; }
        internal static Material FontMaterial { get; private set; }

        /// <summary>
        /// A null font is ignored. A call with the font already set returns before storing the
        /// material or raising FontChanged.
        /// </summary>
        internal static void SetFont(TMP_FontAsset font, Material material)
        {
            if (font == null || Font == font) return;
            Font = font;
            FontMaterial = material;
            FontChanged?.Invoke();
        }

        internal static float UiSize
        {
            get { return _uiSize; }
            set
            {
                // The value is clamped to 0.5..3, so 5 becomes 3. Setting the current value again
                // skips the relayout.
                var v = Mathf.Clamp(value, 0.5f, 3f);
                if (Mathf.Approximately(v, _uiSize)) return;
                _uiSize = v;
                LayoutHolder();
                NextFrame(Frames.ClampAll); // frame screen sizes change with the factor
            }
        }

        internal static float PixelsPerUnit
        {
            // Screen pixels per holder unit. At 2560x1440 the height-matched scale is 1.333, and
            // with a UI size of 1.5 this gives 2.0.
            get { return (_canvas != null ? _canvas.scaleFactor : 1f) * _uiSize; }
        }

        /// <summary>
        /// The first call builds everything. Later calls only reapply visibility.
        /// </summary>
        internal static void Init()
        {
            if (_root != null)
            {
                // re-invocation: repair visibility, never tear down
                _root.SetActive(Kit.GameHudVisible);
                return;
            }

            // The injected type must be registered with Il2Cpp before AddComponent can create it.
            // The check avoids registering it twice.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<KitTicker>())
                ClassInjector.RegisterTypeInIl2Cpp<KitTicker>();

            _root = new GameObject("QualeniaKit");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            // Layer 5 is Unity's built-in UI layer.
            _root.layer = 5;

            _canvas = _root.AddComponent<Canvas>();
            // Overlay (screen space): no camera projection of the root transform.
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SortOrder;
            _canvas.pixelPerfect = false;

            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f; // match height: 1080 units across any screen

            _rootRect = _root.GetComponent<RectTransform>();
            // The raycaster lets the canvas graphics receive pointer events.
            _root.AddComponent<GraphicRaycaster>();

            _ticker = new GameObject("QualeniaKitTicker");
            UnityEngine.Object.DontDestroyOnLoad(_ticker);
            _ticker.AddComponent<KitTicker>();

            // Centre anchors and pivot make sizeDelta the holder's full size, centred on the
            // canvas.
            _holder = new GameObject("Holder") { layer = 5 }.AddComponent<RectTransform>();
            _holder.SetParent(_root.transform, false);
            _holder.anchorMin = _holder.anchorMax = _holder.pivot = new Vector2(0.5f, 0.5f);
            LayoutHolder();

            _root.SetActive(Kit.GameHudVisible);

            if (PrivaFen.Config.Settings.PerfLog)
                KitLog.Info($"built: canvas order {SortOrder}, reference {Screen.width}x{Screen.height}, ui size {_uiSize}, game HUD visible {Kit.GameHudVisible}"); // diag
        }

        // canvas units: height fixed at 1080 (the scaler matches on height);
        // holder = canvas / ui size, scaled back up by the ui size
        internal static Vector2 CanvasSize
        {
            // The height is fixed at 1080 and the width follows the aspect ratio: a 3440x1440
            // screen gives 2580x1080.
            get
            {
                if (Screen.width > 0 && Screen.height > 0)
                    _lastCanvas = new Vector2(Screen.width * 1080f / Screen.height, 1080f);
                return _lastCanvas;
            }
        }

        /// <summary>
        /// For example, a 1920x1080 canvas at UI size 1.5 gives a 1280x720 holder.
        /// </summary>
        internal static Vector2 HolderSize { get { return CanvasSize / _uiSize; } }

        /// <summary>
        /// Stores the canvas size used by the last layout. The layout stage compares against it to
        /// detect a resize.
        /// </summary>
        private static Vector2 _laidOutFor;

        /// <summary>
        /// Sizing the holder to canvas divided by UI size and then scaling it by the UI size makes
        /// it cover the canvas exactly. It does nothing before Init.
        /// </summary>
        private static void LayoutHolder()
        {
            if (_holder == null || _rootRect == null) return;
            var canvas = CanvasSize;
            _laidOutFor = canvas;
            _holder.sizeDelta = canvas / _uiSize;
            _holder.anchoredPosition = Vector2.zero;
            _holder.localScale = new Vector3(_uiSize, _uiSize, 1f);
        }

        internal static void Shutdown()
        {
            // Dropping queued actions keeps them from firing in the next session.
            _nextFrame.Clear();
            // whatever was open closes, every sub-window with it — nothing carries
            // into the next session; the root is hidden, not destroyed
            KPopup.CloseAny();
            Frames.HideAllForLogout();
            if (_root != null) _root.SetActive(false);
        }

        /// <summary>
        /// Null is ignored. Queued actions run only on a frame where the root is active, so
        /// anything queued while hidden waits until it is shown.
        /// </summary>
        internal static void NextFrame(Action action)
        {
            if (action != null) _nextFrame.Add(action);
        }

        /// <summary>
        /// A value of -1 means no diagnosis is pending.
        /// </summary>
        private static float _diagAt = -1f;
        private static string _diagWhy;
        /// <summary>
        /// Stage names and handler keys share this set, and entries are never removed.
        /// </summary>
        private static readonly HashSet<string> _failedStages = new HashSet<string>(); // one line per failing stage, not per frame

        /// <summary>
        /// Another call before the time is reached pushes the time back and replaces the reason, so
        /// only the latest reason is logged.
        /// </summary>
        internal static void DiagnoseSoon(string why)
        {
            if (!PrivaFen.Config.Settings.PerfLog) return; // diagnosis-only walk, gated
            _diagWhy = why;
            _diagAt = Time.unscaledTime + 1f; // one-shot after the dust settles
        }

        private static void Diagnose()
        {
            // The pending time is cleared first, so the diagnosis stays one-shot even if logging
            // throws.
            _diagAt = -1f;
            try
            {
                var root = _root == null ? "no root" : $"root active {_root.activeSelf}/{_root.activeInHierarchy}";
                var canvas = _canvas == null ? "no canvas" : $"canvas enabled {_canvas.enabled}, mode {_canvas.renderMode}, order {_canvas.sortingOrder}, scale {_canvas.scaleFactor:0.###}";
                var holder = _holder == null ? "no holder" : $"holder rect {_holder.rect.width:0}x{_holder.rect.height:0} scale {_holder.localScale.x:0.##}";
                KitLog.Info($"[diag] {_diagWhy}: {root}; {canvas}; {holder}; ui size {_uiSize}; game HUD visible {Kit.GameHudVisible}; screen {Screen.width}x{Screen.height}"); // diag
                // per frame: where it sits on screen
                foreach (var f in Frames.All)
                {
                    if (!f.Alive) continue;
                    KitGeom.ScreenRect(f.Rect, out var s);
                    KitLog.Info($"[diag]   {f.Spec.LayoutKey}: active {f.Visible}/{f.Rect.gameObject.activeInHierarchy}, screen ({s.xMin:0},{s.yMin:0})-({s.xMax:0},{s.yMax:0}), size {f.Rect.sizeDelta.x:0}x{f.Rect.sizeDelta.y:0}, pos {f.Rect.anchoredPosition.x:0},{f.Rect.anchoredPosition.y:0}, children {f.Content.childCount}"); // diag
                }
            }
            catch (Exception e) { KitLog.Warn("[diag] failed: " + e.Message); }
        }

        /// <summary>
        /// Does nothing before Init, and skips SetActive when the state already matches.
        /// </summary>
        internal static void SetVisible(bool visible)
        {
            if (_root != null && _root.activeSelf != visible)
                _root.SetActive(visible);
        }

        // the per-frame runner: one process, each stage isolated (a throw in one
        // must neither lose the others nor repeat the whole walk).
        private static void Stage(string name, Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                if (_failedStages.Add(name)) // once per stage, see _failedStages
                    KitLog.Warn($"{name} failed (logged once): {e}");
            }
        }

        internal static void RunFrame()
        {
            // While the root is hidden, queued actions, diagnosis, layout, pointer and tick all
            // wait.
            if (_root != null && _root.activeSelf) RunShown();
            // always-on stages run with the panel hidden too
            Stage("always", RunAlways);
        }

        private static void RunShown()
        {
            if (_nextFrame.Count > 0)
            {
                _running.AddRange(_nextFrame);
                _nextFrame.Clear();
                foreach (var a in _running)
                {
                    // Unlike the stages, a failing queued action is logged each time it fails,
                    // with only its message.
                    try { a(); }
                    catch (Exception e) { KitLog.Warn("next-frame action failed: " + e.Message); }
                }
                _running.Clear();
            }

            // The diagnosis runs only while the root is active.
            Stage("diag", () => { if (_diagAt > 0f && Time.unscaledTime >= _diagAt) Diagnose(); });
            Stage("layout", () =>
            {
                // re-layout when the canvas size changes, clamp resized frames every frame
                if (_rootRect != null && CanvasSize != _laidOutFor) { LayoutHolder(); Frames.ClampAll(); }
                // This runs every frame, even when the canvas size has not changed.
                Frames.ClampResized();
            });
            // clicks BEFORE draws: panels react to the saved pose at zero lag
            Stage("pointer", Kit.UpdatePointer);
            // menus, tooltips: their layout work lands after the pointer stage
            Stage("tick", RunTick);
        }
    }

    // drives KitHost.RunFrame once per frame from its own persistent object
    internal sealed class KitTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor to wrap instances of an injected type.
        /// </summary>
        public KitTicker(IntPtr ptr) : base(ptr) { }
        private void Update() { KitHost.RunFrame(); }
    }
}
