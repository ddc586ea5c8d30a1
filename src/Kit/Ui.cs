using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// Builders for the Kit's atomic widgets, carried over from QualeniaWatch v0.4.0.
    ///
    /// `Column`/`Row` are thin wrappers over `VerticalLayoutGroup`/`HorizontalLayoutGroup`
    /// for our actual body -- a body is "a vertical list of variable-height
    /// children, anchored top" and no third shape has come up.
    ///
    /// API change from Watch: Watch's `ToastNotification` host with a FIFO queue +
    /// vertical slots + an 80px collapse guard is replaced by `KFlash` -- a single
    /// self-expiring text line. Deliberate simplification:
    /// Watch's toasts can fire ~every 2s at once; our opens are spaced seconds apart.
    /// </summary>
    internal static class Ui
    {
        // ---- anchor-based builders ----
        internal static RectTransform Node(Transform parent, string name)
        {
            // Unity's built-in UI layer.
            var go = new GameObject(name) { layer = 5 };
            var rt = go.AddComponent<RectTransform>();
            // worldPositionStays false keeps the node's local position, rotation and scale as
            // built, rather than compensating for the parent's transform.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Fill the parent. The single place the "anchors zero, offsets zero" idiom is
        /// spelled out -- call sites used to each carry their own five lines of it.
        /// </summary>
        private static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>A top-anchored vertical stack sized by its children.</summary>
        internal static RectTransform Column(Transform parent, float gap = -1f, bool fill = true)
        {
            var rt = Node(parent, "Column");
            // With fill off, the node keeps the default centered anchors, and a parent layout
            // group or the caller places it.
            if (fill) Stretch(rt);
            var vlg = rt.gameObject.AddComponent<VerticalLayoutGroup>();
            // A negative gap means KTheme.Gap as read now; 0 is a real zero spacing.
            vlg.spacing = gap < 0f ? KTheme.Gap : gap;
            // Children are sized from their layout elements. Width expands to the column but
            // height does not, so children keep their preferred heights and stack from the top.
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childAlignment = TextAnchor.UpperLeft;
            return rt;
        }

        /// <summary>A left-anchored horizontal stack.</summary>
        internal static RectTransform Row(Transform parent, float gap = -1f, float height = -1f)
        {
            var rt = Node(parent, "Row");
            var hlg = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = gap < 0f ? KTheme.Gap : gap;
            hlg.childControlWidth = hlg.childControlHeight = true;
            // Children are not stretched on either axis. Only a child whose LayoutElement has
            // flexibleWidth above 0, such as a KBar, takes spare width.
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            // Only a positive height pins the row. Width -1 leaves width unset, though Size still
            // writes flexibleWidth 0.
            if (height > 0f) Size(rt, -1f, height);
            return rt;
        }

        /// <summary>
        /// Size a node and mark it for its parent layout group. Returns the node for
        /// chaining.
        /// </summary>
        internal static RectTransform Size(RectTransform rt, float width = -1f, float height = -1f, float flex = 0f)
        {
            // Reusing an existing LayoutElement means repeated Size calls adjust one component
            // instead of stacking several.
            var le = rt.gameObject.GetComponent<LayoutElement>();
            if (le == null) le = rt.gameObject.AddComponent<LayoutElement>();
            // A negative width or height leaves that axis as it was. Min is set equal to
            // preferred, so the layout group cannot shrink the node below it.
            if (width >= 0f)
            {
                le.preferredWidth = width;
                le.minWidth = width;
            }

            if (height >= 0f)
            {
                le.preferredHeight = height;
                le.minHeight = height;
                le.flexibleHeight = 0f;
            }

            // This is written on every call, so a later Size call with the default flex resets an
            // earlier flexible width to 0.
            le.flexibleWidth = flex;
            return rt;
        }

        /// <summary>A single-line TMPro label node.</summary>
        internal static KText Text(Transform parent, float size = -1f, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.Left, string name = "Text")
        {
            var rt = Node(parent, name);
            // A negative size falls back to KTheme.FontBody as read at build time; a null color
            // falls back to Bone.
            return new KText(rt, size < 0f ? KTheme.FontBody : size, color ?? KTheme.Bone, align);
        }

        /// <summary>
        /// A thin horizontal meter: a track with one fill child whose width is the
        /// fraction. Pointer events pass through -- a bar is instructive, never a button.
        /// </summary>
        internal static KBar Bar(Transform parent, Color fill, float height = -1f)
        {
            var rt = Node(parent, "Bar");
            // A negative height means KTheme.BarHeight as read at build time.
            return new KBar(rt, fill, height < 0f ? KTheme.BarHeight : height);
        }

        /// <summary>A filled two-state circle: online/offline, connected/not.</summary>
        internal static KDot Dot(Transform parent, float size = 7f)
        {
            var rt = Node(parent, "Dot");
            return new KDot(rt, size);
        }

        /// <summary>A square sprite chip.</summary>
        internal static KIcon Icon(Transform parent, Sprite sprite, float size)
        {
            var rt = Node(parent, "Icon");
            return new KIcon(rt, sprite, size);
        }

        /// <summary>One tick mark (two strokes), e.g. a gap badge.</summary>
        internal static KTick Tick(Transform parent, float size, Color color)
        {
            var rt = Node(parent, "Tick");
            return new KTick(rt, size, color);
        }

        /// <summary>
        /// A square quiet button with a <see cref="KGlyph"/> inside:
        /// the titlebar minimize/pin buttons.
        /// </summary>
        internal static KIconButton IconButton(Transform parent, KGlyph glyph, float size, System.Action onClick,
            bool pointerOnly = false) =>
            new KIconButton(parent, glyph, size, onClick, pointerOnly);

        /// <summary>
        /// A centered label inside a pill.
        /// </summary>
        internal static KText Badge(Transform parent, float width, float height)
        {
            // Returns the label, not the pill. The pill is the parent of the label's Rect, for
            // callers that need to reach it.
            var pill = Size(Node(parent, "Badge"), width, height);
            var img = pill.gameObject.AddComponent<Image>();
            img.sprite = KitSprites.Pill;
            img.type = Image.Type.Sliced;
            img.color = KTheme.Pill;
            img.raycastTarget = false;
            // The value node is stretched over the whole pill, so centered text centers on the
            // pill.
            return new KText(Stretch(Node(pill, "Value")), KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// A solid panel fill.
        /// </summary>
        internal static Image Fill(RectTransform parent, string name, Color color, float top = -1f)
        {
            var rt = Node(parent, name);
            // Only a positive top pins a strip; 0 or a negative value stretches over the whole
            // parent.
            if (top > 0f)
            {
                // Pinned to the top edge only: a seam or a top strip must not stretch down the
                // whole panel.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                // With anchors spanning the width, a sizeDelta x of 0 gives full parent width; y
                // is the strip height in pixels.
                rt.sizeDelta = new Vector2(0f, top);
                rt.anchoredPosition = Vector2.zero;
            }
            else
            {
                Stretch(rt);
            }

            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// A 1px border around a panel's edge: four strips, an edge-outline rather than a
        /// painted body, so the fill stays whatever the caller assigned. Carried from v0.1.3.
        /// </summary>
        internal static Image[] Outline(RectTransform parent, Color color)
        {
            // Order is bottom, top, left, right. Each strip is anchored along one side with a 1px
            // sizeDelta across it. With the default centered pivot, the line sits half inside and
            // half outside the parent's edge.
            return new[]
            {
                Edge(parent, color, new Vector2(0f, 0f),   new Vector2(1f, 0f),   new Vector2(0f, 1f)),
                Edge(parent, color, new Vector2(0f, 1f),   new Vector2(1f, 1f),   new Vector2(0f, 1f)),
                Edge(parent, color, new Vector2(0f, 0f),   new Vector2(0f, 1f),   new Vector2(1f, 0f)),
                Edge(parent, color, new Vector2(1f, 0f),   new Vector2(1f, 1f),   new Vector2(1f, 0f)),
            };
        }

        private static Image Edge(RectTransform parent, Color color, Vector2 min, Vector2 max, Vector2 thick)
        {
            var rt = Node(parent, "Edge");
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.sizeDelta = thick;
            rt.anchoredPosition = Vector2.zero;
            var img = rt.gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;

            // Opt out of layout: edges overlay rather than flow.
            var le = rt.gameObject.AddComponent<LayoutElement>();
            // Without this, a layout group on the parent would place the four strips as ordinary
            // children.
            le.ignoreLayout = true;
            return img;
        }

        /// <summary>
        /// A one-line text button: the native text-button convention.
        /// Carried over from QualeniaWatch 2.1.4's ChromeKit.TextButton.
        /// API change from Watch: onClick is a plain parameter rather than Watch's
        /// Action&lt;Input&gt;.
        /// </summary>
        internal static KTextButton TextButton(Transform parent, float height, System.Action onClick) =>
            new KTextButton(parent, height, onClick);

        /// <summary>
        /// The native grip convention (ResourceGridWindow.InitializeWindowGrip): an L-mark
        /// pinned to the bottom-right corner, redrawn here from the sprite's silhouette.
        /// </summary>
        internal static void Grip(RectTransform frame)
        {
            var grip = Node(frame, "Grip");
            // Anchor and pivot sit at the bottom-right corner, so the 9x9 box is 2px in from the
            // right and 2px up from the bottom.
            grip.anchorMin = grip.anchorMax = grip.pivot = new Vector2(1f, 0f);
            grip.sizeDelta = new Vector2(9f, 9f);
            grip.anchoredPosition = new Vector2(-2f, 2f);
            for (var i = 0; i < 2; i++)
            {
                var mark = Node(grip, "Mark");
                mark.anchorMin = mark.anchorMax = new Vector2(1f, 0f);
                // The pivot is at the right end, so the 45 degree turn swings each mark about its
                // corner end.
                mark.pivot = new Vector2(1f, 0.5f);
                // The first pass makes a 9px mark 4.5px up, the second a 5px mark 2.5px up; both
                // are 1px thick.
                mark.sizeDelta = new Vector2(i == 0 ? 9f : 5f, 1f);
                mark.anchoredPosition = new Vector2(0f, i == 0 ? 4.5f : 2.5f);
                mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
                var img = mark.gameObject.AddComponent<Image>();
                // Iron's color with alpha forced to 0.6.
                img.color = new Color(KTheme.Iron.r, KTheme.Iron.g, KTheme.Iron.b, 0.6f);
                img.raycastTarget = false;
            }
        }

    }
}
