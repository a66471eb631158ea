/*
 * Shows a modal window in which the player picks one reward item from a chest, then reports the
 * choice through the Confirmed or Canceled signal and frees itself. TryOpen adds the window to a
 * host node, builds a fixed layout of a title, a two-row grid of ten reward slots, Apply and
 * Cancel buttons and an optional warning, then fills the slots from the chest's parsed reward
 * list. Item details may not be cached yet, so the dialog requests them and listens to the world's
 * item events to refresh slot icons and hints as data arrives. A hover hint is placed beside the
 * hovered slot by trying several candidate positions inside the layout area. Those event
 * subscriptions are removed in _ExitTree.
 */
using System.Collections.Generic;

using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Items;

using Godot;

namespace BeldeVex.UI;

public partial class ChestChoiceDialog : Window
{
    /// <summary>
    /// Raised once when Apply succeeds, carrying the chosen slot's item id, right before the window
    /// frees itself.
    /// </summary>
    [Signal]
    public delegate void ConfirmedEventHandler(int selectedItemId);

    /// <summary>
    /// Raised when the dialog is closed without a choice, from the Cancel button or either close
    /// request.
    /// </summary>
    [Signal]
    public delegate void CanceledEventHandler();

    private static readonly Color TitleTextColor = new(0.93f, 0.9f, 0.82f, 1f);
    internal static readonly Color SlotBorder = new(0.35f, 0.35f, 0.38f, 1f);
    internal static readonly Color SelectedBorder = new(1f, 1f, 0f, 1f);
    internal static readonly Color CountLabelColor = new(1f, 1f, 0f, 1f);

    internal const int DialogWidth = 640;
    internal const int DialogHeight = 380;
    private const int LayoutContentWidth = 525;
    private const int LayoutContentHeight = 300;
    private const int SlotSize = 74;
    private const int SlotGap = 6;
    private const int TitleTop = 2;
    private const int TitleHeight = 36;
    /// <summary>
    /// The grid starts directly under the title: 2 + 36 = 38.
    /// </summary>
    private const int GridTop = TitleTop + TitleHeight;
    private const int ButtonsTop = 196;
    private const float ActionButtonHeight = 48f;
    private const int ActionButtonFontSize = 15;
    private const int ButtonRowGap = 10;
    /// <summary>
    /// The warning starts 6 pixels under the button row: 196 + 48 + 6 = 250.
    /// </summary>
    private const int StackWarningTop = ButtonsTop + (int)ActionButtonHeight + 6;
    private const int StackWarningBottomPad = 12;
    private const int TitleFontSize = 16;
    private const int StackWarningFontSize = 15;
    private const int RewardSlotCount = 10;

    public int SelectedItemId { get; private set; }

    private readonly List<ChestRewardSlot> _slots = [];
    /// <summary>
    /// Index into _slots of the chosen slot; -1 means nothing is chosen yet, which keeps Apply
    /// disabled.
    /// </summary>
    private int _selected = -1;
    private WorldState _world;
    private PopupFrameShell _frameShell;
    private Control _layoutRoot;
    private Label _stackWarningLabel;
    private StandardButton _applyButton;
    private PanelContainer _itemHintPanel;
    private HintCard _itemHintCard;
    private bool _needSelect;
    private const float ItemHintGap = 8f;

    /// <summary>
    /// Returns null and creates nothing unless the chest's Sunduk value is exactly 1. The window is
    /// added to the host before Initialize runs, so it is already in the scene tree when it is
    /// built and centered.
    /// </summary>
    public static ChestChoiceDialog TryOpen(WorldState world, ItemInfo chestInfo, uint stackCount, Node host)
    {
        if (chestInfo.Sunduk != 1)
            return null;

        var dlg = new ChestChoiceDialog();
        host.AddChild(dlg);
        dlg.Initialize(world, chestInfo, stackCount);
        FramedPopupWindow.PopupCenteredClamped(dlg, DialogWidth, DialogHeight);
        return dlg;
    }

