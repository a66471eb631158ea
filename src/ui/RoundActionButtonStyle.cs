/*
 * Styles round action buttons: three background images from RoundActionButtonTextures become
 * stretched style boxes for the button states, and the icon is drawn by a child TextureRect rather
 * than the button's own Icon property. SetIcon creates that child on first use, and LayoutIcon
 * centers it at IconScale of the button's smaller side, again on every resize. One shared shader
 * material clips every icon to the circle inscribed in its rect.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Round-кнопки панельки (72pt, исходные пиксели, без тона).</summary>
public static class RoundActionButtonStyle
{
    public const float ButtonSize = 72f;
    /// <summary>Доля размера кнопки под иконку по центру.</summary>
    public const float IconScale = 0.62f;

    private const string IconNodeName = "ActionIcon";

    private static ShaderMaterial? _iconMask;

    /// <summary>
    /// One material instance is created and shared by all icon rects.
    /// </summary>
    public static ShaderMaterial IconMask => _iconMask ??= CreateIconMask();

    public static void ApplyToButton(Button button)
    {
        button.Flat = false;
        button.ToggleMode = true;
        // Один слой: вся иконка — дочерним TextureRect, чтобы одна маска резала всё.
        button.Text = "";
        button.ClipText = true;
        button.Icon = null;

        // Hover_pressed reuses the hover image, and disabled and focus reuse the normal one, so
        // only three textures are needed.
        button.AddThemeStyleboxOverride("normal", CreateStyle(RoundActionButtonTextures.Normal));
        button.AddThemeStyleboxOverride("hover", CreateStyle(RoundActionButtonTextures.Hover));
        button.AddThemeStyleboxOverride("pressed", CreateStyle(RoundActionButtonTextures.Pressed));
        button.AddThemeStyleboxOverride("hover_pressed", CreateStyle(RoundActionButtonTextures.Hover));
        button.AddThemeStyleboxOverride("disabled", CreateStyle(RoundActionButtonTextures.Normal));
        button.AddThemeStyleboxOverride("focus", CreateStyle(RoundActionButtonTextures.Normal));
        // Does nothing until SetIcon has added the icon child.
        LayoutIcon(button);
    }

    public static void SetIcon(Button button, Texture2D? icon)
    {
        button.Text = "";
        var rect = EnsureIconRect(button);
        rect.Texture = icon;
        // A null icon hides the rect instead of drawing an empty texture.
        rect.Visible = icon is not null;
        LayoutIcon(button);
    }

    private static ShaderMaterial CreateIconMask()
    {
        // P is the UV offset from the center; dot(p, p) > 0.25 means a distance above 0.5, so
        // pixels outside the inscribed circle are discarded, e.g. corner UV (0,0) gives 0.5 and is
        // cut.
        var shader = new Shader
        {
            Code = """
                shader_type canvas_item;
                void fragment() {
                	vec2 p = UV - vec2(0.5);
                	if (dot(p, p) > 0.25)
                		discard;
                	COLOR = texture(TEXTURE, UV);
                }

                """,
        };
        return new ShaderMaterial { Shader = shader };
    }

    private static StyleBoxTexture CreateStyle(Texture2D texture)
    {
        return new StyleBoxTexture
        {
            Texture = texture,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };
    }

    private static TextureRect EnsureIconRect(Button button)
    {
        // An existing child is reused, so the Resized handler below is attached only once per
        // button.
        var icon = button.GetNodeOrNull<TextureRect>(IconNodeName);
        if (icon is not null)
        {
            return icon;
        }

        icon = new TextureRect
        {
            Name = IconNodeName,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = IconMask,
            ZIndex = 1,
        };
        // The child is added as a normal, non-internal child, so the name lookups in this class
        // find it.
        button.AddChild(icon, false, Node.InternalMode.Disabled);
        button.Resized += () => LayoutIcon(button);
        return icon;
    }

    private static void LayoutIcon(Button button)
    {
        // The Resized lambda captures the button, so this check skips buttons that are no longer
        // valid.
        if (!GodotObject.IsInstanceValid(button))
        {
            return;
        }

        var iconRect = button.GetNodeOrNull<TextureRect>(IconNodeName);
        if (iconRect is null)
        {
            return;
        }

        var size = button.Size;
        // Before the first layout pass Size can still be zero, so the minimum size stands in.
        if (size.X <= 1f || size.Y <= 1f)
        {
            size = button.CustomMinimumSize;
        }

        // For a 72x72 button the icon is 44.64 square at offset 13.68 on each axis.
        var iconSize = Mathf.Min(size.X, size.Y) * IconScale;
        iconRect.Position = (size - new Vector2(iconSize, iconSize)) * 0.5f;
        iconRect.Size = new Vector2(iconSize, iconSize);
    }
}
