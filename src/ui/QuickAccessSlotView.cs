/*
 * Shows one quick-access slot and lets the player use it by click, tap or hotkey. The slot can
 * hold a skill, a skill macro, a single item or an item macro. SetEntry stores the entry, and
 * Refresh redraws it as one icon, or as up to four corner icons when it has several item
 * references. Pointer release, in HandlePointer, or TryActivate then calls TryUseEntry, which
 * sends the use through the game session. Textures load asynchronously, and generation counters
 * make late callbacks for a replaced entry do nothing. Layout depends on _lastSlotSize, so the
 * host should call Configure and ApplySlotSize before edit mode or hotkey captions matter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

public partial class QuickAccessSlotView : PanelContainer
{
    private const int CountLabelFontSize = 10;
    private const float CountLabelOffset = 3f;
    /// <summary>
    /// Stack count shown as "∞" instead of a number by FormatStackCount.
    /// </summary>
    private const uint UnlimitedStackCount = 999_999u;

    private static readonly Color CountLabelColor = new(1f, 1f, 0f, 1f);
    private static readonly Color DisabledCountLabelColor = new(0.65f, 0.65f, 0.65f, 0.55f);

    /// <summary>
    /// Quadrant icons for multi-item entries, indexed TL, TR, BR, BL as laid out by
    /// LayoutCornerIcons.
    /// </summary>
    private readonly TextureRect[] _cornerIcons = new TextureRect[4];
    private string _macroCaption = "";
    private static StyleBoxEmpty? _clearPanelStyle;
    private static ShaderMaterial? _disabledIconMaterial;
    private V6SlotFrame? _frame;
    private V6SlotFrame? _frameRim;
    private bool _hovered;
    private Control? _content;
    private TextureRect? _icon;
    private Label? _macroLabel;
    private Label? _countLabel;
    private Label? _hotkeyLabel;
    /// <summary>
    /// -1 forces the first UpdateHotkeyCaption to apply a font size.
    /// </summary>
    private int _hotkeyLabelAppliedSize = -1;
    private QuickAccessClearBadge? _clearBadge;
    private MacroExecutionRing? _macroExecutionRing;
    private readonly ImageLoadingSpinner[] _cornerLoadingSpinners = new ImageLoadingSpinner[4];
    private ImageLoadingSpinner? _iconLoadingSpinner;
    private QuickAccessPanel? _host;
    private bool _dropHighlighted;
    private QuickAccessEntry _entry = QuickAccessEntry.Empty;
    private bool _editMode;
    private bool _itemUnavailable;
    private bool _macroExecutionActive;
    private bool _useCornerLayout;
    private bool _pressedInside;
    private bool _pressedOnClearBadge;
    /// <summary>
    /// -1 means the press came from the mouse, or no press is being tracked.
    /// </summary>
    private int _touchIndex = -1;
    private int _countLabelAppliedSize = -1;
    private Color _countLabelAppliedColor;
    /// <summary>
    /// Bumped on every SetEntry; ApplyTexture drops main-icon results whose captured generation no
    /// longer matches.
    /// </summary>
    private uint _bindGeneration;
    /// <summary>
    /// Per-corner counterparts of _bindGeneration, bumped on every RefreshCornerIcons pass.
    /// </summary>
    private readonly uint[] _cornerBindGeneration = new uint[4];
    /// <summary>
    /// Stays 0 until ApplySlotSize runs; layout code then falls back to the node's own size.
    /// </summary>
    private float _lastSlotSize;

    /// <summary>
    /// Stays -1 until Configure runs; the hotkey caption is only shown for a non-negative index.
    /// </summary>
    public int SlotIndex { get; private set; } = -1;

    public void Configure(int slotIndex, QuickAccessPanel host)
    {
        // SlotIndex is what ClearSlot receives and what picks the numpad digit, so it must match
        // the host's slot order.
        SlotIndex = slotIndex;
        _host = host;
    }

    public void SetEntry(QuickAccessEntry entry)
    {
        _entry = entry;
        // Invalidates any texture request still in flight for the previous entry before the new
        // one is drawn.
        _bindGeneration++;
        Refresh();
    }

    public void SetEditMode(bool editMode)
    {
        if (_editMode == editMode)
            return;

        _editMode = editMode;
        // Only the badge depends on edit mode; where tapping clears the slot is decided when the
        // pointer is released.
        UpdateClearBadge();
    }

    public void SetInputBlocked(bool blocked)
    {
        // Ignore lets pointer events pass through the slot, so no press or release reaches
        // _GuiInput.
        MouseFilter = blocked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
    }

    public void SetDropHighlight(bool highlighted)
    {
        if (_dropHighlighted == highlighted)
            return;

        _dropHighlighted = highlighted;
        ApplyPanelStyle();
    }

    public void ApplySlotSize(float slotSize, bool clipContents = true, bool locked = false)
    {
        _lastSlotSize = slotSize;

        // Slots are always square; both dimensions take the same value.
        var size = new Vector2(slotSize, slotSize);
        CustomMinimumSize = size;
        ClipContents = false;

        if (_content is not null)
        {
            _content.CustomMinimumSize = size;
            _content.ClipContents = false;
        }

        if (_icon is not null)
        {
            _icon.OffsetLeft = 0f;
            _icon.OffsetTop = 0f;
            _icon.OffsetRight = 0f;
            _icon.OffsetBottom = 0f;
        }

        if (_clearBadge is not null)
        {
            LayoutClearBadge(slotSize);
        }

        // The ring sizes itself from SlotSize, so it must be updated together with the layout.
        if (_macroExecutionRing is not null)
            _macroExecutionRing.SlotSize = slotSize;

        // Corner icons use absolute offsets rather than anchors, so they have to be laid out again
        // whenever the size changes.
        LayoutCornerIcons(slotSize);
        ApplyCountLabelMetrics();
        LayoutMacroLabel();
    }

    /// <summary>Animates border ring, panel border, and label during a sequential macro run.</summary>
    public void RefreshMacroExecution(SkillMacroRunner runner, PlayerMagicList magics)
    {
        // Before _Ready the ring and labels don't exist; the null-forgiving access below relies on
        // this guard.
        if (!IsNodeReady())
            return;

        if (_entry.Kind != QuickAccessEntryKind.SkillMacro
            || !QuickAccessSkillRef.TryParseMacroName(_entry, out var macroName))
        {
            SetMacroExecutionActive(false);
            return;
        }

        var index = magics.FindMacroIndexByName(macroName);
        // The ring only plays when this slot's macro is the one the runner is executing and
        // progress can be read; any other case turns it off.
        if (index < 0
            || runner.ActiveMacroIndex != index
            || !runner.TryGetExecutionProgress(magics, out var currentStep, out var totalSteps))
        {
            SetMacroExecutionActive(false);
            return;
        }

        SetMacroExecutionActive(true);
        _macroExecutionRing!.SetStepProgress(currentStep, totalSteps);
    }

    private void SetMacroExecutionActive(bool active)
    {
        // Returning early keeps repeated per-frame calls from re-laying the caption and restyling
        // the panel.
        if (_macroExecutionActive == active)
            return;

        _macroExecutionActive = active;
        if (_macroExecutionRing is not null)
            _macroExecutionRing.Visible = active;

        // Caption is hidden while the macro runs and restored when idle.
        if (_macroLabel is not null && _entry.Kind == QuickAccessEntryKind.SkillMacro)
            LayoutMacroLabel();

        // Being active counts as hover in ApplyPanelStyle, so the frame is highlighted while the
        // macro runs.
        ApplyPanelStyle();
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = false;

        // The empty stylebox stops the PanelContainer drawing a background; the V6SlotFrame
        // children draw the frame instead.
        AddThemeStyleboxOverride("panel", ClearPanelStyle());

        // Added first, so the full frame draws behind all content.
        _frame = new V6SlotFrame();
        AddChild(_frame);

        // Rim drawn past _content so it remains visible when CornerIcon children are clipped.
        _frameRim = new V6SlotFrame
        {
            BorderOnly = true,
            ZIndex = 6,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(_frameRim);

        // Hover only changes the frame texture; ApplyPanelStyle sets the order of precedence.
        MouseEntered += () => { _hovered = true; ApplyPanelStyle(); };
        MouseExited += () => { _hovered = false; ApplyPanelStyle(); };
        ApplyPanelStyle();

        // Icons, count and spinners live inside this clipped full-rect control, so nothing they
        // draw spills past the slot.
        _content = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = true,
        };
        _content.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_content);

        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_icon);

        // Added to the slot itself rather than _content so the caption isn't clipped; ZIndex 7
        // puts it above the rim.
        _macroLabel = new QuickAccessMacroCaption
        {
            Visible = false,
            ZIndex = 7,
        };
        MacroIconTextFit.Prepare(_macroLabel);
        AddChild(_macroLabel);

        for (var i = 0; i < _cornerIcons.Length; i++)
        {
            _cornerIcons[i] = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
                Visible = false,
                ClipContents = true,
            };
            _cornerIcons[i].SetAnchorsPreset(LayoutPreset.TopLeft);
            _content.AddChild(_cornerIcons[i]);

            // Each corner icon gets its own spinner, which GetLoadingSpinner finds by matching
            // array index.
            _cornerLoadingSpinners[i] = new ImageLoadingSpinner { ZIndex = 5 };
            _cornerLoadingSpinners[i].SetAnchorsPreset(LayoutPreset.TopLeft);
            _content.AddChild(_cornerLoadingSpinners[i]);
        }

        _iconLoadingSpinner = ImageLoadingSpinner.AttachTo(_content, 6);

        _countLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _countLabel.SetAnchorsPreset(LayoutPreset.TopLeft);
        _content.AddChild(_countLabel);

        ApplyCountLabelMetrics();

        _hotkeyLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };
        // Muted, semi-transparent color so the numpad digit reads as a hint on an empty slot.
        _hotkeyLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.78f, 0.82f, 0.55f));
        _hotkeyLabel.SetAnchorsPreset(LayoutPreset.FullRect);
        _content.AddChild(_hotkeyLabel);

        // MouseFilter Ignore sends clicks on the badge to the slot; HandlePointer then hit-tests
        // the badge rectangle itself with IsOverClearBadge.
        _clearBadge = new QuickAccessClearBadge
        {
            ZIndex = 10,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _clearBadge.SetAnchorsPreset(LayoutPreset.TopRight);
        _content.AddChild(_clearBadge);

        _macroExecutionRing = new MacroExecutionRing { Visible = false };
        _content.AddChild(_macroExecutionRing);

        // The size may already be known if the node was sized before entering the tree; otherwise
        // the host's ApplySlotSize does this later.
        if (Size.X > 0f)
            ApplySlotSize(Size.X);
        // Draws whatever entry SetEntry stored before the node was ready, since Refresh did
        // nothing then.
        Refresh();
    }

    public override void _Notification(int what)
    {
        if (what != NotificationResized)
            return;

        if (_clearBadge is null)
            return;

        // Prefers the size the host applied; falls back to the smaller side of the current
        // rectangle.
        var side = _lastSlotSize > 0f ? _lastSlotSize : Mathf.Min(Size.X, Size.Y);

        LayoutClearBadge(side);
        LayoutCornerIcons(side);
        LayoutMacroLabel();
        UpdateHotkeyCaption();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Empty slots ignore clicks and taps, so they never consume input or change to the pressed
        // style.
        if (_entry.IsEmpty)
            return;

        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            HandlePointer(mb.Pressed, mb.GlobalPosition, touchIndex: -1);
            AcceptEvent();
            return;
        }

        if (@event is InputEventScreenTouch touch)
        {
            // Touch positions are local to the slot, so they are moved into canvas space to match
            // GetGlobalRect in HandlePointer.
            var global = GetGlobalTransformWithCanvas() * touch.Position;
            HandlePointer(touch.Pressed, global, touch.Index);
            AcceptEvent();
        }
    }

    private void HandlePointer(bool pressed, Vector2 globalPosition, int touchIndex)
    {
        if (pressed)
        {
            // A press is only remembered, and the release decides the action; a press outside the
            // rectangle can't trigger anything.
            _pressedInside = GetGlobalRect().HasPoint(globalPosition);
            _pressedOnClearBadge = _pressedInside && IsOverClearBadge(globalPosition);
            _touchIndex = touchIndex;
            ApplyPanelStyle();
            return;
        }

        // Ignores the release of a different finger, so a second touch can't finish the first
        // one's press. Mouse releases (-1) always go through.
        if (_touchIndex >= 0 && touchIndex >= 0 && touchIndex != _touchIndex)
            return;

        // Both press and release must land inside the slot, so dragging off cancels the action.
        var releasedInside = _pressedInside && GetGlobalRect().HasPoint(globalPosition);
        var clearedViaBadge = _pressedOnClearBadge && IsOverClearBadge(globalPosition);

        // Press state is reset before acting, so the style returns to normal even when the slot is
        // cleared or used.
        _pressedInside = false;
        _pressedOnClearBadge = false;
        _touchIndex = -1;
        ApplyPanelStyle();

        if (!releasedInside)
            return;

        // In edit mode on non-desktop platforms any tap clears the slot; on desktop only a press
        // and release both on the badge does. Otherwise the entry is used as in play mode.
        if (_editMode && !_entry.IsEmpty && (!UiMetrics.IsDesktopPcPlatform() || clearedViaBadge))
        {
            _host?.ClearSlot(SlotIndex);
            GetViewport().SetInputAsHandled();
            return;
        }

        if (TryUseEntry())
            GetViewport().SetInputAsHandled();
    }

    /// <summary>Play-mode hotkey: same as a normal tap (no edit mode, occupied slot only).</summary>
    public bool TryActivate()
    {
        if (_entry.IsEmpty)
            return false;
        // Edit mode isn't checked here, so the hotkey uses the entry even while the panel is being
        // edited.
        return TryUseEntry();
    }

    private bool TryUseEntry()
    {
        switch (_entry.Kind)
        {
            // Returns true only when a use was dispatched, so callers mark the input handled only
            // then.
            case QuickAccessEntryKind.Skill:
            {
                if (!QuickAccessSkillRef.TryParseSpellId(_entry, out var spellId))
                    return false;

                GameSession.Instance.UseMagic((int)spellId);
                return true;
            }
            case QuickAccessEntryKind.SkillMacro:
            {
                if (!QuickAccessSkillRef.TryParseMacroName(_entry, out var macroName))
                    return false;

                // Macros are stored by name and looked up again at use time; a renamed or deleted
                // macro returns false.
                var index = GameSession.Instance.World.Magics.FindMacroIndexByName(macroName);
                if (index < 0)
                    return false;

                GameSession.Instance.ToggleSkillMacro(index);
                return true;
            }
            case QuickAccessEntryKind.Item:
            case QuickAccessEntryKind.ItemMacro:
            {
                var world = GameSession.Instance.World;
                // Item and ItemMacro share one code path; singleItem tells QuickAccessItemUse
                // which behaviour to apply.
                var singleItem = _entry.Kind == QuickAccessEntryKind.Item;

                return QuickAccessItemUse.TryUseEntry(
                    world,
                    _entry,
                    GameSession.Instance.ConnectDialog.IsLoggedIn,
                    SendUseItem,
                    OpenChestDialog,
                    singleItem);
            }
            default:
                return false;
        }
    }

    private bool OpenChestDialog(ItemInfo info, ItemStack stack, Action<int> onConfirmed)
    {
        var world = GameSession.Instance.World;
        // Returns false when no dialog opens, so the caller can treat the use as not handled.
        var dialog = ChestChoiceDialog.TryOpen(world, info, stack.Count, GetTree().Root);
        if (dialog is null)
            return false;

        // The chosen item id is passed on only if the player confirms; closing the dialog another
        // way never calls onConfirmed.
        dialog.Confirmed += selectedItemId => onConfirmed(selectedItemId);
        return true;
    }

    private void SendUseItem(int cell, int targetPlayer, ItemStack stack, int groundItemId)
    {
        // Player and location IDs are synced before the use request is sent.
        GameSession.Instance.ConnectDialog.SyncSaltContext(
            GameSession.Instance.World.Player.ID,
            GameSession.Instance.World.Loc.ID);
        GameSession.Instance.ConnectDialog.UseItem(cell, targetPlayer, groundItemId);

        // Updates the local stack at once without waiting for the server: for example, count 3
        // becomes 2, while count 1 clears the stack.
        if (stack.Count > 1u)
            stack.Count -= 1u;
        else
            stack.Clear();

        // Refreshes the whole page, not just this slot, so any other slot showing the same stack
        // shows the new count.
        GameScreen.Instance?.QuickAccess.ForceRefreshPage();
    }

    private void Refresh()
    {
        if (!IsNodeReady())
            return;

        // Skill and skill-macro entries have their own refresh paths; every other kind is drawn
        // from item references.
        if (_entry.Kind == QuickAccessEntryKind.Skill)
        {
            RefreshSkillEntry();
            UpdateHotkeyCaption();
            return;
        }

        if (_entry.Kind == QuickAccessEntryKind.SkillMacro)
        {
            RefreshSkillMacroEntry();
            UpdateHotkeyCaption();
            return;
        }

        var itemRefs = new List<QuickAccessMacroItemRef>();
        // An entry that yields no item references, for example an empty one, falls through to
        // ClearDisplay.
        if (!QuickAccessItemMacro.TryGetItemRefs(_entry, itemRefs) || itemRefs.Count == 0)
        {
            ClearDisplay();
            return;
        }

        var world = GameSession.Instance.World;
        // With two or more references the slot switches to quadrants; only the first four are
        // drawn.
        _useCornerLayout = itemRefs.Count > 1;
        SetLayoutMode(_useCornerLayout);

        // The slot counts as unavailable only when none of its items is in the bag; one available
        // item is enough to enable it.
        _itemUnavailable = true;
        foreach (var itemRef in itemRefs)
        {
            if (QuickAccessItemUse.IsAvailableInBag(world, in itemRef))
            {
                _itemUnavailable = false;
                break;
            }
        }

        ApplyAvailabilityVisual();

        if (_useCornerLayout)
            RefreshCornerIcons(world, itemRefs);
        else
            RefreshSingleIcon(world, itemRefs[0]);

        UpdateMacroTooltip(world, itemRefs);

        // The badge position depends on the content size, which can change once the layout mode
        // switches.
        if (_clearBadge is not null && _lastSlotSize > 0f)
            LayoutClearBadge(_lastSlotSize);
        UpdateClearBadge();
        UpdateHotkeyCaption();
    }

    private void RefreshSingleIcon(WorldState world, in QuickAccessMacroItemRef itemRef)
    {
        QuickAccessItemRef.TryFindInBag(world, itemRef.Id, itemRef.Modif, out var stack);

        // When nothing is in the bag the count is blank; FormatStackCount also hides counts of 0
        // and 1.
        _countLabel!.Text = _itemUnavailable ? "" : FormatStackCount(stack.Count);

        RequestTexture(world, itemRef.Id, itemRef.Modif, itemRef.CustomImageId, stack, _bindGeneration, _icon!);
    }

    private void RefreshCornerIcons(WorldState world, IReadOnlyList<QuickAccessMacroItemRef> refs)
    {
        // Corner layout never shows a count.
        _countLabel!.Text = "";

        for (var i = 0; i < _cornerIcons.Length; i++)
        {
            // Bumped for every corner, used or not, so a late texture for a corner that is now
            // hidden or reassigned is dropped.
            _cornerBindGeneration[i]++;

            if (i >= refs.Count)
            {
                _cornerIcons[i].Visible = false;
                _cornerIcons[i].Texture = null;
                continue;
            }

            _cornerIcons[i].Visible = true;
            var itemRef = refs[i];
            QuickAccessItemRef.TryFindInBag(world, itemRef.Id, itemRef.Modif, out var stack);
            var gen = _cornerBindGeneration[i];
            RequestTexture(world, itemRef.Id, itemRef.Modif, itemRef.CustomImageId, stack, gen, _cornerIcons[i]);
        }
    }

    private void SetLayoutMode(bool cornerLayout)
    {
        // The single icon and the corner icons are never shown together; the hidden set also loses
        // its textures.
        _icon!.Visible = !cornerLayout;

        if (cornerLayout)
        {
            _icon.Texture = null;
            return;
        }

        for (var i = 0; i < _cornerIcons.Length; i++)
        {
            _cornerIcons[i].Visible = false;
            _cornerIcons[i].Texture = null;
        }
    }

    private void RefreshSkillEntry()
    {
        if (!QuickAccessSkillRef.TryParseSpellId(_entry, out var spellId))
        {
            ClearDisplay();
            return;
        }

        _itemUnavailable = false;
        _useCornerLayout = false;
        SetLayoutMode(false);
        _macroLabel!.Visible = false;

        _countLabel!.Text = "";
        ApplyPanelStyle();

        var world = GameSession.Instance.World;
        var magic = world.Magics.FindById(spellId);
        // Falls back to "#id" when the spell isn't in the player's magic list.
        TooltipText = magic?.Caption ?? $"#{spellId}";

        if (!ImageService.TryGetInstance(out var images))
            return;

        // A cached texture is applied at once, with no spinner or callback.
        if (images.TryGetCachedTexture(ImageCategory.Magic, spellId, out var texture) && texture is not null)
        {
            _icon!.Texture = texture;
            _icon.Visible = true;
            _iconLoadingSpinner?.SetActive(false);
            UpdateClearBadge();
            return;
        }

        UpdateClearBadge();
        _iconLoadingSpinner?.SetActive(true);
        images.RequestMagic(spellId, tex =>
        {
            // The callback checks that the entry still holds the same spell, instead of using a
            // generation counter, so a replaced entry ignores the late texture.
            if (!GodotObject.IsInstanceValid(this) || !QuickAccessSkillRef.TryParseSpellId(_entry, out var sid) || sid != spellId)
                return;

            // The spinner is told whether the image is permanently missing, so it can show a final
            // state instead of spinning on.
            _iconLoadingSpinner?.ApplyLoadResult(tex, images.IsPermanentlyMissing(ImageCategory.Magic, spellId));
            _icon!.Texture = tex;
            _icon.Visible = tex is not null;
            UpdateClearBadge();
        });
    }

    private void RefreshSkillMacroEntry()
    {
        if (!QuickAccessSkillRef.TryParseMacroName(_entry, out var macroName))
        {
            ClearDisplay();
            return;
        }

        var magics = GameSession.Instance.World.Magics;
        var index = magics.FindMacroIndexByName(macroName);
        // A macro that can't be found by name shows greyed out, but stays in the slot.
        _itemUnavailable = index < 0;
        _useCornerLayout = false;
        SetLayoutMode(false);

        _countLabel!.Text = "";
        TooltipText = macroName;

        // A missing macro falls back to icon index 1.
        var texture = SkillMacroIconCatalog.GetMacroIcon(index >= 0 ? magics.Macros[index].IconIndex : 1);
        _icon!.Texture = texture;
        _icon.Visible = texture is not null;

        _macroCaption = macroName;
        LayoutMacroLabel();
        ApplyAvailabilityVisual();
        // Restores the ring straight away if this macro is already running when the slot is
        // redrawn.
        RefreshMacroExecution(GameSession.Instance.SkillMacroRunner, magics);

        UpdateClearBadge();
    }

    private void LayoutMacroLabel()
    {
        if (_macroLabel is null || _content is null)
            return;

        // Content size is 0 before the first layout pass; the 1-pixel thresholds treat that as
        // unknown and use _lastSlotSize instead.
        var side = _content.Size.X > 1f
            ? Mathf.Min(_content.Size.X, _content.Size.Y)
            : 0f;
        if (side < 1f)
            side = _lastSlotSize > 0f ? _lastSlotSize : 0f;
        if (side < 1f)
            return;

        // The label is pinned to the square even when it will be hidden, so its geometry is ready
        // when the caption returns.
        MacroIconTextFit.Pin(_macroLabel, new Vector2(side, side));

        if (string.IsNullOrWhiteSpace(_macroCaption))
        {
            _macroLabel.Visible = false;
            _macroLabel.Text = "";
            return;
        }

        if (_macroExecutionActive)
        {
            // Caption goes dark while the ring plays.
            _macroLabel.Visible = false;
            return;
        }

        MacroIconTextFit.ApplyCaption(_macroLabel, _macroCaption, side);
    }

    private void ClearDisplay()
    {
        _itemUnavailable = false;
        _useCornerLayout = false;
        // The single icon stays visible with no texture, so the slot returns to single-icon mode
        // with nothing drawn.
        _icon!.Visible = true;
        _icon.Texture = null;
        _icon.Material = null;
        _icon.Modulate = Colors.White;
        _iconLoadingSpinner?.SetActive(false);
        _macroCaption = "";
        _macroLabel!.Visible = false;
        _macroLabel.Text = "";

        SetMacroExecutionActive(false);

        for (var i = 0; i < _cornerIcons.Length; i++)
        {
            _cornerIcons[i].Visible = false;
            _cornerIcons[i].Texture = null;
            _cornerIcons[i].Material = null;
            _cornerIcons[i].Modulate = Colors.White;
            _cornerLoadingSpinners[i]?.SetActive(false);
        }

        _countLabel!.Text = "";
        ApplyCountLabelMetrics();
        // Removes any item hint binding left from an earlier item entry, since hints aren't stored
        // in TooltipText.
        HintAnchors.Clear(this);
        TooltipText = "";
        ApplyPanelStyle();
        UpdateClearBadge();
        UpdateHotkeyCaption();
    }

    private void UpdateHotkeyCaption()
    {
        if (_hotkeyLabel is null)
            return;

        // The numpad digit hint only appears on empty slots on desktop, and only after Configure
        // has set an index.
        var show = UiMetrics.IsDesktopPcPlatform()
                   && _entry.IsEmpty
                   && SlotIndex >= 0;

        _hotkeyLabel.Visible = show;
        if (!show)
            return;

        _hotkeyLabel.Text = QuickAccessLayout.NumpadDigitForSlot(SlotIndex).ToString();

        // Falls back to 75 when no size is known yet.
        var side = _lastSlotSize > 0f ? _lastSlotSize : Mathf.Min(Size.X, Size.Y);
        if (side <= 0f)
            side = 75f;

        // The font is 42% of the side, kept between 14 and 36: a 60 px slot gives 25.2, rounded to
        // 25; a 20 px slot gives 8, raised to 14; a 100 px slot gives 42, lowered to 36.
        var fontSize = Mathf.Clamp(Mathf.RoundToInt(side * 0.42f), 14, 36);
        // Skips setting the theme override again when the size hasn't changed.
        if (fontSize == _hotkeyLabelAppliedSize)
            return;

        _hotkeyLabelAppliedSize = fontSize;
        _hotkeyLabel.AddThemeFontSizeOverride("font_size", fontSize);
    }

    private void LayoutCornerIcons(float slotSize)
    {
        // The array entries are only created in _Ready, so this skips layout if ApplySlotSize is
        // called before then.
        if (_cornerIcons[0] is null)
            return;

        // For a 64 px slot half is 32: TL covers (0,0)-(32,32), TR (32,0)-(64,32), BR
        // (32,32)-(64,64) and BL (0,32)-(32,64).
        var half = slotSize * 0.5f;
        // Quadrant order: TL, TR, BR, BL
        SetCornerRect(_cornerIcons[0], 0f, 0f, half, half);
        SetCornerRect(_cornerIcons[1], half, 0f, slotSize, half);
        SetCornerRect(_cornerIcons[2], half, half, slotSize, slotSize);
        SetCornerRect(_cornerIcons[3], 0f, half, half, slotSize);

        // Each spinner gets exactly the rectangle of its corner icon.
        SetCornerControlRect(_cornerLoadingSpinners[0], 0f, 0f, half, half);
        SetCornerControlRect(_cornerLoadingSpinners[1], half, 0f, slotSize, half);
        SetCornerControlRect(_cornerLoadingSpinners[2], half, half, slotSize, slotSize);
        SetCornerControlRect(_cornerLoadingSpinners[3], 0f, half, half, slotSize);

        for (var i = 0; i < _cornerLoadingSpinners.Length; i++)
            _cornerLoadingSpinners[i]?.SyncLayout();
    }

    private static void SetCornerControlRect(Control control, float left, float top, float right, float bottom)
    {
        control.OffsetLeft = left;
        control.OffsetTop = top;
        control.OffsetRight = right;
        control.OffsetBottom = bottom;
    }

    private static void SetCornerRect(TextureRect icon, float left, float top, float right, float bottom)
    {
        icon.OffsetLeft = left;
        icon.OffsetTop = top;
        icon.OffsetRight = right;
        icon.OffsetBottom = bottom;
    }

    private void UpdateMacroTooltip(WorldState world, IReadOnlyList<QuickAccessMacroItemRef> refs)
    {
        // A single reference gets the rich item hint. It uses the bag stack when present, which
        // carries durability, and otherwise the catalog entry.
        if (refs.Count == 1)
        {
            if (QuickAccessItemRef.TryFindInBag(world, refs[0].Id, refs[0].Modif, out var singleStack)
                && singleStack is not null)
                UpdateTooltip(singleStack);
            else
                UpdateTooltipFromCatalog(world, refs[0].Id, refs[0].Modif);
            return;
        }

        // Several references get a plain text tooltip with one caption per line; items missing
        // from the catalog appear as "#id".
        var builder = new StringBuilder();
        for (var i = 0; i < refs.Count; i++)
        {
            if (i > 0)
                builder.Append('\n');

            var itemRef = refs[i];
            if (world.Items.TryGet(itemRef.Id, itemRef.Modif, out var info) && !info.IsEmpty)
                builder.Append(info.Caption);
            else
                builder.Append($"#{itemRef.Id}");
        }

        TooltipText = builder.ToString();
    }

    private void LayoutClearBadge(float slotSizeHint)
    {
        // Uses the content's own size when known, and the hint only when that is still zero.
        var side = Mathf.Min(_content?.Size.X ?? Size.X, _content?.Size.Y ?? Size.Y);
        if (side <= 0f)
            side = slotSizeHint;
        if (side <= 0f)
            return;

        // Badge size limits in pixels; portrait mode scales both by the content scale.
        var minBadgeSize = 12f;
        var maxBadgeSize = 16f;
        if (PortraitUi.IsPortrait)
        {
            var scale = PortraitUi.ContentScale;
            minBadgeSize *= scale;
            maxBadgeSize *= scale;
        }

        // The badge is 20% of the side, clamped to the limits. For a 75 px slot, 15 px stays
        // within 12..16, giving offsets left 58, top 2, right 73 and bottom 17. With a portrait
        // scale of 2 the limits become 24..32, and 15 becomes 24.
        var badgeSize = Mathf.Clamp(side * 0.2f, minBadgeSize, maxBadgeSize);
        _clearBadge!.CustomMinimumSize = new Vector2(badgeSize, badgeSize);
        // Switches to top-left anchoring so the offsets below are absolute positions, 2 px in from
        // the top-right corner.
        _clearBadge.SetAnchorsPreset(LayoutPreset.TopLeft);
        _clearBadge.OffsetLeft = side - 2f - badgeSize;
        _clearBadge.OffsetTop = 2f;
        _clearBadge.OffsetRight = side - 2f;
        _clearBadge.OffsetBottom = 2f + badgeSize;
    }

    private bool IsOverClearBadge(Vector2 globalPosition)
    {
        // A hidden badge never counts as hit, so outside edit mode a press can't be taken as a
        // clear.
        if (_clearBadge is null || !_clearBadge.Visible)
            return false;
        return _clearBadge.GetGlobalRect().HasPoint(globalPosition);
    }

    private void UpdateClearBadge()
    {
        if (_clearBadge is null)
            return;

        // The badge shows only in edit mode on an occupied slot; HandlePointer relies on its
        // visibility through IsOverClearBadge.
        var show = _editMode && !_entry.IsEmpty;
        _clearBadge.Visible = show;
        if (!show)
            return;

        var side = _lastSlotSize > 0f ? _lastSlotSize : Mathf.Min(Size.X, Size.Y);
        LayoutClearBadge(side);
        _clearBadge.QueueRedraw();
    }

    private void ApplyAvailabilityVisual()
    {
        ApplyPanelStyle();

        // Unavailable entries get the shared grayscale material on every icon; available entries
        // remove it. Modulate is reset because the material does the dimming.
        var material = _itemUnavailable ? GetDisabledIconMaterial() : null;
        _icon!.Material = material;
        _icon.Modulate = Colors.White;

        for (var i = 0; i < _cornerIcons.Length; i++)
        {
            _cornerIcons[i].Material = material;
            _cornerIcons[i].Modulate = Colors.White;
        }

        // Re-applied because the count label color depends on _itemUnavailable.
        ApplyCountLabelMetrics();
    }

    private void UpdateTooltip(ItemStack stack)
    {
        HintAnchors.BindItem(this, stack.Id, stack.Modif, stack.Durability, HintShopSurface.None);
    }

    private void UpdateTooltipFromCatalog(WorldState world, uint id, int modif)
    {
        // Id 0 is treated as no item, so the hint is removed instead of bound.
        if (id == 0)
        {
            HintAnchors.Clear(this);
            return;
        }

        // Catalog binding has no stack, so durability is passed as 0.
        HintAnchors.BindItem(this, id, modif, 0u, HintShopSurface.None);
    }

    private void RequestTexture(
        WorldState world,
        uint id,
        int modif,
        uint customImageId,
        ItemStack? liveStack,
        uint generation,
        TextureRect target)
    {
        // Without the image service nothing is requested, and the target keeps its current
        // texture.
        if (!ImageService.TryGetInstance(out var images))
            return;

        var spinner = GetLoadingSpinner(target);

        // Image source priority: the entry's custom image, then the bag stack's custom image, then
        // the catalog image. Each tries the cache before an asynchronous request.
        if (customImageId > 0)
        {
            if (images.TryGetCachedTexture(ImageCategory.Items, customImageId, out var customCached)
                && customCached is not null)
            {
                ApplyTexture(customCached, generation, target, customImageId);
                return;
            }

            spinner?.SetActive(true);
            // Every async callback captures the generation from request time, so ApplyTexture can
            // drop it if the slot was rebound meanwhile.
            images.RequestItem(customImageId, 0, tex => ApplyTexture(tex, generation, target, customImageId));
            return;
        }

        if (liveStack is not null && liveStack.CustomImageId > 0)
        {
            if (images.TryGetCachedTexture(ImageCategory.Items, liveStack.CustomImageId, out var customBagCached)
                && customBagCached is not null)
            {
                ApplyTexture(customBagCached, generation, target, liveStack.CustomImageId);
                return;
            }

            spinner?.SetActive(true);
            images.RequestItem(liveStack.CustomImageId, 0, tex => ApplyTexture(tex, generation, target, liveStack.CustomImageId));
            return;
        }

        var info = world.Items.GetOrRequest(id, modif);
        // Item info or its image id isn't known yet, so the spinner stays on and nothing is
        // applied here. With a live stack, an image request is made for it.
        if (info.IsEmpty || info.ImageId == 0)
        {
            spinner?.SetActive(true);
            if (liveStack is not null)
                world.Items.RequestImageForStack(liveStack);
            return;
        }

        if (images.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var cached) && cached is not null)
        {
            ApplyTexture(cached, generation, target, info.ImageId);
            return;
        }

        spinner?.SetActive(true);
        // The catalog's LastTime is passed along with the image id; custom images pass 0.
        images.RequestItem(info.ImageId, info.LastTime, tex => ApplyTexture(tex, generation, target, info.ImageId));
    }

    private ImageLoadingSpinner? GetLoadingSpinner(TextureRect target)
    {
        // The main icon is matched by reference, and corner icons by their index in _cornerIcons;
        // any other control has no spinner.
        if (ReferenceEquals(target, _icon))
            return _iconLoadingSpinner;

        var index = Array.IndexOf(_cornerIcons, target);
        return index < 0 ? null : _cornerLoadingSpinners[index];
    }

    private void ApplyTexture(Texture2D? texture, uint generation, TextureRect target, uint imageId)
    {
        // Callbacks may arrive after this slot or its target has been freed.
        if (!GodotObject.IsInstanceValid(this) || !GodotObject.IsInstanceValid(target))
            return;

        // The main icon is checked against _bindGeneration and each corner against its own
        // counter; a stale or unknown target is ignored.
        if (ReferenceEquals(target, _icon))
        {
            if (generation != _bindGeneration)
                return;
        }
        else
        {
            var index = Array.IndexOf(_cornerIcons, target);
            if (index < 0 || generation != _cornerBindGeneration[index])
                return;
        }

        // A null texture with a permanently missing image lets the spinner stop instead of
        // waiting.
        if (ImageService.TryGetInstance(out var images))
            GetLoadingSpinner(target)?.ApplyLoadResult(texture, images.IsPermanentlyMissing(ImageCategory.Items, imageId));
        else
            GetLoadingSpinner(target)?.ApplyLoadResult(texture, false);

        target.Texture = texture;
    }

    private void ApplyPanelStyle()
    {
        if (!GodotObject.IsInstanceValid(_frame))
            return;

        Texture2D style;

        // Drop feedback comes first, choosing between drop and replace by whether the slot is
        // empty; then pressed; then hover or a running macro; otherwise the normal frame.
        if (_dropHighlighted)
            style = _entry.IsEmpty ? V6Ui.SlotDrop : V6Ui.SlotReplace;
        else if (_pressedInside)
            style = V6Ui.SlotPressed;
        else if (_hovered || _macroExecutionActive)
            style = V6Ui.SlotHover;
        else
            style = V6Ui.SlotNormal;

        // Unavailable entries dim both frames as well as the icons.
        var dim = _itemUnavailable ? new Color(0.55f, 0.55f, 0.55f, 0.85f) : Colors.White;

        _frame.SetTexture(style);
        _frame.Modulate = dim;

        // The rim must match the main frame, or the border drawn above the content would show a
        // different state.
        if (GodotObject.IsInstanceValid(_frameRim))
        {
            _frameRim.SetTexture(style);
            _frameRim.Modulate = dim;
        }
    }

    /// <summary>
    /// One empty stylebox, created lazily, is shared by all slots.
    /// </summary>
    private static StyleBoxEmpty ClearPanelStyle() =>
        _clearPanelStyle ??= new StyleBoxEmpty();

    private static ShaderMaterial GetDisabledIconMaterial()
    {
        if (_disabledIconMaterial is not null)
            return _disabledIconMaterial;

        // Converts each pixel to gray with a weighted sum of its color channels, darkens it to 82%
        // and cuts alpha to 42%. The material is built once and shared by every slot.
        var shader = new Shader
        {
            Code = """
                   shader_type canvas_item;
                   void fragment() {
                   	vec4 col = texture(TEXTURE, UV);
                   	float gray = dot(col.rgb, vec3(0.299, 0.587, 0.114));
                   	COLOR = vec4(vec3(gray) * 0.82, col.a * 0.42);
                   }
                   """,
        };
        _disabledIconMaterial = new ShaderMaterial { Shader = shader };
        return _disabledIconMaterial;
    }

    private static string FormatStackCount(uint count)
    {
        // Returns "" for 0 and 1, "∞" for UnlimitedStackCount, and otherwise a form like "x 5".
        if (count <= 1)
            return "";

        if (count == UnlimitedStackCount)
            return "∞";

        return $"x {count}";
    }

    private void ApplyCountLabelMetrics()
    {
        if (_countLabel is null)
            return;

        // The offset and font size scale with the portrait content scale.
        var offset = CountLabelOffset * PortraitUi.ContentScale;
        _countLabel.OffsetLeft = offset;
        _countLabel.OffsetTop = offset;

        var fontColor = _itemUnavailable ? DisabledCountLabelColor : CountLabelColor;
        var fontSize = PortraitUi.Font(CountLabelFontSize);

        // Rebuilds LabelSettings only when size or color changed or none exist yet, which is
        // always the case on the first call.
        if (fontSize == _countLabelAppliedSize && fontColor == _countLabelAppliedColor
            && _countLabel.LabelSettings is not null)
            return;

        _countLabelAppliedSize = fontSize;
        _countLabelAppliedColor = fontColor;
        _countLabel.LabelSettings = BuildCountLabelSettings(fontColor, fontSize);
    }

    private LabelSettings BuildCountLabelSettings(Color fontColor, int fontSize)
    {
        // Emboldens the theme font, or Godot's fallback font, instead of loading a separate bold
        // font.
        var baseFont = GetThemeFont("font") ?? ThemeDB.FallbackFont;
        var boldFont = new FontVariation
        {
            BaseFont = baseFont,
            VariationEmbolden = 1.0f,
        };

        // Shadow offset and size follow the content scale rounded to whole pixels, at least 1: a
        // scale of 1.6 gives 2.
        var shadow = Mathf.Max(1, Mathf.RoundToInt(PortraitUi.ContentScale));

        return new LabelSettings
        {
            Font = boldFont,
            FontSize = fontSize,
            FontColor = fontColor,
            ShadowColor = Colors.Black,
            ShadowOffset = new Vector2(shadow, shadow),
            ShadowSize = shadow,
        };
    }
}
