/*
 * Shows a modal window for naming a new macro and choosing its icon. The window is built on first
 * use and reused after that. Each opening resets the name and icon index to 1, then lays out and
 * focuses the field on the next idle frame. Layout scales every size from a design width of 474
 * (landscape) or 594 (portrait). Clicking the icon cycles it, and a label fits the typed name over
 * it. OK asks _magics to create the macro and selects the last macro on success.
 */
using BeldeVex.Autoload;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

public partial class SkillsPanel
{
    private void ShowNamePrompt()
    {
        if (_namePrompt is null)
        {
            BuildNamePrompt();
        }

        // Still null only if building did not produce a window, in which case nothing is shown.
        if (_namePrompt is null)
        {
            return;
        }

        _nameInput!.Text = "";
        _namePromptIconIndex = 1;
        RefreshNamePromptIcon();
        RefreshNamePromptIconLabel();
        var portrait = PortraitUi.IsPortraitLayout(this);
        FramedPopupWindow.PopupCenteredClamped(
            _namePrompt,
            portrait ? 640 : 520,
            340
        );
        // Deferred so the popup has given the content its size before layout reads it.
        Callable.From(() =>
        {
            LayoutNamePrompt();
            _nameInput?.GrabFocus();
        }).CallDeferred();
    }

    private void BuildNamePrompt()
    {
        // The window is exclusive and transient, so it blocks its parent while open; hiding it
        // closes the prompt.
        _namePrompt = new Window
        {
            Unresizable = true,
            Transient = true,
            Exclusive = true,
        };
        var shell = FramedPopupWindow.Mount(
            _namePrompt,
            GameLocale.Tr("SKILLS_CREATE_MACRO")
        );
        shell.CloseRequested += () => _namePrompt?.Hide();

        var content = new Control { MouseFilter = MouseFilterEnum.Ignore };
        content.SetAnchorsPreset(LayoutPreset.FullRect);
        content.Resized += LayoutNamePrompt;
        shell.SetContent(content);

        _namePromptIconHost = new Control
        {
            MouseFilter = MouseFilterEnum.Stop,
            TooltipText = GameLocale.Tr("SKILLS_MACRO_ICON_HINT"),
            ClipContents = false,
        };
        _namePromptIconHost.GuiInput += OnNamePromptIconGuiInput;
        content.AddChild(_namePromptIconHost);
        _namePromptIcon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _namePromptIcon.SetAnchorsPreset(LayoutPreset.FullRect);
        _namePromptIconHost.AddChild(_namePromptIcon);
        // The icon host's children must stay in this order (texture, frame, label), because
        // LayoutNamePrompt finds the frame as child 1.
        _namePromptIconHost.AddChild(SpellsUi.CreateIconFrame(96f));
        _namePromptIconLabel = new Label { ZIndex = 2 };
        MacroIconTextFit.Prepare(_namePromptIconLabel);
        _namePromptIconHost.AddChild(_namePromptIconLabel);
        _namePromptIconHost.Resized += RefreshNamePromptIconLabel;

        _nameInput = new LineEdit
        {
            PlaceholderText = GameLocale.Tr("SKILLS_MACRO_NAME_HINT"),
            CaretBlink = true,
            Alignment = HorizontalAlignment.Left,
        };
        _nameInput.AddThemeFontOverride("font", LoginDesign.SansMedium);
        _nameInput.AddThemeFontSizeOverride("font_size", 19);
        _nameInput.AddThemeColorOverride("font_color", SpellsUi.SpellNameColor);
        _nameInput.AddThemeColorOverride("font_placeholder_color", SpellsUi.PlaceholderColor);
        _nameInput.AddThemeColorOverride("caret_color", SpellsUi.CaretColor);
        _nameInput.AddThemeStyleboxOverride("normal", SpellsUi.FieldStyle(LoginDesign.FieldNormal));
        _nameInput.AddThemeStyleboxOverride("focus", SpellsUi.FieldStyle(LoginDesign.FieldFocus));
        _nameInput.AddThemeStyleboxOverride("read_only", SpellsUi.FieldStyle(LoginDesign.FieldNormal));
        _nameInput.TextChanged += _ => RefreshNamePromptIconLabel();
        content.AddChild(_nameInput);

        _namePromptOk = new Button
        {
            Text = GameLocale.Tr("SKILLS_PROMPT_OK"),
            FocusMode = FocusModeEnum.None,
        };
        SpellsUi.ApplyCreateButton(_namePromptOk);
        _namePromptOk.Pressed += OnNamePromptOk;
        content.AddChild(_namePromptOk);

        _namePromptCancel = new Button
        {
            Text = GameLocale.Tr("SKILLS_PROMPT_CANCEL"),
            FocusMode = FocusModeEnum.None,
        };
        SpellsUi.ApplyIronButton(_namePromptCancel);
        _namePromptCancel.AddThemeFontOverride("font", LoginDesign.ScBold);
        _namePromptCancel.AddThemeFontSizeOverride("font_size", 20);
        _namePromptCancel.Pressed += () => _namePrompt?.Hide();
        content.AddChild(_namePromptCancel);

        AddChild(_namePrompt);
    }

