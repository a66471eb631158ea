/*
 * A Godot control that draws one row of the quest list: a background image stretched to the row
 * width, a hover highlight, an active overlay, and a content row with a status icon, two text
 * lines and an optional tracking icon. The constructor builds the child tree once and defers the
 * first layout pass. ApplyRowVisualLayout runs again on resize, on RefreshVisualLayout and on
 * selection, scaling heights, fonts and icons by QuestsPanel.TextScaleFor. Configure fills the row
 * from a PlayerQuest, and a left-button press raises QuestSelected with the stored QuestId.
 */
using BeldeVex.Domain;
using Godot;

namespace BeldeVex.UI;

/// <summary>Левый список: иконка, 2 строки (название / прогресс), цвет по статусу.</summary>
public sealed partial class QuestListRow : Control
{
    private const string HoverTexturePath = "res://assets/ui/quests/quest_list_row-HOVER.png";
    private const string ActiveTexturePath = "res://assets/ui/quests/quest_list_row_ACTIVE.png";
    private const string RowBgTexturePath = "res://assets/ui/quests/quest_list_row_bg.png";
    /// <summary>
    /// Design size of the background texture; ApplyRowVisualLayout keeps the background at this
    /// size and fits it to the row through Scale instead.
    /// </summary>
    private const float RowBgDesignWidth = 340f;
    private const float RowBgDesignHeight = 75f;
    /// <summary>
    /// Base row height before text scaling; at a text scale of 1.25 the row becomes 80 px tall.
    /// </summary>
    private const float RowHeightPx = 64f;
    private const float StatusIconPx = 36f;
    private const float ContentInsetLeftPx = 17f;
    private static readonly Color TitleColorDefault = new(0.84f, 0.82f, 0.78f, 1f);
    private static readonly Color TitleColorDone = new(0.62f, 0.6f, 0.58f, 1f);
    private static readonly Color TitleColorFailed = new(0.86f, 0.68f, 0.6f, 1f);
    private static readonly Color ProgressColorDefault = new(0.7f, 0.68f, 0.64f, 1f);

    private readonly TextureRect _rowBg = new();
    private readonly TextureRect _hoverBg = new();
    private readonly QuestListRowActiveOverlay _activeOverlay;
    private HBoxContainer _bodyRow;
    private readonly TextureRect _statusIcon = new();
    private readonly Label _title = new();
    private readonly Label _progress = new();
    private readonly TextureRect _trackIcon = new();
    /// <summary>
    /// Hover and selection are tracked separately so UpdateHoverVisual can hide the hover highlight
    /// on the selected row.
    /// </summary>
    private bool _hovered;
    private bool _selected;
    /// <summary>
    /// Set by Configure; until then it is 0, and a click reports 0.
    /// </summary>
    public uint QuestId { get; private set; }

    public event System.Action<uint> QuestSelected;

