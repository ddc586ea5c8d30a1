using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>
/// A vertical scroll area: a clipped viewport and a column of content sized by its children.
/// </summary>
internal sealed class KScroll
{
    internal RectTransform Rect { get; }
    internal RectTransform Content { get; }

    internal KScroll(Transform parent, float gap = -1f)
    {
        Rect = Ui.Node(parent, "Scroll");
        Rect.gameObject.AddComponent<RectMask2D>();
        Content = Ui.Column(Rect, gap, false);
        Content.anchorMin = new Vector2(0f, 1f);
        Content.anchorMax = Vector2.one;
        Content.pivot = new Vector2(0.5f, 1f);
        Content.sizeDelta = Vector2.zero;
        var fit = Content.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var scroll = Rect.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Rect;
        scroll.content = Content;
        scroll.horizontal = false;
    }

    /// <summary>Takes all the height and width the parent layout has left.</summary>
    internal void FillViewport()
    {
        var le = Rect.gameObject.GetComponent<LayoutElement>() ?? Rect.gameObject.AddComponent<LayoutElement>();
        le.flexibleWidth = 1f;
        le.flexibleHeight = 1f;
    }
}
