/*
 * Drives the in-game group tab: it lets the player create or join a group, leave it, or, as
 * leader, edit group settings, pick a loot mode and kick, promote or disband. _Ready takes the
 * shared world state and builds three hidden pages once. RefreshAll then shows exactly one page,
 * chosen from the player's group flags, and reloads the leader's settings form from the stored
 * group state. It runs again on player changes and whenever the tab becomes visible. Selection
 * changes only re-enable the join, kick and transfer buttons. Every button handler checks the
 * client login before sending a group command or chat command, and the Apply button stays disabled
 * from load or send until the next edit.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Three view modes share one panel:
/// not-in-group shows Create and Join, leader shows Manage Group, member shows Quit.
/// Actions requiring a selected player read the current entity brief.
/// </summary>
public partial class GroupPanel : Control
{
    /// <summary>
    /// Assigned in _Ready before BuildUi, because BuildUi ends with RefreshAll, which reads the
    /// player through this field.
    /// </summary>
    private WorldState _world = null!;

    private VBoxContainer _root = null!;
    /// <summary>
    /// The three pages sit stacked in _root. RefreshAll's visibility conditions are mutually
    /// exclusive, so exactly one of them is shown at a time.
    /// </summary>
    private Control _createView = null!;
    private Control _manageView = null!;
    private Control _memberView = null!;

    private StandardButton _createButton = null!;
    private StandardButton _joinButton = null!;
    private StandardButton _quitButton = null!;

    /// <summary>
    /// The settings form is filled from the world's group state by LoadSettingsFromState and read
    /// back by OnApplySettingsPressed; edits change nothing until Apply is pressed.
    /// </summary>
    private FormTextInput _minLevelInput = null!;
    private FormTextInput _maxLevelInput = null!;
    private SmallStateButton _neutralToggle = null!;
    private SmallStateButton _sunToggle = null!;
    private SmallStateButton _moonToggle = null!;
    private SmallStateButton _orderToggle = null!;
    private SmallStateButton _chaosToggle = null!;
    /// <summary>
    /// These three buttons behave as one exclusive choice with indexes 0, 1 and 2, enforced by
    /// OnClanTypeToggled rather than by a button group.
    /// </summary>
    private StandardButton _clanAllToggle = null!;
    private StandardButton _clanOnlyToggle = null!;
    private StandardButton _allyToggle = null!;
    private FormCheckBox _openGroupCheck = null!;
    private StandardButton _applyButton = null!;

    /// <summary>
    /// Kick and transfer are enabled only while ResolveSelectedTargetId finds a member of our own
    /// group.
    /// </summary>
    private StandardButton _kickButton = null!;
    private StandardButton _transferLeaderButton = null!;
    private StandardButton _disbandButton = null!;

    /// <summary>
    /// Loot buttons send chat commands rather than group commands and do not depend on the
    /// selection.
    /// </summary>
    private StandardButton _lootFfaButton = null!;
    private StandardButton _lootRandomButton = null!;
    private StandardButton _lootLeaderButton = null!;

    private const int ReligionButtonGap = 6;
    private const int OpenGroupCheckFontSize = 18;

    private const float LevelFieldHeight = 40f;
    private const float LevelFieldMinWidth = 68f;
    private const int LevelFieldFontSize = 17;

    private const float ManageButtonHeight = 48f;

    /// <summary>Square religion/option buttons.</summary>
    private const float ReligionButtonSize = 48f;

    private const int ManageSectionSeparation = 4;
    private const int ManageBlockSeparation = 6;

    /// <summary>
    /// Deferred calls run in the order they were queued. WireSettingsChanged, queued inside
    /// BuildUi, therefore runs before this deferred RefreshAll, so the reload below already sees
    /// the edit handlers and must reset Apply afterwards.
    /// </summary>
    public override void _Ready()
    {
        _world = GameSession.Instance.World;

        SetAnchorsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        BuildUi();
        _world.PlayerChanged += OnPlayerChanged;
        _world.SelectedEntityChanged += OnSelectedEntityChanged;
        // A second refresh after the frame settles: the first one inside BuildUi ran before the
        // edit handlers and icons were attached.
        Callable.From(RefreshAll).CallDeferred();
    }

    public override void _Notification(int what)
    {
        // Re-entering the tab must show current group state even if no incremental update fired.
        if (what == (int)NotificationVisibilityChanged && IsVisibleInTree())
        {
            RefreshAll();
        }
    }

    /// <summary>
    /// Unsubscribing keeps world events from calling into a panel that has left the tree. The null
    /// check covers a panel whose _Ready never assigned _world.
    /// </summary>
    public override void _ExitTree()
    {
        if (_world != null)
        {
            _world.PlayerChanged -= OnPlayerChanged;
            _world.SelectedEntityChanged -= OnSelectedEntityChanged;
        }
    }

    /// <summary>
    /// A player change reloads the leader form as well, so unsaved edits in the settings fields are
    /// replaced by the stored values.
    /// </summary>
    private void OnPlayerChanged()
    {
        RefreshAll();
    }

    /// <summary>
    /// A selection change cannot change the page or the stored settings, so only the
    /// selection-dependent buttons are recomputed.
    /// </summary>
    private void OnSelectedEntityChanged()
    {
        RefreshActionButtons();
    }

    /// <summary>
    /// All pages are built once and start hidden; RefreshAll at the end reveals the one that
    /// matches the player's state.
    /// </summary>
    private void BuildUi()
    {
        _root = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _root.SetAnchorsPreset(LayoutPreset.FullRect);
        _root.AddThemeConstantOverride("separation", 10);
        AddChild(_root);

        _createView = BuildCreateView();
        _manageView = BuildManageView();
        _memberView = BuildMemberView();

        ApplyPageLayout(_createView);
        ApplyPageLayout(_manageView);
        ApplyPageLayout(_memberView);
        _root.AddChild(_createView);
        _root.AddChild(_manageView);
        _root.AddChild(_memberView);

        RefreshAll();
    }

    /// <summary>
    /// Hiding every page here means none flashes on screen before RefreshAll picks the visible one.
    /// </summary>
    private static void ApplyPageLayout(Control page, bool shrinkVertical = false)
    {
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        page.SizeFlagsVertical = shrinkVertical
            ? SizeFlags.ShrinkBegin
            : SizeFlags.ExpandFill;
        page.Visible = false;
    }

    // Body text uses the same off-white tone as StandardButton glyphs (no pure white).
    private static void StyleBodyLabel(Label label)
    {
        label.AddThemeColorOverride("font_color", new Color(0.92f, 0.88f, 0.78f, 1f));
        label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    }

    // Fixed-height label aligned with the level fields (no extra vertical padding).
    private static void StyleLevelLabel(Label label)
    {
        label.AddThemeColorOverride("font_color", new Color(0.92f, 0.88f, 0.78f, 1f));
        label.AddThemeFontSizeOverride("font_size", LevelFieldFontSize);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        label.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        label.CustomMinimumSize = new Vector2(0f, LevelFieldHeight);
    }

    /// <summary>FormTextInput: numeric-only level field.</summary>
    private static FormTextInput CreateLevelInput()
    {
        var field = new FormTextInput
        {
            DigitsOnly = true,
            FieldHeight = LevelFieldHeight,
            FontSize = LevelFieldFontSize,
            CustomMinimumSize = new Vector2(LevelFieldMinWidth, LevelFieldHeight),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };

        return field;
    }

    // Operation buttons size to text width, not stretching across the column.
    private static void ConfigureTextSizedButton(StandardButton button)
    {
        button.ButtonHeight = ManageButtonHeight;
        button.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        button.SizeFlagsVertical = SizeFlags.ShrinkBegin;
    }

    /// <summary>
    /// The 320-pixel minimum width keeps the Create and Join row from collapsing inside the
    /// CenterContainer.
    /// </summary>
    private Control BuildCreateView()
    {
        var center = new CenterContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        column.CustomMinimumSize = new Vector2(320, 0);
        center.AddChild(column);

        var buttons = new HBoxContainer();
        buttons.Alignment = BoxContainer.AlignmentMode.Center;
        buttons.AddThemeConstantOverride("separation", 12);
        column.AddChild(buttons);

        _createButton = new StandardButton { Text = GameLocale.Tr("GROUP_CREATE"), ButtonHeight = 44f };
        _createButton.Pressed += OnCreatePressed;
        buttons.AddChild(_createButton);

        _joinButton = new StandardButton { Text = GameLocale.Tr("GROUP_JOIN"), ButtonHeight = 44f };
        _joinButton.Pressed += OnJoinPressed;
        buttons.AddChild(_joinButton);

        return center;
    }

    /// <summary>
    /// Left column = level range, religion, clan, open; vertical separator;
    /// right = loot block, then manage actions, centered.
    /// </summary>
    private Control BuildManageView()
    {
        var view = new Control();
        view.SetAnchorsPreset(LayoutPreset.FullRect);
        view.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        view.SizeFlagsVertical = SizeFlags.ExpandFill;

        var columns = new HBoxContainer();
        columns.SetAnchorsPreset(LayoutPreset.FullRect);
        columns.AddThemeConstantOverride("separation", 0);
        columns.Alignment = BoxContainer.AlignmentMode.Center;
        view.AddChild(columns);

        var settingsColumn = BuildSettingsColumn();
        settingsColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        settingsColumn.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Both outer columns expand with the same stretch ratio, so they split the width left over
        // by the 18-pixel separator evenly.
        settingsColumn.SizeFlagsStretchRatio = 1f;
        columns.AddChild(settingsColumn);

        columns.AddChild(CreateVerticalSeparator());

        var lootAndActions = BuildLootAndActionsColumn();
        var lootColumn = new CenterContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            SizeFlagsStretchRatio = 1f
        };
        lootColumn.AddChild(lootAndActions);
        columns.AddChild(lootColumn);

        // Deferred so it runs after the form controls are in the tree. WireSettingsChanged still
        // checks that the inner input exists before subscribing.
        Callable.From(WireSettingsChanged).CallDeferred();
        return view;
    }

    /// <summary>
    /// Builds the form top to bottom: title, level range, five religion toggles, three clan
    /// buttons, the open checkbox and Apply.
    /// </summary>
    private VBoxContainer BuildSettingsColumn()
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", ManageSectionSeparation);
        column.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        column.SizeFlagsVertical = SizeFlags.ShrinkBegin;

        column.AddChild(MakeSectionTitle("GROUP_SETTINGS_TITLE"));

        var levelRow = new HBoxContainer();
        levelRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        levelRow.Alignment = BoxContainer.AlignmentMode.Center;
        levelRow.AddThemeConstantOverride("separation", 8);
        column.AddChild(levelRow);

        var minLabel = new Label { Text = GameLocale.Tr("GROUP_MIN_LEVEL") };
        StyleLevelLabel(minLabel);
        levelRow.AddChild(minLabel);
        _minLevelInput = CreateLevelInput();
        // Equal widths for both level fields.
        _minLevelInput.SizeFlagsStretchRatio = 1f;
        levelRow.AddChild(_minLevelInput);

        var maxLabel = new Label { Text = GameLocale.Tr("GROUP_MAX_LEVEL") };
        StyleLevelLabel(maxLabel);
        levelRow.AddChild(maxLabel);
        _maxLevelInput = CreateLevelInput();
        _maxLevelInput.SizeFlagsStretchRatio = 1f;
        levelRow.AddChild(_maxLevelInput);

        column.AddChild(MakeSectionTitle("GROUP_RELIGION_TITLE"));

        var religionRow = new HBoxContainer();
        // The clan row reuses the religion gap so both button rows line up visually.
        religionRow.AddThemeConstantOverride("separation", ReligionButtonGap);
        column.AddChild(religionRow);

        // Religion icons come from the group religion icon catalog.
        _neutralToggle = AddReligionToggleButton(religionRow, "GROUP_REL_NEUTRAL", GroupReligionIconCatalog.GetNeutral());
        _sunToggle = AddReligionToggleButton(religionRow, "GROUP_REL_SUN", GroupReligionIconCatalog.GetSun());
        _moonToggle = AddReligionToggleButton(religionRow, "GROUP_REL_MOON", GroupReligionIconCatalog.GetMoon());
        _orderToggle = AddReligionToggleButton(religionRow, "GROUP_REL_ORDER", GroupReligionIconCatalog.GetOrder());
        _chaosToggle = AddReligionToggleButton(religionRow, "GROUP_REL_CHAOS", GroupReligionIconCatalog.GetChaos());

        column.AddChild(MakeSectionTitle("GROUP_CLAN_TITLE"));

        var clanRow = new HBoxContainer();
        clanRow.AddThemeConstantOverride("separation", ReligionButtonGap);
        column.AddChild(clanRow);
        _clanAllToggle = AddToggleButton(clanRow, "GROUP_CLAN_ALL");
        _clanOnlyToggle = AddToggleButton(clanRow, "GROUP_CLAN_ONLY");
        _allyToggle = AddToggleButton(clanRow, "GROUP_CLAN_ALLY");

        _openGroupCheck = new FormCheckBox
        {
            Text = GameLocale.Tr("GROUP_OPEN"),
            FontSize = OpenGroupCheckFontSize,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        column.AddChild(_openGroupCheck);

        var applyRow = new HBoxContainer();
        applyRow.AddThemeConstantOverride("separation", 0);
        column.AddChild(applyRow);
        _applyButton = new StandardButton { Text = GameLocale.Tr("GROUP_APPLY") };
        ConfigureTextSizedButton(_applyButton);
        _applyButton.Pressed += OnApplySettingsPressed;
        applyRow.AddChild(_applyButton);

        return column;
    }

    /// <summary>
    /// The upper block holds three loot modes that send chat commands. The lower block holds kick,
    /// transfer and disband, which go through named handlers.
    /// </summary>
    private VBoxContainer BuildLootAndActionsColumn()
    {
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", ManageSectionSeparation);
        root.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        root.SizeFlagsVertical = SizeFlags.ShrinkCenter;

        root.AddChild(MakeSectionTitle("GROUP_LOOT_TITLE"));

        var lootColumn = new VBoxContainer();
        lootColumn.AddThemeConstantOverride("separation", ManageBlockSeparation);
        lootColumn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        root.AddChild(lootColumn);

        _lootFfaButton = new StandardButton { Text = GameLocale.Tr("GROUP_LOOT_FFA") };
        ConfigureTextSizedButton(_lootFfaButton);
        _lootFfaButton.TooltipText = GameLocale.Tr("GROUP_LOOT_FFA_HINT");
        // The doubled backslash is a C# escape, so the chat text sent begins with a single
        // backslash.
        _lootFfaButton.Pressed += () => SendSayCommand("\\tlffa");
        AddCenteredChild(lootColumn, _lootFfaButton);

        _lootRandomButton = new StandardButton { Text = GameLocale.Tr("GROUP_LOOT_RANDOM") };
        ConfigureTextSizedButton(_lootRandomButton);
        _lootRandomButton.TooltipText = GameLocale.Tr("GROUP_LOOT_RANDOM_HINT");
        _lootRandomButton.Pressed += () => SendSayCommand("\\tlrandom");
        AddCenteredChild(lootColumn, _lootRandomButton);

        _lootLeaderButton = new StandardButton { Text = GameLocale.Tr("GROUP_LOOT_LEADER") };
        ConfigureTextSizedButton(_lootLeaderButton);
        _lootLeaderButton.TooltipText = GameLocale.Tr("GROUP_LOOT_LEADER_HINT");
        _lootLeaderButton.Pressed += () => SendSayCommand("\\tlleader");
        AddCenteredChild(lootColumn, _lootLeaderButton);

        root.AddChild(MakeSectionTitle("GROUP_MANAGE_TITLE"));

        var actionColumn = new VBoxContainer();
        actionColumn.AddThemeConstantOverride("separation", ManageBlockSeparation);
        actionColumn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        root.AddChild(actionColumn);

        // Orange marks the destructive actions, as with the Quit button in the member view.
        _kickButton = new StandardButton
        {
            Text = GameLocale.Tr("GROUP_KICK"),
            Variant = StandardButtonVariant.Orange
        };
        ConfigureTextSizedButton(_kickButton);
        _kickButton.Pressed += OnKickPressed;
        AddCenteredChild(actionColumn, _kickButton);

        _transferLeaderButton = new StandardButton { Text = GameLocale.Tr("GROUP_TRANSFER_LEADER") };
        ConfigureTextSizedButton(_transferLeaderButton);
        _transferLeaderButton.Pressed += OnTransferLeaderPressed;
        AddCenteredChild(actionColumn, _transferLeaderButton);

        _disbandButton = new StandardButton
        {
            Text = GameLocale.Tr("GROUP_DISBAND"),
            Variant = StandardButtonVariant.Orange
        };
        ConfigureTextSizedButton(_disbandButton);
        _disbandButton.Pressed += OnDisbandPressed;
        AddCenteredChild(actionColumn, _disbandButton);

        return root;
    }

    /// <summary>
    /// ConfigureTextSizedButton makes buttons shrink to the start, which would left-align them in a
    /// VBox. The wrapping centered row keeps each button at its text width, in the middle of the
    /// column.
    /// </summary>
    private static void AddCenteredChild(Container parent, Control child)
    {
        var row = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        parent.AddChild(row);
        row.AddChild(child);
    }

    private Control BuildMemberView()
    {
        var center = new CenterContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 12);
        column.CustomMinimumSize = new Vector2(320, 0);
        column.Alignment = BoxContainer.AlignmentMode.Center;
        center.AddChild(column);

        _quitButton = new StandardButton
        {
            Text = GameLocale.Tr("GROUP_QUIT"),
            Variant = StandardButtonVariant.Orange,
            ButtonHeight = 44f
        };
        _quitButton.Pressed += OnQuitPressed;
        column.AddChild(_quitButton);

        return center;
    }

    /// <summary>
    /// The texture is scaled to the full column height, and mouse input is ignored so it never
    /// intercepts clicks meant for neighbouring controls.
    /// </summary>
    private static Control CreateVerticalSeparator()
    {
        return new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/quests/container_vertical_seperator.png"),
            CustomMinimumSize = new Vector2(18, 0),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
    }

    private static Label MakeSectionTitle(string localeKey)
    {
        var title = new Label
        {
            Text = GameLocale.Tr(localeKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        StyleBodyLabel(title);
        return title;
    }

    /// <summary>
    /// Plain text toggles with a smaller font. They enforce no exclusivity of their own; that is
    /// added later through OnClanTypeToggled.
    /// </summary>
    private static StandardButton AddToggleButton(Container parent, string localeKey)
    {
        var button = new StandardButton
        {
            Text = GameLocale.Tr(localeKey),
            ToggleMode = true,
            ButtonHeight = 48f,
            FontSize = 13,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin
        };
        parent.AddChild(button);
        return button;
    }

    /// <summary>
    /// Square religion toggle; the icon is applied deferred once the button is in the tree.
    /// </summary>
    private static SmallStateButton AddReligionToggleButton(Container parent, string localeKey, Texture2D? icon)
    {
        var button = new SmallStateButton
        {
            ToggleMode = true,
            ShowToggleSelection = true,
            TooltipText = GameLocale.Tr(localeKey),
            CustomMinimumSize = new Vector2(ReligionButtonSize, ReligionButtonSize)
        };
        parent.AddChild(button);
        Callable.From(() =>
        {
            // A null icon from the catalog leaves the button with only its tooltip rather than
            // failing.
            if (icon != null)
            {
                button.SetIcon(icon);
            }
        }).CallDeferred();
        return button;
    }

    /// <summary>
    /// Every setting control re-enables Apply when edited. If the minimum-level input is not ready
    /// yet, nothing is wired, and Apply stays disabled after the first settings load.
    /// </summary>
    private void WireSettingsChanged()
    {
        if (!GodotObject.IsInstanceValid(_minLevelInput) || !GodotObject.IsInstanceValid(_minLevelInput.Input))
        {
            return;
        }

        // The changed text and toggle state are ignored; any change at all counts as an edit.
        _minLevelInput.Input.TextChanged += _ => _applyButton.Disabled = false;
        _maxLevelInput.Input.TextChanged += _ => _applyButton.Disabled = false;
        _neutralToggle.Toggled += _ => _applyButton.Disabled = false;
        _sunToggle.Toggled += _ => _applyButton.Disabled = false;
        _moonToggle.Toggled += _ => _applyButton.Disabled = false;
        _orderToggle.Toggled += _ => _applyButton.Disabled = false;
        _chaosToggle.Toggled += _ => _applyButton.Disabled = false;
        // The toggle state is discarded here too. For example, clicking the already pressed Clan
        // Only button unpresses it, then OnClanTypeToggled(1) presses it again, so one choice
        // always stays selected.
        _clanAllToggle.Toggled += _ => OnClanTypeToggled(0);
        _clanOnlyToggle.Toggled += _ => OnClanTypeToggled(1);
        _allyToggle.Toggled += _ => OnClanTypeToggled(2);
        _openGroupCheck.UserToggled += _ => _applyButton.Disabled = false;
    }

    /// <summary>
    /// Sets all three clan buttons from a single index, so exactly one ends up pressed when the
    /// index is 0, 1 or 2. Setting a button to a new value fires its Toggled handler, which
    /// re-enters here with the same index and changes nothing further.
    /// </summary>
    private void OnClanTypeToggled(int clanType)
    {
        _applyButton.Disabled = false;
        _clanAllToggle.ButtonPressed = clanType == 0;
        _clanOnlyToggle.ButtonPressed = clanType == 1;
        _allyToggle.ButtonPressed = clanType == 2;
    }

    private void RefreshAll()
    {
        // Guards calls that arrive before BuildUi has created the pages or after they were freed.
        if (!GodotObject.IsInstanceValid(_createView))
        {
            return;
        }

        var player = _world.Player;
        bool inGroup = player.InGroup;
        bool isLeader = player.IsGroupLeader;

        // Example: InGroup true and IsGroupLeader false shows only the member page. InGroup false
        // shows the create page even if the leader flag were set.
        _createView.Visible = !inGroup;
        _manageView.Visible = inGroup && isLeader;
        _memberView.Visible = inGroup && !isLeader;

        if (inGroup && isLeader)
        {
            LoadSettingsFromState();
        }

        RefreshActionButtons();
    }

    /// <summary>
    /// Assigning the toggles fires their Toggled handlers, which enable Apply. Disabling Apply must
    /// therefore stay the last step. The checkbox uses the no-notify setter so its user-toggle
    /// handler stays silent.
    /// </summary>
    private void LoadSettingsFromState()
    {
        var settings = _world.Group;
        _minLevelInput.Text = settings.MinLevel.ToString();
        _maxLevelInput.Text = settings.MaxLevel.ToString();
        _neutralToggle.ButtonPressed = settings.AllowNeutral;
        _sunToggle.ButtonPressed = settings.AllowSun;
        _moonToggle.ButtonPressed = settings.AllowMoon;
        _orderToggle.ButtonPressed = settings.AllowOrder;
        _chaosToggle.ButtonPressed = settings.AllowChaos;
        // The stored clan type goes through the same exclusive-selection logic as a click.
        OnClanTypeToggled(settings.ClanType);
        _openGroupCheck.SetPressedNoNotify(settings.IsOpen);
        _applyButton.Disabled = true;
    }

    private void RefreshActionButtons()
    {
        // Same construction guard as RefreshAll, keyed on a button that only exists after BuildUi.
        if (!GodotObject.IsInstanceValid(_kickButton))
        {
            return;
        }

        bool hasTarget = ResolveSelectedTargetId() > 0;
        // Join is computed whatever the player's own group state, but its button is only visible
        // on the create page.
        _joinButton.Disabled = !CanJoinSelectedLeader();
        _kickButton.Disabled = !hasTarget;
        _transferLeaderButton.Disabled = !hasTarget;
    }

    /// <summary>
    /// The highlighted player must be a member of our group
    /// (same GroupLeaderId as ours); kick/transfer apply to that member only.
    /// </summary>
    private int ResolveSelectedTargetId()
    {
        // Returns 0 unless we lead the group, so kick and transfer are never enabled for an
        // ordinary member.
        int leaderId = _world.Player.ID;
        if (leaderId <= 0 || !_world.Player.IsGroupLeader)
        {
            return 0;
        }

        var target = _world.SelectedEntity;
        // Rejects no selection, an invalid id, and selecting ourselves.
        if (target == null || target.PersId <= 0 || target.PersId == leaderId)
        {
            return 0;
        }

        // Example: we are 42 and the selected player 57 has GroupLeaderId 42, so the result is 57.
        // If their GroupLeaderId is 13, the result is 0.
        return (int)target.GroupLeaderId == leaderId ? target.PersId : 0;
    }

    /// <summary>
    /// Joinable: the selected entity is a group leader with a valid id.
    /// </summary>
    private bool CanJoinSelectedLeader()
    {
        var target = _world.SelectedEntity;
        return target != null && target.IsGroupLeader && target.PersId > 0;
    }

    /// <summary>
    /// Read from the session on every use instead of being cached, so handlers always see the
    /// current client.
    /// </summary>
    private GameClient Client => GameSession.Instance.ConnectDialog;

    private void OnCreatePressed()
    {
        // The buttons stay clickable while logged out; a press simply does nothing.
        if (!Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.Create(Client);
    }

    private void OnJoinPressed()
    {
        var target = _world.SelectedEntity;
        if (target == null || !target.IsGroupLeader || target.PersId <= 0 || !Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.Join(Client, target.PersId);
    }

    private void OnQuitPressed()
    {
        if (!Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.Quit(Client);
    }

    private void OnKickPressed()
    {
        // The target is resolved again at press time, so a selection that changed since the last
        // refresh is still validated.
        int target = ResolveSelectedTargetId();
        if (target <= 0 || !Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.Kick(Client, target);
    }

    private void OnTransferLeaderPressed()
    {
        int target = ResolveSelectedTargetId();
        if (target <= 0 || !Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.ChangeLeader(Client, target);
    }

    private void OnDisbandPressed()
    {
        if (!Client.IsLoggedIn)
        {
            return;
        }

        GroupCommands.Close(Client);
    }

    private void OnApplySettingsPressed()
    {
        if (!Client.IsLoggedIn)
        {
            return;
        }

        // DigitsOnly keeps signs out, but empty text or a number too large for int makes TryParse
        // fail, and the level falls back to 0.
        int minLevel = int.TryParse(_minLevelInput.Text, out int parsedMin) ? parsedMin : 0;
        int maxLevel = int.TryParse(_maxLevelInput.Text, out int parsedMax) ? parsedMax : 0;
        // When several clan buttons are pressed, ally wins over clan only, which wins over all.
        // OnClanTypeToggled normally keeps just one pressed.
        int clanType = _allyToggle.ButtonPressed ? 2 : (_clanOnlyToggle.ButtonPressed ? 1 : 0);

        GroupCommands.SetLevels(
            Client,
            minLevel,
            maxLevel,
            _neutralToggle.ButtonPressed,
            _sunToggle.ButtonPressed,
            _moonToggle.ButtonPressed,
            _orderToggle.ButtonPressed,
            _chaosToggle.ButtonPressed,
            clanType,
            _openGroupCheck.ButtonPressed);

        // Only the command is sent; the form keeps its values until a player change or a
        // visible-tab refresh reloads the stored group state.
        _applyButton.Disabled = true;
    }

    private void SendSayCommand(string command)
    {
        if (!Client.IsLoggedIn)
        {
            return;
        }

        // Queued as a "say" command with the chat text as its single argument.
        Client.AddCommand("say", new[] { command });
    }
}
