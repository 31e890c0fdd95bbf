/*
 * Turns Unity's Start, OnEnable, OnDisable and OnDestroy callbacks into C# events; each raise is
 * null-checked, so having no subscribers is fine.
 */
using Skins.Data;
using Skins.Interop;
using UnityEngine;

namespace Skins.Utils
{
    [RegisterIl2Cpp]
    public class LifecycleHook : MonoBehaviour
    {
        public event Action? OnStarted;
        public event Action? OnEnabled;
        public event Action? OnDisabled;
        public event Action? OnDestroyed;

        void Start() => OnStarted?.Invoke();
        void OnEnable() => OnEnabled?.Invoke();
        void OnDisable() => OnDisabled?.Invoke();
        void OnDestroy() => OnDestroyed?.Invoke();
    }
}
