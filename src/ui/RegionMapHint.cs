/*
 * Shows a popup below a map region's label after a tap, first with a waiting status and then with
 * the region dossier or a timeout status. Request stores a new request id, shows the waiting text,
 * turns on per-frame processing and asks the connection for the dossier. OnDossier accepts only a
 * reply matching the current region and request id. While active, _Process checks the 15 s timeout
 * and calls Track, which on desktop keeps the popup only while the pointer is near the label or
 * over the popup, and on mobile until the next tap. Bind must run before Request so the canvas,
 * painter and world events are wired.
 */
using System;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Map;
using Godot;

namespace BeldeVex.UI;

/// <summary>点击未探索区域后的小浮窗：区域 + 隐藏任务。</summary>
public partial class RegionMapHint : Node {
	/// <summary>
	/// Margin around the label rect for the pointer-near test, and also the height of the fallback
	/// label rect.
	/// </summary>
	private const float NearPx = 28f;
	private const float HintGapPx = 4f;
	private const ulong WaitMs = 15000;
	private const ulong RepeatMs = 500;
	/// <summary>
	/// Share of the visible viewport height a dossier popup may use before FitToScreen limits its
	/// quests to three.
	/// </summary>
	private const float ScreenHeightFraction = 0.80f;
	private const float FallbackHalfW = 48f;
	private const float FallbackHalfH = 14f;

	private TapHintPopup _popup = null!;
	private Control _canvas = null!;
	private MapGraphPainter _painter = null!;
	private Action _hideCellHint = null!;

	private bool _active;
	private bool _waiting;
	private bool _shown;
	private int _regionId;
	/// <summary>
	/// Raised on every accepted request; a reply carrying an older id is dropped in OnDossier.
	/// </summary>
	private uint _reqId;
	private ulong _sentTick;
	private ulong _startTick;
	private Rect2 _labelLocal;
	private HintDocument _document = null!;

	/// <summary>
	/// Lets the cell hint stay hidden while this popup is showing or the pointer is near the region
	/// label.
	/// </summary>
	public bool BlocksCellHint => _active && (_shown || MouseNear());

	public override void _Ready() {
		SetProcess(false);
		_popup = new TapHintPopup();
		AddChild(_popup);
		// Stopping the mouse makes taps on the popup reach OnPopupGuiInput.
		_popup.MouseFilter = Control.MouseFilterEnum.Stop;
		_popup.ZIndex = 510;
		_popup.GuiInput += OnPopupGuiInput;
	}

	public void Bind(Control canvas, MapGraphPainter painter, Action hideCellHint) {
		_canvas = canvas;
		_painter = painter;
		_hideCellHint = hideCellHint;
		var w = GameSession.Instance.World;
		w.RegionDossierReceived += OnDossier;
		// A session reset cancels any pending hint.
		w.SessionReset += Cancel;
	}

	public override void _ExitTree() {
		SetProcess(false);
		_active = _waiting = false;
		var session = GameSession.Instance;
		// Unsubscribes only when the session still exists, since it can be freed first during
		// shutdown.
		if (GodotObject.IsInstanceValid(session)) {
			session.World.RegionDossierReceived -= OnDossier;
			session.World.SessionReset -= Cancel;
		}
		if (_popup != null && GodotObject.IsInstanceValid(_popup)) _popup.HideHint();
	}

	public override void _Process(double delta) {
		if (!_active) {
			SetProcess(false);
			return;
		}
		// Timeout runs before Track, and Track is skipped when OnTimeout has already finished the
		// hint.
		if (_waiting && Time.GetTicksMsec() - _startTick >= WaitMs) OnTimeout();
		if (_active) Track();
	}

	public void Request(int regionId, Vector2 clickLocal) {
		if (regionId <= 0) return;
		ulong now = Time.GetTicksMsec();
		// Tapping the same region 300 ms after a pending request is ignored; 600 ms later a new id
		// is sent and the earlier reply no longer matches.
		if (_waiting && _regionId == regionId && now - _sentTick < RepeatMs) return;
		_reqId++;
		// Skips zero when the counter wraps.
		if (_reqId == 0) _reqId = 1;
		_regionId = regionId;
		_sentTick = now;
		_startTick = now;
		_active = true;
		_waiting = true;
		RememberLabel(clickLocal);
		_document = RegionHintBuilder.BuildStatus(regionId, GameLocale.Tr("MAP_REGION_WAIT"));
		ShowCurrent();
		SetProcess(true);
		GameSession.Instance.ConnectDialog.RequestRegionDossier(regionId, _reqId);
	}

	public void Cancel() {
		_active = false;
		_waiting = false;
		_shown = false;
		_document = null;
		SetProcess(false);
		if (_popup != null && GodotObject.IsInstanceValid(_popup)) _popup.HideHint();
	}

