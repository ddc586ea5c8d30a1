/*
 * Builds and refreshes a shop page from the "echoes" section of QualeniaStore. It shows a strip
 * with the currency balance and claim tokens, a searchable and filterable list of V Bloods, and a
 * detail card with buy and claim buttons. Draw is the single refresh path. It runs on SetShown, on
 * the section binding, on the CharacterActions events, and on search or filter edits, and it
 * guards against re-entry. Buy and Claim send requests keyed "buy:guid" or "claim:guid".
 * OnAnswered parses that key back so the answer lands on the matching card. The selected guid
 * persists across draws, and DrawList picks a default when the selection is missing.
 */
using System;
using System.Collections.Generic;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Echoes = PrivaFen.Services.QualeniaSections.Echoes;
using EchoItem = PrivaFen.Services.QualeniaSections.EchoItem;
using Boxes = PrivaFen.Services.QualeniaSections.Boxes;

namespace PrivaFen.Window;

/// <summary>The Echoes page. The V Bloods a character can own as familiars, what each one
/// costs in the server's currency, and whether it is taken already. Bought for the
/// currency, or claimed free with a token earned from Exo prestiges. The familiar it
/// grants goes in a box, which the page can show in Boxes.</summary>
internal sealed class EchoesPage : IWindowPage
{
    public RectTransform Root { get; }
    private readonly KScale _s;
    private readonly Binding _binding;
    private readonly CanvasGroup _fade;
    /// <summary>
    /// Handed the selected guid to open it in the Boxes page; the button only calls it when a
    /// selection exists.
    /// </summary>
    private readonly Action<int> _showInBoxes;
    /// <summary>
    /// Guid of the selected V Blood, with 0 meaning none. DrawList replaces it when it is 0 or no
    /// longer in the catalogue.
    /// </summary>
    private int _sel;
    private Filter _filter;
    private string _query = string.Empty;
    /// <summary>
    /// Re-entry guard for Draw, set for the whole body and cleared in its finally block.
    /// </summary>
    private bool _drawing;
    /// <summary>
    /// Catalogue signature from the last full sort, compared in Sort to decide whether to reorder.
    /// </summary>
    private int _catSig;
    /// <summary>
    /// Catalogue in display order. DrawList and the default selection both walk this list, never
    /// the raw catalogue.
    /// </summary>
    private readonly List<EchoItem> _sorted = new();

    private readonly KText _currencyLabel;
    private readonly KText _balance;
    private readonly KText _tokenTitle;
    private readonly KText _tokenHint;
    private readonly KIcon _tokenIcon;
    private readonly RectTransform _strip;
    private readonly RectTransform _tokenPanel;
    private readonly Image _tokenBg;
    private readonly RectTransform _gapPanel;
    private readonly RectTransform _body;
    private readonly KText _gapText;
    private readonly KSearch _findField;
    private readonly KSegmented _filters;
    private readonly KText _ownedCount;
    private readonly KText _empty;
    private readonly KRows<EchoRow> _rows;
    private readonly KText _cardName;
    private readonly KText _cardSub;
    private readonly KText _stateText;
    private readonly KText _why;
    private readonly KText _sentAs;
    private readonly RectTransform _statePill;
    private readonly FamStat _levelCell;
    private readonly FamStat _priceCell;
    private readonly FamStat _carryCell;
    private readonly KButton _buy;
    private readonly KButton _claim;
    private readonly KButton _toBoxes;
    private readonly RectTransform _resultOk;
    private readonly RectTransform _resultBad;
    private readonly KText _resultOkText;
    private readonly KText _resultBadText;
    /// <summary>
    /// Guid the last buy or claim answer belongs to. Select resets it to 0, so choosing any V Blood
    /// hides an old result.
    /// </summary>
    private int _resultGuid;
    private bool _resultWasOk;
    private string? _result;

