/*
 * Shows the player's quest log as a list of quest rows next to a detail view of the selected
 * quest, and sends cancel, track and filter requests to the game client. Quest data and the
 * current selection live in the world's quest store. Store events and the panel's own actions call
 * QueueRefresh, which merges them into one deferred rebuild of the list and the detail. The list
 * and detail columns are built once and then re-parented into a landscape row or a portrait stack
 * whenever the orientation changes. Text sizes, wrap widths and scroll heights are recalculated
 * after each resize.
 */
namespace BeldeVex.UI;

using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using Godot;

/// <summary>Quest log over the list slot: left quest rows, horizontal divider, detail text + goal + buttons.</summary>
public partial class QuestsPanel : Control, IUiResizeAware
{
    /// <summary>
    /// Minimum width of the list column in landscape; the portrait layout resets it to zero so the
    /// list can take the full width.
    /// </summary>
    private const float LeftColumnMinWidth = 340f;

    /// <summary>Shifts the left quest list column toward the screen edge.</summary>
    private const float QuestListLeftShiftPx = 17f;

    private const string VerticalSeparatorTexturePath = "res://assets/ui/quests/container_vertical_seperator.png";
    private const string HorizontalSeparatorTexturePath = "res://assets/ui/quests/open_quest_seperator.png";
    private const float VerticalSeparatorWidthPx = 18f;
    /// <summary>Thin horizontal hairline for the portrait stack.</summary>
    private const float HorizontalSeparatorHeightPx = 13f;

    private const int ListFontSize = 15;
    private const int DetailTitleFontSize = 18;
    private const int DetailBodyFontSize = 14;
    private const int ButtonFontSize = 15;
    /// <summary>
    /// Multiplier for all quest fonts and button heights in portrait: 15 becomes 24, 14 becomes 22
    /// (22.4 rounded) and a 44px button becomes 70.4px.
    /// </summary>
    public const float PortraitTextScale = 1.6f;
    private const float ContentPaddingPx = 8f;

    /// <summary>
    /// Reused scratch list that receives the store's sorted quest snapshot on each list rebuild;
    /// EnsureListSelection also reads it.
    /// </summary>
    private readonly List<PlayerQuest> _questBuffer = new();
    /// <summary>
    /// Rows in the same order as _questBuffer, kept so selection highlight and resize can reach
    /// rows without rebuilding the list.
    /// </summary>
    private readonly List<QuestListRow> _questRows = new();
    /// <summary>
    /// Set while a deferred flush is pending, so a burst of events produces a single list and
    /// detail rebuild.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Orientation the layout root was last built for; it starts false, so the child-count check in
    /// ApplyOrientationLayout is what forces the first landscape build.
    /// </summary>
    private bool _portraitLayoutApplied;
    public static float TextScaleFor(Node node) => PortraitUi.IsPortraitLayout(node) ? PortraitTextScale : 1f;

    private WorldState _world = null!;
    private GameClient _client = null!;
    private Control _layoutRoot = null!;
    private VBoxContainer _listColumn = null!;
    private VBoxContainer _detailColumn = null!;
    private TextureRect _verticalSeparator = null!;
    private TextureRect _horizontalSeparator = null!;
    private DragPanScroll _questScroll = null!;
    private VBoxContainer _questContent = null!;
    /// <summary>
    /// Set each time the panel becomes visible; the next list rebuild selects the first sorted
    /// quest and then clears it.
    /// </summary>
    private bool _selectFirstQuestOnOpen;
    private Texture2D _statusRunningIcon = null!;
    private Texture2D _statusDoneIcon = null!;
    private Texture2D _statusFailedIcon = null!;
    private Texture2D _trackIcon = null!;
    private StandardButton _filterButton = null!;
    private StandardButton _pathButton = null!;
    private Label _detailTitle = null!;
    private Label _detailStatus = null!;
    private RichTextLabel _detailBody = null!;
    private QuestDetailGoalFooter _detailGoalFooter = null!;
    private DragPanScroll _detailScroll = null!;
    private StandardButton _acceptButton = null!;
    private StandardButton _cancelButton = null!;
    private StandardButton _trackButton = null!;

