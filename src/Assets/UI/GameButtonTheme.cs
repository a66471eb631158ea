/*
 * Builds one Godot Theme, created on first use, that holds ten Button type variations, each backed
 * by per-state nine-patch textures from a fixed resource folder, plus fonts, label colors and icon
 * constants. Reading Shared runs Build once. Build calls Bind for each variation, which turns
 * tone, size and face into a file name with FileName, wraps each texture with MakeBox and stores
 * it under the style name from StyleName. Screens either Install the theme on a root Control or
 * Apply a variation to one Button, which also sets the Button properties the Theme cannot hold.
 * VariationName and TextColor map a tone and size choice to a variation string and a label color.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Shared Button look for the v6 UI: Theme variations backed by the per-state
/// 9-patch PNGs (assets/ui/v6/buttons/btn_*.png). One shared Theme resource:
/// scenes opt in per Button with the `theme_type_variation` names below.
/// </summary>
public static class GameButtonTheme
{
    /// <summary>
    /// Folder that every texture path is built from: Load and ActiveStyle prepend it to a bare file
    /// name.
    /// </summary>
    private const string Root = "res://assets/ui/v6/buttons/";

    /// <summary>
    /// Variation names registered by Build; Apply compares the strings passed in against these by
    /// value, so a scene's theme_type_variation must match them exactly.
    /// </summary>
    public const string Iron = "BtnIron";
    public const string Red = "BtnRed";
    public const string Green = "BtnGreen";
    public const string IronSmall = "BtnIronSmall";
    public const string RedSmall = "BtnRedSmall";
    public const string GreenSmall = "BtnGreenSmall";
    public const string Square = "BtnSquare";
    public const string SquareSmall = "BtnSquareSmall";
    public const string List = "BtnList";
    public const string IconSlot = "BtnIconSlot";

    public const int NormalHeight = 48;
    public const int SmallHeight = 32;
    public const int NormalMinWidth = 96;
    public const int SmallMinWidth = 64;
    /// <summary>
    /// Square buttons reuse the heights, so they are 48 px on a side at normal size and 32 px when
    /// small.
    /// </summary>
    public const int SquareSize = NormalHeight;
    public const int SquareSmallSize = SmallHeight;
    public const int TouchOutset = 8;

    public const int NormalFontSize = 20;
    public const int SmallFontSize = 15;
    public const int ListFontSize = 19;

    /// <summary>
    /// Horizontal and vertical content margins that MakeBox gives every box; the pressed face adds
    /// one extra pixel to the top value.
    /// </summary>
    public const int NormalContentX = 16;
    public const int NormalContentY = 6;
    public const int SmallContentX = 12;
    public const int SmallContentY = 4;

    /// <summary>
    /// Bind stores these as icon_max_width; IconSquareSmall also serves as the 18 px nine-patch
    /// margin for normal-size boxes in MakeBox.
    /// </summary>
    public const int IconSquare = 24;
    public const int IconSquareSmall = 18;
    public const int IconList = 28;
    public const int IconGap = 10;

    /// <summary>
    /// Parsed from hex strings; Bind uses the tone color for normal and hover, PressedText for
    /// pressed and hover-pressed, and DisabledText for disabled labels.
    /// </summary>
    public static readonly Color IronText = new("e8d4b0");
    public static readonly Color RedText = new("f8e6c0");
    public static readonly Color GreenText = new("f4efc6");
    public static readonly Color PressedText = new("cdbb98");
    public static readonly Color DisabledText = new("7c7064");

    /// <summary>
    /// Lazily filled caches; once set they are never cleared, so every caller gets the same
    /// instances.
    /// </summary>
    private static Theme _theme;
    private static StyleBoxEmpty _focus;
    private static StyleBoxTexture _active;
    private static Texture2D _iconMinus;
    private static Texture2D _iconChevron;

    /// <summary>
    /// Build runs only on the first read; changes made to the returned Theme reach every Button
    /// that uses it.
    /// </summary>
    public static Theme Shared => _theme ??= Build();

    /// <summary>
    /// Loaded on first read and kept; these icons are not part of the Theme and are handed out for
    /// callers to assign.
    /// </summary>
    public static Texture2D IconMinus
    {
        get { return _iconMinus ??= Load("icon_minus.png"); }
    }

    public static Texture2D IconChevron
    {
        get { return _iconChevron ??= Load("icon_chevron_double.png"); }
    }

    /// <summary>Set the shared Theme on a screen root (idempotent — never overrides its own Theme).</summary>
    public static void Install(Control root)
    {
        if (root.Theme == null) root.Theme = Shared;
    }

    /// <summary>Apply a Theme variation plus the runtime behavior the Theme can't express
    /// (never take keyboard focus, no text clipping or trimming, start-align for the
    /// list/icon-slot rows, centered icons for square ones).</summary>
    public static void Apply(Button button, string variation)
    {
        // Setting the Theme on the Button itself lets the variation resolve even when no ancestor
        // has had Install called on it.
        button.Theme = Shared;
        button.ThemeTypeVariation = variation;
        // Buttons never take focus, and Build gives every variation an empty focus style, so no
        // focus ring is drawn.
        button.FocusMode = Control.FocusModeEnum.None;
        button.ClipText = false;
        button.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        // Every variation other than the list and icon-slot rows keeps its default text alignment.
        if (variation == List || variation == IconSlot)
        {
            button.Alignment = HorizontalAlignment.Left;
        }
        if (variation == Square || variation == SquareSmall)
        {
            // Icons on square buttons are centered and may scale, bounded by the icon_max_width
            // that Bind set for Square and SquareSmall.
            button.IconAlignment = HorizontalAlignment.Center;
            button.VerticalIconAlignment = VerticalAlignment.Center;
            button.ExpandIcon = true;
        }
    }

    /// <summary>Variation name for a tone and size; list and iconSlot take precedence.</summary>
    public static string VariationName(
        StandardButtonVariant variant, bool small, bool list, bool iconSlot)
    {
        // The list and icon-slot rows ignore tone and size: for example, Red with small and list
        // both true still returns BtnList.
        if (list) return List;
        if (iconSlot) return IconSlot;
        // Any variant other than Green or Red falls back to the iron tone; for example, Red with
        // small set returns BtnRedSmall.
        string tone = variant switch
        {
            StandardButtonVariant.Green => small ? GreenSmall : Green,
            StandardButtonVariant.Red => small ? RedSmall : Red,
            _ => small ? IronSmall : Iron,
        };
        return tone;
    }

    /// <summary>Label color per tone; the iron list rows share the standard iron text.</summary>
    public static Color TextColor(StandardButtonVariant variant, bool list)
    {
        // List rows use IronText whatever the variant, matching the color Bind gave the List
        // variation.
        if (list) return IronText;
        return variant switch
        {
            StandardButtonVariant.Green => GreenText,
            StandardButtonVariant.Red => RedText,
            _ => IronText,
        };
    }

    public static StyleBox FaceStyle(string variation, GameButtonFace face)
    {
        // Reading from Shared builds the Theme if needed and returns the box Bind stored for that
        // face and variation.
        return Shared.GetStylebox(StyleName(face), variation);
    }

    /// <summary>On/off toggle pressed face.</summary>
    public static StyleBoxTexture ActiveStyle()
    {
        // Uses normal-size margins without the pressed nudge; it is cached on its own and is never
        // registered in the Theme.
        return _active ??= MakeBox(GD.Load<Texture2D>(Root + "btn_iron_active.png"), small: false, pressed: false);
    }

    private static Theme Build()
    {
        Theme theme = new();
        // One empty box is shared by all variations as their focus style.
        _focus = new StyleBoxEmpty();

        Bind(theme, Iron, "iron", false, LoginDesign.ScBold, NormalFontSize, IronText);
        Bind(theme, Red, "red", false, LoginDesign.ScBold, NormalFontSize, RedText);
        Bind(theme, Green, "green", false, LoginDesign.ScBold, NormalFontSize, GreenText);
        Bind(theme, IronSmall, "iron", true, LoginDesign.ScBold, SmallFontSize, IronText);
        Bind(theme, RedSmall, "red", true, LoginDesign.ScBold, SmallFontSize, RedText);
        Bind(theme, GreenSmall, "green", true, LoginDesign.ScBold, SmallFontSize, GreenText);
        Bind(theme, Square, "iron", false, LoginDesign.ScBold, NormalFontSize, IronText, icon: IconSquare);
        Bind(theme, SquareSmall, "iron", true, LoginDesign.ScBold, SmallFontSize, IronText, icon: IconSquareSmall);
        Bind(theme, List, "iron", false, LoginDesign.SansBold, ListFontSize, IronText,
            icon: IconList, separation: IconGap);
        Bind(theme, IconSlot, "iron", false, LoginDesign.ScBold, NormalFontSize, IronText,
            icon: IconList, separation: IconGap);

        return theme;
    }

    private static void Bind(Theme theme, string variation, string color, bool small,
        Font font, int fontSize, Color text, int icon = 0, int separation = 0)
    {
        // Declaring Button as the base type makes any item not set below fall back to the Button
        // defaults.
        theme.SetTypeVariation(variation, "Button");
        foreach (var face in new[] { GameButtonFace.Normal, GameButtonFace.Hover, GameButtonFace.Pressed, GameButtonFace.Disabled })
        {
            // Each face loads its own texture: for color "red", small set and the Pressed face,
            // the file is btn_red_s_pressed.png.
            var box = MakeBox(Load(FileName(color, small, face)), small, face == GameButtonFace.Pressed);
            theme.SetStylebox(StyleName(face), variation, box);
            if (face == GameButtonFace.Pressed)
            {
                // A pressed pointer can still keep the Control hovered.
                theme.SetStylebox("hover_pressed", variation, box);
            }
        }
        theme.SetStylebox("focus", variation, _focus);

        theme.SetFont("font", variation, font);
        theme.SetFontSize("font_size", variation, fontSize);
        theme.SetColor("font_color", variation, text);
        theme.SetColor("font_hover_color", variation, text);
        theme.SetColor("font_pressed_color", variation, PressedText);
        theme.SetColor("font_hover_pressed_color", variation, PressedText);
        theme.SetColor("font_disabled_color", variation, DisabledText);
        // A black shadow one pixel below the label, with no horizontal shift.
        theme.SetColor("font_shadow_color", variation, Godot.Colors.Black);
        theme.SetConstant("shadow_offset_x", variation, 0);
        theme.SetConstant("shadow_offset_y", variation, 1);

        // Icon tints: full white normally, 85% alpha when pressed, and a grey at 40% alpha when
        // disabled.
        theme.SetColor("icon_normal_color", variation, Godot.Colors.White);
        theme.SetColor("icon_hover_color", variation, Godot.Colors.White);
        theme.SetColor("icon_pressed_color", variation, new Color(1f, 1f, 1f, 0.85f));
        theme.SetColor("icon_hover_pressed_color", variation, new Color(1f, 1f, 1f, 0.85f));
        theme.SetColor("icon_disabled_color", variation, new Color(0.7f, 0.7f, 0.7f, 0.4f));
        // Zero, the default, leaves these constants unset, so the Button defaults apply.
        if (icon > 0)
        {
            theme.SetConstant("icon_max_width", variation, icon);
        }
        if (separation > 0)
        {
            theme.SetConstant("h_separation", variation, separation);
        }
    }

    private static StyleBoxTexture MakeBox(Texture2D texture, bool small, bool pressed)
    {
        // The nine-patch margin keeps corners unstretched (14 px small, 18 px normal); the outset
        // draws the art 6 or 8 px past the control on each side without changing its layout size.
        int cap = small ? 14 : IconSquareSmall;
        int outset = small ? 6 : 8;
        StyleBoxTexture box = new()
        {
            Texture = texture,
            TextureMarginLeft = cap,
            TextureMarginTop = cap,
            TextureMarginRight = cap,
            TextureMarginBottom = cap,
            ExpandMarginLeft = outset,
            ExpandMarginTop = outset,
            ExpandMarginRight = outset,
            ExpandMarginBottom = outset,
        };
        // Content margins put the label inside the art's recessed interior.
        // Pressed: nudge the label one pixel down.
        box.ContentMarginLeft = small ? SmallContentX : NormalContentX;
        box.ContentMarginRight = small ? SmallContentX : NormalContentX;
        // Example: a normal pressed box gets top 7 and bottom 6, while a small one gets top 5 and
        // bottom 4.
        int pressBonus = pressed ? 1 : 0;
        box.ContentMarginTop = (small ? SmallContentY : NormalContentY) + pressBonus;
        box.ContentMarginBottom = small ? SmallContentY : NormalContentY;
        // The middle of the nine-patch is stretched on both axes rather than tiled.
        box.AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch;
        box.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch;
        box.DrawCenter = true;
        return box;
    }

    private static string FileName(string color, bool small, GameButtonFace face)
    {
        // Example: color "iron", not small, Normal face gives btn_iron_n_normal.png; any face
        // outside the three named cases maps to "normal".
        string size = small ? "s" : "n";
        string state = face switch
        {
            GameButtonFace.Hover => "hover",
            GameButtonFace.Pressed => "pressed",
            GameButtonFace.Disabled => "disabled",
            _ => "normal",
        };
        return $"btn_{color}_{size}_{state}.png";
    }

    private static string StyleName(GameButtonFace face)
    {
        // These are the stylebox names Button reads for each state; the words match the state part
        // of FileName.
        return face switch
        {
            GameButtonFace.Hover => "hover",
            GameButtonFace.Pressed => "pressed",
            GameButtonFace.Disabled => "disabled",
            _ => "normal",
        };
    }

    private static Texture2D Load(string file)
    {
        return GD.Load<Texture2D>(Root + file);
    }
}