    /// <summary>
    /// The whole tree is built once here. The binding starts disabled and the root inactive, so
    /// nothing draws until SetShown(true). The static event subscriptions made at the end are
    /// removed in Dispose.
    /// </summary>
    internal EchoesPage(Transform host, Frame frame, KScale s, Action<int> showInBoxes)
    {
        _s = s;
        _showInBoxes = showInBoxes;
        Root = Ui.Column(host, s.Gap, fill: true);
        _fade = Root.gameObject.AddComponent<CanvasGroup>();

        // Currency and tokens, one line. The currency is the server's, so it is never
        // hardcoded here.
        RectTransform strip = _strip = W.Row(Root, s.Gap);
        HorizontalLayoutGroup sh = strip.GetComponent<HorizontalLayoutGroup>();
        sh.childForceExpandWidth = true; sh.childForceExpandHeight = true; sh.childAlignment = TextAnchor.UpperLeft;
        W.Flex(strip, 1);
        RectTransform currency = Ui.Size(W.Panel(strip, s.Pad, 8), 520 + s.Gap, -1);
        RectTransform currencyRow = W.Row(currency, 12);
        Ui.Icon(currencyRow, KitGlyphs.Get(KGlyph.Star), 30).Color = KTheme.Hex(0xD05AA0);
        RectTransform currencyText = W.Flex(W.Column(currencyRow, 2), 1);
        _currencyLabel = W.Eyebrow(currencyText, s.FontSmall);
        _balance = W.Text(currencyText, s.FontTitle + 6, KTheme.Hex(0xF0C46A));
        // What it is and where it comes from.
        RectTransform currencyNote = W.Row(currency, 8, s.Control);
        W.Text(currencyNote, s.FontSmall, KTheme.Silver, "Carried in your inventory. Exo prestige awards it.");
        // Jumps to the Prestige section, where the currency is earned.
        new KButton(currencyNote, s.Control, KButtonStyle.Subtle, false, () => CharacterWindow.Open(WindowSection.Prestige)) { Text = "Exo on the Prestige page" };
        W.Spacer(currencyNote);
        // Token panel; DrawStrip keeps it hidden unless the wallet holds at least one token.
        _tokenPanel = Ui.Size(W.Panel(strip, s.Pad, 8), 0, -1, 1);
        _tokenBg = _tokenPanel.GetComponent<Image>();
        RectTransform tokenRow = W.Row(_tokenPanel, 12);
        _tokenIcon = Ui.Icon(tokenRow, KitGlyphs.Get(KGlyph.Sun), 30);
        RectTransform tokenText = W.Flex(W.Column(tokenRow, 2), 1);
        W.Eyebrow(tokenText, s.FontSmall, "Claim token");
        _tokenTitle = W.Text(tokenText, s.FontTitle, KTheme.Bone);
        _tokenHint = W.Text(tokenText, s.FontSmall, KTheme.Silver);
        _tokenHint.Wrap = true;

        // No stock, so the body does not show. The page says what is missing instead
        // of inventing a shop.
        _gapPanel = W.Panel(Root, s.Pad + 4, 6);
        W.Text(_gapPanel, s.FontTitle, KTheme.Bone, "The Echoes shop");
        _gapText = W.Text(_gapPanel, s.FontSmall + 1, KTheme.Silver);
        _gapText.Wrap = true;

        _body = W.Flex(Ui.Row(Root, s.Gap), 1, 1);
        _body.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        RectTransform list = W.Panel(_body, s.Pad, s.Gap);
        Ui.Size(list, 420, -1); W.Flex(list, 0, 1);
        // Each keystroke stores the trimmed query and redraws, so the list filters live.
        _findField = new KSearch(list, "Find a V Blood…", s.Control, v => { _query = v.Trim(); Draw(); });
        RectTransform toolbar = W.Row(list, 8, s.Control);
        // The segment index is cast straight to Filter, so these labels must stay in the enum's
        // order: All, CanTake, Owned.
        _filters = new KSegmented(toolbar, new[] { "All", "Can take", "Owned" }, true, s.Control - 4, s.FontSmall,
            i => { _filter = (Filter)i; Draw(); });
        W.Spacer(toolbar);
        _ownedCount = W.Text(toolbar, s.FontSmall - 1, KTheme.Muted, align: TextAlignmentOptions.MidlineRight);
        KScroll scroll = new(list, 2);
        // Row pool reused by index in DrawList. Each row is built with this page passed in.
        _rows = new KRows<EchoRow>(scroll.Content, p => new EchoRow(p, s, this), r => r.Rect);
        _empty = W.Text(scroll.Content, s.FontSmall, KTheme.Dim, "", FontStyles.Italic);

        RectTransform detail = W.Flex(W.Panel(_body, s.Pad + 2, s.Gap), 1, 1);
        RectTransform head = W.Row(detail, 12, 56);
        Ui.Icon(head, WindowIcons.Glance(WindowIcons.Summary.Familiar), 52);
        RectTransform titles = W.Flex(W.Column(head, 3), 1);
        _cardName = W.Text(titles, s.FontTitle + 3, KTheme.Bone);
        _cardSub = W.Text(titles, s.FontSmall, KTheme.Silver);
        _stateText = W.Tag(head, s.FontSmall - 1, out _statePill);
        RectTransform stats = W.Row(detail, s.Gap);
        stats.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        _levelCell = new FamStat(stats, s, "V Blood level");
        _priceCell = new FamStat(stats, s, "Price");
        _carryCell = new FamStat(stats, s, "Your shards");
        _why = W.Text(detail, s.FontSmall, KTheme.Silver);
        _why.Wrap = true;

        _resultOk = W.Panel(detail, 9, 2, KTheme.Hex(0x14291F), KTheme.Hex(0x3D7F5B));
        _resultOkText = W.Text(_resultOk, s.FontSmall, KTheme.Hex(0xB8EBC5));
        _resultOkText.Wrap = true;
        _resultBad = W.Panel(detail, 9, 2, KTheme.Hex(0x2B1C1C), KTheme.Hex(0x6C4940));
        _resultBadText = W.Text(_resultBad, s.FontSmall, KTheme.Hex(0xF0C2B8));
        _resultBadText.Wrap = true;

        RectTransform actions = W.Row(detail, 8, s.Control);
        _sentAs = W.Text(actions, s.FontSmall - 1, KTheme.Muted);
        W.Spacer(actions);
        // The guard skips the callback when nothing is selected.
        _toBoxes = new KButton(actions, s.Control, KButtonStyle.Subtle, false, () => { if (_sel != 0) _showInBoxes?.Invoke(_sel); });
        _toBoxes.Text = "Show it in Boxes";
        _claim = new KButton(actions, s.Control, KButtonStyle.Secondary, true, Claim);
        _buy = new KButton(actions, s.Control, KButtonStyle.Danger, true, Buy);
        W.Spacer(detail);

        // Redraws when any of the three sections changes. It is only enabled while the page is
        // shown.
        _binding = new Binding(frame, new[] { "echoes", "boxes", "config" }, _ => Draw()) { Enabled = false };
        CharacterActions.Changed += Draw;
        CharacterActions.Answered += OnAnswered;
        Root.gameObject.SetActive(false);
    }

