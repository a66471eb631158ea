using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.UI;

/// <summary>酒馆布告栏：任务列表页 + 可接受任务的详情页。</summary>
public partial class BulletinBoardPanel : Control, IConsumesPanelClose, IUiResizeAware
{
    private const int TitleFontSize = 18;
    private const int BodyFontSize = 14;
    private const int BuyFontSize = 13;
    private const float BuyButtonHeight = 48f;
    private const float ActionButtonWidth = 168f;
    private const float ActionButtonHeight = 48f;

    private static readonly Color TitleColor = new(0.95f, 0.90f, 0.78f);
    private static readonly Color BodyColor = new(0.92f, 0.88f, 0.78f);
    private static readonly Color MutedColor = new(0.78f, 0.74f, 0.66f);
    private static readonly Color InkColor = new(0.16f, 0.09f, 0.04f);

    private BulletinBoardState _board = null!;
    private GameClient _client = null!;
    private bool _showingDetail;
    private bool _forceClose;
    private int _detailId;
    private Texture2D? _statusRunning;
    private Texture2D? _statusDone;
    private Texture2D? _statusFailed;

    private Control _listPage = null!;
    private Control _detailPage = null!;
    private Label _listTitle = null!;
    private Label _detailTitle = null!;
    private Label _emptyLabel = null!;
    private Label _buyCaption = null!;
    private DragPanScroll _listScroll = null!;
    private Control _listHost = null!;
    private VBoxContainer _listContent = null!;
    private float _questRowHeight = 72f;
    private int _questNameFont = 20;
    private int _questShortFont = 16;
    private float _questIconSide = 48f;
    private int _portraitScaleWaits;
    private StandardButton _goldButton = null!;
    private StandardButton _randomButton = null!;
    private StandardButton _expButton = null!;
    private HBoxContainer _buyRow = null!;
    private Control _detailHeader = null!;
    private BulletinGoalIcon _detailGoal = null!;
    private PanelContainer _detailPlate = null!;
    private Label _detailName = null!;
    private Label _detailShort = null!;
    private TextureRect _detailStatus = null!;
    private Label _detailTarget = null!;
    private Label _detailPrize = null!;
    private StandardButton _acceptButton = null!;
    private StandardButton _backButton = null!;

    public override void _Ready()
    {
        var session = GameSession.Instance;
        _board = session.World.Bulletin;
        _client = session.ConnectDialog;
        _statusRunning = GD.Load<Texture2D>("res://assets/ui/quests/status_running.png");
        _statusDone = GD.Load<Texture2D>("res://assets/ui/quests/status_done.png");
        _statusFailed = GD.Load<Texture2D>("res://assets/ui/quests/status_failed.png");

        SetAnchorsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        BuildListPage();
        BuildDetailPage();
        ShowList();

        _board.Changed += OnBoardChanged;
        if (GameLocale.Instance != null) GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        Refresh();
        Callable.From(FitQuestList).CallDeferred();
    }

    public void OnUiResize()
    {
        Callable.From(FitQuestList).CallDeferred();
    }

    public override void _ExitTree()
    {
        if (_board != null) _board.Changed -= OnBoardChanged;
        if (GameLocale.Instance != null) GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
    }

    /// <summary>关闭面板时若处于详情页，则先返回列表，不关闭整个面板。</summary>
    public bool TryConsumeClose()
    {
        if (_forceClose || !_showingDetail) return false;
        ShowList();
        return true;
    }

    public void AllowClose() => _forceClose = true;

