/*
 * Macro parameter kinds; the explicit Degrees = 2 equals its implicit position.
 */
namespace Skins.Textures
{
    public enum MacroParamType
    {
        Float01,
        Float255,
        Degrees = 2,
        Percent,
        PositiveInt
    }
}