    public void SetShown(bool shown)
    {
        // The root is activated before Draw, because Draw returns early while the page is not
        // active in the hierarchy.
        Root.gameObject.SetActive(shown); _binding.Enabled = shown;
        if (shown) Draw();
    }
    /// <summary>
    /// Unhooks the static events so they stop calling into a page that is gone.
    /// </summary>
    public void Dispose() { _binding.Dispose(); CharacterActions.Changed -= Draw; CharacterActions.Answered -= OnAnswered; }

    internal void Select(int guid)
    {
        // Re-selecting the same guid returns early, so an armed button and a shown result survive
        // the click.
        if (guid == _sel) return;
        KButton.DisarmAny();  // a card already showing Confirm does not carry over to another V Blood
        _sel = guid; _resultGuid = 0; Draw();
    }

    /// <summary>
    /// Unnamed guids all share this fallback, so among equal levels they compare as equal names in
    /// Sort.
    /// </summary>
    private static string NameOf(int guid) => Names.Of(guid) ?? "V Blood";

    private string Currency(Echoes e) => Names.Of(e.Currency) ?? "shards";

    private void Draw()
    {
        // A hidden page skips drawing entirely; SetShown(true) draws it fresh.
        if (!Root.gameObject.activeInHierarchy || _drawing) return;
        _drawing = true; // drawing builds framework layouts whose rebuild marks fire events back down here
        try
        {
        _fade.alpha = WindowData.Stale ? 0.6f : 1f;
        // Null unless the section is live. In that case the gap panel replaces the body and the
        // strip.
        Echoes? e = QualeniaStore.Live("echoes") ? QualeniaStore.Echoes : null;
        _gapPanel.gameObject.SetActive(e == null);
        _body.gameObject.SetActive(e != null);
        _strip.gameObject.SetActive(e != null);
        // DrawStrip also runs with null: it writes "unavailable" and hides the token panel while
        // the strip itself is hidden.
        DrawStrip(e);
        if (e == null) { DrawGap(); return; }
        // The order matters. DrawList walks _sorted, so Sort comes first. DrawCard reads _sel,
        // which DrawList may have just chosen.
        Sort(e);
        DrawList(e);
        DrawCard(e);
        } finally { _drawing = false; }
    }

