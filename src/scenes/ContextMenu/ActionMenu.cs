/*
 * Shows a context menu of up to 16 items, with an optional header, pinned to a point on the
 * screen. OpenAt stores the items and anchor, lays the panel out, and plays a slide-and-fade-in.
 * Input stays off until that animation ends. Layout turns the global anchor into local coordinates
 * and measures header and body. If the menu fits neither above nor below the anchor, it shrinks
 * the header scroll or the body height and lays out again. Pressing an item runs its action and
 * then fades the menu out. A release on the backdrop outside the panel and header card slides it
 * away, and Closed is raised either way.
 */
using BeldeVex.Scenes.Radial;
using BeldeVex.UI;
using Godot;
using System;
using System.Collections.Generic;

namespace BeldeVex.Scenes.ContextMenu;

/// <summary>
/// Меню действий: полупрозрачный фон и панель с заголовком и пунктами, привязанная к точке на экране.
/// </summary>
public partial class ActionMenu : Control
{
	/// <summary>
	/// Copy of the items passed to the last accepted OpenAt; OnItemPressed indexes into it.
	/// </summary>
	private readonly List<RadialMenuItem> _items = new();
	private ColorRect _backdrop = null!;
	private Control _panelHost = null!;
	private ActionMenuPointer _pointerAbove = null!;
	private ActionMenuPointer _pointerBelow = null!;
	private PanelContainer _panel = null!;
	private VBoxContainer _rootColumn = null!;
	private ActionMenuHeaderPanel _header = null!;
	private ActionMenuBody _body = null!;
	/// <summary>
	/// Only one tween runs at a time; StopAnimTween kills it before a new one starts.
	/// </summary>
	private Tween? _animTween;

	private RadialMenuHeader? _menuHeader;
	private Vector2 _anchorGlobal;
	private Vector2 _anchorLocal;
	/// <summary>
	/// Result of the last layout; the pointers, slide direction and pivot all read its side and
	/// rectangle.
	/// </summary>
	private ActionMenuPlacement _placement;

	private bool _open;
	/// <summary>
	/// True while an open or close tween runs; CloseAnimated and PlayItemCloseAnim do nothing while
	/// it is set.
	/// </summary>
	private bool _animating;
	/// <summary>
	/// Set only when the open tween finishes, so item presses and backdrop taps during the open
	/// animation are ignored.
	/// </summary>
	private bool _inputEnabled;
	private bool _preferAbove;
	/// <summary>
	/// Makes sure each PushHoverSuppress is matched by exactly one PopHoverSuppress.
	/// </summary>
	private bool _hoverSuppressed;

	public bool IsOpen => _open;

	/// <summary>Доступные пункты из последнего <see cref="OpenAt"/>.</summary>
	public IReadOnlyList<RadialMenuItem> Items => _items;

	public event Action? Closed;
	public event Action<Vector2>? DismissedOutside;

	public override void _ExitTree()
	{
		// Releases the hover suppression if the node leaves the tree while open, so the push is
		// not left unmatched.
		ReleaseHoverHint();
		base._ExitTree();
	}

