using Godot;

namespace BeldeVex.UI;

public partial class LoginDesignButton
{
	public override void _GuiInput(InputEvent @event)
	{
		// Clicks/taps are handled here: _GuiInput receives both InputEventMouseButton (desktop) and
		// InputEventScreenTouch (touch). Fire on RELEASE while still over the control, so a normal
		// tap/click activates; a drag off the control cancels.
		if (!_enabled) return;

		switch (@event)
		{
			case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
				HandlePointer(mb.Pressed, mb.Position);
				AcceptEvent();
				break;
			case InputEventScreenTouch st:
				HandlePointer(st.Pressed, st.Position);
				AcceptEvent();
				break;
		}
	}

	private void HandlePointer(bool pressed, Vector2 localPosition)
	{
		if (pressed)
		{
			_pressedInside = true;
			ApplyHoverModulate();
			QueueRedraw();
			return;
		}

		// Release — activate if still over the control, and ignore repeat releases within 120 ms.
		bool overControl = _pressedInside && new Rect2(Vector2.Zero, Size).HasPoint(localPosition);
		_pressedInside = false;
		ApplyHoverModulate();
		QueueRedraw();
		if (!overControl) return;

		ulong now = Time.GetTicksMsec();
		if (now - _lastActivateMsec < 120) return;
		_lastActivateMsec = now;

		Pressed?.Invoke();
	}
}
