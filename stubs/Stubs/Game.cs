// Stand-in for the game's own assemblies (CellMenu, Gear, Player, GameData, LevelGeneration, Localization, ItemSync,
// Globals, SNetwork, the types outside any namespace) and the FluffyUnderware DevTools extensions it ships.
// Game methods the plug-in patches are real methods here, never inlined, so a Harmony patch lands on them.
using System.Runtime.CompilerServices;
using CellMenu;
using GameData;
using Gear;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using TMPro;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace Globals
{
    public static class Global
    {
        /// <summary>Raised by the game once all its managers exist.</summary>
        public static Il2CppSystem.Action OnAllManagersSetup;
    }
}

namespace GameData
{
    public static class GameDataInit
    {
        public static bool Initialized { get; private set; }
        /// <summary>The game's data blocks are in place once this has run.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize() => Initialized = true;
    }

    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new();
        public string name;
        public bool internalEnabled;
        public uint persistentID;

        public static bool HasBlock(uint id) => Blocks.ContainsKey(id);
        public static T GetBlock(uint id) => Blocks.GetValueOrDefault(id);
        public static void AddBlock(T block) => Blocks[block.persistentID] = block;
    }

    public class TextDataBlock : GameDataBlockBase<TextDataBlock>
    {
        /// <summary>The block's text in each language.</summary>
        public readonly Dictionary<Language, string> Translations = new();
    }

    public class PlayerOfflineGearDataBlock : GameDataBlockBase<PlayerOfflineGearDataBlock> { }

    public class WeaponShellCasingDataBlock : GameDataBlockBase<WeaponShellCasingDataBlock>
    {
        public ShellTypes ShellCasingType;
    }
}

namespace Localization
{
    public enum Language { English, French, Italian, German, Spanish, Russian, BrazilianPortuguese, Polish, Japanese, Korean, ChineseTraditional, ChineseSimplified }

    public interface ILocalizedTextSetter
    {
        void SetText(string text);
    }

    public class TextLocalizationService
    {
        public Language CurrentLanguage { get; set; } = Language.English;
    }

    public static class Text
    {
        private static readonly Dictionary<ILocalizedTextSetter, uint> Setters = new();
        public static TextLocalizationService TextLocalizationService { get; set; }

        /// <summary>The text of a block in the current language, else in English.</summary>
        public static string Get(uint id)
        {
            var block = TextDataBlock.GetBlock(id);
            if (block == null) return $"UNKNOWN ID: {id}";
            var language = TextLocalizationService?.CurrentLanguage ?? Language.English;
            return block.Translations.GetValueOrDefault(language) ?? block.Translations.GetValueOrDefault(Language.English) ?? "";
        }

        public static void SetTextSetter(ILocalizedTextSetter setter, uint id)
        {
            Setters[setter] = id;
            setter.SetText(Get(id));
        }

        /// <summary>Shows every localized text again, in the current language.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAllTexts()
        {
            foreach (var (setter, id) in Setters) setter.SetText(Get(id));
            foreach (var localizer in TMP_Localizer.All.ToList()) localizer.UpdateText();
        }
    }

    /// <summary>Shows a text block in the TMP_Text beside it.</summary>
    public class TMP_Localizer : MonoBehaviour
    {
        internal static readonly List<TMP_Localizer> All = new();
        public uint m_blockId;

        private void Awake() => All.Add(this);
        private void Start() => UpdateText();
        private void OnDestroy() => All.Remove(this);

        public void UpdateText()
        {
            if (GetComponent<TMP_Text>() is { } text) text.text = Text.Get(m_blockId);
        }
    }
}

namespace ItemSync
{
    public class ShellCasingData
    {
        public ShellTypes ShellCasingType;
    }
}

namespace SNetwork
{
    public class SNet_Player
    {
        public bool IsLocal;
    }
}

namespace Gear
{
    public enum eGearComponent { BaseItem, Receiver, Stock, Magazine, Sight, WeaponShellCasing }

