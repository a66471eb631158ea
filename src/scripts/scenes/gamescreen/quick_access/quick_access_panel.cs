/*
 * Runs a quick-access bar of nine slots across ten pages per character, either as the panel that
 * owns the state or as a mirror that follows an owner set through Follow before its _Ready. The
 * owner creates or loads a QuickAccessState keyed by account login and player ID. It saves that
 * state through QuickAccessStore on slot writes, page moves, character switches and tree exit, and
 * raises StateChanged so mirrors re-read the same object and repaint. Mirrors forward their writes
 * and page moves to the owner. A static list of live panels lets drag code pick the panel under
 * the pointer, paint drop highlights and route item, spell and macro drops. The owner also
 * overlays a one-off hint on the grid when the inventory or skills window opens while all ninety
 * slots are empty.
 */
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Scenes;
using BeldeVex.Scenes.ContextMenu;
using BeldeVex.Scenes.Radial;
using BeldeVex.Storage;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.UI;

public partial class QuickAccessPanel : Control
{
    /// <summary>
    /// Holds each panel, owners and mirrors alike, from _EnterTree until _ExitTree. The static drag
    /// helpers scan it in insertion order, so among several hit non-mirror panels the last one
    /// listed is chosen.
    /// </summary>
    private static readonly List<QuickAccessPanel> LivePanels = [];
    private static readonly Color IntroTextColor = new(0.95f, 0.93f, 0.86f);

    private GridContainer _grid;
    private HBoxContainer _navRow;
    private Button _btnPrev;
    private Button _btnNext;
    private Label _pageLabel;
    /// <summary>
    /// Index equals slot position on the page. BuildUi fills the array and adds the slots to the
    /// grid in the same order, so a grid cell and its slot index match row by row.
    /// </summary>
    private readonly QuickAccessSlotView[] _slots = new QuickAccessSlotView[9];

    /// <summary>
    /// The owner creates or loads this object. Mirrors hold the owner's very instance, so edits
    /// made on either side are seen by both without copying.
    /// </summary>
    private QuickAccessState _state;
    private WorldState _world;
    /// <summary>
    /// Stays empty until TryLoadCharacterState builds a key; while it is empty,
    /// PersistCharacterState writes nothing.
    /// </summary>
    private string _characterKey = "";
    /// <summary>
    /// Each layout method sets this before sizing slots; ApplySlotSizes and ApplyPortraitSlotSizes
    /// do nothing while it is zero or negative.
    /// </summary>
    private float _slotSize;
    /// <summary>
    /// Values 0 to 8 name one highlighted slot. Only HighlightEverySlot sets -2, and
    /// ClearDragHighlight checks for it so it can clear all nine slots.
    /// </summary>
    private int _dragHighlightSlot = -1; // -1 none, -2 every slot

    private PackedScene _actionMenuScene;
    /// <summary>
    /// At most one conflict menu exists at a time; null when none is open.
    /// </summary>
    private ActionMenu _dropConflictMenu;
    private bool _pageLabelSuppressedByEnter;
    /// <summary>
    /// Scratch list that QuickAccessItemMacro.TryGetItemRefs fills slot by slot during the
    /// current-page scans. It is reused across calls rather than allocated for each check.
    /// </summary>
    private readonly List<QuickAccessMacroItemRef> _pageItemRefs = [];
    /// <summary>
    /// A non-null value makes this panel a mirror. It is read in _Ready, so Follow has to run
    /// before the node becomes ready.
    /// </summary>
    private QuickAccessPanel _stateOwner;
    private bool _enterPassthroughActive;
    /// <summary>
    /// Global canvas rectangle; a zero size turns the passthrough off even while the flag is set.
    /// </summary>
    private Rect2 _enterPassthroughGlobalRect;

    /// <summary>
    /// Upper and lower bounds of the landscape hint font. FitIntroFont steps down from the upper
    /// bound toward IntroFontFloor.
    /// </summary>
    private const int IntroFontMax = 15;
    private const int IntroFontMin = 10;

    /// <summary>
    /// Which hint covers the grid; None means the grid is shown and its slots can be hit.
    /// </summary>
    private enum QuickAccessIntroKind
    {
        None,
        Items,
        Spells
    }

    private Panel _introHost;
    private Label _introLabel;
    private StandardButton _introButton;
    /// <summary>
    /// Each hint can start at most once per panel. The flag clears when its hint starts, or when
    /// its window opens while some slot holds an entry.
    /// </summary>
    private bool _inventoryIntroArmed = true;
    private bool _skillsIntroArmed = true;
    /// <summary>
    /// Open state seen at the previous UpdateEmptySlotIntro call; compared with the current state
    /// to detect a window that has just opened.
    /// </summary>
    private bool _inventoryWasOpen;
    private bool _skillsWasOpen;
    /// <summary>
    /// Stays false until a character load attempt has run, so the hint is never judged against the
    /// blank state that exists before loading.
    /// </summary>
    private bool _quickAccessStateReady;
    /// <summary>
    /// Set by ApplyRegionLayout and cleared by the other layouts. It selects the side-by-side hint
    /// placement and the portrait font floor.
    /// </summary>
    private bool _portraitRowLayout;
    private QuickAccessIntroKind _intro = QuickAccessIntroKind.None;

    private bool IsMirror => _stateOwner is not null;

    /// <summary>Fired when the owner's state or page changes; the owner's mirrors (if any) refresh through it.</summary>
    private event System.Action StateChanged;

    /// <summary>Hides the page indicator while the ENTER prompt occupies the same nav row.</summary>
    public void SetPageLabelSuppressedByEnter(bool suppressed)
    {
        _pageLabelSuppressedByEnter = suppressed;
        // Modulate is applied instead of Visible, so the label keeps its place in the row while
        // hidden.
        ApplyPageLabelVisibility();
    }

    /// <summary>
    /// When active, ignores pointer hits over <paramref name="enterGlobalRect"/> so the ENTER shortcut button
    /// can be clicked through this system-owned panel.
    /// </summary>
    public void ConfigureEnterClickPassthrough(bool active, Rect2 enterGlobalRect)
    {
        // No re-layout happens here; _HasPoint reads both values at the next hit test.
        _enterPassthroughActive = active;
        _enterPassthroughGlobalRect = enterGlobalRect;
    }

    /// <summary>
    /// Mirrors the owner panel's page and slots; saves and page controls go through its state.
    /// </summary>
    public void Follow(QuickAccessPanel owner)
    {
        // Stores the reference only. _Ready reads IsMirror to choose between mirror and owner
        // setup, so this call must come before the panel is ready.
        _stateOwner = owner;
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // The check keeps the list free of duplicates when a panel leaves and re-enters the tree.
        if (!LivePanels.Contains(this))
        {
            LivePanels.Add(this);
        }

        // On first entry the node is not ready yet, so _Ready does the binding; only later
        // re-entries bind here.
        if (IsMirror && IsNodeReady())
        {
            BindMirror(); // Re-entering the tree re-arms StateChanged, which _ExitTree dropped.
        }
    }

    public override void _Ready()
    {
        // Both owners and mirrors keep the world; mirrors use it only through
        // RefreshMacroExecution.
        _world = GameSession.Instance.World;
        if (IsMirror)
        {
            // Reads the owner's state directly, so the owner must already be ready. Mirrors
            // subscribe to no world events; they repaint only when the owner raises StateChanged.
            _state = _stateOwner._state;
            BuildUi();
            _btnPrev.Pressed += OnPrevPage;
            _btnNext.Pressed += OnNextPage;
            // Mirrors start in the embedded top-left layout; ApplyInventoryChrome can replace it
            // later.
            ApplyEmbeddedGridLayout();
            BindMirror();
            return;
        }

        // Starts from a blank state; DeferredStartup loads the character's saved state in its
        // place.
        _state = new QuickAccessState();
        BuildUi();
        RefreshPage();
        _btnPrev.Pressed += OnPrevPage;
        _btnNext.Pressed += OnNextPage;
        // Each subscription from here down is removed one for one in _ExitTree; a handler added
        // here needs a matching removal there.
        _world.PlayerChanged += OnPlayerChanged;
        _world.Inventory.Changed += RefreshPage;
        _world.ItemInfoChanged += OnItemVisualChanged;
        _world.ItemImageChanged += OnItemImageChanged;
        _world.ItemTextureAvailable += OnItemTextureAvailable;
        // Edit mode follows whichever source panel is open or dragging — re-evaluate when either changes.
        InventoryPanel.DragStateChanged += RefreshInteractionState;
        SkillsPanel.DragStateChanged += RefreshInteractionState;
        _world.InventoryChanged += OnWorldInventoryChanged;
        _world.GroundChanged += OnGroundChanged;
        _world.Magics.Changed += RefreshPage;
        ImageService.Instance.TextureAvailable += OnMagicTextureAvailable;
        GameSession.Instance.SkillMacroRunner.SpellStepChanged += OnSkillMacroStepChanged;
        GameLocale.Instance.LocaleChanged += OnIntroLocaleChanged;

        // Deferred to idle time at the end of this frame, so loading and the first input,
        // edit-mode and hint checks run after the ready pass of the rest of the tree.
        CallDeferred(MethodName.DeferredStartup);
    }

