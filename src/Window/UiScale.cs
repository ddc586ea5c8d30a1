/*
 * Holds the UI scale preset index and pushes the matching size into KitHost.UiSize. The index is
 * loaded from the config on the first Apply, and every public read goes through Apply. Next and
 * Select both go through Set, which saves the preset, applies it and raises Changed.
 */
using System;

namespace PrivaFen.Window
{
    // The UI scale setting: three presets. Saved to the BepInEx config so it
    // survives a restart.
    internal static class UiScale
    {
        internal static readonly string[] Presets = { "80%", "100%", "125%" };
        private static readonly float[] Sizes = { 0.8f, 1f, 1.25f };

        private static int _index = -1;
        private static BepInEx.Configuration.ConfigEntry<string> _saved;

        internal static event Action Changed;

        internal static void Apply()
        {
            if (_index < 0)
            {
                _saved ??= Plugin.Instance.Config.Bind("UISettings", "UIScale", "100%", "The UI size (80%, 100% or 125%).");
                // Saved text maps to an index: "80%" gives 0, "125%" or "medium" gives 2, and
                // anything else gives 1.
                _index = _saved.Value switch { "80%" => 0, "125%" or "medium" => 2, _ => 1 };
                Kit.KitHost.UiSize = Sizes[_index];
                // Writes back the preset name, so a saved "medium" becomes "125%".
                if (_saved.Value != Presets[_index])
                    _saved.Value = Presets[_index];
            }
            else
                Kit.KitHost.UiSize = Sizes[_index];
        }

        internal static string Current { get { Apply(); return Presets[_index]; } }
        internal static int Index { get { Apply(); return _index; } }

        internal static string Next()
        {
            Apply();
            // The modulo wraps the step, so 125% goes back to 80%.
            Set((_index + 1) % Presets.Length);
            return Presets[_index];
        }

        // Jump straight to a preset rather than step.
        internal static void Select(string preset)
        {
            int i = Array.IndexOf(Presets, preset);
            // Reading Index runs Apply, which binds _saved before Set writes to it. An unknown
            // preset, or the current one, does nothing.
            if (i >= 0 && i != Index) Set(i);
        }

        private static void Set(int i)
        {
            _index = i;
            _saved.Value = Presets[i];
            Kit.KitHost.UiSize = Sizes[i];
            Changed?.Invoke();
        }
    }
}
