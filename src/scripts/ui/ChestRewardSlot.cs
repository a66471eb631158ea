/*
 * Shows one reward cell as an item icon with a stack count, and reports left clicks by the cell's
 * index. Bind stores the item, bumps a generation counter and then refreshes the icon and tooltip
 * from the world's item table. The icon comes from the image cache when it is there, or else from
 * an asynchronous request whose callback is dropped if the slot was rebound or freed. SetSelected
 * only sets a flag and queues a redraw, so _Draw can pick the frame color and width.
 */
using System;

using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;

using Godot;

namespace BeldeVex.UI;

/// <summary>One of the chest's ten reward cells: the item's icon, its stack count, and a frame that shows the choice.</summary>
public partial class ChestRewardSlot : Control
{
    /// <summary>
    /// Fixed at construction; this is the value SlotClicked reports, so the owner can map a click
    /// back to its reward.
    /// </summary>
    private readonly int _index;
    private TextureRect _icon;
    private Label _count;
    private bool _selected;
    /// <summary>
    /// Bumped on every Bind, so an image request started for an earlier item can tell that it is
    /// stale.
    /// </summary>
    private uint _bindGeneration;

    public event Action<int> SlotClicked;

    public uint ItemId { get; private set; }
    public int Modif { get; private set; }
    public int Count { get; private set; }

    public ChestRewardSlot(int index)
    {
        _index = index;
        MouseFilter = MouseFilterEnum.Stop;
        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 4);
        AddChild(_icon);
        _count = new Label { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(4f, 2f) };
        _count.AddThemeColorOverride("font_color", ChestChoiceDialog.CountLabelColor);
        _count.AddThemeFontSizeOverride("font_size", 12);
        AddChild(_count);
    }

    public void Bind(WorldState world, uint itemId, int modif, int count)
    {
        ItemId = itemId;
        Modif = modif;
        // An item id of 0 means an empty cell, so its count is forced to 0. For example,
        // Bind(world, 0, 0, 5) leaves Count at 0, no label and an arrow cursor.
        Count = itemId == 0 ? 0 : count;
        _bindGeneration++;
        _count.Text = Count > 1 ? Count.ToString() : "";
        MouseDefaultCursorShape = itemId == 0 ? CursorShape.Arrow : CursorShape.PointingHand;
        RefreshIcon(world);
        RefreshHint(world);
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        QueueRedraw();
    }

    public void RefreshIcon(WorldState world)
    {
        // The texture is cleared first, so a rebound cell never keeps the previous item's icon
        // while the new one is missing or loading.
        _icon.Texture = null;
        if (ItemId == 0 || world == null)
            return;

        var info = world.Items.GetOrRequest(ItemId, Modif);
        // If the item info is empty or has no image, the icon stays blank until RefreshIcon is
        // called again.
        if (info.IsEmpty || info.ImageId == 0 || !ImageService.TryGetInstance(out var images) || images == null)
            return;

        if (images.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var cached) && cached != null)
        {
            _icon.Texture = cached;
            return;
        }

        // The generation is captured now; a later Bind changes _bindGeneration, so the callback
        // drops the texture it receives.
        uint generation = _bindGeneration;
        images.RequestItem(info.ImageId, info.LastTime, tex =>
        {
            if (IsInstanceValid(this) && generation == _bindGeneration)
                _icon.Texture = tex;
        });
    }

    public void RefreshHint(WorldState world)
    {
        // Uses TryGet rather than GetOrRequest, so the tooltip stays empty until the item info is
        // known and RefreshHint runs again.
        TooltipText = ItemId != 0 && world != null && world.Items.TryGet(ItemId, Modif, out var info) ? info.Caption : "";
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
        {
            AcceptEvent();
            SlotClicked?.Invoke(_index);
        }
    }

    public override void _Draw()
    {
        // A selected cell gets a 2-pixel border in the selection color; any other cell gets a
        // 1-pixel plain border.
        DrawRect(new Rect2(Vector2.Zero, Size), _selected ? ChestChoiceDialog.SelectedBorder : ChestChoiceDialog.SlotBorder, false, _selected ? 2f : 1f);
    }
}
