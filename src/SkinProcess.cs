/*
 * A MonoBehaviour whose Update is the per-frame driver for skin work. Each frame it drains queued
 * texture uploads within a 4 ms budget. It also sweeps idle state once a second, starts a reload
 * coroutine when the hot-reload key is pressed, and flushes the gear and mesh dumps every 30
 * seconds. Both timers start at 0, so the first frame runs the sweep and the flush.
 */
using Skins.Data;
using Skins.Config;
using Skins.Patches;
using Newtonsoft.Json;
using Skins.Manifest;
using Skins.Textures;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Skins.Interop;
using UnityEngine;

namespace Skins
{
    [RegisterIl2Cpp]
    public class SkinProcess : MonoBehaviour
    {
        void Update()
        {
            // Drain queued GPU texture uploads within this frame's budget.
            Textures.TextureLoader.Pump(TextureUploadBudgetMs);

            if (Time.time >= _nextSweepTime)
            {
                SkinManager.SweepIdle();
                // The next time is set from the current time, so if frames are late, missed
                // intervals are not run again to catch up.
                _nextSweepTime = Time.time + SweepInterval;
            }

            if (ConfigMgr.EnableHotReloadKey && Input.GetKeyDown(ConfigMgr.HotReloadKey))
            {
                this.StartCoroutine(SkinManager.Reload().WrapToIl2Cpp());
            }

            if (Time.time >= _nextDumpDirtyCheckTime)
            {
                GearDump.FlushNow();
                MeshDump.FlushNow();
                _nextDumpDirtyCheckTime = Time.time + DumpDirtyCheckInterval;
            }
        }

        const float DumpDirtyCheckInterval = 30f;
        const float SweepInterval = 1f;
        const double TextureUploadBudgetMs = 4.0;

        float _nextDumpDirtyCheckTime = 0f;
        float _nextSweepTime = 0f;
    }
}