    /// <summary>
    /// Scales every metric by content width over the design width. For landscape at width 474 the
    /// scale is 1: the icon is 96 square, centred at y 3; the field is at y 3 + 96 + 22 = 121 and
    /// 52 tall; the buttons are at y 121 + 52 + 22 = 195, each (474 − 18 − 16) / 2 = 220 wide. Font
    /// sizes never drop below 16.
    /// </summary>
    private void LayoutNamePrompt()
    {
        if (_namePromptIconHost is null || !GodotObject.IsInstanceValid(_namePromptIconHost))
        {
            return;
        }

        if (_namePromptIconHost.GetParent() is not Control content)
        {
            return;
        }

        var width = content.Size.X;
        if (width < 32f)
        {
            return;
        }

        var portrait = PortraitUi.IsPortraitLayout(this);
        var designWidth = portrait ? 594f : 474f;
        var scale = width / designWidth;
        var sidePad = 9f * scale;
        var iconSize = 96f * scale;
        var gap = 22f * scale;
        var fieldHeight = 52f * scale;
        var bottom = 3f * scale;

        _namePromptIconHost.Position = new Vector2((width - iconSize) * 0.5f, bottom);
        _namePromptIconHost.Size = new Vector2(iconSize, iconSize);
        // The frame extends 2 scaled pixels beyond the icon on every side.
        if (_namePromptIconHost.GetChild(1) is NinePatchRect frame)
        {
            frame.Position = new Vector2(-2f * scale, -2f * scale);
            frame.Size = new Vector2(iconSize + 4f * scale, iconSize + 4f * scale);
        }

        var fieldY = bottom + iconSize + gap;
        _nameInput!.Position = new Vector2(sidePad, fieldY);
        _nameInput.Size = new Vector2(width - sidePad * 2f, fieldHeight);
        var fontSize = Mathf.Max(16, Mathf.RoundToInt(19f * scale));
        _nameInput.AddThemeFontSizeOverride("font_size", fontSize);

        var buttonY = fieldY + fieldHeight + gap;
        var buttonWidth = (width - sidePad * 2f - 16f * scale) * 0.5f;
        var buttonHeight = 52f * scale;
        _namePromptOk!.Position = new Vector2(sidePad, buttonY);
        _namePromptOk.Size = new Vector2(buttonWidth, buttonHeight);
        _namePromptCancel!.Position = new Vector2(sidePad + buttonWidth + 16f * scale, buttonY);
        _namePromptCancel.Size = new Vector2(buttonWidth, buttonHeight);
        var buttonFont = Mathf.Max(16, Mathf.RoundToInt(20f * scale));
        _namePromptOk.AddThemeFontSizeOverride("font_size", buttonFont);
        _namePromptCancel.AddThemeFontSizeOverride("font_size", buttonFont);
    }

    /// <summary>
    /// A left click or touch press cycles the icon. Accepting the event keeps the press from
    /// propagating further.
    /// </summary>
    private void OnNamePromptIconGuiInput(InputEvent @event)
    {
        var activate = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
            || @event is InputEventScreenTouch { Pressed: true };
        if (!activate)
        {
            return;
        }

        _namePromptIconIndex = SkillMacroIconCatalog.CycleIconIndex(_namePromptIconIndex);
        RefreshNamePromptIcon();
        _namePromptIconHost?.AcceptEvent();
    }

    private void RefreshNamePromptIcon()
    {
        if (_namePromptIcon is null)
        {
            return;
        }

        _namePromptIcon.Texture = SkillMacroIconCatalog.GetMacroIcon(_namePromptIconIndex);
    }

    /// <summary>
    /// Skipped until the host has a real size, since fitting the caption needs the slot width.
    /// </summary>
    private void RefreshNamePromptIconLabel()
    {
        if (_namePromptIconLabel is null || _namePromptIconHost is null)
        {
            return;
        }

        var slot = _namePromptIconHost.Size;
        if (slot.X < 8f)
        {
            return;
        }

        MacroIconTextFit.Pin(_namePromptIconLabel, slot);
        MacroIconTextFit.ApplyCaption(_namePromptIconLabel, _nameInput?.Text ?? "", slot.X);
    }

    /// <summary>
    /// The window hides on both success and failure; failure only logs a warning with the error. On
    /// success, the last macro index is recorded and selected.
    /// </summary>
    private void OnNamePromptOk()
    {
        var name = _nameInput?.Text ?? "";
        if (!_magics.TryCreateMacro(name, _namePromptIconIndex, out var err))
        {
            _namePrompt?.Hide();
            GD.PushWarning($"SkillsPanel: macro create failed ({err})");
            return;
        }

        _namePrompt?.Hide();
        _lastMacroIndexForEditing = _magics.Macros.Count - 1;
        _magics.SelectMacro(_lastMacroIndexForEditing);
    }
}