    private void DeferredStartup()
    {
        // Loads the state, or keeps it when the key is unchanged. Either way it marks the state
        // ready, so the hint check below can run.
        TryLoadCharacterState();
        RefreshInteractionState();
        RefreshPage();
    }

    /// <summary>
    /// World.InventoryChanged and Inventory.Changed are separate events; both repaint the page.
    /// </summary>
    private void OnWorldInventoryChanged() => RefreshPage();

    /// <summary>
    /// Re-evaluates input blocking, edit mode, the empty-slot intro and the mirrors.
    /// </summary>
    public void RefreshInteractionState()
    {
        // Input blocking comes first because edit mode and the hint button both depend on
        // IsInputBlocked. Mirrors are notified last, so they re-apply blocking from the same
        // conditions.
        UpdateInputBlocking();
        RefreshEditMode();
        UpdateEmptySlotIntro();
        NotifyMirrors();
    }

    /// <summary>
    /// Opening or closing the location ground panel changes IsInputBlocked, so the full interaction
    /// state is re-evaluated.
    /// </summary>
    private void OnGroundChanged() => RefreshInteractionState();

    /// <summary>Used for click/drop hit tests below; respects the ENTER shortcut when click-through is active.</summary>
    public override bool _HasPoint(Vector2 point)
    {
        if (_enterPassthroughActive && _enterPassthroughGlobalRect.Size != Vector2.Zero)
        {
            // The point arrives in local coordinates, while the passthrough rectangle is global,
            // so the point is converted first.
            Vector2 global = GetGlobalTransformWithCanvas() * point;
            if (_enterPassthroughGlobalRect.HasPoint(global))
            {
                return false; // Let the ENTER Button receive the click/hover.
            }
        }

        // Reporting a miss lets pointer events reach whatever lies beneath the panel while the
        // ground panel is open.
        if (IsInputBlocked())
        {
            return false; // Treat as a miss.
        }

        return base._HasPoint(point);
    }

    public override void _ExitTree()
    {
        // Removed first so the static drag helpers stop seeing this panel at once.
        LivePanels.Remove(this);

        if (IsMirror)
        {
            // The state and locale belong to the owner or autoload.
            if (_stateOwner is not null && GodotObject.IsInstanceValid(_stateOwner))
            {
                // When the owner has already been freed its event is gone with it, so there is
                // nothing to detach.
                _stateOwner.StateChanged -= OnOwnerStateChanged;
            }

            return;
        }

        // Runs before the _world check. Removing a handler that was never added does nothing for a
        // C# event.
        GameLocale.Instance.LocaleChanged -= OnIntroLocaleChanged;
        if (_world is null)
        {
            return; // Freed between frames before ever entering the tree.
        }

        // Saves before detaching, so the last slot or page change made before exit is kept; this
        // does nothing when there is no character key.
        PersistCharacterState();
        _world.PlayerChanged -= OnPlayerChanged;
        _world.Inventory.Changed -= RefreshPage;
        _world.ItemInfoChanged -= OnItemVisualChanged;
        _world.ItemImageChanged -= OnItemImageChanged;
        _world.ItemTextureAvailable -= OnItemTextureAvailable;
        _world.InventoryChanged -= OnWorldInventoryChanged;
        _world.GroundChanged -= OnGroundChanged;
        _world.Magics.Changed -= RefreshPage;
        ImageService.Instance.TextureAvailable -= OnMagicTextureAvailable;
        InventoryPanel.DragStateChanged -= RefreshInteractionState;
        SkillsPanel.DragStateChanged -= RefreshInteractionState;
        GameSession.Instance.SkillMacroRunner.SpellStepChanged -= OnSkillMacroStepChanged;
        // Closes any open conflict menu and releases the full-screen overlay region it held.
        CloseDropConflictMenu();
    }

    /// <summary>
    /// The step arguments are ignored; any step change repaints the execution state of all slots.
    /// </summary>
    private void OnSkillMacroStepChanged(int _, int __, int ___)
    {
        RefreshMacroExecution();
    }

    private void RefreshMacroExecution()
    {
        // Before _Ready the slot array holds nulls, so an early runner event must stop here.
        if (!IsNodeReady())
        {
            return;
        }

        SkillMacroRunner runner = GameSession.Instance.SkillMacroRunner;
        PlayerMagicList magics = _world.Magics;
        foreach (QuickAccessSlotView slot in _slots)
        {
            // Each slot works out its own execution display from the runner and the player's magic
            // list.
            slot.RefreshMacroExecution(runner, magics);
        }
    }

    /// <summary>
    /// Positions the panel in the layout's region (design space), centered horizontally and
    /// bottom-aligned in the height budget.
    /// </summary>
    public void ApplyRegionLayout(float left, float top, float width, float layoutHeightBudget, bool portraitRow = false)
    {
        // Stored for PlaceIntroContent, which chooses the side-by-side hint when the portrait row
        // is active.
        _portraitRowLayout = portraitRow;
        if (portraitRow)
        {
            ApplyPortraitRowLayout(width, layoutHeightBudget);
            LayoutIntroOverlay();
            return;
        }

        // The landscape band is a 3×3 grid at the largest slot size.
        _grid.Columns = 3;
        _slotSize = QuickAccessLayout.MaxSlotSize;

        Vector2 panelSize = QuickAccessLayout.ComputePanelSize(_slotSize);
        // A zero size from QuickAccessLayout hides the panel and skips the rest of the layout.
        if (panelSize == Vector2.Zero)
        {
            Visible = false;
            return;
        }

        Visible = true;
        ClipContents = false;
        CustomMinimumSize = Vector2.Zero;
        SizeFlagsHorizontal = SizeFlags.Fill;
        SizeFlagsVertical = SizeFlags.Fill;
        GrowHorizontal = GrowDirection.End;
        GrowVertical = GrowDirection.End;
        // The top-left preset pins the anchors, so the offsets below act as absolute edges in the
        // parent.
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        // Centers horizontally. Example: left 100, width 400, panel width 300 gives 100 + 50 =
        // 150. A panel wider than the region clamps to left and overhangs to the right.
        float panelLeft = left + Mathf.Max(0f, (width - panelSize.X) * 0.5f);
        // Example: top 20, budget 500, panel height 350 gives 20 + 150 = 170, so the panel's
        // bottom meets the band's bottom.
        float panelTop = top + Mathf.Max(0f, layoutHeightBudget - panelSize.Y); // Bottom-aligned in the band.
        OffsetLeft = panelLeft;
        OffsetTop = panelTop;
        OffsetRight = panelLeft + panelSize.X;
        OffsetBottom = panelTop + panelSize.Y;

        _grid.ClipContents = false;
        _grid.Columns = 3;
        _grid.CustomMinimumSize = Vector2.Zero;
        _grid.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _grid.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        // Restores the 8px gaps that the portrait (4px) or inventory (2px) layouts may have left
        // on the grid.
        _grid.AddThemeConstantOverride("h_separation", 8);
        _grid.AddThemeConstantOverride("v_separation", 8);
        ApplySlotSizes();

        _navRow.CustomMinimumSize = Vector2.Zero;
        _btnPrev.CustomMinimumSize = Vector2.Zero;
        _btnNext.CustomMinimumSize = Vector2.Zero;
        LayoutNavRow(panelSize.X, portraitRow: false);
        LayoutIntroOverlay();
    }

    private void ApplyPortraitRowLayout(float width, float layoutHeightBudget)
    {
        // Nine columns lay all the slots out in one row.
        _grid.Columns = 9;
        Visible = true;
        ClipContents = false;
        SetAnchorsPreset(LayoutPreset.FullRect);
        OffsetLeft = OffsetTop = OffsetRight = OffsetBottom = 0f;
        _grid.ClipContents = false;

        var host = GetParent() as Control;
        // Width comes from the parent when it exceeds 1px, else from this panel's own width capped
        // by the given width, else from the given width.
        float hostWidth = host is not null && host.Size.X > 1f ? host.Size.X
            : Size.X > 1f ? Mathf.Min(width, Size.X) : width;
        float hostHeight = host is not null && host.Size.Y > 1f ? host.Size.Y : layoutHeightBudget;
        // Scales against a fixed reference height; at that height the factor is 1 and the three
        // sizes below take their base values. Example: a 62px host gives factor 0.5, so the nav
        // row is 18, buttons 56 and slots 37.
        float factor = hostHeight > 1f ? hostHeight / 124f : 1f;
        float navRow = 36f * factor;
        float navBtnW = 112f * factor;
        float slotSize = 74f * factor;
        // Caps the slot so all nine fit across the host width.
        float portraitSlot = QuickAccessLayout.ComputePortraitSlotSize(hostWidth);
        if (portraitSlot > 1f)
        {
            slotSize = Mathf.Min(slotSize, portraitSlot);
        }

        // Height left under the nav row and margins. Example: a 124px host with factor 1 gives 124
        // − 36 − 8 − 4 = 76, so the slot stays at min(74, 76) = 74.
        float heightSlot = hostHeight - navRow - 8f - 4f * factor;
        if (heightSlot > 1f)
        {
            slotSize = Mathf.Min(slotSize, heightSlot);
        }

        // Floored to whole pixels and kept at 1 or more.
        _slotSize = Mathf.Max(1f, Mathf.Floor(slotSize));

        Vector2 size = QuickAccessLayout.ComputePortraitGridSize(_slotSize);
        if (size == Vector2.Zero)
        {
            Visible = false;
            return;
        }

        // The grid starts below the nav row with a 2×factor gap.
        ApplyPortraitSlotSizes(size, navRow + 2f * factor);
        LayoutPortraitNav(hostWidth, navBtnW, navRow, factor);
    }