    private void DrawGap()
    {
        // Offered is true only while the link is live, so the first line cannot show
        // with a link that has dropped.
        bool offered = QualeniaStore.State == QualeniaLinkState.Live && (QualeniaLink.Protocol?.Offers("echoes") ?? false);
        // Three messages. The first is shown when the link is live and offers the section but no
        // data has arrived yet. The second is shown when the link is live but has no shop. The
        // third is shown when there is no live link at all.
        _gapText.Set(offered
            ? "Waiting for the server to send the shop…"
            : QualeniaStore.State == QualeniaLinkState.Live
                ? "This server has no Echoes shop. The chat command <b>.fam echoes</b> followed by a V Blood's name works if the server allows buying V Bloods."
                : W.GapAs("Unavailable") + ". Eclipse does not send the catalogue or what you own, so the shop can't show them. The chat command <b>.fam echoes</b> followed by a V Blood's name works as always.");
    }

    private void DrawStrip(Echoes? e)
    {
        _currencyLabel.Set(e == null ? "Currency" : Currency(e));
        _balance.Set(e == null ? "unavailable" : e.Balance.ToString("N0"));
        _balance.Color = e == null ? KTheme.Dim : KTheme.Hex(0xF0C46A);
        // Tokens is nullable; a missing count is treated as no tokens, which hides the panel.
        int tokens = e?.Tokens ?? 0;
        _tokenPanel.gameObject.SetActive(tokens > 0);
        if (tokens <= 0) return;
        _tokenIcon.Color = KTheme.Gold;
        _tokenBg.color = KTheme.Hex(0x2E251B);
        // With no per-tier breakdown, tokens are described as fitting any V Blood not owned.
        if (e!.TokenTiers.Count == 0)
        {
            _tokenTitle.Set(tokens == 1 ? "1 token to spend" : $"{tokens} tokens to spend");
            _tokenHint.Set("Take any one V Blood you don't own, free. Pick one below.");
        }
        else
        {
            var parts = new List<string>(); var lines = new List<string>();
            // Tiers are listed in TierOrder and only when the count is positive. For example,
            // tiers X=2 and Y=1 with Tokens=3 give "2 X · 1 Y tokens to spend". The total comes
            // from Tokens, not from summing the tiers.
            foreach (string id in Echoes.TierOrder)
                if (e.TokenTiers.TryGetValue(id, out int n) && n > 0) { parts.Add($"{n} {Echoes.TierName(id)}"); lines.Add($"{Echoes.TierName(id)}: {e.CapText(id)}"); }
            _tokenTitle.Set(string.Join(" · ", parts) + " " + (tokens == 1 ? "token" : "tokens") + " to spend");
            _tokenHint.Set("Take a V Blood you don't own, free. " + string.Join(", ", lines) + ". A claim uses the lowest token that fits.");
        }
        _tokenTitle.Color = KTheme.Hex(0xF0C46A);
    }

    private void Sort(Echoes e)
    {
        // Order-sensitive signature over the count, guids and levels. For guids 5 then 7 at level 0
        // it is 2, then (2*31+5)*31=2077, then (2077*31+7)*31=1996214. Overflow wraps, which is
        // fine for a comparison.
        int sig = e.Catalogue.Count; foreach (EchoItem i in e.Catalogue) sig = (sig * 31 + i.Guid) * 31 + i.Level;
        // Sorting again only when the catalogue changes keeps a redraw from reordering on every
        // event. The resent items still take their places, so cost and state are current.
        if (sig == _catSig && _sorted.Count == e.Catalogue.Count) { for (int k = 0; k < _sorted.Count; k++) _sorted[k] = e.Find(_sorted[k].Guid); return; }
        _catSig = sig; _sorted.Clear(); _sorted.AddRange(e.Catalogue);
        // Sorted by level ascending, then by ordinal name, so uppercase letters sort before
        // lowercase at the same level.
        _sorted.Sort((a, b) => a.Level != b.Level ? a.Level.CompareTo(b.Level) : string.CompareOrdinal(NameOf(a.Guid), NameOf(b.Guid)));
    }

