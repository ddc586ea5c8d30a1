using PrivaFen.Config;

namespace PrivaFen.Services;

/// <summary>Whether game input is blocked now: while typing in a field, and while the pointer is over a panel when that setting is on.</summary>
internal static class InputGate
{
    internal static bool ShouldBlock() =>
        Settings.BlockGameInput && (Kit.Kit.Typing || Settings.BlockGameInputOverPanels && Kit.Kit.PointerOver);
}
