/*
 * A Godot control draws a themed dropdown anchor (a nine-patch background, an arrow and a caption)
 * and shows a PopupMenu built from a list of entries. Pressing and then releasing the pointer on
 * the anchor toggles the popup. Opening raises Opening before the popup is rebuilt from the
 * current entries and placed above or below the anchor. Picking an item forwards its id through
 * ItemSelected. Hiding the popup, by any route, clears the open and pressed flags and redraws.
 * _Ready must run first, because it creates the PopupMenu and wires its signals.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

public partial class DesignDropdown : Control
{
	public enum Marker
	{
		Radio,
		Check
	}

	/// <summary>
	/// Id goes to the popup item and comes back through ItemSelected. Selected picks the marker
	/// icon. SeparatorBefore adds a separator only if some item already precedes it, so a separator
	/// on the first entry is dropped.
	/// </summary>
	public readonly struct Entry
	{
		public int Id { get; init; }
		public string Text { get; init; }
		public bool Selected { get; init; }
		public bool Disabled { get; init; }
		public bool SeparatorBefore { get; init; }
	}

	public event Action<int> ItemSelected;

	public event Action Opening;

	private string _caption = string.Empty;
	private bool _open;
	private bool _pressed;
	private bool _enabled = true;
	private bool _openUpward = true;
	private float _popupWidth = 224f;
	private Marker _marker = Marker.Radio;
	private Vector2 _contentOffset;
	private int _captionFontSize = 15;
	private readonly List<Entry> _entries = new();
	private PopupMenu _popup;

	public string Caption
	{
		get => _caption;
		set
		{
			_caption = value ?? string.Empty;
			QueueRedraw();
		}
	}

	public bool Enabled
	{
		get => _enabled;
		set
		{
			_enabled = value;
			// Closing on disable keeps the popup from staying open while anchor input is ignored.
			if (!_enabled) Close();
			QueueRedraw();
		}
	}

	public bool OpenUpward
	{
		get => _openUpward;
		set => _openUpward = value;
	}

	public float PopupWidth
	{
		get => _popupWidth;
		// Widths below 72 are raised to 72; for example, 50 becomes 72.
		set => _popupWidth = Mathf.Max(72f, value);
	}

	public Marker MarkerKind
	{
		get => _marker;
		set => _marker = value;
	}

	public Vector2 ContentOffset
	{
		get => _contentOffset;
		set
		{
			_contentOffset = value;
			QueueRedraw();
		}
	}

	public int CaptionFontSize
	{
		get => _captionFontSize;
		set
		{
			_captionFontSize = Mathf.Max(1, value);
			QueueRedraw();
		}
	}

	public bool IsOpen => _open;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Stop;
		FocusMode = FocusModeEnum.None;
		MouseDefaultCursorShape = CursorShape.PointingHand;
		ClipContents = false;

		_popup = new PopupMenu { Name = "DropdownPopup" };
		_popup.IdPressed += OnPopupItemSelected;
		_popup.PopupHide += OnPopupHide;
		AddChild(_popup);
		GuiInput += OnAnchorInput;
	}

	public override void _ExitTree()
	{
		Close();
	}

	public void SetEntries(IReadOnlyList<Entry> entries)
	{
		_entries.Clear();
		if (entries != null)
			_entries.AddRange(entries);
		// A popup that is already open is rebuilt at once so it shows the new entries.
		if (_open)
			ShowPopup();
	}

	public void Close()
	{
		_pressed = false;
		// Hiding a visible popup raises PopupHide, which resets state through OnPopupHide. When
		// the popup is hidden or no longer valid, the reset runs directly instead.
		if (GodotObject.IsInstanceValid(_popup) && _popup.Visible)
			_popup.Hide();
		else
			OnPopupHide();
	}

	public override void _Draw()
	{
		// The offset applies only to this draw pass and is undone at the end.
		if (_contentOffset != Vector2.Zero)
			DrawSetTransform(_contentOffset);

		var anchor = AnchorTexture();
		LoginDesign.DrawPatch(this, anchor, Size, 16, 16, 16, 16, 8f);

		var arrow = ArrowTexture();
		float arrowSize = 24f;
		var arrowOrigin = new Vector2(Size.X - 32f, (Size.Y - arrowSize) / 2f);
		DrawTextureRect(arrow, new Rect2(arrowOrigin, new Vector2(arrowSize, arrowSize)), false);

		var font = LoginDesign.ScBold;
		Color color = !_enabled ? DesignDropdownTheme.DisabledColor : _open ? DesignDropdownTheme.CaptionOpenColor : DesignDropdownTheme.CaptionColor;
		// The text gets a 14-pixel left pad and 36 pixels for the arrow, floored at 0. For
		// example, a width of 200 gives a limit of 150.
		float textRight = Mathf.Max(0f, Size.X - 14f - 36f);
		float ascent = font.GetAscent(_captionFontSize);
		float descent = font.GetDescent(_captionFontSize);
		// This centres the line box vertically. For example, with a height of 40, an ascent of 12
		// and a descent of 4, the baseline is (40-16)/2+12 = 24.
		float baseline = (Size.Y - (ascent + descent)) / 2f + ascent;
		DrawString(
			font,
			new Vector2(14f, baseline),
			_caption,
			HorizontalAlignment.Left,
			textRight,
			_captionFontSize,
			color);

		if (_contentOffset != Vector2.Zero)
			DrawSetTransform(Vector2.Zero);
	}

	private void OnAnchorInput(InputEvent @event)
	{
		if (!_enabled) return;

		// A release toggles the popup only when the press began on this control. The event is
		// accepted so it does not propagate further.
		if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
		{
			if (mb.Pressed)
			{
				_pressed = true;
				QueueRedraw();
			}
			else if (_pressed)
			{
				_pressed = false;
				Toggle();
			}
			AcceptEvent();
			return;
		}

		if (@event is InputEventScreenTouch touch)
		{
			if (touch.Pressed)
			{
				_pressed = true;
				QueueRedraw();
			}
			else if (_pressed)
			{
				_pressed = false;
				Toggle();
			}
			AcceptEvent();
		}
	}

	private void Toggle()
	{
		if (_open)
		{
			Close();
			return;
		}
		Opening?.Invoke();
		ShowPopup();
	}

	private void ShowPopup()
	{
		_popup.Clear();
		foreach (var entry in _entries)
		{
			if (entry.SeparatorBefore && _popup.ItemCount > 0)
				_popup.AddSeparator();

			// The index is taken before the add, because SetItemDisabled takes a position, which
			// counts separators and differs from the id.
			int index = _popup.ItemCount;
			Texture2D icon = MarkerTexture(entry);
			_popup.AddIconItem(icon, entry.Text, entry.Id);
			if (entry.Disabled)
				_popup.SetItemDisabled(index, true);
		}

		FormPopupTheme.ApplyLogin(_popup, FormPopupTheme.ListFontSize(this, 18));
		_open = true;
		if (_openUpward)
			FormPopupTheme.PopupAbove(this, _popup);
		else
			FormPopupTheme.PopupBelow(this, _popup);
		QueueRedraw();
	}

	private void OnPopupItemSelected(long id)
	{
		// The signal delivers the id as a long, and it is narrowed back to the int that the
		// entries use.
		ItemSelected?.Invoke((int)id);
	}

	private void OnPopupHide()
	{
		_open = false;
		_pressed = false;
		QueueRedraw();
	}

	private Texture2D MarkerTexture(Entry entry)
	{
		if (_marker == Marker.Check)
			return entry.Selected ? LoginDesign.CheckboxOn : LoginDesign.CheckboxOff;
		return entry.Selected ? FormTextures.RadioSelected : FormTextures.RadioEmpty;
	}

	private Texture2D AnchorTexture()
	{
		// The checks run in priority order: disabled, then pressed, then open, then normal.
		// ArrowTexture follows the same order.
		if (!_enabled) return DesignDropdownTheme.AnchorDisabled;
		if (_pressed) return DesignDropdownTheme.AnchorPressed;
		if (_open) return DesignDropdownTheme.AnchorOpen;
		return DesignDropdownTheme.AnchorNormal;
	}

	private Texture2D ArrowTexture()
	{
		if (!_enabled) return DesignDropdownTheme.ArrowDisabled;
		if (_pressed) return DesignDropdownTheme.ArrowPressed;
		if (_open) return DesignDropdownTheme.ArrowOpen;
		return DesignDropdownTheme.ArrowNormal;
	}
}