    private bool Shown(Echoes e, EchoItem i)
    {
        // The query matches anywhere in the display name, ignoring case.
        if (_query.Length > 0 && NameOf(i.Guid).IndexOf(_query, StringComparison.OrdinalIgnoreCase) < 0) return false;
        bool owned = e.Owns(i.Guid);
        // "Can take" checks only ownership and state "ok". It ignores balance and tokens, so items
        // the player cannot afford still appear.
        return _filter switch { Filter.CanTake => !owned && i.State == "ok", Filter.Owned => owned, _ => true };
    }

    private void DrawList(Echoes e)
    {
        // The owned count covers the whole catalogue, not just the rows that pass the filter.
        int owned = 0; foreach (EchoItem i in _sorted) if (e.Owns(i.Guid)) owned++;
        _ownedCount.Set($"You own <color=#FFFFFF>{owned}</color> of {_sorted.Count}");
        int shown = 0;
        foreach (EchoItem i in _sorted)
        {
            if (!Shown(e, i)) continue;
            // The affordability flag uses the same test as canBuy in DrawCard, so the row and the
            // card agree.
            _rows.Show(shown++).Set(i, NameOf(i.Guid), e.Owns(i.Guid), e.Buy && !(e.Balance < i.Cost), e.Buy, _sel);
        }
        // Hides pooled rows beyond the number shown this pass.
        _rows.Trim(shown);
        _empty.Set(_sorted.Count == 0 ? "The server offers no V Bloods." : "Nothing matches.");
        _empty.Visible = shown == 0;
        // Keeps the empty-state text below the rows after a sort.
        _empty.Rect.SetAsLastSibling(); // after the rows after a sort, not left at the end of child order
        // This runs only when the selection is absent from the catalogue. An item hidden by the
        // filter stays selected on the card.
        if (_sel == 0 || e.Find(_sel) == null)
        {
            _sel = 0;
            // The default is the first takeable V Blood in display order, otherwise the first
            // entry.
            foreach (EchoItem i in _sorted) if (!e.Owns(i.Guid) && i.State == "ok") { _sel = i.Guid; break; }
            if (_sel == 0 && _sorted.Count > 0) _sel = _sorted[0].Guid;
            // One recursive pass redraws the rows with the new selection highlighted. It cannot
            // loop, because _sel is now found. An empty catalogue leaves _sel at 0 and skips the
            // call.
            if (_sel != 0) DrawList(e);
        }
    }