    private void BuildListPage()
    {
        _listPage = new VBoxContainer();
        _listPage.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _listPage.SizeFlagsVertical = SizeFlags.ExpandFill;
        _listPage.SetAnchorsPreset(LayoutPreset.FullRect);
        _listPage.AddThemeConstantOverride("separation", 8);
        AddChild(_listPage);

        _listTitle = CreateTitle();
        _listPage.AddChild(_listTitle);

        _listHost = new Control
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _listPage.AddChild(_listHost);

        _listScroll = new DragPanScroll
        {
            PanOverChildContent = true,
            FitParentWidth = true,
        };
        _listScroll.SetAnchorsPreset(LayoutPreset.FullRect);
        _listHost.AddChild(_listScroll);

        _listContent = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _listContent.AddThemeConstantOverride("separation", Mathf.RoundToInt(6f));
        _listScroll.AddChild(_listContent);

        _emptyLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _emptyLabel.SetAnchorsPreset(LayoutPreset.FullRect);
        _emptyLabel.OffsetLeft = 16f;
        _emptyLabel.OffsetRight = -16f;
        _emptyLabel.AddThemeFontSizeOverride("font_size", BodyFontSize);
        _emptyLabel.AddThemeColorOverride("font_color", BodyColor);
        _listHost.AddChild(_emptyLabel);

        _buyCaption = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _buyCaption.AddThemeFontSizeOverride("font_size", BodyFontSize);
        _buyCaption.AddThemeColorOverride("font_color", MutedColor);
        _listPage.AddChild(_buyCaption);

        _buyRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        _buyRow.AddThemeConstantOverride("separation", 8);
        _listPage.AddChild(_buyRow);

        _goldButton = CreateBuyButton(1);
        _randomButton = CreateBuyButton(0);
        _expButton = CreateBuyButton(2);
        _buyRow.AddChild(_goldButton);
        _buyRow.AddChild(_randomButton);
        _buyRow.AddChild(_expButton);
    }

