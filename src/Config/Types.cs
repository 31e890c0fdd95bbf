using System;

namespace Skins.Config
{
    /// <summary>
    /// Used with ConfigEntryExtended.AddRule, as in the Min of 5 for Unload Idle Seconds.
    /// </summary>
    public enum ConfigEntryRule
    {
        Min,
        Max,
    }

    /// <summary>
    /// Values are single bits, so several options can be combined with |.
    /// </summary>
    [Flags]
    public enum eDevOpts
    {
        /// <summary>
        /// Every value contains None, so HasFlag(None) is always true.
        /// </summary>
        None = 0,
        NoCompress = 1 << 0,
        NoNormalize = 1 << 1,
        NoMove = 1 << 2,
        LegacyLoad = 1 << 3,
    }

    // when skin textures/meshes get into memory
    public enum eSkinLoadMode
    {
        // everything, from every installed skin group, at startup; nothing is ever unloaded.
        // heaviest on memory and startup
        Eager,
        // the active skin plus every other skin group compatible with each equipped item,
        // as items spawn. switching skins is instant
        Compatible,
        // only what each equipped item's active skin actually uses; swapping skins means a
        // background load
        Active,
    }

    // when a texture/mesh that nothing references anymore is freed
    public enum eSkinUnloadMode
    {
        // right away
        Immediate,
        // after a grace period without a reference, so browsing skins doesn't reload them
        // constantly. eSkinLoadMode.Eager never unloads regardless
        Idle,
    }
}
