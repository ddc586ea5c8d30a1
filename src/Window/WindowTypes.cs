using UnityEngine;

namespace PrivaFen.Window;

/// <summary>One page of the character window, built under the shell's page host.</summary>
internal interface IWindowPage
{
    RectTransform Root { get; }
    void SetShown(bool shown);
    void Dispose();
}

/// <summary>The rail's sections, in rail order.</summary>
internal enum WindowSection { Overview, Character, Familiars, Quests, Prestige, Settings }

/// <summary>The Character section's tabs, in the order of the shell's pages.</summary>
internal enum CharacterTab { Class, Weapon, Blood, Professions }

internal enum TopBarLayout { Across, Stacked }

/// <summary>What the window's actions do while the link does not serve their page.</summary>
internal enum FallbackActions { Chat, ReadOnly }

/// <summary>How an action is sent now: over the link, as a chat command, held while the link reconnects, or not at all.</summary>
internal enum ActionMode { Act, Chat, Paused, Hidden }
