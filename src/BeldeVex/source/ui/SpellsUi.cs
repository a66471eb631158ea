using Godot;

namespace BeldeVex.UI;

/// <summary>
/// v6 spell/macro UI tokens: warm metallic palette + the v6 asset set
/// (round icon frame, brushed-metal sequence card, drop hints, autoscroll
/// band). Shared by the spell palette and the macro editor.
/// </summary>
public static class SpellsUi
{
    private const string Root = "res://assets/ui/v6/spells/";

    // Palette — warm, readable over the dark shell.
    public static readonly Color SpellNameColor = new Color("eadcc4");
    public static readonly Color CountColor = new Color("f0d58e");
    public static readonly Color SectionTitleColor = new Color("e6c07c");
    public static readonly Color MacroSelectedColor = new Color("ffe6b0");
    public static readonly Color HintColor = new Color("b9a68a");
    public static readonly Color PlaceholderColor = new Color("8d7f6e");
    public static readonly Color CaretColor = new Color("ffe6b0");
    public static readonly Color DropRingColor = new Color("ffe08a");
    public static readonly Color InvalidDimColor = new Color(0.03137255f, 0.015686275f, 0.011764706f, 0.5f);
    public static readonly Color BronzeDividerColor = new Color(0.77f, 0.63f, 0.45f, 0.30f);

    private static Texture2D _iconFrame;
    private static Texture2D _seqCard;
    private static Texture2D _seqDrop;
    private static Texture2D _insertLine;
    private static Texture2D _autoscroll;
    private static Texture2D _badge;
    private static Texture2D _grip;
    private static Texture2D _rowSep;
    private static Texture2D _arrowDown;
    private static Texture2D _arrowUp;

    public static Texture2D IconFrame => _iconFrame ?? (_iconFrame = Load("icon_frame.png"));
    public static Texture2D SeqCard => _seqCard ?? (_seqCard = Load("seq_card.png"));
    public static Texture2D SeqDrop => _seqDrop ?? (_seqDrop = Load("seq_drop_active.png"));
    public static Texture2D InsertLine => _insertLine ?? (_insertLine = Load("insert_line.png"));
    public static Texture2D AutoscrollBand => _autoscroll ?? (_autoscroll = Load("autoscroll_band.png"));
    public static Texture2D Badge => _badge ?? (_badge = Load("badge_round.png"));
    public static Texture2D Grip => _grip ?? (_grip = Load("icon_grip.png"));
    public static Texture2D RowSeparator => _rowSep ?? (_rowSep = Load("row_sep.png"));
    public static Texture2D ArrowDown => _arrowDown ?? (_arrowDown = GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_arrow_down.png"));
    public static Texture2D ArrowUp => _arrowUp ?? (_arrowUp = GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_arrow_up.png"));

    /// <summary>Iron action button style (BtnIron).</summary>
    public static void ApplyIronButton(Button button) => GameButtonTheme.Apply(button, "BtnIron");

    /// <summary>Square action chip for compact list controls.</summary>
    public static void ApplySquareButton(Button button) => GameButtonTheme.Apply(button, "BtnSquare");

    /// <summary>Red create / confirm action (BtnRed).</summary>
    public static void ApplyCreateButton(Button button) => GameButtonTheme.Apply(button, "BtnRed");

    /// <summary>Slim vertical scrollbar matching the v6 panels.</summary>
    public static void ApplyScrollbar(ScrollContainer scroll)
    {
        VScrollBar bar = scroll.GetVScrollBar();
        if (bar == null)
        {
            return;
        }

        bar.CustomMinimumSize = new Vector2(12f, 0f);
        var track = LoginDesign.ScrollStyle(LoginDesign.ScrollTrack);
        var thumb = LoginDesign.ScrollStyle(LoginDesign.ScrollThumb);
        var hot = LoginDesign.ScrollStyle(LoginDesign.ScrollThumbPressed);
        bar.AddThemeStyleboxOverride("scroll", track);
        bar.AddThemeStyleboxOverride("grabber", thumb);
        bar.AddThemeStyleboxOverride("grabber_highlight", hot);
        bar.AddThemeStyleboxOverride("grabber_pressed", hot);
    }

    /// <summary>
    /// Slightly larger gold frame PNG drawn behind a spell icon so each
    /// sequence entry reads as an icon inside a metallic frame.
    /// </summary>
    public static NinePatchRect CreateIconFrame(float iconSize)
    {
        return new NinePatchRect
        {
            Texture = IconFrame,
            PatchMarginLeft = 8,
            PatchMarginTop = 8,
            PatchMarginRight = 8,
            PatchMarginBottom = 8,
            DrawCenter = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = new Vector2(-2f, -2f),
            Size = new Vector2(iconSize + 4f, iconSize + 4f)
        };
    }

    /// <summary>9-sliced brushed-metal card behind a sequence row.</summary>
    public static StyleBoxTexture CardStyle()
    {
        return new StyleBoxTexture
        {
            Texture = SeqCard,
            TextureMarginLeft = 12f,
            TextureMarginTop = 12f,
            TextureMarginRight = 12f,
            TextureMarginBottom = 12f,
            ExpandMarginLeft = 4f,
            ExpandMarginTop = 4f,
            ExpandMarginRight = 4f,
            ExpandMarginBottom = 4f,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch
        };
    }

    /// <summary>
    /// 9-sliced metal-plate background for a LineEdit, padded so the text
    /// sits comfortably inside the engraved border (not glued to it).
    /// </summary>
    public static StyleBoxTexture FieldStyle(Texture2D texture)
    {
        return new StyleBoxTexture
        {
            Texture = texture,
            TextureMarginLeft = 12f,
            TextureMarginTop = 12f,
            TextureMarginRight = 12f,
            TextureMarginBottom = 12f,
            ContentMarginLeft = 14f,
            ContentMarginTop = 8f,
            ContentMarginRight = 14f,
            ContentMarginBottom = 8f,
            ExpandMarginLeft = 4f,
            ExpandMarginTop = 4f,
            ExpandMarginRight = 4f,
            ExpandMarginBottom = 4f,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch
        };
    }

    /// <summary>Gold ring drawn over a compatible drop slot.</summary>
    public static StyleBoxFlat DropRingStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0f, 0f, 0f, 0f),
            BorderColor = DropRingColor,
            BorderWidthLeft = 2,
            BorderWidthTop = 2,
            BorderWidthRight = 2,
            BorderWidthBottom = 2,
            CornerRadiusTopLeft = 9,
            CornerRadiusTopRight = 9,
            CornerRadiusBottomRight = 9,
            CornerRadiusBottomLeft = 9,
            ShadowColor = new Color(DropRingColor, 0.65f),
            ShadowSize = 12
        };
    }

    /// <summary>Dark dim drawn over an incompatible drop target.</summary>
    public static StyleBoxFlat InvalidDimStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = InvalidDimColor,
            CornerRadiusTopLeft = 8,
            CornerRadiusTopRight = 8,
            CornerRadiusBottomRight = 8,
            CornerRadiusBottomLeft = 8
        };
    }

    private static Texture2D Load(string file)
    {
        return GD.Load<Texture2D>(Root + file);
    }
}