    private void BuildDetailPage()
    {
        _detailPage = new VBoxContainer
        {
            Visible = false,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _detailPage.SetAnchorsPreset(LayoutPreset.FullRect);
        _detailPage.AddThemeConstantOverride("separation", 8);
        AddChild(_detailPage);

        _detailTitle = CreateTitle();
        _detailPage.AddChild(_detailTitle);

        _detailHeader = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        _detailHeader.AddThemeConstantOverride("separation", 8);
        _detailHeader.GuiInput += OnDetailHeaderInput;
        _detailPage.AddChild(_detailHeader);

        _detailGoal = new BulletinGoalIcon { SizeFlagsVertical = SizeFlags.ShrinkCenter };
        _detailHeader.AddChild(_detailGoal);

        _detailPlate = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        _detailHeader.AddChild(_detailPlate);
        var plateRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        plateRow.AddThemeConstantOverride("separation", 6);
        _detailPlate.AddChild(plateRow);
        var titleColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        titleColumn.AddThemeConstantOverride("separation", 0);
        plateRow.AddChild(titleColumn);

        _detailName = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _detailName.AddThemeFontSizeOverride("font_size", _questNameFont);
        _detailName.AddThemeColorOverride("font_color", InkColor);
        _detailName.AddThemeFontOverride("font", BulletinBoardRow.BoldFont());
        titleColumn.AddChild(_detailName);

        _detailShort = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _detailShort.AddThemeFontSizeOverride("font_size", _questShortFont);
        _detailShort.AddThemeColorOverride("font_color", InkColor);
        titleColumn.AddChild(_detailShort);

        _detailStatus = new TextureRect
        {
            CustomMinimumSize = new Vector2(26f, 26f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        plateRow.AddChild(_detailStatus);

        var splitRow = new HBoxContainer();
        splitRow.AddThemeConstantOverride("separation", 12);
        _detailPage.AddChild(splitRow);
        _detailTarget = CreateSplitLabel();
        _detailPrize = CreateSplitLabel();
        splitRow.AddChild(_detailTarget);
        splitRow.AddChild(_detailPrize);

        var actionRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        actionRow.AddThemeConstantOverride("separation", 24);
        _detailPage.AddChild(actionRow);

        _acceptButton = new StandardButton
        {
            Variant = StandardButtonVariant.Green,
            FontSize = 15,
            ButtonHeight = ActionButtonHeight,
            FixedWidth = ActionButtonWidth,
        };
        _acceptButton.Pressed += OnAcceptPressed;
        actionRow.AddChild(_acceptButton);

        _backButton = new StandardButton
        {
            Variant = StandardButtonVariant.Gray,
            FontSize = 15,
            ButtonHeight = ActionButtonHeight,
            FixedWidth = ActionButtonWidth,
        };
        _backButton.Pressed += ShowList;
        actionRow.AddChild(_backButton);
    }

    /// <summary>购买按钮：灰色样式，自动换行填满等宽列。</summary>
    private StandardButton CreateBuyButton(int rewardType)
    {
        var button = new StandardButton
        {
            Variant = StandardButtonVariant.Gray,
            FontSize = BuyFontSize,
            ButtonHeight = BuyButtonHeight,
            LockWidth = true,
            Autowrap = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        button.Pressed += () => OnBuyPressed(rewardType);
        return button;
    }

    private Label CreateTitle()
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", TitleFontSize);
        label.AddThemeColorOverride("font_color", TitleColor);
        label.AddThemeFontOverride("font", BulletinBoardRow.BoldFont());
        return label;
    }

    private Label CreateSplitLabel()
    {
        var label = new Label
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", BodyFontSize);
        label.AddThemeColorOverride("font_color", BodyColor);
        label.AddThemeFontOverride("font", BulletinBoardRow.BoldFont());
        label.CustomMinimumSize = new Vector2(0f, 48f);
        return label;
    }

    private void OnBoardChanged() => Refresh();

    private void OnLocaleChanged() => Refresh();

    private void Refresh()
    {
        if (!IsInsideTree()) return;
        RefreshChrome();
        RefreshList();
        RefreshBuyBar();
        if (_showingDetail) RefreshDetail();
        Callable.From(FitQuestList).CallDeferred();
    }

    private void FitQuestList()
    {
        if (!IsInsideTree() || _listHost == null || !GodotObject.IsInstanceValid(_listHost)) return;
        ApplyPortraitTextSharpness();
        float rowHeight;
        int nameFont;
        int shortFont;
        float iconSide;
        if (!UiMetrics.IsMobilePlatform())
        {
            // 桌面保持固定 72px 列表；移动端按可用高度铺满五行。
            rowHeight = 72f;
            nameFont = 20;
            shortFont = 16;
            iconSide = 48f;
        }
        else if (!TryMeasureMobileRow(out rowHeight, out nameFont, out shortFont, out iconSide))
        {
            return;
        }
        if (Mathf.IsEqualApprox(_questRowHeight, rowHeight) && _questNameFont == nameFont
            && _questShortFont == shortFont && Mathf.IsEqualApprox(_questIconSide, iconSide))
        {
            return;
        }
        _questRowHeight = rowHeight;
        _questNameFont = nameFont;
        _questShortFont = shortFont;
        _questIconSide = iconSide;
        ApplyQuestMetrics();
    }

    /// <summary>竖屏布局时对本面板及其外壳链启用随缩放过采样，避免放大后文字模糊。</summary>
    private void ApplyPortraitTextSharpness()
    {
        var oversample = PortraitUi.IsPortraitLayout(this)
            ? CanvasItem.OversamplingWithScaleEnum.Enabled
            : CanvasItem.OversamplingWithScaleEnum.Disabled;
        OversamplingWithScale = oversample;
        for (Node? node = GetParent(); node != null; node = node.GetParent())
        {
            if (node is CanvasItem item) item.OversamplingWithScale = oversample;
            if (node is SlidePanelShell) break;
        }
    }

    private bool PortraitShellScaleReady()
    {
        if (!PortraitUi.IsPortraitLayout(this)) return true;
        SlidePanelShell? shell = null;
        for (Node? node = GetParent(); node != null; node = node.GetParent())
        {
            if (node is SlidePanelShell hostedShell)
            {
                shell = hostedShell;
                break;
            }
        }
        if (shell == null) return true;

        // 外壳的缩放尚未达到竖屏内容缩放时，测得的高度不可信。
        float required = PortraitUi.ContentScale;
        return required <= 1.01f || shell.Scale.Y >= required * 0.9f;
    }

    /// <summary>用真实列表区高度替代 ScrollContainer 那套错误的最小高度公式。</summary>
    private float ListAreaHeight()
    {
        float titleHeight = ControlHeight(_listTitle);
        int separatedRows = 1;
        if (_buyCaption.Visible)
        {
            titleHeight += ControlHeight(_buyCaption);
            separatedRows++;
        }
        if (_buyRow.Visible)
        {
            titleHeight += Mathf.Max(ControlHeight(_buyRow), BuyButtonHeight);
            separatedRows++;
        }
        return Size.Y - titleHeight - 8f * separatedRows;
    }

    private static float ControlHeight(Control control)
    {
        float actualHeight = control.Size.Y;
        return actualHeight > 1f ? actualHeight : control.GetCombinedMinimumSize().Y;
    }

    private bool TryMeasureMobileRow(out float rowHeight, out int nameFont,
        out int shortFont, out float iconSide)
    {
        rowHeight = _questRowHeight;
        nameFont = _questNameFont;
        shortFont = _questShortFont;
        iconSide = _questIconSide;
        if (!PortraitShellScaleReady())
        {
            if (_portraitScaleWaits >= 3) return false;
            _portraitScaleWaits++;
            Callable.From(FitQuestList).CallDeferred();
            return false;
        }
        _portraitScaleWaits = 0;
        const int rows = 5;
        const int gaps = rows - 1;
        float availableHeight = ListAreaHeight();
        if (availableHeight < 80f) return false;
        // 列表内容的 6px 分隔只存在 N-1 个内部缝中。
        float separators = 6f * gaps;
        rowHeight = (availableHeight - 2f - separators) / rows;
        if (rowHeight < 36f) return false;
        float textHeight = Mathf.Max(36f, rowHeight - 14f);
        if (PortraitUi.IsPortraitLayout(this))
        {
            nameFont = Mathf.Clamp(Mathf.RoundToInt(textHeight * 0.46f), 20, 84);
            shortFont = Mathf.Clamp(Mathf.RoundToInt(textHeight * 0.36f), 16, 68);
        }
        else
        {
            nameFont = Mathf.Clamp(Mathf.RoundToInt(textHeight / 3.1f), 20, 56);
            shortFont = Mathf.Clamp(Mathf.RoundToInt(nameFont * 0.78f), 16, 44);
        }
        iconSide = Mathf.Clamp(rowHeight - 12f, 48f, 112f);
        return true;
    }

    private void ApplyQuestMetrics()
    {
        foreach (var child in _listContent.GetChildren())
        {
            if (child is BulletinBoardRow row)
                row.ApplyMetrics(_questRowHeight, _questNameFont, _questShortFont, _questIconSide);
        }
        var oversample = PortraitUi.IsPortraitLayout(this)
            ? CanvasItem.OversamplingWithScaleEnum.Enabled
            : CanvasItem.OversamplingWithScaleEnum.Disabled;
        _detailName.OversamplingWithScale = oversample;
        _detailShort.OversamplingWithScale = oversample;
        _detailName.AddThemeFontSizeOverride("font_size", _questNameFont);
        _detailShort.AddThemeFontSizeOverride("font_size", _questShortFont);
        _detailGoal.CustomMinimumSize = new Vector2(_questIconSide, _questIconSide);
        float statusSide = BulletinBoardRow.StatusIconSide(_questRowHeight);
        _detailStatus.CustomMinimumSize = new Vector2(statusSide, statusSide);
    }

    private void RefreshChrome()
    {
        string title = GameLocale.Tr("BOARD_TITLE");
        _listTitle.Text = title;
        _detailTitle.Text = title;
        _emptyLabel.Text = GameLocale.Tr("BOARD_EMPTY");
        _backButton.Text = GameLocale.Tr("BOARD_BTN_BACK");
        _goldButton.Text = GameLocale.Tr("BOARD_BTN_GOLD");
        _goldButton.TooltipText = GameLocale.Tr("BOARD_HINT_GOLD");
        _randomButton.Text = GameLocale.Tr("BOARD_BTN_RANDOM");
        _randomButton.TooltipText = GameLocale.Tr("BOARD_HINT_RANDOM");
        _expButton.Text = GameLocale.Tr("BOARD_BTN_EXP");
        _expButton.TooltipText = GameLocale.Tr("BOARD_HINT_EXP");
    }

    private void RefreshList()
    {
        foreach (var child in _listContent.GetChildren())
        {
            _listContent.RemoveChild(child);
            child.QueueFree();
        }

        foreach (var mission in _board.Missions)
        {
            var row = new BulletinBoardRow();
            row.ApplyMetrics(_questRowHeight, _questNameFont, _questShortFont, _questIconSide);
            row.Selected += OnMissionSelected;
            row.Configure(mission, StatusTexture(mission.Status));
            _listContent.AddChild(row);
        }

        _listScroll.Visible = _board.HasOffers;
        _emptyLabel.Visible = !_board.HasOffers;
    }

    private void RefreshBuyBar()
    {
        int available = _board.AvailableCount;
        bool visible = available > 0;
        _buyCaption.Visible = visible;
        _buyRow.Visible = visible;
        if (!visible) return;

        _buyCaption.Text = _board.GoldCost > 0
            ? GameLocale.TrFormat("BOARD_BUY_GOLD", available, _board.GoldCost)
            : GameLocale.TrFormat("BOARD_BUY_FREE", available);
    }

    private void RefreshDetail()
    {
        var mission = _board.Find(_detailId);
        if (mission == null) { ShowList(); return; }
        BindDetail(mission);
    }

    private void BindDetail(BulletinMission mission)
    {
        ApplyQuestMetrics();
        _detailGoal.Goal = mission.Goal;
        _detailPlate.AddThemeStyleboxOverride("panel",
            BulletinBoardRow.CreatePlate(mission.Complexity));
        _detailName.Text = mission.Name;
        _detailShort.Text = mission.ShortInfo;
        _detailShort.Visible = mission.ShortInfo.Length > 0;
        var statusTexture = StatusTexture(mission.Status);
        _detailStatus.Texture = statusTexture;
        _detailStatus.Visible = statusTexture != null;

        _detailTarget.Text = mission.Target;
        _detailPrize.Text = $"{GameLocale.Tr("BOARD_REWARD")}:\n{mission.Prize}";

        if (mission.Status == 0)
        {
            _acceptButton.Text = GameLocale.Tr("QUEST_BTN_ACCEPT");
            _acceptButton.Enabled = true;
        }
        else
        {
            _acceptButton.Text = GameLocale.Tr("BOARD_BTN_DECLINE");
            // 只有进行中的任务可以取消。
            _acceptButton.Enabled = mission.Status == 1;
        }
    }

    private void OnMissionSelected(int id)
    {
        var mission = _board.Find(id);
        if (mission == null) return;
        _detailId = id;
        _showingDetail = true;
        BindDetail(mission);
        _listPage.Visible = false;
        _detailPage.Visible = true;
    }

    private void OnDetailHeaderInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left
            && mouse.Pressed)
        {
            ShowList();
        }
    }

    private void OnAcceptPressed()
    {
        var mission = _board.Find(_detailId);
        ShowList();
        if (mission == null || mission.Id <= 0) return;

        if (mission.Status == 0)
        {
            _client.AcceptBarMission(mission.Id);
        }
        else if (mission.Status == 1)
        {
            _client.CancelQuest((uint)mission.Id);
            _board.MarkFailed(mission.Id);
        }
    }

    private void OnBuyPressed(int rewardType) => _client.BuyBarMissions(rewardType);

    private void ShowList()
    {
        _showingDetail = false;
        if (!GodotObject.IsInstanceValid(_listPage)) return;
        _listPage.Visible = true;
        _detailPage.Visible = false;
    }

    private Texture2D? StatusTexture(int status) => status switch
    {
        1 => _statusRunning,
        2 => _statusDone,
        3 => _statusFailed,
        _ => null,
    };
}
