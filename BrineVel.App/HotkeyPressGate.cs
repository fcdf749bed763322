namespace BrineVel.App;

/// <summary>
/// Turns the two reports of a shortcut, the native WM_HOTKEY message and the 8 ms key-state
/// sampling, into one press per physical key-down: whichever sees the press first counts it, and
/// the other's report of the same press is dropped.
/// </summary>
internal sealed class HotkeyPressGate(long now, bool pressed)
{
    // The key is held by a press already counted (or was held when the gate was made).
    private bool _down = pressed;
    private long _changedAt = now;

    /// <summary>
    /// A native message counts unless its key is still held from a counted press, or it was sent
    /// before the last change the gate saw (a press already counted and released, or one from
    /// before the gate was made).
    /// </summary>
    internal bool NativeMessage(long eventAt, long observedAt, bool pressed)
    {
        if (_down || eventAt <= _changedAt) return false;
        _down = pressed;
        _changedAt = observedAt;
        return true;
    }

    /// <summary>A sampled key-down counts only on the change from released to pressed.</summary>
    internal bool Observe(bool pressed, long now)
    {
        if (pressed == _down) return false;
        _down = pressed;
        _changedAt = now;
        return pressed;
    }
}