    public QuestListRow()
    {
        // Не обрезать края, иначе скос активного уезжает.
        ClipContents = false;

        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        CustomMinimumSize = new Vector2(0f, RowHeightPx);
        MouseFilter = MouseFilterEnum.Stop;

        // IgnoreSize with Keep draws the texture at its own size, so only Scale, set in
        // ApplyRowVisualLayout, changes how big it appears.
        _rowBg.Texture = GD.Load<Texture2D>(RowBgTexturePath);
        _rowBg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _rowBg.StretchMode = TextureRect.StretchModeEnum.Keep;
        _rowBg.MouseFilter = MouseFilterEnum.Ignore;
        // Children are added in draw order: background, hover highlight, body, and finally the
        // active overlay on top.
        AddChild(_rowBg, false, InternalMode.Disabled);

        _hoverBg.Texture = GD.Load<Texture2D>(HoverTexturePath);
        _hoverBg.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _hoverBg.StretchMode = TextureRect.StretchModeEnum.Scale;
        _hoverBg.MouseFilter = MouseFilterEnum.Ignore;
        _hoverBg.Visible = false;
        AddChild(_hoverBg, false, InternalMode.Disabled);
        _hoverBg.SetAnchorsPreset(LayoutPreset.FullRect);

        _bodyRow = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Begin,
            CustomMinimumSize = new Vector2(0f, RowHeightPx),
        };
        _bodyRow.AddThemeConstantOverride("separation", 10);
        _bodyRow.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_bodyRow, false, InternalMode.Disabled);

        var innerPad = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        innerPad.AddThemeConstantOverride("margin_left", (int)ContentInsetLeftPx);
        innerPad.MouseFilter = MouseFilterEnum.Ignore;
        _bodyRow.AddChild(innerPad);

        var content = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        content.AddThemeConstantOverride("separation", 10);
        content.MouseFilter = MouseFilterEnum.Ignore;
        innerPad.AddChild(content);

        _statusIcon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _statusIcon.CustomMinimumSize = new Vector2(StatusIconPx, StatusIconPx);
        _statusIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _statusIcon.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(_statusIcon);

        var lines = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        lines.AddThemeConstantOverride("separation", 2);
        lines.MouseFilter = MouseFilterEnum.Ignore;
        content.AddChild(lines);

        _title.AutowrapMode = TextServer.AutowrapMode.Off;
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        _title.AddThemeFontSizeOverride("font_size", 15);
        _title.MouseFilter = MouseFilterEnum.Ignore;
        lines.AddChild(_title);

        _progress.AutowrapMode = TextServer.AutowrapMode.Off;
        _progress.VerticalAlignment = VerticalAlignment.Center;
        _progress.HorizontalAlignment = HorizontalAlignment.Left;
        _progress.AddThemeFontSizeOverride("font_size", 11);
        _progress.Modulate = ProgressColorDefault;
        _progress.MouseFilter = MouseFilterEnum.Ignore;
        lines.AddChild(_progress);

        // ShrinkEnd places the track icon at the right end of _bodyRow, after the padded content
        // that expands to fill the rest.
        _trackIcon.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _trackIcon.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _trackIcon.CustomMinimumSize = new Vector2(18f, 18f);
        _trackIcon.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _trackIcon.Visible = false;
        _trackIcon.MouseFilter = MouseFilterEnum.Ignore;
        _bodyRow.AddChild(_trackIcon);

        _activeOverlay = new QuestListRowActiveOverlay
        {
            Texture = GD.Load<Texture2D>(ActiveTexturePath),
            RowHeightPx = RowHeightPx,
        };
        _activeOverlay.SetAnchorsPreset(LayoutPreset.FullRect);
        _activeOverlay.ClipContents = false;
        _activeOverlay.MouseFilter = MouseFilterEnum.Ignore;
        // Added last so it draws over the text; it ignores the mouse so clicks still reach this
        // row's _GuiInput.
        AddChild(_activeOverlay, false, InternalMode.Disabled);

        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
        Resized += OnRowResized;
        // Deferred because Size is still zero while the constructor runs, and ApplyRowVisualLayout
        // returns early until the row has a width.
        CallDeferred(MethodName.ApplyRowVisualLayout);
    }

    private void OnRowResized()
    {
        ApplyRowVisualLayout();
    }

    /// <summary>После layout-прохода: подгон под фактическую высоту колонки (без лишнего скролла при высоком TextScale).</summary>
    public void RefreshVisualLayout()
    {
        ApplyRowVisualLayout();
    }

    private void ApplyRowVisualLayout()
    {
        // This class always sets CustomMinimumSize.X to 0, so unless other code sets a width the
        // fallback is 0 and layout is skipped.
        float w = Size.X > 0f ? Size.X : CustomMinimumSize.X;
        if (w <= 0f)
            return;
        float ts = QuestsPanel.TextScaleFor(this);
        float rh = RowHeightPx * ts;
        CustomMinimumSize = new Vector2(0f, rh);
        _bodyRow.CustomMinimumSize = new Vector2(0f, rh);

        _title.AddThemeFontSizeOverride("font_size", Mathf.Max(1, Mathf.RoundToInt(15f * ts)));
        _progress.AddThemeFontSizeOverride("font_size", Mathf.Max(1, Mathf.RoundToInt(11f * ts)));
        _statusIcon.CustomMinimumSize = new Vector2(StatusIconPx, StatusIconPx) * ts;
        _trackIcon.CustomMinimumSize = new Vector2(18f, 18f) * ts;

        _rowBg.Position = Vector2.Zero;
        _rowBg.Size = new Vector2(RowBgDesignWidth, RowBgDesignHeight);
        // При TextScale > 1 фон растягивается по высоте под строку.
        float rowScaleY = ts > 1.01f ? rh / RowBgDesignHeight : 1f;
        // The overlay's height grows by the same factor as the background, for example 64 × 1.067
        // ≈ 68.3, and is set before SyncLayout reads it.
        _activeOverlay.RowHeightPx = RowHeightPx * rowScaleY;
        // Horizontal scale fits the 340 px design width to the real width; a 425 px row gives
        // 1.25.
        _rowBg.Scale = new Vector2(w / RowBgDesignWidth, rowScaleY);
        _activeOverlay.SyncLayout(w);
    }

    private void OnMouseEntered() => SetHovered(true);

    private void OnMouseExited() => SetHovered(false);

    public void Configure(PlayerQuest quest, bool selected, Texture2D statusRunningIcon, Texture2D statusDoneIcon, Texture2D statusFailedIcon, Texture2D trackIcon)
    {
        QuestId = quest.Id;
        // Selection is applied before the content so the overlay and hover state match the new
        // quest.
        SetSelected(selected);

        var statusColor = TitleColorDefault;
        var statusIcon = statusRunningIcon;
        // Any status other than Done or Failed keeps the running icon and the default title color.
        switch (quest.Status)
        {
            case PlayerQuestStatus.Done:
                statusColor = TitleColorDone;
                statusIcon = statusDoneIcon;
                break;
            case PlayerQuestStatus.Failed:
                statusColor = TitleColorFailed;
                statusIcon = statusFailedIcon;
                break;
        }

        _statusIcon.Texture = statusIcon;
        _title.Text = GetFirstLine(quest);
        _progress.Text = GetSecondLine(quest);
        _title.Modulate = statusColor;
        // The progress line takes the status color at alpha 0.88, replacing ProgressColorDefault
        // set in the constructor.
        _progress.Modulate = statusColor with { A = 0.88f };
        _trackIcon.Texture = trackIcon;
        // The texture is assigned every time, but the icon shows only while the quest is tracked.
        _trackIcon.Visible = quest.Tracking;
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        _activeOverlay.SetActive(selected);
        // Layout is recomputed only when selecting, so the overlay that becomes visible is sized
        // to the current width and scale.
        if (selected)
            ApplyRowVisualLayout();
        UpdateHoverVisual();
    }

    private void SetHovered(bool hovered)
    {
        _hovered = hovered;
        UpdateHoverVisual();
    }

    private void UpdateHoverVisual()
    {
        // The hover highlight shows only on a hovered row that is not selected.
        _hoverBg.Visible = _hovered && !_selected;
    }

    private static string GetFirstLine(PlayerQuest quest)
    {
        // CRLF is normalized first so "A\r\nB" splits into "A" and "B" rather than leaving a stray
        // carriage return.
        var parts = quest.ShortInfo.Replace("\r\n", "\n").Split('\n');
        return parts.Length > 0 ? parts[0] : quest.Name;
    }

    private static string GetSecondLine(PlayerQuest quest)
    {
        var parts = quest.ShortInfo.Replace("\r\n", "\n").Split('\n');
        // With no line break in ShortInfo the second line is empty.
        return parts.Length > 1 ? parts[1] : "";
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton mb)
            return;
        // Only a left-button press selects; releases, other buttons and non-button events are
        // ignored.
        if (mb.ButtonIndex != MouseButton.Left || !mb.Pressed)
            return;
        QuestSelected?.Invoke(QuestId);
    }
}
