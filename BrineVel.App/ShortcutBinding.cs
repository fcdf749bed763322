using System.Windows.Input;

namespace BrineVel.App;

/// <summary>
/// A key with its modifiers; records compare by value, so two actions on the same combination
/// conflict.
/// </summary>
internal sealed record ShortcutBinding(Key Key, ModifierKeys Modifiers)
{
    internal string DisplayText => string.Concat(
        Modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "",
        Modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "",
        Modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "",
        Modifiers.HasFlag(ModifierKeys.Windows) ? "Win+" : "",
        Key.ToString());
}
