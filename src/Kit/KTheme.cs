using UnityEngine;

namespace PrivaFen.Kit
{
    /// <summary>
    /// Design tokens and density scales, carried over from QualeniaWatch v0.4.0 with the
    /// palette reconciled against the QualeniaWatch site.
    ///
    /// API change from Watch: Watch kept separate "compact"/"normal"/"spacious" color sets.
    /// Here the color tokens are CONSTANT (the site has one dark theme -- there is no light
    /// mode to honor) and only the layout values (padding, gap, font sizes, row heights,
    /// control heights) vary with <see cref="Density"/>. Callers read `KTheme.Pad` etc.;
    /// the density switch now lives inside this class.
    /// </summary>
    internal static class KTheme
    {
        // ---- color -- constant, reconciled against the site ----
        internal static readonly Color Void     = Hex(0x08090A);
        /// <summary>
        /// Pill further down copies this field at static initialization, so it must stay declared
        /// above Pill.
        /// </summary>
        internal static readonly Color Charcoal = Hex(0x1B1D1F);
        internal static readonly Color Blood    = Hex(0x8F1015);
        internal static readonly Color Ember    = Hex(0xD52A2F);
        internal static readonly Color Iron     = Hex(0x706A64);
        internal static readonly Color Silver   = Hex(0xB6B0A8);
        internal static readonly Color Bone     = Hex(0xE4DFD7);

        /// <summary>
        /// The chrome window background: a dark fill, slightly translucent.
        /// </summary>
        internal static readonly Color FrameBg = new Color(0.039f, 0.043f, 0.047f, 0.90f);
        internal static readonly Color Edge     = Hex(0x2A2C2F);
        internal static readonly Color Track    = Hex(0x23262A);
        /// <summary>
        /// Static readonly fields initialize in declaration order. Moving Pill above Charcoal would
        /// leave it transparent black.
        /// </summary>
        internal static readonly Color Pill     = Charcoal;
        internal static readonly Color Clear    = new Color(0f, 0f, 0f, 0f);

        /// <summary>
        /// Xp and Warn hold the same value but are separate tokens, so changing one does not change
        /// the other.
        /// </summary>
        internal static readonly Color Xp       = Hex(0xE0A53A);
        internal static readonly Color Weapon   = Hex(0x5B8FC9);
        internal static readonly Color BloodBar = Hex(0xB3262C);
        internal static readonly Color Familiar = Hex(0x5FA36A);
        internal static readonly Color Good     = Hex(0x4CC26A);
        internal static readonly Color Warn     = Hex(0xE0A53A);
        internal static readonly Color Dim      = Hex(0x7C7770);
        internal static readonly Color Muted    = Hex(0x8E8880);

        /// <summary>Rested-bonus tint; the color of a bar's overlay band.</summary>
        internal static readonly Color Rested   = Hex(0x9B7BD6);

        // Tone colors carried from QualeniaWatch v2.1.4 ChromeTheme.
        internal static readonly Color StatLabel = Hex(0x8FB8C9);   // stat row labels
        internal static readonly Color QuestKind = Hex(0xC29A6A);   // quest kind labels

        // ---- chrome window tokens ----
        // Window body surfaces. No site equivalent exists (the site has no
        // window chrome).
        internal static readonly Color WindowBg   = new Color(0.067f, 0.082f, 0.086f, 0.97f);
        internal static readonly Color Rail       = Hex(0x15191A);
        internal static readonly Color Panel      = Hex(0x171C1E);  // nav tiles
        internal static readonly Color PanelEdge  = Hex(0x3B3D3B);
        internal static readonly Color Card       = Hex(0x202423);  // content group card background
        internal static readonly Color CardEdge   = Hex(0x44413B);  // content group card border
        internal static readonly Color Slate      = Hex(0x1B3544);  // rich-text div backing
        internal static readonly Color SlateEdge  = Hex(0x4E6D78);
        // destructive buttons (danger/confirm states)
        internal static readonly Color DangerEdge = Hex(0xBE4744);
        internal static readonly Color TabOn      = new Color(0.39f, 0.16f, 0.17f, 0.25f);
        internal static readonly Color ArmedBg    = Hex(0xB8481D);
        internal static readonly Color ArmedEdge  = Hex(0xF0A15A);
        internal static readonly Color Selected   = Hex(0x621B20);
        internal static readonly Color SelectedEdge = Hex(0xA84647);

