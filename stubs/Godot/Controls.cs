// Part of the Godot engine stand-in (see Godot.cs): controls and containers as plain holders of their properties.
namespace Godot
{
	public class AcceptDialog : Window
	{
		public new class MethodName : Window.MethodName { }
		public new class SignalName : Window.SignalName { }
		public new class PropertyName : Window.PropertyName { }
		public AcceptDialog() { }
		public event Action Canceled;
		public event Action Confirmed;
		public string DialogText { get; set; }
		public string OkButtonText { get; set; }
	}
	public class BaseButton : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public enum DrawMode
		{
			Hover = 2,
			Pressed = 1,
		}
		public delegate void ToggledEventHandler(bool toggledOn);
		public event Action ButtonDown;
		private bool _buttonPressed;
		public bool ButtonPressed
		{
			get => _buttonPressed;
			// Unlike Godot, where set_pressed leaves a button that is not in toggle mode
			// unpressed, this stub stores the value whatever ToggleMode is. Toggled is still
			// raised only in toggle mode.
			set
			{
				if (_buttonPressed == value)
					return;
				_buttonPressed = value;
				if (ToggleMode)
					Toggled?.Invoke(value);
			}
		}
		public event Action ButtonUp;
		public bool Disabled { get; set; }
		/// <summary>
		/// This stub always gives the enum's zero value. Godot's get_draw_mode reports the button's
		/// current hover, pressed or disabled state.
		/// </summary>
		public BaseButton.DrawMode GetDrawMode() => default!;
		public event Action Pressed;
		public bool ToggleMode { get; set; }
		public event BaseButton.ToggledEventHandler Toggled;
	}
	public class BoxContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public enum AlignmentMode
		{
			Begin = 0,
			Center = 1,
		}
		public BoxContainer.AlignmentMode Alignment { get; set; }
	}
	public class Button : BaseButton
	{
		public new class MethodName : BaseButton.MethodName { }
		public new class SignalName : BaseButton.SignalName { }
		public new class PropertyName : BaseButton.PropertyName { }
		public Button() { }
		public HorizontalAlignment Alignment { get; set; }
		public bool ClipText { get; set; }
		public bool ExpandIcon { get; set; }
		public bool Flat { get; set; }
		public Texture2D Icon { get; set; }
		public HorizontalAlignment IconAlignment { get; set; }
		public string Text { get; set; }
		public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
		public VerticalAlignment VerticalIconAlignment { get; set; }
	}
	public class CenterContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public CenterContainer() { }
	}
	public class ColorRect : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public ColorRect() { }
		public Color Color { get; set; }
	}
	public class ConfirmationDialog : AcceptDialog
	{
		public new class MethodName : AcceptDialog.MethodName { }
		public new class SignalName : AcceptDialog.SignalName { }
		public new class PropertyName : AcceptDialog.PropertyName { }
		public ConfirmationDialog() { }
		public string CancelButtonText { get; set; }
	}
	public class Container : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public void QueueSort() { }
	}
	public class GridContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public GridContainer() { }
		public int Columns { get; set; }
	}
	public class HBoxContainer : BoxContainer
	{
		public new class MethodName : BoxContainer.MethodName { }
		public new class SignalName : BoxContainer.SignalName { }
		public new class PropertyName : BoxContainer.PropertyName { }
		public HBoxContainer() { }
	}
	public class FlowContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class PropertyName : Container.PropertyName { }
		public new class SignalName : Container.SignalName { }
	}
	public class HFlowContainer : FlowContainer
	{
		public new class MethodName : FlowContainer.MethodName { }
		public new class SignalName : FlowContainer.SignalName { }
		public new class PropertyName : FlowContainer.PropertyName { }
		public HFlowContainer() { }
	}
	public class Label : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public Label() { }
		public TextServer.AutowrapMode AutowrapMode { get; set; }
		public bool ClipText { get; set; }
		/// <summary>
		/// Both return 0 in this stub. Godot counts and measures the wrapped lines of the label's
		/// text.
		/// </summary>
		public int GetLineCount() => default!;
		public int GetLineHeight(int line = -1) => default!;
		public HorizontalAlignment HorizontalAlignment { get; set; }
		public LabelSettings LabelSettings { get; set; }
		public int MaxLinesVisible { get; set; } = -1;
		public string Text { get; set; } = "";
		public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
		public VerticalAlignment VerticalAlignment { get; set; }
	}
	public class LineEdit : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public delegate void TextChangedEventHandler(string newText);
		public delegate void TextSubmittedEventHandler(string newText);
		public enum VirtualKeyboardTypeEnum
		{
			Number = 2,
		}
		public LineEdit() { }
		public HorizontalAlignment Alignment { get; set; }
		public bool CaretBlink { get; set; }
		public int CaretColumn { get; set; }
		public void Clear() => Text = "";
		public void Deselect() { }
		public void Edit() { }
		public bool Editable { get; set; }
		public bool KeepEditingOnTextSubmit { get; set; }
		public int MaxLength { get; set; }
		public string PlaceholderText { get; set; } = "";
		public bool Secret { get; set; }
		public string SecretCharacter { get; set; } = "•";
		public void SelectAll() { }
		public string Text { get; set; } = "";
		public event LineEdit.TextChangedEventHandler TextChanged;
		public event LineEdit.TextSubmittedEventHandler TextSubmitted;
		public LineEdit.VirtualKeyboardTypeEnum VirtualKeyboardType { get; set; }
	}
	public class MarginContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public MarginContainer() { }
	}
	public class NinePatchRect : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public enum AxisStretchMode
		{
			Stretch = 0,
			Tile = 1,
			TileFit = 2,
		}
		public NinePatchRect() { }
		public NinePatchRect.AxisStretchMode AxisStretchHorizontal { get; set; }
		public NinePatchRect.AxisStretchMode AxisStretchVertical { get; set; }
		public bool DrawCenter { get; set; }
		public int PatchMarginBottom { get; set; }
		public int PatchMarginLeft { get; set; }
		public int PatchMarginRight { get; set; }
		public int PatchMarginTop { get; set; }
		public Texture2D Texture { get; set; }
	}
	public class OptionButton : Button
	{
		public new class MethodName : Button.MethodName { }
		public new class SignalName : Button.SignalName { }
		public new class PropertyName : Button.PropertyName { }
		public delegate void ItemSelectedEventHandler(long index);
		private readonly List<(string Label, int Id, Variant Meta)> _items = new();
		public OptionButton() { }
		/// <summary>
		/// Adding the first item does not select it here, so Selected stays -1 until Select is
		/// called. Godot selects the first selectable item as it is added.
		/// </summary>
		public void AddItem(string label, int id = -1) => _items.Add((label, id < 0 ? _items.Count : id, default));
		/// <summary>
		/// Text is left as it was. Godot's clear also empties the button's text.
		/// </summary>
		public void Clear()
		{
			_items.Clear();
			Selected = -1;
		}
		/// <summary>
		/// An index out of range throws here. Godot reports an error and returns an empty value.
		/// </summary>
		public Variant GetItemMetadata(int idx) => _items[idx].Meta;
		public string GetItemText(int idx) => _items[idx].Label;
		public int ItemCount => _items.Count;
		public event OptionButton.ItemSelectedEventHandler ItemSelected;
		public void Select(int idx)
		{
			Selected = idx;
			Text = idx >= 0 && idx < _items.Count ? _items[idx].Label : "";
		}
		public int Selected { get; private set; } = -1;
		public void SetItemMetadata(int idx, Variant metadata) => _items[idx] = (_items[idx].Label, _items[idx].Id, metadata);
	}
	public class Panel : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public Panel() { }
	}
	public class PanelContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public PanelContainer() { }
	}
	public class Popup : Window
	{
		public new class MethodName : Window.MethodName { }
		public new class SignalName : Window.SignalName { }
		public new class PropertyName : Window.PropertyName { }
		public event Action PopupHide;
	}
	public class PopupMenu : Popup
	{
		public new class MethodName : Popup.MethodName { }
		public new class SignalName : Popup.SignalName { }
		public new class PropertyName : Popup.PropertyName { }
		public delegate void IdPressedEventHandler(long id);
		private readonly List<(string Text, int Id)> _items = new();
		public PopupMenu() => Visible = false;
		/// <summary>
		/// The icon and accelerator are dropped, so only the label and id are kept. Godot stores
		/// both with the item.
		/// </summary>
		public void AddIconItem(Texture2D texture, string label, int id = -1, Key accel = Key.None) => AddItem(label, id, accel);
		public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id < 0 ? _items.Count : id));
		public void AddSeparator(string label = "", int id = -1) => _items.Add((label, id));
		public void Clear() => _items.Clear();
		/// <summary>
		/// An index out of range throws here. Godot reports an error and returns a default value.
		/// </summary>
		public int GetItemId(int index) => _items[index].Id;
		public string GetItemText(int index) => _items[index].Text;
		public event PopupMenu.IdPressedEventHandler IdPressed;
		public int ItemCount => _items.Count;
		/// <summary>
		/// Both do nothing in this stub, so neither the disabled state nor the icon is kept for the
		/// item.
		/// </summary>
		public void SetItemDisabled(int index, bool disabled) { }
		public void SetItemIcon(int index, Texture2D icon) { }
		public void SetItemText(int index, string text) => _items[index] = (text, _items[index].Id);
	}
	public class ProgressBar : Range
	{
		public new class MethodName : Range.MethodName { }
		public new class SignalName : Range.SignalName { }
		public new class PropertyName : Range.PropertyName { }
		public ProgressBar() { }
		public bool ShowPercentage { get; set; }
	}
	public class Range : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class PropertyName : Control.PropertyName { }
		public new class SignalName : Control.SignalName
		{
			public static readonly StringName ValueChanged = "ValueChanged";
		}
		public event Action<double> ValueChanged;
		private double _value;
		public double MinValue { get; set; }
		public double MaxValue { get; set; } = 100;
		public double Value
		{
			get => _value;
			set
			{
				// This stub never rounds to a step. Changing MinValue or MaxValue later does not
				// re-clamp Value. Godot's Range does both.
				double clamped = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
				if (clamped == _value)
					return;
				_value = clamped;
				ValueChanged?.Invoke(clamped);
				RaiseConnected(SignalName.ValueChanged, clamped);
			}
		}
	}
	public class RichTextLabel : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public enum ListType
		{
			Dots = 3,
			Numbers = 0,
		}
		public delegate void MetaClickedEventHandler(Variant meta);
		public delegate void MetaHoverEndedEventHandler(Variant meta);
		public delegate void MetaHoverStartedEventHandler(Variant meta);
		public RichTextLabel() { }
		/// <summary>
		/// Images are dropped, so they leave no trace in Text or GetParsedText.
		/// </summary>
		public void AddImage(Texture2D image, int width = 0, int height = 0, Color? color = null, InlineAlignment inlineAlign = InlineAlignment.Center, Rect2? region = null, Variant key = default, bool pad = false, string tooltip = "", bool sizeInPercent = false) { }
		private readonly System.Text.StringBuilder _text = new();
		/// <summary>
		/// Plain text is appended as it is, so brackets in it are later read by GetParsedText as
		/// tags and removed. In Godot, text added with add_text stays literal.
		/// </summary>
		public void AddText(string text) => _text.Append(text);
		public void AppendText(string bbcode) => _text.Append(bbcode);
		public TextServer.AutowrapMode AutowrapMode { get; set; }
		public bool BbcodeEnabled { get; set; }
		public void Clear() => _text.Clear();
		public bool ContextMenuEnabled { get; set; }
		public bool FitContent { get; set; }
		/// <summary>
		/// Both return 0 in this stub. Godot measures the laid-out content.
		/// </summary>
		public int GetContentHeight() => default!;
		public int GetContentWidth() => default!;
		public HorizontalAlignment HorizontalAlignment { get; set; }
		public event RichTextLabel.MetaClickedEventHandler MetaClicked;
		public event RichTextLabel.MetaHoverEndedEventHandler MetaHoverEnded;
		public event RichTextLabel.MetaHoverStartedEventHandler MetaHoverStarted;
		public bool MetaUnderlined { get; set; }
		public void Newline() => _text.Append('\n');
		/// <summary>The text without its BBCode tags, the escapes [lb] and [rb] read as [ and ], as Godot's get_parsed_text gives it.</summary>
		public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(_text.ToString(), @"\[/?[a-z_]+(=[^\]]*)?[^\]]*\]",
			m => m.Value switch { "[lb]" => "[", "[rb]" => "]", _ => "" });
		/// <summary>
		/// The Push and Pop calls record nothing here, so pushed formatting, lists, paragraphs and
		/// meta spans are not kept. Godot builds the label's items from them.
		/// </summary>
		public void Pop() { }
		public void PushBold() { }
		public void PushColor(Color color) { }
		public void PushItalics() { }
		public void PushList(int level, RichTextLabel.ListType type, bool capitalize) { }
		public void PushList(int level, RichTextLabel.ListType type, bool capitalize, string bullet = "•") { }
		public void PushMeta(Variant data) { }
		public void PushParagraph(HorizontalAlignment alignment, Control.TextDirection baseDirection = Control.TextDirection.Auto, string language = "", TextServer.StructuredTextParser stParser = TextServer.StructuredTextParser.Default, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound | TextServer.JustificationFlag.SkipLastLine | TextServer.JustificationFlag.DoNotSkipSingleLine, float[] tabStops = null) { }
		public void PushUnderline() { }
		public bool ScrollActive { get; set; }
		public bool SelectionEnabled { get; set; }
		public bool ShortcutKeysEnabled { get; set; }
		public string Text
		{
			get => _text.ToString();
			set
			{
				_text.Clear();
				_text.Append(value);
			}
		}
		public VerticalAlignment VerticalAlignment { get; set; }
	}
	public class ScrollContainer : Container
	{
		public new class MethodName : Container.MethodName { }
		public new class SignalName : Container.SignalName { }
		public new class PropertyName : Container.PropertyName { }
		public enum ScrollMode
		{
			Auto = 1,
			Disabled = 0,
			ShowNever = 3,
		}
		private VScrollBar _vScrollBar;
		public ScrollContainer() { }
		/// <summary>The vertical bar; its range is the content's height, as the engine sets it on layout.</summary>
		public VScrollBar GetVScrollBar()
		{
			_vScrollBar ??= new VScrollBar();
			float content = 0f;
			foreach (var child in Children)
				if (child is Control c)
					content = Math.Max(content, c.GetCombinedMinimumSize().Y);
			_vScrollBar.MaxValue = content;
			return _vScrollBar;
		}
		public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; }
		public int ScrollDeadzone { get; set; }
		public int ScrollVertical { get; set; }
		public ScrollContainer.ScrollMode VerticalScrollMode { get; set; }
	}
	public class TextEdit : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
	}
	public class TextureButton : BaseButton
	{
		public new class MethodName : BaseButton.MethodName { }
		public new class SignalName : BaseButton.SignalName { }
		public new class PropertyName : BaseButton.PropertyName { }
		public enum StretchModeEnum
		{
			KeepAspectCentered = 5,
			Scale = 0,
		}
		public TextureButton() { }
		public bool IgnoreTextureSize { get; set; }
		public TextureButton.StretchModeEnum StretchMode { get; set; }
		public Texture2D TextureDisabled { get; set; }
		public Texture2D TextureHover { get; set; }
		public Texture2D TextureNormal { get; set; }
		public Texture2D TexturePressed { get; set; }
	}
	public class TextureRect : Control
	{
		public new class MethodName : Control.MethodName { }
		public new class SignalName : Control.SignalName { }
		public new class PropertyName : Control.PropertyName { }
		public enum ExpandModeEnum
		{
			FitWidthProportional = 3,
			IgnoreSize = 1,
		}
		public enum StretchModeEnum
		{
			Keep = 2,
			KeepAspectCentered = 5,
			KeepAspectCovered = 6,
			KeepCentered = 3,
			Scale = 0,
			Tile = 1,
		}
		public TextureRect() { }
		public TextureRect.ExpandModeEnum ExpandMode { get; set; }
		public bool FlipH { get; set; }
		public bool FlipV { get; set; }
		public TextureRect.StretchModeEnum StretchMode { get; set; }
		public Texture2D Texture { get; set; }
	}
	public class VBoxContainer : BoxContainer
	{
		public new class MethodName : BoxContainer.MethodName { }
		public new class SignalName : BoxContainer.SignalName { }
		public new class PropertyName : BoxContainer.PropertyName { }
		public VBoxContainer() { }
	}
	public class ScrollBar : Range
	{
		public new class MethodName : Range.MethodName { }
		public new class PropertyName : Range.PropertyName { }
		public new class SignalName : Range.SignalName { }
	}
	public class VScrollBar : ScrollBar
	{
		public new class MethodName : ScrollBar.MethodName { }
		public new class SignalName : ScrollBar.SignalName { }
		public new class PropertyName : ScrollBar.PropertyName { }
	}
}
