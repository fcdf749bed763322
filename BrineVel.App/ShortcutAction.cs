/*
 * The actions a shortcut can stand for; the default value is ToggleRecognition.
 */
namespace BrineVel.App;

internal enum ShortcutAction
{
    ToggleRecognition,
    ToggleOverlay,
    ClearResults
}
