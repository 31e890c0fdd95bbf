using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Skins.Assets
{
    // Keeps vanilla assets alive while they are in use. HideFlags.DontUnloadUnusedAsset pins
    // the native asset; assets retained more than once are refcounted and the last release
    // unpins them.
    internal static class VanillaRegistry
    {
        // keyed by instance ID
        private static readonly Dictionary<int, (Object Obj, int Refs)> Refs = new();

        // pins obj until every holder has released
        public static void Retain(Object obj)
        {
            // Unity's == also treats destroyed objects as null.
            if (obj == null)
            {
                return;
            }

            int key = obj.GetInstanceID();
            // Only the first Retain sets the flag. Later calls just raise the count.
            if (Refs.TryGetValue(key, out (Object Obj, int Refs) entry))
            {
                Refs[key] = (entry.Obj, entry.Refs + 1);
                return;
            }

            obj.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            Refs[key] = (obj, 1);
        }

        // drops one hold; the last one unpins the object
        public static void ReleaseById(int instanceId)
        {
            // 0 is treated as "no object".
            if (instanceId == 0)
            {
                return;
            }

            if (!Refs.TryGetValue(instanceId, out (Object Obj, int Refs) entry))
            {
                return;
            }

            // The last holder is releasing, so the entry goes and the pin is lifted.
            if (entry.Refs <= 1)
            {
                Refs.Remove(instanceId);
                // The object may already be destroyed. Its entry is dropped anyway.
                if (entry.Obj != null)
                {
                    entry.Obj.hideFlags &= ~HideFlags.DontUnloadUnusedAsset;
                }
            }
            else
            {
                Refs[instanceId] = (entry.Obj, entry.Refs - 1);
            }
        }

        public static void Release(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // A destroyed object is skipped above. ReleaseById with a stored ID still drops its
            // entry.
            ReleaseById(obj.GetInstanceID());
        }
    }
}
