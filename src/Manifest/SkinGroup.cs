/*
 * Describes a skin group read from a JSON manifest: its localized name, author and description,
 * its guid, and the filter groups that decide which gear it applies to. Initialize moves
 * deprecated filters into a new filter group, checks required fields, and loads the material and
 * mesh target manifests found under the manifest's folder. IsMatch treats filter groups as
 * alternatives and the filters within one group as all required. The two TryGet methods return the
 * first loaded target whose names match, and a built-in Vanilla group stands for the base game's
 * skins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Newtonsoft.Json;

using Skins.Data;
using Skins.Localization;
using Skins.Target;
using Skins.Utils;

using Language = global::Localization.Language;

namespace Skins.Manifest;

[JsonObject]
public class SkinGroup
{
    [JsonIgnore]
    public const string VanillaGroupGuid = "10chambers.vanilla";
    [JsonIgnore]
    public const string ManifestFileName = "manifest.skingroup.json";
    
    /// <summary>
    /// Set true on the built-in Vanilla group; a group loaded from JSON starts false because the
    /// property is ignored by the serializer.
    /// </summary>
    [JsonIgnore]
    public bool Initialized { get; private set; }
    
    [JsonProperty("name")]
    public LocalizedString Name { get; init; }

    [JsonProperty("desc")]
    public LocalizedString? Description { get; init; }
    
    [JsonProperty("author")]
    public LocalizedString Author { get; init; }
    
    [JsonProperty("guid")]
    public string Guid { get; init; } = "";

    [JsonProperty("filterGroups")]
    public List<SkinGroupFilterGroup> FilterGroups { get; init; } = new();
    
    /// <summary>
    /// Older manifests list filters directly; Initialize wraps them as one extra filter group, so
    /// they must all match together.
    /// </summary>
    [JsonProperty("filters")]
    [Obsolete("Deprecated: use filterGroups instead")]
    private List<SkinGroupFilter>? LegacyFilters { get; set; }
    
    [JsonIgnore]
    private List<MaterialTarget> MaterialTargets { get; set; } = new();
    
    [JsonIgnore]
    private List<MeshTarget> MeshTargets { get; set; } = new();
    
    public bool Initialize(string manifestPath)
    {
        Logger.Info($"[SkinGroup] Initializing '{Name}' by '{Author}'...");

        // The migration runs before validation, and clearing the list stops a second Initialize
        // call from adding the same group again.
        if (LegacyFilters is { Count: > 0 })
        {
            Logger.Warn($"[SkinGroup] '{Name}': 'filters' is deprecated, please migrate to 'filterGroups'.");
            FilterGroups.Add(new SkinGroupFilterGroup { Filters = LegacyFilters });
            LegacyFilters = null;
        }
        
        if (Name.IsEmpty)
        {
            Logger.Error($"[SkinGroup] Invalid manifest at '{manifestPath}': name is required");
            return false;
        }
        
        if (Author.IsEmpty)
        {
            Logger.Error($"[SkinGroup] Invalid manifest at '{manifestPath}': author is required");
            return false;
        }
        
        if (string.IsNullOrEmpty(Guid))
        {
            Logger.Error($"[SkinGroup] Invalid manifest at '{manifestPath}': guid is required");
            return false;
        }
        
        // Deserialize target manifests in the same directory
        
        var manifestDir = Path.GetDirectoryName(manifestPath);
        if (manifestDir == null)
        {
            Logger.Error($"[SkinGroup] Invalid manifest path: {manifestPath}");
            return false;
        }
        
        // Target files are searched recursively from the manifest's folder. The first file that
        // fails to parse stops initialization with false, and targets already added stay in place.
        foreach (var targetPath in FileUtils.FilesWithExtensionRecursive(manifestDir, MaterialTarget.ManifestExtension))
        {
            var mat = JsonUtils.DeserializeFromFile<MaterialTarget>(targetPath);
            if (mat == null)
            {
                Logger.Error($"[SkinGroup] Failed to parse MaterialTarget manifest at '{targetPath}'");
                return false;
            }
            
            // Each target is initialized with its own path and this group before it is stored.
            MaterialTargets.Add(mat.Initialize(targetPath, this));
        }
        
        foreach (var targetPath in FileUtils.FilesWithExtensionRecursive(manifestDir, MeshTarget.ManifestExtension))
        {
            var mesh = JsonUtils.DeserializeFromFile<MeshTarget>(targetPath);
            if (mesh == null)
            {
                Logger.Error($"[SkinGroup] Failed to parse MeshTarget manifest at '{targetPath}'");
                return false;
            }
            
            MeshTargets.Add(mesh.Initialize(targetPath, this));
        }
        
        return true;
    }
    
    public bool IsMatch(TargetContext ctx)
    {
        // A skin group with no filter groups matches nothing, while a filter group with no filters
        // matches everything.
        if (FilterGroups.Count == 0)
            return false;

        foreach (var group in FilterGroups)
        {
            if (group.IsMatch(ctx))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Targets are checked in load order; the first whose material name matches exactly and whose
    /// variant check accepts the given texture names is returned.
    /// </summary>
    public bool TryGetMaterialTarget(string materialName, Dictionary<string, string?> textureNames, [NotNullWhen(true)] out MaterialTarget? targetOut)
    {
        targetOut = null;

        foreach (var target in MaterialTargets)
        {
            if (target.MaterialNameToMatch != materialName)
                continue;

            if (!target.IsMatchVariant(textureNames))
                continue;

            targetOut = target;
            return true;
        }
        
        return false;
    }
    
    public bool TryGetMeshTarget(string meshName, string materialName, [NotNullWhen(true)] out MeshTarget? targetOut)
    {
        targetOut = null;

        foreach (var target in MeshTargets)
        {
            if (target.MeshNameToMatch != meshName)
                continue;
            
            // A mesh target with no material variant names matches any material; otherwise the
            // material name must be one of them. For example, variants [A, B] match material B but
            // not C.
            if (target.MaterialVariantNames.Count == 0 || target.MaterialVariantNames.Contains(materialName))
            {
                targetOut = target;
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Built-in group for the base game's skins. It is already marked initialized and has a name
    /// and description for each listed language, plus the reserved vanilla guid.
    /// </summary>
    [JsonIgnore]
    public static readonly SkinGroup Vanilla = new()
    {
        Initialized = true,
        Name = LocalizedString.FromLanguageMap(new()
        {
            [Language.English]  = "Vanilla",
            [Language.French]   = "Vanilla",
            [Language.German]   = "Vanilla",
            [Language.Spanish]  = "Vanilla",
            [Language.Italian]  = "Vanilla",
            [Language.Japanese] = "バニラ",
            [Language.Korean]   = "바닐라",
            [Language.Russian]  = "Ванилла",
            [Language.Polish]   = "Vanilla",
            [Language.BrazilianPortuguese] = "Vanilla",
            [Language.ChineseSimplified]   = "原版",
            [Language.ChineseTraditional]  = "原版"
        }),
        Author      = "10 Chambers",
        Description = LocalizedString.FromLanguageMap(new()
        {
            [Language.English]  = "The default skins from the base game.",
            [Language.French]   = "Les skins par défaut du jeu de base.",
            [Language.German]   = "Die Standard-Skins des Basisspiels.",
            [Language.Spanish]  = "Las skins predeterminadas del juego base.",
            [Language.Italian]  = "Le skin predefinite del gioco base.",
            [Language.Japanese] = "ベースゲームのデフォルトスキン。",
            [Language.Korean]   = "기본 게임의 기본 스킨.",
            [Language.Russian]  = "Стандартные скины базовой игры.",
            [Language.Polish]   = "Domyślne skórki z podstawowej gry.",
            [Language.BrazilianPortuguese] = "As skins padrão do jogo base.",
            [Language.ChineseSimplified]   = "游戏的默认皮肤。",
            [Language.ChineseTraditional]  = "遊戲的預設皮膚。"
        }),
        Guid        = VanillaGroupGuid
    };
}

[JsonObject]
public class SkinGroupFilterGroup
{
    [JsonProperty("filters")]
    public List<SkinGroupFilter> Filters { get; init; } = new();
    
    /// <summary>
    /// Every filter must match; the loop stops at the first that fails.
    /// </summary>
    public bool IsMatch(TargetContext ctx)
    {
        foreach (var filter in Filters)
        {
            if (!filter.IsMatch(ctx))
                return false;
        }
        
        return true;
    }
}

[JsonObject]
public class SkinGroupFilter
{
    [JsonProperty("type")]
    public SkinGroupFilterType Type { get; init; }
    
    [JsonProperty("value")]
    public string Value { get; init; } = "";
    
    [JsonProperty("invert")]
    public bool Invert { get; init; }
    
    public bool IsMatch(TargetContext ctx)
    {
        var result = false;
        switch (Type)
        {
            case SkinGroupFilterType.OfflineGearPersistentID:
                // The value is parsed as an int and compared with the context's gear id. A value
                // that cannot be parsed logs a warning and counts as no match, which Invert then
                // turns into a match.
                if (int.TryParse(Value, out var wantedId))
                    result = ctx.OfflineGearId == wantedId;
                else
                    Logger.Warn($"[SkinGroupFilter] Invalid OfflineGearPersistentID value '{Value}'");
                break;
            case SkinGroupFilterType.RundownName:
                // Matches only when the value equals the current rundown name exactly.
                if (Value == ModData.RundownName)
                    result = true;
                break;
        }

        // Invert flips the result after evaluation, including the false result of an unhandled
        // type or an invalid id.
        return Invert ? !result : result;
    }
}