	private void OnDossier(string[] parts) {
		if (!_active || !IsInsideTree()) return;
		var dossier = RegionDossierParser.TryParse(parts);
		if (dossier == null) return;
		if (_regionId < 0 || dossier.RegionId != _regionId || dossier.RequestId != _reqId) return;
		_waiting = false;
		_document = FitToScreen(dossier);
		// If the pointer left before the reply arrived on desktop, the hint ends without showing.
		if (KeepUntilNextTap() || MouseNear()) ShowCurrent();
		else FinishAway();
	}

	private void OnTimeout() {
		_waiting = false;
		_document = RegionHintBuilder.BuildStatus(_regionId, GameLocale.Tr("MAP_REGION_TIMEOUT"));
		if (KeepUntilNextTap() || MouseNear()) ShowCurrent();
		else FinishAway();
	}

	private void Track() {
		if (!_active) return;
		if (KeepUntilNextTap()) {
			if (!_shown) ShowCurrent();
			return;
		}
		if (MouseNear()) {
			if (!_shown) ShowCurrent();
		} else {
			Hide();
			// While still waiting the hint only hides, so a reply can still arrive and the pointer
			// returning shows it again.
			if (!_waiting) FinishAway();
		}
	}

	/// <summary>移动端浮窗保持显示，直到下一次点击。</summary>
	private static bool KeepUntilNextTap() => UiMetrics.IsMobilePlatform();

	private void OnPopupGuiInput(InputEvent @event) {
		if (!KeepUntilNextTap()) return;
		// Only a left-button press or a first-finger touch press dismisses.
		bool dismiss = @event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed
			|| @event is InputEventScreenTouch st && st.Pressed && st.Index == 0;
		if (!dismiss) return;
		Cancel();
		// Consumes the tap so it does not also reach the map beneath.
		_popup.AcceptEvent();
	}

	private HintDocument FitToScreen(RegionDossier dossier) {
		// Passing -1 builds every quest; with more than three quests the full build is measured,
		// e.g. a 1000 px high viewport allows 800 px, and a 950 px document is rebuilt with three
		// quests.
		var full = RegionHintBuilder.Build(dossier, -1);
		if (dossier.Quests.Count <= 3)
			return full;
		float max = GetViewport().GetVisibleRect().Size.Y * ScreenHeightFraction;
		if (max <= 1f)
			return full;
		if (_popup.MeasureDocument(full).Y <= max)
			return full;
		return RegionHintBuilder.Build(dossier, 3);
	}

	private void ShowCurrent() {
		if (_document == null || _canvas == null || !GodotObject.IsInstanceValid(_canvas)) return;
		// Hides the cell hint first so the two popups never overlap.
		_hideCellHint?.Invoke();
		_popup.ShowBelowRect(LabelGlobal(), _document, HintGapPx);
		_shown = true;
	}

	private void Hide() {
		_shown = false;
		if (_popup != null && GodotObject.IsInstanceValid(_popup)) _popup.HideHint();
	}

	private void FinishAway() {
		Hide();
		_active = false;
		_waiting = false;
		_document = null;
		SetProcess(false);
	}

	private void RememberLabel(Vector2 clickLocal) {
		// Fallback rect is 96 by 28 px, centred horizontally on the click, e.g. a click at
		// (200,100) gives a rect at (152,86).
		_labelLocal = new Rect2(clickLocal.X - FallbackHalfW, clickLocal.Y - FallbackHalfH, FallbackHalfW * 2f, NearPx);
		if (_painter != null && _painter.TryGetRegionLabelRect(_regionId, out var labelLocal))
			_labelLocal = labelLocal;
	}

	private Rect2 CurrentLabelLocal() {
		// Re-read on each call so the popup follows the label as the map moves; the last known
		// rect stays if the painter has none.
		if (_painter != null && _painter.TryGetRegionLabelRect(_regionId, out var labelLocal))
			_labelLocal = labelLocal;
		return _labelLocal;
	}

	private Rect2 LabelGlobal() {
		Rect2 local = CurrentLabelLocal();
		if (_canvas == null || !GodotObject.IsInstanceValid(_canvas)) return local;
		// Both corners pass through the canvas transform, turning the local label rect into global
		// coordinates for the popup.
		var xf = _canvas.GetGlobalTransformWithCanvas();
		Vector2 a = xf * local.Position;
		Vector2 b = xf * local.End;
		return new Rect2(a, b - a);
	}

	private bool MouseNear() {
		if (!_active || _canvas == null || !GodotObject.IsInstanceValid(_canvas) || !IsInsideTree()) return false;
		Rect2 l = CurrentLabelLocal();
		// Near means within 28 px of the label rect, or over the popup while it is visible.
		if (l.Size != Vector2.Zero && l.Grow(NearPx).HasPoint(_canvas.GetLocalMousePosition())) return true;
		if (_shown && GodotObject.IsInstanceValid(_popup) && _popup.Visible)
			return _popup.GetGlobalRect().HasPoint(_popup.GetGlobalMousePosition());
		return false;
	}
}
