using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// One tick mark: two colored strokes at different slopes and lengths.
    /// </summary>
    internal sealed class KTick
    {
        private readonly Image _shortStroke;
        private readonly Image _longStroke;

        internal RectTransform Rect { get; }

        internal KTick(RectTransform rt, float size, Color color)
        {
            Rect = Ui.Size(rt, size, size, 0f);
            // The two strokes span different fractions of the mark.
            _shortStroke = Bar(rt, new Vector2(0.18f, 0.42f), size * 0.42f, -45f, color);
            _longStroke = Bar(rt, new Vector2(0.4f, 0.2f), size * 0.78f, 50f, color);
        }

        private static Image Bar(RectTransform parent, Vector2 at, float length, float angle, Color color)
        {
            var rt = Ui.Node(parent, "Stroke");
            rt.anchorMin = rt.anchorMax = at;
            // The pivot is at the left end, so each stroke rotates about its start point.
            rt.pivot = new Vector2(0f, 0.5f);
            // Thickness is 18% of length with a 1.5px floor. At size 10 the strokes are 4.2 and
            // 7.8 long and both 1.5 thick.
            rt.sizeDelta = new Vector2(length, Mathf.Max(1.5f, length * 0.18f));
            rt.anchoredPosition = Vector2.zero;
            // A positive angle turns counterclockwise, so the stroke rises; a negative one falls.
            rt.localRotation = Quaternion.Euler(0f, 0f, angle);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = KitSprites.Pill;
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Visibility, change-gated.</summary>
        internal bool Visible
        {
            set
            {
                if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value);
            }
        }
    }
}
