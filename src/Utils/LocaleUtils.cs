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
    private static readonly (Language Language, string Key, string DisplayName)[] Locales =
    {
        (Language.English, "en", "English"),
        (Language.French, "fr", "Français"),
        (Language.Italian, "it", "Italiano"),
        (Language.German, "de", "Deutsch"),
        (Language.Spanish, "es", "Español"),
        (Language.Russian, "ru", "Русский"),
        (Language.BrazilianPortuguese, "pt-BR", "Português (Brasil)"),
        (Language.Polish, "pl", "Polski"),
        (Language.Japanese, "ja", "日本語"),
        (Language.Korean, "ko", "한국어"),
        (Language.ChineseTraditional, "zh-TW", "繁體中文"),
        (Language.ChineseSimplified, "zh-CN", "简体中文"),
    };

    private static readonly Dictionary<Language, string> LanguageToLocaleKey =
        Locales.ToDictionary(l => l.Language, l => l.Key);

    public static readonly Dictionary<string, string> LocaleKeyToDisplayName =
        Locales.ToDictionary(l => l.Key, l => l.DisplayName);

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