    public class GearIDRange
    {
        private readonly Dictionary<eGearComponent, uint> _comps = new();
        public string PlayfabItemInstanceId;
        public uint GetCompID(eGearComponent comp) => _comps.GetValueOrDefault(comp);
        public void SetCompID(eGearComponent comp, uint id) => _comps[comp] = id;
    }

    public class GearPartHolder : MonoBehaviour
    {
        public GearIDRange GearIDRange;
        public bool AllPartsSpawned { get; private set; }

        /// <summary>Called once every part of the gear is spawned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned() => AllPartsSpawned = true;
    }

    public class BulletWeapon : Weapon
    {
        public GameObjectPool m_magDropPool;

        /// <summary>Throws out one casing, taken from the shell manager's pool for the casing type.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectCasing()
        {
            var pool = WeaponShellManager.Current?.m_shellPools[(int)ShellCasingData.ShellCasingType];
            var shell = pool?.AquireObject();
            if (shell == null) return;
            shell.transform.position = transform.position;
            shell.SetActive(true);
        }
    }

    public class Shotgun : BulletWeapon { }
}

namespace Player
{
    public enum InventorySlot { None, GearStandard, GearSpecial, GearMelee, GearClass, HackingTool, ConsumableHeavy, Consumable, ResourcePack, InLevelCarry }

    public class PlayerAgent
    {
        public bool IsLocallyOwned;
    }

    public class BackpackItem
    {
        public ItemEquippable Instance;
        public GearIDRange GearIDRange;
    }

    public class PlayerBackpack
    {
        public readonly Dictionary<InventorySlot, BackpackItem> Slots = new();
        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item) => Slots.TryGetValue(slot, out item);
    }

    public static class PlayerBackpackManager
    {
        public static PlayerBackpack LocalBackpack { get; set; } = new();
    }
}

namespace LevelGeneration
{
    public static class Builder
    {
        public static int FactoriesDone { get; private set; }
        /// <summary>Called when the level's factory has built the level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnFactoryDone() => FactoriesDone++;
    }
}

namespace FluffyUnderware.DevTools.Extensions
{
    public static class DevToolsExtensions
    {
        /// <summary>"#RRGGBBAA".</summary>
        public static string ToHtml(this Color c)
        {
            Color32 c32 = c;
            return $"#{c32.r:X2}{c32.g:X2}{c32.b:X2}{c32.a:X2}";
        }

        public static void Destroy(this Component c) => UnityEngine.Object.Destroy(c);
    }
}

namespace CellMenu
{
    public interface iScrollWindowContent { }
    public enum eSettingsSubMenuId { Invalid = -1, Gameplay, Video, Audio, Controls }
    public enum TooltipPositionType { Static, FollowMouse }

    public class iTooltipInfo
    {
        public TooltipPositionType PositionType;
        public string TooltipHeader = "";
        public string TooltipText = "";
        public bool UseTooptip;
    }

    public class RectTransformComp : MonoBehaviour
    {
        public RectTransform RectTrans => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
        public void SetScaleFactor(float scale) => transform.localScale = new Vector3(scale, scale, scale);
    }

    public class CM_Item : RectTransformComp, iScrollWindowContent
    {
        public int ID;
        public Action<int> OnBtnPressCallback;
        public Action<int, bool> OnBtnHoverChanged;
        public UnityEngine.Events.UnityEvent<int> m_onBtnPress;
        public iTooltipInfo TooltipInfo;
        public BoxCollider2D m_collider;
        public Il2Cpp.List<TMP_Text> m_texts;
        public Color[] m_textColorOrg = new Color[4], m_textColorOut = new Color[4], m_textColorOver = new Color[4];
        public Color m_spriteColorOrg, m_spriteColorOut, m_spriteColorOver;
        public float m_spriteAlphaOut = 0.5f, m_spriteAlphaOver = 1f, m_textAlphaOut = 0.7f, m_textAlphaOver = 1f;
        public bool m_forcePopupLayer;

        /// <summary>Collects the item's texts and shows it in its resting colours.</summary>
        public void Setup()
        {
            if (m_texts == null)
            {
                m_texts = new();
                foreach (var t in GetComponentsInChildren<TMP_Text>(true)) m_texts.Add(t);
            }
            OnHoverOut();
        }