	public override void _Ready()
	{
		SetMeta("ds_overlay_unscaled", true);
		RadialMenuIconCatalog.Warmup();

		SetAnchorsPreset(LayoutPreset.FullRect);
		// The root lets input through; only the backdrop and the panel stop mouse events.
		MouseFilter = MouseFilterEnum.Ignore;

		_backdrop = new ColorRect {
			Name = "Backdrop",
			Color = ActionMenuTheme.BackdropColor,
			MouseFilter = MouseFilterEnum.Stop,
		};
		_backdrop.SetAnchorsPreset(LayoutPreset.FullRect);
		_backdrop.GuiInput += OnBackdropGuiInput;
		AddChild(_backdrop);

		_panelHost = new Control {
			Name = "PanelHost",
			MouseFilter = MouseFilterEnum.Ignore,
		};
		AddChild(_panelHost);

		_pointerAbove = new ActionMenuPointer { Name = "PointerAbove", Visible = false };
		_pointerBelow = new ActionMenuPointer { Name = "PointerBelow", Visible = false };
		_panelHost.AddChild(_pointerAbove);
		_panelHost.AddChild(_pointerBelow);

		_panel = new PanelContainer {
			Name = "Panel",
			MouseFilter = Control.MouseFilterEnum.Stop,
			ClipContents = true,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
		_panel.AddThemeStyleboxOverride("panel", ActionMenuTheme.CreatePanelStyle());
		_panelHost.AddChild(_panel);

		_rootColumn = new VBoxContainer {
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
		_rootColumn.AddThemeConstantOverride("separation", 0);
		_rootColumn.MouseFilter = Control.MouseFilterEnum.Pass;
		_panel.AddChild(_rootColumn);

		_header = new ActionMenuHeaderPanel {
			Name = "Header",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
		_rootColumn.AddChild(_header);

		_body = new ActionMenuBody {
			Name = "Body",
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
		};
		_body.ItemPressed += OnItemPressed;
		_rootColumn.AddChild(_body);

		// Hidden until OpenAt.
		Visible = false;
	}

	/// <summary>Открыть меню. Координаты — глобальная точка в canvas (центр иконки).</summary>
	public void OpenAt(
		Vector2 canvasGlobalCenter,
		IReadOnlyList<RadialMenuItem> items,
		RadialMenuHeader? header = null,
		bool preferAbove = false,
		bool headerHasCard = true)
	{
		// More than 16 items or an empty menu is rejected with a warning, and the current state is
		// left untouched.
		if (items.Count > 16)
		{
			GD.PushWarning($"[ActionMenu] Недопустимое число пунктов: {items.Count}.");
			return;
		}
		// A header counts only when it is non-null and not empty.
		bool hasHeader = header is { IsEmpty: false };
		if (items.Count == 0 && !hasHeader)
		{
			GD.PushWarning("[ActionMenu] Нет пунктов и нет заголовка.");
			return;
		}

		_items.Clear();
		_items.AddRange(items);
		_menuHeader = header;
		_anchorGlobal = canvasGlobalCenter;
		_preferAbove = preferAbove;
		_open = true;
		// Stays false until OnOpenAnimFinished.
		_inputEnabled = false;
		Visible = true;
		if (headerHasCard && _menuHeader?.Card != null)
			SuppressHoverHint();

		LayoutMenu();
		// Lays out a second time one deferred call later, after child sizes may have settled;
		// RelayoutDeferred skips this if the menu was closed in between.
		Callable.From(RelayoutDeferred).CallDeferred();
		PlayOpenAnim();
	}

	private void RelayoutDeferred()
	{
		if (!_open)
			return;
		LayoutMenu();
	}

	/// <summary>Закрыть без callback пункта.</summary>
	public void RequestClose() => CloseAnimated(null);

	/// <summary>Тап по карточке заголовка не закрывает меню.</summary>
	public bool HeaderBlocksDismissAt(Vector2 canvasGlobal) =>
		_header.BlocksDismissAt(canvasGlobal);

	private void LayoutMenu()
	{
		LayoutMenuInternal(null, null);
	}

	/// <summary>Лимиты вьюпорта: ужать карточку и тело, затем магнит к экрану.</summary>
	private void LayoutMenuInternal(float? maxHeaderScrollHeight, float? maxBodyHeight)
	{
		Vector2 viewport = Size;
		// Falls back to the visible viewport size when this control has not been sized yet (under
		// 2 px).
		if (viewport.X < 2f || viewport.Y < 2f)
			viewport = GetViewport().GetVisibleRect().Size;

		// Якорь любого меню — глобальная point из OpenAt. Перевод в локальные координаты ActionMenu.
		_anchorLocal = GetGlobalTransformWithCanvas().AffineInverse() * _anchorGlobal;

		float contentWidth = ActionMenuLayout.ComputeContentWidth(_menuHeader, _anchorLocal, viewport);
		_header.Apply(_menuHeader, contentWidth, maxHeaderScrollHeight);
		_header.TryRefineBandHeight(contentWidth, maxHeaderScrollHeight);

		bool headerVisible = _header.Visible;
		int itemCount = _items.Count;
		Vector2 bodySize = _body.MeasurePreferredSize(_items, contentWidth, maxBodyHeight);
		float outerW = ActionMenuLayout.ToOuterWidth(contentWidth);
		float headerH = headerVisible ? _header.BandHeight : 0f;
		float contentH = headerH + bodySize.Y;

		if (headerVisible)
		{
			_header.CustomMinimumSize = new Vector2(contentWidth, headerH);
			_header.Size = _header.CustomMinimumSize;
		}

		_body.CustomMinimumSize = new Vector2(contentWidth, bodySize.Y);
		_body.Size = _body.CustomMinimumSize;

		_rootColumn.CustomMinimumSize = new Vector2(contentWidth, contentH);
		_rootColumn.Size = _rootColumn.CustomMinimumSize;

		// Outer height adds vertical panel padding on both sides; for example, 120 of content with
		// padding 8 gives 136.
		Vector2 outer = new(outerW, contentH + ActionMenuTheme.PanelPaddingV * 2f);

		// Если меню не встаёт ни выше, ни ниже якоря — ужимаем прокрутку заголовка
		// или лимит строк тела, чтобы меню целиком встало в доступную полосу.
		if (!maxHeaderScrollHeight.HasValue && !maxBodyHeight.HasValue)
		{
			float probeDown = ActionMenuLayout.ComputeVerticalSpaceBelow(_anchorLocal, viewport);
			float probeUp = ActionMenuLayout.ComputeVerticalSpaceAbove(_anchorLocal, viewport);
			// True when the full outer height fits in the space below or above the anchor.
			bool fitsHorizontally = outer.Y <= probeDown || outer.Y <= probeUp;

			if (!fitsHorizontally && headerVisible)
			{
				float? screenCapH = ActionMenuLayout.ComputeHintScrollCap(
					_anchorLocal, viewport, itemCount, _header.NaturalContentHeight);
				// The header scroll is capped only when the cap is more than half a pixel under
				// its natural height, so tiny rounding differences do not trigger another layout.
				// The header is tried before the body.
				if (screenCapH.HasValue && screenCapH.Value < _header.NaturalContentHeight - 0.5f)
				{
					LayoutMenuInternal(screenCapH, null);
					return;
				}
			}

			if (!fitsHorizontally)
			{
				// The side a full-size menu would take decides which band the body cap is measured
				// against.
				ActionMenuPlacement shortWidthPlacement =
					ActionMenuLayout.Compute(_anchorLocal, outer, viewport, _preferAbove);
				float fullBodyH = ActionMenuLayout.EstimateBodyHeight(itemCount, null);
				float screenCapB = ActionMenuLayout.ComputeMaxBodyHeight(
					_anchorLocal, viewport, headerH, headerVisible, itemCount, shortWidthPlacement.Side);
				if (screenCapB < fullBodyH - 0.5f)
				{
					LayoutMenuInternal(maxHeaderScrollHeight, screenCapB);
					return;
				}
			}
		}

		// Final placement uses the possibly shrunk outer size.
		_placement = ActionMenuLayout.Compute(_anchorLocal, outer, viewport, _preferAbove);

		_panel.Position = _placement.Position;
		_panel.Size = outer;
		_panel.CustomMinimumSize = Vector2.Zero;
		ConfigurePointers(outer);
		ApplySlidePivot();
	}

	private void ConfigurePointers(Vector2 panelSize)
	{
		// Pointer tip offset measured from the panel's left edge.
		float relativeX = _anchorLocal.X - _placement.Position.X;

		_pointerAbove.Visible = _placement.Side == ActionMenuAnchorSide.Above;
		_pointerBelow.Visible = _placement.Side == ActionMenuAnchorSide.Below;

		if (_pointerAbove.Visible)
		{
			// Side Above means the menu sits above the anchor, so this pointer hangs from the
			// panel's bottom edge.
			_pointerAbove.Position = _placement.Position + new Vector2(0f, _placement.Size.Y);
			_pointerAbove.Configure(ActionMenuAnchorSide.Above, relativeX, panelSize.X);
		}
		if (_pointerBelow.Visible)
		{
			// For a menu below the anchor, the pointer sits just over the panel top, lifted by its
			// size plus 2 px.
			_pointerBelow.Position = _placement.Position
				- new Vector2(0f, ActionMenuTheme.PointerSize + 2f);
			_pointerBelow.Configure(ActionMenuAnchorSide.Below, relativeX, panelSize.X);
		}
	}

	private void PlayOpenAnim()
	{
		StopAnimTween();
		ApplySlidePivot();
		// The host starts shifted away from the anchor and tweens back to zero. A Below menu
		// starts lower and an Above menu starts higher, so both slide toward the anchor.
		Vector2 from = ComputeSlideOffset();
		_panelHost.Position = from;
		_panelHost.Modulate = new Color(1f, 1f, 1f, 0f);
		_backdrop.Modulate = new Color(1f, 1f, 1f, 0f);
		_animating = true;

		_animTween = CreateTween();
		_animTween.SetParallel();
		_animTween.SetEase(Tween.EaseType.Out);
		_animTween.SetTrans(Tween.TransitionType.Cubic);
		_animTween.TweenProperty(_panelHost, "position", Vector2.Zero, 0.2f);
		_animTween.TweenProperty(_panelHost, "modulate:a", 1f, 0.2f);
		_animTween.TweenProperty(_backdrop, "modulate:a", 1f, 0.2f);
		// Chain makes the callback run after all three parallel tweens finish.
		_animTween.Chain().TweenCallback(Callable.From(OnOpenAnimFinished));
	}

	private Vector2 ComputeSlideOffset()
	{
		// Slide distance is 60% of the anchor gap; a gap of 10 gives 6 px.
		float distance = ActionMenuTheme.AnchorGap * 0.6f;
		return _placement.Side == ActionMenuAnchorSide.Below
			? new Vector2(0f, distance)
			: new Vector2(0f, -distance);
	}

	private void OnOpenAnimFinished()
	{
		_animTween = null;
		_animating = false;
		_inputEnabled = true;
	}

	private void CloseAnimated(Vector2? outsideGlobal)
	{
		// A close requested during the open animation is dropped, not queued.
		if (!_open || _animating)
			return;

		_inputEnabled = false;
		_animating = true;
		StopAnimTween();

		// Closing slides the same offset away from the anchor that opening came from, over a
		// shorter 0.16 s with ease-in.
		Vector2 to = ComputeSlideOffset();
		_animTween = CreateTween();
		_animTween.SetParallel();
		_animTween.SetEase(Tween.EaseType.In);
		_animTween.SetTrans(Tween.TransitionType.Cubic);
		_animTween.TweenProperty(_panelHost, "position", to, 0.16f);
		_animTween.TweenProperty(_panelHost, "modulate:a", 0f, 0.16f);
		_animTween.TweenProperty(_backdrop, "modulate:a", 0f, 0.16f);
		_animTween.Chain().TweenCallback(Callable.From(() => FinishClose(outsideGlobal)));
	}

	private void PlayItemCloseAnim(int index, Action execute)
	{
		if (!_open || _animating)
			return;

		_inputEnabled = false;
		_animating = true;
		StopAnimTween();

		// The item's action runs immediately, before the 0.1 s hold and 0.16 s fade; this close
		// does not slide.
		execute();

		double hold = 0.1f;
		double fade = 0.16f;
		_animTween = CreateTween();
		_animTween.TweenInterval(hold);
		_animTween.Chain();
		_animTween.SetParallel();
		_animTween.TweenProperty(_panelHost, "modulate:a", 0f, fade);
		_animTween.TweenProperty(_backdrop, "modulate:a", 0f, fade);
		_animTween.Chain().TweenCallback(Callable.From(() => FinishClose(null)));
	}

	private void FinishClose(Vector2? outsideGlobal)
	{
		// Guards against finishing twice.
		if (!_open)
			return;

		_open = false;
		_animating = false;
		_inputEnabled = false;
		Visible = false;
		ReleaseHoverHint();
		// Resets the slide offset; the alpha is reset by the next PlayOpenAnim.
		_panelHost.Position = Vector2.Zero;
		StopAnimTween();

		// DismissedOutside fires before Closed and only for backdrop dismissals; item presses and
		// RequestClose pass null.
		if (outsideGlobal.HasValue)
			DismissedOutside?.Invoke(outsideGlobal.Value);
		Closed?.Invoke();
	}

	private void OnItemPressed(int index, bool secondary)
	{
		// Ignores presses while input is off or for an index outside the current items.
		if (!_inputEnabled || index < 0 || index >= _items.Count)
			return;

		RadialMenuItem item = _items[index];
		// A secondary press picks the item's secondary callback. Either callback may be null,
		// which the invoke below tolerates.
		Action action = secondary ? item.OnSecondaryActivated : item.OnActivated;
		// Listeners hear about the activation before the action runs and before the close
		// animation starts.
		ItemActivated?.Invoke(index, item);
		PlayItemCloseAnim(index, () => action?.Invoke());
	}

	public event Action<int, RadialMenuItem>? ItemActivated;

	private void SuppressHoverHint()
	{
		if (_hoverSuppressed)
			return;
		_hoverSuppressed = true;
		HintController.PushHoverSuppress();
	}

	private void ReleaseHoverHint()
	{
		if (!_hoverSuppressed)
			return;
		_hoverSuppressed = false;
		HintController.PopHoverSuppress();
	}

	private void ApplySlidePivot()
	{
		// Pivot at the centre of the placed menu rectangle, in the host's coordinates.
		_panelHost.PivotOffset = _placement.Position + (_placement.Size * 0.5f);
	}

	private void StopAnimTween()
	{
		// Kills only a tween that is still valid, then always clears the reference.
		if (_animTween != null && _animTween.IsValid())
			_animTween.Kill();
		_animTween = null;
	}

	/// <summary>Фон: любой клик/тап закрывает; клик по самому меню — нет.</summary>
	private void OnBackdropGuiInput(InputEvent @event)
	{
		if (!_inputEnabled || _animating)
			return;

		// Acts only on a left mouse button release or a touch release; presses and motion pass
		// through unhandled.
		if (!TryGetReleasePoint(@event, out Vector2 localPoint))
			return;

		// GuiInput positions are local to the backdrop; converting them to canvas-global space
		// lets them be compared with the panel rect and the header check.
		Vector2 globalPoint = _backdrop.GetGlobalTransformWithCanvas() * localPoint;

		// A release inside the panel is consumed so it neither closes the menu nor reaches
		// anything underneath.
		if (_panel.GetGlobalRect().HasPoint(globalPoint))
		{
			AcceptEvent();
			GetViewport().SetInputAsHandled();
			return;
		}
		if (HeaderBlocksDismissAt(globalPoint))
		{
			AcceptEvent();
			GetViewport().SetInputAsHandled();
			return;
		}

		// The release point is handed on so DismissedOutside can report where the tap landed.
		CloseAnimated(globalPoint);
		AcceptEvent();
		GetViewport().SetInputAsHandled();
	}

	private static bool TryGetReleasePoint(InputEvent @event, out Vector2 localPoint)
	{
		localPoint = default;
		if (@event is InputEventMouseButton mouseUp && mouseUp.ButtonIndex == MouseButton.Left && !mouseUp.Pressed)
		{
			// A touch release has no button index, so any touch lift counts, while only the left
			// mouse button does.
			localPoint = mouseUp.Position;
			return true;
		}
		if (@event is InputEventScreenTouch touchUp && !touchUp.Pressed)
		{
			localPoint = touchUp.Position;
			return true;
		}
		return false;
	}
}
