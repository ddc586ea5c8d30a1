using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// A single-line TMPro label that rewrites its string only when the value changes.
    ///
    /// API change from Watch: Watch's KText had two modes -- plain and "value below a
    /// small dim label", with a precomposed <color> span inside, because the legacy Text
    /// was CreateText'd with supportRichText:false. TMPro supports color/size/style-only
    /// rich text natively, so a caller that just needs a dim suffix hands TMPro
    /// "<color=#..>..</color>" directly; ValueBelow and its Compose methods are gone.
    /// The change-gate (same value as before, skip the write and the mesh rebuild) is KEPT --
    /// TMPro's text setter still runs the protected-mode check either way.
    /// </summary>
    internal sealed class KText
    {
        internal const string GapText = "unavailable";

        internal RectTransform Rect { get; }
        private readonly TextMeshProUGUI _tmp;

        /// <summary>
        /// This starts null, so even a first Set("") differs from it and writes.
        /// </summary>
        private string _last;

        // WHY these defaults and not 0: SetInt(0)/SetPair(0,0)/SetPercent(0) are the COMMON
        // first-write path for every numeric row before its data is first seen -- an
        // unloaded bloodline, a zero-max vitals bar, a fresh inventory. Initializing to 0
        // would hit the `_mode == 1 && _a == v` gate and SKIP the first write, leaving the
        // node's serialized placeholder.
        private long _a = long.MinValue;
        private long _b = long.MinValue;
        /// <summary>
        /// 0 is plain text, 1 integer, 2 pair, 3 percent. A change of mode always writes.
        /// </summary>
        private int _mode;

        internal KText(RectTransform rt, float size, Color color, TextAlignmentOptions align)
        {
            Rect = rt;
            _tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // KitHost.Font is null until the native-font adapter has run; the
            // first Node built sees null, everything built after sees the real asset.
            // ApplyFont falls back to the TMP default font while it is still null.
            ApplyFont();
            // Subscribes only while the font is missing at build time. ApplyFont removes the
            // handler once the font is present.
            if (KitHost.Font == null) KitHost.FontChanged += ApplyFont;
            _tmp.fontSize = size;
            _tmp.color = color;
            _tmp.alignment = align;
            // Watch used AutoSize inside a fixed box. We never want two rows to resize
            // against each other mid-frame; fixed size, truncate with an ellipsis.
            _tmp.enableWordWrapping = false;
            _tmp.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text on: color/size/style only, no links.
            _tmp.richText = true;
            _tmp.raycastTarget = false;

            // Native uGUI graphics carry a text outline; the Kit's quartz rows read
            // cleaner without it.
            _tmp.outlineWidth = 0f;
            _tmp.text = string.Empty;
        }

        /// <summary>
        /// Bind the live game TMP font and material -- but only once KitHost.Font is
        /// actually non-null. Called once from the constructor; if the font is not in yet,
        /// subscribes to KitHost.FontChanged and runs once more when the native-font
        /// adapter lands.
        /// </summary>
        private void ApplyFont()
        {
            // Unity's overloaded == reports a destroyed component as null, so this catches a label
            // whose object is gone.
            if (_tmp == null)
            {
                // Destroyed but never unsubscribed would leak this for the session.
                KitHost.FontChanged -= ApplyFont;
                return;
            }

            // Unsubscribing once the font is present means a later FontChanged does not re-run
            // this label.
            if (KitHost.Font != null) KitHost.FontChanged -= ApplyFont;

            if (KitHost.Font != null)
            {
                _tmp.font = KitHost.Font;
                if (KitHost.FontMaterial != null) _tmp.fontSharedMaterial = KitHost.FontMaterial;
            }
            else if (_tmp.font == null && TMP_Settings.defaultFontAsset != null)
            {
                // This runs only when no font is set, so a font already on the component is kept.
                _tmp.font = TMP_Settings.defaultFontAsset;
            }
        }

        internal Color Color
        {
            set
            {
                if (_tmp.color != value) _tmp.color = value;
            }
        }

        /// <summary>
        /// The underlying TMPro label, for direct rich-text writes (the charstat panel's
        /// stat rows, QualeniaDepot's recorded/learned panel, the memorialize modal body)
        /// that need multi-segment colored text beyond what the typed setters here model.
        /// </summary>
        internal TextMeshProUGUI Tmp => _tmp;

        /// <summary>
        /// Word wrap, for body copy that must grow downward rather than truncate.
        ///
        /// Every other KText row is fixed and ellipsizes; that is right for a stat row and
        /// wrong for help text or a modal body. Kept off by default.
        /// </summary>
        internal bool Wrap
        {
            set
            {
                _tmp.enableWordWrapping = value;
                // Turning wrap off restores the ellipsis. Turning it on uses Overflow, so wrapped
                // lines can extend past the rect.
                _tmp.overflowMode = value ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
            }
        }

        /// <summary>
        /// Size in points, change-gated like Color -- settable at runtime so a panel can step
        /// a text size through Density the way v0.1.3 stepped the charstat stat rows, instead
        /// of every Kit text having to be built at a construction-time Density read.
        /// </summary>
        internal float FontSize
        {
            set
            {
                // Approximately treats float noise as equal, so a size recomputed to the same
                // value is not rewritten.
                if (!Mathf.Approximately(_tmp.fontSize, value)) _tmp.fontSize = value;
            }
        }

        /// <summary>
        /// TMPro font style, change-gated like FontSize -- bold/italic/underline/strikethrough,
        /// replacing the legacy Text.fontStyle field.
        /// </summary>
        internal FontStyles Style
        {
            set
            {
                if (_tmp.fontStyle != value) _tmp.fontStyle = value;
            }
        }

        // Three write modes, each remembering what it wrote.
        //
        // A single "did the text change" gate is not enough here. `_last` is also the
        // source of truth for the written string, and when the same displayed number can
        // arrive under more than one format -- hunger showing the exercise bonus as a
        // value, then as a gap, then as a value again -- a new mode forces a rewrite even
        // when the characters are identical, leaving `_last` out of step with the screen.
        //
        // Keeping the raw numbers per mode lets each write compare numerically and lets
        // the string be built once at write time.

        /// <summary>Plain text, as-is.</summary>
        internal void Set(string s)
        {
            if (s == null) s = string.Empty;
            // Mode is reset before the compare, so a later numeric write of any value is not
            // skipped.
            _mode = 0;
            if (s == _last) return;
            _last = s;
            _tmp.text = s;
        }

        /// <summary>An integer, thousands-grouped, rewritten only when the value moves.</summary>
        internal void SetInt(long v)
        {
            // The numeric gates compare raw values, never strings; the same number under another
            // mode still rewrites.
            if (_mode == 1 && _a == v) return;
            _mode = 1;
            _a = v;
            // "N0" groups by the current culture with no decimals: 1234567 reads "1,234,567" under
            // an English culture.
            Write(v.ToString("N0"));
        }

        /// <summary>"x / max" with both sides thousands-grouped.</summary>
        internal void SetPair(long a, long b)
        {
            if (_mode == 2 && _a == a && _b == b) return;
            _mode = 2;
            _a = a;
            _b = b;
            Write(a.ToString("N0") + " / " + b.ToString("N0"));
        }

        /// <summary>A 0..1 fraction as a whole-number percentage.</summary>
        internal void SetPercent(float fraction)
        {
            // Floored, so 0.999 shows 99% and only a full 1 shows 100%. Values outside 0..1 clamp
            // to 0% or 100%.
            var pct = (long)Mathf.Floor(Mathf.Clamp01(fraction) * 100f);
            if (_mode == 3 && _a == pct) return;
            _mode = 3;
            _a = pct;
            Write(pct + "%");
        }

        /// <summary>
        /// The italic dim gap text shown when a value is genuinely unavailable (the Kit
        /// idiom). Distinct from any number, so "no exercise gains yet" never
        /// reads as a 0.
        /// </summary>
        internal void SetGap()
        {
            // This goes through Set, so it is plain-text mode: a repeated gap is skipped, and any
            // numeric write after it rewrites.
            Set("<i><color=" + KTheme.HexOf(KTheme.Dim) + ">" + GapText + "</color></i>");
        }

        internal bool Visible
        {
            set { if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value); }
        }

        private void Write(string s)
        {
            // No compare here; the numeric setters have already gated on their raw values.
            _last = s;
            _tmp.text = s;
        }
    }
}