        public void SetText(string text)
        {
            if (GetComponentInChildren<TMP_Text>(true) is { } t) t.text = text;
        }

        public void ForcePopupLayer(bool force) => m_forcePopupLayer = force;

        /// <summary>Shows the colours of the item when the pointer is not over it.</summary>
        public void OnHoverOut()
        {
            for (var i = 0; m_texts != null && i < m_texts.Count; i++) m_texts[i].color = m_textColorOut[i];
            if (GetComponent<SpriteRenderer>() is { } sr) sr.color = m_spriteColorOut;
        }
    }

    public class CM_LobbyScrollItem : CM_Item
    {
        public TextMeshPro m_nameText, m_subTitleText, m_descText;
        public SpriteRenderer m_icon;
        public bool IsSelected { get; set; }

        public void SetOnBtnPressCallback(Action<int> callback) => OnBtnPressCallback = callback;

        /// <summary>Places the card in a lobby popup list.</summary>
        public void SetupFromLobby(Transform parent, CM_PlayerLobbyBar lobbyBar)
        {
            transform.SetParent(parent, false);
            Setup();
        }
    }

    public class CM_SettingsItem : CM_Item
    {
        public Transform TextMeshRoot;
        public Transform m_inputAlign;
        public GameObject m_toggleInputPrefab, m_enumDropdownInputPrefab;
        public SpriteRenderer m_background;
    }

    public class CM_SettingsToggleButton : CM_Item { }

    public class CM_SettingsEnumDropdownButton : MonoBehaviour
    {
        public GameObject m_popupItemPrefab;
        public Transform m_popupWindowAlign;
        public CM_ScrollWindow m_popupWindow;
    }

    public class CM_ScrollWindowInfoBox : MonoBehaviour
    {
        public string Title, SubTitle, Description;
        public Sprite Sprite;
        public void SetInfoBox(string title, string subTitle, string description, Sprite sprite)
        {
            Title = title;
            SubTitle = subTitle;
            Description = description;
            Sprite = sprite;
        }
    }

    public class CM_ScrollWindow : RectTransformComp
    {
        public Il2Cpp.List<TMP_Text> m_headers = new();
        public Transform m_contentHolder;
        public CM_ScrollWindowInfoBox InfoBox;
        public Transform PageRoot { get; private set; }
        public Il2Cpp.List<iScrollWindowContent> ContentItems { get; private set; } = new();
        /// <summary>The window's tabs in order: text, key and what a click on it calls.</summary>
        public readonly List<(string Text, int Key, Action<int> OnClick)> Tabs = new();
        public int SelectedHeaderKey { get; private set; } = -1;

        public void Setup(Transform pageRoot) => PageRoot = pageRoot;
        public void SetSize(Vector2 size) => RectTrans.sizeDelta = size;
        public bool IsVisible { get; private set; } = true;
        /// <summary>Marks the window shown or hidden; the page's ShowSettingsWindow switches windows on and off.</summary>
        public void SetVisible(bool visible) => IsVisible = visible;
        public void ResetHeaders() { Tabs.Clear(); SelectedHeaderKey = -1; }
        public void AddHeader(string text, int key, Action<int> onClick) => Tabs.Add((text, key, onClick));
        public void SelectHeader(int key) => SelectedHeaderKey = key;

