/*
 * A modal shop quantity picker. Show builds the window under a host node, fills it from a
 * ShopItemCountRequest and pops it up centred. The control tree is built at once, but slider
 * wiring, the starting quantity, the item icon and the icon sizing run on a deferred call. The
 * slider, the digit-only text box and the preset buttons all pass through SetQuantity, which
 * clamps to 1.._effectiveMax and mirrors the value into the other controls. Confirm re-reads and
 * re-clamps the text, hands it to the callback and closes; Cancel, Escape and the close buttons
 * close without calling it.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Items;
using Godot;

namespace BeldeVex.UI;

/// <summary>Shop quantity picker styled like base game count res — slider first, item icon below with hint popup.</summary>
public partial class ShopItemCountDialog : Window
{
    private const int DialogWidth = 520;
    private const int DialogHeight = 384;
    private const int ContentPadding = 16;
    private const int SectionGap = 12;
    private const int ButtonRowGap = 12;
    private const int ItemIconSize = 75;
    private const int PresetButtonGap = 10;
    private const float PresetButtonHeight = 48f;
    private const float PresetButtonMinWidth = 52f;
    private const int PresetButtonFontSize = 16;
    private const float ActionButtonHeight = 48f;
    private const int ActionButtonFontSize = 15;
    private const int PromptFontSize = 16;
    /// <summary>
    /// Hard upper bound for the slider and the count. Unlimited shops get exactly this as their
    /// maximum, and a finite MaxCount is clamped down to it.
    /// </summary>
    public const uint SliderCap = 10000u;
    /// <summary>Preset for unlimited stock shops.</summary>
    public const uint UnlimitedPreset = 1000u;
    private static readonly Color PromptColor = new(0.93f, 0.9f, 0.82f, 1f);
    private static readonly Color ItemSlotBg = new(0.12f, 0.1f, 0.08f, 0.55f);
    private static readonly Color ItemSlotBorder = new(0.35f, 0.3f, 0.22f, 0.8f);

    private PopupFrameShell _frameShell = null!;
    private FormQuantitySlider _slider = null!;
    private FormTextInput _countInput = null!;
    private PanelContainer _itemIconPanel = null!;
    private TextureRect _itemIcon = null!;
    private ImageLoadingSpinner _itemIconSpinner = null!;
    private TapHintPopup _hintPopup = null!;
    private Label _promptLabel = null!;
    /// <summary>
    /// Upper clamp used by SetQuantity, the Max preset and Confirm. It is set once in Initialize
    /// and is always between 1 and SliderCap.
    /// </summary>
    private uint _effectiveMax = 1;
    /// <summary>
    /// Last clamped value written by SetQuantity.
    /// </summary>
    private uint _quantity = 1;
    private uint _initialQuantity = 1;
    /// <summary>
    /// True only while SetQuantity writes the text box, so the text-change and focus handlers
    /// ignore the events caused by that write.
    /// </summary>
    private bool _syncing;
    private bool _unlimitedQuantity;
    /// <summary>
    /// Stays empty when the item info is empty, and then tapping the icon shows nothing.
    /// </summary>
    private string _itemHintText = "";
    private Action<uint>? _onConfirmed;

    public static void Show(Node host, ShopItemCountRequest request, Action<uint> onConfirmed)
    {
        // The dialog joins the host's tree before Initialize builds its contents. It is then
        // centred at DialogWidth by DialogHeight.
        var dialog = new ShopItemCountDialog();
        host.AddChild(dialog);
        dialog.Initialize(request, onConfirmed);
        FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
    }

    private void Initialize(ShopItemCountRequest request, Action<uint> onConfirmed)
    {
        _onConfirmed = onConfirmed;
        _unlimitedQuantity = request.UnlimitedQuantity;
        _effectiveMax = ComputeEffectiveMax(request.MaxCount, request.UnlimitedQuantity);
        // A null or non-positive InitialCount becomes 1. A value above the maximum is only clamped
        // later, by SetupControls, so 25 with a maximum of 10 shows as 10.
        _initialQuantity = request.InitialCount is > 0 ? (uint)request.InitialCount.Value : 1u;
        BuildUi(request);
        // The window's own close request and the frame shell's close button both end in Cancel, so
        // neither confirms.
        CloseRequested += Cancel;
        _frameShell.CloseRequested += Cancel;
        // This runs after the tree is built and laid out. The slider range, the handlers and the
        // initial quantity exist only from here on, so before this the controls hold their
        // defaults.
        Callable.From(() =>
        {
            _frameShell.RefreshLayout();
            SetupControls();
            LoadItemVisual(request.ItemId, request.Modif, request.Durability);
            ApplyItemIconPanelSize();
        }).CallDeferred();
    }

    /// <summary>
    /// Examples: maxCount 0 gives 1, 500 gives 500, and 25000 gives 10000. An unlimited shop always
    /// gets 10000, whatever maxCount says.
    /// </summary>
    private static uint ComputeEffectiveMax(uint maxCount, bool unlimitedQuantity)
    {
        if (unlimitedQuantity)
            return SliderCap;
        return Math.Min(SliderCap, Math.Max(1u, maxCount));
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Escape only arrives here if no control consumed it first. It is marked handled so
        // nothing behind the dialog reacts to it.
        if (@event is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Cancel();
            GetViewport().SetInputAsHandled();
        }
    }

    private void BuildUi(ShopItemCountRequest request)
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this, false);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        Size = MinSize;

        // Mount returns the shell that owns the title and frame. The margin container becomes its
        // content, and every other control hangs below it.
        _frameShell = FramedPopupWindow.Mount(this, request.Title);
        _hintPopup = new TapHintPopup();
        AddChild(_hintPopup);

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", Mathf.RoundToInt(PortraitUi.Px(ContentPadding)));
        margin.AddThemeConstantOverride("margin_top", Mathf.RoundToInt(PortraitUi.Px(4)));
        margin.AddThemeConstantOverride("margin_right", Mathf.RoundToInt(PortraitUi.Px(ContentPadding)));
        margin.AddThemeConstantOverride("margin_bottom", Mathf.RoundToInt(PortraitUi.Px(ContentPadding)));
        _frameShell.SetContent(margin);

        var root = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        root.AddThemeConstantOverride("separation", Mathf.RoundToInt(PortraitUi.Px(SectionGap)));
        margin.AddChild(root);

        _promptLabel = new Label
        {
            Text = request.Prompt,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _promptLabel.AddThemeFontSizeOverride("font_size", PortraitUi.Font(PromptFontSize));
        _promptLabel.AddThemeColorOverride("font_color", PromptColor);
        _promptLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.45f));
        _promptLabel.AddThemeConstantOverride("shadow_offset_x", 1);
        _promptLabel.AddThemeConstantOverride("shadow_offset_y", 1);
        root.AddChild(_promptLabel);

        _slider = new FormQuantitySlider { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        root.AddChild(_slider);

        var optionsRow = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        optionsRow.AddThemeConstantOverride("separation", Mathf.RoundToInt(PortraitUi.Px(ButtonRowGap)));
        root.AddChild(optionsRow);

        // The icon size is scaled by PortraitUi.Px here and scaled the same way again in
        // ApplyItemIconPanelSize.
        var iconPx = PortraitUi.Px(ItemIconSize);
        _itemIconPanel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(iconPx, iconPx),
            Size = new Vector2(iconPx, iconPx),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Stop,
            ClipContents = true,
        };
        _itemIconPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = ItemSlotBg,
            BorderColor = ItemSlotBorder,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomLeft = 4,
            CornerRadiusBottomRight = 4,
        });
        // The panel stops mouse input while its children ignore it, so every tap on the icon lands
        // in OnItemIconGuiInput.
        _itemIconPanel.GuiInput += OnItemIconGuiInput;
        // Containers can resize the panel during layout. Reapplying the fixed size on each Resized
        // keeps it a square slot.
        _itemIconPanel.Resized += ApplyItemIconPanelSize;
        optionsRow.AddChild(_itemIconPanel);

        var iconSlot = new Control
        {
            CustomMinimumSize = new Vector2(iconPx, iconPx),
            Size = new Vector2(iconPx, iconPx),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The slot fills the panel, and the texture and spinner both fill the slot, so the spinner
        // sits over the icon.
        iconSlot.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _itemIconPanel.AddChild(iconSlot);
        _itemIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _itemIcon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        iconSlot.AddChild(_itemIcon);
        _itemIconSpinner = new ImageLoadingSpinner();
        _itemIconSpinner.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        iconSlot.AddChild(_itemIconSpinner);

        var controls = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        controls.AddThemeConstantOverride("separation", 8);
        optionsRow.AddChild(controls);

        _countInput = new FormTextInput
        {
            DigitsOnly = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        controls.AddChild(_countInput);

        var presetRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        presetRow.AddThemeConstantOverride("separation", PresetButtonGap);
        controls.AddChild(presetRow);

        // Presets go through SetQuantity, so the 50 button gives 20 when the maximum is 20.
        AddPresetButton(presetRow, "1", () => SetQuantity(1, fromSlider: false));
        AddPresetButton(presetRow, "10", () => SetQuantity(10, fromSlider: false));
        AddPresetButton(presetRow, "50", () => SetQuantity(50, fromSlider: false));
        // For unlimited shops the fourth button reads and sets 1000, which is below SliderCap.
        // Otherwise it shows a localised label and sets _effectiveMax.
        AddPresetButton(presetRow, request.UnlimitedQuantity ? UnlimitedPreset.ToString() : GameLocale.Tr("SHOP_QUICK_MAX"), () =>
            SetQuantity(request.UnlimitedQuantity ? UnlimitedPreset : _effectiveMax, fromSlider: false));

        var actions = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        actions.AddThemeConstantOverride("separation", Mathf.RoundToInt(PortraitUi.Px(ButtonRowGap)));
        root.AddChild(actions);

        var confirm = new StandardButton
        {
            Text = GameLocale.Tr("SHOP_ACCEPT"),
            Variant = StandardButtonVariant.Green,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight,
        };
        confirm.Pressed += Confirm;
        actions.AddChild(confirm);

        var cancel = new StandardButton
        {
            Text = GameLocale.Tr("SHOP_CANCEL"),
            Variant = StandardButtonVariant.Orange,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight,
        };
        cancel.Pressed += Cancel;
        actions.AddChild(cancel);
    }

    private void ApplyItemIconPanelSize()
    {
        // This can run from Resized or the deferred setup, so it returns if the panel no longer
        // exists.
        if (!GodotObject.IsInstanceValid(_itemIconPanel))
            return;
        var slot = PortraitUi.Px(ItemIconSize);
        var size = new Vector2(slot, slot);
        _itemIconPanel.CustomMinimumSize = size;
        _itemIconPanel.Size = size;
    }

    /// <summary>
    /// Widths are settled on a deferred call after the button has laid out its text. The width
    /// becomes the larger of the scaled minimum and the width it already has, and the height is
    /// forced to the scaled preset height.
    /// </summary>
    private static void AddPresetButton(HBoxContainer row, string text, Action onPressed)
    {
        var button = new SmallTextButton
        {
            Text = text,
            ButtonHeight = PortraitUi.Px(PresetButtonHeight),
            FontSize = PortraitUi.Font(PresetButtonFontSize),
        };
        button.Pressed += onPressed;
        row.AddChild(button);
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(button))
                return;
            var minSize = button.CustomMinimumSize;
            button.CustomMinimumSize = new Vector2(
                Mathf.Max(PortraitUi.Px(PresetButtonMinWidth), minSize.X),
                PortraitUi.Px(PresetButtonHeight));
        }).CallDeferred();
    }

    private void SetupControls()
    {
        // The range is applied here rather than in BuildUi, so the slider only gets limits once
        // setup runs.
        _slider.SetRange(1, _effectiveMax);
        _slider.ValueChanged += OnSliderValueChanged;

        // This "1" is overwritten at once by SetQuantity with the clamped initial count.
        _countInput.Text = "1";
        _countInput.Input.PlaceholderText = "1";
        // Pressing Enter in the text box confirms with whatever text is there.
        _countInput.Input.TextSubmitted += _ => Confirm();
        _countInput.Input.TextChanged += OnCountTextChanged;
        _countInput.Input.FocusExited += OnCountFocusExited;
        SetQuantity(_initialQuantity, fromSlider: false);
    }

    private void OnSliderValueChanged(uint value) => SetQuantity(value, fromSlider: true);

    /// <summary>
    /// Empty or unparsable text, including numbers past uint range, is ignored while typing. A
    /// parsed value is clamped and written back, so "0" becomes "1", and "99999" with a maximum of
    /// 10000 becomes "10000".
    /// </summary>
    private void OnCountTextChanged(string text)
    {
        if (_syncing || string.IsNullOrEmpty(text))
            return;
        if (!uint.TryParse(text, out var n))
            return;
        SetQuantity(n);
    }

    private void OnCountFocusExited()
    {
        if (_syncing)
            return;
        // Valid numbers were already applied while typing, so leaving the box only repairs empty,
        // non-numeric or zero text to 1.
        if (!uint.TryParse(_countInput.Text, out var n) || n == 0)
            SetQuantity(1);
    }

    private void SetQuantity(uint value, bool fromSlider = false)
    {
        // Every path clamps here. For example, 0 becomes 1 and 12000 with a maximum of 10000
        // becomes 10000.
        var q = Math.Clamp(value, 1u, _effectiveMax);
        _syncing = true;
        _quantity = q;
        _countInput.Text = q.ToString();
        // A change that came from the slider is not pushed back to it. Other sources set the
        // slider without emitting, so OnSliderValueChanged does not run again.
        if (!fromSlider)
            _slider.SetValue(q, emit: false);
        _syncing = false;
    }

    /// <summary>
    /// The hint is built from the item info even when no image service exists. The icon uses a
    /// cached texture when one is available and otherwise loads asynchronously with the spinner
    /// showing.
    /// </summary>
    private void LoadItemVisual(uint itemId, int modif, uint durability)
    {
        var world = GameSession.Instance.World;
        var info = world.Items.GetOrRequest(itemId, modif);
        if (!info.IsEmpty)
            _itemHintText = ItemHintBuilder.Build(info, durability);
        if (!ImageService.TryGetInstance(out var images))
            return;
        // With no item info or an image id of 0 there is nothing to load, so the spinner is turned
        // off and the icon stays blank.
        if (info.IsEmpty || info.ImageId == 0)
        {
            _itemIconSpinner?.SetActive(false);
            return;
        }
        if (images.TryGetCachedTexture(ImageCategory.Items, info.ImageId, out var cached) && cached != null)
        {
            _itemIcon.Texture = cached;
            _itemIconSpinner?.SetActive(false);
            return;
        }
        _itemIconSpinner?.SetActive(true);
        images.RequestItem(info.ImageId, info.LastTime, texture =>
        {
            // The texture can arrive after the dialog was closed and freed, so this callback
            // checks first.
            if (!GodotObject.IsInstanceValid(this))
                return;
            // The spinner is told whether the image is permanently missing, so it can show that
            // state rather than keep spinning.
            _itemIconSpinner?.ApplyLoadResult(texture,
                images.IsPermanentlyMissing(ImageCategory.Items, info.ImageId));
            _itemIcon.Texture = texture;
        });
    }

    private void OnItemIconGuiInput(InputEvent @event)
    {
        // Both a left-click press and a touch press toggle the hint. The event is consumed so it
        // does not reach the controls behind.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            || @event is InputEventScreenTouch { Pressed: true })
        {
            ToggleItemHint();
            GetViewport().SetInputAsHandled();
        }
    }

    private void ToggleItemHint()
    {
        // Without hint text the tap does nothing.
        if (string.IsNullOrWhiteSpace(_itemHintText))
            return;
        if (_hintPopup.Visible)
            _hintPopup.HideHint();
        else
            _hintPopup.ShowAt(_itemIconPanel, _itemHintText);
    }

    private void Confirm()
    {
        // The text box is parsed again here. Empty or zero text confirms 1, and "12000" with a
        // maximum of 10000 confirms 10000.
        if (!uint.TryParse(_countInput.Text, out var n) || n == 0)
            n = 1;
        if (n > _effectiveMax)
            n = _effectiveMax;
        // The callback runs before the window closes.
        _onConfirmed?.Invoke(n);
        Close();
    }

    private void Cancel() => Close();

    private void Close()
    {
        // Returns if the dialog has already been freed. Otherwise it hides the hint popup, hides
        // the window and queues it for freeing.
        if (!GodotObject.IsInstanceValid(this))
            return;
        _hintPopup.HideHint();
        Hide();
        QueueFree();
    }
}
