/*
 * Menu-item styling helpers. SetItemColor keeps the item's own out and hover alphas but replaces
 * the RGB of its stored sprite and text colors, then calls OnHoverOut. FixLobbyScrollItem resizes
 * the lobby item's content panel and stretches its background. It then re-anchors the four border
 * lines by thickness and re-runs child sprite resizers, and it sets the collider to the new panel
 * size.
 */
using CellMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace Skins.Utils
{
    public static class GuiUtils
    {
        public static void SetItemColor(CM_Item item, Color spriteColor, Color textColorAll)
        {
            // RGB comes from the argument and alpha from the item: spriteColor (1,0,0,1) with
            // m_spriteAlphaOut 0.5 gives (1,0,0,0.5).
            var spriteColorOut = new Color(spriteColor.r, spriteColor.g, spriteColor.b, item.m_spriteAlphaOut);
            var spriteColorOver = new Color(spriteColor.r, spriteColor.g, spriteColor.b, item.m_spriteAlphaOver);
            var textColorOut = new Color(textColorAll.r, textColorAll.g, textColorAll.b, item.m_textAlphaOut);
            var textColorOver = new Color(textColorAll.r, textColorAll.g, textColorAll.b, item.m_textAlphaOver);

            // The Org value keeps the argument's own alpha, unlike the out and hover values.
            item.m_spriteColorOrg = spriteColor;
            item.m_spriteColorOut = spriteColorOut;
            item.m_spriteColorOver = spriteColorOver;

            if (item.m_texts != null)
            {
                // The loop is bounded by m_texts.Count, so each text color array must hold at
                // least that many entries.
                for (int index = 0; index < item.m_texts.Count; ++index)
                {
                    item.m_textColorOrg[index] = textColorAll;
                    item.m_textColorOut[index] = textColorOut;
                    item.m_textColorOver[index] = textColorOver;
                }
            }

            // This is called only after all stored colors are replaced, so it sees the new values.
            item.OnHoverOut();
        }

        public static void FixLobbyScrollItem(CM_LobbyScrollItem item, float? newX = null, float? newY = null, float leftLineThickness = 12f, float lineThickness = 4f)
        {
            RectTransform rtThis = item.transform.TryCast<RectTransform>();
            RectTransform rtLineT = item.transform.FindChildRecursive("StretchLineT", true).GetComponent<RectTransform>();
            RectTransform rtLineB = item.transform.FindChildRecursive("StretchLineB", true).GetComponent<RectTransform>();
            RectTransform rtLineL = item.transform.FindChildRecursive("StretchLineL", true).GetComponent<RectTransform>();
            RectTransform rtLineR = item.transform.FindChildRecursive("StretchLineR", true).GetComponent<RectTransform>();

            // The top line's parent is taken as the content panel that holds the background.
            RectTransform rtContentControl = rtLineT.parent.GetComponent<RectTransform>();
            RectTransform rtBackground = rtContentControl.FindChildRecursive("Background", true).GetComponent<RectTransform>();
            // A null argument keeps the current size: newX 300 with newY null on (200,50) gives
            // (300,50). The assigned value is reused for the collider.
            Vector2 cccSize = rtContentControl.sizeDelta = new(newX ?? rtContentControl.sizeDelta.x, newY ?? rtContentControl.sizeDelta.y);

            rtBackground.anchorMin = Vector2.zero;
            rtBackground.anchorMax = Vector2.one;
            rtBackground.offsetMin = Vector2.zero;
            rtBackground.offsetMax = Vector2.zero;

            // The top line spans the full width, inside the top edge, from 4 units below it
            // (lineThickness 4) up to the edge.
            rtLineT.anchorMin = new Vector2(0, 1);
            rtLineT.anchorMax = new (1, 1);
            rtLineT.offsetMin = new (0, -lineThickness);
            rtLineT.offsetMax = new (0, 0);

            // The bottom line uses the same offsets from the bottom edge, so it spans y -4 to 0
            // and sits just outside the panel.
            rtLineB.anchorMin = new (0, 0);
            rtLineB.anchorMax = new (1, 0);
            rtLineB.offsetMin = new (0, -lineThickness);
            rtLineB.offsetMax = new (0, 0);

            // The left line runs from the left edge 12 units inward (leftLineThickness), while the
            // right line runs from the right edge 4 units outward.
            rtLineL.anchorMin = new (0, 0);
            rtLineL.anchorMax = new (0, 1);
            rtLineL.offsetMin = new (0, 0);
            rtLineL.offsetMax = new (leftLineThickness, 0);

            rtLineR.anchorMin = new (1, 0);
            rtLineR.anchorMax = new (1, 1);
            rtLineR.offsetMin = new (0, 0);
            rtLineR.offsetMax = new (lineThickness, 0);

            var spriteResizers = item.GetComponentsInChildren<UI_SpriteResizer>();
            foreach (var i_spriteResizer in spriteResizers)
            {
                // The Unity bool check skips destroyed resizers, which run after the geometry
                // above has changed.
                if (i_spriteResizer)
                    i_spriteResizer.Resize();
            }

            item.m_collider.size = cccSize;
        }
    }
}
