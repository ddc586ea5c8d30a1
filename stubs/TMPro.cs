// Stand-in for the engine's TMPro: text labels that hold their text and style, with no glyphs drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, MidlineRight = 4100 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16, SmallCaps = 64 }

    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself in this stub, while TextMesh Pro's fontMaterial gives
        /// an instance copy, so a change made here reaches every label that shares the material.
        /// </summary>
        public Material fontMaterial => fontSharedMaterial;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public float characterSpacing { get; set; }

        /// <summary>A plain measure with no font: half an em a character, a line of 1.2 em, wrapped at the width.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            var advance = fontSize * 0.5f + characterSpacing * fontSize / 100f;
            var line = (value ?? "").Length * advance;
            var lines = width > 0f && line > width ? MathF.Ceiling(line / width) : 1f;
            return new Vector2(MathF.Min(line, width > 0f ? width : line), lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>A text field: the player stand-in focuses it and types into it.</summary>
    public class TMP_InputField : Selectable
    {
        string _text = "";

        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; } = new();
        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
