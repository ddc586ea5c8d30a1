using System.Collections.Generic;
using System.Linq;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>
/// One row of the class list: the class sigil, its name, and a line under it
/// marking the current class or naming the class's school. Clicking the row
/// selects that class on the page.
///
/// Rows are refreshed in place; no object is rebuilt when the user browses.
/// </summary>
internal sealed class ClassRow
{
    internal RectTransform Rect { get; }

    private readonly ClassPage _page;
    private readonly Image _bg;
    private readonly KIcon _icon;
    private readonly KText _name;
    private readonly KText _sub;
    private string _key;

    internal ClassRow(Transform parent, KScale s, ClassPage page)
    {
        _page = page;
        Rect = W.Row(parent, 10f, s.Row + 22f, 8f);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        var b = Rect.gameObject.AddComponent<Button>();
        b.targetGraphic = _bg;
        // The handler reads _key when clicked, not when built, so a reused row always selects the
        // class its last Set gave it. Before the first Set it passes null.
        b.onClick.AddListener(new System.Action(() => _page.Select(_key)));
        _icon = Ui.Icon(Rect, null, 36f);
        var col = W.Flex(W.Column(Rect, 1f), 1f, 0f);
        _name = W.Text(col, s.FontBody, KTheme.Bone);
        _sub = W.Text(col, s.FontSmall - 1f, KTheme.Silver);
    }

    internal void Set(QualeniaSections.ClassDef cls, string mine, string shown)
    {
        _key = cls.Key;
        bool selected = cls.Key == shown;
        _bg.color = selected ? KTheme.Selected : KTheme.Clear;
        _icon.Sprite = WindowIcons.Sigil(cls.Key);
        _name.Set(cls.Name);
        // The selected row uses white in place of the class colour so it stays readable on the
        // highlight.
        _name.Color = selected ? Color.white : HudData.ClassColor(cls.Key);
        // One line under the name: what you are, which school runs through you.
        string school = ClassText.For(cls.Key)?.School;
        // "Current class" takes priority over the school, so the player's own class never shows
        // its school here.
        _sub.Set(cls.Key == mine
            ? "<color=" + W.Hex(KTheme.Good) + ">● current class</color>"
            : school == null ? "" : school + " school");
    }
}

/// <summary>
/// One synergy: what you proc and the effect it puts on you. The edge strip
/// is coloured by whether the effect comes from your weapon or your blood.
/// </summary>
internal sealed class SynergyTile
{
    private readonly KIcon _icon;
    private readonly KText _name;

    internal SynergyTile(Transform parent, KScale s)
    {
        var tile = Ui.Size(W.Row(parent, 8f, s.Row + 4f, 0f), 0f, s.Row + 4f, 1f);
        _fade = tile.gameObject.AddComponent<CanvasGroup>();
        var edgeBg = tile.gameObject.AddComponent<Image>();
        edgeBg.sprite = KitSprites.Rounded;
        edgeBg.type = Image.Type.Sliced;
        edgeBg.color = KTheme.Hex(0x1B2326);
        edgeBg.raycastTarget = false;
        W.Pad(tile.GetComponent<HorizontalLayoutGroup>(), 0f, 8f, 0f, 0f);
        var edge = Ui.Size(Ui.Node(tile, "Edge"), 3f, s.Row + 4f, 0f);
        var strip = edge.gameObject.AddComponent<Image>();
        strip.raycastTarget = false;
        _icon = Ui.Icon(tile, null, 22f);
        _name = W.Text(tile, s.FontSmall - 1f, KTheme.Bone);
        W.Flex(_name.Rect, 1f, 0f);
        _edge = strip;
    }

    private readonly Image _edge;
    private readonly CanvasGroup _fade;

    /// <summary>
    /// Hiding goes through alpha rather than SetActive, so a hidden tile keeps its slot in the
    /// layout and its neighbours do not shift.
    /// </summary>
    internal bool Visible { set => _fade.alpha = value ? 1f : 0f; }

    internal void Set(bool weapon, Sprite icon, string name)
    {
        _edge.color = weapon ? KTheme.Weapon : KTheme.BloodBar;
        _icon.Sprite = icon;
        _name.Set(name);
    }
}

