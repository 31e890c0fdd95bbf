/*
 * Enums naming mesh target reference kinds and skin group filter kinds.
 */
namespace Skins.Manifest
{
    public enum MeshTargetRefType
    {
        AssetBundle
    }

    public enum SkinGroupFilterType
    {
        OfflineGearPersistentID,
        RundownName
    }
}
