/*
 * Contract for objects that refresh their text and expose an instance ID.
 */
namespace Skins.Localization
{
    public interface ILocUpdater
    {
        public void UpdateText();
        public int GetInstanceID();
    }
}