    private void DrawCard(Echoes e)
    {
        EchoItem? item = _sel == 0 ? null : e.Find(_sel);
        if (item == null)
        {
            // With nothing selected, every card part is cleared or hidden, including any earlier
            // result.
            _cardName.Set("Select a V Blood"); _cardSub.Set("");
            _statePill.gameObject.SetActive(false);
            _why.Set(""); _sentAs.Set("");
            _buy.Visible = _claim.Visible = _toBoxes.Visible = false;
            _resultOk.gameObject.SetActive(false); _resultBad.gameObject.SetActive(false);
            return;
        }
        string name = NameOf(item.Guid);
        bool owned = e.Owns(item.Guid);
        bool takeable = !owned && item.State == "ok";   // not banned, not unavailable
        bool canBuy = e.Buy && !(e.Balance < item.Cost);
        int tokens = e.Tokens ?? 0;
        Boxes? boxes = QualeniaStore.Live("boxes") ? QualeniaStore.Boxes : null;
        // Only looked up for owned V Bloods, and only while the boxes section is live. Otherwise
        // no box is named.
        string? boxName = owned ? boxes?.Find(item.Guid).Item1?.Name : null;
        _cardName.Set(name);
        // When it is in a box, name the box: that is where Bind works on it.
        _cardSub.Set((owned && boxName != null) ? "V Blood familiar · in box <b>" + boxName + "</b>" : "V Blood familiar");
        _statePill.gameObject.SetActive(true);
        // Precedence runs owned, banned, unavailable, then available. "Available" appears when
        // shards suffice or any token exists, even if no token tier reaches this level.
        _stateText.Set(owned ? "Owned" : item.State == "ban" ? "Banned" : item.State == "na" ? "Unavailable" : canBuy || tokens > 0 ? "Available" : "Short on shards");

        _levelCell.Set(item.Level.ToString(), $"tier {Tier(item, e)} of 25");
        _priceCell.Set(item.State == "na" ? "—" : item.Cost.ToString("N0"), Currency(e));
        // Only counts as short when buying is on; with buying off, the balance line just shows
        // what is carried.
        bool shortOnShards = takeable && e.Buy && !canBuy;
        if (owned)
        {
            _carryCell.Set("Already owned", "one of each can be owned");
        }
        else if (!takeable)
        {
            _carryCell.Set("Cannot take", "a server restriction");
        }
        else if (shortOnShards)
        {
            // With a cost of 1200 and a balance of 900, this reads "Short by 300" with "you carry
            // 900".
            _carryCell.Set($"Short by {item.Cost - e.Balance:N0}", $"you carry {e.Balance:N0}");
        }
        else if (e.Buy)
        {
            _carryCell.Set((e.Balance - item.Cost).ToString("N0"), "left after buying");
        }
        else
        {
            _carryCell.Set(e.Balance.ToString("N0"), "you carry");
        }
        _carryCell.ValueColor = shortOnShards ? KTheme.Hex(0xEF9B93) : KTheme.Bone;
        // The first matching case wins. The token-reach case is only checked once buying is known
        // to be on.
        _why.Set(owned ? "You already have this V Blood. Bloodcraft allows one of each, so it can't be bought or claimed again."
            : item.State == "ban" ? "Familiar banned on this server. Tokens cannot unlock it."
            : item.State == "na" ? "Unavailable to buy or claim."
            : !e.Buy ? "Buying V Bloods is off on this server." + (tokens > 0 ? " A claim token still works." : "")
            : tokens > 0 && e.TierFor(item.Level) == null ? $"Your tokens don't reach a level {item.Level} V Blood ({TierReach(e)}). Shards still buy it."
            : !canBuy && tokens > 0 ? "You are short of shards, but a claim token takes it free. It goes to your last box, or a new box when that one is full."
            : "Added to your last box, or a new one if full. Bind from Boxes.");
        _toBoxes.Visible = owned;

        // One request in flight at a time. While actions are paused, the button says why.
        ActionMode mode = CharacterActions.Mode;
        // Buttons are clickable only in Act mode with no request pending.
        bool idle = mode == ActionMode.Act && !CharacterActions.Busy;
        string buyKey = BuyKey(item.Guid); string claimKey = ClaimKey(item.Guid);
        // Buy is shown only when the server offers the fam.echoes action, besides the V Blood
        // being takeable and buying being on.
        bool canShowBuy = takeable && e.Buy && CharacterActions.Offered("fam.echoes", false);
        _buy.Visible = canShowBuy;
        if (canShowBuy)
        {
            // Label precedence is pending request, then paused, then price or shortfall. A short
            // player sees the gap on a visible but disabled button.
            _buy.Text = CharacterActions.PendingKey == buyKey ? "Buying…" : mode == ActionMode.Paused ? "Buy · paused"
                : canBuy ? $"Buy · {item.Cost:N0}" : $"Short by {item.Cost - e.Balance:N0}";
            _buy.ArmedText = $"Click again to spend {item.Cost:N0} · no refund";
            _buy.Interactable = idle && canBuy;
        }
        bool canShowClaim = takeable && tokens > 0 && CharacterActions.Offered("fam.claim", false);
        _claim.Visible = canShowClaim;
        if (canShowClaim)
        {
            // A null tier means no token reaches this level. An empty tier name is treated as an
            // untiered token, which gets the generic label.
            string? tier = e.TierFor(item.Level);
            string tierName = Echoes.TierName(tier);
            _claim.Text = CharacterActions.PendingKey == claimKey ? "Claiming…" : tier == null ? $"No token reaches level {item.Level}"
                : tier.Length == 0 ? $"Claim with token ({tokens} left)" : "Claim with " + tierName + " token";
            _claim.ArmedText = tier != null && tier.Length > 0 ? "Click again to use your " + tierName + " token on " + name
                : "Click again to use a token on " + name;
            // A claim needs a reaching tier; the label then explains why the button is disabled.
            _claim.Interactable = idle && tier != null;
        }
        _sentAs.Set(canShowBuy || canShowClaim ? "Select twice to confirm." : "");

        // The result shows only on the card of the V Blood it answered.
        bool showResult = _result != null && _resultGuid == item.Guid;
        _resultOk.gameObject.SetActive(showResult && _resultWasOk);
        _resultBad.gameObject.SetActive(showResult && !_resultWasOk);
        if (showResult)
        {
            (_resultWasOk ? _resultOkText : _resultBadText).Set(_result);
        }
    }

