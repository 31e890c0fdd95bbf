/*
 * Null-tolerant helpers for getting or adding components on GameObjects.
 */
using UnityEngine;

namespace Skins.Utils.Ext;

public static class ComponentExtensions
{
    public static T AddComponentIfMissing<T>(this GameObject obj) where T : Component
    {
        // Returns the new component only when one was added; if T already exists, the result is
        // default and not the existing component.
        return obj.GetComponent<T>() == null ? obj.AddComponent<T>() : default;
    }

    public static T GetOrAddComponent<T>(this GameObject obj) where T : Component
    {
        T? comp = obj.GetComponent<T>();

        if (comp == null)
            comp = obj.AddComponent<T>();
        
        return comp;
    }
    
    public static T? GetComponentSafe<T>(this GameObject obj) where T : Component
    {
        // Unity's overloaded == treats a destroyed object as null, so a destroyed input also
        // yields default.
        return obj == null ? default : obj.GetComponent<T>();
    }
    
    public static T? GetComponentSafe<T>(this Component? obj) where T : Component
    {
        return obj == null ? default : obj.GetComponent<T>();
    }
}
