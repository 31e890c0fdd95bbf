/*
 * Loads per-locale translation tables from JSON files in the localization folder, one locale per
 * file name, and looks strings up for the game's current language with fallback to English.
 * InsertToGtfoDB turns each English key into a new text data block holding all available
 * translations and records its id. Until it has run, ID, TrySet, TrySetExistingTMP and AttachToTMP
 * get 0 for every key. Registered updaters are refreshed by a postfix on the game's update of all
 * texts.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;

using GameData;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json;

using Localization;
using Skins.Interop;
using Skins.Data;
using Skins.Utils;

namespace Skins.Localization;

[HarmonyPatch]
public static class Loc
{
    public const string FallbackLocale = "en";
    public const uint BaseId = 67676767;

    private static readonly Dictionary<int, ILocUpdater> _updaters = new();

    private static readonly Dictionary<string, Dictionary<string, string>> Translations = new();
	private static readonly Dictionary<string, uint> DataBlockIds = new();

    static Loc()
    {
        Load();
    }

    /// <summary>
    /// Uses English when the localization service is not yet available.
    /// </summary>
    public static string CurrentLocale =>
        LocaleUtils.LocaleKeyFromEnum(Text.TextLocalizationService?.CurrentLanguage ?? Language.English);
    
    // This special method will add translations to GTFO's own TextDataBlock
    internal static void InsertToGtfoDB()
    {
        uint id = BaseId;
        // Each call advances past the previous id and skips any id already held by an existing
        // block, so the first block gets at least BaseId + 1.
        uint GetNextId()
        {
            id++;
            while (GameDataBlockBase<TextDataBlock>.HasBlock(id)) {
                id++;
            }
            return id;
        }

        // English defines the set of keys; a key that exists only in another locale never gets a
        // block.
        if (!Translations.TryGetValue(FallbackLocale, out var fallbackItems))
        {
            Logger.Error("[Loc] no translations found for fallback locale 'en', cannot insert to TextDataBlock!");
            return;
        }
        
        var blockNames = fallbackItems.Keys.ToList();
        var localeNames = Translations.Keys.ToList();

        // add unique keys to text manager
        foreach (var blockName in blockNames)
        {
            var newId = GetNextId();

            var textBlock = new TextDataBlock
            {
                name            = $"{Plugin.GUID}.{blockName}",
                internalEnabled = true,
                persistentID    = newId
            };

            foreach (var localeName in localeNames)
            {
                if (Translations[localeName].TryGetValue(blockName, out var translatedStr))
                    textBlock.SetTranslation(localeName, translatedStr);
            }

            GameDataBlockBase<TextDataBlock>.AddBlock(textBlock);
			
            DataBlockIds[blockName] = newId;
        }
    }

	private static void Load()
	{
		// Locales are keyed by file name without extension, so a later file with the same name in
		// a subfolder replaces an earlier one; files that deserialize to null are skipped.
		foreach (var file in FileUtils.FilesWithExtensionRecursive(ModData.LocalizationFolder, ".json"))
		{
            var fName = Path.GetFileNameWithoutExtension(file);
            var json = JsonUtils.DeserializeFromFile<Dictionary<string, string>>(file);
            
			if (json != null)
                Translations[fName] = json;
        }
	}
	
	public static uint ID(string key)
	{
		return DataBlockIds.GetValueOrDefault(key);
	}

    public static string T(this string key)
    {
        var locale = CurrentLocale;
        // Lookup falls back from the current locale to English. When English or the key is
        // missing, a marked placeholder string is returned instead of throwing.
        if (!Translations.ContainsKey(locale))
        {
            Logger.Debug($"[Loc] no translations found for locale '{locale}', falling back to '{FallbackLocale}'.");
            locale = FallbackLocale;
        }
        
        if (!Translations.TryGetValue(locale, out var localeData))
        {
            Logger.Error("[Loc] no translations available for fallback locale 'en'!");
            return $"NO_LOCALE[{key}]";
        }

        if (!localeData.TryGetValue(key, out var text))
        {
            Logger.Warn($"[Loc] no translation found for key '{key}' in locale '{locale}'!");
            return $"UNKNOWN[{locale}:{key}]";
        } 

        return text;
    }

    public static bool TrySet(Component target, string key)
    {
        if (target.GetComponent<ILocalizedTextSetter>() is not { } setter)
            return false;
        
        Text.SetTextSetter(setter, ID(key));
        return true;
    }

    public static bool TrySetExistingTMP(Component target, string key)
    {
        if (target.GetComponentInChildren<TMP_Localizer>() is not { } tmpLocalizer)
            return false;
        
        tmpLocalizer.m_blockId = ID(key);
        return true;
    }
    
    public static bool AttachToTMP(this Component target, string key)
    {
        if (target.GetComponentInChildren<TMPro.TMP_Text>() is not { } tmpText)
            return false;

        // Returns false without changes when the first text found already has a localizer, so a
        // second call does not stack components.
        if (tmpText.GetComponent<TMP_Localizer>() != null)
            return false;

        var localizer = tmpText.gameObject.AddComponent<TMP_Localizer>();
        localizer.m_blockId = ID(key);
        return true;
    }

    #region Hooks
    
    internal static void RegisterUpdater(ILocUpdater updater)
    {
        // Updaters are keyed by instance id, so registering the same object twice keeps one entry.
        _updaters.TryAdd(updater.GetInstanceID(), updater);
    }
    
    public static void UnregisterUpdater(ILocUpdater updater)
    {
        _updaters.Remove(updater.GetInstanceID());
    }
    
    [HarmonyPatch(typeof(Text), nameof(Text.UpdateAllTexts))]
    [HarmonyPostfix]
    [HarmonyWrapSafe]
    private static void UpdateAll()
    {
        // Runs after each call to the game's update of all texts; HarmonyWrapSafe keeps an
        // exception from an updater from escaping into the game's method.
        foreach (var loc in _updaters.Values)
            loc.UpdateText();
    }
    
    #endregion
}