    public override void _Ready()
    {
        // Fills the slot and clips, so rows and text that overflow during a relayout stay inside
        // the panel.
        SetAnchorsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        _world = GameSession.Instance.World;
        _client = GameSession.Instance.ConnectDialog;
        _statusRunningIcon = GD.Load<Texture2D>("res://assets/ui/quests/status_running.png");
        _statusDoneIcon = GD.Load<Texture2D>("res://assets/ui/quests/status_done.png");
        _statusFailedIcon = GD.Load<Texture2D>("res://assets/ui/quests/status_failed.png");
        _trackIcon = GD.Load<Texture2D>("res://assets/ui/quests/track.png");

        // Buttons must exist before their Pressed handlers are attached here.
        BuildUi();
        _filterButton.Pressed += OnFilterPressed;
        _pathButton.Pressed += OnPathPressed;
        _cancelButton.Pressed += OnCancelPressed;
        _trackButton.Pressed += OnTrackPressed;
        _acceptButton.Pressed += OnAcceptPressed;

        _world.Quests.Changed += OnQuestsChanged;
        _world.Quests.SelectionChanged += OnQuestSelectionChanged;
        _world.Quests.QuestOffered += OnQuestOffered;

        // The first fill runs directly, not through QueueRefresh, so the panel has content on its
        // first frame.
        RefreshList();
        RefreshDetail();
    }

