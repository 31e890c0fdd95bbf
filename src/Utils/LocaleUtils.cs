using GameData;
using Localization;
using Player;
using Skins.Localization;

namespace Skins.Utils;

/// <summary>
/// A locale key is the name of a locale file under Resources/Localization, one for each language
/// of the game.
/// </summary>
public static class LocaleUtils
{
    private static readonly Dictionary<Language, string> LanguageToLocaleKey = new()
    {
        [Language.English] = "en",
        [Language.French] = "fr",
        [Language.Italian] = "it",
        [Language.German] = "de",
        [Language.Spanish] = "es",
        [Language.Russian] = "ru",
        [Language.BrazilianPortuguese] = "pt-BR",
        [Language.Polish] = "pl",
        [Language.Japanese] = "ja",
        [Language.Korean] = "ko",
        [Language.ChineseTraditional] = "zh-TW",
        [Language.ChineseSimplified] = "zh-CN",
    };

    public static readonly Dictionary<string, string> LocaleKeyToDisplayName = new()
    {
        ["en"] = "English",
        ["fr"] = "Français",
        ["it"] = "Italiano",
        ["de"] = "Deutsch",
        ["es"] = "Español",
        ["ru"] = "Русский",
        ["pt-BR"] = "Português (Brasil)",
        ["pl"] = "Polski",
        ["ja"] = "日本語",
        ["ko"] = "한국어",
        ["zh-TW"] = "繁體中文",
        ["zh-CN"] = "简体中文",
    };

    public static string LocaleKeyFromEnum(Language language) =>
        LanguageToLocaleKey.GetValueOrDefault(language, Loc.FallbackLocale);

    /// <summary>
    /// The popup header of a gear slot, from the locale file like every other text.
    /// </summary>
    public static string GetSlotGearSelectLocalizedText(InventorySlot slot) => Loc.T($"gear.select.slot.{slot}");

    /// <summary>
    /// Sets the block's text for the language of the locale key; a key no language uses is skipped.
    /// </summary>
    public static void SetTranslation(this TextDataBlock textBlock, string localeKey, string text)
    {
        foreach (var (language, key) in LanguageToLocaleKey)
        {
            if (key == localeKey)
                textBlock.Translations[language] = text;
        }
    }
}
