/*
 * Draws a square-grid map centred on a map position, with a player marker on top, and shows a tap
 * hint for the cell under a point. The map position normally follows the session's current
 * location. PlayPanTransition instead drives it with a tween; while that tween runs, location
 * changes do not resync it, and when it finishes the position snaps back to the live location.
 * Session events only queue a redraw, and _Draw does all painting through MapGraphPainter.
 * Handlers subscribed in _Ready are removed in _ExitTree when the session is still valid.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Map;
using BeldeVex.UI;

namespace BeldeVex.Scenes;

public partial class LocationMapOverlay : Control
{
	/// <summary>
	/// Cell width is the smaller side divided by this count, clamped to MinCellW..MaxCellW.
	/// </summary>
	private const int MapGridCells = 8;
	private const float MinCellW = 16f;
	private const float MaxCellW = 33f;
	private readonly MapGraphPainter _painter = new();
	private readonly MapAdjacentFloorFade _adjacentFloorFade = new();
	private TapHintPopup _locHintPopup;
	/// <summary>
	/// Location ID of the visible hint, or 0 for none; used to toggle the hint on a repeat tap and
	/// to refresh it after item changes.
	/// </summary>
	private int _hintLocationId;
	/// <summary>
	/// Tap point kept so a refreshed hint reappears in the same place.
	/// </summary>
	private Vector2 _hintAnchorGlobal;

	// map position
	private float _mapLocX;
	private float _mapLocY;
	private int _mapZ;
	/// <summary>
	/// Non-null only while a pan runs; OnChangeLocation checks it so the live location does not
	/// override the animation.
	/// </summary>
	private Tween _panTween;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		ClipContents = true;
		_painter.EnsureWallsLoaded();
		_adjacentFloorFade.Bind(this);

		_locHintPopup = new TapHintPopup();
		AddChild(_locHintPopup);

		GameSession.Instance.World.Map.OnChangeInfo += MapRepaint;
		GameSession.Instance.World.LocationChanged += OnChangeLocation;
		GameSession.Instance.World.CorpseLocationChanged += MapRepaint;
		GameSession.Instance.World.ItemInfoChanged += OnItemInfoChanged;
		GameSession.Instance.MapRoute.Changed += MapRepaint;
		GameSession.Instance.MapRouteWalker.StateChanged += MapRepaint;
		// A new size changes the cell width from GetCellW, so the map must be redrawn.
		Resized += () => MapRepaint();
		SyncMapToLoc();
	}

	public override void _ExitTree()
	{
		StopPanTween();
		_adjacentFloorFade.Reset();
		var session = GameSession.Instance;
		if (!GodotObject.IsInstanceValid(session)) return;
		session.World.Map.OnChangeInfo -= MapRepaint;
		session.World.LocationChanged -= OnChangeLocation;
		session.World.CorpseLocationChanged -= MapRepaint;
		session.World.ItemInfoChanged -= OnItemInfoChanged;
		session.MapRoute.Changed -= MapRepaint;
		session.MapRouteWalker.StateChanged -= MapRepaint;
	}

	/// <summary>Pans the map from one cell to another over <paramref name="durationSeconds"/>.</summary>
	public void PlayPanTransition(float fromX, float fromY, float toX, float toY, int mapZ, float durationSeconds)
	{
		// Killing any earlier tween first keeps two tweens from writing the map position at once.
		StopPanTween();
		_mapZ = mapZ;
		_mapLocX = fromX;
		_mapLocY = fromY;
		MapRepaint();

		_panTween = CreateTween();
		_panTween.SetEase(Tween.EaseType.InOut);
		_panTween.SetTrans(Tween.TransitionType.Sine);
		_panTween.TweenMethod(
			Callable.From<Vector2>(SetMapLoc),
			new Vector2(fromX, fromY),
			new Vector2(toX, toY),
			durationSeconds);
		// Once the pan ends, the position goes back to following the live location.
		_panTween.Finished += OnPanTweenFinished;
	}

	/// <summary>Stops any pan transition and snaps the map to the live player position.</summary>
	public void ResetPan()
	{
		StopPanTween();
		SyncMapToLoc();
	}

	private void OnPanTweenFinished()
	{
		_panTween = null;
		SyncMapToLoc();
	}

	private void SetMapLoc(Vector2 mapLoc)
	{
		_mapLocX = mapLoc.X;
		_mapLocY = mapLoc.Y;
		MapRepaint();
	}

	private void SyncMapToLoc()
	{
		var loc = GameSession.Instance.World.Loc;
		_mapLocX = loc.X;
		_mapLocY = loc.Y;
		_mapZ = loc.Z;
		MapRepaint();
	}

	private void StopPanTween()
	{
		if (_panTween == null)
			return;
		_panTween.Kill();
		_panTween = null;
	}

	private void MapRepaint()
	{
		QueueRedraw();
	}

	private void OnChangeLocation()
	{
		HideLocationHint();
		// During a pan, the new location is picked up by OnPanTweenFinished instead.
		if (_panTween != null)
			return;
		SyncMapToLoc();
	}

	// =============================================== MAP “BASE” BEHAVIOUR ===============================================

	/// <summary>Shows location details for the map cell under the given point; hides them when the same cell is hit again.</summary>
	public void TryShowHintAtGlobal(Vector2 globalPosition)
	{
		// Hit testing needs a laid-out size, because cell width and centre depend on it.
		if (!IsNodeReady() || Size.X <= 1f || Size.Y <= 1f)
			return;

		// Converts the point into local coordinates, the space where cells are laid out around
		// Size * 0.5.
		var localPos = GetGlobalTransformWithCanvas().AffineInverse() * globalPosition;
		if (GameSession.Instance.World.Loc.ID <= 0)
		{
			HideLocationHint();
			return;
		}

		var cellW = GetCellW();
		if (!MapGraphPainter.TryHitCenteredCell(
				GameSession.Instance.World.Map,
				_mapZ,
				_mapLocX,
				_mapLocY,
				cellW,
				cellW,
				Size * 0.5f,
				localPos,
				out var hitCell))
		{
			HideLocationHint();
			return;
		}

		// A second tap on the same cell while its hint shows closes it.
		if (_hintLocationId == hitCell.ID && _locHintPopup.IsHintVisible)
		{
			HideLocationHint();
			return;
		}

		var doc = MapLocationHintBuilder.BuildDocument(hitCell);
		// An empty document leaves nothing to show, so any older hint is closed.
		if (doc.Pieces.Count == 0)
		{
			HideLocationHint();
			return;
		}

		_hintLocationId = hitCell.ID;
		_hintAnchorGlobal = globalPosition;
		_locHintPopup.ShowDocumentAtGlobalPoint(globalPosition, doc);
	}

	public void HideLocationHint()
	{
		_hintLocationId = 0;
		_locHintPopup?.HideHint();
	}

	private void OnItemInfoChanged(uint itemId, int modif)
	{
		// Refreshes only a visible hint, only for modif 0, and only when the item is the key of
		// the hinted cell.
		if (_hintLocationId <= 0 || !_locHintPopup.IsHintVisible || modif != 0)
			return;
		if (!GameSession.Instance.World.Map.TryGetCellByLocationId(_hintLocationId, out var cell))
			return;
		if (cell.KeyID != (int)itemId)
			return;

		_locHintPopup.ShowDocumentAtGlobalPoint(_hintAnchorGlobal, MapLocationHintBuilder.BuildDocument(cell));
	}

	// =============================================== PAINTING ===============================================

	public override void _Draw()
	{
		MapBoxPaint();
	}

	private void MapBoxPaint()
	{
		var currLoc = GameSession.Instance.World.Loc;
		if (currLoc.ID <= 0 || Size.X <= 1f || Size.Y <= 1f)
			return;

		var map = GameSession.Instance.World.Map;
		var showFade = MapGraphPainter.ShouldShowAdjacentFloor(map, _mapZ, currLoc.ID, currLoc, out var adjacentZ);
		// Adjacent-floor fade state is updated on every paint, so its Alpha follows
		// ShouldShowAdjacentFloor.
		_adjacentFloorFade.Update(showFade, adjacentZ, _mapZ);

		// Draws the adjacent floor while it should show. Otherwise the fade may still hold a
		// previous floor as it fades out. Null draws none.
		int? drawAdjacent = showFade
			? adjacentZ
			: _adjacentFloorFade.TryGetAdjacentZForDraw(_mapZ, out var retainedZ)
				? retainedZ
				: null;

		var view = new Rect2(Vector2.Zero, Size);
		var cellW = GetCellW();
		var cellH = cellW;
		var center = Size * 0.5f;
		_painter.DrawMapCentered(
			this,
			map,
			view,
			_mapZ,
			_mapLocX,
			_mapLocY,
			cellW,
			cellH,
			center,
			GameSession.Instance.MapRoute,
			currLoc.ID,
			GameSession.Instance.World.CorpseLocationId,
			currLoc,
			drawAdjacent,
			_adjacentFloorFade.Alpha);

		// Drawn at the view centre, after the map so it sits on top.
		_painter.DrawPlayerMarker(this, center, cellW);
	}

	private float GetCellW()
	{
		if (Size.X <= 1f || Size.Y <= 1f)
			return MinCellW;
		// Example: a 200x160 control gives 160 / 8 = 20. A 400x400 control gives 50, which is
		// clamped to 33.
		return Mathf.Clamp(Mathf.Min(Size.X, Size.Y) / MapGridCells, MinCellW, MaxCellW);
	}

	public static Rect2 ComputeTextureFitRect(Vector2 containerSize, Vector2 textureSize) =>
		LocationImageLayout.ComputeTextureFitRect(containerSize, textureSize);
}
