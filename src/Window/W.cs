/*
 * Static helpers build character-window pieces on top of Kit.Ui. Panel gives a rounded, outlined
 * vertical layout with padding and spacing. Row adds padding to both ends, and Flex sets flexible
 * sizes on a LayoutElement. Text, Eyebrow and Tag apply the window's type defaults. The helpers
 * return RectTransforms so calls can nest, as in Flex(Panel(…)). Hex, Gap and GapAs build
 * TextMeshPro rich-text strings.
 */
using Kit = PrivaFen.Kit;
using Ui = PrivaFen.Kit.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    // Construction helpers for the character window: a panel that lays out
    // its children, a text with a house default, and a few small pieces.
    internal static class W
    {
        internal static RectTransform Panel(Transform parent, float pad, float gap,
            Color? bg = null, Color? edge = null)
        {
            var node = Ui.Node(parent, "Panel");
            var img = node.gameObject.AddComponent<Image>();
            img.sprite = Kit.KitSprites.Rounded;
            img.type = Image.Type.Sliced;
            // Without bg or edge, the theme's Panel and PanelEdge colours are used.
            img.color = bg ?? Kit.KTheme.Panel;
            // The backdrop does not catch raycasts, so clicks reach the panel's children.
            img.raycastTarget = false;
            Ui.Outline(node, edge ?? Kit.KTheme.PanelEdge);
            var g = node.gameObject.AddComponent<VerticalLayoutGroup>();
            Pad(g, pad, pad, pad, pad);
            g.spacing = gap;
            // The group sizes its children and stretches them to full width, but does not stretch
            // their height, so each child keeps its preferred height.
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = true;
            g.childForceExpandHeight = false;
            return node;
        }

        // Horizontal padding, when given, goes on both ends.
        internal static RectTransform Row(Transform parent, float gap, float height = -1, float padX = 0)
        {
            var r = Ui.Row(parent, gap, height);
            // Padding is added only when padX is positive. Zero or less leaves Ui.Row's own
            // padding unchanged.
            if (padX > 0) Pad(r.GetComponent<HorizontalLayoutGroup>(), padX, padX, 0, 0);
            return r;
        }

        internal static RectTransform Column(Transform parent, float gap = -1f) => Ui.Column(parent, gap);

        internal static void Pad(HorizontalOrVerticalLayoutGroup g, float left, float right, float top, float bottom)
        {
            // The casts truncate, so a pad of 7.9 becomes 7.
            g.padding = new RectOffset { left = (int)left, right = (int)right, top = (int)top, bottom = (int)bottom };
        }

        internal static RectTransform Flex(RectTransform rt, float flexW = 1f, float flexH = 0f)
        {
            // An existing LayoutElement is reused, and one is added only when none is found.
            var le = rt.gameObject.GetComponent<LayoutElement>() ?? rt.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = flexW;
            le.flexibleHeight = flexH;
            return rt;
        }

        /// <summary>
        /// A spacer with flexible width 1 takes the spare room and pushes its siblings apart.
        /// </summary>
        internal static void Spacer(Transform parent) => Flex(Ui.Node(parent, "Spacer"));

        internal static Kit.KText Text(Transform parent, float size, Color color, string text = null,
            FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = Ui.Text(parent, size, color, align);
            // A normal style leaves whatever style Ui.Text gave the text.
            if (style != FontStyles.Normal) t.Style = style;
            // A null text leaves the text as Ui.Text created it.
            if (text != null) t.Set(text);
            return t;
        }

        internal static Kit.KText Eyebrow(Transform parent, float size, string text = null)
        {
            // Two points smaller than the size given, in gold, bold and uppercase.
            var t = Text(parent, size - 2, Kit.KTheme.Gold, text, FontStyles.Bold | FontStyles.UpperCase);
            // The letters are spread with a character spacing of 8.
            t.Tmp.characterSpacing = 8;
            return t;
        }

        // A short pill-shaped label with a thin edge around the text.
        internal static Kit.KText Tag(Transform parent, float size, out RectTransform pill)
        {
            // The pill is 8 taller than the font size, and the same 8 units of padding go on each
            // side.
            pill = Ui.Row(parent, 0, size + 8);
            var node = pill;
            var img = node.gameObject.AddComponent<Image>();
            img.sprite = Kit.KitSprites.Pill;
            img.type = Image.Type.Sliced;
            img.color = Kit.KTheme.Hex(0x4B3620);
            img.raycastTarget = false;
            Ui.Outline(node, Kit.KTheme.Hex(0x766343));
            Pad(node.GetComponent<HorizontalLayoutGroup>(), 8, 8, 0, 0);
            // The label is a child of the pill, one point smaller than the size given, centred,
            // bold and uppercase.
            return new Kit.KText(Ui.Node(node, "Tag"), size - 1, Kit.KTheme.Hex(0xF1D29A),
                TextAlignmentOptions.Center) { Style = FontStyles.Bold | FontStyles.UpperCase };
        }

        internal static string Hex(Color c) => Kit.KTheme.HexOf(c);

        // The `unavailable` placeholder: italic, dim.
        internal static string Gap { get => GapAs(Kit.KText.GapText); }

        /// <summary>
        /// For example, GapAs("none") wraps "none" in italic tags and a colour tag set to the dim
        /// theme colour.
        /// </summary>
        internal static string GapAs(string text) => $"<i><color={Hex(Kit.KTheme.Dim)}>{text}</color></i>";
    }
}