        /// <summary>Lists the items top to bottom under the content holder, spacing apart.</summary>
        public void SetContentItems(Il2Cpp.List<iScrollWindowContent> items, float spacing)
        {
            ContentItems = items;
            var y = 0f;
            foreach (var item in items)
            {
                if (item is not Component c) continue;
                c.transform.SetParent(m_contentHolder ?? transform, false);
                if (c.transform is RectTransform rt)
                {
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -y);
                    y += rt.sizeDelta.y + spacing;
                }
            }
        }
    }

    public class GuiLayer
    {
        /// <summary>Adds a copy of the prefab under the parent at the anchored position.</summary>
        public RectTransformComp AddRectComp(GameObject prefab, GuiAnchor anchor, Vector2 position, Transform parent)
        {
            var comp = UnityEngine.Object.Instantiate(prefab, parent).GetComponent<RectTransformComp>();
            if (comp != null) comp.RectTrans.anchoredPosition = position;
            return comp;
        }
    }

    public class CM_PageBase : MonoBehaviour
    {
        public GuiLayer m_guiLayer = new();
        public Transform m_movingContentHolder;
    }

    public class CM_PageSettings : CM_PageBase
    {
        public GameObject m_settingsItemPrefab, m_subMenuButtonPrefab, m_scrollwindowPrefab;
        public CM_ScrollWindow m_popupWindow;
        public Il2Cpp.List<CM_ScrollWindow> m_allSettingsWindows = new();
        public float m_subMenuItemOffset;
        public eSettingsSubMenuId m_currentSubMenuId;
        public static bool AudioTestLoop { get; private set; }
        public CM_ScrollWindow CurrentWindow { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup() => m_currentSubMenuId = eSettingsSubMenuId.Gameplay;

        public static void ToggleAudioTestLoop(bool on) => AudioTestLoop = on;
        public void ResetAllInputFields() { }
        public void ResetAllValueHolders() { }

        /// <summary>Shows the window and hides the page's other settings windows.</summary>
        public void ShowSettingsWindow(CM_ScrollWindow window)
        {
            foreach (var w in m_allSettingsWindows)
            {
                w.gameObject.SetActive(w == window);
                w.SetVisible(w == window);
            }
            CurrentWindow = window;
        }
    }

    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public TextMeshPro m_weaponsHeaderText;
        public CM_LobbyScrollItem m_clothesButton;
        public CM_LobbyScrollItem m_clothesCardPrefab;
        public SNetwork.SNet_Player m_player;
        public CM_ScrollWindow m_popupScrollWindow;
        public Transform m_popupHolder, m_popupItemHolder;
        public bool m_popupVisible;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupFromPage(CM_PageLoadout page) => transform.SetParent(page.transform, false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareForIntro() => m_popupVisible = false;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPlayerModel() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowWeaponSelectionPopup() => ShowPopup();

        public void ShowPopup()
        {
            m_popupVisible = true;
            m_popupHolder?.gameObject.SetActive(true);
            m_popupScrollWindow?.SetVisible(true);
        }
    }

    public class CM_PageLoadout : CM_PageBase
    {
        public static CM_PageLoadout Current { get; set; }
        public CM_PlayerLobbyBar[] m_playerLobbyBars = Array.Empty<CM_PlayerLobbyBar>();
        public Transform m_popupAlign;
    }
}

public static class TransformExtensions
{
    /// <summary>The first descendant with the name, depth first.</summary>
    public static Transform FindChildRecursive(this Transform t, string name, bool includeInactive)
    {
        foreach (Transform child in t)
        {
            if (!includeInactive && !child.gameObject.activeSelf) continue;
            if (child.name == name) return child;
            if (child.FindChildRecursive(name, includeInactive) is { } found) return found;
        }
        return null;
    }
}

public enum GuiAnchor { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }

public enum ShellTypes { ShellType_9mm, ShellType_45_ACP, ShellType_338, ShellType_12_Gauge }

public class Item : MonoBehaviour
{
    public bool SpawnComplete { get; protected set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnGearSpawnComplete() => SpawnComplete = true;
}

public class ItemEquippable : Item
{
    public GearIDRange GearIDRange;
    public ItemSync.ShellCasingData ShellCasingData;
    public Player.PlayerAgent Owner;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnGearSpawnComplete() => SpawnComplete = true;
}

public class Weapon : ItemEquippable { }
public class ItemInLevel : Item { }
public class ArtifactPickup_Core : MonoBehaviour { }
public class CarryItemPickup_Core : MonoBehaviour { }
public class ConsumablePickup_Core : MonoBehaviour { }

public class GS_StopElevatorRide
{
    public bool Entered { get; private set; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Enter() => Entered = true;
}

public class UI_SpriteResizer : MonoBehaviour
{
    /// <summary>Fits the sprite to the size of its rect.</summary>
    public void Resize()
    {
        if (GetComponent<SpriteRenderer>() is { } sr && transform is RectTransform rt) sr.size = rt.sizeDelta;
    }
}

public class DisableAfterDelay : MonoBehaviour
{
    public float delay;
    private float _enabledAt;
    private void OnEnable() => _enabledAt = Time.time;
    private void Update()
    {
        if (Time.time - _enabledAt >= delay) gameObject.SetActive(false);
    }
}

public enum GameObjectPoolType { Regular }

public class GameObjectPool : Il2CppSystem.Object
{
    public GameObject m_originalObject, m_root;
    public string m_rootName;
    public Il2Cpp.List<GameObject> m_freeInstances = new(), m_usedInstances = new();