    /// <summary>Tier of the server's catalogue: its cheapest familiar is tier 1, and a
    /// familiar costing twice as much is tier 2.</summary>
    private static int Tier(EchoItem item, Echoes e)
    {
        // Cheapest positive cost in the catalogue. Costs 500, 1000 and 1600 give tiers 1, 2 and 3,
        // from 1600/500=3.2 rounded. Math.Round rounds halves to even, so 1250/500=2.5 gives 2.
        // With no positive cost, or a free item, the tier is 1.
        int floor = int.MaxValue;
        foreach (EchoItem i in e.Catalogue) if (i.Cost > 0 && i.Cost < floor) floor = i.Cost;
        return floor == int.MaxValue || item.Cost <= 0 ? 1 : Math.Max(1, (int)Math.Round((double)item.Cost / floor));
    }

    /// <summary>What the tokens on hand reach, for the line that explains why a V Blood
    /// is short. Only the tiers the wallet carries.</summary>
    private static string TierReach(Echoes e)
    {
        var parts = new List<string>();
        foreach (string id in Echoes.TierOrder)
            if (e.TokenTiers.TryGetValue(id, out int n) && n > 0) parts.Add(Echoes.TierName(id) + " " + e.CapText(id));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Pending keys for CharacterActions. OnAnswered splits them back at the first colon, and
    /// DrawCard compares them with PendingKey.
    /// </summary>
    private static string BuyKey(int g) => "buy:" + g;
    private static string ClaimKey(int g) => "claim:" + g;

    private void Buy()
    {
        // Conditions are re-checked against the current store, since it may have changed since the
        // last draw.
        Echoes? e = QualeniaStore.Echoes; EchoItem? item = e?.Find(_sel);
        // A banned or unavailable V Blood cannot be taken by either route.
        if (item == null || e!.Owns(item.Guid) || item.State != "ok" || e.Balance < item.Cost) return;
        CharacterActions.Send(BuyKey(item.Guid), "fam.echoes",
            new Dictionary<string, object> { ["g"] = item.Guid, ["cost"] = item.Cost }, null,
            "Buying " + NameOf(item.Guid) + " for " + item.Cost.ToString("N0"));
        // Redraws at once so the button shows "Buying…" while the request is pending.
        Draw();
    }

    private void Claim()
    {
        Echoes? e = QualeniaStore.Echoes; EchoItem? item = e?.Find(_sel);
        // Same checks as Buy, except a claim needs a token tier that reaches the level instead of
        // enough shards.
        if (item == null || e!.Owns(item.Guid) || item.State != "ok" || e.TierFor(item.Level) == null) return;
        CharacterActions.Send(ClaimKey(item.Guid), "fam.claim",
            new Dictionary<string, object> { ["g"] = item.Guid }, null,
            "Claiming " + NameOf(item.Guid) + " with a token");
        Draw();
    }

    private void OnAnswered(string? key, string status, string code, Dictionary<string, object>? data)
    {
        // Answers for keys without a "buy:" or "claim:" prefix are left to other pages.
        if (key == null) return;
        bool claim = key.StartsWith("claim:", StringComparison.Ordinal);
        if (!claim && !key.StartsWith("buy:", StringComparison.Ordinal)) return;
        // "claim:1234" yields claim=true and guid 1234. A key whose tail does not parse is
        // ignored.
        if (!int.TryParse(key[(key.IndexOf(':') + 1)..], out int guid)) return;
        // Stored even if another V Blood is selected. It shows only if this guid is still
        // selected, because any Select clears it.
        _resultGuid = guid; _resultWasOk = status == "ok";
        _result = status == "ok" ? (claim ? "Claimed " + NameOf(guid) + " with your token. It is in your boxes." : "Bought " + NameOf(guid) + ". It is in your boxes.")
            : status == "unknown" ? "No answer from the server. Check your boxes before trying again."
            : "Not done: " + ActRefusals.Text(code) + ".";
        // Success is also said in the bar.
        if (status == "ok") CharacterActions.Say(_result);
        Draw();
    }

    /// <summary>
    /// Values match the segment indices passed to KSegmented.
    /// </summary>
    private enum Filter { All, CanTake, Owned }
}
