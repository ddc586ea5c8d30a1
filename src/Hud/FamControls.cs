using PrivaFen.Kit;
using PrivaFen.Services;
using PrivaFen.Window;
using System.Collections.Generic;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// Familiar buttons on the HUD: quick-summon the starred familiar (swaps when one is already out),
/// call or dismiss, toggle combat mode.
/// </summary>
internal sealed class FamControls
{
    // bare glyphs, ~24px – big enough to click
    private const float Size = 24;

    private readonly KIconButton _summon, _call, _combat;
    private bool? _combatOn;   // mirrors what the server last said
    /// <summary>
    /// The call button passes !_out, so each click asks for the opposite of the last known state.
    /// </summary>
    private bool _out = true;   // mirrors what the server last said; the Call button flips on it

    internal FamControls(Transform parent)
    {
        _summon = Ui.IconButton(parent, KGlyph.Star, Size, Summon);
        _call = Ui.IconButton(parent, KGlyph.Moon, Size, CallOrDismiss);
        _combat = Ui.IconButton(parent, KGlyph.Swords, Size, ToggleCombat);
    }

    internal void Draw(QualeniaSections.Fam? f)
    {
        bool bound = f != null && f.Bound;
        bool linked = !HudData.OnEclipseFor("fam");
        bool starred = QuickSummon.HasTarget;

        // amber while a star is set – with no star the button must not claim a target it doesn't have
        _summon.Set(KGlyph.Star,
            starred ? (bound ? KTheme.Good : KTheme.Ember) : KTheme.Dim,
            bound || !starred ? KTheme.Iron : KTheme.Ember);
        // The button works with no familiar bound as long as a star is set, and it summons the
        // starred one.
        _summon.Interactable = starred;
        _summon.Tip = starred
            ? (bound
                ? "Quick summon: " + QuickSummon.TargetName + " (swaps from the bound familiar)"
                : "Summon " + QuickSummon.TargetName)
            : "Quick summon: star a familiar on the Familiars page first";

        // sun while out, moon while stabled
        _out = !linked || (f?.Live ?? true);
        // During an eclipse, or before any Live report, the familiar counts as out.
        _call.Set(_out ? KGlyph.Sun : KGlyph.Moon, !bound ? KTheme.Dim : !linked ? KTheme.Silver : _out ? KTheme.Good : KTheme.Ember, bound && !_out ? KTheme.Ember : KTheme.Iron);
        _call.Interactable = bound;
        _call.Tip = !bound ? "No familiar bound"
            : !linked ? "Call or dismiss (stays bound)"
            : _out ? "Dismiss (stays bound)"
            : "Call your familiar back";

        // until the first report the state is unknown rather than off – a lit button reads as already on
        _combatOn = linked ? f?.Combat : null;
        _combat.Set(KGlyph.Swords,
            bound ? (_combatOn == true ? KTheme.Good : _combatOn == false ? KTheme.Muted : KTheme.Silver) : KTheme.Dim,
            KTheme.Iron);
        _combat.Interactable = bound;
        _combat.Tip = !bound ? "No familiar bound"
            : _combatOn == true ? "Combat: on (click to turn off)"
            : _combatOn == false ? "Combat: off (click to turn on)"
            : "Combat on / off";
    }

    // Summon and call go through the same path as the familiar window.
    private void Summon() => QuickSummon.Summon();
    private void CallOrDismiss() => QuickSummon.CallOrDismiss(!_out);

    private void ToggleCombat()
    {
        // send the state it's aiming at when we know it – chat toggles are blind
        if (_combatOn is bool on && QualeniaLink.Act("fam.combat", new Dictionary<string, object?> { ["on"] = !on })) return;
        MessageService.EnqueueMessage(".fam c");
    }
}
