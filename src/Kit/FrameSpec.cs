using UnityEngine;

namespace PrivaFen.Kit;

/// <summary>
/// The values a frame is built from: its layout key, background, size, position, framing and opacity.
/// </summary>
internal sealed class FrameSpec
{
    public string LayoutKey;

    /// <summary>null is no background at all.</summary>
    public Color? Background;


    public Vector2 MinSize = new(120f, 40f);
    public Vector2 DefaultSize = new(300f, 120f);
    /// <summary>
    /// Anchor and pivot (0, 1) are the top-left corner, so (24, -24) places the frame 24 right of
    /// and 24 below that corner.
    /// </summary>
    public Vector2 Anchor = new(0f, 1f);
    public Vector2 Pivot = new(0f, 1f);
    public Vector2 DefaultPos = new(24f, -24f);

    public bool Framed = true;
    public bool Resizable = true;

    public float MinOpacity = 0.35f;
    public float DefaultOpacity = 0.9f;

    public bool FitHeight;
    public bool FitWidth;
    public string Title;

    public bool Editable;
}
