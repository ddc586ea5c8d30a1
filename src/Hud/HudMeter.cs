using PrivaFen.Kit;
using TMPro;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// A labelled bar and the number beside it - the shape every progress line in the HUDs shares.
/// </summary>
internal sealed class HudMeter
{
    internal readonly KText Left, Right;
    internal readonly KBar Bar;

    internal HudMeter(Transform parent, Color fill)
    {
        RectTransform col = Ui.Column(parent, 2);
        RectTransform line = Ui.Row(col, 6, 15);
        Left = Ui.Text(line, KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.MidlineLeft, "Text");
        Ui.Size(Left.Rect, -1, 15, 1);
        Right = Ui.Text(line, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineRight, "Text");
        Ui.Size(Right.Rect, -1, 15, 1);
        Bar = Ui.Bar(col, fill);
    }

    /// <summary>A track or class's progress, honest about the two cases the server can leave it in.</summary>
    internal void SetProgress(bool exact, long xp, long next, float fraction, bool atMax)
    {
        // Order matters: the cap wins first, then an exact pair with a positive next. Inexact
        // values show a floored percent (0.456 → "45%"). Exact with next ≤ 0 shows "-".
        if (atMax) Right.Set("max");
        else if (exact && next > 0) Right.SetPair(xp, next);
        else if (!exact) Right.Set(
            $"{Mathf.FloorToInt(fraction * 100f)}%  <i><color={KTheme.HexOf(KTheme.Dim)}>exact XP unavailable</color></i>");
        else Right.Set("-");
        // At max the bar is full whatever fraction says.
        Bar.Set(atMax ? 1 : fraction);
    }

    internal void Clear(string left)
    {
        Left.Set(left);
        Right.Set("-");
        Bar.Set(0);
        // The overlay is cleared only here; SetProgress never touches it.
        Bar.ClearOverlay();
    }
}

/// <summary>
/// Dot · title · note, with the dot on the connection colour - the same top line every HUD opens on.
/// </summary>
internal sealed class HudHeader
{
    internal readonly KDot Dot;
    internal readonly KText Title, Note;

    internal HudHeader(Transform parent)
    {
        RectTransform row = Ui.Row(parent, 6, 18);
        Dot = Ui.Dot(row, 7);
        Title = Ui.Text(row, KTheme.FontTitle, KTheme.Bone, TextAlignmentOptions.MidlineLeft, "Text");
        Ui.Size(Title.Rect, -1, 18, 1);
        Title.Style = FontStyles.Normal;
        Note = Ui.Text(row, KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.MidlineRight, "Text");
        Ui.Size(Note.Rect, 90, 18, 0);
    }

    internal void SetLink() => Dot.Color = HudData.LinkColor;
}
