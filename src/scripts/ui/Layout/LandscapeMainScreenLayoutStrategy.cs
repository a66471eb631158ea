/*
 * Lays out the main screen for landscape mode: a combat band and an entity strip stacked at the
 * top, and a bottom row holding the location column, the chat and the quick-access host.
 * OnModeActivated moves the shared panels into the landscape hosts and sets their visibility.
 * ApplyLayout must then run, and run again on every resize or change to ChatExpanded, because it
 * is the only place that computes and places the rectangles. ComputeBands works out those
 * rectangles, and ApplyLayout places the blocks and overlay hosts with them. It then sets overlay
 * visibility and mouse filters from whether each host has live children, and moves the chat row
 * and overlay root to the end of the owner's children.
 */
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

public sealed class LandscapeMainScreenLayoutStrategy : IMainScreenLayoutStrategy
{
	private readonly MainScreenLayoutContext _ctx;
	private float _rightBlockWidth;
	private bool _chatExpanded;

	public LandscapeMainScreenLayoutStrategy(MainScreenLayoutContext context)
	{
		_ctx = context;
	}

	public MainScreenLayoutMode Mode => MainScreenLayoutMode.Landscape;

	public bool ChatExpanded
	{
		get => _chatExpanded;
		// Setting this only stores the flag; the screen changes on the next ApplyLayout call.
		set => _chatExpanded = value;
	}

	public float RightBlockWidth
	{
		get => _rightBlockWidth;
		// Negative widths are clamped to zero, and each ApplyLayout overwrites the value with the
		// computed location width.
		set => _rightBlockWidth = Mathf.Max(0f, value);
	}

	public void OnModeActivated()
	{
		_ctx.PortraitRoot.Visible = false;
		_ctx.LeftColumn.Visible = true;
		_ctx.RightBlock.Visible = true;
		_ctx.RightBlockPanelBackground.Visible = true;
		_ctx.Owner.SetLandscapeBandsVisible(true);
		_ctx.OverlayRoot.ClipContents = false;
		// A z-index of 50 draws the overlays above the bands; the quick host can only rise above
		// them by taking 51.
		_ctx.OverlayRoot.ZIndex = 50;
		// The bottom dock is checked for validity first, because it may already be freed.
		if (GodotObject.IsInstanceValid(_ctx.QuickAccessBottomDock))
			_ctx.QuickAccessBottomDock.Visible = false;
		ReparentToLandscape();

		if (_ctx.CombatStatusPanel is CombatStatusPanel combatPanel)
			combatPanel.ApplyPortraitDockLayout(false);
	}

	public void OnModeDeactivated()
	{
		// Only the landscape bands and the top block are hidden here; the mode that takes over is
		// left to show its own roots.
		_ctx.Owner.SetLandscapeBandsVisible(false);
		_ctx.TopBlock.Visible = false;
	}

