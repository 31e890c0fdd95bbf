/*
 * Builds a persistent screen-space overlay with a dark centre band that holds a large text label
 * and a thin progress bar, and exposes setters to show the band, change its text and move the bar.
 * Awake makes the first instance the static Instance, keeps it across scene loads, adds the canvas
 * and scaler, then calls CreateElements. The setters do nothing until the elements they touch
 * exist. The band starts hidden, so callers must call SetCenterDisplayActive(true) before any text
 * or progress is seen.
 */
using Skins.Utils;
using TMPro;
using Skins.Data;
using UnityEngine;
using UnityEngine.UI;

namespace Skins.UI;

[Skins.Interop.RegisterIl2Cpp]
public class DevUI : MonoBehaviour
{
    /// <summary>
    /// Layout size that the scaler maps onto the real screen; the text box is sized from it too.
    /// </summary>
    private static readonly Vector2 ReferenceResolution = new Vector2(2560, 1440);

    public static DevUI? Instance { get; private set; } = null;

    private Canvas _canvas = null!;
    private CanvasScaler _canvasScaler = null!;

    private GameObject _centerContainer = null!;
    private Image _centerContainerImage = null!;
    private TMP_Text _centerDisplayTxt = null!;
    private Image _progressBarFill = null!;
    private RectTransform _progressBarFillRt = null!;

    private void Awake()
    {
        // A second DevUI destroys its own GameObject, so the first instance stays the only one.
        if (Instance != null)
        {
            Logger.Warn("[DevUI] Instance already exists, destroying new instance.");
            Destroy(gameObject);
            return;
        }
        Instance = this;   // First or only instance

        DontDestroyOnLoad(gameObject);
        gameObject.name = $"{Plugin.GUID}.DevUI";
        
        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 1000 draws this canvas above overlay canvases that have a lower sorting order.
        _canvas.sortingOrder = 1000;
        
        _canvasScaler = gameObject.AddComponent<CanvasScaler>();
        _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        _canvasScaler.referenceResolution = ReferenceResolution;
        // Scale follows screen height only: at 1920x1080 the factor is 1080 / 1440 = 0.75,
        // whatever the width.
        _canvasScaler.m_MatchWidthOrHeight = 1; // 0 - width, 1 - height
        
        CreateElements();
    }

    public void SetCenterDisplayActive(bool active)
    {
        if (_centerContainer == null)
            return;
        
        _centerContainer.SetActive(active);
    }
    
    public void SetCenterDisplayText(string text)
    {
        if (_centerDisplayTxt == null)
            return;
        
        _centerDisplayTxt.text = text;
    }

    public void SetCenterDisplayProgress(float progress)
    {
        if (_progressBarFill == null)
            return;
        
        RectTransform rt = _progressBarFillRt;
        rt.anchorMin = Vector2.zero;
        // Progress stretches the fill's right anchor, so 0.25 makes the fill span the left quarter
        // of the bar; values outside 0..1 are clamped, and zeroed offsets keep the fill flush with
        // its anchors.
        rt.anchorMax = new Vector2(Mathf.Clamp01(progress), 1);
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    private void CreateElements()
    {
        _centerContainer = new GameObject("CenterTextDisplay Container");
        _centerContainer.transform.SetParent(this.gameObject.transform, false);
        RectTransform rt = _centerContainer.AddComponent<RectTransform>();
        // Anchors stretch the band across the full width and over the middle third of the screen
        // height.
        rt.anchorMin = new Vector2(0, 0.33f);
        rt.anchorMax = new Vector2(1, 0.66f);
        rt.anchoredPosition = Vector2.zero;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        _centerContainerImage = _centerContainer.AddComponent<Image>();
        _centerContainerImage.color = new Color(0, 0, 0, 0.95f);
        
        if (TMPUtils.CreateTMPUGUI($"{Plugin.GUID}.CenterTextDisplay", _centerContainer.transform,
                out TextMeshProUGUI tp))
        {
            tp.enableAutoSizing = true;
            tp.m_maxFontSize = 100;
            tp.m_minFontSize = 32;
            tp.color = UIManager.AccentColor;
            // The text box is 2560 by 480 reference units, a third of the reference height, and
            // auto sizing keeps the font between 32 and 100.
            tp.rectTransform.sizeDelta = new Vector2(ReferenceResolution.x, ReferenceResolution.y / 3);

            _centerDisplayTxt = tp;
        }

        var bgBar = new GameObject("ProgressBar Background");
        bgBar.transform.SetParent(_centerContainer.transform, false);
        var bgRt = bgBar.AddComponent<RectTransform>();
        bgRt.anchorMin = new Vector2(0f, 0f);
        // The bar is anchored to the band's bottom edge across its full width and is 8 units tall.
        bgRt.anchorMax = new Vector2(1f, 0f);
        bgRt.pivot     = new Vector2(0.5f, 0f);
        bgRt.anchoredPosition = Vector2.zero;
        bgRt.sizeDelta = new Vector2(0, 8f);

        var bgImg = bgBar.AddComponent<Image>();
        bgImg.color = new Color(1, 1, 1, 0.15f);

        var fill = new GameObject("ProgressBar Fill");
        fill.transform.SetParent(bgBar.transform, false);
        _progressBarFillRt = fill.AddComponent<RectTransform>();
        _progressBarFillRt.anchorMin = Vector2.zero;
        _progressBarFillRt.anchorMax = Vector2.one;
        _progressBarFillRt.offsetMin = Vector2.zero;
        _progressBarFillRt.offsetMax = Vector2.zero;

        _progressBarFill = fill.AddComponent<Image>();
        _progressBarFill.color = UIManager.AccentColor;
        _progressBarFill.type = Image.Type.Filled;
        _progressBarFill.fillMethod = Image.FillMethod.Horizontal;
        _progressBarFill.fillAmount = 0f;
        
        // The band stays hidden until SetCenterDisplayActive(true) is called.
        _centerContainer.SetActive(false);
    }
}
