/*
 * A search field built from a row holding an icon and a TMP_InputField with its own placeholder
 * text. Every edit toggles the placeholder and is passed on to the owner's callback. All instances
 * go into one static list. AnyFocused scans that list, dropping destroyed fields first, and
 * reports whether any active field has focus.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>
/// A one-line search field with a placeholder; every edit is handed to the owner. While any search
/// field has focus, the Kit counts as typing and game input can be blocked.
/// </summary>
internal sealed class KSearch
{
    /// <summary>
    /// Shared by every instance, so one check covers all search fields on screen.
    /// </summary>
    private static readonly List<KSearch> _all = new();

    internal RectTransform Rect { get; }
    private readonly TMP_InputField _field;
    private readonly KText _placeholder;

    internal static bool AnyFocused
    {
        get
        {
            // Fields whose objects were destroyed compare equal to null under Unity and are
            // removed before the scan.
            _all.RemoveAll(s => s._field == null);
            // A focused field counts only while its object is active in the hierarchy.
            foreach (var s in _all)
                if (s._field.isFocused && s._field.gameObject.activeInHierarchy) return true;
            return false;
        }
    }

    internal KSearch(Transform parent, string placeholder, float height, Action<string> onChanged, bool compact = false)
    {
        Rect = Ui.Row(parent, 6f, height);
        var bg = Rect.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded;
        bg.type = Image.Type.Sliced;
        bg.color = KTheme.Charcoal;
        Ui.Outline(Rect, KTheme.Edge);
        // The horizontal padding is 6 in compact mode and 10 otherwise.
        var pad = compact ? 6 : 10;
        Rect.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset { left = pad, right = pad };

        // The icon is a square half the row's height; for example, a 32-high row gives a 16 × 16
        // icon.
        var icon = Ui.Size(Ui.Node(Rect, "SearchIcon"), height * 0.5f, height * 0.5f).gameObject.AddComponent<Image>();
        icon.sprite = KitGlyphs.Get(KGlyph.Search);
        icon.color = KTheme.Muted;
        icon.raycastTarget = false;

        var area = Ui.Size(Ui.Node(Rect, "Field"), -1f, height, 1f);
        var text = new KText(Ui.Node(area, "Text"), compact ? KTheme.FontSmall : KTheme.FontBody, KTheme.Bone, TextAlignmentOptions.MidlineLeft);
        _placeholder = new KText(Ui.Node(area, "Placeholder"), compact ? KTheme.FontSmall : KTheme.FontBody, KTheme.Muted, TextAlignmentOptions.MidlineLeft);
        _placeholder.Set(placeholder);
        _field = area.gameObject.AddComponent<TMP_InputField>();
        _field.textComponent = text.Tmp;
        _field.placeholder = _placeholder.Tmp;
        _field.onValueChanged.AddListener(v =>
        {
            // The placeholder shows only while the text is empty. Clear therefore shows it again
            // and also calls the owner with "".
            _placeholder.Rect.gameObject.SetActive(v.Length == 0);
            onChanged?.Invoke(v);
        });
        // Without this registration, AnyFocused would not see the field.
        _all.Add(this);
    }

    internal string Placeholder { set => _placeholder.Set(value); }

    /// <summary>Empties the field, which the owner hears as an edit.</summary>
    internal void Clear() => _field.text = string.Empty;
}
