/*
 * Wraps a callback so callers can push a new bool value through Refresh.
 */
namespace Skins.UI;

public sealed class BoolHandle
{
    private readonly Action<bool> _refresh;
    internal BoolHandle(Action<bool> refresh) => _refresh = refresh;
    public void Refresh(bool value) => _refresh(value);
}
