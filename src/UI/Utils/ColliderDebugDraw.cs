/*
 * Draws the attached BoxCollider2D's outline as green GL lines on each render pass. Start caches
 * the collider and creates a material from the built-in Hidden/Internal-Colored shader.
 * OnRenderObject maps the box's local corners to world space, and OnDestroy frees the material.
 */
using UnityEngine;
using Skins.Interop;

namespace Skins.UI.Utils;

[RegisterIl2Cpp]
public class ColliderDebugDraw : MonoBehaviour
{
    private BoxCollider2D _col;
    private Material _mat;

    private void Start()
    {
        _col = GetComponent<BoxCollider2D>();
        _mat = new Material(Shader.Find("Hidden/Internal-Colored"));
    }

    private void OnDestroy()
    {
        if (_mat != null) Destroy(_mat);
    }

    private void OnRenderObject()
    {
        // With no BoxCollider2D on the object, nothing is drawn.
        if (_col == null) return;

        var offset = new Vector3(_col.offset.x, _col.offset.y, 0);
        // For example, a size of (2, 1) gives corners at ±1 on x and ±0.5 on y around the offset.
        var halfSize = _col.size * 0.5f;

        var topLeft = transform.TransformPoint(offset + new Vector3(-halfSize.x, halfSize.y, 0));
        var topRight = transform.TransformPoint(offset + new Vector3(halfSize.x, halfSize.y, 0));
        var bottomRight = transform.TransformPoint(offset + new Vector3(halfSize.x, -halfSize.y, 0));
        var bottomLeft = transform.TransformPoint(offset + new Vector3(-halfSize.x, -halfSize.y, 0));

        _mat.SetPass(0);
        // GL.LINES joins vertices in pairs, so each corner is sent twice to close the four edges.
        GL.Begin(GL.LINES);
        GL.Color(Color.green);
        GL.Vertex(topLeft);
        GL.Vertex(topRight);

        GL.Vertex(topRight);
        GL.Vertex(bottomRight);

        GL.Vertex(bottomRight);
        GL.Vertex(bottomLeft);

        GL.Vertex(bottomLeft);
        GL.Vertex(topLeft);
        GL.End();
    }
}