/// <summary>
/// One spell card: a faded icon, the name, and the ability slot it lives in.
/// Click a card to inspect that spell. A card that is not clickable cannot
/// be selected.
/// </summary>
internal sealed class SpellCard
{
    private readonly RectTransform _rect;
    private readonly Image _bg;
    private readonly Image _iconImage;
    private readonly Button _button;
    private readonly KIcon _icon;
    private readonly KText _name;
    private readonly KText _state;
    private readonly List<Image> _edges = new List<Image>();

    internal bool Visible
    {
        // SetActive is only called when the state actually changes, so repeated refreshes do no
        // redundant work.
        set { if (_rect.gameObject.activeSelf != value) _rect.gameObject.SetActive(value); }
    }

    internal SpellCard(Transform parent, KScale s, ClassPage page, int index)
    {
        _rect = Ui.Size(W.Panel(parent, 6f, 3f), 0f, -1f, 1f);
        _rect.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperCenter;
        _bg = _rect.GetComponent<Image>();
        _bg.raycastTarget = true;
        // This runs straight after the panel is built, before the text and icon children exist. So
        // only the panel's own "Edge" images are collected for recolouring in Set.
        foreach (var img in _rect.GetComponentsInChildren<Image>())
            if (img.gameObject.name == "Edge") _edges.Add(img);
        _button = _rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = _bg;
        // Each card is bound to its fixed slot index for its whole life. Set never changes which
        // spell a click selects.
        _button.onClick.AddListener(new System.Action(() => page.SelectSpell(index)));
        W.Text(_rect, s.FontSmall - 1f, KTheme.Muted, index.ToString(),
               align: TextAlignmentOptions.Center);
        var iconRow = W.Row(_rect, 0f, 44f);
        iconRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        _icon = Ui.Icon(iconRow, null, 40f);
        _iconImage = _icon.Rect.GetComponent<Image>();
        _name = W.Text(_rect, s.FontSmall, KTheme.Bone, align: TextAlignmentOptions.Center);
        _name.Wrap = true;
        _state = W.Text(_rect, s.FontSmall - 2f, KTheme.Muted, align: TextAlignmentOptions.Center);
    }

    /// <summary>
    /// Refreshes the card in place: icon, name, state line, colours for the
    /// unlocked, equipped and selected states, and whether it can be clicked.
    /// </summary>
    internal void Set(Sprite icon, string name, string state,
                      bool unlocked, bool equipped, bool selected, bool clickable)
    {
        _icon.Sprite = icon;
        // Locked spells keep their icon but at 45% alpha.
        _iconImage.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.45f);
        _name.Set(name);
        _name.Color = unlocked ? KTheme.Bone : KTheme.Muted;
        _state.Set(state);
        // Equipped wins over locked, so an equipped spell reads as good even if unlocked is false.
        _state.Color = equipped ? KTheme.Good : unlocked ? KTheme.Muted : KTheme.Warn;
        // Equipped takes precedence over selected for both fill and edge, so selecting an equipped
        // card does not change its look.
        _bg.color = equipped ? KTheme.Hex(0x10302D) : selected ? KTheme.Selected
                    : unlocked ? KTheme.Panel : KTheme.Hex(0x121617);
        var edge = equipped ? KTheme.Good : selected ? KTheme.SelectedEdge : KTheme.PanelEdge;
        foreach (var e in _edges) e.color = edge;
        // Clickability is set separately from the unlocked state; a locked card can still be
        // inspected if the caller allows it.
        _button.interactable = clickable;
    }
}

/// <summary>
/// Authored per-class copy: the school, the play pattern and the flavour line.
/// Kept with the window rather than the game data because it describes how a
/// class feels, not how it is implemented.
/// </summary>
internal sealed class ClassText
{
    internal string School;
    internal string Play;
    internal string Flavour;

