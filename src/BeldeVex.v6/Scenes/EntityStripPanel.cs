/*
 * Hosts two entity strips and a left rail of mode buttons, and lays them out for one of three
 * views: nearby only, group only, or both. The nearby strip comes from the scene, while the group
 * strip, the frames, the chevrons and the rail are built in code during _Ready. World, clan and
 * locale events call RefreshStrip, which refills both entity lists, pushes them to the strips,
 * updates the button faces and re-runs the layout. Strip events are passed on to listeners,
 * selection is kept to one strip at a time, and the Both choice is saved and restored per
 * character key.
 */
using Godot;
using System.Collections.Generic;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Storage;
using BeldeVex.UI;

namespace BeldeVex.Scenes;

public partial class EntityStripPanel: Control
{
	/// <summary>列表条目面板最小高度 = 卡片布局高度 + 上下栏边距 + 纵向内边距。</summary>
	public static float MinBandHeight => NearbyEntityCard.LayoutHeight() + 16 + 8;
	/// <summary>
	/// The rail frame spans x from Pad to Pad + RailWidth (4 to 76), and PlaceColumns starts the
	/// lists at x 82, which leaves a 6 px gap.
	/// </summary>
	private const float RailWidth = 72;
	private const float Pad = 4;
	private const float ListGap = 8;

	public const float RemovedTitleHeight = 22;

	/// <summary>
	/// Key whose stored view was last applied; ApplyStoredView acts only when the current key
	/// differs, so repeated PlayerChanged events for the same character keep the chosen view.
	/// </summary>
	private string _characterKey = "";

	/// <summary>
	/// Width taken from the right edge of a strip whenever its chevron is shown.
	/// </summary>
	private const float ChevronWidth = 32;

	private const float ModeButtonSize = 60;

	private const float RailInset = 6;

	private const float ModeIconSize = 42;

	/// <summary>
	/// Draws the rail and the portrait group-row button above the list frames and strips.
	/// </summary>
	private const int RailZIndex = 5;

	/// <summary>
	/// Buffers reused on every refresh: cleared, refilled by EntityListFilter, then handed to the
	/// strips.
	/// </summary>
	private readonly List<EntityBrief> _nearbyEntities = new();
	private readonly List<EntityBrief> _groupEntities = new();
	private NearbyEntityStrip _strip = null!;
	private NearbyEntityStrip _groupStrip = null!;
	private Button _modeToggle = null!;
	private VBoxContainer _rail = null!;
	private V6DarkBand _railFrame = null!;
	private V6ModeButton _groupButton = null!;
	private V6ModeButton _bothButton = null!;
	private V6ModeButton _groupRowButton = null!;
	private V6DarkBand _nearbyFrame = null!;
	private V6DarkBand _groupFrame = null!;
	private TextureButton _chevron = null!;
	private TextureButton _groupChevron = null!;
	/// <summary>
	/// Set while LayoutChrome runs, so overflow events raised by resizing a strip do not start a
	/// nested layout.
	/// </summary>
	private bool _layingOut;
	private EntityListView _view;
	/// <summary>
	/// True only while ApplyStoredView calls SetView, so restoring a view does not write it
	/// straight back to storage.
	/// </summary>
	private bool _applyingStoredView;

	/// <summary>附近实体可交互列表。</summary>
	public NearbyEntityStrip Strip => _strip;

	/// <summary>
	/// True only in the group-only view; in Both this is false and ShowsBothRows is true.
	/// </summary>
	public bool ShowGroup => _view == EntityListView.Group;
	public bool ShowsBothRows => _view == EntityListView.Both;
	/// <summary>
	/// Raised after every SetView, including the view restored when the character changes.
	/// </summary>
	public event System.Action? ViewChanged;

	/// <summary>最近一次触控交互（单击/长按/双击）是否发生在附近行且当前不是仅组队视图。</summary>
	public bool LastInteractionAllowsAttack { get; private set; }

	/// <summary>
	/// Raised with null only when neither strip still holds a selection.
	/// </summary>
	public event System.Action<EntityBrief?>? SelectionChanged;
	public event System.Action<EntityBrief, Vector2>? EntityTapped;
	public event System.Action<EntityBrief, Vector2>? EntityContextMenuRequested;
	public event System.Action<EntityBrief, Vector2>? EntityDoubleTapped;