	public void ApplyLayout()
	{
		Vector2 size = _ctx.Owner.Size;
		// A zero or negative size, such as before the owner's first layout pass, leaves every
		// control where it was.
		if (size.X <= 0 || size.Y <= 0)
			return;

		bool chatExpanded = _chatExpanded;

		ComputeBands(size, chatExpanded,
			out Rect2 combatRect, out Rect2 entityRect, out Rect2 locationRect, out Rect2 chatRect, out Rect2 quickRect);
		_rightBlockWidth = locationRect.Size.X;

		Place(_ctx.Owner.LandscapeCombatBand, combatRect);
		Place(_ctx.Owner.LandscapeEntityBand, entityRect);
		Place(_ctx.RightBlock, locationRect);
		Place(_ctx.LeftColumn, chatRect);
		Place(_ctx.Owner.LandscapeQuickHost, quickRect);
		// When chat is expanded, ComputeBands returns empty rects for every region but chat, and
		// these regions are also hidden.
		_ctx.Owner.LandscapeCombatBand.Visible = !chatExpanded;
		_ctx.Owner.LandscapeEntityBand.Visible = !chatExpanded;
		_ctx.Owner.LandscapeQuickHost.Visible = !chatExpanded;
		ApplyLandscapeQuickAccessLayer();
		_ctx.RightBlock.Visible = !chatExpanded;
		_ctx.RightBlockPanelBackground.Visible = !chatExpanded;

		_ctx.TopBlock.Visible = !chatExpanded;
		_ctx.TopBlock.MouseFilter = Control.MouseFilterEnum.Pass;
		_ctx.TopBlock.ZIndex = 4;
		// TopBlock 内层容器须 Ignore，否则其 FullRect 会盖住左侧职业/EXP 面板导致点击落在 OverlayRoot 或被遮挡。
		_ctx.TopContent.MouseFilter = Control.MouseFilterEnum.Ignore;
		// The top block gets the same rect as the combat band, so its debug overlay lines up with
		// the combat area.
		Place(_ctx.TopBlock, combatRect);

		var topDebugOverlay = _ctx.TopBlock.GetNodeOrNull<Control>("DebugOverlay");
		if (topDebugOverlay != null)
			topDebugOverlay.MouseFilter = Control.MouseFilterEnum.Pass;

		// Coordinates are local, because the bottom block lives inside the left column and fills
		// it.
		MainScreenLayoutHelpers.PlaceBlock(_ctx.BottomBlock, 0, 0, chatRect.Size.X, chatRect.Size.Y);
		_ctx.BottomBlock.MouseFilter = Control.MouseFilterEnum.Ignore;

		MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayRoot, 0, 0, size.X, size.Y);
		MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayFullScreen, 0, 0, size.X, size.Y);
		// PlaceBlock takes left, top, right and bottom edges rather than a size, so End is passed
		// for the right and bottom.
		MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayRight, locationRect.Position.X, locationRect.Position.Y, locationRect.End.X, locationRect.End.Y);
		// This host covers everything right of the location column, from the top of the window to
		// its bottom.
		MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayLeftColumn, locationRect.End.X, 0, size.X, size.Y);
		MainScreenLayoutHelpers.PlaceBlock(_ctx.OverlayBottom, chatRect.Position.X, chatRect.Position.Y, chatRect.End.X, chatRect.End.Y);
		// An overlay host with no live children stays hidden, so an empty host blocks no input.
		_ctx.OverlayFullScreen.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayFullScreen);
		_ctx.OverlayRight.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayRight);
		_ctx.OverlayLeftColumn.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayLeftColumn);
		_ctx.OverlayBottom.Visible = MainScreenLayoutHelpers.HasLiveChildren(_ctx.OverlayBottom);
		UpdateOverlayRootVisibility();

		foreach (Node child in _ctx.TopmostCanvasLayer.GetChildren())
		{
			if (child is Control panel)
				MainScreenLayoutHelpers.FitPanelToViewport(panel);
		}
		FitOverlayHostPanels();

		FillBand(_ctx.CombatStatusPanel);
		FillBand(_ctx.EntityStripPanel);
		// Reordering comes last so that the chat row and overlay root are drawn above the panels
		// placed before them.
		KeepChromeOrder();
	}

	public Rect2 GetBlockRect(MainScreenBlock block) => block switch
	{
		MainScreenBlock.Top => MainScreenLayoutHelpers.GetControlRect(_ctx.Owner.LandscapeCombatBand),
		MainScreenBlock.Bottom => MainScreenLayoutHelpers.GetControlRect(_ctx.LeftColumn),
		MainScreenBlock.Right => MainScreenLayoutHelpers.GetControlRect(_ctx.RightBlock),
		_ => new Rect2()
	};

	public Rect2 GetOverlayRect(OverlayRegion region) => region switch
	{
		OverlayRegion.FullScreen => MainScreenLayoutHelpers.GetControlRect(_ctx.OverlayFullScreen),
		OverlayRegion.Right => MainScreenLayoutHelpers.GetControlRect(_ctx.OverlayRight),
		OverlayRegion.Bottom => MainScreenLayoutHelpers.GetControlRect(_ctx.OverlayBottom),
		OverlayRegion.LeftColumn => MainScreenLayoutHelpers.GetControlRect(_ctx.OverlayLeftColumn),
		_ => new Rect2()
	};

	/// <summary>
	/// 横屏分区：
	/// - 上部：战斗 + 实体条双带，固定顶到窗口顶部
	/// - 下部一行：地点（左）+ 聊天（中）+ 行动栏 QuickAccess（右）
	/// - 聊天展开时聊天占满整个窗口，其余分区为空
	/// </summary>
	private static void ComputeBands(Vector2 size, bool chatExpanded,
		out Rect2 combat, out Rect2 entities, out Rect2 location, out Rect2 chat, out Rect2 quick)
	{
		float bandGap = 4f;
		// Both widths are fixed, so only the chat column grows or shrinks with the window width.
		float locationW = BeldeVex.UI.LocationImageLayout.LandscapeColumnWidth;
		float quickW = BeldeVex.UI.QuickAccessLayout.LandscapeHostWidth;

		// Expanded chat takes the whole window, and the other rects are zero-sized.
		if (chatExpanded)
		{
			combat = new Rect2();
			entities = new Rect2();
			quick = new Rect2();
			location = new Rect2();
			chat = new Rect2(0, 0, size.X, size.Y);
			return;
		}

		// 底部带下边缘：整行顶到窗口底部
		float rowBottom = Mathf.Min(size.Y, UiMetrics.DesignSize.Y);
		// 锚孔：下方一行的高度
		float anchorTop = Mathf.Clamp(rowBottom * 0.54f, 260f, Mathf.Max(260f, rowBottom - 280f));
		// Worked example with rowBottom 1000: 1000 × 0.54 = 540, which is within the clamp range
		// of 260 to 720, and adding 22 gives a bottom row 562 high. The bands then start at 438 −
		// 4 = 434, split into a combat height of round(208.32) = 208 and an entity height of 434 −
		// 208 − 4 = 222.
		anchorTop += 22f;
		// This keeps room for at least one band gap above the bottom row when the window is very
		// short.
		if (anchorTop > rowBottom - bandGap) anchorTop = Mathf.Max(0f, rowBottom - bandGap);

		float bandRowTop = rowBottom - anchorTop;
		float bandRowH = Mathf.Max(0f, bandRowTop - bandGap);
		float combatH = Mathf.Round(bandRowH * 0.48f);
		float entityH = Mathf.Max(0f, bandRowH - combatH - bandGap);

		float minEntityRowH = EntityStripPanel.MinBandHeight;
		// Height is first moved from the combat band into the entity strip, without taking the
		// combat band below 120. Whatever is still missing is then taken from the bottom row by
		// moving its top edge down.
		if (entityH < minEntityRowH)
		{
			float shortfall = minEntityRowH - entityH;
			float shift = Mathf.Min(shortfall, Mathf.Max(0f, combatH - 120f));
			combatH -= shift;
			entityH += shift;
			shortfall -= shift;
			if (shortfall > 0f)
			{
				anchorTop = Mathf.Max(0f, anchorTop - shortfall);
				bandRowTop = rowBottom - anchorTop;
			}
		}

		// On a window taller than the design height, the extra height goes to the bottom row, so
		// the row reaches the window bottom and the bands stay at the top.
		anchorTop += size.Y - rowBottom;
		float entityY = combatH + bandGap;

		combat = new Rect2(0, 0, size.X, combatH);
		entities = new Rect2(0, entityY, size.X, entityH);
		location = new Rect2(0, bandRowTop, locationW, anchorTop);
		// If the widths were 300 and 200 on a 1280 window, chat would start at x 304 and be 1280 −
		// 200 − 4 − 304 = 772 wide; a narrow window clamps this to zero.
		float chatW = Mathf.Max(0f, size.X - quickW - bandGap - (locationW + bandGap));
		chat = new Rect2(locationW + bandGap, bandRowTop, chatW, anchorTop);
		quick = new Rect2(size.X - quickW, bandRowTop, quickW, anchorTop);
	}

	/// <summary>地图全屏命中区与左列/右列 Overlay 重叠时：让底带行动栏排在全屏上层，避免全屏吞掉状态面板按钮。</summary>
	private void ApplyLandscapeQuickAccessLayer()
	{
		var host = _ctx.Owner.LandscapeQuickHost;
		if (!GodotObject.IsInstanceValid(host))
			return;

		// The host is raised only when the owner asks for it and the host is shown; otherwise it
		// keeps z-index 0.
		bool aboveFullScreen = _ctx.Owner.LandscapeQuickAboveFullScreen && host.Visible;
		host.ZIndex = aboveFullScreen ? 51 : 0;
		host.ZAsRelative = true;
	}

	private static void Place(Control block, Rect2 rect)
	{
		MainScreenLayoutHelpers.PlaceBlock(block, rect.Position.X, rect.Position.Y, rect.End.X, rect.End.Y);
	}

	private void ReparentToLandscape()
	{
		// Reparent is called with keepGlobalTransform false, so the moved nodes take positions
		// relative to their new parents; ApplyLayout and FillBand then set those positions.
		ReparentChild(_ctx.TopBlock, _ctx.Owner);
		ReparentChild(_ctx.CombatStatusPanel, _ctx.Owner.LandscapeCombatBand);
		ReparentChild(_ctx.EntityStripPanel, _ctx.Owner.LandscapeEntityBand);
		ReparentChild(_ctx.BottomContent, _ctx.BottomBlock);
		ReparentChild(_ctx.LocationImagePanel, _ctx.RightBlock);
		// The info panel is nested inside the image panel, so it must be moved after the image
		// panel is under RightBlock.
		ReparentChild(_ctx.LocationInfoPanel, _ctx.LocationImagePanel);
		ReparentChild(_ctx.LocationEnterButton, _ctx.RightBlock);
		ReparentChild(_ctx.QuickAccessPanel, _ctx.Owner.LandscapeQuickHost);
		ReparentChild(_ctx.ActionButtonRow, _ctx.RightBlock);
		ReparentChild(_ctx.ChatRow, _ctx.Owner);

		RestoreBottomContentLandscapeLayout();
		FillBand(_ctx.CombatStatusPanel);
		FillBand(_ctx.EntityStripPanel);
	}

	private void RestoreBottomContentLandscapeLayout()
	{
		if (!GodotObject.IsInstanceValid(_ctx.BottomContent))
			return;

		var content = _ctx.BottomContent;
		content.Scale = Vector2.One;
		// This undoes any scale or offsets left on the content, so it fills the bottom block
		// exactly and clips to it.
		content.ClipContents = true;
		content.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		content.OffsetLeft = 0;
		content.OffsetTop = 0;
		content.OffsetRight = 0;
		content.OffsetBottom = 0;
	}

	private static void FillBand(Control child)
	{
		if (!GodotObject.IsInstanceValid(child))
			return;

		child.Scale = Vector2.One;
		child.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		child.OffsetLeft = 0;
		child.OffsetTop = 0;
		child.OffsetRight = 0;
		child.OffsetBottom = 0;
		child.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		child.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
	}

	private static void ReparentChild(Node node, Node newParent, int index = -1)
	{
		if (!GodotObject.IsInstanceValid(node) || !GodotObject.IsInstanceValid(newParent))
			return;

		// A node already under the target parent is not reparented again, so repeated activations
		// keep its place among its siblings.
		if (node.GetParent() != newParent)
			node.Reparent(newParent, false);

		// With the default index of -1, which every call here uses, the child order is left as it
		// is.
		if (index >= 0 && index < newParent.GetChildCount())
			newParent.MoveChild(node, index);
	}

	private void KeepChromeOrder()
	{
		var owner = _ctx.Owner;

		if (_ctx.ChatRow.GetParent() == owner)
			owner.MoveChild(_ctx.ChatRow, owner.GetChildCount() - 1);
		if (_ctx.OverlayRoot.GetParent() == owner)
			owner.MoveChild(_ctx.OverlayRoot, owner.GetChildCount() - 1);
	}

	private void UpdateOverlayRootVisibility()
	{
		bool any = _ctx.OverlayFullScreen.Visible || _ctx.OverlayRight.Visible || _ctx.OverlayLeftColumn.Visible || _ctx.OverlayBottom.Visible;
		_ctx.OverlayRoot.Visible = any;
		// The root itself always ignores the mouse, so clicks reach the panels below wherever no
		// child host stops them.
		_ctx.OverlayRoot.MouseFilter = Control.MouseFilterEnum.Ignore;
		UpdateOverlayHostMouseFilters();
	}

	private void UpdateOverlayHostMouseFilters()
	{
		SetOverlayHostMouseFilter(_ctx.OverlayLeftColumn);
		SetOverlayHostMouseFilter(_ctx.OverlayRight);
		SetOverlayHostMouseFilter(_ctx.OverlayBottom);
		SetOverlayHostMouseFilter(_ctx.OverlayFullScreen);
	}

	private static void SetOverlayHostMouseFilter(Control host)
	{
		// A host stops clicks only while it is visible and has a live child; an empty or hidden
		// host lets them through.
		host.MouseFilter = host.Visible && MainScreenLayoutHelpers.HasLiveChildren(host)
			? Control.MouseFilterEnum.Stop
			: Control.MouseFilterEnum.Ignore;
	}

	private void FitOverlayHostPanels()
	{
		FitOverlayHostPanel(_ctx.OverlayLeftColumn);
		FitOverlayHostPanel(_ctx.OverlayRight);
		FitOverlayHostPanel(_ctx.OverlayBottom);
		FitOverlayHostPanel(_ctx.OverlayFullScreen);
	}

	private void FitOverlayHostPanel(Control host)
	{
		// Hidden or empty hosts are skipped, so panels in them keep their last fitted size until
		// the host is shown.
		if (!host.Visible || host.GetChildCount() == 0)
			return;

		foreach (Node child in host.GetChildren())
		{
			if (child is not Control panel)
				continue;

			MainScreenLayoutHelpers.FitPanelToHost(panel, host);
			if (panel is SlidePanelShell shell)
				shell.RefreshLayout();
		}
	}
}
