/*
 * Holds the sizes, colors and textures that skin the dropdown controls. Each texture is loaded
 * from one resource folder the first time its property is read, and is then cached in a static
 * field. The factory methods wrap these textures in nine-patch StyleBoxTextures for the popup, its
 * items and its separators. PopupHeight turns row and separator counts into a popup height using
 * the same spacing constants.
 */
using Godot;

namespace BeldeVex.UI;

public static class DesignDropdownTheme
{
    /// <summary>
    /// Load appends the file name directly to this path, so the trailing slash is needed.
    /// </summary>
    private const string Root = "res://assets/ui/v6/dropdown/";
    public const float RowHeight = 48;
    public const float ChannelAnchorWidth = 136;
    public const float PopupGap = 6;
    public const float PopupPad = 8;
    /// <summary>
    /// Height given to each separator in PopupHeight, counted apart from the RowHeight of normal
    /// rows.
    /// </summary>
    public const float SeparatorSlot = 9;
    public const int AnchorMargin = 16;
    public const float AnchorPad = 8;
    /// <summary>
    /// Border width of the popup texture that Patch keeps unstretched on every side.
    /// </summary>
    public const int PopupMargin = 26;
    public const int ItemMargin = 8;

    public static readonly Color CaptionColor = new Color("e8d4b0");
    public static readonly Color CaptionOpenColor = new Color("fff0cc");
    public static readonly Color DisabledColor = new Color("7d6f60");
    public static readonly Color SelectedColor = new Color("ffe6b0");
    public static readonly Color PressedColor = new Color("fff0cc");

    /// <summary>
    /// Each field stays null until its property is first read; the ??= in that property fills it,
    /// so later reads reuse the same instance.
    /// </summary>
    private static Texture2D? _anchorNormal;
    private static Texture2D? _anchorOpen;
    private static Texture2D? _anchorPressed;
    private static Texture2D? _anchorDisabled;
    private static Texture2D? _arrowNormal;
    private static Texture2D? _arrowOpen;
    private static Texture2D? _arrowPressed;
    private static Texture2D? _arrowDisabled;
    private static Texture2D? _popup;
    private static Texture2D? _itemPressed;
    private static Texture2D? _itemSelected;
    private static Texture2D? _radioOff;
    private static Texture2D? _radioOn;
    private static Texture2D? _radioOffDisabled;
    private static Texture2D? _radioOnDisabled;
    private static Texture2D? _separator;

    public static Texture2D AnchorNormal => _anchorNormal ??= Load("dd_anchor_normal.png");
    public static Texture2D AnchorOpen => _anchorOpen ??= Load("dd_anchor_open.png");
    public static Texture2D AnchorPressed => _anchorPressed ??= Load("dd_anchor_pressed.png");
    public static Texture2D AnchorDisabled => _anchorDisabled ??= Load("dd_anchor_disabled.png");
    public static Texture2D ArrowNormal => _arrowNormal ??= Load("dd_arrow_normal.png");
    public static Texture2D ArrowOpen => _arrowOpen ??= Load("dd_arrow_open.png");
    public static Texture2D ArrowPressed => _arrowPressed ??= Load("dd_arrow_pressed.png");
    public static Texture2D ArrowDisabled => _arrowDisabled ??= Load("dd_arrow_disabled.png");
    public static Texture2D Popup => _popup ??= Load("dd_popup.png");
    public static Texture2D ItemPressed => _itemPressed ??= Load("dd_item_pressed.png");
    public static Texture2D ItemSelected => _itemSelected ??= Load("dd_item_selected.png");
    public static Texture2D RadioOff => _radioOff ??= Load("dd_radio_off.png");
    public static Texture2D RadioOn => _radioOn ??= Load("dd_radio_on.png");
    public static Texture2D RadioOffDisabled => _radioOffDisabled ??= Load("dd_radio_off_disabled.png");
    public static Texture2D RadioOnDisabled => _radioOnDisabled ??= Load("dd_radio_on_disabled.png");
    public static Texture2D Separator => _separator ??= Load("dd_separator.png");

    /// <summary>
    /// Each call builds a new StyleBoxTexture, so changing one result does not affect another.
    /// </summary>
    public static StyleBoxTexture PopupStyle()
        => Patch(Popup, PopupMargin);

    /// <summary>
    /// Patches any texture with the smaller ItemMargin border.
    /// </summary>
    public static StyleBoxTexture ItemStyle(Texture2D texture)
        => Patch(texture, ItemMargin);

    /// <summary>
    /// Only the left and right margins are set, so the separator's ends keep their size while its
    /// middle stretches sideways.
    /// </summary>
    public static StyleBoxTexture SeparatorStyle()
        => new()
        {
            Texture = Separator,
            TextureMarginLeft = ItemMargin,
            TextureMarginRight = ItemMargin,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };

    /// <summary>
    /// For example, 3 rows and 1 separator give 8*2 + 48*3 + 9*1 = 169.
    /// </summary>
    public static float PopupHeight(int rows, int separators)
        => PopupPad * 2 + RowHeight * rows + SeparatorSlot * separators;

    /// <summary>
    /// With the same margin on all four sides, the corners are drawn unscaled while the edges and
    /// centre stretch.
    /// </summary>
    private static StyleBoxTexture Patch(Texture2D texture, int margin)
        => new()
        {
            Texture = texture,
            TextureMarginLeft = margin,
            TextureMarginTop = margin,
            TextureMarginRight = margin,
            TextureMarginBottom = margin,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch,
        };

    private static Texture2D Load(string file)
        => GD.Load<Texture2D>(Root + file);
}
