/*
 * Shows profession progress as a summary line and a two-column grid of cards. It redraws through a
 * Binding built with the config and prof keys, which is enabled only while the page is shown. Draw
 * picks a track dictionary and takes names from config or the HUD defaults. It then grows the
 * pooled rows and cards as needed and fills each card. Before that, NoteGain compares each track
 * with the last reading kept in _seen, so the most recently improved profession gets a highlighted
 * edge and a gain tag. ProfessionCard turns a track into level text, a progress bar and up to two
 * effect lines computed from the level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>
/// Profession summary: highest, total and a two-column card grid, with an empty state
/// until the server sends any track.
/// </summary>
internal sealed class ProfessionsPage : IWindowPage
{
	private readonly KScale _s;
	private readonly Binding _binding;
	private readonly CanvasGroup _fade;

	private readonly KText _highest;
	private readonly KText _total;
	private readonly KText _empty;
	private readonly RectTransform _grid;

	private readonly List<RectTransform> _gridRows = [];
	private readonly List<ProfessionCard> _cards = [];

	/// <summary>Level and XP seen per profession, so a change can be turned into a line.</summary>
	private readonly Dictionary<string, (int, float)> _seen = new(StringComparer.Ordinal);
	/// <summary>
	/// These persist across draws, so the highlight stays on the last improved profession until
	/// another one improves.
	/// </summary>
	private string _gainKey;
	private string _gainText;

	public RectTransform Root { get; }

	internal ProfessionsPage(Transform host, Frame frame, KScale s)
	{
		_s = s;
		Root = Ui.Column(host, s.Gap);
		_fade = Root.gameObject.AddComponent<CanvasGroup>();

		RectTransform summary = W.Row(W.Panel(Root, s.Pad, s.Gap), 8, 22);
		W.Text(summary, s.FontSmall, KTheme.Silver, "Highest", align: TextAlignmentOptions.MidlineLeft);
		_highest = W.Text(summary, s.FontBody, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
		Ui.Size(Ui.Node(summary, "Gap"), 16f, 1f);
		W.Text(summary, s.FontSmall, KTheme.Silver, "Total", align: TextAlignmentOptions.MidlineLeft);
		_total = W.Text(summary, s.FontBody, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
		W.Spacer(summary);
		W.Text(summary, s.FontSmall, KTheme.Muted, "Last improved profession highlighted.", align: TextAlignmentOptions.MidlineRight);

		var scroll = new KScroll(Root, s.Gap);

		_grid = scroll.Content;
		_empty = W.Text(_grid, s.FontSmall + 1f, KTheme.Dim, "", FontStyles.Italic, TextAlignmentOptions.MidlineLeft);

		// The binding starts disabled; SetShown turns it on and off with the page.
		_binding = new Binding(frame, ["config", "prof"], _ => Draw());
		_binding.Enabled = false;

		Root.gameObject.SetActive(false);
	}

	public void SetShown(bool shown)
	{
		Root.gameObject.SetActive(shown);
		_binding.Enabled = shown;
	}

	public void Dispose() => _binding.Dispose();

	/// <summary>
	/// When not on Eclipse and the store serves prof, this uses the store's own Prof and falls back
	/// to Eclipse.Prof if that is null. Otherwise it uses Eclipse.Prof. The result can still be
	/// null, which Draw treats as no data.
	/// </summary>
	private static Dictionary<string, QualeniaSections.Track> Prof => !WindowData.OnEclipse && QualeniaStore.Serves("prof")
		? QualeniaStore.Prof ?? QualeniaStore.Eclipse.Prof
		: QualeniaStore.Eclipse.Prof;

	private static List<(string Key, string Label)> Names()
	{
		var names = new List<(string, string)>();
		List<(string, string)> config = WindowData.Config?.Professions;
		// A non-empty configured list wins. Otherwise each HudData profession key doubles as its
		// own label.
		if (config is { Count: > 0 }) names.AddRange(config);
		else foreach (string key in HudData.Professions) names.Add((key, key));
		return names;
	}

	private void Draw()
	{
		// Skips the work while the page or any parent is inactive.
		if (!Root.gameObject.activeInHierarchy) return;
		_fade.alpha = WindowData.Stale ? 0.6f : 1f;

		Dictionary<string, QualeniaSections.Track> prof = Prof;
		List<(string Key, string Label)> names = Names();
		int max = WindowData.Config?.MaxProfession ?? 0;

		// Rounds up, so 5 names need 3 rows.
		int rows = (names.Count + 1) / 2;
		// Rows and cards only ever grow. Each row adds two cards, so card i sits in row i/2,
		// matching the order of the names.
		while (_gridRows.Count < rows)
		{
			RectTransform row = W.Row(_grid, _s.Gap, -1f);
			HorizontalLayoutGroup grp = row.GetComponent<HorizontalLayoutGroup>();
			grp.childForceExpandWidth = true;
			grp.childForceExpandHeight = true;
			_gridRows.Add(row);
			for (int i = 0; i < 2; i++) _cards.Add(new ProfessionCard(row, _s));
		}

		// Rows beyond the current need are hidden, and every row is hidden when there is no data.
		for (int i = 0; i < _gridRows.Count; i++)
			_gridRows[i].gameObject.SetActive(i < rows && prof != null);

		_empty.Visible = prof == null;
		_empty.Set(prof == null ? W.GapAs("Not available yet") + ". The server has sent no profession progress." : "");

		if (prof == null)
		{
			_highest.Set("—");
			_total.Set("—");
			return;
		}

		// Runs before the cards are filled, so this draw already highlights the latest change.
		NoteGain(prof);

		int sum = 0, best = -1;
		string bestLabel = null;

		for (int i = 0; i < _cards.Count; i++)
		{
			if (i >= names.Count) { _cards[i].Visible = false; continue; }

			(string key, string label) = names[i];
			prof.TryGetValue(key, out QualeniaSections.Track track);
			// Professions missing from HudData.Professions take their icon from the card's
			// position instead.
			int icon = Array.IndexOf(HudData.Professions, key);

			_cards[i].Visible = true;
			_cards[i].Set(HudData.ProfessionIcon(icon < 0 ? i : icon), key, label, track, max,
				key == _gainKey ? _gainText : null);

			if (track == null) continue;
			sum += track.Level;
			// The strict comparison keeps the first profession in name order on ties, and best
			// starting at -1 lets level 0 count.
			if (track.Level <= best) continue;
			best = track.Level;
			bestLabel = label;
		}

		_highest.Set(bestLabel == null ? "—" : $"{bestLabel} {best}");
		// With max 100 and 8 names, a sum of 230 shows "230 / 800"; without a max, only the sum is
		// shown.
		_total.Set(max > 0 ? $"{sum} / {max * names.Count}" : sum.ToString());
	}

	/// <summary>
	/// A level rise beats a bare XP rise; any first reading is a baseline, not a gain.
	/// </summary>
	private void NoteGain(Dictionary<string, QualeniaSections.Track> prof)
	{
		// The first reading only records a baseline, so opening the page never flags a gain.
		bool baseline = _seen.Count == 0;
		foreach (KeyValuePair<string, QualeniaSections.Track> kv in prof)
		{
			string key = kv.Key;
			QualeniaSections.Track t = kv.Value;
			// The mark is raw XP when exact and the bar fraction otherwise. A gain at the same
			// level means this mark rose.
			float mark = t.Exact ? t.Xp : t.Fraction;
			// Keys first seen after the baseline are recorded without counting as a gain. If
			// several improve at once, the last one iterated wins.
			if (!baseline && _seen.TryGetValue(key, out (int, float) seen))
				if (t.Level > seen.Item1 || (t.Level == seen.Item1 && mark > seen.Item2))
				{
					_gainKey = key;
					// A level rise reads "level up". An exact XP rise from 1200 to 1450 reads
					// "+250 XP". An inexact rise reads "gained".
					_gainText = t.Level > seen.Item1 ? "level up" : t.Exact ? $"+{mark - seen.Item2:N0} XP" : "gained";
				}
			_seen[key] = (t.Level, mark);
		}
	}
}

/// <summary>One profession card; the edge highlights the row that just improved.</summary>
internal sealed class ProfessionCard
{
	private readonly RectTransform _rect;
	private readonly Image[] _edgeImages;
	private readonly KIcon _icon;
	private readonly KText _name;
	private readonly KText _level;
	private readonly KText _gain;
	private readonly KText _pct;
	private readonly KText _exact;
	private readonly RectTransform _gainPill;
	private readonly KBar _bar;

	// What this level is worth, so the number on the track means something.
	private readonly KText[] _fxLabel = new KText[2];
	/// <summary>
	/// Two effect rows are built up front; DrawEffects shows only as many as the profession
	/// defines.
	/// </summary>
	private readonly KText[] _fxValue = new KText[2];

	internal ProfessionCard(Transform parent, KScale s)
	{
		_rect = Ui.Size(W.Row(parent, 14), 0f, -1f, 1f);
		Image cardImg = _rect.gameObject.AddComponent<Image>();
		cardImg.sprite = KitSprites.Rounded;
		cardImg.type = Image.Type.Sliced;
		cardImg.color = KTheme.Panel;
		cardImg.raycastTarget = false;
		_edgeImages = Ui.Outline(_rect, KTheme.PanelEdge);

		HorizontalLayoutGroup pad = _rect.GetComponent<HorizontalLayoutGroup>();
		W.Pad(pad, s.Pad + 4, s.Pad + 4, s.Pad, s.Pad);

		_icon = Ui.Icon(_rect, null, 48f);

		RectTransform body = W.Column(_rect, 5);
		W.Flex(body, 1f, 0f);

		RectTransform name = W.Row(body, 8, 22);
		_name = W.Text(name, s.FontBody + 1f, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
		_level = W.Text(name, s.FontSmall, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
		W.Spacer(name);
		_gain = W.Tag(name, s.FontSmall - 2f, out _gainPill);

		RectTransform stats = W.Row(body, 6, 16);
		_pct = W.Text(stats, s.FontSmall, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
		W.Flex(_pct.Rect, 1f, 0f);
		_exact = W.Text(stats, s.FontSmall, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineRight);

		_bar = Ui.Bar(body, KTheme.Xp, 7f);

		for (int i = 0; i < 2; i++)
		{
			RectTransform fx = W.Row(body, 6, 16);
			_fxLabel[i] = W.Text(fx, s.FontSmall, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
			W.Flex(_fxLabel[i].Rect, 1f, 0f);
			_fxValue[i] = W.Text(fx, s.FontSmall, KTheme.Bone, align: TextAlignmentOptions.MidlineRight);
		}
	}

	internal bool Visible
	{
		set { if (_rect.gameObject.activeSelf != value) _rect.gameObject.SetActive(value); }
	}

	internal void Set(Sprite icon, string key, string name, QualeniaSections.Track t, int max, string gain)
	{
		_icon.Sprite = icon;
		_name.Set(name);

		// The edge colour and the pill both follow whether this card carries the gain text.
		foreach (Image edge in _edgeImages) edge.color = gain != null ? KTheme.Xp : KTheme.PanelEdge;
		if (_gainPill.gameObject.activeSelf != (gain != null)) _gainPill.gameObject.SetActive(gain != null);
		_gain.Set(gain ?? "");

		// Without a track, the card shows a placeholder level and an empty bar, and passing -1
		// hides both effect rows.
		if (t == null)
		{
			_level.Set(W.Gap);
			_pct.Set("");
			_exact.Set("");
			_bar.Set(0f);
			DrawEffects(key, -1);
			return;
		}

		// The level is capped only when max is positive and reached. A capped card shows "Max
		// level", a full bar and no XP text.
		bool capped = max > 0 && t.Level >= max;
		_level.Set(max > 0 ? $"Level {t.Level} / {max}" : $"Level {t.Level}");
		// Floors the percentage: fraction 0.456 at level 12 gives "45% to level 13".
		_pct.Set(capped ? "Max level" : $"{Mathf.FloorToInt(t.Fraction * 100f)}% to level {t.Level + 1}");
		_exact.Set(capped ? "" : t.Exact ? $"{t.Xp:N0} / {t.Next:N0} XP" : "exact XP " + W.Gap);
		_bar.Set(capped ? 1f : t.Fraction);
		DrawEffects(key, t.Level);
	}

	private void DrawEffects(string key, int level)
	{
		(string, string, string)[] fx = level < 0 ? null : Effects(key, level);
		for (int i = 0; i < 2; i++)
		{
			bool on = fx != null && i < fx.Length;
			_fxLabel[i].Rect.parent.gameObject.SetActive(on);
			if (!on) continue;
			_fxLabel[i].Set(fx[i].Item1);
			_fxValue[i].Set($"{fx[i].Item2}  <color={W.Hex(KTheme.Muted)}>max {fx[i].Item3}</color>");
		}
	}

	/// <summary>
	/// What a profession is worth at a level.
	/// </summary>
	private static (string, string, string)[] Effects(string key, int level)
	{
		CultureInfo inv = CultureInfo.InvariantCulture;
		// At level 35, Mul gives "×1.35" and Gear gives "+3.5%". Rolls gives 2 at level 45, never
		// more than 5, and text below level 20.
		string Mul() => "×" + (1f + level / 100f).ToString("0.##", inv);
		string Rolls() => level >= 20 ? Math.Min(5, level / 20).ToString(inv) : "from level 20";
		string Gear() => "+" + (level / 10f).ToString("0.#", inv) + "%";

		// Integer division truncates, so Mining at level 45 shows "+22". Unknown keys return null
		// and hide both effect rows.
		return key switch
		{
			"Blacksmithing" => [("Crafted weapon stats", Gear(), "+10%"), ("Crafted durability", Mul(), "×2")],
			"Tailoring"     => [("Crafted armour stats", Gear(), "+10%"), ("Crafted durability", Mul(), "×2")],
			"Enchanting"    => [("Crafted magic gear stats", Gear(), "+10%"), ("Crafted durability", Mul(), "×2")],
			"Alchemy"       => [("Potion strength and duration", Mul(), "×2")],
			"Mining"        => [("Extra ore", $"+{level / 2}", "+50"),   ("Gold Ore rolls", Rolls(), "5")],
			"Woodcutting"   => [("Extra wood", $"+{level / 2}", "+50"),  ("Sapling rolls", Rolls(), "5")],
			"Harvesting"    => [("Extra plants", $"+{level / 10}", "+10"), ("Radiant Fibre rolls", Rolls(), "5")],
			"Fishing"       => [("Extra fish", $"+{level / 20}", "+5"),  ("Mutant Grease", $"+{level / 4}", "+25")],
			_ => null
		};
	}
}
