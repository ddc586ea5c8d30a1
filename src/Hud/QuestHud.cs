/*
 * Shows daily and weekly quest progress in a corner frame and lets the player ask the link to
 * track a quest. Draw refreshes the header's link status and both Row objects from HudData.Quests.
 * It runs from a Binding on quests and config changes, and from KitHost.Tick once per UTC minute
 * while visible, so reset countdowns advance. A TRACK click sends a quest.track act and stores its
 * id on the row; OnActOutcome matches the returned id to that row, turns the status and data into
 * a note and redraws.
 */
using System;
using System.Collections.Generic;
using PrivaFen.Kit;
using PrivaFen.Services;
using PrivaFen.Window;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Hud
{
    // Daily/weekly quest cards with a track action.
    internal sealed class QuestHud
    {
        internal readonly Frame Frame;
        private readonly HudHeader _head;
        private readonly Row _daily, _weekly;
        /// <summary>
        /// The last UTC minute (Unix seconds divided by 60) that triggered a redraw from
        /// MinuteTick.
        /// </summary>
        private long _minute;

        internal QuestHud()
        {
            Frame = Frame.Create(new FrameSpec
            {
                LayoutKey = "QuestHud", Title = "Quest HUD", Editable = true, FitHeight = true,
                DefaultSize = new Vector2(310f, 150f), MinSize = new Vector2(240f, 130f),
                Anchor = new Vector2(1f, 1f), Pivot = new Vector2(1f, 1f), DefaultPos = new Vector2(-24f, -300f),
            });
            var content = Ui.Column(Frame.Content, -1f, true);
            _head = new HudHeader(content);
            _head.Title.Set("Quests");
            _daily = new Row(content, "DAILY", "d");
            _weekly = new Row(content, "WEEKLY", "w");

            new Binding(Frame, new[] { "quests", "config" }, _ => Draw());
            QualeniaLink.ActOutcome += OnActOutcome;
            KitHost.Tick += MinuteTick;
        }

        private void MinuteTick()
        {
            if (!Frame.Visible)
            {
                return;
            }
            // Integer division yields a minute number, so Draw runs once per minute boundary; e.g.
            // seconds 120 and 179 both give minute 2, and 180 gives 3.
            var m = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
            if (m == _minute)
            {
                return;
            }
            _minute = m;
            Draw();
        }

        private void Draw()
        {
            _head.SetLink();
            // Stale data takes precedence over the eclipse note, which takes precedence over live.
            _head.Note.Set(HudData.Stale ? "<color=" + KTheme.HexOf(KTheme.Warn) + ">reconnecting</color>"
                           : HudData.OnEclipseFor("quests") ? "<color=" + KTheme.HexOf(KTheme.Iron) + ">eclipse</color>"
                           : "<color=" + KTheme.HexOf(KTheme.Good) + ">live</color>");
            var q = HudData.Quests;
            // noData separates a missing quests section from a section that lacks one kind, so the
            // Row can word the empty state differently.
            _daily.Draw(q?.Daily, noData: q == null);
            _weekly.Draw(q?.Weekly, noData: q == null);
        }

        private void OnActOutcome(string id, string action, string status, string code, Dictionary<string, object> data)
        {
            if (action != "quest.track")
            {
                return;
            }
            // Outcomes whose id matches neither row's pending request are ignored, which also
            // drops answers that arrive after PendingId was cleared.
            var row = _daily.PendingId == id ? _daily : _weekly.PendingId == id ? _weekly : null;
            if (row == null)
            {
                return;
            }
            // Clearing PendingId first means a repeated outcome for the same id finds no row.
            row.PendingId = null;
            string note = null;
            if (status == "ok" && data != null)
            {
                // An ok outcome produces a note only when it has both a non-negative dist and a
                // dir; e.g. dist 1250 and dir "north" gives "Nearest was 1,250 away to the north".
                // Otherwise the note is cleared.
                var dist = QualeniaJson.TryInt(data, "dist", out var d) ? d : -1;
                var dir = QualeniaJson.Str(data, "dir");
                note = dist >= 0 && dir != null ? $"Nearest was {dist:N0} away to the {dir}" : null;
            }
            else if (status == "refused")
            {
                // A refusal shows a dim note, plus the ActRefusals text when a code is present;
                // any other status leaves note null, which clears the tracking placeholder.
                note = $"<color={KTheme.HexOf(KTheme.Dim)}>Cannot track{(code != null ? " · " + ActRefusals.Text(code) : "")}</color>";
            }
            row.SetTrackResult(note);
            Draw();
        }

        // One kind ("d"/"w"): drawn absent rather than hiding its empty state.
        private sealed class Row
        {
            /// <summary>
            /// Holds the id of the quest.track act sent from this row that has no answer yet; null
            /// when nothing is pending.
            /// </summary>
            internal string PendingId;
            private readonly string _label, _type;
            private readonly KText _title, _count, _note;
            private readonly KBar _bar;
            private readonly GameObject _track;
            /// <summary>
            /// The last tracking message, kept so Draw can put it in front of the reset note while
            /// the track button stays visible.
            /// </summary>
            private string _trackResult;

            internal Row(Transform parent, string label, string type)
            {
                _label = label;
                _type = type;
                var col = Ui.Column(parent, 2f, false);
                var line = Ui.Row(col, 6f, 16f);
                _title = Ui.Text(line, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineLeft, "Text");
                Ui.Size(_title.Rect, -1f, 16f, 1f);
                _count = Ui.Text(line, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineRight, "Text");
                Ui.Size(_count.Rect, 54f, 16f, 0f);
                _track = TrackButton(line);
                _bar = Ui.Bar(col, KTheme.Xp, -1f);
                _note = Ui.Text(col, KTheme.FontSmall - 1f, KTheme.Muted, TextAlignmentOptions.MidlineLeft, "Text");
                Ui.Size(_note.Rect, -1f, 13f, 0f);
            }

            private GameObject TrackButton(Transform parent)
            {
                var node = Ui.Size(Ui.Node(parent, "Track"), 46f, 15f, 0f);
                var bg = node.gameObject.AddComponent<Image>();
                bg.sprite = KitSprites.Rounded;
                bg.type = Image.Type.Sliced;
                bg.color = KTheme.Charcoal;
                var button = node.gameObject.AddComponent<Button>();
                button.targetGraphic = bg;
                // A click sends the act for this row's quest kind.
                button.onClick.AddListener(new Action(Track));
                var text = Ui.Text(node, KTheme.FontSmall - 2f, KTheme.Silver, TextAlignmentOptions.Center, "Text");
                text.Rect.anchorMin = Vector2.zero;
                text.Rect.anchorMax = Vector2.one;
                text.Rect.offsetMin = text.Rect.offsetMax = Vector2.zero;
                text.Set("TRACK");
                return node.gameObject;
            }

            private void Track()
            {
                // When ActId returns null, no id is recorded and the note stays as it was.
                var id = QualeniaLink.ActId("quest.track", new Dictionary<string, object> { ["type"] = _type });
                if (id == null)
                {
                    return;
                }
                PendingId = id;
                // This placeholder stays until OnActOutcome replaces or clears it.
                SetTrackResult("<color=" + KTheme.HexOf(KTheme.Dim) + ">tracking…</color>");
            }

            internal void SetTrackResult(string note) { _trackResult = note; _note.Set(note ?? ""); }

            internal void Draw(QualeniaSections.Quest q, bool noData)
            {
                // For a missing quest the title gives the reason (no data, unavailable during an
                // eclipse, or none), and the count, bar and note are blanked and the button
                // hidden.
                if (q == null)
                {
                    _title.Set("<color=#B6B0A8>" + _label + "</color>  " + (noData
                               ? "<color=#7C7770>no data yet</color>"
                               : HudData.OnEclipseFor("quests")
                                   ? "<i><color=#7C7770>done or none (unavailable)</color></i>" : "<color=#7C7770>none</color>"));
                    _count.Set("");
                    _bar.Set(0f);
                    _track.SetActive(false);
                    _note.Set("");
                    return;
                }
                var kind = q.VBlood ? "<color=" + KTheme.HexOf(KTheme.Ember) + ">V Blood</color>"
                              : "<color=" + KTheme.HexOf(KTheme.QuestKind) + ">" + q.Kind + "</color>";
                _title.Set($"<color=#B6B0A8>{_label}</color>  {kind}  {q.Target?.Name}");
                // ResetIn yields the countdown text or null, and past is set when the reset time
                // has already gone by, which shows "refresh due".
                var reset = HudData.ResetIn(q, out var past);
                // A finished quest shows a full bar and no button, and its note announces the next
                // quest instead of the reset.
                if (q.Done)
                {
                    _count.Set("<color=" + KTheme.HexOf(KTheme.Good) + ">done</color>");
                    _bar.Set(1f);
                    _track.SetActive(false);
                    _note.Set(reset == null ? "" : past ? "<color=" + KTheme.HexOf(KTheme.Warn) + ">refresh due</color>" : "new quest in " + reset);
                    return;
                }
                _count.Set($"{q.Progress}/{q.Goal}");
                _bar.Set(q.Fraction);
                // The button shows only for trackable quests outside an eclipse, and only when the
                // link offers the quest.track act.
                var trackable = q.Trackable && !HudData.OnEclipseFor("quests")
                                && QualeniaLink.OffersAct("quest.track");
                _track.SetActive(trackable);
                var shown = reset == null
                    ? HudData.OnEclipseFor("quests") ? "<i><color=#7C7770>reset time unavailable</color></i>" : ""
                    : past ? "<color=" + KTheme.HexOf(KTheme.Warn) + ">refresh due</color>" : "resets in " + reset;
                // V Blood quests point to the game's own menu, placed in front of any reset note.
                if (q.VBlood)
                {
                    shown = "<color=#7C7770>track: use the game's V Blood menu</color>" + (shown.Length > 0 ? "  ·  " + shown : "");
                }
                // A stored track result is shown only while the button is visible, followed by the
                // reset note when a reset time exists; otherwise only the reset note shows.
                _note.Set(_trackResult != null && trackable ? _trackResult + (reset != null ? "  ·  " + shown : "") : shown);
            }
        }
    }
}