        // Specific tones carried from QualeniaWatch v2.1.4 ChromeTheme.
        internal static readonly Color GoodDark   = Hex(0x2F8A4E);
        internal static readonly Color Gold       = Hex(0xD0AA70);  // earned-title emphasis
        internal static readonly Color HelpBg     = Hex(0x1E1C18);  // tooltip background
        internal static readonly Color Synergy    = Hex(0x77E1D7);
        internal static readonly Color Teal       = Hex(0x3FC8D3);
        /// <summary>
        /// The layout properties below read this on every access. Changing it affects only widgets
        /// built or resized afterwards; nodes already built keep the values they read.
        /// </summary>
        internal static Density Density = Density.Compact;

        /// <summary>
        /// Takes 0xRRGGBB and divides each byte by 255. Alpha is always 1, and bits above the low
        /// 24 are masked off. Example: 0x8F1015 gives r = 143/255 ≈ 0.561, g ≈ 0.063 and b ≈ 0.082.
        /// </summary>
        internal static Color Hex(int rgb) =>
            new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

        /// <summary>Unity Color to "#RRGGBB" for rich-text color tags.</summary>
        internal static string HexOf(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        // ---- layout -- selected by Density ----
        // Was Watch's AppToolkit.Pad/Gap/Metric.Fs*/Rh/Big/Button/BarHeight and the
        // neon palette's Dot/StatusDot. Pad+Gap are a nonzero floor even at Compact --
        // that floor is the whole point, bare adjacent 1px borders are what our UI
        // looked like before this.
        internal static float Pad
        {
            get
            {
                // Compact is the fall-through in each property, so any Density other than Normal
                // or Spacious gets the Compact numbers.
                if (Density == Density.Normal) return 10f;
                if (Density == Density.Spacious) return 12f;
                return 8f;
            }
        }

        internal static float Gap
        {
            get
            {
                if (Density == Density.Normal) return 6f;
                if (Density == Density.Spacious) return 8f;
                return 4f;
            }
        }

        internal static float FontSmall
        {
            get
            {
                if (Density == Density.Normal) return 12f;
                if (Density == Density.Spacious) return 13f;
                return 11f;
            }
        }

        internal static float FontBody
        {
            get
            {
                if (Density == Density.Normal) return 14f;
                if (Density == Density.Spacious) return 15f;
                return 13f;
            }
        }

        internal static float FontTitle
        {
            get
            {
                if (Density == Density.Normal) return 16f;
                if (Density == Density.Spacious) return 17f;
                return 14f;
            }
        }

        internal static float BarHeight
        {
            get
            {
                // Compact 6, Normal 7, Spacious 8. Ui.Bar reads this only when no explicit height
                // is passed.
                if (Density == Density.Normal) return 7f;
                if (Density == Density.Spacious) return 8f;
                return 6f;
            }
        }

        /// <summary>
        /// The whole scale for one density as a value -- the pure, testable mapping.
        /// </summary>
        internal static KScale Scale(Density d)
        {
            // This takes the density as an argument and never reads the Density field. Its numbers
            // are its own table, not the values of the properties above: Compact here gives Pad
            // 11, while the Pad property gives 8.
            if (d == Density.Compact) return new KScale(11f, 7f, 12f, 13f, 17f, 26f, 30f);
            if (d == Density.Spacious) return new KScale(22f, 12f, 14f, 15f, 22f, 36f, 42f);
            // Here Normal is the fall-through, unlike the properties above, where Compact is.
            return new KScale(16f, 9f, 13f, 14f, 19f, 30f, 36f);
        }
    }

    /// <summary>One density's layout values, all in pixels.</summary>
    internal readonly struct KScale
    {
        internal readonly float Pad;
        internal readonly float Gap;
        internal readonly float FontSmall;
        internal readonly float FontBody;
        internal readonly float FontTitle;
        internal readonly float Row;
        internal readonly float Control;

        /// <summary>
        /// Argument order is pad, gap, small, body, title, row, control. All are floats, so a
        /// swapped pair still compiles.
        /// </summary>
        internal KScale(float pad, float gap, float small, float body, float title, float row, float control)
        {
            Pad = pad;
            Gap = gap;
            FontSmall = small;
            FontBody = body;
            FontTitle = title;
            Row = row;
            Control = control;
        }
    }
}