    /// <summary>Fills the pool with inactive copies of the original under a new root object.</summary>
    public void Setup(GameObject original, int count, GameObjectPoolType type, string rootName)
    {
        m_originalObject = original;
        m_rootName = rootName;
        m_root = new GameObject(rootName);
        for (var i = 0; i < count; i++)
        {
            var go = UnityEngine.Object.Instantiate(original, m_root.transform);
            go.SetActive(false);
            m_freeInstances.Add(go);
        }
    }

    public GameObject GetRootObject() => m_root;
    public GameObject[] GetAllObjects() => m_freeInstances.Concat(m_usedInstances).ToArray();

    /// <summary>Hands out a free object, or the one used longest ago when none is free.</summary>
    public GameObject AquireObject()
    {
        GameObject go;
        if (m_freeInstances.Count > 0) { go = m_freeInstances[0]; m_freeInstances.Remove(go); }
        else if (m_usedInstances.Count > 0) { go = m_usedInstances[0]; m_usedInstances.Remove(go); }
        else return null;
        m_usedInstances.Add(go);
        return go;
    }
}

public class WeaponShellManager : MonoBehaviour
{
    public static WeaponShellManager Current { get; private set; }
    public GameObject m_shell_9mm_prefab, m_shell_45_ACP_prefab, m_shell_338_prefab, m_shell_12_Gauge_prefab, m_root;
    public Il2CppReferenceArray<GameObjectPool> m_shellPools = new(0);

    private void Awake() => Current = this;

    /// <summary>Makes one pool of casings for each shell type, indexed by the type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPools()
    {
        var prefabs = new[] { m_shell_9mm_prefab, m_shell_45_ACP_prefab, m_shell_338_prefab, m_shell_12_Gauge_prefab };
        var pools = new GameObjectPool[prefabs.Length];
        for (var i = 0; i < prefabs.Length; i++)
        {
            pools[i] = new GameObjectPool();
            pools[i].Setup(prefabs[i], 10, GameObjectPoolType.Regular, $"ShellPool_{(ShellTypes)i}");
            pools[i].GetRootObject().transform.SetParent(m_root.transform);
        }
        m_shellPools = pools;
    }
}

public class CoroutineManager : MonoBehaviour
{
    private static CoroutineManager _instance;
    private static CoroutineManager Instance => _instance ? _instance : _instance = new GameObject(nameof(CoroutineManager)).AddComponent<CoroutineManager>();

    public static new Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => ((MonoBehaviour)Instance).StartCoroutine(routine);
    public static new void StopCoroutine(Coroutine routine) => ((MonoBehaviour)Instance).StopCoroutine(routine);

    /// <summary>Shows the object after the delay, then calls onDone.</summary>
    public static void BlinkIn(Component target, float delay, Action onDone)
    {
        IEnumerator<object> Blink()
        {
            yield return new WaitForSeconds(delay);
            if (target) target.gameObject.SetActive(true);
            onDone?.Invoke();
        }
        StartCoroutine(new Il2CppSystem.Collections.IEnumerator(Blink()));
    }
}

public class WatermarkLayer { public Watermark m_watermark; }
public class Watermark { public TextMeshPro m_fpsText; }
public static class GuiManager
{
    public static WatermarkLayer WatermarkLayer { get; set; }
}
