/*
 * Turns game method completions into plain C# events: each Harmony postfix fires one static event
 * after its target method returns, so other code can subscribe instead of patching. The postfixes
 * take effect only once Plugin patches this class, and with no subscribers the null-conditional
 * invoke does nothing. HarmonyWrapSafe makes Harmony catch exceptions from a postfix or its
 * subscribers so they do not escape into the game method.
 */
using System;
using UnityEngine;
using HarmonyLib;
using GameData;
using LevelGeneration;

namespace Skins;

[HarmonyPatch]
public class Events
{
    public static event Action OnGameDataInitialized;
    public static event Action<Item> OnGearSpawnComplete;
    public static event Action OnElevatorStop;
    public static event Action OnBuilderDone;
    
    [HarmonyPatch(typeof(GameDataInit), nameof(GameDataInit.Initialize))]
    [HarmonyWrapSafe]
    [HarmonyPostfix]
    private static void Postfix__GameDataInit_Initialize()
    {
        OnGameDataInitialized?.Invoke();
    }
    
    [HarmonyPatch(typeof(Item), nameof(Item.OnGearSpawnComplete))]
    [HarmonyWrapSafe]
    [HarmonyPostfix]
    private static void Postfix__Item_OnGearSpawnComplete(Item __instance)
    {
        OnGearSpawnComplete?.Invoke(__instance);
    }
    
    [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.OnGearSpawnComplete))]
    [HarmonyWrapSafe]
    [HarmonyPostfix]
    private static void Postfix__ItemEquippable_OnGearSpawnComplete(Item __instance)
    {
        OnGearSpawnComplete?.Invoke(__instance);
    }

    [HarmonyPatch(typeof(GS_StopElevatorRide), nameof(GS_StopElevatorRide.Enter))]
    [HarmonyWrapSafe]
    [HarmonyPostfix]
    public static void Postfix__GS_StopElevatorRide_Enter() => OnElevatorStop?.Invoke();
    
    [HarmonyPatch(typeof(Builder), nameof(Builder.OnFactoryDone))]
    [HarmonyWrapSafe]
    [HarmonyPostfix]
    public static void Postfix__Builder_OnFactoryDone() => OnBuilderDone?.Invoke();
}
