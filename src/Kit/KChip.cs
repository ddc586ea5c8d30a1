using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>
/// The connection chip in the window's title row: a dot and a word for the link, redrawn with the
/// shell and whenever the link changes.
/// </summary>
internal sealed class KChip
{
    private readonly KDot _dot;
    private readonly KText _label;

    internal KChip(Transform parent, float height)
    {
        var pill = Ui.Row(parent, 6f, height);
        var bg = pill.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Pill;
        bg.type = Image.Type.Sliced;
        bg.color = KTheme.Pill;
        bg.raycastTarget = false;
        pill.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset { left = 10, right = 12 };
        _dot = Ui.Dot(pill, 8f);
        _label = Ui.Text(pill, KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.MidlineLeft);
        QualeniaLink.Changed += Refresh;
        Refresh();
    }

    internal void Refresh()
    {
        var state = QualeniaStore.State;
        _dot.Color = Hud.HudData.LinkColor;
        _label.Set(state switch
        {
            QualeniaLinkState.Live => "Connected",
            QualeniaLinkState.Reconnecting => "Reconnecting",
            _ => EclipseSync.Receiving ? "Basic mode" : "Offline",
        });
    }

    internal void Dispose() => QualeniaLink.Changed -= Refresh;
}