    /// <summary>
    /// Keys must match ClassDef.Key exactly, case included. A class missing here shows an empty
    /// school line in ClassRow.
    /// </summary>
    private static readonly Dictionary<string, ClassText> Table = new Dictionary<string, ClassText>
    {
        ["BloodKnight"] = new ClassText
        {
            School = "Blood",
            Play = "Durable melee bruiser. Trades blows up close and heals back through fast, leeching attacks.",
            Flavour = "Every wound you open feeds the next swing.",
        },
        ["DemonHunter"] = new ClassText
        {
            School = "Storm",
            Play = "Fast critical striker. Keeps moving and lands quick physical crits; static targets charge you up.",
            Flavour = "Strike like lightning, and never stand where they aim.",
        },
        ["VampireLord"] = new ClassText
        {
            School = "Frost",
            Play = "Durable hybrid. Mixes weapon and spell power behind heavy health and damage reduction.",
            Flavour = "Old blood, cold iron, and the patience of centuries.",
        },
        ["ShadowBlade"] = new ClassText
        {
            School = "Chaos",
            Play = "Mobile physical burst. Darts in, hits hard with big crits, and gets out again.",
            Flavour = "Gone before the fire catches.",
        },
        ["ArcaneSorcerer"] = new ClassText
        {
            School = "Illusion",
            Play = "Pure spell caster. Critical spells and fast cooldowns, shielded by illusions it conjures.",
            Flavour = "Nothing you see is quite what it seems.",
        },
        ["DeathMage"] = new ClassText
        {
            School = "Unholy",
            Play = "Defensive caster. Spell damage and minions, with health and resistances to stay in the fight.",
            Flavour = "The dead fight for you, and you refuse to join them.",
        },
    };

    internal static ClassText For(string key)
        => key == null || !Table.TryGetValue(key, out var t) ? null : t;

    /// <summary>
    /// Translates the game's buff names into something a viewer can parse at a
    /// glance. "Blood_Vampire_Buff_Leech" means nothing out loud; "Leech" does.
    /// Unknown names fall through to a tidied form rather than the raw string:
    /// the common prefixes and suffixes are stripped and the rest joined by spaces.
    /// </summary>
    internal static string OnHitName(string raw)
    {
        // Null and empty names both show "?".
        if (string.IsNullOrEmpty(raw)) return "?";
        if (OnHit.TryGetValue(raw, out var name)) return name;
        // A name with no underscore is taken as already readable and returned untouched.
        if (raw.IndexOf('_') < 0) return raw;
        var keep = new List<string>();
        // Empty parts from doubled or trailing underscores are dropped along with the stock words.
        // For example, "Frost_Vampire_Buff_Foo" becomes "Frost Foo".
        foreach (var p in raw.Split('_'))
            if (p.Length > 0 && p != "AB" && p != "Vampire" && p != "Buff"
                && p != "Debuff" && p != "SpellMod")
                keep.Add(p);
        // If every part was stripped, as in "AB_Buff", the raw name comes back rather than an
        // empty string.
        return keep.Count > 0 ? string.Join(" ", keep) : raw;
    }

    /// <summary>
    /// Lookups are exact and case-sensitive, and an entry here always beats tidying.
    /// "Storm_Vampire_Buff_Static_WeaponCharge" would otherwise tidy to "Storm Static
    /// WeaponCharge".
    /// </summary>
    private static readonly Dictionary<string, string> OnHit = new Dictionary<string, string>
    {
        ["Blood_Vampire_Buff_Leech"] = "Leech",
        ["AB_Blood_VampiricCurse_Buff"] = "Blood Curse",
        ["Storm_Vampire_Buff_Static"] = "Static",
        ["Storm_Vampire_Buff_Static_WeaponCharge"] = "Storm Charge",
        ["Frost_Vampire_Buff_Chill"] = "Chill",
        ["AB_Frost_FrostWeapon_Buff"] = "Frost Weapon",
        ["Chaos_Vampire_Buff_Ignite"] = "Ignite",
        ["Chaos_Vampire_Buff_Heated"] = "Chaos Heated",
        ["Illusion_Vampire_Buff_Weaken"] = "Weaken",
        ["Illusion_Vampire_SpellMod_Shield_Buff"] = "Illusion Shield",
        ["Unholy_Vampire_Buff_Condemn"] = "Condemn",
        ["Unholy_Vampire_Buff_Amplify"] = "Unholy Amplify",
    };
}
