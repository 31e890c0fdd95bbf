using System.Collections.Generic;

using CellMenu;
using UnityEngine;

using Skins.Utils;

namespace Skins.Data;

public static class GameStateCache
{
    public static CacheMapping<CM_LobbyScrollItem> LobbyBar2LobbyScrollItem = new();
}

/// <summary>
/// Maps instance ids of key objects to components, optionally dropping entries when the item is
/// destroyed.
/// </summary>
public class CacheMapping<T> where T : Component
{
    private readonly Dictionary<int, T> _cache = new();
    public Dictionary<int, T> Cache => _cache;

    public bool Save(GameObject keyObj, T item, bool autoManageLifecycle = true) => Save(keyObj.GetInstanceID(), item, autoManageLifecycle);
    public bool Save(Component keyComp, T item, bool autoManageLifecycle = true, bool updateExisting = false) => Save(keyComp.GetInstanceID(), item, autoManageLifecycle, updateExisting);
    
    public bool Save(int instanceID, T item, bool autoManageLifecycle = true, bool updateExisting = false)
    {
        if (autoManageLifecycle)
        {
            // The hook sits on the item, not the key object, so the entry goes with the item's
            // lifetime, while the entry still holds that item.
            var hook = item.gameObject.AddComponent<LifecycleHook>();
            hook.OnDestroyed += () => { if (Get(instanceID) == item) Remove(instanceID); };
        }
        
        // With updateExisting the new item replaces a cached one. Otherwise a duplicate id keeps the
        // existing item and returns false, but the new hook is still added.
        if (updateExisting)
            _cache[instanceID] = item;
        return updateExisting || _cache.TryAdd(instanceID, item);
    }

    public bool Remove(GameObject keyObj) => Remove(keyObj.GetInstanceID());
    public bool Remove(Component keyComp) => Remove(keyComp.GetInstanceID());
    
    public bool Remove(int instanceID)
    {
        return _cache.Remove(instanceID);
    }
    
    public T? Get(GameObject keyObj) => Get(keyObj.GetInstanceID());
    public T? Get(Component keyComp) => Get(keyComp.GetInstanceID());
    
    public T? Get(int instanceID)
    {
        return _cache.GetValueOrDefault(instanceID);
    }

}
