/*
 * Forwards each Refresh value of type T to the callback given at construction.
 */
namespace Skins.UI;

public sealed class EnumHandle<T>
{
    private readonly Action<T> _refresh;
    internal EnumHandle(Action<T> refresh) => _refresh = refresh;
    public void Refresh(T value) => _refresh(value);
}
