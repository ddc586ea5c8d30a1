/*
 * Names five HUD kinds the plug-in tells apart.
 */
namespace PrivaFen.Hud;

internal enum HudKind { Character, Familiar, Quest, CornerCompact, LineCompact }
