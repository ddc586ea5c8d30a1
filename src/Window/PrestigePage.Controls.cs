/*
 * Builds the reusable widgets for the prestige page: list rows, eligibility caption cells, pick
 * slots and form tiles. Each widget creates its child elements once in its constructor and keeps
 * references to them. A Set method then restyles and refills those same elements from data, so
 * callers can reuse one instance across redraws. Rows report clicks with the key stored by their
 * latest Set. Form tiles report the fixed key they were built with. A pick slot's unpick callback
 * fires only while a key is set, and SetEmpty clears it.
 */
using System;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>
/// One selectable row: name, icon, prestige level and ready dot.
/// Headers are non-interactive.
/// </summary>
internal sealed class PrestigeRow
{
	private readonly PrestigePage _page;
	private readonly float _height;

	private readonly Image _bg;
	private readonly Button _button;
	private readonly KIcon _icon;
	private readonly KText _name;
	private readonly KText _level;
	private readonly KText _group;
	private readonly KDot _dot;
	private readonly GameObject _spacer;

	private string _key;

	internal RectTransform Rect { get; }

	internal PrestigeRow(Transform parent, KScale s, PrestigePage page)
	{
		_page = page;
		// Entry rows are the scale's row height plus 8; Set restores this height after a header
		// has shrunk the row to 24.
		_height = s.Row + 8;

		Rect = W.Row(parent, 10, _height, 8);
		_bg = Rect.gameObject.AddComponent<Image>();
		_bg.sprite = KitSprites.Rounded;
		_bg.type = Image.Type.Sliced;

		_button = Rect.gameObject.AddComponent<Button>();
		_button.targetGraphic = _bg;
		// The lambda reads _key when the click happens, so it reports the entry from the most
		// recent Set, not one captured when the row was built.
		_button.onClick.AddListener(() => _page.Select(_key));

		_group = W.Eyebrow(Rect, s.FontSmall);

		_icon = Ui.Icon(Rect, null, 24f);
		_name = W.Text(Rect, s.FontBody, KTheme.Bone, align: TextAlignmentOptions.MidlineLeft);
		var spacer = Ui.Node(Rect, "Spacer");
		W.Flex(spacer, 1f, 0f);
		_spacer = spacer.gameObject;
		_level = W.Text(Rect, s.FontSmall, KTheme.Silver, align: TextAlignmentOptions.MidlineRight);

		_dot = Ui.Dot(Rect, 8f);
	}

	/// <summary>
	/// Header entries show only the group label and take no clicks. Other entries fill the icon,
	/// name, level and dot. Untracked (FamNone) entries get a dimmed name, a blank level and a
	/// hidden dot.
	/// </summary>
	internal void Set(PrestigePage.Entry e, bool selected)
	{
		_key = e.Key;
		bool header = e.IsHeader;
		bool untracked = e.Kind == PrestigePage.Kind.FamNone;

		Ui.Size(Rect, height: header ? 24f : _height);
		_button.interactable = !header;
		_bg.raycastTarget = !header;
		_bg.color = selected && !header ? KTheme.Selected : KTheme.Clear;

		Show(_group.Rect.gameObject, header);
		Show(_icon.Rect.gameObject, !header);
		Show(_name.Rect.gameObject, !header);
		Show(_spacer, !header);
		Show(_level.Rect.gameObject, !header);
		_dot.Visible = !header && !untracked;

		if (header)
		{
			_group.Set(e.Label);
			return;
		}

		_icon.Sprite = e.Icon;
		_icon.Color = e.Tint;

		_name.Set(e.Label);
		_name.Color = selected ? Color.white : untracked ? KTheme.Dim : KTheme.Bone;

		// With Pr 3 and MaxPr 10 this shows "3/10"; with no MaxPr it shows "3"; untracked entries
		// show an empty string.
		_level.Set(untracked ? "" : e.MaxPr is { } m ? $"{e.Pr}/{m}" : $"{e.Pr}");

		// This replaces the plain name set above with a rich-text HELD tag, coloured white on the
		// selected row and gold otherwise.
		if (e.Held) _name.Set(e.Label + " <size=75%><color=" + W.Hex(selected ? Color.white : KTheme.Gold) + ">HELD</color></size>");
		_level.Color = selected ? Color.white : KTheme.Silver;

		_dot.Color = e.Ready ? KTheme.Good : KTheme.Track;
	}

	/// <summary>
	/// Calls SetActive only when the state actually changes.
	/// </summary>
	private static void Show(GameObject go, bool on) { if (go.activeSelf != on) go.SetActive(on); }
}

/// <summary>Eligibility caption cell: a value line above a short caption line.</summary>
internal sealed class StepCell
{
	private readonly KText _value;
	private readonly KText _caption;