	/// <summary>返回 true 表示当前帧的拖拽/长按不应进入滚动条列表。</summary>
	public System.Func<bool>? BlockGestures
	{
		// Forwards the callback to both strips; _strip is used without a null check, so this must
		// not be set before _Ready.
		set
		{
			_strip.BlockGestures = value;
			if (_groupStrip != null)
				_groupStrip.BlockGestures = value;
		}
	}

	/// <summary>
	/// Does nothing before the node is ready or in Both view; otherwise flips between Nearby and
	/// Group.
	/// </summary>
	public void ToggleListMode()
	{
		if (!IsNodeReady() || _view == EntityListView.Both)
			return;
		SetView(_view == EntityListView.Group ? EntityListView.Nearby : EntityListView.Group);
	}

	public override void _Ready()
	{
		_strip = GetNode<NearbyEntityStrip>("%EntitiesStrip");
		_modeToggle = GetNode<Button>("%ModeToggle");
		// The scene's toggle is hidden and ignores input; the rail buttons built in BuildChrome
		// take its place.
		_modeToggle.Visible = false;
		_modeToggle.MouseFilter = MouseFilterEnum.Ignore;

		// The group strip is built in code and given an EntitiesRow HBoxContainer child with 8 px
		// spacing.
		_groupStrip = new NearbyEntityStrip { Name = "GroupStrip", ClipContents = true, MouseFilter = MouseFilterEnum.Stop };
		var groupRow = new HBoxContainer { Name = "EntitiesRow", MouseFilter = MouseFilterEnum.Ignore };
		groupRow.AddThemeConstantOverride("separation", 8);
		groupRow.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		_groupStrip.AddChild(groupRow);

		// The chrome is built before the group strip is added, so the group strip comes later in
		// child order than the frames.
		BuildChrome();
		AddChild(_groupStrip);

		// Lets either strip give up a drag or long press that starts over a visible mode button.
		_strip.YieldGestureAt = ModeButtonClaimsPoint;
		_groupStrip.YieldGestureAt = ModeButtonClaimsPoint;

		WireStrip(_strip);
		WireStrip(_groupStrip);
		_strip.HorizontalOverflowChanged += OnStripOverflowChanged;
		_groupStrip.HorizontalOverflowChanged += OnStripOverflowChanged;
		GameLocale.Instance.LocaleChanged += UpdateTexts;
		GameSession.Instance.World.Clans.Changed += OnClanRegistryChanged;
		GameSession.Instance.World.Clans.ClanImageChanged += OnClanImageChanged;
		GameSession.Instance.World.PlayerChanged += OnPlayerChanged;
		// Runs before the first RefreshStrip so that refresh already uses the restored view.
		ApplyStoredView();
		UpdateTexts();
		RefreshStrip();
		TextureFilter = TextureFilterEnum.Linear;
		Resized += LayoutChrome;
		// Deferred because Size may still be zero here, and LayoutChrome returns early when either
		// dimension is under 1.
		CallDeferred(nameof(LayoutChrome));
	}

	public override void _ExitTree()
	{
		if (_strip != null)
			_strip.HorizontalOverflowChanged -= OnStripOverflowChanged;
		if (_groupStrip != null)
			_groupStrip.HorizontalOverflowChanged -= OnStripOverflowChanged;
		if (GameLocale.Instance != null)
			GameLocale.Instance.LocaleChanged -= UpdateTexts;
		var world = GameSession.Instance?.World;
		if (world != null)
		{
			world.Clans.Changed -= OnClanRegistryChanged;
			world.Clans.ClanImageChanged -= OnClanImageChanged;
			world.PlayerChanged -= OnPlayerChanged;
		}
	}

	private void OnPlayerChanged()
	{
		ApplyStoredView();
	}

	/// <summary>
	/// Reads the view for a newly seen character key: Both if it was stored, otherwise Nearby, so a
	/// group-only view is never restored. An empty key always gives Nearby.
	/// </summary>
	private void ApplyStoredView()
	{
		var id = CurrentCharacterKey();
		if (id == _characterKey)
			return;
		_characterKey = id;
		var wantsBoth = !string.IsNullOrEmpty(id) && EntityStripViewStore.LoadBoth(id);
		_applyingStoredView = true;
		SetView(wantsBoth ? EntityListView.Both : EntityListView.Nearby);
		_applyingStoredView = false;
	}

