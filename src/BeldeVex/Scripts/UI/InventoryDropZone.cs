/*
 * Shows a stretched nine-patch plate with a centered icon and a wrapping label, and switches all
 * three between a normal look and an active look. The root stops mouse input while every child
 * ignores it, so only the zone itself receives pointer events. _Ready builds the children and
 * applies the current look. SetActive stores the new flag and reapplies the look only when the
 * value actually changes.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>Зона отпускания предмета из мешка — выброс в игру.</summary>
public partial class InventoryDropZone : Control
{
    private NinePatchRect _plate;
    private TextureRect _icon;
    private Label _label;
    private bool _active;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;

        // The 16-pixel margins keep the plate's corners unscaled while its edges and middle
        // stretch to the zone's size.
        _plate = new NinePatchRect
        {
            Texture = WindowUi.DropNormal,
            PatchMarginLeft = 16,
            PatchMarginTop = 16,
            PatchMarginRight = 16,
            PatchMarginBottom = 16,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _plate.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_plate);

        var center = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        center.AddThemeConstantOverride("separation", 8);
        AddChild(center);

        _icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(48, 48),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            Texture = WindowUi.IconDrop
        };
        center.AddChild(_icon);

        _label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        LoginDesign.StyleValueLabel(_label, LoginDesign.SansMedium, 20, WindowUi.DropTextColor);
        center.AddChild(_label);

        ApplyFace();
    }

    public void SetActive(bool active)
    {
        // Calls that repeat the current value return here and do no work.
        if (_active == active)
            return;
        _active = active;
        // Before _Ready runs, the children do not exist, so only the flag is stored; the ApplyFace
        // call in _Ready shows it later.
        if (IsNodeReady())
            ApplyFace();
    }

    private void ApplyFace()
    {
        _plate.Texture = _active ? WindowUi.DropActive : WindowUi.DropNormal;
        _icon.Texture = _active ? WindowUi.IconDropWhite : WindowUi.IconDrop;
        _label.Text = BeldeVex.Autoload.GameLocale.Tr(_active ? "INVENTORY_DROP_RELEASE" : "INVENTORY_DROP_HINT");
        // Each call replaces the earlier font_color override, so the label never keeps the other
        // state's color.
        _label.AddThemeColorOverride("font_color", _active ? WindowUi.DropTextActiveColor : WindowUi.DropTextColor);
    }
}
