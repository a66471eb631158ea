using Godot;

namespace BeldeVex.Scenes.Radial;

/// <summary>Draws radial icons from <see cref="RadialMenuIconCatalog"/> PNGs; skips missing ids.</summary>
public static class RadialMenuIcons
{
    public static Color DefaultColor => RadialMenuTheme.IconColor;

    /// <summary>Draws the action's PNG inside a square of side <paramref name="diameter"/>.</summary>
    public static void Draw(CanvasItem canvas, Vector2 center, float diameter, string iconId, Color modulate)
    {
        if (diameter < 1f)
            return;

        var tex = RadialMenuIconCatalog.TryGet(iconId);
        if (tex is null)
            return;

        var rect = new Rect2(center - new Vector2(diameter, diameter) * 0.5f, Vector2.One * diameter);
        canvas.DrawTextureRect(tex, rect, false, modulate);
    }
}