    public override void _ExitTree()
    {
        // Unsubscribes so the quest store no longer calls into a panel that has left the tree.
        _world.Quests.Changed -= OnQuestsChanged;
        _world.Quests.SelectionChanged -= OnQuestSelectionChanged;
        _world.Quests.QuestOffered -= OnQuestOffered;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
            OnUiResize();
        // On becoming visible, the orientation is rechecked, the filter label is synced, and a
        // refresh is queued that will select the first quest.
        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            ApplyOrientationLayout();
            RefreshFilterButton();
            _selectFirstQuestOnOpen = true;
            QueueRefresh();
        }
    }

    public void OnUiResize()
    {
        // Hidden panels skip relayout; the visibility notification redoes the layout when the
        // panel is shown again.
        if (!IsVisibleInTree())
            return;
        // Orientation runs first because it may re-parent the columns, and the width and text
        // steps that follow read their new sizes.
        ApplyOrientationLayout();
        ApplyQuestTextMetrics();
        ApplyDetailTextWidth();
        FinalizeDetailTextLayout();
        foreach (var row in _questRows)
            row.RefreshVisualLayout();
    }

    private void BuildUi()
    {
        _layoutRoot = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _layoutRoot.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_layoutRoot);

        _listColumn = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(LeftColumnMinWidth, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // The list column holds the scrolling quest rows above a footer with the filter and path
        // buttons.
        _listColumn.AddThemeConstantOverride("separation", 8);

        var questListMargin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // A negative left margin pulls the scroll area left by QuestListLeftShiftPx past the
        // column edge.
        questListMargin.AddThemeConstantOverride("margin_left", (int)-QuestListLeftShiftPx);
        _listColumn.AddChild(questListMargin);

        _questScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true,
        };
        questListMargin.AddChild(_questScroll);
        _questContent = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _questContent.AddThemeConstantOverride("separation", 0);
        _questScroll.AddChild(_questContent);

        var footer = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        footer.AddThemeConstantOverride("separation", 8);
        _listColumn.AddChild(footer);
        _filterButton = CreateActionButton(StandardButtonVariant.Gray);
        _filterButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        footer.AddChild(_filterButton);
        _pathButton = CreateActionButton(StandardButtonVariant.Gray);
        _pathButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        footer.AddChild(_pathButton);

        // Both separators are created without a parent; ApplyOrientationLayout adds whichever one
        // the current orientation needs.
        _verticalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>(VerticalSeparatorTexturePath),
            CustomMinimumSize = new Vector2(VerticalSeparatorWidthPx, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };

        _horizontalSeparator = new TextureRect
        {
            Texture = GD.Load<Texture2D>(HorizontalSeparatorTexturePath),
            CustomMinimumSize = new Vector2(0, HorizontalSeparatorHeightPx),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
        };

        _detailColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
        };
        _detailColumn.AddThemeConstantOverride("separation", 8);

        _detailTitle = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _detailTitle.AddThemeFontSizeOverride("font_size", DetailTitleFontSize);
        _detailColumn.AddChild(_detailTitle);
        _detailStatus = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _detailStatus.AddThemeFontSizeOverride("font_size", DetailBodyFontSize);
        _detailColumn.AddChild(_detailStatus);

        // Inner column: the body scrolls inside _detailScroll, and the goal footer sits below the
        // scroll area, so goal text stays in view while the body is panned.
        var detailColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true,
        };
        detailColumn.AddThemeConstantOverride("separation", 0);
        _detailColumn.AddChild(detailColumn);

        // Drag-pan scroll with scrollbar so long quest goal text is reachable.
        _detailScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true,
            ShowScrollbar = true,
        };
        // When the scroll area changes size, the body's wrap width and height must be recomputed.
        _detailScroll.Resized += OnDetailScrollResized;
        detailColumn.AddChild(_detailScroll);

        // The body gets its width and height from FinalizeDetailTextLayout through
        // CustomMinimumSize, not from FitContent, so the parent scroll can pan it.
        _detailBody = new RichTextLabel
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            BbcodeEnabled = true,
            ScrollActive = false,
            FitContent = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Stop,
        };
        _detailBody.AddThemeFontSizeOverride("normal_font_size", DetailBodyFontSize);
        _detailBody.MetaClicked += OnDetailLinkClicked;
        _detailScroll.AddChild(_detailBody);

        _detailGoalFooter = new QuestDetailGoalFooter(DetailBodyFontSize) { Visible = false };
        detailColumn.AddChild(_detailGoalFooter);

        var buttons = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        buttons.AddThemeConstantOverride("separation", 10);
        _detailColumn.AddChild(buttons);
        _acceptButton = CreateActionButton(StandardButtonVariant.Green);
        buttons.AddChild(_acceptButton);
        _cancelButton = CreateActionButton(StandardButtonVariant.Orange);
        buttons.AddChild(_cancelButton);
        _trackButton = CreateActionButton(StandardButtonVariant.Gray);
        buttons.AddChild(_trackButton);

        // The filter label depends on the store's flag; the other labels are fixed, and the track
        // label is set per quest in RefreshDetail.
        RefreshFilterButton();
        _pathButton.Text = GameLocale.Tr("QUEST_BTN_PATH");
        _acceptButton.Text = GameLocale.Tr("QUEST_BTN_CLOSE");
        _cancelButton.Text = GameLocale.Tr("QUEST_BTN_CANCEL");

        ApplyOrientationLayout();
        ApplyQuestTextMetrics();
    }

    private void ApplyOrientationLayout()
    {
        var portrait = PortraitUi.IsPortraitLayout(this);
        // Skips rebuilding when the orientation is unchanged and a tree exists; with an empty
        // layout root it builds even if the flag already matches.
        if (portrait == _portraitLayoutApplied && _layoutRoot.GetChildCount() > 0)
            return;
        _portraitLayoutApplied = portrait;
        // Clears before building, because each column and separator can have only one parent.
        ClearLayoutRootChildren();
        if (portrait)
            BuildPortraitTree();
        else
            BuildLandscapeTree();
    }

    private void ClearLayoutRootChildren()
    {
        // The persistent columns and separators are detached first, so that freeing the wrapper
        // containers below does not free them as children.
        foreach (Control part in new Control[] { _listColumn, _detailColumn, _verticalSeparator, _horizontalSeparator })
            part.GetParent()?.RemoveChild(part);
        foreach (Node child in _layoutRoot.GetChildren())
        {
            // Skips null entries in the child list.
            if (child == null)
                continue;
            _layoutRoot.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void BuildLandscapeTree()
    {
        // Landscape: a fixed-minimum list on the left, the vertical separator, then the detail
        // column filling the remaining width.
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        row.SetAnchorsPreset(LayoutPreset.FullRect);
        row.AddThemeConstantOverride("separation", 0);
        _layoutRoot.AddChild(row);

        _listColumn.CustomMinimumSize = new Vector2(LeftColumnMinWidth, 0);
        _listColumn.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _listColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _listColumn.SizeFlagsStretchRatio = 1f;
        row.AddChild(_listColumn);

        _verticalSeparator.Visible = true;
        _horizontalSeparator.Visible = false;
        row.AddChild(_verticalSeparator);

        _detailColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detailColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _detailColumn.SizeFlagsStretchRatio = 1f;
        row.AddChild(_detailColumn);
    }

    private void BuildPortraitTree()
    {
        // Portrait: detail on top and list below, split in a 3:2 stretch ratio of the leftover
        // height, with the horizontal separator between them.
        var column = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        column.SetAnchorsPreset(LayoutPreset.FullRect);
        column.AddThemeConstantOverride("separation", 8);
        _layoutRoot.AddChild(column);

        _detailColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _detailColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _detailColumn.SizeFlagsStretchRatio = 3f;
        column.AddChild(_detailColumn);

        _verticalSeparator.Visible = false;
        _horizontalSeparator.Visible = true;
        column.AddChild(_horizontalSeparator);

        _listColumn.CustomMinimumSize = Vector2.Zero;
        _listColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _listColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _listColumn.SizeFlagsStretchRatio = 2f;
        column.AddChild(_listColumn);
    }

    private void ApplyQuestTextMetrics()
    {
        // Title, body, goal footer and all five buttons use the same scale factor, so they grow
        // together in portrait.
        var scale = TextScaleFor(this);
        _detailTitle.AddThemeFontSizeOverride("font_size", ScaleFont(DetailTitleFontSize, scale));
        _detailStatus.AddThemeFontSizeOverride("font_size", ScaleFont(DetailBodyFontSize, scale));
        _detailBody.AddThemeFontSizeOverride("normal_font_size", ScaleFont(DetailBodyFontSize, scale));
        _detailGoalFooter.SetBodyFontSize(ScaleFont(DetailBodyFontSize, scale));
        var fs = ScaleFont(ButtonFontSize, scale);
        var h = 44f * scale;
        ApplyQuestButton(_filterButton, fs, h);
        ApplyQuestButton(_pathButton, fs, h);
        ApplyQuestButton(_acceptButton, fs, h);
        ApplyQuestButton(_cancelButton, fs, h);
        ApplyQuestButton(_trackButton, fs, h);
    }

    /// <summary>
    /// Rounds to the nearest integer and never returns less than 1: 18 * 1.6 = 28.8 gives 29, and a
    /// scale near zero still gives 1.
    /// </summary>
    private static int ScaleFont(int size, float scale) => Mathf.Max(1, Mathf.RoundToInt(size * scale));

    private static void ApplyQuestButton(StandardButton button, int fontSize, float height)
    {
        // Skips buttons that are already freed.
        if (!GodotObject.IsInstanceValid(button))
            return;
        button.FontSize = fontSize;
        button.ButtonHeight = height;
    }

    private static StandardButton CreateActionButton(StandardButtonVariant variant = StandardButtonVariant.Gray) => new()
    {
        Variant = variant,
        ButtonHeight = 44,
        FontSize = ButtonFontSize,
    };

    private void OnQuestsChanged() => QueueRefresh();

    /// <summary>
    /// Only updates the highlight on the existing rows and redraws the detail; the list is not
    /// rebuilt.
    /// </summary>
    private void OnQuestSelectionChanged()
    {
        var id = _world.Quests.SelectedQuestId;
        foreach (var row in _questRows)
            row.SetSelected(id is { } q && row.QuestId == q);
        RefreshDetail();
    }

    private void OnQuestOffered(PlayerQuest quest)
    {
        // Auto-select newly offered quest.
        _world.Quests.Select(quest.Id);
        QueueRefresh();
    }

    private void OnQuestRowSelected(uint questId) => ActivateQuestSelection(questId);

    /// <summary>
    /// Quest ids not found in the store are ignored.
    /// </summary>
    private void ActivateQuestSelection(uint questId)
    {
        var quest = _world.Quests.Get(questId);
        if (quest == null)
            return;
        // Select is called only when the selection changes; if this id is already selected, the
        // detail is redrawn below.
        var stateChanged = _world.Quests.SelectedQuestId != questId;
        if (stateChanged)
            _world.Quests.Select(questId);

        // A quest that is not fully loaded shows only what is present until its full info arrives;
        // the method returns here without redrawing the detail.
        if (!quest.FullLoaded)
        {
            // Request the full quest info from the server.
            _client.RequestQuestInfo(questId);
            return;
        }
        if (!stateChanged)
            RefreshDetail();
    }

    private void OnDetailScrollResized() => FinalizeDetailTextLayout();

    private void OnFilterPressed()
    {
        // Flips the hide-completed flag, clears the locally held quests, and sends the new filter
        // to the server, which is the order the store and client calls here need.
        _world.Quests.HideCompletedFilter = !_world.Quests.HideCompletedFilter;
        _world.Quests.ClearForFilter();
        _client.SetQuestFilter(_world.Quests.HideCompletedFilter);
        RefreshFilterButton();
        QueueRefresh();
    }

    private void QueueRefresh()
    {
        // Further calls while a flush is pending are dropped; the one deferred call covers all of
        // them.
        if (_refreshQueued)
            return;
        _refreshQueued = true;
        Callable.From(FlushQueuedRefresh).CallDeferred();
    }

    private void FlushQueuedRefresh()
    {
        // The flag is cleared first, so events raised during this rebuild can queue another
        // refresh.
        _refreshQueued = false;
        // A hidden panel drops the refresh; the visibility notification queues a new one when the
        // panel is shown.
        if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree())
            return;
        RefreshList();
        RefreshDetail();
    }

    private void OnPathPressed()
    {
        // Routes to the tracked quest, not the selected one.
        var quest = _world.Quests.TrackedQuest;
        if (quest == null || quest.TrackId == 0)
            return;

        // Server sends negative TrackId for region-map navigate.
        var regionMapId = quest.TrackId < 0 ? -quest.TrackId : 0;
        if (regionMapId <= 0)
            return;

        GameSession.Instance.TryShowMapRouteTo(regionMapId, true);
    }

    private void OnCancelPressed()
    {
        var quest = _world.Quests.Selected;
        // Only running quests can be cancelled.
        if (quest == null || !quest.Running)
            return;
        _client.CancelQuest(quest.Id);
    }

    private void OnTrackPressed()
    {
        var quest = _world.Quests.Selected;
        if (quest == null || !quest.Running)
            return;
        // At most one quest should be tracked: when a different quest is tracked, a toggle is
        // first sent for it to release it, then the selected quest is toggled.
        if (!quest.Tracking)
        {
            var tracked = _world.Quests.TrackedQuest;
            if (tracked != null && tracked.Id != quest.Id)
                _client.ToggleQuestTrack(tracked.Id);
        }

        _client.ToggleQuestTrack(quest.Id);
    }

    private void OnAcceptPressed()
    {
    }

    private void OnDetailLinkClicked(Variant meta) => QuestTextMarkup.OpenLink(meta.AsString());

    private void RefreshFilterButton()
    {
        // Returns early when the button or world has not been set up yet.
        if (_filterButton == null || !GodotObject.IsInstanceValid(_filterButton) || _world == null)
            return;
        // The label names the action a press will take, so with hiding turned on it shows the key
        // for turning it off.
        _filterButton.Text = GameLocale.Tr(_world.Quests.HideCompletedFilter ? "QUEST_FILTER_HIDE_OFF" : "QUEST_FILTER_HIDE_ON");
    }

    private void RefreshList()
    {
        var selectedId = _world.Quests.SelectedQuestId;
        // Every row is recreated from the sorted snapshot; the old rows are queued for freeing and
        // the row list is cleared to match.
        _world.Quests.CopySorted(_questBuffer);
        foreach (Node child in _questContent.GetChildren())
            child.QueueFree();
        _questRows.Clear();
        for (var i = 0; i < _questBuffer.Count; i++)
        {
            var quest = _questBuffer[i];
            var row = new QuestListRow();
            row.QuestSelected += OnQuestRowSelected;
            // The row highlight is set from the selection that was current before the rebuild.
            var selected = selectedId is { } q && q == quest.Id;
            row.Configure(quest, selected, _statusRunningIcon, _statusDoneIcon, _statusFailedIcon, _trackIcon);
            _questContent.AddChild(row);
            _questRows.Add(row);
        }

        // After a rebuild, a selection is chosen that is guaranteed to be in the visible list.
        EnsureListSelection();
    }

    private void EnsureListSelection()
    {
        // An empty list leaves the selection untouched, and RefreshDetail shows the empty state.
        if (_questBuffer.Count == 0)
            return;

        uint targetId;
        // Priority: on a fresh open, the first sorted quest is picked; otherwise the current
        // selection is kept if it still exists and is listed; otherwise the first quest is picked.
        if (_selectFirstQuestOnOpen)
        {
            _selectFirstQuestOnOpen = false;
            targetId = _questBuffer[0].Id;
        }
        else if (_world.Quests.SelectedQuestId is { } selectedId
            && _world.Quests.Get(selectedId) != null
            && IsQuestInBuffer(selectedId))
            targetId = selectedId;
        else
            targetId = _questBuffer[0].Id;

        ActivateQuestSelection(targetId);
    }

    private bool IsQuestInBuffer(uint questId)
    {
        for (var i = 0; i < _questBuffer.Count; i++)
        {
            if (_questBuffer[i].Id == questId)
                return true;
        }

        return false;
    }

    private void RefreshDetail()
    {
        // With nothing selected, all detail text is cleared, the footer and action buttons are
        // hidden, and the path button is enabled only while some quest is tracked.
        var quest = _world.Quests.Selected;
        if (quest == null)
        {
            _detailTitle.Text = GameLocale.Tr("QUEST_DETAIL_EMPTY");
            _detailStatus.Text = "";
            _detailBody.Text = "";
            _detailGoalFooter.GoalBody.Text = "";
            _detailGoalFooter.ResetLayout();
            _detailBody.CustomMinimumSize = Vector2.Zero;
            _detailGoalFooter.Visible = false;
            SetDetailButtonsVisible(false, false, false);
            _pathButton.Disabled = _world.Quests.TrackedQuest == null;
            return;
        }

        _detailTitle.Text = quest.Name;
        _detailStatus.Text = FormatStatus(quest);
        // The wrap width is set before the text is assigned, so the label wraps to the current
        // scroll width.
        ApplyDetailTextWidth();
        _detailBody.Text = QuestDetailFormatter.BuildMainText(quest, _world.Player);
        var goalText = QuestDetailFormatter.BuildGoalAndRewardText(quest);
        var hasGoal = !string.IsNullOrWhiteSpace(goalText);
        _detailGoalFooter.GoalBody.Text = goalText;
        _detailGoalFooter.Visible = hasGoal;
        // The view returns to the top whenever a quest's detail is redrawn.
        _detailScroll.ScrollVertical = 0;
        // Deferred so the label has processed its new text before its content height is read.
        Callable.From(FinalizeDetailTextLayout).CallDeferred();
        var running = quest.Running;
        // Accept shows only for quests that are not running and whose Status is not 2; cancel and
        // track show only for running quests.
        _acceptButton.Visible = !running && quest.Status != 2;
        _acceptButton.Disabled = true;
        _cancelButton.Visible = running;
        _cancelButton.Disabled = !running;
        _trackButton.Visible = running;
        _trackButton.Disabled = !running;
        _trackButton.Text = GameLocale.Tr(quest.Tracking ? "QUEST_BTN_UNTRACK" : "QUEST_BTN_TRACK");
        // Path stays disabled unless the tracked quest has a nonzero TrackId.
        _pathButton.Disabled = (_world.Quests.TrackedQuest?.TrackId ?? 0) == 0;
    }

    private void ApplyDetailTextWidth()
    {
        var w = _detailScroll.Size.X;
        // A width of 1px or less means the scroll area has not been laid out yet, so the last
        // widths are kept.
        if (w <= 1f)
            return;
        // The body takes the scroll width minus one padding, and the footer minus two: a 300px
        // scroll gives a body of 292 and a footer of 284.
        var textW = Mathf.Max(1f, w - ContentPaddingPx);
        _detailBody.CustomMinimumSize = new Vector2(textW, 0);
        var footerW = Mathf.Max(1f, w - ContentPaddingPx * 2f);
        _detailGoalFooter.ApplyTextWidth(footerW);
    }

    /// <summary>
    /// Full-height allocation so the quest ScrollContainer can pan.
    /// </summary>
    private void FinalizeDetailTextLayout()
    {
        if (!GodotObject.IsInstanceValid(this))
            return;
        ApplyDetailTextWidth();

        // Height is set only after a width exists, because the content height depends on the wrap
        // width.
        var min = _detailBody.CustomMinimumSize;
        if (min.X > 0f)
        {
            // Pinning the minimum height to the full content height makes the body taller than the
            // scroll viewport when the text is long, which gives the scroll something to pan.
            var bodyH = _detailBody.GetContentHeight();
            _detailBody.CustomMinimumSize = new Vector2(min.X, bodyH);
        }

        if (_detailGoalFooter.Visible)
            _detailGoalFooter.FinalizeTextHeight();
    }

    private void SetDetailButtonsVisible(bool accept, bool cancel, bool track)
    {
        _acceptButton.Visible = accept;
        _cancelButton.Visible = cancel;
        _trackButton.Visible = track;
    }

    /// <summary>
    /// Statuses 1 and 3 both read as running, 2 as done and 4 as failed; any other value shows an
    /// empty status line.
    /// </summary>
    private static string FormatStatus(PlayerQuest quest) => quest.Status switch
    {
        1 or 3 => GameLocale.Tr("QUEST_STATUS_RUNNING"),
        2 => GameLocale.Tr("QUEST_STATUS_DONE"),
        4 => GameLocale.Tr("QUEST_STATUS_FAILED"),
        _ => "",
    };
}
