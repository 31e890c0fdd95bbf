using System.Diagnostics.CodeAnalysis;
using TMPro;
using UnityEngine;

namespace Skins.Utils;

public class TMPUtils
{
    /// <summary>
    /// Clones the FPS text of the watermark layer so the new label inherits the game's font,
    /// material and style. Returns false, with tp null, when the parent or that prefab is missing.
    /// </summary>
    public static bool CreateTMP(string name, Transform parent, [NotNullWhen(true)] out TextMeshPro? tp)
    {
        TextMeshPro? tprefab = GuiManager.WatermarkLayer?.m_watermark?.m_fpsText;
        
        if (parent == null || tprefab == null)
        {
            tp = null;
            return false;
        }

        // Passing false keeps the prefab's local position, rotation and scale relative to the new
        // parent, which the lines below then overwrite.
        tp = UnityEngine.Object.Instantiate(tprefab, parent, false);
        tp.name = name;

        // Make it beginning-centered for text alignment to look right
        tp.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        tp.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        // A pivot of (1, 0) puts the bottom-right corner at the anchored point, so the text
        // extends up and to the left of the parent's centre.
        tp.rectTransform.pivot = new Vector2(1f, 0);

        // Make the rotation neutralized
        tp.rectTransform.anchoredPosition3D = new Vector3(0, 2f, 0);
        tp.rectTransform.localRotation = Quaternion.Euler(0,0,0);

        // Set overflow staff to false
        tp.enableAutoSizing = false;
        tp.overflowMode = TextOverflowModes.Overflow;

        // Make it left aligned
        tp.alignment = TextAlignmentOptions.Left;
        tp.fontSize = 16;
        
        return true;
    }

    /// <summary>
    /// Unlike CreateTMP this never fails. It builds an empty UGUI text object and only borrows the
    /// font when the watermark prefab exists, so it always returns true.
    /// </summary>
    public static bool CreateTMPUGUI(string name, Transform parent, [NotNullWhen(true)] out TextMeshProUGUI? tp)
    {
        TextMeshPro? tprefab = GuiManager.WatermarkLayer?.m_watermark?.m_fpsText;
        
        GameObject textGameObject = new GameObject();
        textGameObject.transform.SetParent(parent, false);

        tp = textGameObject.AddComponent<TextMeshProUGUI>();
        tp.name = name;

        // Make it beginning-centered for text alignment to look right
        tp.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        tp.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        tp.rectTransform.pivot = new Vector2(0.5f, 0.5f);

        // Make the rotation neutralized
        tp.rectTransform.anchoredPosition3D = new Vector3(0, 0, 0);
        tp.rectTransform.localRotation = Quaternion.Euler(0,0,0);

        // Set overflow staff to false
        tp.enableAutoSizing = false;
        tp.overflowMode = TextOverflowModes.Overflow;

        // Make it center aligned
        tp.alignment = TextAlignmentOptions.Center;
        tp.fontSize = 16;

        // Set font to match previous UI.
        if (tprefab != null)
        {
            // The shared material has to go with the font, since a font asset drawn with another
            // font's atlas material renders wrong.
            tp.font = tprefab.font;
            tp.fontSharedMaterial = tprefab.fontSharedMaterial;
        }
        
        return true;
    }
}