	private static string CurrentCharacterKey()
	{
		var world = GameSession.Instance?.World;
		return world == null ? "" : ClientDataPaths.BuildCharacterKey(world.AccountLogin, world.Player.ID);
	}

	/// <summary>
	/// Saves only whether the view is Both, so Nearby and Group are both stored as false. Nothing
	/// is written while a stored view is being applied or when no key is known.
	/// </summary>
	private void SaveBoth()
	{
		if (_applyingStoredView || string.IsNullOrEmpty(_characterKey))
			return;
		EntityStripViewStore.SaveBoth(_characterKey, _view == EntityListView.Both);
	}

	private void OnClanRegistryChanged()
	{
		RefreshStrip();
	}

	private void OnClanImageChanged(uint _)
	{
		RefreshStrip();
	}

	/// <summary>
	/// The group strip gets new entities only when its list is on screen; in Nearby view it keeps
	/// its old list until SetView switches views and refreshes again.
	/// </summary>
	public void RefreshStrip()
	{
		var w = GameSession.Instance.World;
		_nearbyEntities.Clear();
		_groupEntities.Clear();
		EntityListFilter.AddNearbyEntities(_nearbyEntities, w.Entities, w.Player.ID, w.Player.GroupLeaderId);
		EntityListFilter.AddGroupEntities(_groupEntities, w.Entities, w.Player.ID, w.Player.GroupLeaderId);
		_strip.SetEntities(_nearbyEntities);
		if (_view != EntityListView.Nearby)
			_groupStrip.SetEntities(_groupEntities);
		UpdateTexts();
		LayoutChrome();
	}

	public void RefreshCardHighlights()
	{
		_strip.RefreshCardHighlights();
		_groupStrip.RefreshCardHighlights();
	}

	public void RefreshAvatarMarks()
	{
		_strip.RefreshAvatarMarks();
		_groupStrip.RefreshAvatarMarks();
	}

	public void RefreshCardLayouts()
	{
		_strip.RefreshCardLayouts();
		_groupStrip.RefreshCardLayouts();
	}

	public void SetPortraitGridMode(bool enabled)
	{
		_strip.SetPortraitGridMode(enabled);
		_groupStrip.SetPortraitGridMode(enabled);
	}

	/// <summary>竖屏布局切换后补齐可点击区域；组件管线未刷新时 hit-test 与绘制 rect 会脱节。</summary>
	public void EnsurePortraitHitTargets()
	{
		if (!IsNodeReady())
			return;
		MouseFilter = MouseFilterEnum.Stop;
		_strip.MouseFilter = MouseFilterEnum.Stop;
		_groupStrip.MouseFilter = MouseFilterEnum.Stop;
		_strip.CancelGesture();
		_groupStrip.CancelGesture();
		LayoutChrome();
		MoveChild(_strip, GetChildCount() - 1);
		MoveChild(_groupStrip, GetChildCount() - 1);
		MoveChild(_groupRowButton, GetChildCount() - 1);
		MoveChild(_rail, GetChildCount() - 1);
	}

	/// <summary>
	/// In Both view the nearby strip advances; the group strip advances only in the group-only
	/// view.
	/// </summary>
	public void SelectNextTarget()
	{
		if (_view == EntityListView.Group)
			_groupStrip.SelectNextTarget();
		else
			_strip.SelectNextTarget();
	}

	/// <summary>
	/// The nearby strip is tested first, and the group strip only when the nearby one returns null.
	/// </summary>
	public NearbyEntityCard? HitTestCardAtGlobal(Vector2 canvasGlobal)
	{
		return _strip.HitTestCardAtGlobal(canvasGlobal) ?? _groupStrip.HitTestCardAtGlobal(canvasGlobal);
	}

	public void NotifyAvatarTextureAvailable(uint avatarId)
	{
		_strip.NotifyAvatarTextureAvailable(avatarId);
		_groupStrip.NotifyAvatarTextureAvailable(avatarId);
	}

	/// <summary>
	/// The rail frame is added before the rail so it sits behind the buttons, and the two list
	/// frames are moved to child indices 0 and 1 so they sit behind everything else.
	/// </summary>
	private void BuildChrome()
	{
		_rail = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Begin, ZIndex = RailZIndex };
		_rail.AddThemeConstantOverride("separation", 6);
		_railFrame = new V6DarkBand { Name = "RailFrame", MouseFilter = MouseFilterEnum.Ignore };
		AddChild(_railFrame);
		AddChild(_rail);

