/*
 * Wraps one TextMeshPro so callers can show, hide or change its text; TMP exposes the wrapped
 * component.
 */
using TMPro;

namespace Skins.UI;

public sealed class TextHandle
{
    private readonly TextMeshPro _tmp;
    internal TextHandle(TextMeshPro tmp) => _tmp = tmp;

    public TMP_Text TMP => _tmp;
    /// <summary>
    /// The Unity bool check skips a missing or destroyed object instead of touching it.
    /// </summary>
    public void SetVisible(bool visible) { if (_tmp) _tmp.gameObject.SetActive(visible); }
    public void SetText(string text) { _tmp?.SetText(text); }
}
