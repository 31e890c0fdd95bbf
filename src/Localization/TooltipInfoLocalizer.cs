/*
 * Keeps a menu item's tooltip header and text translated. Setup stores the two keys, applies them
 * at once and registers with Loc so that later language changes reapply them; OnDestroy
 * unregisters only if Setup has run.
 */
using CellMenu;
using Localization;
using Skins.Interop;
using UnityEngine;

namespace Skins.Localization;

[RegisterIl2Cpp]
public class TooltipInfoLocalizer : MonoBehaviour, ILocUpdater
{
    private bool _isSetup;
    
    private CM_Item? _item;
    
    private string? _titleKey;
    private string? _descriptionKey;
    
    private void Awake()
    {
        _item = GetComponent<CM_Item>();
        // Without the item the component removes itself, and UpdateText then does nothing.
        if (_item == null)
        {
            Logger.Warn("TooltipInfoLocalizer: CM_Item component not found on GameObject.");
            Destroy(this);
        }
    }
    
    private void OnDestroy()
    {
        if (_isSetup)
            Loc.UnregisterUpdater(this);
    }

    public bool Setup(string? titleKey, string? descriptionKey)
    {
        _titleKey = titleKey;
        _descriptionKey = descriptionKey;
        UpdateText();
        Loc.RegisterUpdater(this);
        _isSetup = true;
        
        return true;
    }

    public void UpdateText()
    {
        if (_item == null)
            return;
        
        var header = _titleKey != null ? Loc.T(_titleKey) : "";
        var text   = _descriptionKey != null ? Loc.T(_descriptionKey) : "";
        
        // The tooltip info is read, changed and assigned back as a whole; a null key gives an
        // empty string.
        var info = _item.TooltipInfo;
        info.TooltipHeader = header;
        info.TooltipText = text;
        _item.TooltipInfo = info;
    }
}
