/*
 * Builds a window page with a daily and a weekly quest card, an "On screen" panel of quest HUD
 * toggles and an "In chat" preference switch. Draw reads HudData.Quests and hands each section to
 * its card. It runs when the frame binding sees "quests" or "config", on CharacterActions.Changed,
 * on a once-a-minute tick while shown, and after each track request and answer. A card's Track
 * button sends a "quest.track" action keyed by that card, and OnAnswered matches the reply's key
 * back to the card, stores the compass result with SetResult and redraws. SetShown ties the
 * binding, chat switch and tick to visibility, and Dispose unhooks the static event handlers.
 */
using System;
using System.Collections.Generic;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

// Daily and weekly quests, each with a nearest-target compass.
internal sealed class QuestsPage : IWindowPage {
    /// <summary>
    /// Column that holds the whole page; SetShown turns it on and off, and Draw does nothing while
    /// it is inactive.
    /// </summary>
    public RectTransform Root { get; }

    private readonly Binding _binding;
    /// <summary>
    /// Alpha on this group dims every control on the page to 0.6 while WindowData.Stale is set.
    /// </summary>
    private readonly CanvasGroup _fade;
    private readonly QuestCard _daily;
    private readonly QuestCard _weekly;
    /// <summary>
    /// Each HudCheck is drawn again every time the page is shown, so it reflects HUD changes made
    /// elsewhere.
    /// </summary>
    private readonly HudCheck _questHud;
    private readonly HudCheck _cornerHud;
    private readonly PrefSwitch _questLog;

