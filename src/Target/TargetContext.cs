/*
 * Carries a target's optional offline gear ID. ToString prints that ID.
 */
namespace Skins.Target;

public class TargetContext
{
    public uint? OfflineGearId;

    public override string ToString()
    {
        return $"[TargetContext] {{ OfflineGearId={OfflineGearId} }}";
    }
}