    private void ApplyPortraitSlotSizes(Vector2 gridSize, float gridTop)
    {
        if (_slotSize <= 0f)
        {
            return;
        }

        // Top-left anchors so Position is the grid's offset content box (top edge below nav).
        float sidePadding = 10f;
        // Prefers the panel's own width, falling back to the grid plus 10px on each side; a parent
        // wider than 1px overrides both.
        float availW = Size.X > 1f ? Size.X : gridSize.X + sidePadding * 2f;
        if (GetParent() is Control hostParent && hostParent.Size.X > 1f)
        {
            availW = hostParent.Size.X;
        }

        // When the row would overflow, the slot size is worked out again from the available width
        // and the grid size follows it.
        if (gridSize.X > availW && availW > 1f)
        {
            _slotSize = QuickAccessLayout.ComputePortraitSlotSize(availW);
            gridSize = QuickAccessLayout.ComputePortraitGridSize(_slotSize);
        }

        // Centered and floored. Example: available 400, grid 330 gives floor(35) = 35.
        float gridLeft = Mathf.Floor(Mathf.Max(0f, availW - gridSize.X) * 0.5f);
        if (gridLeft + gridSize.X > availW)
        {
            gridLeft = Mathf.Max(0f, availW - gridSize.X);
        }

        _grid.ClipContents = false;
        _grid.SetAnchorsPreset(LayoutPreset.TopLeft);
        _grid.GrowHorizontal = GrowDirection.End;
        _grid.GrowVertical = GrowDirection.End;
        _grid.Position = new Vector2(gridLeft, gridTop);
        _grid.Size = gridSize;
        _grid.CustomMinimumSize = gridSize;
        // The portrait row uses 4px gaps instead of the landscape 8px.
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);

