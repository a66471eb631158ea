/*
 * Draws a texture scaled so the middle 92px of a 112px source spans the control's width, spilling
 * 10 scaled pixels past every side. In border-only mode a shared shader makes the interior pixels
 * transparent.
 */
using Godot;

namespace BeldeVex.UI;

public partial class V6SlotFrame : Control
{
    private Texture2D? _texture;
    /// <summary>
    /// Read only in _Ready, so it must be set before the node enters the tree.
    /// </summary>
    public bool BorderOnly { get; set; }

    // Border width within the 112px baked source.
    private const float BorderTexPx = 12f;

    private static ShaderMaterial? _borderMaterial;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Linear;
        SetAnchorsPreset(LayoutPreset.FullRect);
        if (BorderOnly)
        {
            Material = BorderMaterial();
        }
    }

    public void SetTexture(Texture2D? texture)
    {
        _texture = texture;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || Size.X < 1f || Size.Y < 1f)
        {
            return;
        }

        const float displayPx = 92f;
        // The scale comes from the width alone. For example, Size.X 46 gives scale 0.5, so dest is
        // at (-5,-5) and 56 square.
        float scale = Size.X / Mathf.Max(1f, displayPx);
        var dest = new Rect2(
            -10f * scale,
            -10f * scale,
            112f * scale,
            112f * scale);
        DrawTextureRect(_texture, dest, tile: false);
    }

    private static ShaderMaterial BorderMaterial()
    {
        // One static material is built once and shared by every border-only instance.
        if (_borderMaterial != null)
        {
            return _borderMaterial;
        }

        // 12/112 is about 0.107, which replaces the shader's default; pixels with UV inside that
        // inset on both axes get alpha 0.
        const float inset = BorderTexPx / 112f;
        var shader = new Shader
        {
            Code = """
                shader_type canvas_item;
                uniform float hole_inset = 0.107;
                void fragment() {
                    vec4 col = texture(TEXTURE, UV);
                    if (UV.x > hole_inset && UV.x < 1.0 - hole_inset
                        && UV.y > hole_inset && UV.y < 1.0 - hole_inset)
                        col.a = 0.0;
                    COLOR = col;
                }
                """,
        };
        _borderMaterial = new ShaderMaterial { Shader = shader };
        _borderMaterial.SetShaderParameter("hole_inset", inset);
        return _borderMaterial;
    }
}