	internal StepCell(Transform parent, KScale s)
	{
		RectTransform cell = W.Panel(parent, 10, 2f, KTheme.Hex(0x1D292D), KTheme.Hex(0x395966));
		Ui.Size(cell, 0f, -1f, 1f);

		_value = W.Text(cell, s.FontBody, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
		_caption = W.Text(cell, s.FontSmall - 1f, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
		// Captions wrap so longer eligibility text stays inside the cell.
		_caption.Wrap = true;
	}

	internal void Set(string value, string caption, bool ok)
	{
		_value.Set(value);
		// The value turns Good when the step is met and Warn when it is not; the caption keeps its
		// colour.
		_value.Color = ok ? KTheme.Good : KTheme.Warn;
		_caption.Set(caption);
	}
}

internal sealed class PickSlot
{
	private readonly RectTransform _rect;
	private readonly Image _bg;
	private readonly KText _group;
	private readonly KText _name;
	private readonly KText _now;
	private readonly KText _next;
	private readonly KButton _unpick;
	private string _key;

	internal PickSlot(Transform parent, KScale s, Action<string> unpick)
	{
		_rect = W.Panel(parent, 8, 0f, KTheme.Hex(0x202B30), KTheme.Hex(0x42515A));
		_bg = _rect.GetComponent<Image>();

		RectTransform row = W.Row(_rect, 8, s.Control);
		_group = W.Text(row, s.FontSmall - 2f, KTheme.StatLabel, align: TextAlignmentOptions.MidlineLeft);
		Ui.Size(_group.Rect, width: 58f);
		_name = W.Text(row, s.FontSmall, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
		W.Flex(_name.Rect, 1f, 0f);
		_now = W.Text(row, s.FontSmall, KTheme.Bone, align: TextAlignmentOptions.MidlineRight);
		Ui.Size(_now.Rect, width: 96f);
		_next = W.Text(row, s.FontSmall - 1f, KTheme.Muted, align: TextAlignmentOptions.MidlineRight);
		Ui.Size(_next.Rect, width: 120f);
		// The click does nothing while no key is set, which is the case after SetEmpty.
		_unpick = new KButton(row, s.Control - 4f, KButtonStyle.Subtle, false, () => { if (_key != null) unpick(_key); });
		_unpick.Text = "Unpick";
		Ui.Size(_unpick.Rect, 76f, s.Control - 4f);
	}

	internal bool Visible
	{
		set { if (_rect.gameObject.activeSelf != value) _rect.gameObject.SetActive(value); }
	}

	internal void Set(string key, string group, string name, string now, string next, int nextRank, bool go, bool pending)
	{
		_key = key;
		_bg.color = KTheme.Hex(0x202B30);
		_group.Set(group);
		_name.Set(name);
		_name.Color = KTheme.Bone;
		_now.Set("<b>" + now + "</b> now");
		// The next-rank text appears only for a positive rank: next "+5%" with rank 3 gives "+5%
		// at Exo 3".
		_next.Set(nextRank > 0 ? $"{next} at Exo {nextRank}" : "");
		_unpick.Rect.gameObject.SetActive(true);
		_unpick.Text = pending ? "…" : "Unpick";
		// The button is enabled only when go is true and no request is pending. While pending, its
		// label shows an ellipsis.
		_unpick.Interactable = go && !pending;
	}

	/// <summary>
	/// Hides the unpick button and shows placeholder text. It leaves Interactable as it was, and
	/// the next Set recomputes it.
	/// </summary>
	internal void SetEmpty()
	{
		_key = null;
		_bg.color = KTheme.Hex(0x181E21);
		_group.Set("");
		_name.Set("Empty slot");
		_name.Color = KTheme.Dim;
		_now.Set("");
		_next.Set("Pick a stat below");
		_unpick.Rect.gameObject.SetActive(false);
	}
}

internal sealed class FormTile
{
	private readonly Image _bg;
	private readonly Button _button;
	private readonly KText _name;
	private readonly KText _sub;
	private readonly KText _state;
	private readonly string _label;
	private readonly string _boss;

	internal string Key { get; }
	internal string Label => _label;

	internal FormTile(Transform parent, KScale s, string key, string label, string boss, Action<string> select)
	{
		Key = key;
		_label = label;
		_boss = boss;

		RectTransform t = W.Flex(W.Panel(parent, 10, 2f, KTheme.Hex(0x12181A), KTheme.CardEdge), 1f);
		_bg = t.GetComponent<Image>();
		_bg.raycastTarget = true;
		_button = t.gameObject.AddComponent<Button>();
		_button.targetGraphic = _bg;
		// Clicks always pass the key fixed at construction, unlike PrestigeRow, whose key changes
		// with each Set.
		_button.onClick.AddListener(() => select(Key));

		RectTransform row = W.Row(t, 8);
		_name = W.Text(row, s.FontBody, KTheme.Bone, align: TextAlignmentOptions.MidlineLeft);
		W.Flex(_name.Rect, 1f, 0f);
		_state = W.Text(row, s.FontSmall, KTheme.Silver, align: TextAlignmentOptions.MidlineRight);
		_sub = W.Text(t, s.FontSmall - 1f, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
		_sub.Wrap = true;
	}

	internal void Set(bool unlocked, bool selected, bool go, bool pending)
	{
		_bg.color = selected ? KTheme.Hex(0x231C33) : KTheme.Hex(0x12181A);
		_name.Set(_label);
		_name.Color = unlocked ? KTheme.Bone : KTheme.Dim;
		// Pending takes precedence, then locked, then selected; an unlocked tile that is not
		// selected shows "Select".
		_state.Set(pending ? "…" : !unlocked ? "Locked" : selected ? "Selected" : "Select");
		_state.Color = selected ? KTheme.Hex(0xD9C2F3) : unlocked ? KTheme.Hex(0xE9CD98) : KTheme.Dim;
		_sub.Set(unlocked ? _boss + "'s form, with eight abilities of its own." : "Consume " + _boss + "'s essence to unlock.");
		// The tile is clickable only when it is unlocked, not already selected, go is true and
		// nothing is pending.
		_button.interactable = unlocked && !selected && go && !pending;
	}
}