        foreach (QuickAccessSlotView slot in _slots)
        {
            slot.ApplySlotSize(_slotSize, locked: false);
        }
    }

    /// <summary>Route a slot write through the panel that owns the state.</summary>
    public void SetSlotEntry(int page, int slotIndex, QuickAccessEntry entry)
    {
        // Mirrors only forward; the owner does the bounds check, saves, repaints and notifies,
        // which reaches this mirror through StateChanged.
        if (IsMirror)
        {
            _stateOwner.SetSlotEntry(page, slotIndex, entry);
            return;
        }

        // Ten pages of nine slots; writes outside that range are dropped silently.
        if (page < 0 || page >= 10 || slotIndex < 0 || slotIndex >= 9)
        {
            return;
        }

        _state.SetSlot(page, slotIndex, entry);
        // Saved on every accepted write, not only on page changes or exit.
        PersistCharacterState();

        // A write to a page that is not shown changes only the stored state; it appears when that
        // page is selected.
        if (page == _state.CurrentPage)
        {
            _slots[slotIndex].SetEntry(entry);
        }

        RefreshEditMode();
        // Mirrors read the shared state again and repaint.
        NotifyMirrors();
    }

    /// <summary>
    /// The slot under <paramref name="globalPosition"/> or -1; nothing is hit while the panel is
    /// hidden or the intro covers the slots.
    /// </summary>
    public bool TryHitSlot(Vector2 globalPosition, out int slotIndex)
    {
        slotIndex = -1;
        // While a hint is up the grid is hidden, so no slot counts as hit.
        if (!Visible || IntroBlocksSlots)
        {
            return false;
        }

        // Returns the first slot whose global rectangle holds the point; grid cells do not
        // overlap, so at most one can match.
        for (int i = 0; i < _slots.Length; i++)
        {
            if (_slots[i].GetGlobalRect().HasPoint(globalPosition))
            {
                slotIndex = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same rules as TryHitSlot, but tested in screen space through CrossWindowDrag so that drags
    /// from another window can land.
    /// </summary>
    public bool TryHitSlotScreen(Vector2 screen, out int slotIndex)
    {
        slotIndex = -1;
        if (!Visible || IntroBlocksSlots)
        {
            return false;
        }

        for (int i = 0; i < _slots.Length; i++)
        {
            if (CrossWindowDrag.Hits(_slots[i], screen))
            {
                slotIndex = i;
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the point lies on the intro hint or on a slot, for drop rejection.</summary>
    public bool ContainsGridGlobalPoint(Vector2 globalPosition)
    {
        // Before _Ready neither the grid nor the hint exists.
        if (!Visible || !IsNodeReady())
        {
            return false;
        }

        // A point on the hint counts as inside the grid even though TryHitSlot reports no slot
        // while the hint is up.
        if (IntroHostContains(globalPosition))
        {
            return true;
        }

        return TryHitSlot(globalPosition, out _);
    }

    /// <returns>False when the drop missed every slot rectangle.</returns>
    public bool TryDropItem(Vector2 globalPosition, uint id, int modif, uint customImageId = 0)
    {
        // An id of 0 with no custom image has nothing to place; an entry with only a custom image
        // id is accepted.
        if ((id == 0 && customImageId == 0) || !TryHitSlot(globalPosition, out int slotIndex))
        {
            return false;
        }

        return ApplyItemDrop(globalPosition, slotIndex, id, modif, customImageId);
    }

    /// <summary>Screen-space variant of <see cref="TryDropItem"/> for cross-window drops (same process).</summary>
    public bool TryDropItemAtScreen(Vector2 screen, uint id, int modif, uint customImageId = 0)
    {
        if ((id == 0 && customImageId == 0) || !TryHitSlotScreen(screen, out int slotIndex))
        {
            return false;
        }

        // The screen point is converted to this panel's canvas so the conflict menu opens where
        // the drop landed.
        return ApplyItemDrop(CrossWindowDrag.CanvasOf(this, screen), slotIndex, id, modif, customImageId);
    }

    private bool ApplyItemDrop(Vector2 menuAnchor, int slotIndex, uint id, int modif, uint customImageId)
    {
        // Reads the page shown at drop time. An empty slot takes the item at once; an occupied one
        // opens the conflict menu.
        QuickAccessEntry existing = _state.GetSlot(_state.CurrentPage, slotIndex);
        if (!QuickAccessItemMacro.IsOccupied(existing))
        {
            SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessItemRef.CreateEntry(id, modif, customImageId));
            ClearDragHighlight();
            return true;
        }

        // Still returns true, so the caller treats the drop as consumed even if the player then
        // dismisses the menu.
        ShowDropConflictMenu(menuAnchor, slotIndex, existing, id, modif, customImageId);
        ClearDragHighlight();
        return true;
    }

    /// <returns>False when the drop missed every slot rectangle.</returns>
    public bool TryDropSkillSpell(Vector2 globalPosition, uint spellId)
    {
        // A spell id of 0 is rejected. Spell and macro drops overwrite any occupant with no
        // conflict menu.
        if (spellId == 0 || !TryHitSlot(globalPosition, out int slotIndex))
        {
            return false;
        }

        return ApplySpellDrop(slotIndex, spellId);
    }

    /// <summary>Screen-space variant of <see cref="TryDropSkillSpell"/> for cross-window drops (same process).</summary>
    public bool TryDropSkillSpellAtScreen(Vector2 screen, uint spellId)
    {
        if (spellId == 0 || !TryHitSlotScreen(screen, out int slotIndex))
        {
            return false;
        }

        return ApplySpellDrop(slotIndex, spellId);
    }

    private bool ApplySpellDrop(int slotIndex, uint spellId)
    {
        SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessSkillRef.CreateSpellEntry(spellId));
        ClearDragHighlight();
        return true;
    }

    public bool TryDropSkillMacro(Vector2 globalPosition, string macroName)
    {
        // Empty or whitespace-only macro names are rejected before any hit test.
        if (string.IsNullOrWhiteSpace(macroName) || !TryHitSlot(globalPosition, out int slotIndex))
        {
            return false;
        }

        return ApplyMacroDrop(slotIndex, macroName);
    }

    public bool TryDropSkillMacroAtScreen(Vector2 screen, string macroName)
    {
        if (string.IsNullOrWhiteSpace(macroName) || !TryHitSlotScreen(screen, out int slotIndex))
        {
            return false;
        }

        return ApplyMacroDrop(slotIndex, macroName);
    }

    private bool ApplyMacroDrop(int slotIndex, string macroName)
    {
        SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessSkillRef.CreateMacroEntry(macroName));
        ClearDragHighlight();
        return true;
    }

    /// <summary>
    /// Presents a small menu when dropping an item onto an occupied slot: replace the occupant or
    /// append the item to the slot's macro.
    /// </summary>
    private void ShowDropConflictMenu(Vector2 globalPosition, int slotIndex, QuickAccessEntry existing,
        uint id, int modif, uint customImageId)
    {
        // A second drop arriving while a menu is open replaces it rather than stacking menus.
        if (_dropConflictMenu is not null)
        {
            CloseDropConflictMenu();
        }

        // Loaded on first use and cached for later menus.
        _actionMenuScene ??= GD.Load<PackedScene>("res://scenes/actionmenu/action_menu.tscn");
        ActionMenu overlay = _actionMenuScene.Instantiate<ActionMenu>();
        // Closed (not Cancelled) so the overlay layer is always returned when it dismisses.
        overlay.Closed += CloseDropConflictMenu;
        _dropConflictMenu = overlay;

        // The actions read _state.CurrentPage when chosen, not when the menu opened, while
        // slotIndex and the item values are captured at drop time.
        var items = new List<RadialMenuItem>
        {
            // Replace the occupant outright.
            new("replace", GameLocale.Tr("QA_MACRO_REPLACE"),
                () => SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessItemRef.CreateEntry(id, modif, customImageId)))
        };
        // The second choice appends another reference, capped at four references.
        var refs = new List<QuickAccessMacroItemRef>();
        // The add option appears only when TryGetItemRefs reads the occupant's references and
        // finds fewer than four. When it fails for the occupant, only replace is offered.
        if (QuickAccessItemMacro.TryGetItemRefs(existing, refs) && refs.Count < 4)
        {
            items.Add(new RadialMenuItem("add_macro", GameLocale.Tr("QA_MACRO_ADD"),
                () =>
                {
                    // When TryAddToMacro refuses, nothing is written and the slot keeps its
                    // occupant.
                    if (QuickAccessItemMacro.TryAddToMacro(existing, id, modif, customImageId, out QuickAccessEntry next))
                    {
                        // The merged entry is normalized before it is stored and saved.
                        SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessItemMacro.NormalizeEntry(next));
                    }
                }));
        }

        // Host the menu on the full-screen overlay layer.
        GameScreen screen = GameScreen.Instance;
        // Without a game screen the menu cannot be shown, so it is freed and the slot is left as
        // it was.
        if (screen is null)
        {
            overlay.QueueFree();
            _dropConflictMenu = null;
            return;
        }

        // The overlay is attached before OpenAt, so the menu opens already inside the full-screen
        // layer.
        screen.MainLayout.ShowOverlay(OverlayRegion.FullScreen, overlay);
        overlay.OpenAt(globalPosition, items);
    }

    /// <summary>
    /// Dismisses the conflict menu and hands its overlay region back, whether an option was chosen or the
    /// player cancelled. Detaches before freeing so a re-entrant close cannot run twice.
    /// </summary>
    private void CloseDropConflictMenu()
    {
        if (_dropConflictMenu is null)
        {
            return;
        }

        ActionMenu menu = _dropConflictMenu;
        _dropConflictMenu = null;
        menu.Closed -= CloseDropConflictMenu;
        // The menu may already have been freed; the region is released either way.
        if (GodotObject.IsInstanceValid(menu))
        {
            menu.QueueFree();
        }

        // The region is released even when the menu node was already gone.
        GameScreen.Instance?.MainLayout.HideOverlay(OverlayRegion.FullScreen);
    }

    /// <summary>External drop preview; -1 clears.</summary>
    public void SetDragHighlight(int slotIndex)
    {
        // Repeated calls for the same slot during a drag cost nothing.
        if (_dragHighlightSlot == slotIndex)
        {
            return;
        }

        // The range check skips both -1 and -2; from -2 this path clears no slot, which is why
        // ClearDragHighlight handles -2 itself.
        if (_dragHighlightSlot >= 0 && _dragHighlightSlot < _slots.Length)
        {
            _slots[_dragHighlightSlot].SetDropHighlight(false);
        }

        _dragHighlightSlot = slotIndex;
        if (_dragHighlightSlot >= 0 && _dragHighlightSlot < _slots.Length)
        {
            _slots[_dragHighlightSlot].SetDropHighlight(true);
        }
    }

    /// <summary>Clears the highlight regardless of which slot held it.</summary>
    public void ClearDragHighlight()
    {
        // After HighlightEverySlot all nine slots are lit, so each is cleared one by one before
        // the marker returns to -1.
        if (_dragHighlightSlot == -2)
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                _slots[i].SetDropHighlight(false);
            }

            _dragHighlightSlot = -1;
            return;
        }

        SetDragHighlight(-1);
    }

    public void ClearSlot(int slotIndex)
    {
        // Goes through SetSlotEntry, so mirror forwarding, saving and repainting all apply.
        SetSlotEntry(_state.CurrentPage, slotIndex, QuickAccessEntry.Empty);
    }

    /// <summary>
    /// Activates the entry in one slot of the current page.
    /// </summary>
    public bool TryActivateSlot(int slotIndex)
    {
        // The null check covers calls made before BuildUi has filled the array.
        if (slotIndex < 0 || slotIndex >= _slots.Length || _slots[slotIndex] is null)
        {
            return false;
        }

        return _slots[slotIndex].TryActivate();
    }

    public void SelectPage(int pageIndex)
    {
        if (IsMirror)
        {
            _stateOwner.SelectPage(pageIndex);
            return;
        }

        // _state is null before _Ready. Pages outside 0 to 9 are ignored.
        if (_state is null || pageIndex < 0 || pageIndex >= 10)
        {
            return;
        }

        // Reselecting the shown page skips the save and repaint.
        if (_state.CurrentPage == pageIndex)
        {
            return;
        }

        _state.CurrentPage = pageIndex;
        SaveAndRefresh();
    }

    /// <summary>
    /// Switches every slot into or out of edit mode.
    /// </summary>
    public void RefreshEditMode()
    {
        // One flag applies to all nine slots; each slot view decides what edit mode means for its
        // entry.
        bool emptyIsInteractive = IsEditMode();
        foreach (QuickAccessSlotView slot in _slots)
        {
            slot.SetEditMode(emptyIsInteractive);
        }
    }

    /// <summary>
    /// Edit mode: the inventory or skills panel is open, no drag from either is active and input is not blocked.
    /// </summary>
    public static bool IsEditMode()
    {
        // Static, so every panel reaches the same answer for the same screen and drag state.
        if (IsInputBlocked())
        {
            return false;
        }

        GameScreen screen = GameScreen.Instance;
        if (screen is null)
        {
            return false;
        }

        // No edit mode while a drag from either source panel is under way.
        bool overlayOpen = screen.IsInventoryOpen || screen.IsSkillsOpen;
        // Example: inventory open with no drag gives true; the same with an inventory drag under
        // way gives false.
        return overlayOpen && !InventoryPanel.IsDragActive && !SkillsPanel.IsDragActive;
    }

    /// <summary>The open location ground panel disables slots so they cannot drop/move items behind the panel.</summary>
    private static bool IsInputBlocked()
    {
        // Returns false when there is no session yet.
        return GameSession.Instance?.World.LocationGround.IsPanelOpen ?? false;
    }

    private void UpdateInputBlocking()
    {
        bool blocked = IsInputBlocked();
        // Ignore removes the panel and grid from mouse picking; Pass lets them take events and
        // hand unhandled ones to their parents.
        MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Pass;
        _grid.MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Pass;
        ApplyNavRowInputFilter();
        foreach (QuickAccessSlotView slot in _slots)
        {
            slot.SetInputBlocked(blocked);
        }
    }

    private void ApplyNavRowInputFilter()
    {
        // Runs from paths that may come before BuildUi, so it waits for the nav row.
        if (!IsNodeReady() || _navRow is null)
        {
            return;
        }

        bool blocked = IsInputBlocked();
        _navRow.MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Pass;
        // Stop keeps button clicks from reaching controls beneath the panel.
        _btnPrev.MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        _btnNext.MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        _pageLabel.MouseFilter = MouseFilterEnum.Ignore;
        // The hint panel and its button follow the same blocking.
        ApplyIntroInputFilter();
    }

    /// <summary>
    /// Fixed tree: sizing goes through layout properties, never node swapping.
    /// </summary>
    private void BuildUi()
    {
        // 3×3 slot grid.
        _grid = new GridContainer
        {
            MouseFilter = MouseFilterEnum.Pass
        };
        // These gaps match the landscape layout's defaults.
        _grid.AddThemeConstantOverride("h_separation", 8);
        _grid.AddThemeConstantOverride("v_separation", 8);
        _grid.Columns = 3;
        AddChild(_grid);

        // Slots are added in index order, so row-major grid positions match slot indices.
        // Configure hands each slot its index and this panel.
        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = new QuickAccessSlotView();
            slot.Configure(i, this);
            _grid.AddChild(slot);
            _slots[i] = slot;
        }

        // Top bar: back | "n/n" | forward.
        _navRow = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Pass
        };
        _navRow.AddThemeConstantOverride("separation", 8);
        _navRow.Alignment = BoxContainer.AlignmentMode.Center;
        AddChild(_navRow);

        // Text arrows serve until ApplyInventoryChrome swaps them for icons.
        _btnPrev = CreateNavButton("←");
        _pageLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // Landscape typography; the portrait and inventory layouts override the size and colour.
        _pageLabel.AddThemeFontOverride("font", V6Ui.TitleMediumFont);
        _pageLabel.AddThemeFontSizeOverride("font_size", 16);
        _pageLabel.AddThemeColorOverride("font_color", V6Ui.HeadingColor);
        _btnNext = CreateNavButton("→");

        _navRow.AddChild(_btnPrev);
        _navRow.AddChild(_pageLabel);
        _navRow.AddChild(_btnNext);

        // The hint panel is added after the grid and nav row, and its ZIndex of 2 also places it
        // above them.
        BuildIntroUi();
    }

    private static Button CreateNavButton(string text)
    {
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(52f, 44f),
            FocusMode = FocusModeEnum.None
        };
        button.AddThemeFontSizeOverride("font_size", 26);
        return button;
    }

    private void ApplySlotSizes()
    {
        if (_slotSize <= 0f)
        {
            return;
        }

        Vector2 grid = QuickAccessLayout.ComputeGridSize(_slotSize);
        const float navH = 44f;
        const float navGap = 8f;
        const float edgePad = 10f;

        // The grid sits 10px from the left edge, below a 44px nav row and an 8px gap, so its top
        // is at 52.
        _grid.SetAnchorsPreset(LayoutPreset.TopLeft);
        _grid.Position = new Vector2(edgePad, navH + navGap);
        _grid.Size = grid;
        _grid.CustomMinimumSize = grid;

        foreach (QuickAccessSlotView slot in _slots)
        {
            slot.ApplySlotSize(_slotSize, locked: false);
        }
    }

    private void LayoutNavRow(float panelWidth, bool portraitRow)
    {
        // ApplyRegionLayout and ApplyEmbeddedGridLayout both call this with portraitRow false,
        // which yields a 44px row with 52px buttons matching ApplySlotSizes.
        float rowH = portraitRow ? QuickAccessLayout.PortraitNavRowHeight : 44f;
        float navBtnW = portraitRow ? QuickAccessLayout.PortraitNavButtonWidth : 52f;

        ApplyNavTypography(portraitRow);
        _pageLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Kept at least 1px wide.
        var navSize = new Vector2(Mathf.Max(1f, panelWidth), rowH);
        _navRow.SetAnchorsPreset(LayoutPreset.TopLeft);
        _navRow.SizeFlagsHorizontal = SizeFlags.Fill;
        _navRow.CustomMinimumSize = navSize;
        _navRow.Size = navSize;
        _navRow.Position = Vector2.Zero;

        var navBtnSize = new Vector2(navBtnW, rowH);
        _btnPrev.CustomMinimumSize = navBtnSize;
        _btnNext.CustomMinimumSize = navBtnSize;
        _btnPrev.Size = navBtnSize;
        _btnNext.Size = navBtnSize;
        _btnPrev.Visible = true;
        _btnNext.Visible = true;
        _pageLabel.Visible = true;
        // Forcing the label visible would undo the ENTER suppression, so the alpha is applied
        // again.
        ApplyPageLabelVisibility();
    }

    private void ApplyNavTypography(bool portraitRow)
    {
        int labelSize = portraitRow ? QuickAccessLayout.PortraitNavLabelFontSize : 16;
        int buttonSize = portraitRow ? QuickAccessLayout.PortraitNavButtonFontSize : 26;
        _pageLabel.AddThemeFontSizeOverride("font_size", labelSize);
        _btnPrev.AddThemeFontSizeOverride("font_size", buttonSize);
        _btnNext.AddThemeFontSizeOverride("font_size", buttonSize);
    }

    private void LayoutPortraitNav(float hostWidth, float buttonWidth, float rowHeight, float factor)
    {
        ApplyNavTypography(portraitRow: true);
        // Example: factor 0.5 gives round(9) = 9, raised to 12; factor 1.5 gives 27.
        int portraitFont = Mathf.Max(12, Mathf.RoundToInt(18f * factor));
        _pageLabel.AddThemeFontSizeOverride("font_size", portraitFont);
        _pageLabel.AddThemeColorOverride("font_color", new Color(0.902f, 0.753f, 0.486f));
        _btnPrev.AddThemeFontSizeOverride("font_size", portraitFont);
        _btnNext.AddThemeFontSizeOverride("font_size", portraitFont);
        float labelWidth = 64f * factor;
        _pageLabel.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _pageLabel.CustomMinimumSize = new Vector2(labelWidth, rowHeight);

        var navBtnSize = new Vector2(buttonWidth, rowHeight);
        _btnPrev.CustomMinimumSize = navBtnSize;
        _btnNext.CustomMinimumSize = navBtnSize;
        _btnPrev.Size = navBtnSize;
        _btnNext.Size = navBtnSize;
        _btnPrev.Visible = true;
        _btnNext.Visible = true;
        _pageLabel.Visible = true;

        // The row wraps its three children and is centered on the host strip.
        float rowWidth = buttonWidth * 2f + labelWidth + 16f * factor;
        _navRow.SetAnchorsPreset(LayoutPreset.TopLeft);
        _navRow.Alignment = BoxContainer.AlignmentMode.Center;
        _navRow.CustomMinimumSize = new Vector2(rowWidth, rowHeight);
        _navRow.Size = new Vector2(rowWidth, rowHeight);
        _navRow.Position = new Vector2(Mathf.Max(0f, (hostWidth - rowWidth) * 0.5f), 2f * factor);
        ApplyPageLabelVisibility();
    }

    private void OnPrevPage()
    {
        if (IsMirror)
        {
            // Forwards the new page to the owner; SelectPage ignores a result below 0.
            _stateOwner.SelectPage(_state.CurrentPage - 1);
            return;
        }

        // Page 0 is the first page, so the back button stops there.
        if (_state.CurrentPage <= 0)
        {
            return;
        }

        _state.CurrentPage--;
        SaveAndRefresh();
    }

    private void OnNextPage()
    {
        if (IsMirror)
        {
            _stateOwner.SelectPage(_state.CurrentPage + 1);
            return;
        }

        // Page 9 is the tenth and last page.
        if (_state.CurrentPage >= 9)
        {
            return;
        }

        _state.CurrentPage++;
        SaveAndRefresh();
    }

    private void BindMirror()
    {
        if (_stateOwner is null)
        {
            return;
        }

        // Removing before adding keeps exactly one subscription when this runs both from _Ready
        // and on a later tree re-entry.
        _stateOwner.StateChanged -= OnOwnerStateChanged;
        _stateOwner.StateChanged += OnOwnerStateChanged;
        // Syncs at once instead of waiting for the owner's next change.
        OnOwnerStateChanged();
    }

    private void OnOwnerStateChanged()
    {
        if (_stateOwner is null || !IsNodeReady())
        {
            return; // Freed, or not entered yet — _Ready binds once ready.
        }

        // Re-reads the reference because the owner replaces its state object when the character
        // changes.
        _state = _stateOwner._state;
        RefreshPage();
        UpdateInputBlocking();
    }

    private void NotifyMirrors()
    {
        // Only owners raise the event; a mirror has no subscribers of its own.
        if (!IsMirror)
        {
            StateChanged?.Invoke();
        }
    }

    /// <summary>
    /// Lays the panel out in the inventory window's frame: the page nav strip on top, then the
    /// nine 75px slots in a centered 3-column grid with 2px gaps.
    /// </summary>
    public void ApplyInventoryChrome(float width, float height)
    {
        if (_grid is null)
        {
            return; // Built in ready; the owner can never beat it, but never dereference blind.
        }

        _portraitRowLayout = false;
        // The inventory frame uses a fixed 75px slot instead of the layout helper's size.
        _slotSize = 75f;

        Visible = true;
        ClipContents = false;
        CustomMinimumSize = new Vector2(width, height);
        Size = CustomMinimumSize;
        SetAnchorsPreset(LayoutPreset.TopLeft);
        Position = Vector2.Zero;

        StyleInventoryNavButton(_btnPrev, WindowUi.ArrowLeft);
        StyleInventoryNavButton(_btnNext, WindowUi.ArrowRight);
        _pageLabel.AddThemeFontOverride("font", LoginDesign.ScBold);
        _pageLabel.AddThemeFontSizeOverride("font_size", 20);
        _pageLabel.AddThemeColorOverride("font_color", WindowUi.PageLabelColor);

        const float gap = 2f;
        // Three slots and two gaps: 3 × 75 + 2 × 2 = 229. Example: a 300px frame gives a left edge
        // of 35.5.
        float gridW = 3f * _slotSize + 2f * gap;
        float gridH = 3f * _slotSize + 2f * gap;
        float gridLeft = (width - gridW) * 0.5f;
        // The grid starts at 60, below the nav row that spans 4 to 52.
        const float gridTop = 60f;

        _grid.Columns = 3;
        _grid.AddThemeConstantOverride("h_separation", (int)gap);
        _grid.AddThemeConstantOverride("v_separation", (int)gap);
        _grid.Position = new Vector2(gridLeft, gridTop);
        _grid.Size = new Vector2(gridW, gridH);
        _grid.CustomMinimumSize = _grid.Size;

        foreach (QuickAccessSlotView slot in _slots)
        {
            slot.ApplySlotSize(_slotSize, locked: false);
        }

        const float navY = 4f;
        const float navH = 48f;
        const float navX = 12f;

        // The nav row is inset 12px on both sides and spans the rest of the width.
        _navRow.Position = new Vector2(navX, navY);
        _navRow.Size = new Vector2(width - 2f * navX, navH);
        _navRow.CustomMinimumSize = _navRow.Size;
        _btnPrev.CustomMinimumSize = new Vector2(56f, navH);
        _btnNext.CustomMinimumSize = new Vector2(56f, navH);
        LayoutIntroOverlay();
    }

    /// <summary>
    /// Square arrow buttons: icon only, in the square button theme.
    /// </summary>
    private static void StyleInventoryNavButton(Button button, Texture2D icon)
    {
        button.Text = "";
        button.Icon = icon;
        GameButtonTheme.Apply(button, "BtnSquare");
        button.AddThemeConstantOverride("icon_max_width", 24);
    }

    /// <summary>
    /// Lays the panel out at full slot size in its parent's top-left corner, nav row above the
    /// 3-column grid.
    /// </summary>
    public void ApplyEmbeddedGridLayout()
    {
        if (_grid is null)
        {
            return; // Built in ready; the owner can never beat it, but never dereference blind.
        }

        _portraitRowLayout = false;
        _slotSize = QuickAccessLayout.MaxSlotSize;
        // Sized like the landscape band, but pinned to the parent's origin instead of centered in
        // a region.
        Vector2 panelSize = QuickAccessLayout.ComputePanelSize(_slotSize);
        if (panelSize == Vector2.Zero)
        {
            Visible = false;
            return;
        }

        Visible = true;
        ClipContents = false;
        CustomMinimumSize = panelSize;
        // ShrinkBegin stops a parent container from stretching the panel past its computed size.
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopLeft);
        OffsetLeft = 0f;
        OffsetTop = 0f;
        OffsetRight = panelSize.X;
        OffsetBottom = panelSize.Y;
        ApplySlotSizes();
        LayoutNavRow(panelSize.X, portraitRow: false);
        LayoutIntroOverlay();
    }

    /// <summary>The live, visible quick-access panel with a slot under the point. A mirror wins
    /// at once; a non-mirror panel is skipped where an open inventory or skills window covers
    /// the point (only for canvas-space drags).</summary>
    public static QuickAccessPanel FindHit(Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        QuickAccessPanel bandFallback = null;
        for (int i = 0; i < LivePanels.Count; i++)
        {
            QuickAccessPanel panel = LivePanels[i];
            // Freed or hidden panels cannot take drops and are skipped.
            if (!GodotObject.IsInstanceValid(panel) || !panel.IsVisibleInTree())
            {
                continue;
            }

            // Screen-space drags test with CrossWindowDrag; canvas drags test with global
            // rectangles.
            bool hit = screenDrag
                ? panel.TryHitSlotScreen(screen, out _)
                : panel.TryHitSlot(globalPosition, out _);
            if (!hit)
            {
                continue;
            }
            // The coverage check applies only to canvas-space drags.
            if (!screenDrag && !panel.IsMirror && IsCoveredByInventory(globalPosition))
            {
                continue; // The open window's mirror owns this area.
            }
            // The first mirror hit is returned at once. A hit non-mirror is only remembered, so
            // the last one found is returned when no mirror was hit.
            if (panel.IsMirror)
            {
                return panel;
            }

            bandFallback = panel;
        }

        return bandFallback;
    }

    // Whether an inventory or skills window holding a visible mirror covers the point.
    private static bool IsCoveredByInventory(Vector2 globalPosition)
    {
        for (int i = 0; i < LivePanels.Count; i++)
        {
            QuickAccessPanel panel = LivePanels[i];
            if (!panel.IsMirror || !panel.IsVisibleInTree())
            {
                continue;
            }

            Node ancestor = panel;
            // Climbs to the nearest InventoryPanel or SkillsPanel. A mirror under neither ends
            // with null and fails the test below.
            while (ancestor is not null and not InventoryPanel and not SkillsPanel)
            {
                ancestor = ancestor.GetParent();
            }

            // The whole window rectangle counts, not just the mirror's grid, so a non-mirror band
            // beneath any part of the window is skipped.
            if (ancestor is Control owner && owner.GetGlobalRect().HasPoint(globalPosition))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>While dragging, highlight the slot under the point and clear every other panel.
    /// The panel under the point is hit-tested exactly as the drop will be, so the preview can
    /// never paint a slot the drop would reject.</summary>
    public static void HighlightDropTarget(Vector2 globalPosition, Vector2 screen, bool screenDrag)
    {
        QuickAccessPanel target = FindHit(globalPosition, screen, screenDrag);
        int slotIndex = -1;
        if (target is not null)
        {
            if (screenDrag)
            {
                // FindHit discards the slot index, so the same hit test runs again to get it.
                target.TryHitSlotScreen(screen, out slotIndex);
            }
            else
            {
                target.TryHitSlot(globalPosition, out slotIndex);
            }
        }

        for (int i = 0; i < LivePanels.Count; i++)
        {
            QuickAccessPanel panel = LivePanels[i];
            if (!GodotObject.IsInstanceValid(panel))
            {
                continue;
            }

            // Only the target panel keeps a lit slot; all others are cleared, including any that
            // were lit by HighlightEverySlot.
            if (ReferenceEquals(panel, target) && slotIndex >= 0)
            {
                panel.SetDragHighlight(slotIndex);
            }
            else
            {
                panel.ClearDragHighlight();
            }
        }
    }

    /// <summary>Highlights every slot of every live, visible panel at once.</summary>
    public static void HighlightEverySlot()
    {
        for (int i = 0; i < LivePanels.Count; i++)
        {
            QuickAccessPanel panel = LivePanels[i];
            if (GodotObject.IsInstanceValid(panel) && panel.IsVisibleInTree())
            {
                for (int j = 0; j < panel._slots.Length; j++)
                {
                    panel._slots[j].SetDropHighlight(true);
                }

                // The -2 marker tells ClearDragHighlight to clear all nine slots at once.
                panel._dragHighlightSlot = -2;
            }
        }
    }

    public static void ClearAllDragHighlights()
    {
        // Hidden panels are cleared too, so no stale highlight shows when one becomes visible.
        for (int i = 0; i < LivePanels.Count; i++)
        {
            if (!GodotObject.IsInstanceValid(LivePanels[i]))
            {
                continue;
            }

            LivePanels[i].ClearDragHighlight();
        }
    }

    public static bool TryDropItemOnHit(Vector2 globalPosition, Vector2 screen, bool screenDrag,
        uint id, int modif, uint customImageId)
    {
        // A null target means no live panel has a slot under the pointer, so the drop is reported
        // as missed.
        QuickAccessPanel target = FindHit(globalPosition, screen, screenDrag);
        if (target is null)
        {
            return false;
        }

        return screenDrag
            ? target.TryDropItemAtScreen(screen, id, modif, customImageId)
            : target.TryDropItem(globalPosition, id, modif, customImageId);
    }

    public static bool TryDropSpellOnHit(Vector2 globalPosition, Vector2 screen, bool screenDrag, uint spellId)
    {
        QuickAccessPanel target = FindHit(globalPosition, screen, screenDrag);
        if (target is null)
        {
            return false;
        }

        return screenDrag
            ? target.TryDropSkillSpellAtScreen(screen, spellId)
            : target.TryDropSkillSpell(globalPosition, spellId);
    }

    public static bool TryDropMacroOnHit(Vector2 globalPosition, Vector2 screen, bool screenDrag, string macroName)
    {
        QuickAccessPanel target = FindHit(globalPosition, screen, screenDrag);
        if (target is null)
        {
            return false;
        }

        return screenDrag
            ? target.TryDropSkillMacroAtScreen(screen, macroName)
            : target.TryDropSkillMacro(globalPosition, macroName);
    }

    private void SaveAndRefresh()
    {
        // Saves before repainting; the repaint also notifies mirrors.
        PersistCharacterState();
        RefreshPage();
    }

    private void OnPlayerChanged() => TryLoadCharacterState();

    private void TryLoadCharacterState()
    {
        // The key pairs the account login with the player ID, so each character has its own saved
        // bar.
        string key = ClientDataPaths.BuildCharacterKey(_world.AccountLogin, _world.Player.ID);
        // An unchanged key keeps the in-memory state; it only marks the state ready and re-checks
        // the hint.
        if (key == _characterKey)
        {
            NoteQuickAccessStateReady();
            UpdateEmptySlotIntro();
            return;
        }

        // Saves the outgoing character under the old key before switching.
        PersistCharacterState();
        _characterKey = key;
        // The magic list is bound to the same key as the bar.
        _world.Magics.BindCharacter(_characterKey);
        // An empty key gives a blank state that PersistCharacterState will not save.
        _state = string.IsNullOrEmpty(_characterKey) ? new QuickAccessState() : QuickAccessStore.Load(_characterKey);
        // Marks the state ready and drops a showing hint if the loaded state holds entries.
        SyncIntroAfterStateLoad();
        RefreshPage();
        UpdateEmptySlotIntro();
    }

    private void PersistCharacterState()
    {
        if (string.IsNullOrEmpty(_characterKey))
        {
            return;
        }

        // Writes the full state, all ten pages and the current page, under the character key.
        QuickAccessStore.Save(_characterKey, _state);
    }

    /// <summary>
    /// Any quick-access entry may reference this item as part of a multi-item macro; repaint
    /// when the current page uses it.
    /// </summary>
    private void OnItemVisualChanged(uint itemId, int modif)
    {
        // Repaints only when a slot on the shown page refers to this exact id and modifier pair.
        if (!CurrentPageUsesItem(itemId, modif))
        {
            return;
        }

        RefreshPage();
    }

    private void OnItemImageChanged(uint itemId, int modif, uint _)
    {
        if (!CurrentPageUsesItem(itemId, modif))
        {
            return;
        }

        RefreshPage();
    }

    private void OnItemTextureAvailable(uint imageId)
    {
        // Matches a slot's custom image or the image of the item it refers to.
        if (!CurrentPageUsesImage(imageId))
        {
            return;
        }

        RefreshPage();
    }

    private void OnMagicTextureAvailable(ImageCategory category, uint _)
    {
        // Any magic texture repaints the page, with no check of which slots use it.
        if (category == ImageCategory.Magic)
        {
            RefreshPage();
        }
    }

    private void RefreshPage()
    {
        // Clamped and written back. Example: a loaded page of 12 becomes 9.
        int page = Mathf.Clamp(_state.CurrentPage, 0, 9);
        _state.CurrentPage = page;
        // Shown 1-based: page 0 reads "1/10".
        _pageLabel.Text = $"{page + 1}/10";
        _btnPrev.Disabled = page <= 0;
        _btnNext.Disabled = page >= 9;
        for (int i = 0; i < _slots.Length; i++)
        {
            _slots[i].SetEntry(_state.GetSlot(page, i));
        }

        // Entries are set before edit mode and macro execution are re-applied, and mirrors hear of
        // it last.
        RefreshEditMode();
        RefreshMacroExecution();
        ApplyPageLabelVisibility();
        NotifyMirrors();
    }

    private void ApplyPageLabelVisibility()
    {
        if (_pageLabel is null)
        {
            return;
        }

        // Alpha 0 hides the text but keeps its slot in the row layout.
        _pageLabel.Modulate = _pageLabelSuppressedByEnter
            ? new Color(1f, 1f, 1f, 0f)
            : Colors.White;
    }

    /// <summary>Repaints the current page on demand.</summary>
    public void ForceRefreshPage()
    {
        RefreshPage();
    }

    private bool CurrentPageUsesItem(uint itemId, int modif)
    {
        if (_state is null)
        {
            return false;
        }

        int page = _state.CurrentPage;
        // Each of the nine slots may hold several item references; the scan stops at the first
        // match.
        for (int i = 0; i < 9; i++)
        {
            if (!QuickAccessItemMacro.TryGetItemRefs(_state.GetSlot(page, i), _pageItemRefs))
            {
                continue;
            }

            for (int j = 0; j < _pageItemRefs.Count; j++)
            {
                if (_pageItemRefs[j].Id == itemId && _pageItemRefs[j].Modif == modif)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool CurrentPageUsesImage(uint imageId)
    {
        // Image id 0 never counts as a match.
        if (imageId == 0 || _state is null)
        {
            return false;
        }

        int page = _state.CurrentPage;
        for (int i = 0; i < 9; i++)
        {
            if (!QuickAccessItemMacro.TryGetItemRefs(_state.GetSlot(page, i), _pageItemRefs))
            {
                continue;
            }

            for (int j = 0; j < _pageItemRefs.Count; j++)
            {
                QuickAccessMacroItemRef entry = _pageItemRefs[j];
                if (entry.CustomImageId == imageId)
                {
                    return true;
                }

                // Also matches through the item's resolved info, skipping items whose info is
                // empty.
                if (_world.Items.TryGet(entry.Id, entry.Modif, out ItemInfo resolved) && !resolved.IsEmpty
                    && resolved.ImageId == imageId)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void BuildIntroUi()
    {
        var introStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.12f, 0.12f, 0.14f, 0.96f),
            BorderColor = new Color(0.45f, 0.42f, 0.32f, 1f),
            AntiAliasing = false
        };
        introStyle.BorderWidthTop = introStyle.BorderWidthBottom = introStyle.BorderWidthLeft = introStyle.BorderWidthRight = 1;

        // Hidden at first. Stop keeps clicks on the hint from reaching the grid or parents, and
        // ClipContents keeps its content inside the grid rectangle.
        _introHost = new Panel
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ClipContents = true,
            ZIndex = 2
        };
        _introHost.AddThemeStyleboxOverride("panel", introStyle);
        AddChild(_introHost);

        _introLabel = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true, // Keeps any glyph overflow from bleeding past this panel's edge
            MouseFilter = MouseFilterEnum.Ignore
        };
        _introLabel.AddThemeColorOverride("font_color", IntroTextColor);
        _introHost.AddChild(_introLabel);

        // Sizes here are starting values; PlaceIntroButton sets font, height and size on each
        // layout.
        _introButton = new StandardButton
        {
            Text = GameLocale.Tr("QA_INTRO_OK"),
            Variant = StandardButtonVariant.Green,
            FontSize = IntroFontMax,
            ButtonHeight = 32f,
            FitHeight = true,
            LockWidth = true
        };
        _introButton.Pressed += OnIntroDismissPressed;
        _introHost.AddChild(_introButton);
    }

    private void OnIntroLocaleChanged()
    {
        // Text is translated again before layout, because new text length changes which font size
        // fits.
        RefreshIntroText();
        LayoutIntroOverlay();
    }

    private void UpdateEmptySlotIntro()
    {
        // Mirrors never show the hint, and nothing is judged before the character state is ready.
        if (IsMirror || !_quickAccessStateReady || _introHost is null)
        {
            return;
        }

        GameScreen screen = GameScreen.Instance;
        bool inventoryOpen = screen?.IsInventoryOpen ?? false;
        bool skillsOpen = screen?.IsSkillsOpen ?? false;
        // A hint ends when its own window closes.
        if (_intro == QuickAccessIntroKind.Items && !inventoryOpen)
        {
            _intro = QuickAccessIntroKind.None;
        }

        if (_intro == QuickAccessIntroKind.Spells && !skillsOpen)
        {
            _intro = QuickAccessIntroKind.None;
        }

        // A rising edge means open now but closed at the previous check. Items is tried first, so
        // when both windows open together the items hint wins and the spells hint stays armed.
        TryBeginIntro(inventoryOpen && !_inventoryWasOpen, ref _inventoryIntroArmed, QuickAccessIntroKind.Items);
        TryBeginIntro(skillsOpen && !_skillsWasOpen, ref _skillsIntroArmed, QuickAccessIntroKind.Spells);
        // Stored for the next rising-edge test.
        _inventoryWasOpen = inventoryOpen;
        _skillsWasOpen = skillsOpen;

        // A drag from either window removes the hint so the slots can take the drop.
        if (_intro != QuickAccessIntroKind.None && (InventoryPanel.IsDragActive || SkillsPanel.IsDragActive))
        {
            _intro = QuickAccessIntroKind.None;
        }

        ApplyIntroPresentation();
    }

    private void TryBeginIntro(bool rising, ref bool armed, QuickAccessIntroKind kind)
    {
        if (!rising || !armed)
        {
            return;
        }

        // Any filled slot on any page disarms this window's hint for good.
        if (!AreAllQuickAccessSlotsEmpty())
        {
            armed = false;
            return;
        }

        // Another hint is showing, so this one stays armed and may start on the next rising edge.
        if (_intro != QuickAccessIntroKind.None)
        {
            return;
        }

        armed = false;
        _intro = kind;
    }

    private void OnIntroDismissPressed()
    {
        if (_intro == QuickAccessIntroKind.None)
        {
            return;
        }

        // Dismissing does not re-arm either hint.
        _intro = QuickAccessIntroKind.None;
        ApplyIntroPresentation();
    }

    private void ApplyIntroPresentation()
    {
        if (_introHost is null)
        {
            return;
        }

        bool show = _intro != QuickAccessIntroKind.None;
        _introHost.Visible = show;
        if (_grid is not null)
        {
            // The grid is hidden while the hint shows, and IntroBlocksSlots refuses hits for the
            // same period.
            _grid.Visible = !show;
        }

        if (show)
        {
            RefreshIntroText();
        }

        ApplyIntroInputFilter();
        LayoutIntroOverlay();
    }

    private void RefreshIntroText()
    {
        if (_introLabel is null || _introButton is null)
        {
            return;
        }

        // None yields an empty label.
        _introLabel.Text = _intro switch
        {
            QuickAccessIntroKind.Items => GameLocale.Tr("QA_INTRO_ITEMS"),
            QuickAccessIntroKind.Spells => GameLocale.Tr("QA_INTRO_SPELLS"),
            _ => ""
        };
        _introLabel.AddThemeColorOverride("font_color", IntroTextColor);

        _introButton.Text = GameLocale.Tr("QA_INTRO_OK");
    }

    private void ApplyIntroInputFilter()
    {
        if (_introHost is null)
        {
            return;
        }

        bool inputBlocked = IsInputBlocked();
        // While input is blocked the hint lets pointer events through and its button is disabled.
        _introHost.MouseFilter = inputBlocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        if (_introButton is not null)
        {
            _introButton.Disabled = inputBlocked;
        }
    }

    private void LayoutIntroOverlay()
    {
        // Runs only while the hint is visible, since its size comes from the grid.
        if (_introHost is null || !_introHost.Visible || _grid is null)
        {
            return;
        }

        Vector2 gridSize = _grid.Size;
        // A grid not yet sized leaves the hint as it is.
        if (gridSize.X < 1f || gridSize.Y < 1f)
        {
            return;
        }

        _introHost.SetAnchorsPreset(LayoutPreset.TopLeft);
        _introHost.GrowHorizontal = GrowDirection.End;
        _introHost.GrowVertical = GrowDirection.End;
        // The hint covers exactly the grid's rectangle.
        _introHost.Position = _grid.Position;
        _introHost.Size = gridSize;
        _introHost.CustomMinimumSize = Vector2.Zero;

        PlaceIntroContent(gridSize);
    }

    private void PlaceIntroContent(Vector2 bounds)
    {
        // Padding is 4% of the shorter side, clamped to 4–8px. Example: 229×229 gives 9.16,
        // clamped to 8.
        float pad = Mathf.Clamp(Mathf.Min(bounds.X, bounds.Y) * 0.04f, 4f, 8f);

        // Side by side in portrait, or for a short wide area. Example: 300×100 passes, since 100 <
        // 110 and 300 > 180.
        if ( _portraitRowLayout || (bounds.Y < 110f && bounds.X > bounds.Y * 1.8f))
        {
            PlaceIntroSideBySide(bounds, pad);
            return;
        }

        PlaceIntroStacked(bounds, pad);
    }

    private void PlaceIntroStacked(Vector2 bounds, float pad)
    {
        // Button height is 16% of the height, clamped to 26–34. Example: 229 tall gives 36.6,
        // clamped to 34.
        float button = Mathf.Clamp(bounds.Y * 0.16f, 26f, 34f);
        float gap = 6f;
        // Example: 229×229 with pad 8 and button 34 leaves text bounds of 213 × (229 − 16 − 34 −
        // 6) = 213 × 173.
        var textBounds = new Vector2(
            Mathf.Max(8f, bounds.X - pad * 2f),
            Mathf.Max(8f, bounds.Y - pad * 2f - button - gap));

        int font = FitIntroFont(textBounds, IntroFontMax);
        PlaceIntroLabel(new Vector2(pad, pad), textBounds, font);

        // Narrower than the text column so the button reads as a control, not a banner.
        float buttonWidth = Mathf.Min(textBounds.X, Mathf.Max(92f, textBounds.X * 0.62f));
        PlaceIntroButton(
            new Vector2(pad + (textBounds.X - buttonWidth) * 0.5f, pad + textBounds.Y + gap),
            new Vector2(buttonWidth, button),
            font,
            IntroFontMax);
    }

    private void PlaceIntroSideBySide(Vector2 bounds, float pad)
    {
        bool portraitIntro = _portraitRowLayout;
        // Example for the landscape case: a width of 300 gives 78, raised to the 84px minimum.
        float button = portraitIntro
            ? Mathf.Clamp(bounds.X * 0.32f, PortraitUi.Px(150f), bounds.X * 0.42f)
            : Mathf.Clamp(bounds.X * 0.26f, 84f, 132f);
        float gap = portraitIntro ? Mathf.Max(8f, pad) : 8f;

        // Example: 300×100 with pad 4 and an 84px button leaves 300 − 8 − 84 − 8 = 200 wide by 92
        // tall.
        var textBounds = new Vector2(
            Mathf.Max(8f, bounds.X - pad * 2f - button - gap),
            Mathf.Max(8f, bounds.Y - pad * 2f));

        int fontMax = portraitIntro ? PortraitIntroFontMax(textBounds.Y) : IntroFontMax;
        int font = FitIntroFont(textBounds, fontMax);
        PlaceIntroLabel(new Vector2(pad, pad), textBounds, font);

        // Landscape example: min(92, 34) = 34, placed at y = 4 + (92 − 34) / 2 = 33.
        float buttonHeight = portraitIntro
            ? Mathf.Clamp(bounds.Y * 0.78f, PortraitUi.Px(48f), textBounds.Y)
            : Mathf.Min(textBounds.Y, 34f);
        // In portrait the button font follows its height and stays between the label font and
        // fontMax.
        int buttonFont = portraitIntro
            ? Mathf.Clamp(Mathf.RoundToInt(buttonHeight * 0.42f), font, fontMax)
            : font;
        PlaceIntroButton(
            new Vector2(pad + textBounds.X + gap, pad + (textBounds.Y - buttonHeight) * 0.5f),
            new Vector2(button, buttonHeight),
            buttonFont,
            fontMax);
    }

    private void PlaceIntroLabel(Vector2 position, Vector2 size, int font)
    {
        _introLabel.CustomMinimumSize = Vector2.Zero;
        _introLabel.Position = position;
        _introLabel.Size = size;
        _introLabel.AddThemeFontSizeOverride("font_size", font);
        _introLabel.AddThemeColorOverride("font_color", IntroTextColor);
    }

    private void PlaceIntroButton(Vector2 position, Vector2 size, int font, int fontMax)
    {
        _introButton.LockWidth = true;
        // The font is held between the layout's floor and the given maximum.
        _introButton.FontSize = Mathf.Clamp(font, IntroFontFloor(), fontMax);
        _introButton.ButtonHeight = size.Y;
        _introButton.CustomMinimumSize = size;
        _introButton.Position = position;
        _introButton.Size = size;
    }

    private int PortraitIntroFontMax(float textHeight)
    {
        // 42% of the text height, held within PortraitUi's scaled range for 20 and 32.
        return Mathf.Clamp(
            Mathf.RoundToInt(textHeight * 0.42f),
            PortraitUi.Font(20),
            PortraitUi.Font(32));
    }

    private int IntroFontFloor()
    {
        // Portrait uses PortraitUi's scaled 16; landscape uses IntroFontMin.
        return _portraitRowLayout ? PortraitUi.Font(16) : IntroFontMin;
    }

    private int FitIntroFont(Vector2 textBounds, int maxSize)
    {
        int floor = IntroFontFloor();
        string text = _introLabel.Text;
        if (string.IsNullOrEmpty(text))
        {
            // Empty text needs no fitting, so the maximum is used.
            return maxSize;
        }

        Font font = _introLabel.GetThemeFont("font");
        if (font is null)
        {
            return Mathf.Clamp(maxSize, floor, maxSize);
        }

        // Tries sizes downward and returns the first whose wrapped height fits. The floor size is
        // never measured; it is returned even if it overflows, and the label's ClipText trims it.
        // Example: max 15, floor 10 tries 15 down to 11.
        for (int size = maxSize; size > floor; size--)
        {
            Vector2 measured = font.GetMultilineStringSize(
                text,
                HorizontalAlignment.Center,
                textBounds.X,
                size);
            if (measured.Y <= textBounds.Y)
            {
                return size;
            }
        }

        return floor;
    }

    private void NoteQuickAccessStateReady()
    {
        // Unlike SyncIntroAfterStateLoad, a state that was kept leaves any showing hint alone.
        _quickAccessStateReady = true;
    }

    private void SyncIntroAfterStateLoad()
    {
        _quickAccessStateReady = true;
        // A loaded state with entries ends a hint that was raised for the previous character.
        if (_intro != QuickAccessIntroKind.None && !AreAllQuickAccessSlotsEmpty())
        {
            _intro = QuickAccessIntroKind.None;
        }
    }

    private bool AreAllQuickAccessSlotsEmpty()
    {
        if (_state is null)
        {
            return true;
        }

        // All ten pages are checked, not just the shown one; a null state counts as empty.
        for (int page = 0; page < 10; page++)
        {
            for (int slot = 0; slot < 9; slot++)
            {
                if (!_state.GetSlot(page, slot).IsEmpty)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True whenever a hint shows; the slot hit tests refuse hits while it holds.
    /// </summary>
    private bool IntroBlocksSlots => _intro != QuickAccessIntroKind.None;

    private bool IntroHostContains(Vector2 globalPosition)
    {
        // The hint counts only while visible, using its global rectangle.
        return _introHost is not null
               && _introHost.Visible
               && _introHost.GetGlobalRect().HasPoint(globalPosition);
    }
}
