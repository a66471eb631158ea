/*
 * Shows a guild progression screen that reads guild data from the session's guild tree state and
 * turns it into a branch selector, a branch tree, a lesson list, study notes, info lines and
 * action buttons that send upgrade, downgrade, gain and reset requests. The guild tree, player and
 * pet change events all lead to one deferred RefreshAll, which rebinds levels, rebuilds the info
 * lines, settles the selected branch root and then redraws each section in a fixed order. Clicks
 * on branch buttons, tree nodes or the recommendation text update the guild selection and redraw
 * only the affected sections. The same set of controls is moved between a landscape row layout and
 * a two-row portrait layout whenever the orientation changes. Pet mode reuses the lessons column
 * as a four-column table and hides the tree, branch bar and info column.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.UI;

public partial class GuildTreePanel : Control, IUiResizeAware
{
    private const int LessonFontSize = 14;
    private const int InfoFontSize = 15;
    private const int StudyInfoFontSize = 14;
    private const int GuildNameFontSize = 18;
    private const int RecommendFontSize = 14;

    private static readonly Color LearnedColor = new(0.9f, 0.9f, 0.88f);
    private static readonly Color AvailableColor = new(0.45f, 0.95f, 0.45f);
    private static readonly Color LockedColor = new(0.95f, 0.45f, 0.45f);
    private static readonly Color NotEnoughGoldColor = new(0.95f, 0.92f, 0.45f);
    private static readonly Color GuildNameColor = new(0.95f, 0.9f, 0.75f);
    private static readonly Color InfoTextColor = new(0.88f, 0.86f, 0.82f);
    private static readonly Color RecommendColor = new(0.75f, 0.88f, 0.95f);
    private static readonly Color UpgradeGoldColor = new(0.95f, 0.88f, 0.55f);
    /// <summary>
    /// The gold icon is drawn square at this size, and the cost row reserves UpgradeCostRowHeight
    /// so the upgrade button keeps its position even when the label is empty and the icon hidden.
    /// </summary>
    private const float UpgradeGoldIconSize = 18f;
    private const float UpgradeCostRowHeight = 18f;
    private const int UpgradeGoldIconGap = 4;
    /// <summary>
    /// Matches a run of digits plus any following groups joined by single spaces, so a spaced
    /// thousands value such as "12 500" is bolded as one number instead of as "12" and "500".
    /// </summary>
    private static readonly Regex InfoNumberPattern = new(@"\d+(?: \d+)*", RegexOptions.Compiled);

    private WorldState _world = null!;
    private GuildTreeState _guildTree = null!;

    /// <summary>
    /// Holds the top-bar branch buttons by the root guild id they select; the orders button is
    /// stored under uint.MaxValue. The map is cleared and refilled on every RebuildBranchRow.
    /// </summary>
    private readonly Dictionary<uint, GuildIconButton> _branchButtons = new();

    private Godot.VBoxContainer _root = null!;
    private Godot.HBoxContainer _mainRow = null!;
    private Godot.VBoxContainer _centerColumn = null!;
    private Godot.HBoxContainer _topBar = null!;
    private Godot.HBoxContainer _branchRow = null!;
    private Godot.HBoxContainer _treeLessonsRow = null!;
    private Godot.Control _treeColumn = null!;
    private Godot.VBoxContainer _lessonsColumn = null!;
    private Godot.Label _guildNameLabel = null!;
    private DragPanScroll _lessonScroll = null!;
    private Godot.VBoxContainer _infoColumn = null!;
    private DragPanScroll _guildStudyScroll = null!;
    private Godot.VBoxContainer _guildStudyList = null!;
    private Godot.VBoxContainer _infoFooter = null!;
    private GuildBranchTreeView _branchTree = null!;
    private Godot.VBoxContainer _lessonList = null!;
    private Godot.VBoxContainer _upgradeColumn = null!;
    private Godot.HBoxContainer _upgradeCostRow = null!;
    private Godot.TextureRect _upgradeGoldIcon = null!;
    private Label _upgradeGoldLabel = null!;
    private StandardButton _upgradeButton = null!;
    private StandardButton _downgradeButton = null!;
    private StandardButton _gain50Button = null!;
    private StandardButton _gainAllButton = null!;
    private Godot.HBoxContainer _petBatchRow = null!;
    private Godot.MarginContainer _recommendBlock = null!;
    private Godot.Label _recommendLabel = null!;
    private Godot.VBoxContainer _infoList = null!;
    private Godot.VBoxContainer _resetFooter = null!;
    private Godot.Label _resetCostLabel = null!;
    private StandardButton _resetButton = null!;
    private Godot.HBoxContainer _portraitMidRow = null!;
    private Godot.HBoxContainer _portraitBottomRow = null!;

    /// <summary>
    /// Holds the orientation that was last applied, so ApplyOrientationLayout reparents nodes only
    /// when the orientation flips or the actual parents no longer match it.
    /// </summary>
    private bool _portraitLayoutApplied;

    /// <summary>Root parent branch for the filtered tree (0 = empty, <see cref="uint.MaxValue"/> = orders / clones).</summary>
    private uint _selectedBranchRootId;

    /// <summary>
    /// Set while a FlushQueuedRefresh is pending, so a burst of change events produces only one
    /// RefreshAll.
    /// </summary>
    private bool _refreshQueued;

    /// <summary>
    /// Grabs the shared world and guild tree state before BuildUi, because building and laying out
    /// the controls already reads ShowType and the visible guild ids. Subscribes to the change
    /// events and defers the first RefreshAll until after _Ready has returned.
    /// </summary>
    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        _guildTree = _world.GuildTree;
        SetAnchorsPreset(LayoutPreset.FullRect);
        BuildUi();
        _guildTree.Changed += OnGuildTreeChanged;
        _world.PlayerChanged += OnPlayerChanged;
        _world.Pets.Changed += OnPetsChanged;
        Callable.From(RefreshAll).CallDeferred();
    }

    /// <summary>
    /// OnUiResize skips work while the panel is hidden, so becoming visible reapplies the
    /// orientation and queues a full refresh to catch any size change that was missed in the
    /// meantime.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized)
            OnUiResize();

        if (what == NotificationVisibilityChanged && IsVisibleInTree())
        {
            ApplyOrientationLayout();
            QueueRefreshAll();
        }
    }

    /// <summary>
    /// Changes the layout only while the panel is visible. In portrait the tree slot width depends
    /// on the new size, so the branch tree is rebuilt in a deferred call after the resize has been
    /// processed.
    /// </summary>
    public void OnUiResize()
    {
        if (!IsVisibleInTree())
            return;
        ApplyOrientationLayout();
        ApplyLayoutSizes();
        if (PortraitUi.IsPortraitLayout(this))
            Callable.From(RebuildBranchTree).CallDeferred();
    }

    /// <summary>
    /// Unsubscribes from the shared state events so the long-lived world objects stop calling into
    /// a panel that has left the tree. The null checks cover a panel that leaves the tree before
    /// _Ready has assigned the fields.
    /// </summary>
    public override void _ExitTree()
    {
        if (_guildTree != null)
            _guildTree.Changed -= OnGuildTreeChanged;
        if (_world != null)
        {
            _world.PlayerChanged -= OnPlayerChanged;
            _world.Pets.Changed -= OnPetsChanged;
        }
    }

    private void OnGuildTreeChanged()
    {
        QueueRefreshAll();
    }

    /// <summary>
    /// Merges repeated change notifications. The first call sets the flag and defers one flush,
    /// later calls are ignored until that flush runs, and nothing is queued while the panel is
    /// outside the scene tree.
    /// </summary>
    private void QueueRefreshAll()
    {
        if (_refreshQueued || !IsInsideTree())
            return;

        _refreshQueued = true;
        Callable.From(FlushQueuedRefresh).CallDeferred();
    }

    /// <summary>
    /// Clears the flag before anything else, so a change that arrives during RefreshAll can queue a
    /// new refresh. It then checks again that the node is still valid and inside the tree, because
    /// it may have been freed or removed after the call was deferred.
    /// </summary>
    private void FlushQueuedRefresh()
    {
        _refreshQueued = false;
        if (!Godot.GodotObject.IsInstanceValid(this) || !IsInsideTree())
            return;

        RefreshAll();
    }

    /// <summary>
    /// A player change affects only the levels and the derived info lines, so it refreshes the info
    /// list and leaves the lessons and tree alone.
    /// </summary>
    private void OnPlayerChanged()
    {
        BindLevels();
        _guildTree.BuildInfoLines();
        RefreshInfo();
    }

    /// <summary>
    /// Pet data matters only on the pet screen; every other show type ignores pet changes.
    /// </summary>
    private void OnPetsChanged()
    {
        if (_guildTree.ShowType != GuildType.Pet)
            return;

        QueueRefreshAll();
    }

    /// <summary>
    /// Pushes the current pet lesson start and combat level and the player and religion levels into
    /// the guild tree state, which needs them before BuildInfoLines or any lesson rows are built.
    /// </summary>
    private void BindLevels()
    {
        _guildTree.SetPetGuildProgress(_world.Pets.GuildLessonStart, _world.Pets.ActiveCombatLevel);
        _guildTree.BindPlayerLevels(_world.Player.Level, _world.Player.ReligionLevel);
    }

    /// <summary>
    /// Creates every control once. The landscape hierarchy is root → main row → centre column (top
    /// bar, tree plus lessons row) and info column (study scroll, info footer). The portrait rows
    /// are created hidden and filled later by ApplyOrientationLayout, which moves the same nodes
    /// between the two parent sets.
    /// </summary>
    private void BuildUi()
    {
        _root = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _root.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_root);

        _mainRow = new Godot.HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // The horizontal gap between the centre column and the info column in landscape.
        _mainRow.AddThemeConstantOverride("separation", 12);
        _root.AddChild(_mainRow);

        _centerColumn = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _centerColumn.AddThemeConstantOverride("separation", 8);
        _mainRow.AddChild(_centerColumn);

        _topBar = new Godot.HBoxContainer();
        _topBar.AddThemeConstantOverride("separation", 0);
        _centerColumn.AddChild(_topBar);

        _branchRow = new Godot.HBoxContainer();
        _branchRow.AddThemeConstantOverride("separation", 8);
        _topBar.AddChild(_branchRow);

        _treeLessonsRow = new Godot.HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _treeLessonsRow.AddThemeConstantOverride("separation", 12);
        _centerColumn.AddChild(_treeLessonsRow);

        // ClipContents keeps a branch tree wider than its slot from drawing over the lessons
        // column next to it.
        _treeColumn = new Godot.Control
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true
        };
        _treeLessonsRow.AddChild(_treeColumn);

        // Tree node clicks come back through OnBranchGuildSelected, which gives the tree the same
        // selection path as the branch buttons.
        _branchTree = new GuildBranchTreeView();
        _branchTree.Bind(OnBranchGuildSelected);
        _treeColumn.AddChild(_branchTree);
        _branchTree.SetAnchorsPreset(LayoutPreset.FullRect);

        _lessonsColumn = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _lessonsColumn.AddThemeConstantOverride("separation", 8);
        _treeLessonsRow.AddChild(_lessonsColumn);

        _guildNameLabel = new Godot.Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _guildNameLabel.AddThemeFontSizeOverride("font_size", GuildNameFontSize);
        _guildNameLabel.AddThemeColorOverride("font_color", GuildNameColor);
        _lessonsColumn.AddChild(_guildNameLabel);

        _lessonScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true
        };
        _lessonsColumn.AddChild(_lessonScroll);

        _lessonList = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _lessonList.AddThemeConstantOverride("separation", 2);
        _lessonScroll.AddChild(_lessonList);

        // The upgrade column stacks the gold cost row above the upgrade button. The downgrade
        // button sits beside that column and is bottom-aligned, so both buttons share a baseline
        // while the cost row stands only above the upgrade button.
        var upgradeRow = new Godot.HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        upgradeRow.AddThemeConstantOverride("separation", 8);

        _upgradeColumn = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkEnd
        };
        _upgradeColumn.AddThemeConstantOverride("separation", 4);
        upgradeRow.AddChild(_upgradeColumn);

        _upgradeCostRow = new Godot.HBoxContainer
        {
            CustomMinimumSize = new Vector2(0, UpgradeCostRowHeight),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        _upgradeCostRow.AddThemeConstantOverride("separation", UpgradeGoldIconGap);
        _upgradeColumn.AddChild(_upgradeCostRow);

        _upgradeGoldIcon = new Godot.TextureRect
        {
            CustomMinimumSize = new Vector2(UpgradeGoldIconSize, UpgradeGoldIconSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = BundledCurrencyIcons.GetGold(),
            Visible = false
        };
        _upgradeCostRow.AddChild(_upgradeGoldIcon);

        _upgradeGoldLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _upgradeGoldLabel.AddThemeFontSizeOverride("font_size", InfoFontSize);
        _upgradeGoldLabel.AddThemeColorOverride("font_color", UpgradeGoldColor);
        _upgradeCostRow.AddChild(_upgradeGoldLabel);

        _upgradeButton = CreateActionButton("GUILD_UPGRADE", OnUpgradePressed);
        _upgradeColumn.AddChild(_upgradeButton);

        _downgradeButton = CreateActionButton("GUILD_DOWNGRADE", OnDowngradePressed);
        _downgradeButton.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        upgradeRow.AddChild(_downgradeButton);

        // Each button is already sized for its widest translation, so taking the larger of the two
        // gives both buttons one width. Both then stay the same width in every language.
        var buttonWidth = Godot.Mathf.Max(_upgradeButton.FixedWidth, _downgradeButton.FixedWidth);
        _upgradeButton.FixedWidth = buttonWidth;
        _downgradeButton.FixedWidth = buttonWidth;
        _lessonsColumn.AddChild(upgradeRow);

        _petBatchRow = new Godot.HBoxContainer
        {
            Visible = false,
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        _petBatchRow.AddThemeConstantOverride("separation", 8);
        // Both batch buttons call the same pet gain path and differ only in the count passed: 50
        // for one and 500 for the other.
        _gain50Button = CreateActionButton("GUILD_GAIN_50", () => OnPetGainPressed(50));
        _gainAllButton = CreateActionButton("GUILD_GAIN_ALL", () => OnPetGainPressed(500));
        _petBatchRow.AddChild(_gain50Button);
        _petBatchRow.AddChild(_gainAllButton);
        _lessonsColumn.AddChild(_petBatchRow);

        // The 280 px minimum width of the info column applies in landscape; ApplyLayoutSizes sets
        // it again there and clears it in portrait.
        _infoColumn = new Godot.VBoxContainer
        {
            CustomMinimumSize = new Vector2(280, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _infoColumn.AddThemeConstantOverride("separation", 10);
        _mainRow.AddChild(_infoColumn);

        _guildStudyScroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true
        };
        _infoColumn.AddChild(_guildStudyScroll);

        _guildStudyList = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _guildStudyList.AddThemeConstantOverride("separation", 8);
        _guildStudyScroll.AddChild(_guildStudyList);

        _infoFooter = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkEnd
        };
        _infoFooter.AddThemeConstantOverride("separation", 10);
        _infoColumn.AddChild(_infoFooter);

        _infoList = new Godot.VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _infoList.AddThemeConstantOverride("separation", 4);
        _infoFooter.AddChild(_infoList);

        _recommendBlock = new Godot.MarginContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _recommendBlock.AddThemeConstantOverride("margin_top", 4);
        _recommendBlock.AddThemeConstantOverride("margin_bottom", 4);
        _infoFooter.AddChild(_recommendBlock);

        _recommendLabel = new Godot.Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = Control.MouseFilterEnum.Stop,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _recommendLabel.AddThemeFontSizeOverride("font_size", RecommendFontSize);
        _recommendLabel.AddThemeColorOverride("font_color", RecommendColor);
        // The recommendation label stops mouse events, which lets a left click on it jump to the
        // recommended guild through OnRecommendGuiInput.
        _recommendLabel.GuiInput += OnRecommendGuiInput;
        _recommendBlock.AddChild(_recommendLabel);

        _resetFooter = new Godot.VBoxContainer
        {
            Visible = false,
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        _resetFooter.AddThemeConstantOverride("separation", 6);
        _infoFooter.AddChild(_resetFooter);

        _resetCostLabel = new Godot.Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _resetCostLabel.AddThemeFontSizeOverride("font_size", InfoFontSize);
        _resetCostLabel.AddThemeColorOverride("font_color", InfoTextColor);
        _resetFooter.AddChild(_resetCostLabel);

        _resetButton = CreateActionButton("GUILD_RESET", OnResetPressed);
        _resetFooter.AddChild(_resetButton);

        // The portrait rows are empty, hidden siblings of the main row until portrait mode moves
        // the tree and info footer into the middle row and the lessons and study scroll into the
        // bottom row. A stretch ratio of 1 gives each row an equal share of the height.
        _portraitMidRow = new Godot.HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f,
            Visible = false
        };
        _portraitMidRow.AddThemeConstantOverride("separation", 12);
        _root.AddChild(_portraitMidRow);

        _portraitBottomRow = new Godot.HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SizeFlagsStretchRatio = 1f,
            Visible = false
        };
        _portraitBottomRow.AddThemeConstantOverride("separation", 12);
        _root.AddChild(_portraitBottomRow);

        // The first call usually returns early, because the panel is not yet inside the tree while
        // _Ready is still building it. The deferred RefreshAll applies the real layout.
        ApplyOrientationLayout();
    }

    /// <summary>
    /// Reapplies a layout when the orientation flag changes, and also when the flag matches but the
    /// actual parent and visibility checks do not. This repairs the hierarchy if something else has
    /// moved or shown the nodes.
    /// </summary>
    private void ApplyOrientationLayout()
    {
        if (!IsInsideTree() || _root == null || _topBar == null)
            return;

        var portrait = PortraitUi.IsPortraitLayout(this);
        var layoutMatches = portrait ? IsPortraitGuildTree() : IsLandscapeGuildTree();
        if (portrait == _portraitLayoutApplied && layoutMatches)
            return;

        _portraitLayoutApplied = portrait;
        if (portrait)
            ApplyPortraitGuildTree();
        else
            ApplyLandscapeGuildTree();
    }

    /// <summary>
    /// True only when every moved node sits under its portrait parent, the middle row is visible
    /// and the landscape main row is hidden.
    /// </summary>
    private bool IsPortraitGuildTree() =>
        _topBar.GetParent() == _root
        && _treeColumn.GetParent() == _portraitMidRow
        && _infoFooter.GetParent() == _portraitMidRow
        && _lessonsColumn.GetParent() == _portraitBottomRow
        && _guildStudyScroll.GetParent() == _portraitBottomRow
        && _portraitMidRow.Visible
        && !_mainRow.Visible;

    private bool IsLandscapeGuildTree() =>
        _topBar.GetParent() == _centerColumn
        && _treeColumn.GetParent() == _treeLessonsRow
        && _lessonsColumn.GetParent() == _treeLessonsRow
        && _guildStudyScroll.GetParent() == _infoColumn
        && _infoFooter.GetParent() == _infoColumn
        && _mainRow.Visible;

    /// <summary>
    /// Hides the main row before moving its children out, so the emptied landscape containers are
    /// not shown. The top bar goes directly under the root. The tree and info footer share the
    /// middle row, and the lessons and study notes share the bottom row. The MoveChild calls then
    /// fix the order from top to bottom and from left to right, whatever order the reparenting left
    /// behind.
    /// </summary>
    private void ApplyPortraitGuildTree()
    {
        _mainRow.Visible = false;
        _portraitMidRow.Visible = true;
        _portraitBottomRow.Visible = true;

        PortraitUi.EnsureParent(_portraitMidRow, _root);
        PortraitUi.EnsureParent(_portraitBottomRow, _root);
        PortraitUi.EnsureParent(_topBar, _root);
        PortraitUi.EnsureParent(_treeColumn, _portraitMidRow);
        PortraitUi.EnsureParent(_infoFooter, _portraitMidRow);
        PortraitUi.EnsureParent(_lessonsColumn, _portraitBottomRow);
        PortraitUi.EnsureParent(_guildStudyScroll, _portraitBottomRow);

        // A tree stretch ratio of 0 is set here, but ApplyLayoutSizes later sets it to 4.6 next to
        // the footer's 0.5 when the panel is in portrait mode.
        _treeColumn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _treeColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _treeColumn.SizeFlagsStretchRatio = 0f;
        _treeColumn.ClipContents = true;
        _infoFooter.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _infoFooter.SizeFlagsVertical = SizeFlags.ExpandFill;
        _infoFooter.SizeFlagsStretchRatio = 0.5f;
        _infoFooter.ClipContents = true;
        _lessonsColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _lessonsColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _lessonsColumn.SizeFlagsStretchRatio = 1f;
        _guildStudyScroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _guildStudyScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _guildStudyScroll.SizeFlagsStretchRatio = 1f;
        _topBar.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _topBar.SizeFlagsVertical = SizeFlags.ShrinkBegin;

        _portraitMidRow.Alignment = BoxContainer.AlignmentMode.Center;
        _portraitMidRow.MoveChild(_treeColumn, 0);
        _portraitMidRow.MoveChild(_infoFooter, 1);
        _portraitBottomRow.MoveChild(_lessonsColumn, 0);
        _portraitBottomRow.MoveChild(_guildStudyScroll, 1);

        _root.MoveChild(_topBar, 0);
        _root.MoveChild(_portraitMidRow, 1);
        _root.MoveChild(_portraitBottomRow, 2);
    }

    /// <summary>
    /// Restores the landscape hierarchy. It re-parents the intermediate containers too, and
    /// MoveChild fixes each index so the tree comes before the lessons and the study scroll comes
    /// before the info footer. It also resets the portrait-only footer settings (expand fill,
    /// clipping and the 92 px minimum width) to landscape defaults.
    /// </summary>
    private void ApplyLandscapeGuildTree()
    {
        _portraitMidRow.Visible = false;
        _portraitBottomRow.Visible = false;
        _mainRow.Visible = true;
        _centerColumn.Visible = true;
        _treeLessonsRow.Visible = true;
        _infoColumn.Visible = true;

        PortraitUi.EnsureParent(_mainRow, _root);
        PortraitUi.EnsureParent(_centerColumn, _mainRow);
        PortraitUi.EnsureParent(_infoColumn, _mainRow);
        PortraitUi.EnsureParent(_topBar, _centerColumn);
        PortraitUi.EnsureParent(_treeLessonsRow, _centerColumn);
        PortraitUi.EnsureParent(_treeColumn, _treeLessonsRow);
        PortraitUi.EnsureParent(_lessonsColumn, _treeLessonsRow);
        PortraitUi.EnsureParent(_guildStudyScroll, _infoColumn);
        PortraitUi.EnsureParent(_infoFooter, _infoColumn);

        _root.MoveChild(_mainRow, 0);
        _mainRow.MoveChild(_centerColumn, 0);
        _mainRow.MoveChild(_infoColumn, 1);
        _centerColumn.MoveChild(_topBar, 0);
        _centerColumn.MoveChild(_treeLessonsRow, 1);
        _treeLessonsRow.MoveChild(_treeColumn, 0);
        _treeLessonsRow.MoveChild(_lessonsColumn, 1);
        _infoColumn.MoveChild(_guildStudyScroll, 0);
        _infoColumn.MoveChild(_infoFooter, 1);

        _treeColumn.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _treeColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _treeColumn.ClipContents = true;
        _lessonsColumn.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _lessonsColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
        _infoFooter.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _infoFooter.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        _infoFooter.ClipContents = false;
        _infoFooter.CustomMinimumSize = Godot.Vector2.Zero;
        _guildStudyScroll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _guildStudyScroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _topBar.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _topBar.SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    /// <summary>
    /// Builds a button whose text is translated for the current locale but whose width is sized for
    /// the widest of all supported translations, so switching language does not resize the button.
    /// </summary>
    private StandardButton CreateActionButton(string localeKey, System.Action onPressed)
    {
        var btn = new StandardButton
        {
            Text = GameLocale.Tr(localeKey),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            FixedWidth = ButtonWidthForAllLocales(localeKey)
        };
        btn.Pressed += onPressed;
        return btn;
    }

    /// <summary>
    /// Looks up the key in the ru, en and uk translation tables, falls back to the raw key when a
    /// table or message is missing, and measures each text in the bold login font at size 20. The
    /// result is the widest text plus 32 px of padding, and never less than 96 px. For example, a
    /// widest text of 70 px gives 102, while 50 px gives 82 and is raised to 96.
    /// </summary>
    private static float ButtonWidthForAllLocales(string key)
    {
        var maxWidth = 0f;
        foreach (var locale in new[] { "ru", "en", "uk" })
        {
            var translations = TranslationServer.FindTranslations(locale, true);
            var text = key;
            if (translations.Count > 0)
            {
                var translated = translations[0].GetMessage(key);
                if (!string.IsNullOrEmpty(translated))
                    text = (string)translated;
            }

            var size = LoginDesign.ScBold.GetStringSize(text, HorizontalAlignment.Left, -1, 20);
            maxWidth = Godot.Mathf.Max(maxWidth, size.X);
        }

        return Godot.Mathf.Max(96f, maxWidth + 32f);
    }

    /// <summary>
    /// Does nothing while the guild screen is closed. Levels are bound before the info lines are
    /// built, and the branch root is settled before the branch row, so the right button is
    /// highlighted. The tree is rebuilt before the lessons, study notes and buttons because
    /// RebuildBranchTree can change the selected guild. ApplyLayoutSizes runs before RefreshLessons
    /// so that pet lesson widths overwrite the default lessons column width.
    /// </summary>
    private void RefreshAll()
    {
        if (!_guildTree.IsOpen)
            return;

        BindLevels();
        _guildTree.BuildInfoLines();
        EnsureBranchRoot();
        RebuildBranchRow();
        ApplyOrientationLayout();
        ApplyLayoutSizes();
        RebuildBranchTree();
        RefreshGuildName();
        RefreshLessons();
        RefreshButtons();
        RefreshGuildStudy();
        RefreshInfo();
        RefreshRecommendation();
    }

    /// <summary>
    /// Portrait mode clears the fixed column widths and lets the stretch ratios split the middle
    /// row between the tree and the info footer at 4.6 to 0.5. Landscape mode fixes the tree slot
    /// to the widest branch, the lessons column to 340 px and the top strip to the width
    /// GuildTreeLayout computes from the warrior and religion root counts and whether an orders
    /// button exists. Both modes end with ApplyPetChrome, which applies the pet-only visibility on
    /// top.
    /// </summary>
    private void ApplyLayoutSizes()
    {
        if (_treeColumn == null || _lessonsColumn == null || _topBar == null || _treeLessonsRow == null)
            return;

        if (PortraitUi.IsPortraitLayout(this))
        {
            _treeColumn.CustomMinimumSize = new Godot.Vector2(ResolveTreeSlotWidth(), 0f);
            _lessonsColumn.CustomMinimumSize = Godot.Vector2.Zero;
            _infoColumn.CustomMinimumSize = Godot.Vector2.Zero;
            _infoFooter.CustomMinimumSize = new Godot.Vector2(92f, 0f);
            _treeColumn.SizeFlagsStretchRatio = 4.6f;
            _infoFooter.SizeFlagsStretchRatio = 0.5f;
            _topBar.CustomMinimumSize = new Godot.Vector2(0f, GuildTreeLayout.IconOuterSize);
            _topBar.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            _branchTree.SetAnchorsPreset(LayoutPreset.FullRect);
            ApplyPetChrome();
            return;
        }

        _infoColumn.CustomMinimumSize = new Godot.Vector2(280f, 0f);
        _topBar.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;

        var warriorRoots = CollectWarriorRootGuildIds();
        var religionRoots = CollectReligionRootGuildIds();
        var hasCloneGuilds = HasVisibleCloneGuilds();
        var topStripWidth = GuildTreeLayout.ComputeTopStripWidth(
            warriorRoots.Count,
            religionRoots.Count,
            hasCloneGuilds,
            _guildTree.ShowType);

        var treeSlotWidth = ResolveTreeSlotWidth();
        const int lessonsWidth = 340;

        _treeColumn.CustomMinimumSize = new Godot.Vector2(treeSlotWidth, 0f);
        _lessonsColumn.CustomMinimumSize = new Godot.Vector2(lessonsWidth, 0f);
        _topBar.CustomMinimumSize = new Godot.Vector2(topStripWidth, GuildTreeLayout.IconOuterSize);
        ApplyPetChrome();
    }

    /// <summary>
    /// Pet mode hides the tree, branch bar, study notes, info column, footer and gold cost row, and
    /// shows the gain batch row. Each flag is set both ways, so leaving pet mode shows the sections
    /// again. In portrait the whole middle row is hidden for pets and the bottom row is centred, so
    /// the lessons column is centred on screen.
    /// </summary>
    private void ApplyPetChrome()
    {
        if (_petBatchRow == null)
            return;

        var isPet = _guildTree.ShowType == GuildType.Pet;
        var portrait = PortraitUi.IsPortraitLayout(this);

        _treeColumn.Visible = !isPet;
        _topBar.Visible = !isPet;
        _guildStudyScroll.Visible = !isPet;
        _infoColumn.Visible = !isPet;
        _infoFooter.Visible = !isPet;
        _upgradeCostRow.Visible = !isPet;
        _petBatchRow.Visible = isPet;

        if (portrait)
        {
            _portraitMidRow.Visible = !isPet;
            _portraitBottomRow.Alignment = isPet
                ? BoxContainer.AlignmentMode.Center
                : BoxContainer.AlignmentMode.Begin;
        }

        if (!isPet)
            return;

        _lessonsColumn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        _lessonsColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
    }

    /// <summary>
    /// Makes _selectedBranchRootId point at a root that exists on the current screen. On the
    /// religion screen it sets the root to 0 if there are no religion roots, and replaces an
    /// orders, empty or stale value with the root of the selected guild or else the first root. On
    /// the warrior screen, a selected clone guild forces the orders value (uint.MaxValue). If
    /// orders is chosen but no clone guilds are visible, it falls back to the first warrior root.
    /// Any other stale or empty root is replaced with the selected guild's ancestor root.
    /// </summary>
    private void EnsureBranchRoot()
    {
        if (_guildTree.ShowType == GuildType.Religion)
        {
            var religionRoots = CollectReligionRootGuildIds();
            if (religionRoots.Count == 0)
            {
                _selectedBranchRootId = 0;
                return;
            }

            if (_selectedBranchRootId == uint.MaxValue
                || _selectedBranchRootId == 0
                || !religionRoots.Contains(_selectedBranchRootId))
            {
                _selectedBranchRootId = FindReligionBranchRoot(
                    (uint)_guildTree.SelectedGuildId,
                    religionRoots);
            }

            if (_selectedBranchRootId == 0)
                _selectedBranchRootId = religionRoots[0];

            return;
        }

        var warriorRoots = CollectWarriorRootGuildIds();
        var hasCloneGuilds = HasVisibleCloneGuilds();
        if (warriorRoots.Count == 0 && !hasCloneGuilds)
        {
            _selectedBranchRootId = 0;
            return;
        }

        var selected = (uint)_guildTree.SelectedGuildId;
        if (IsCloneGuild(_guildTree, selected))
        {
            _selectedBranchRootId = uint.MaxValue;
        }
        else if (_selectedBranchRootId == uint.MaxValue && !hasCloneGuilds)
        {
            _selectedBranchRootId = warriorRoots.Count > 0 ? warriorRoots[0] : 0;
        }
        else if (_selectedBranchRootId != uint.MaxValue)
        {
            if (_selectedBranchRootId == 0 || !warriorRoots.Contains(_selectedBranchRootId))
                _selectedBranchRootId = FindWarriorBranchRoot(selected, warriorRoots);
        }

        // A final fallback for the case where no warrior ancestor was found but warrior roots
        // exist. It applies only to the warrior screen, because the religion branch returns
        // earlier.
        if (_selectedBranchRootId == 0 && warriorRoots.Count > 0)
            _selectedBranchRootId = warriorRoots[0];
    }

    /// <summary>
    /// Religion branches are matched only by the root id itself: the guild counts as a root when it
    /// is in the list, and otherwise the first root is used. roots is indexed at position 0, so it
    /// must hold at least one id.
    /// </summary>
    private uint FindReligionBranchRoot(uint guildId, List<uint> roots)
    {
        if (guildId == 0)
            return roots[0];

        if (roots.Contains(guildId))
            return guildId;

        return roots[0];
    }

    /// <summary>
    /// Walks from the guild through its Parent chain and returns the first ancestor that is a
    /// listed root. Clone guilds and, when roots is empty, unmatched guilds resolve to the orders
    /// value uint.MaxValue. An id of 0 or a guild with no listed ancestor falls back to the first
    /// root.
    /// </summary>
    private uint FindWarriorBranchRoot(uint guildId, List<uint> roots)
    {
        if (guildId == 0)
            return roots.Count > 0 ? roots[0] : uint.MaxValue;

        if (IsCloneGuild(_guildTree, guildId))
            return uint.MaxValue;

        for (var current = _guildTree.TryGetGuild(guildId); current != null; current = current.Parent)
        {
            if (roots.Contains(current.Id))
                return current.Id;
        }

        return roots.Count > 0 ? roots[0] : uint.MaxValue;
    }

    /// <summary>
    /// Visible warrior guilds without a parent are the branch roots; ids that TryGetGuild cannot
    /// resolve are skipped. The result is sorted by catalog index so the button order stays the
    /// same from one rebuild to the next.
    /// </summary>
    private List<uint> CollectWarriorRootGuildIds()
    {
        var ids = new List<uint>();
        foreach (var guildId in _guildTree.VisibleGuildIds)
        {
            var guild = _guildTree.TryGetGuild(guildId);
            if (guild == null || guild.Parent != null || guild.GuildType != GuildType.Warrior)
                continue;

            ids.Add(guildId);
        }

        ids.Sort(CompareByCatalogIndex);
        return ids;
    }

    /// <summary>
    /// Same as the warrior roots, but it also requires GuildCatalog to treat the id as a visible
    /// clone guild, which matches the IsCloneGuild test used for selection.
    /// </summary>
    private List<uint> CollectCloneRootGuildIds()
    {
        var ids = new List<uint>();
        foreach (var guildId in _guildTree.VisibleGuildIds)
        {
            var guild = _guildTree.TryGetGuild(guildId);
            if (guild == null || guild.Parent != null || guild.GuildType != GuildType.Clones)
                continue;

            if (!GuildCatalog.IsVisibleCloneGuild(guildId))
                continue;

            ids.Add(guildId);
        }

        ids.Sort(CompareByCatalogIndex);
        return ids;
    }

    private bool HasVisibleCloneGuilds() => CollectCloneRootGuildIds().Count > 0;

    private List<uint> CollectReligionRootGuildIds()
    {
        var ids = new List<uint>();
        foreach (var guildId in _guildTree.VisibleGuildIds)
        {
            var guild = _guildTree.TryGetGuild(guildId);
            // An id that does not resolve gives a null GuildType, which is not equal to Religion,
            // so unresolved ids are skipped here too.
            if (guild?.Parent != null || guild?.GuildType != GuildType.Religion)
                continue;

            ids.Add(guildId);
        }

        ids.Sort(CompareByCatalogIndex);
        return ids;
    }

    /// <summary>
    /// Ids that no longer resolve get int.MaxValue and sort after every known guild.
    /// </summary>
    private int CompareByCatalogIndex(uint left, uint right)
    {
        var leftIndex = _guildTree.TryGetGuild(left)?.CatalogIndex ?? int.MaxValue;
        var rightIndex = _guildTree.TryGetGuild(right)?.CatalogIndex ?? int.MaxValue;
        return leftIndex.CompareTo(rightIndex);
    }

    /// <summary>
    /// Frees and rebuilds every branch button, then highlights the button whose id matches
    /// _selectedBranchRootId. The religion screen lists only religion roots. The warrior screen
    /// lists warrior roots plus an extra orders button under uint.MaxValue, which is added only
    /// when clone guilds are visible.
    /// </summary>
    private void RebuildBranchRow()
    {
        foreach (var child in _branchRow.GetChildren())
            child.QueueFree();

        _branchButtons.Clear();

        if (_guildTree.ShowType == GuildType.Religion)
        {
            foreach (var rootId in CollectReligionRootGuildIds())
            {
                var guild = _guildTree.TryGetGuild(rootId);
                if (guild == null)
                    continue;

                var button = new GuildIconButton(rootId, guild, 56);
                button.Pressed += OnBranchRootPressed;
                button.SetSelected(rootId == _selectedBranchRootId);
                _branchButtons[rootId] = button;
                _branchRow.AddChild(button);
            }

            return;
        }

        foreach (var rootId in CollectWarriorRootGuildIds())
        {
            var guild = _guildTree.TryGetGuild(rootId);
            if (guild == null)
                continue;

            var button = new GuildIconButton(rootId, guild, 56);
            button.Pressed += OnBranchRootPressed;
            button.SetSelected(rootId == _selectedBranchRootId);
            _branchButtons[rootId] = button;
            _branchRow.AddChild(button);
        }

        if (!HasVisibleCloneGuilds())
            return;

        var ordersButton = new GuildIconButton(
            uint.MaxValue,
            GameLocale.Tr("GUILD_ORDERS"),
            GuildIconCatalog.GetOrdersIcon(),
            56);
        ordersButton.Pressed += OnBranchRootPressed;
        ordersButton.SetSelected(_selectedBranchRootId == uint.MaxValue);
        _branchButtons[uint.MaxValue] = ordersButton;
        _branchRow.AddChild(ordersButton);
    }

    /// <summary>
    /// Orders mode shows every clone root at once and, if the current selection is not a clone
    /// guild, selects the first clone root; with no clone roots the tree is built with selection 0
    /// and nothing is selected. An empty root (0) leaves the tree as it is. Otherwise a selection
    /// outside the chosen branch is replaced by the branch root before the tree is built, which
    /// keeps the lessons shown afterwards consistent with the visible branch.
    /// </summary>
    private void RebuildBranchTree()
    {
        var treeSlotWidth = ResolveTreeSlotWidth();

        if (_selectedBranchRootId == uint.MaxValue)
        {
            var cloneRoots = CollectCloneRootGuildIds();
            var cloneSelected = (uint)_guildTree.SelectedGuildId;
            if (!IsCloneGuild(_guildTree, cloneSelected))
            {
                cloneSelected = cloneRoots.Count > 0 ? cloneRoots[0] : 0;
                if (cloneSelected > 0)
                    _guildTree.SelectGuild(cloneSelected, true);
            }

            _branchTree.RebuildOrders(_guildTree, cloneRoots, cloneSelected, treeSlotWidth);
            return;
        }

        if (_selectedBranchRootId == 0)
            return;

        if (_guildTree.ShowType == GuildType.Religion)
        {
            var religionSelected = (uint)_guildTree.SelectedGuildId;
            if (!IsGuildInBranch(religionSelected, _selectedBranchRootId))
            {
                religionSelected = _selectedBranchRootId;
                _guildTree.SelectGuild(_selectedBranchRootId, true);
            }

            _branchTree.Rebuild(_guildTree, _selectedBranchRootId, religionSelected, treeSlotWidth);
            return;
        }

        var selected = (uint)_guildTree.SelectedGuildId;
        if (!IsGuildInBranch(selected, _selectedBranchRootId))
        {
            selected = _selectedBranchRootId;
            _guildTree.SelectGuild(_selectedBranchRootId, true);
        }

        _branchTree.Rebuild(_guildTree, _selectedBranchRootId, selected, treeSlotWidth);
    }

    /// <summary>
    /// The slot width is computed over every warrior and religion root and the orders group, not
    /// just the current branch, so switching branches does not change the column width.
    /// </summary>
    private int ResolveTreeSlotWidth() =>
        GuildTreeLayout.ComputeMaxTreeSlotWidth(
            _guildTree,
            CollectWarriorRootGuildIds(),
            CollectReligionRootGuildIds(),
            HasVisibleCloneGuilds());

    private static bool IsCloneGuild(GuildTreeState guildTree, uint guildId) =>
        GuildCatalog.IsVisibleCloneGuild(guildId)
        && guildTree.TryGetGuild(guildId)?.GuildType == GuildType.Clones;

    private static bool IsReligionGuild(GuildTreeState guildTree, uint guildId) =>
        guildTree.TryGetGuild(guildId)?.GuildType == GuildType.Religion;

    /// <summary>
    /// Decides whether a guild belongs to the given branch. In orders mode it must be a clone
    /// guild. On the religion screen only the root itself matches. On the warrior screen the Parent
    /// chain is walked up to the root, so a grandchild of root 5 matches branch 5.
    /// </summary>
    private bool IsGuildInBranch(uint guildId, uint branchRootId)
    {
        if (branchRootId == uint.MaxValue)
            return IsCloneGuild(_guildTree, guildId);

        if (_guildTree.ShowType == GuildType.Religion)
            return guildId == branchRootId;

        for (var current = _guildTree.TryGetGuild(guildId); current != null; current = current.Parent)
        {
            if (current.Id == branchRootId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Pressing the button of the branch that is already selected reselects its root guild; for
    /// orders it does nothing. A new branch updates the highlight on the existing buttons without
    /// rebuilding the row, selects the root (or the first clone root for orders), and then redraws
    /// the tree and the sections that depend on the selection.
    /// </summary>
    private void OnBranchRootPressed(uint guildId)
    {
        if (_selectedBranchRootId == guildId)
        {
            if (guildId != uint.MaxValue)
                SelectGuild(guildId);
            return;
        }

        _selectedBranchRootId = guildId;
        foreach (var pair in _branchButtons)
            pair.Value.SetSelected(pair.Key == guildId);

        if (guildId == uint.MaxValue)
        {
            var cloneRoots = CollectCloneRootGuildIds();
            if (cloneRoots.Count > 0)
                SelectGuild(cloneRoots[0]);
        }
        else
        {
            SelectGuild(guildId);
        }

        RebuildBranchTree();
        RefreshLessons();
        RefreshGuildStudy();
        RefreshButtons();
    }

    /// <summary>
    /// A click on the guild that is already selected is ignored, which avoids redrawing the lessons
    /// for nothing.
    /// </summary>
    private void OnBranchGuildSelected(uint guildId)
    {
        if (_guildTree.SelectedGuildId == (int)guildId)
            return;

        SelectGuild(guildId);
        RefreshLessons();
        RefreshGuildStudy();
        RefreshButtons();
    }

    /// <summary>
    /// Changes the selection in the state and in the tree, then reapplies the guild state to each
    /// root button and tree node. The orders button is skipped because it has no guild behind it.
    /// </summary>
    private void SelectGuild(uint guildId)
    {
        _guildTree.SelectGuild(guildId, true);
        _branchTree.UpdateSelection(guildId);
        foreach (var pair in _branchButtons)
        {
            if (pair.Key == uint.MaxValue)
                continue;

            var guild = _guildTree.TryGetGuild(pair.Key);
            if (guild != null)
                pair.Value.ApplyState(guild);
        }

        _branchTree.UpdateStates(_guildTree);
    }

    private void RefreshGuildName()
    {
        var name = _guildTree.SelectedGuildName;
        _guildNameLabel.Text = name;
        _guildNameLabel.Visible = !string.IsNullOrWhiteSpace(name);
    }

    /// <summary>
    /// Rebuilds the lesson lines from scratch. The pet screen uses the table built by
    /// RefreshPetLessons. Other screens first ask the state to rebuild the rows for the selected
    /// guild, then write each row as "level. description", with "-" for a level of 0, so level 3
    /// reads "3. description". The scroll mode is checked in a deferred call after the new rows are
    /// added.
    /// </summary>
    private void RefreshLessons()
    {
        foreach (var child in _lessonList.GetChildren())
            child.QueueFree();

        if (_guildTree.ShowType == GuildType.Pet)
        {
            RefreshPetLessons();
            Callable.From(ApplyLessonScrollMode).CallDeferred();
            return;
        }

        _guildTree.RefreshSelectedLessons();
        foreach (var row in _guildTree.LessonRows)
        {
            var levelText = row.LevelNumber > 0 ? row.LevelNumber.ToString() : "-";
            _lessonList.AddChild(CreateLessonLine($"{levelText}. {row.Description}", RowColor(row.State)));
        }

        Callable.From(ApplyLessonScrollMode).CallDeferred();
    }

    /// <summary>
    /// Turns each pet lesson into a table row. With no lesson start (0 or less), every column shows
    /// "-" in the default grey. A lesson with colour index 3 (learned colour) shows only its level.
    /// Any other lesson shows its level, its exp (or the "available" text when exp is 0 or less)
    /// and its cost. Levels count up from the start, so a start of 10 gives 10, 11, 12 and so on.
    /// </summary>
    private void RefreshPetLessons()
    {
        var lessons = _guildTree.PetLessons;
        var rows = new List<(string Level, string Desc, string Exp, string Cost, Godot.Color Color)>();
        var start = _guildTree.PetLessonStart;
        var displayIndex = 0;

        foreach (var lesson in lessons)
        {
            string level;
            string exp;
            string cost;
            int colorIndex;

            if (start <= 0)
            {
                level = "-";
                exp = "-";
                cost = "-";
                colorIndex = 0;
            }
            else if (lesson.Color == 3)
            {
                level = (start + displayIndex).ToString();
                exp = "-";
                cost = "-";
                colorIndex = 3;
            }
            else
            {
                level = (start + displayIndex).ToString();
                exp = lesson.Exp <= 0
                    ? GameLocale.Tr("GUILD_PET_AVAILABLE")
                    : ShopMoneyFormat.FormatAmount(lesson.Exp);
                cost = ShopMoneyFormat.FormatAmount(lesson.Cost);
                colorIndex = lesson.Color;
            }

            rows.Add((level, lesson.Description, exp, cost, PetRowColor(colorIndex)));
            displayIndex++;
        }

        // Each column is as wide as its widest cell, header included. The table width adds the
        // three 8 px gaps between the four cells, and the lessons column takes the larger of that
        // width and the width needed by the upgrade button or by the two batch buttons plus their
        // 8 px gap. For example, 30 + 200 + 60 + 50 + 24 = 364 beats 120 + 8 + 130 = 258, so the
        // column becomes 364 px wide.
        var levelWidth = MeasureLessonText(GameLocale.Tr("GUILD_COL_LEVEL"));
        var descWidth = MeasureLessonText(GameLocale.Tr("GUILD_COL_DESC"));
        var expWidth = MeasureLessonText(GameLocale.Tr("GUILD_COL_EXP"));
        var costWidth = MeasureLessonText(GameLocale.Tr("GUILD_COL_COST"));

        foreach (var row in rows)
        {
            levelWidth = Godot.Mathf.Max(levelWidth, MeasureLessonText(row.Level));
            descWidth = Godot.Mathf.Max(descWidth, MeasureLessonText(row.Desc));
            expWidth = Godot.Mathf.Max(expWidth, MeasureLessonText(row.Exp));
            costWidth = Godot.Mathf.Max(costWidth, MeasureLessonText(row.Cost));
        }

        const int separation = 8 * 3;
        var lessonsContentWidth = levelWidth + descWidth + expWidth + costWidth + separation;
        var upgradeMinWidth = _upgradeButton.GetCombinedMinimumSize().X;
        upgradeMinWidth = Godot.Mathf.Max(
            upgradeMinWidth,
            _gain50Button.GetCombinedMinimumSize().X + 8f + _gainAllButton.GetCombinedMinimumSize().X);
        _lessonsColumn.CustomMinimumSize = new Godot.Vector2(
            Godot.Mathf.Max(lessonsContentWidth, upgradeMinWidth),
            0);

        _lessonList.AddChild(CreatePetRow(
            GameLocale.Tr("GUILD_COL_LEVEL"),
            GameLocale.Tr("GUILD_COL_DESC"),
            GameLocale.Tr("GUILD_COL_EXP"),
            GameLocale.Tr("GUILD_COL_COST"),
            InfoTextColor,
            levelWidth,
            descWidth,
            expWidth,
            costWidth));

        foreach (var row in rows)
        {
            _lessonList.AddChild(CreatePetRow(
                row.Level,
                row.Desc,
                row.Exp,
                row.Cost,
                row.Color,
                levelWidth,
                descWidth,
                expWidth,
                costWidth));
        }
    }

    /// <summary>
    /// Measures with the theme fallback font at the lesson font size and adds 4 px of slack. An
    /// empty string measures 0, so it never widens a column.
    /// </summary>
    private static float MeasureLessonText(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0f;

        return ThemeDB.FallbackFont
            .GetStringSize(text, HorizontalAlignment.Left, -1, LessonFontSize)
            .X + 4f;
    }

    private Godot.HBoxContainer CreatePetRow(
        string level,
        string description,
        string exp,
        string cost,
        Godot.Color color,
        float levelWidth,
        float descWidth,
        float expWidth,
        float costWidth)
    {
        var row = new Godot.HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(CreatePetCell(level, color, levelWidth));
        row.AddChild(CreatePetCell(description, color, descWidth));
        row.AddChild(CreatePetCell(exp, color, expWidth));
        row.AddChild(CreatePetCell(cost, color, costWidth));
        return row;
    }

    /// <summary>
    /// Each cell gets its column width as a minimum and does not wrap, so every row lines up with
    /// the header.
    /// </summary>
    private Label CreatePetCell(string text, Godot.Color color, float width)
    {
        var cell = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.Off,
            ClipText = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Godot.Vector2(width, 0f)
        };
        cell.AddThemeFontSizeOverride("font_size", LessonFontSize);
        cell.AddThemeColorOverride("font_color", color);
        return cell;
    }

    /// <summary>
    /// Colour index 2 means available (green), 1 locked (red) and 3 learned. Any other index,
    /// including the 0 used when there is no lesson start, is drawn in a muted grey.
    /// </summary>
    private static Godot.Color PetRowColor(int colorIndex) => colorIndex switch
    {
        2 => AvailableColor,
        1 => LockedColor,
        3 => LearnedColor,
        _ => new Godot.Color(0.62f, 0.6f, 0.56f)
    };
    private Label CreateLessonLine(string text, Godot.Color color)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        label.AddThemeFontSizeOverride("font_size", LessonFontSize);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Compares the content height with the visible height, allowing 0.5 px so rounding does not
    /// turn on scrolling. Overflowing content keeps drag panning with a hidden bar; content that
    /// fits disables scrolling and resets the offset to the top, so a shorter list is not left
    /// scrolled.
    /// </summary>
    private void ApplyLessonScrollMode()
    {
        if (!GodotObject.IsInstanceValid(_lessonScroll) || !GodotObject.IsInstanceValid(_lessonList))
            return;

        var contentHeight = _lessonList.GetCombinedMinimumSize().Y;
        var viewHeight = _lessonScroll.Size.Y;
        var needsScroll = contentHeight > viewHeight + 0.5f;
        _lessonScroll.PanOverChildContent = needsScroll;
        _lessonScroll.VerticalScrollMode = needsScroll
            ? ScrollContainer.ScrollMode.ShowNever
            : ScrollContainer.ScrollMode.Disabled;
        if (!needsScroll)
            _lessonScroll.ScrollVertical = 0;
    }

    /// <summary>
    /// NotEnoughLevels and ParentLocked share the locked colour. Every state not listed, including
    /// learned rows, uses the learned colour.
    /// </summary>
    private static Godot.Color RowColor(GuildLevelRowState state) => state switch
    {
        GuildLevelRowState.Available => AvailableColor,
        GuildLevelRowState.NotEnoughGold => NotEnoughGoldColor,
        GuildLevelRowState.NotEnoughLevels
            or GuildLevelRowState.ParentLocked => LockedColor,
        _ => LearnedColor
    };

    private void RefreshInfo()
    {
        foreach (var child in _infoList.GetChildren())
            child.QueueFree();

        foreach (var line in _guildTree.InfoLines)
            _infoList.AddChild(CreateInfoLine(line));
    }

    /// <summary>
    /// Study notes appear only for a selected guild that has details, in the current locale or,
    /// when GameLocale has no instance, in the default locale. The list is always cleared first, so
    /// selecting a guild with no details leaves it empty.
    /// </summary>
    private void RefreshGuildStudy()
    {
        foreach (var child in _guildStudyList.GetChildren())
            child.QueueFree();

        var selected = _guildTree.TryGetGuild((uint)_guildTree.SelectedGuildId);
        if (selected != null && selected.HasDetails)
        {
            foreach (var entry in GuildStudyInfoCatalog.ResolveGuildLessons(
                         GameLocale.Instance?.CurrentLocale ?? GameLocale.ResolveDefaultLocale(),
                         selected))
                _guildStudyList.AddChild(CreateStudyInfoLine(entry));
        }

        Callable.From(ApplyGuildStudyScrollMode).CallDeferred();
    }

    private RichTextLabel CreateStudyInfoLine(GuildStudyInfoEntry entry)
    {
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Text = $"[b]{EscapeRichText(entry.Name)}[/b] — {EscapeRichText(entry.Description)}"
        };
        label.AddThemeFontSizeOverride("normal_font_size", StudyInfoFontSize);
        label.AddThemeFontSizeOverride("bold_font_size", StudyInfoFontSize);
        label.AddThemeColorOverride("default_color", InfoTextColor);
        return label;
    }

    /// <summary>
    /// "[lb]" is how BBCode writes a literal "[" character, so text such as "[x]" shows as typed
    /// instead of being read as a tag.
    /// </summary>
    private static string EscapeRichText(string text) =>
        text.Replace("[", "[lb]");

    /// <summary>
    /// Uses the same fit-or-pan rule as ApplyLessonScrollMode, applied to the study notes scroll.
    /// </summary>
    private void ApplyGuildStudyScrollMode()
    {
        if (!GodotObject.IsInstanceValid(_guildStudyScroll) || !GodotObject.IsInstanceValid(_guildStudyList))
            return;

        var contentHeight = _guildStudyList.GetCombinedMinimumSize().Y;
        var viewHeight = _guildStudyScroll.Size.Y;
        var needsScroll = contentHeight > viewHeight + 0.5f;
        _guildStudyScroll.PanOverChildContent = needsScroll;
        _guildStudyScroll.VerticalScrollMode = needsScroll
            ? ScrollContainer.ScrollMode.ShowNever
            : ScrollContainer.ScrollMode.Disabled;
        if (!needsScroll)
            _guildStudyScroll.ScrollVertical = 0;
    }

    private RichTextLabel CreateInfoLine(string line)
    {
        var label = new RichTextLabel
        {
            BbcodeEnabled = true,
            FitContent = true,
            ScrollActive = false,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Text = FormatInfoLineBbcode(line)
        };
        label.AddThemeFontSizeOverride("normal_font_size", InfoFontSize);
        label.AddThemeFontSizeOverride("bold_font_size", InfoFontSize);
        label.AddThemeColorOverride("default_color", InfoTextColor);
        if (PortraitUi.IsPortraitLayout(this))
            label.CustomMinimumSize = new Godot.Vector2(0f, 0f);
        return label;
    }

    /// <summary>
    /// Bolds each number match in place, so "Gold 12 500 of 3" becomes "Gold [b]12 500[/b] of
    /// [b]3[/b]".
    /// </summary>
    private static string FormatInfoLineBbcode(string line) =>
        InfoNumberPattern.Replace(line, match => $"[b]{match.Value}[/b]");

    /// <summary>
    /// The recommendation block is shown only when both a positive id and a non-blank name are
    /// present; the label text is cleared otherwise.
    /// </summary>
    private void RefreshRecommendation()
    {
        var hasRecommendation = _guildTree.RecommendedGuildId > 0
            && !string.IsNullOrWhiteSpace(_guildTree.RecommendedGuildName);

        _recommendBlock.Visible = hasRecommendation;

        if (hasRecommendation)
        {
            _recommendLabel.Text = GameLocale.TrFormat(
                "GUILD_RECOMMEND",
                _guildTree.RecommendedGuildName);
        }
        else
        {
            _recommendLabel.Text = "";
        }
    }

    /// <summary>
    /// Every send button is disabled while WaitForServer is set, so a second request cannot be sent
    /// before the first is answered. The downgrade button is also disabled when the selection
    /// cannot be downgraded, and the reset cost text is filled in only when the reset footer is
    /// shown.
    /// </summary>
    private void RefreshButtons()
    {
        var waiting = _guildTree.WaitForServer;
        var isPet = _guildTree.ShowType == GuildType.Pet;
        _upgradeButton.Disabled = waiting;
        _gain50Button.Disabled = waiting;
        _gainAllButton.Disabled = waiting;
        _petBatchRow.Visible = isPet;
        RefreshUpgradeGoldCost();

        _downgradeButton.Visible = _guildTree.ShowDowngradeButton;
        _downgradeButton.Disabled = waiting || !_guildTree.CanDowngradeSelected;

        var showReset = _guildTree.ShowResetButton;
        _resetFooter.Visible = showReset;
        _resetButton.Disabled = waiting;
        _resetCostLabel.Text = showReset ? _guildTree.ResetCostText : "";
    }

    /// <summary>
    /// The gold icon is shown only when the bundled gold texture loads, while the amount text is
    /// still set without it.
    /// </summary>
    private void RefreshUpgradeGoldCost()
    {
        if (!_guildTree.ShowUpgradeGoldCost)
        {
            _upgradeGoldIcon.Visible = false;
            _upgradeGoldLabel.Text = "";
            return;
        }

        _upgradeGoldIcon.Visible = BundledCurrencyIcons.GetGold() != null;
        _upgradeGoldLabel.Text = ShopMoneyFormat.FormatAmount(_guildTree.SelectedUpgradeGoldCost);
    }

    /// <summary>
    /// Only a left mouse press jumps to the recommended guild. The branch root is chosen first:
    /// orders for a clone guild, otherwise the religion or warrior root above it. The branch row is
    /// then rebuilt so the highlight follows, before the guild is selected and the tree and
    /// dependent sections are redrawn.
    /// </summary>
    private void OnRecommendGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
            return;

        if (_guildTree.RecommendedGuildId <= 0)
            return;

        var recommendedId = (uint)_guildTree.RecommendedGuildId;
        if (IsCloneGuild(_guildTree, recommendedId))
        {
            _selectedBranchRootId = uint.MaxValue;
        }
        else if (_guildTree.ShowType == GuildType.Religion)
        {
            _selectedBranchRootId = FindReligionBranchRoot(recommendedId, CollectReligionRootGuildIds());
        }
        else
        {
            _selectedBranchRootId = FindWarriorBranchRoot(recommendedId, CollectWarriorRootGuildIds());
        }

        RebuildBranchRow();
        SelectGuild(recommendedId);
        RebuildBranchTree();
        RefreshLessons();
        RefreshGuildStudy();
        RefreshButtons();
    }

    /// <summary>
    /// Pet mode sends a pet gain of count 1 instead of a guild upgrade. Otherwise a positive
    /// selection is required. The waiting flag is set before the request is sent and the buttons
    /// are refreshed right away, so they are disabled before any reply arrives.
    /// </summary>
    private void OnUpgradePressed()
    {
        if (_guildTree.WaitForServer)
            return;

        if (_guildTree.ShowType == GuildType.Pet)
        {
            OnPetGainPressed(1);
            return;
        }

        if (_guildTree.SelectedGuildId <= 0)
            return;

        _guildTree.MarkWaitingForServer();
        GuildTreeCommands.GainLevel(GameSession.Instance.ConnectDialog, (uint)_guildTree.SelectedGuildId, 1);
        RefreshButtons();
    }

    /// <summary>
    /// Pet gains send guild id 0 with the requested count. A count below 1, or a pending request,
    /// sends nothing.
    /// </summary>
    private void OnPetGainPressed(int count)
    {
        if (_guildTree.WaitForServer || count < 1)
            return;

        _guildTree.MarkWaitingForServer();
        GuildTreeCommands.GainLevel(GameSession.Instance.ConnectDialog, 0u, count);
        RefreshButtons();
    }

    /// <summary>
    /// The confirmation dialog is shown until the player accepts it once; after that,
    /// DowngradeWarningAccepted lets later downgrades go straight to ExecuteDowngrade.
    /// </summary>
    private void OnDowngradePressed()
    {
        if (_guildTree.WaitForServer || _guildTree.SelectedGuildId <= 0)
            return;

        if (_guildTree.DowngradeWarningAccepted)
        {
            ExecuteDowngrade();
            return;
        }

        FramedConfirmDialog.Show(
            GetTree().Root,
            GameLocale.Tr("GUILD_TITLE"),
            GameLocale.Tr("GUILD_DOWNGRADE_CONFIRM"),
            () =>
            {
                _guildTree.AcceptDowngradeWarning();
                ExecuteDowngrade();
            },
            null,
            220);
    }

    /// <summary>
    /// Marks the state as waiting, sends GuildTreeCommands.RaiseLevel with the selected guild id
    /// and disables the buttons until the reply comes.
    /// </summary>
    private void ExecuteDowngrade()
    {
        _guildTree.MarkWaitingForServer();
        GuildTreeCommands.RaiseLevel(GameSession.Instance.ConnectDialog, (uint)_guildTree.SelectedGuildId);
        RefreshButtons();
    }

    private void OnResetPressed()
    {
        if (_guildTree.WaitForServer)
            return;

        // When a next reset cost is known, its formatted notice comes before the standard
        // confirmation text; otherwise only the standard text is shown.
        var message = string.IsNullOrEmpty(_guildTree.ResetNextCost)
            ? GameLocale.Tr("GUILD_RESET_CONFIRM")
            : GameLocale.TrFormat("GUILD_RESET_CONFIRM_NEXT", _guildTree.ResetNextCost)
                + " "
                + GameLocale.Tr("GUILD_RESET_CONFIRM");

        FramedConfirmDialog.Show(
            GetTree().Root,
            GameLocale.Tr("GUILD_TITLE"),
            message,
            () =>
            {
                var dialog = GameSession.Instance.ConnectDialog;
                // Warrior and Clones screens send the warrior reset, and every other show type
                // sends the religion reset.
                switch (_guildTree.ShowType)
                {
                    case GuildType.Warrior or GuildType.Clones:
                        GuildTreeCommands.RequestWarriorReset(dialog);
                        break;
                    default:
                        GuildTreeCommands.RequestReligionReset(dialog);
                        break;
                }
            },
            null,
            220);
    }
}