		_groupButton = new V6ModeButton
		{
			CustomMinimumSize = new Vector2(ModeButtonSize, ModeButtonSize),
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
		};
		_groupButton.Pressed += OnGroupPressed;
		_rail.AddChild(_groupButton);

		_bothButton = new V6ModeButton
		{
			CustomMinimumSize = new Vector2(ModeButtonSize, ModeButtonSize),
			SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
		};
		_bothButton.Pressed += OnBothPressed;
		_rail.AddChild(_bothButton);

		// Placed by PlaceGroupRowButton next to the lower row in portrait Both view; UpdateTexts
		// always disables it.
		_groupRowButton = new V6ModeButton
		{
			Name = "GroupRowModeButton",
			CustomMinimumSize = new Vector2(ModeButtonSize, ModeButtonSize),
			Visible = false,
			ZIndex = RailZIndex,
			MouseFilter = MouseFilterEnum.Stop,
		};
		AddChild(_groupRowButton);

		_nearbyFrame = new V6DarkBand { Name = "NearbyFrame", MouseFilter = MouseFilterEnum.Ignore };
		_groupFrame = new V6DarkBand { Name = "GroupFrame", MouseFilter = MouseFilterEnum.Ignore };
		AddChild(_nearbyFrame);
		AddChild(_groupFrame);
		MoveChild(_nearbyFrame, 0);
		MoveChild(_groupFrame, 1);