    /// <summary>
    /// The page ends construction hidden, with its binding disabled, so nothing is drawn until
    /// SetShown(true).
    /// </summary>
    internal QuestsPage(Transform host, Frame frame, KScale s) {
        Root = Ui.Column(host, s.Gap);
        _fade = Root.gameObject.AddComponent<CanvasGroup>();

        var row = W.Row(Root, s.Gap);
        // Both quest cards share the row width equally; height is not forced, so each card keeps
        // its own content height.
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
        row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        _daily = new QuestCard(row, s, "d", "Daily", KTheme.Xp, Track);
        _weekly = new QuestCard(row, s, "w", "Weekly", KTheme.Teal, Track);

        // HUD surfaces: what each quest HUD already shows.
        var hudRow = W.Row(Root, s.Gap);
        hudRow.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        // Unlike the quest row, this row forces height so the "On screen" and "In chat" panels
        // line up.
        hudRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        hudRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        W.Flex(hudRow, 1f, 0f);
        var hudCard = W.Panel(hudRow, s.Pad + 4f, s.Gap);
        var hudBody = Ui.Size(hudCard, 0f, -1f, 1f);
        W.Eyebrow(hudBody, s.FontSmall, "On screen");
        _questHud = new HudCheck(hudBody, s, HudKind.Quest, "Quest HUD: daily and weekly progress in their own frame");
        _cornerHud = new HudCheck(hudBody, s, HudKind.CornerCompact, "Corner Compact: already shows both quests with their targets");

        var viaCard = W.Panel(hudRow, s.Pad + 4f, s.Gap);
        var viaBody = Ui.Size(viaCard, 0f, -1f, 1f);
        W.Eyebrow(viaBody, s.FontSmall, "In chat");
        _questLog = new PrefSwitch(viaBody, s, "questLog", "Quest progress in chat");

        // The callback ignores its argument and redraws both cards. It is disabled at once and
        // only enabled by SetShown.
        _binding = new Binding(frame, new[] { "quests", "config" }, _ => Draw());
        _binding.Enabled = false;
        // These are static events, so the page stays subscribed until Dispose removes both
        // handlers.
        CharacterActions.Changed += Draw;
        CharacterActions.Answered += OnAnswered;
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keeps Step from being added to KitHost.Tick twice when SetShown(true) is called repeatedly.
    /// </summary>
    private bool _ticking;

    public void SetShown(bool shown) {
        Root.gameObject.SetActive(shown);
        _binding.Enabled = shown;
        _questLog.Shown = shown;
        if (shown) { _questHud.Draw(); _cornerHud.Draw(); }
        // The tick runs only while shown; hiding the page removes it so the countdown stops
        // redrawing.
        if (shown && !_ticking) { KitHost.Tick += Step; _ticking = true; }
        if (!shown && _ticking) { KitHost.Tick -= Step; _ticking = false; }
    }

    public void Dispose() {
        _binding.Dispose();
        _questLog.Shown = false;
        CharacterActions.Changed -= Draw;
        CharacterActions.Answered -= OnAnswered;
        // Dispose may run while the page is still shown, so the tick is removed here too.
        if (_ticking) { KitHost.Tick -= Step; _ticking = false; }
    }

    // Redraws once a minute so the reset countdown stays live while the page is shown.
    private long _minute;

    /// <summary>
    /// Integer division turns seconds into whole minutes: at 125 s and 179 s the minute is 2, so
    /// only the first tick in that minute redraws.
    /// </summary>
    private void Step() {
        var minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60L;
        if (minute == _minute) return;
        _minute = minute;
        Draw();
    }

    /// <summary>
    /// Events that arrive while the page is hidden return here and change nothing.
    /// </summary>
    private void Draw() {
        if (!Root.gameObject.activeInHierarchy) return;
        _fade.alpha = WindowData.Stale ? 0.6f : 1f;
        var quests = Hud.HudData.Quests;
        // The eclipse flag changes the wording cards use for an empty section or an unknown reset
        // time.
        var eclipse = Hud.HudData.OnEclipseFor("quests");
        // A null section means nothing has arrived yet, which the card shows differently from a
        // section that has no quest.
        _daily.Draw(quests?.Daily, quests == null, eclipse);
        _weekly.Draw(quests?.Weekly, quests == null, eclipse);
    }

    /// <summary>
    /// card.Key is the key OnAnswered matches on, and "type" carries "d" or "w". Draw runs right
    /// away so the button can reflect the pending request.
    /// </summary>
    private void Track(QuestCard card) {
        CharacterActions.Send(card.Key, "quest.track", new() { ["type"] = card.Type }, null,
            "Tracking the " + card.Label.ToLowerInvariant() + " target");
        Draw();
    }

    /// <summary>
    /// Replies for keys other than the two cards are ignored. "ok" stores a compass result,
    /// "refused" stores an empty direction plus the refusal text, and any other status clears the
    /// result.
    /// </summary>
    private void OnAnswered(string key, string status, string code, Dictionary<string, object> data) {
        var card = key == _daily.Key ? _daily : key == _weekly.Key ? _weekly : null;
        if (card == null) return;
        if (status == "ok") {
            // No distance or direction means there is no target to steer to.
            var dist = Number(data, "dist");
            // age is -1 when absent or invalid, and then the "target list … s old" suffix is left
            // off.
            var age = Number(data, "age");
            var direction = QualeniaJson.Str(data, "dir");
            if (dist < 0 || string.IsNullOrEmpty(direction)) { card.SetResult(null, null); Draw(); return; }
            card.SetResult(direction, $"Nearest <b>{card.TargetName}</b>: <b>{dist:N0} m {direction}</b>"
                + (age >= 0 ? $" · target list {age} s old" : ""));
            // The same distance and direction are also passed to CharacterActions.Say with the
            // card label.
            CharacterActions.Say($"{card.Label} target: {dist:N0} m {direction}.");
        } else if (status == "refused") card.SetResult("", ActRefusals.Text(code));
        else card.SetResult(null, null);
        Draw();
    }

    /// <summary>
    /// Returns -1 for a null dictionary, a missing key, NaN, negatives, values above int.MaxValue
    /// or unparsable strings. Doubles are rounded with Math.Round, so 1234.6 becomes 1235 and 2.5
    /// becomes 2.
    /// </summary>
    private static int Number(Dictionary<string, object> d, string key) {
        if (d == null || !d.TryGetValue(key, out var v)) return -1;
        return v switch {
            double x when !double.IsNaN(x) && x >= 0 && x <= int.MaxValue => (int)Math.Round(x),
            long x when x >= 0 && x <= int.MaxValue => (int)x,
            int x when x >= 0 => x,
            string str when int.TryParse(str, out var i) && i >= 0 => i,
            _ => -1,
        };
    }

    /// <summary>
    /// One quest card. It holds the last compass result between draws and calls back to the page
    /// for tracking.
    /// </summary>
    private sealed class QuestCard {
        internal string Key { get; }
        internal string Type { get; }
        internal string Label { get; }
        /// <summary>
        /// Updated on each Draw of a quest, and used in the "Nearest …" text that OnAnswered
        /// builds.
        /// </summary>
        internal string TargetName { get; private set; } = "target";

        private readonly Action<QuestCard> _track;
        private readonly KText _title, _kind, _target, _sub, _count, _foot, _compass, _resultText;
        private readonly RectTransform _resultBox, _kindPill;
        private readonly Image[] _resultEdges;
        private readonly Image _resultBg;
        private readonly KBar _bar;
        private readonly KButton _button;
        private string _dir, _text; // the last nearest-target result, or null.

        /// <summary>
        /// Key becomes "track:" plus the type, for example "track:d", and is what the reply is
        /// matched against.
        /// </summary>
        internal QuestCard(Transform parent, KScale s, string type, string label, Color barColor, Action<QuestCard> track) {
            Type = type;
            Label = label;
            Key = "track:" + type;
            _track = track;
            var card = W.Flex(W.Panel(parent, s.Pad + 4f, s.Gap + 2f), 1f, 0f);
            Ui.Size(card, 0f, -1f, 0f);

            var head = W.Row(card, 10f, 30f);
            _title = W.Text(head, s.FontTitle + 3f, KTheme.Bone, label);
            W.Spacer(head);
            _kind = W.Tag(head, s.FontSmall - 1f, out _kindPill);

            _target = W.Text(card, s.FontBody + 3f, KTheme.Bone, null, FontStyles.Bold);
            _sub = W.Text(card, s.FontSmall, KTheme.Silver);
            var progress = W.Row(card, 6f, 16f);
            W.Flex(W.Text(progress, s.FontSmall, KTheme.Silver, "Progress").Rect, 1f, 0f);
            _count = W.Text(progress, s.FontSmall, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.MidlineRight);
            _bar = Ui.Bar(card, barColor, 10f);

            var actions = W.Row(card, 10f, s.Control);
            // The button hands this card to the page's Track callback.
            _button = new KButton(actions, s.Control, KButtonStyle.Secondary, false, () => _track(this));
            _button.Text = "Track target";
            _foot = W.Text(actions, s.FontSmall, KTheme.Muted);
            W.Flex(_foot.Rect, 1f, 0f);
            _foot.Wrap = true;

            // The nearest-target compass arrow and distance, right in the card.
            _resultBox = W.Row(card, 10f, -1f);
            _resultBg = _resultBox.gameObject.AddComponent<Image>();
            _resultBg.sprite = KitSprites.Rounded;
            _resultBg.type = Image.Type.Sliced;
            _resultBg.raycastTarget = false;
            _resultEdges = Ui.Outline(_resultBox, KTheme.PanelEdge);
            W.Pad(_resultBox.GetComponent<HorizontalLayoutGroup>(), 12f, 12f, 8f, 8f);
            _compass = W.Text(_resultBox, s.FontBody + 3f, KTheme.Teal, null, FontStyles.Bold, TextAlignmentOptions.Center);
            Ui.Size(_compass.Rect, 36f);
            _resultText = W.Text(_resultBox, s.FontSmall + 1f, KTheme.Bone);
            _resultText.Wrap = true;
            W.Flex(_resultText.Rect, 1f, 0f);
            // The result box stays hidden until SetResult stores a non-null text and a Draw
            // follows.
            _resultBox.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stores only; the box changes on the next Draw through SetResultBox, which each
        /// OnAnswered branch triggers.
        /// </summary>
        internal void SetResult(string dir, string text) { _dir = dir; _text = text; }

        /// <summary>
        /// noData wins over eclipse for an empty section: "No data yet", then the eclipse
        /// placeholder, then "No quest".
        /// </summary>
        internal void Draw(QualeniaSections.Quest q, bool noData, bool eclipse) {
            if (q == null) {
                _title.Set(Label);
                _kindPill.gameObject.SetActive(false);
                _target.Set(noData ? "No data yet" : eclipse ? "Done or none (" + W.Gap + ")" : "No quest");
                _target.Color = KTheme.Dim;
                _sub.Set("");
                _count.Set("");
                _bar.Set(0f);
                _button.Visible = false;
                _foot.Set("");
                _dir = _text = null; // a half-open SetResult must not leave a stale arrow behind.
                SetResultBox();
                return;
            }
            TargetName = q.Target?.Name ?? "target";
            _kindPill.gameObject.SetActive(true);
            _kind.Set(q.Kind);
            _target.Set(TargetName);
            _target.Color = KTheme.Bone;
            // left is the reset countdown or null. When stale is set, "refresh due" is shown
            // instead of any countdown.
            var left = Hud.HudData.ResetIn(q, out var stale);
            var name = q.VBlood ? "Defeat" : q.Type ?? "Quest";
            var reset = stale ? "refresh due"
                : left != null ? q.Done ? "new quest in " + left : "resets in " + left
                : eclipse ? W.GapAs("reset time unavailable") : "";
            _sub.Set(reset.Length > 0 ? $"{name} {q.Goal} · {reset}" : $"{name} {q.Goal}");
            _count.Set(q.Done ? "done" : $"{q.Progress} / {q.Goal}");
            _bar.Set(q.Fraction);

            var canAct = CharacterActions.Offered("quest.track", false);
            var mode = CharacterActions.Mode;
            // The first matching case wins: done, V Blood, action not offered, quest not
            // trackable; only the last branch shows the button.
            if (q.Done) { _button.Visible = false; _foot.Set(""); }
            else if (q.VBlood) { _button.Visible = false; _foot.Set("Track V Bloods with the game's V Blood menu."); }
            else if (!canAct) { _button.Visible = false; _foot.Set("Track: " + W.Gap); }
            else if (!q.Trackable) { _button.Visible = false; _foot.Set("This quest has no target to track."); }
            else {
                _button.Visible = true;
                _foot.Set("");
                _button.Text = mode == ActionMode.Paused ? "Track · paused while reconnecting"
                    : CharacterActions.PendingKey == Key ? "Tracking…" : "Track target";
                // Clickable only in Act mode while no action is busy; Paused keeps the button
                // visible with its reconnect label but disabled.
                _button.Interactable = mode == ActionMode.Act && !CharacterActions.Busy;
            }
            // Clears a stored compass result once the quest can no longer be tracked, so no old
            // arrow remains.
            if (!q.Trackable || !canAct) { _dir = _text = null; }
            SetResultBox();
        }

        /// <summary>
        /// SetActive is called only when visibility changes. An empty direction gets the refusal
        /// styling with an "X", and its text is capitalised with a period added.
        /// </summary>
        private void SetResultBox() {
            var show = _text != null;
            if (_resultBox.gameObject.activeSelf != show) _resultBox.gameObject.SetActive(show);
            if (!show) return;
            var empty = _dir == ""; // "" = refused; nothing to steer to.
            _resultBg.color = empty ? KTheme.Hex(0x2A1719) : KTheme.Hex(0x0B2630);
            foreach (var e in _resultEdges) e.color = empty ? KTheme.Hex(0x7A3A36) : KTheme.Hex(0x2B626E);
            _compass.Set(empty ? "X" : Short(_dir));
            _compass.Color = empty ? KTheme.Ember : KTheme.Teal;
            _resultText.Set(empty ? Capitalise(_text) + "." : _text);
        }

        /// <summary>
        /// Shortens the eight compass names the reply uses; any other value shows a bullet.
        /// </summary>
        private static string Short(string dir) => dir switch {
            "North" => "N", "Northeast" => "NE", "East" => "E", "Southeast" => "SE",
            "South" => "S", "Southwest" => "SW", "West" => "W", "Northwest" => "NW",
            _ => "•",
        };

        private static string Capitalise(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