    private void Initialize(WorldState world, ItemInfo chestInfo, uint stackCount)
    {
        _world = world;
        // Because TryOpen rejects every other Sunduk value, this flag is always true for dialogs
        // opened through TryOpen.
        _needSelect = chestInfo.Sunduk == 1;

        BuildUi();
        _frameShell.SetTitle(GameLocale.Tr("INVENTORY_TITLE"));
        PopulateRewards(chestInfo);
        UpdateStackWarning(stackCount);
        UpdateApplyState();

        CloseRequested += CancelDialog;
        _frameShell.CloseRequested += CancelDialog;
        // The world outlives the dialog, so these handlers must be removed in _ExitTree or the
        // world would keep calling into a freed window.
        _world.Items.InfoChanged += OnItemInfoChanged;
        _world.Items.ImageChanged += OnItemImageChanged;
    }

    public override void _ExitTree()
    {
        if (_world != null)
        {
            _world.Items.InfoChanged -= OnItemInfoChanged;
            _world.Items.ImageChanged -= OnItemImageChanged;
        }

        base._ExitTree();
    }

    private void BuildUi()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this, false);
        Size = new Vector2I(DialogWidth, DialogHeight);
        // MinSize is set equal to Size so the window stays at 640 by 380.
        MinSize = Size;

        _frameShell = FramedPopupWindow.Mount(this, "");
        var content = new Control();
        content.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        content.MouseFilter = Control.MouseFilterEnum.Pass;
        _frameShell.SetContent(content);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        center.MouseFilter = Control.MouseFilterEnum.Pass;
        content.AddChild(center);

        _layoutRoot = new Control
        {
            CustomMinimumSize = new Vector2(LayoutContentWidth, LayoutContentHeight),
            Size = new Vector2(LayoutContentWidth, LayoutContentHeight),
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        center.AddChild(_layoutRoot);

        var title = new Label
        {
            Text = GameLocale.Tr("CHEST_SELECT_TITLE"),
            Position = new Vector2(16, TitleTop),
            Size = new Vector2(LayoutContentWidth - 32, TitleHeight),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        title.AddThemeFontSizeOverride("font_size", TitleFontSize);
        title.AddThemeColorOverride("font_color", TitleTextColor);
        title.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.45f));
        title.AddThemeConstantOverride("shadow_offset_x", 1);
        title.AddThemeConstantOverride("shadow_offset_y", 1);
        _layoutRoot.AddChild(title);

        // Centers five slots of 74 with gaps of 6 in the 525-wide area: five slots with four gaps
        // take 394 pixels, and (525 - 5 * 80 + 6) / 2 = 65.5 is the left margin.
        var gridOffsetX = (LayoutContentWidth - (5 * (SlotSize + SlotGap)) + SlotGap) / 2f;
        for (var i = 0; i < RewardSlotCount; i++)
        {
            // Slots 0 to 4 fill the first row at y = 38 and slots 5 to 9 the second at y = 118, so
            // the grid ends at 192, just above the buttons at 196.
            var row = i / 5;
            var col = i % 5;
            var slot = new ChestRewardSlot(i)
            {
                Position = new Vector2(gridOffsetX + col * (SlotSize + SlotGap), GridTop + row * (SlotSize + SlotGap)),
                CustomMinimumSize = new Vector2(SlotSize, SlotSize),
                Size = new Vector2(SlotSize, SlotSize),
            };
            slot.SlotClicked += OnSlotClicked;
            // The lambda captures this iteration's slot, so each slot shows its own hint.
            slot.MouseEntered += () => ShowItemHint(slot);
            slot.MouseExited += HideItemHint;
            _layoutRoot.AddChild(slot);
            _slots.Add(slot);
        }

        _applyButton = CreateActionButton(StandardButtonVariant.Green);
        _applyButton.Text = GameLocale.Tr("CHEST_APPLY");
        _applyButton.Pressed += OnApplyPressed;

        var cancelButton = CreateActionButton(StandardButtonVariant.Orange);
        cancelButton.Text = GameLocale.Tr("UI_CANCEL");
        cancelButton.Pressed += CancelDialog;

        var buttonRow = new HBoxContainer
        {
            Position = new Vector2(0, ButtonsTop),
            Size = new Vector2(LayoutContentWidth, ActionButtonHeight),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        buttonRow.AddThemeConstantOverride("separation", ButtonRowGap);
        buttonRow.AddChild(_applyButton);
        buttonRow.AddChild(cancelButton);
        _layoutRoot.AddChild(buttonRow);

        _stackWarningLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
        };
        _stackWarningLabel.Position = new Vector2(16, StackWarningTop);
        // Height is whatever is left below the warning top: 300 - 250 - 12 = 38 pixels. Max keeps
        // it from going negative if the constants change.
        _stackWarningLabel.Size = new Vector2(
            LayoutContentWidth - 32,
            Mathf.Max(0, LayoutContentHeight - StackWarningTop - StackWarningBottomPad));
        _stackWarningLabel.AddThemeFontSizeOverride("font_size", StackWarningFontSize);
        _stackWarningLabel.AddThemeColorOverride("font_color", new Color(0.9f, 0.15f, 0.15f, 1f));
        _layoutRoot.AddChild(_stackWarningLabel);

        BuildItemHintPanel(_layoutRoot);
    }

    private void BuildItemHintPanel(Control canvas)
    {
        // The hint ignores the mouse so it never takes the hover from the slot beneath it, and its
        // high ZIndex draws it above the slots and buttons.
        _itemHintPanel = new PanelContainer
        {
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ZIndex = 100,
        };
        _itemHintPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());

        _itemHintCard = new HintCard();
        _itemHintPanel.AddChild(_itemHintCard);
        canvas.AddChild(_itemHintPanel);
    }

    private void ShowItemHint(ChestRewardSlot slot)
    {
        if (_itemHintPanel == null || _itemHintCard == null)
            return;

        var document = BuildSlotHint(slot);
        // Empty slots and empty documents hide the hint instead of showing a blank card.
        if (slot.ItemId == 0 || document.Pieces.Count == 0)
        {
            HideItemHint();
            return;
        }

        _itemHintCard.Apply(document);
        _itemHintPanel.Visible = true;
        // Positioning is deferred so the card has laid itself out for the new document and its
        // Size is current when the position is computed.
        Callable.From(() => PositionItemHint(slot)).CallDeferred();
    }

    private HintDocument BuildSlotHint(ChestRewardSlot slot)
    {
        // When the item is not cached yet, a centered loading line is shown instead.
        // OnItemInfoChanged later rebuilds the hint once the info arrives.
        if (_world.Items.TryGet(slot.ItemId, slot.Modif, out var info))
            return ItemHintComposer.Build(info, slot.Modif, info.MaxDurability);

        var document = new HintDocument();
        document.AddText(
            GameLocale.Tr("ITEM_HINT_LOADING"),
            HintPalette.Secondary,
            TitleFontSize,
            false,
            false,
            HintAlign.Center);
        document.Seal();
        return document;
    }

    private void PositionItemHint(ChestRewardSlot slot)
    {
        if (_itemHintPanel == null || _itemHintCard == null || !_itemHintPanel.Visible)
            return;

        var hintSize = _itemHintCard.Size;
        var slotRect = slot.GetRect();
        // The hint is kept inside the layout area with an 8-pixel inset, giving bounds of 8, 8,
        // 509 by 284.
        var bounds = new Rect2(8, 8, LayoutContentWidth - 16, LayoutContentHeight - 16);
        hintSize = FitHintSize(hintSize, bounds);
        _itemHintPanel.CustomMinimumSize = hintSize;
        _itemHintPanel.Size = hintSize;

        var position = FindHintPosition(slotRect, hintSize, bounds);
        _itemHintPanel.Position = position;
    }

    private static Vector2 FitHintSize(Vector2 hintSize, Rect2 bounds)
    {
        hintSize.X = Mathf.Min(hintSize.X, bounds.Size.X);
        hintSize.Y = Mathf.Min(hintSize.Y, bounds.Size.Y);
        return hintSize;
    }

    /// <summary>
    /// Tries, in order, right of the slot, below it, left of it, above it, then horizontally
    /// centered in the bounds below or above the slot. Each candidate is clamped into bounds, and
    /// the first one that does not cover the slot wins. If all of them overlap, it tries below the
    /// slot aligned to its left edge, switching to above when below would overflow. As a last
    /// resort it uses the bottom-right corner of the bounds, even if that covers the slot.
    /// </summary>
    private static Vector2 FindHintPosition(Rect2 slotRect, Vector2 hintSize, Rect2 bounds)
    {
        var pad = ItemHintGap;
        var candidates = new (float x, float y)[]
        {
            (slotRect.End.X + pad, slotRect.Position.Y),
            (slotRect.Position.X, slotRect.End.Y + pad),
            (slotRect.Position.X - hintSize.X - pad, slotRect.Position.Y),
            (slotRect.Position.X, slotRect.Position.Y - hintSize.Y - pad),
            ((bounds.Size.X - hintSize.X) * 0.5f + bounds.Position.X, slotRect.End.Y + pad),
            ((bounds.Size.X - hintSize.X) * 0.5f + bounds.Position.X, slotRect.Position.Y - hintSize.Y - pad),
        };

        foreach (var candidate in candidates)
        {
            var rawPos = new Vector2(candidate.x, candidate.y);
            var pos = ClampHintPosition(rawPos, hintSize, bounds);
            if (!RectsOverlap(new Rect2(pos, hintSize), slotRect))
                return pos;
        }

        var belowY = slotRect.End.Y + pad;
        if (belowY + hintSize.Y > bounds.End.Y)
            belowY = slotRect.Position.Y - hintSize.Y - pad;

        var rawFallback = new Vector2(
            ClampAxis(slotRect.Position.X, bounds.Position.X, bounds.End.X - hintSize.X),
            belowY);
        var fallback = ClampHintPosition(rawFallback, hintSize, bounds);
        if (!RectsOverlap(new Rect2(fallback, hintSize), slotRect))
            return fallback;

        return ClampHintPosition(
            new Vector2(bounds.End.X - hintSize.X, bounds.End.Y - hintSize.Y),
            hintSize,
            bounds);
    }

    private static Vector2 ClampHintPosition(Vector2 pos, Vector2 hintSize, Rect2 bounds)
    {
        pos.X = ClampAxis(pos.X, bounds.Position.X, bounds.End.X - hintSize.X);
        pos.Y = ClampAxis(pos.Y, bounds.Position.Y, bounds.End.Y - hintSize.Y);
        return pos;
    }

    private static float ClampAxis(float value, float min, float max)
    {
        // If the hint is wider or taller than the bounds, max would fall below min. Taking the
        // larger of the two pins the hint to min instead of giving Clamp an inverted range.
        return Mathf.Clamp(value, min, Mathf.Max(min, max));
    }

    private static bool RectsOverlap(Rect2 a, Rect2 b)
    {
        // Strict comparisons mean rectangles that only share an edge do not count as overlapping,
        // so a hint placed flush against the slot is accepted.
        return a.Position.X < b.End.X && a.End.X > b.Position.X
            && a.Position.Y < b.End.Y && a.End.Y > b.Position.Y;
    }

    private void HideItemHint()
    {
        // The validity check keeps a late mouse-exit or close call from touching a panel that has
        // already been freed.
        if (_itemHintPanel != null && GodotObject.IsInstanceValid(_itemHintPanel))
            _itemHintPanel.Visible = false;
    }

    private static StandardButton CreateActionButton(StandardButtonVariant variant)
    {
        return new StandardButton
        {
            Variant = variant,
            ButtonHeight = ActionButtonHeight,
            FontSize = ActionButtonFontSize,
        };
    }

    private void PopulateRewards(ItemInfo chestInfo)
    {
        // The entries are read by slot position, so the parsed list must hold at least as many
        // entries as there are slots.
        var entries = ChestRewardParser.Parse(chestInfo);
        for (var i = 0; i < _slots.Count; i++)
        {
            var entry = entries[i];
            // Every reward is bound with a Modif of 0, which is also the Modif the info and image
            // change handlers must match.
            _slots[i].Bind(_world, entry.ItemId, 0, entry.Count);
            if (entry.ItemId > 0)
                _world.Items.GetOrRequest(entry.ItemId);
        }
    }

    private void UpdateStackWarning(uint stackCount)
    {
        if (_stackWarningLabel == null)
            return;

        // The warning is shown only when more than one chest is stacked. A count of 0 or 1 hides
        // it.
        var show = stackCount > 1;
        _stackWarningLabel.Visible = show;
        if (show)
            _stackWarningLabel.Text = GameLocale.Tr("CHEST_STACK_WARNING");
    }

    private void OnSlotClicked(int index)
    {
        // Clicks on empty slots are ignored, so the selection can only point at a slot that holds
        // an item.
        if (!_needSelect || _slots[index].ItemId == 0)
            return;

        ShowItemHint(_slots[index]);
        _selected = index;
        for (var i = 0; i < _slots.Count; i++)
            _slots[i].SetSelected(i == _selected);
        UpdateApplyState();
    }

    private void UpdateApplyState()
    {
        if (_applyButton == null)
            return;

        // Apply stays disabled until a slot is chosen whenever a choice is required.
        _applyButton.Disabled = _needSelect && _selected < 0;
    }

    private void OnApplyPressed()
    {
        HideItemHint();
        // The slot's unsigned id is cast to int for the signal payload. With no selection it
        // becomes 0, and the check below then returns without closing.
        SelectedItemId = _selected >= 0 ? (int)_slots[_selected].ItemId : 0;
        if (_needSelect && SelectedItemId <= 0)
            return;

        // The window is hidden before the signal is raised, and freeing is queued rather than
        // immediate, so handlers still run on a live object.
        Hide();
        EmitSignal(SignalName.Confirmed, SelectedItemId);
        QueueFree();
    }

    private void CancelDialog()
    {
        HideItemHint();
        // The result is reset to 0 so a caller that reads SelectedItemId after cancelling never
        // sees a stale choice.
        SelectedItemId = 0;
        Hide();
        EmitSignal(SignalName.Canceled);
        QueueFree();
    }

    private void OnItemInfoChanged(uint itemId, int modif)
    {
        foreach (var slot in _slots)
        {
            // Only slots whose item id and Modif both match are refreshed. Several slots holding
            // the same item are all updated.
            if (slot.ItemId != itemId || slot.Modif != modif)
                continue;

            slot.RefreshHint(_world);
            // When a hint is on screen it is rebuilt from this slot, replacing the loading
            // placeholder with the newly arrived details.
            if (_itemHintPanel != null && _itemHintPanel.Visible)
                ShowItemHint(slot);
        }
    }

    /// <summary>
    /// The third event argument is not needed here. Only the icon of each matching slot is
    /// reloaded.
    /// </summary>
    private void OnItemImageChanged(uint itemId, int modif, uint _)
    {
        foreach (var slot in _slots)
        {
            if (slot.ItemId != itemId || slot.Modif != modif)
                continue;

            slot.RefreshIcon(_world);
        }
    }
}
