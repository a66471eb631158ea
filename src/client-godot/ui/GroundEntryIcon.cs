/*
 * Shows one ground entry, either an item stack or a corpse, as a square cell with an icon, a count
 * badge and a loading spinner, and turns taps on it into hint or pick-up requests. Bind stores the
 * entry and bumps a generation counter. Refresh runs only once the node is ready, so _Ready
 * replays any binding made earlier. Item icons come from the image cache or from an async request
 * whose callback is dropped if the node was freed or rebound in the meantime. World image events
 * re-run Refresh for a matching entry; the subscription is taken in _Ready and released in
 * _ExitTree.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

/// <summary>Иконка на полу (компактная сетка т.4.22, двойной тап т.4.23).</summary>
public partial class GroundEntryIcon : PanelContainer
{
    /// <summary>
    /// Default sizes. The cell is 4 larger than the icon so the style's 2-pixel content margins on
    /// each side fit: 48 + 2 + 2 = 52.
    /// </summary>
    public const int IconSize = 48;
    public const int CellSize = 52;

    /// <summary>
    /// Corpse textures are shared by all instances and loaded at most once, by EnsureIconsLoaded.
    /// </summary>
    private static Texture2D? _trupUserIcon;
    private static Texture2D? _trupSelfIcon;
    private static Texture2D? _trupNpcIcon;

    /// <summary>
    /// Created lazily on first use and shared by every cell; the hover style differs only in
    /// background colour.
    /// </summary>
    private static StyleBoxFlat? _cellStyle;
    private static StyleBoxFlat? _cellHoverStyle;

    /// <summary>
    /// Start from the constants; ApplyMetrics can override them before or after the node is ready.
    /// </summary>
    private float _cellSize = CellSize;
    private float _iconSize = IconSize;

    // Корневой PanelContainer тянется на всю ячейку GridContainer и центрирует
    // дочерний элемент в своей области по вертикали (см. _ResortChildren Godot). Поэтому
    // внутри держим дополнительный контейнер фиксированного 48×48 — иконка не растягивается,
    // каждая ячейка остаётся квадратной.
    private Control _slot = null!;
    private TextureRect _icon = null!;
    private ImageLoadingSpinner _loadingSpinner = null!;
    private Label _count = null!;
    private GroundEntry? _entry;
    private string _playerName = "";
    /// <summary>
    /// Each Bind increments this value. An async icon callback compares the value it captured, so a
    /// late texture for a previous entry is never shown.
    /// </summary>
    private uint _bindGeneration;
    /// <summary>
    /// A value of -1 means no first tap is waiting for its second.
    /// </summary>
    private double _lastTapSec = -1;
    private bool _worldEventsSubscribed;

    private const double DoubleTapWindowSec = 0.35;

    public event Action<GroundEntry, GroundEntryIcon>? HintRequested;
    public event Action<GroundEntry>? PickUpRequested;

    /// <summary>Заранее задать размеры (до AddChild) — как у <see cref="GroundPile"/>,
    /// чтобы первый layout GridContainer не краешком ячейки.</summary>
    public void ApplyMetrics(float cellSize, float iconSize)
    {
        // Clamped to at least 1, so ApplyMetrics(0, 40) gives a 1×1 cell rather than an empty one.
        _cellSize = Mathf.Max(1f, cellSize);
        _iconSize = Mathf.Max(1f, iconSize);
        // Before the node is ready the child nodes do not exist yet; _Ready applies the stored
        // values then.
        if (IsNodeReady())
            ApplyMetricsToNodes();
    }

    private void ApplyMetricsToNodes()
    {
        CustomMinimumSize = new Vector2(_cellSize, _cellSize);
        Size = new Vector2(_cellSize, _cellSize);
        // When called from _Ready, _slot and _icon are still null, so only the root is sized here;
        // the children take their sizes from their initializers.
        if (GodotObject.IsInstanceValid(_slot))
        {
            _slot.CustomMinimumSize = new Vector2(_iconSize, _iconSize);
            _slot.Size = new Vector2(_iconSize, _iconSize);
        }
        if (GodotObject.IsInstanceValid(_icon))
        {
            _icon.CustomMinimumSize = new Vector2(_iconSize, _iconSize);
            _icon.Size = new Vector2(_iconSize, _iconSize);
        }
    }

    public override void _Ready()
    {
        EnsureIconsLoaded();
        ApplyMetricsToNodes();

        // Start with the normal style; the mouse enter and exit handlers below swap it for the
        // hover style and back.
        AddThemeStyleboxOverride("panel", CellStyle);

        _slot = new Control
        {
            CustomMinimumSize = new Vector2(_iconSize, _iconSize),
            Size = new Vector2(_iconSize, _iconSize),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _slot.SetAnchorsPreset(LayoutPreset.Center);
        AddChild(_slot);

        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(_iconSize, _iconSize),
            Size = new Vector2(_iconSize, _iconSize),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _slot.AddChild(_icon);

        _loadingSpinner = ImageLoadingSpinner.AttachTo(_slot, 6);

        _count = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The count badge sits in the icon's top-left corner, 3 pixels in from each edge.
        _count.SetAnchorsPreset(LayoutPreset.TopLeft);
        _count.OffsetLeft = 3f;
        _count.OffsetTop = 3f;
        ConfigureCountLabelStyle(_count);
        _slot.AddChild(_count);

        MouseEntered += () => AddThemeStyleboxOverride("panel", CellHoverStyle);
        MouseExited += () => AddThemeStyleboxOverride("panel", CellStyle);
        GuiInput += OnGuiInput;

        // If no session or world exists yet, nothing is subscribed, and nothing in this class
        // retries later.
        EnsureWorldEventsSubscription();

        // Replays a Bind that came in before the node entered the tree.
        if (_entry != null)
            Refresh(_entry, _playerName, _bindGeneration);
    }

    public override void _ExitTree()
    {
        UnsubscribeWorldEvents();
        base._ExitTree();
    }

    private void EnsureWorldEventsSubscription()
    {
        // The flag prevents adding the handlers twice.
        if (_worldEventsSubscribed)
            return;
        var world = GameSession.Instance?.World;
        if (world == null)
            return;
        world.ItemImageChanged += OnWorldItemImageChanged;
        world.ItemTextureAvailable += OnWorldItemTextureAvailable;
        _worldEventsSubscribed = true;
    }

    private void UnsubscribeWorldEvents()
    {
        if (!_worldEventsSubscribed)
            return;
        var world = GameSession.Instance?.World;
        if (world != null)
        {
            world.ItemImageChanged -= OnWorldItemImageChanged;
            world.ItemTextureAvailable -= OnWorldItemTextureAvailable;
        }
        // The flag is cleared even when the world is gone, so a later subscribe can happen.
        _worldEventsSubscribed = false;
    }

    private void OnWorldItemImageChanged(uint itemId, int modif, uint _)
        => OnItemVisualChanged(itemId, modif);

    private void OnWorldItemTextureAvailable(uint imageId)
    {
        // Corpses have no item image, and an image id of 0 means there is no image.
        if (_entry == null || _entry.IsCorpse || imageId == 0)
            return;
        // Refresh only if this entry's item uses the image that just became available.
        if (GameSession.Instance.World.Items.TryGet((uint)_entry.Id, _entry.Modif, out var ii)
            && ii.ImageId == imageId)
            Refresh(_entry, _playerName, _bindGeneration);
    }

    public void Bind(GroundEntry entry, string playerName)
    {
        _entry = entry;
        _playerName = playerName;
        // The new generation makes callbacks still pending from the previous entry do nothing.
        _bindGeneration++;
        if (IsNodeReady())
            Refresh(entry, playerName, _bindGeneration);
    }

    private void Refresh(GroundEntry entry, string playerName, uint generation)
    {
        if (!IsNodeReady())
            return;

        // A user corpse whose caption equals the player's name, ignoring case, gets the self icon;
        // any other user corpse gets the user icon; every other corpse kind gets the NPC icon.
        // Corpses show no count.
        if (entry.IsCorpse)
        {
            _icon.Texture = entry.Kind == GroundEntryKind.UserCorpse
                ? (string.Equals(entry.Caption, playerName, StringComparison.OrdinalIgnoreCase)
                    ? _trupSelfIcon
                    : _trupUserIcon)
                : _trupNpcIcon;
            _count.Text = "";
            return;
        }

        var info = GameSession.Instance.World.Items.GetOrRequest((uint)entry.Id, entry.Modif);
        // The count is shown only for stacks: a Count of 1 shows nothing, a Count of 5 shows "5".
        _count.Text = entry.Count > 1 ? entry.Count.ToString() : "";
        LoadItemIcon(entry, info, generation);
    }

    private void LoadItemIcon(GroundEntry entry, ItemInfo info, uint generation)
    {
        // The item has no image, so the icon is cleared and the spinner hidden.
        if (info.ImageId == 0)
        {
            _icon.Texture = null;
            _loadingSpinner?.SetActive(false);
            return;
        }

        // A cache hit sets the texture at once, with no callback.
        if (ImageService.Instance.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var cached) && cached != null)
        {
            _icon.Texture = cached;
            _loadingSpinner?.SetActive(false);
            return;
        }

        _loadingSpinner?.SetActive(true);
        ImageService.Instance.RequestItem(info.ImageId, info.LastTime, texture =>
        {
            // Ignore the result if this node was freed or bound to another entry since the request
            // was made.
            if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
                return;
            // The spinner is told whether the image is permanently missing, so it can tell a
            // failure from a finished load.
            _loadingSpinner?.ApplyLoadResult(
                texture,
                ImageService.Instance.IsPermanentlyMissing(ImageCategory.Items, info.ImageId));
            _icon.Texture = texture;
        });
    }

    private void OnGuiInput(InputEvent @event)
    {
        if (_entry == null)
            return;
        // Mouse presses pass on the engine's double-click flag. Touches always arrive as single
        // taps and depend on the timing window.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
        {
            HandleTap(mb.DoubleClick);
            // Consumes the event so it does not propagate further.
            AcceptEvent();
        }
        else if (@event is InputEventScreenTouch { Pressed: true })
        {
            HandleTap(false);
            AcceptEvent();
        }
    }

    private void HandleTap(bool doubleTap)
    {
        if (_entry == null)
            return;

        // Первый тап при уже открытой подсказке только закрывает её (а не поднимает и не
        // открывает другую). Чтобы поднять вещь, нужен повторный тап на свободном месте.
        if (GameScreen.Instance?.DismissGroundHintIfVisible() == true)
            return;

        // A pick-up resets the timer, so a third quick tap starts a new hint rather than a second
        // pick-up.
        if (doubleTap || IsSecondTap())
        {
            _lastTapSec = -1;
            PickUpRequested?.Invoke(_entry);
            return;
        }

        // Milliseconds since engine start, converted to seconds.
        var now = Time.GetTicksMsec() / 1000.0;
        _lastTapSec = now;
        HintRequested?.Invoke(_entry, this);
    }

    public GroundEntry? Entry => _entry;

    /// <summary>
    /// A corpse never matches an item id.
    /// </summary>
    public bool EntryMatches(uint itemId, int modif)
        => _entry != null && !_entry.IsCorpse && _entry.Id == (int)itemId && _entry.Modif == modif;

    private bool IsSecondTap()
    {
        if (_lastTapSec < 0)
            return false;
        // For example, a first tap at 10.00 s and a second at 10.30 s gives 0.30 ≤ 0.35, a
        // pick-up. A second tap at 10.40 s opens the hint again.
        return (Time.GetTicksMsec() / 1000.0) - _lastTapSec <= DoubleTapWindowSec;
    }

    public void OnItemVisualChanged(uint itemId, int modif)
    {
        if (_entry == null || _entry.IsCorpse)
            return;
        if (_entry.Id != (int)itemId || _entry.Modif != modif)
            return;
        // Uses the current player's name and keeps the generation, so a pending load for the same
        // entry still applies.
        Refresh(_entry, GameSession.Instance.World.Player.Name, _bindGeneration);
    }

    private static StyleBoxFlat CellStyle => _cellStyle ??= CreateCellStyle(new Color(0.1f, 0.12f, 0.16f, 0.85f));

    private static StyleBoxFlat CellHoverStyle => _cellHoverStyle ??= CreateCellStyle(new Color(0.16f, 0.19f, 0.24f, 0.95f));

    private static StyleBoxFlat CreateCellStyle(Color bg) => new()
    {
        BgColor = bg,
        BorderColor = new Color(0.42f, 0.48f, 0.56f, 0.85f),
        BorderWidthTop = 1,
        BorderWidthBottom = 1,
        BorderWidthLeft = 1,
        BorderWidthRight = 1,
        CornerRadiusTopLeft = 4,
        CornerRadiusTopRight = 4,
        CornerRadiusBottomLeft = 4,
        CornerRadiusBottomRight = 4,
        ContentMarginLeft = 2,
        ContentMarginRight = 2,
        ContentMarginTop = 2,
        ContentMarginBottom = 2,
    };

    private static void ConfigureCountLabelStyle(Label label)
    {
        // Bold is made by emboldening the engine's fallback font, not by loading a separate font
        // file.
        var baseFont = ThemeDB.FallbackFont;
        var bold = new FontVariation
        {
            BaseFont = baseFont,
            VariationEmbolden = 1.0f,
        };
        label.LabelSettings = new LabelSettings
        {
            Font = bold,
            FontSize = 10,
            FontColor = new Color(1f, 1f, 0f, 1f),
            ShadowColor = Colors.Black,
            ShadowOffset = new Vector2(1, 1),
            ShadowSize = 1,
        };
    }

    /// <summary>
    /// Each texture is loaded only while its field is null, so repeated calls from each cell's
    /// _Ready load nothing more.
    /// </summary>
    private static void EnsureIconsLoaded()
    {
        _trupUserIcon ??= GD.Load<Texture2D>("res://assets/ui/ground/TrupUser.jpg");
        _trupSelfIcon ??= GD.Load<Texture2D>("res://assets/ui/ground/TrupSelf.jpg");
        _trupNpcIcon ??= GD.Load<Texture2D>("res://assets/ui/ground/TrupNPC.jpg");
    }
}