		_chevron = MakeChevron(_strip);
		_groupChevron = MakeChevron(_groupStrip);
		AddChild(_chevron);
		AddChild(_groupChevron);
	}

	private static TextureButton MakeChevron(NearbyEntityStrip strip)
	{
		var chevron = new TextureButton
		{
			IgnoreTextureSize = true,
			TextureNormal = V6Ui.IconChevronRight,
			StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand,
			Visible = false,
		};
		// Each press scrolls the strip captured in this closure by 83 px.
		chevron.Pressed += () => strip.ScrollBy(83);
		return chevron;
	}

	private void WireStrip(NearbyEntityStrip strip)
	{
		// Each handler captures its own strip, so the source is known when a relayed event needs
		// it.
		strip.SelectionChanged += (entity) => OnStripSelected(strip, entity);
		strip.EntityTapped += (entity, pos) =>
		{
			LastInteractionAllowsAttack = AllowsAttackFrom(strip);
			EntityTapped?.Invoke(entity, pos);
		};
		strip.EntityContextMenuRequested += (entity, pos) =>
		{
			LastInteractionAllowsAttack = AllowsAttackFrom(strip);
			EntityContextMenuRequested?.Invoke(entity, pos);
		};
		strip.EntityDoubleTapped += (entity, pos) =>
		{
			LastInteractionAllowsAttack = AllowsAttackFrom(strip);
			EntityDoubleTapped?.Invoke(entity, pos);
		};
	}

	/// <summary>
	/// A non-null selection clears the other strip and is reported. A null selection is reported
	/// only if the other strip has nothing selected, so clearing one strip does not drop a
	/// selection still held by the other.
	/// </summary>
	private void OnStripSelected(NearbyEntityStrip source, EntityBrief? entity)
	{
		if (entity != null)
		{
			Other(source).ClearSelection(false);
			SelectionChanged?.Invoke(entity);
			return;
		}

		if (Other(source).SelectedEntity != null)
			return;
		SelectionChanged?.Invoke(null);
	}

	private NearbyEntityStrip Other(NearbyEntityStrip source)
	{
		return source == _strip ? _groupStrip : _strip;
	}

	/// <summary>
	/// Attacks are allowed only from the nearby strip, and never in the group-only view.
	/// </summary>
	private bool AllowsAttackFrom(NearbyEntityStrip strip)
	{
		return _view != EntityListView.Group && strip == _strip;
	}

	/// <summary>
	/// Ignored in Both view, where UpdateTexts also disables this button.
	/// </summary>
	private void OnGroupPressed()
	{
		if (_view == EntityListView.Both)
			return;
		SetView(_view == EntityListView.Group ? EntityListView.Nearby : EntityListView.Group);
	}

	/// <summary>
	/// Leaving Both always returns to Nearby, even if Group was shown before.
	/// </summary>
	private void OnBothPressed()
	{
		SetView(_view == EntityListView.Both ? EntityListView.Nearby : EntityListView.Both);
	}

	/// <summary>
	/// Saves the view first, then refreshes, which also redraws the buttons and lays out again, but
	/// only once the node is ready; ViewChanged fires in both cases.
	/// </summary>
	private void SetView(EntityListView view)
	{
		_view = view;
		SaveBoth();
		if (IsNodeReady())
			RefreshStrip();
		ViewChanged?.Invoke();
	}

	private void UpdateTexts()
	{
		// Guards against locale or view changes that arrive before BuildChrome has created the
		// buttons.
		if (_groupButton == null)
			return;

		var both = _view == EntityListView.Both;
		if (both)
		{
			// In Both view the group button shows a fixed texture with a 42 px icon and is
			// disabled.
			_groupButton.SetFace(EntityStripToggleTextures.OnNormal, "", ModeIconSize);
			_groupButton.TooltipText = "";
		}
		else
		{
			_groupButton.SetFace(V6Ui.IconSingle, "", 0);
			_groupButton.TooltipText = _view == EntityListView.Group
				? GameLocale.Tr("ENTITY_STRIP_NEARBY")
				: GameLocale.Tr("ENTITY_STRIP_MY_GROUP");
		}
		_groupButton.SetActive(!both && _view == EntityListView.Group);
		_groupButton.ApplyEnabled(!both);

		_groupRowButton.SetFace(EntityStripToggleTextures.OffNormal, "", ModeIconSize);
		_groupRowButton.TooltipText = "";
		_groupRowButton.ApplyEnabled(false);

		_bothButton.SetFace(V6Ui.IconDual, "", 0);
		_bothButton.TooltipText = GameLocale.Tr("ENTITY_LIST_BOTH_HINT");
		_bothButton.SetActive(both);
		_bothButton.ApplyEnabled(true);
	}

	/// <summary>
	/// Only visible buttons count, so the hidden group-row button never takes a gesture in
	/// landscape.
	/// </summary>
	private bool ModeButtonClaimsPoint(Vector2 canvasGlobal)
	{
		return ButtonContains(_groupButton, canvasGlobal) || ButtonContains(_bothButton, canvasGlobal) || ButtonContains(_groupRowButton, canvasGlobal);
	}

	private static bool ButtonContains(Control button, Vector2 canvasGlobal)
		=> button.Visible && button.GetGlobalRect().HasPoint(canvasGlobal);

	private void OnStripOverflowChanged()
	{
		if (_layingOut)
			return;
		LayoutChrome();
	}

	/// <summary>
	/// Two passes: PlaceColumns sets chevron visibility from the current overflow, but resizing a
	/// strip can change that overflow. If the chevrons no longer match, the columns are placed
	/// again.
	/// </summary>
	private void LayoutChrome()
	{
		if (_rail == null || Size.X < 1 || Size.Y < 1)
			return;

		_layingOut = true;
		PlaceColumns();
		if (ChevronReserveStale())
			PlaceColumns();
		_layingOut = false;
	}

	private bool ChevronReserveStale()
	{
		bool wantNearby = _view != EntityListView.Group && _strip.HasHorizontalOverflow;
		bool wantGroup = _view != EntityListView.Nearby && _groupStrip.HasHorizontalOverflow;
		return _chevron.Visible != wantNearby || _groupChevron.Visible != wantGroup;
	}

	private void PlaceColumns()
	{
		// Example: a height of 120 gives y0 = 4, y1 = 116 and colH = 112.
		float y0 = Pad;
		float y1 = Size.Y - Pad;
		float colH = Mathf.Max(0, y1 - y0);

		MainScreenLayoutHelpers.PlaceBlock(_railFrame, Pad, y0, Pad + RailWidth, y1);
		MainScreenLayoutHelpers.PlaceBlock(_rail, Pad + RailInset, y0 + RailInset, Pad + RailWidth - RailInset, y1 - RailInset);
		bool showSingle = _view != EntityListView.Group;
		bool showGroup = _view != EntityListView.Nearby;
		_chevron.Visible = showSingle && _strip.HasHorizontalOverflow;
		_groupChevron.Visible = showGroup && _groupStrip.HasHorizontalOverflow;

		float x0 = 82;
		float x1 = Size.X - Pad;
		float rowW = Mathf.Max(0, x1 - x0);

		// In portrait Both view the lists stack as two rows of height (colH − 8) / 2, so colH 112
		// gives rows of 52. Each row spans the full width, and the group-row button sits beside
		// the lower row.
		if (PortraitUi.IsPortraitLayout(this) && showSingle && showGroup)
		{
			float rowGap = 8;
			float rowH = Mathf.Max(0, (colH - rowGap) * 0.5f);
			float x = x0;
			float groupX = x0;
			PlaceList(true, ref x, rowW, y0, rowH, _nearbyFrame, _strip, _chevron);
			PlaceList(true, ref groupX, rowW, y0 + rowH + rowGap, rowH, _groupFrame, _groupStrip, _groupChevron);
			PlaceGroupRowButton(y0 + rowH + rowGap);
		}
		else
		{
			_groupRowButton.Visible = false;

			// Side by side, a width of 500 gives rowW = 414 and two columns of (414 − 8) / 2 =
			// 203; with one list shown it gets the full 414.
			float colGap = showSingle && showGroup ? ListGap : 0;
			float colW = showSingle && showGroup ? (rowW - colGap) * 0.5f : rowW;
			float cx = x0;
			PlaceList(showSingle, ref cx, colW, y0, colH, _nearbyFrame, _strip, _chevron);
			if (showSingle && showGroup)
				cx += colGap;
			PlaceList(showGroup, ref cx, colW, y0, colH, _groupFrame, _groupStrip, _groupChevron);
		}

		_nearbyFrame.Visible = showSingle;
		_groupFrame.Visible = showGroup;
		_strip.Visible = showSingle;
		_groupStrip.Visible = showGroup;
	}

	/// <summary>
	/// Expects the chevron's visibility to be set already, since that decides whether ChevronWidth
	/// is reserved. It moves x forward by the column width only; the caller adds any gap.
	/// </summary>
	private void PlaceList(bool visible, ref float x, float columnWidth, float top, float height,
		Control frame, NearbyEntityStrip strip, Control chevron)
	{
		if (!visible)
		{
			frame.Visible = false;
			strip.Visible = false;
			chevron.Visible = false;
			return;
		}

		frame.Visible = true;
		MainScreenLayoutHelpers.PlaceBlock(frame, x, top, x + columnWidth, top + height);
		float inset = ColumnInset(height);
		float stripLeft = LandscapeCardLeftInset(inset);
		float stripInnerLeft = x + stripLeft;
		float stripRight = x + columnWidth - inset;
		float stripTop = top + inset;
		float stripBottom = top + height - inset;
		if (chevron.Visible)
			stripRight -= ChevronWidth;
		// The Max keeps the strip from getting a negative width when the column is narrower than
		// the insets and the chevron.
		MainScreenLayoutHelpers.PlaceBlock(strip, stripInnerLeft, stripTop, Mathf.Max(stripInnerLeft, stripRight), stripBottom);
		if (chevron.Visible)
		{
			const float chevronSize = 48;
			// Centers a 48 px chevron on the strip; when the strip is shorter than 48, the
			// chevron's top is pinned to the strip's top.
			float cy = stripTop + Mathf.Max(0, (stripBottom - stripTop - chevronSize) * 0.5f);
			MainScreenLayoutHelpers.PlaceBlock(chevron, stripRight, cy, stripRight + ChevronWidth, cy + chevronSize);
		}

		x += columnWidth;
	}

	private void PlaceGroupRowButton(float rowTop)
	{
		float x = Pad + RailInset;
		float y = rowTop + RailInset;
		_groupRowButton.Visible = true;
		MainScreenLayoutHelpers.PlaceBlock(_groupRowButton, x, y, x + ModeButtonSize, y + ModeButtonSize);
	}

	/// <summary>
	/// In landscape the cards start at least 24 px from the frame's left edge; in portrait the
	/// plain column inset is used.
	/// </summary>
	private float LandscapeCardLeftInset(float contentInset)
	{
		if (PortraitUi.IsPortraitLayout(this))
			return contentInset;
		return Mathf.Max(contentInset, 24);
	}

	/// <summary>
	/// Splits the height left over after a card and 16 px into top and bottom insets of at most 8.
	/// Example: 8 spare gives 4, 24 spare gives 8, and none gives 0.
	/// </summary>
	private static float ColumnInset(float columnHeight)
	{
		float free = columnHeight - NearbyEntityCard.LayoutHeight() - 16;
		return free <= 0 ? 0 : Mathf.Min(8, free * 0.5f);
	}
}
