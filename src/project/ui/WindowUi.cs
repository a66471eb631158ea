// Window chrome textures: shared 9-patch window for the inventory windows.
// Loads from the project-local copy res://assets/ui/v6/ (self-contained).

using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Static holder of the inventory window art: each texture property loads its file on first read
/// and keeps it in a private field, so every window shares one Texture2D per file, and InsetStyle
/// and CreateFrame build Godot styles and controls from those textures.
/// </summary>
public static class WindowUi
{
    /// <summary>
    /// Both roots end in a slash because LoadWindow and LoadInventory append a bare file name to
    /// them.
    /// </summary>
    private const string WindowRoot = "res://assets/ui/v6/window/";
    private const string InventoryRoot = "res://assets/ui/v6/inventory/";

    // 9-patch: outer margin on every side of the source PNG.
    public const int FrameMargin = 16;
    /// <summary>
    /// These header and corner sizes are pixel values for callers; nothing in this class reads
    /// them.
    /// </summary>
    public const int HeaderMarginX = 24;
    public const int HeaderHeight = 48;
    public const int HeaderInset = 5;
    public const int CornerSize = 28;

    // Close button (source art): 48px touch area, 38px button body+shadow,
    // ~2px padding between the visible button edge and the touch edge.
    public const int CloseTouch = 48;
    public const int CloseBody = 38;
    public const int ClosePad = 2;

    // Inset (item container) content padding on all sides.
    public const int InsetMargin = 12;

    // Content area: the area inside the frame gold border and below the header.
    public const int ContentLeft = 23;
    /// <summary>
    /// The content insets are literal numbers, not computed from FrameMargin or HeaderHeight, so
    /// changing those constants leaves the content area where it was.
    /// </summary>
    public const int ContentTop = 65;
    public const int ContentRight = 23;
    public const int ContentBottom = 17;

    /// <summary>
    /// Each cache field starts null and is filled by its property below; a null load result leaves
    /// it null, so the next read calls GD.Load again.
    /// </summary>
    private static Texture2D _frame;
    private static Texture2D _header;
    private static Texture2D _closeNormal;
    private static Texture2D _closeHover;
    private static Texture2D _closePressed;
    private static Texture2D _closeDisabled;
    private static Texture2D _corner;
    private static Texture2D _inset;
    private static Texture2D _parchment;
    private static Texture2D _dropNormal;
    private static Texture2D _dropActive;
    private static Texture2D _slotSelected;
    private static Texture2D _iconTrashWhite;
    private static Texture2D _iconDrop;
    private static Texture2D _iconDropWhite;
    private static Texture2D _arrowLeft;
    private static Texture2D _arrowRight;

    /// <summary>
    /// Colors are parsed from hex strings once, when the class is first initialized.
    /// </summary>
    public static readonly Color TitleColor = new("f3dfb4");
    public static readonly Color GiftCaptionColor = new("d9c9ab");
    public static readonly Color GiftValueColor = new("f0d58e");
    // Stack-count (inner gold) number color.
    public static readonly Color StackCountColor = new("ffe66a");
    public static readonly Color DropTextColor = new("d9c9ab");
    public static readonly Color DropTextActiveColor = new("ffd9cc");
    public static readonly Color PageLabelColor = new("e6c07c");

    /// <summary>
    /// Every texture property works the same way: return the cached field, or load the file through
    /// the matching root helper, then store and return it, so only the first read of each file pays
    /// the load cost.
    /// </summary>
    public static Texture2D Frame => _frame ?? (_frame = LoadWindow("window_frame.png"));
    public static Texture2D Header => _header ?? (_header = LoadWindow("window_header.png"));
    public static Texture2D CloseNormal => _closeNormal ?? (_closeNormal = LoadWindow("window_close_normal.png"));
    public static Texture2D CloseHover => _closeHover ?? (_closeHover = LoadWindow("window_close_hover.png"));
    public static Texture2D ClosePressed => _closePressed ?? (_closePressed = LoadWindow("window_close_pressed.png"));
    public static Texture2D CloseDisabled => _closeDisabled ?? (_closeDisabled = LoadWindow("window_close_disabled.png"));
    public static Texture2D Corner => _corner ?? (_corner = LoadWindow("window_corner.png"));
    public static Texture2D Inset => _inset ?? (_inset = LoadWindow("window_inset.png"));
    public static Texture2D Parchment => _parchment ?? (_parchment = LoadInventory("doll_parchment.png"));
    public static Texture2D DropNormal => _dropNormal ?? (_dropNormal = LoadInventory("drop_zone_normal.png"));
    public static Texture2D DropActive => _dropActive ?? (_dropActive = LoadInventory("drop_zone_active.png"));
    public static Texture2D SlotSelected => _slotSelected ?? (_slotSelected = LoadInventory("slot_selected.png"));
    public static Texture2D IconTrashWhite => _iconTrashWhite ?? (_iconTrashWhite = LoadInventory("icon_trash_white.png"));
    public static Texture2D IconDrop => _iconDrop ?? (_iconDrop = LoadInventory("icon_drop.png"));
    public static Texture2D IconDropWhite => _iconDropWhite ?? (_iconDropWhite = LoadInventory("icon_drop_white.png"));
    /// <summary>
    /// The arrows come from a separate icons folder, so they use a full path instead of either root
    /// helper.
    /// </summary>
    public static Texture2D ArrowLeft => _arrowLeft ?? (_arrowLeft = GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_arrow_left.png"));
    public static Texture2D ArrowRight => _arrowRight ?? (_arrowRight = GD.Load<Texture2D>("res://assets/ui/v6/icons/icon_arrow_right.png"));

    private static StyleBoxTexture _insetStyle;

    /// <summary>
    /// Builds the StyleBoxTexture on the first call and returns that same instance afterwards, so a
    /// change one window makes to it shows in all of them; the 12px texture margins keep the inset
    /// corners unscaled while the middle stretches, and the 10px and 8px content margins pad child
    /// controls.
    /// </summary>
    public static StyleBoxTexture InsetStyle()
    {
        if (_insetStyle != null)
        {
            return _insetStyle;
        }

        StyleBoxTexture box = new()
        {
            Texture = Inset,
            TextureMarginLeft = 12,
            TextureMarginTop = 12,
            TextureMarginRight = 12,
            TextureMarginBottom = 12,
        };
        box.ContentMarginLeft = 10;
        box.ContentMarginTop = 8;
        box.ContentMarginRight = 10;
        box.ContentMarginBottom = 8;
        box.AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Stretch;
        box.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Stretch;
        _insetStyle = box;
        return _insetStyle;
    }

    /// <summary>
    /// Builds a new NinePatchRect on each call around the shared Frame texture; the 16px patch
    /// margins keep the border corners intact while edges and centre tile, and Ignore lets mouse
    /// events reach the controls under the frame.
    /// </summary>
    public static NinePatchRect CreateFrame()
    {
        return new NinePatchRect
        {
            Texture = Frame,
            PatchMarginLeft = FrameMargin,
            PatchMarginTop = FrameMargin,
            PatchMarginRight = FrameMargin,
            PatchMarginBottom = FrameMargin,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Tile,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Tile,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    private static Texture2D LoadWindow(string file) => GD.Load<Texture2D>(WindowRoot + file);

    private static Texture2D LoadInventory(string file) => GD.Load<Texture2D>(InventoryRoot + file);
}
