/*
 * Shows one flower entry as a 75×75 grid cell with its icon, a stack count and a selection frame,
 * or as a dimmed placeholder when there is no entry. Bind and BindPlaceholder store the state, and
 * they redraw only once the node is ready, since _Ready builds the frame, icon, spinner and label
 * they write to. Refresh takes the icon from the ImageService cache when it can, and otherwise
 * requests it with a callback keyed to _bindGeneration. BuildHintDocument turns the same entry
 * into a tooltip with its name, description, signature and up to two percentage parameters.
 */
using BeldeVex.Autoload;
using static BeldeVex.Domain.PlayerFlowers;
using BeldeVex.Images;
using Godot;

namespace BeldeVex.UI;

public partial class FlowersSlotView : PanelContainer
{
	private V6SlotFrame? _well;
	private bool _placeholder;
	private bool _selected;
	private Label? _count;
	private TextureRect? _icon;
	private ImageLoadingSpinner? _loadingSpinner;
	/// <summary>
	/// Bind increments this, and a load callback applies its texture only if the value it captured
	/// still matches, so a slow request for an earlier entry cannot overwrite a newer one.
	/// </summary>
	private uint _bindGeneration;
	private int _entryIndex = -1;
	private FlowerEntry _entry;

	public override void _Ready()
	{
		CustomMinimumSize = new Vector2(75f, 75f);
		Size = CustomMinimumSize;
		// This runs before any child is added, so here it reaches only the panel itself; the
		// content container, icon and label set Ignore on their own.
		SetSubtreeMousePass(this);
		AddThemeStyleboxOverride("panel", new StyleBoxEmpty());

		_well = new V6SlotFrame();
		AddChild(_well);
		_well.SetTexture(V6Ui.SlotNormal);

		var content = new Control { MouseFilter = MouseFilterEnum.Ignore };
		content.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(content);

		_icon = new TextureRect
		{
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_icon.SetAnchorsPreset(LayoutPreset.FullRect);
		content.AddChild(_icon);
		_loadingSpinner = ImageLoadingSpinner.AttachTo(content, 6);

		_count = new Label
		{
			MouseFilter = MouseFilterEnum.Ignore,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
		};
		_count.SetAnchorsPreset(LayoutPreset.TopLeft);
		_count.OffsetLeft = 3f;
		_count.OffsetTop = 3f;
		_count.LabelSettings = new LabelSettings
		{
			FontSize = 10,
			FontColor = new Color(1f, 1f, 0f),
			ShadowColor = Colors.Black,
			ShadowOffset = new Vector2(1f, 1f),
			ShadowSize = 1,
		};
		content.AddChild(_count);
	}

	public bool IsPlaceholder => _placeholder;

	public void Bind(FlowerEntry entry, int entryIndex)
	{
		_placeholder = false;
		_entry = entry;
		_entryIndex = entryIndex;
		Modulate = Colors.White;
		_bindGeneration++;
		if (IsNodeReady())
			Refresh();
	}

	public void BindPlaceholder()
	{
		_placeholder = true;
		_entryIndex = -1;
		_selected = false;
		// A placeholder is drawn at 45% alpha, and Bind resets Modulate to opaque white.
		Modulate = new Color(1f, 1f, 1f, 0.45f);
		if (!IsNodeReady())
			return;
		_icon!.Texture = null;
		_count!.Text = "";
		_loadingSpinner?.SetActive(false);
		ApplySelectedFace();
	}

	public void SetSelected(bool selected)
	{
		// A placeholder can never appear selected, even if true is passed.
		_selected = selected && !_placeholder;
		if (IsNodeReady())
			ApplySelectedFace();
	}

	private void ApplySelectedFace()
	{
		_well!.SetTexture(_selected ? WindowUi.SlotSelected : V6Ui.SlotNormal);
	}

	public HintDocument BuildHintDocument()
	{
		var document = new HintDocument();
		if (_placeholder)
			return document;
		if (!string.IsNullOrEmpty(_entry.Name))
			document.AddText(_entry.Name, null, 24, true, true,
				HintAlign.Center);
		if (!IsNullLike(_entry.Description))
			document.AddText(GameLocale.TrFormat("FLOW_HINT_DESC",
				_entry.Description.Trim()), HintPalette.Description, 16, false, true,
				HintAlign.Left);
		if (!IsNullLike(_entry.Signature))
			document.AddText(GameLocale.TrFormat("FLOW_HINT_SIGN",
				_entry.Signature.Trim()), HintPalette.Secondary, 16, false, true,
				HintAlign.Left);
		// This flag adds the divider once, just before the first parameter shown, and leaves it
		// out entirely when neither parameter qualifies.
		bool ruled = false;
		AddParam(document, ref ruled, _entry.Param1Id, _entry.Param1Value);
		AddParam(document, ref ruled, _entry.Param2Id, _entry.Param2Value);
		// The document is sealed only when something was added, so a placeholder or empty entry
		// returns an unsealed, empty document.
		if (document.Pieces.Count > 0)
			document.Seal();
		return document;
	}

	private static void AddParam(HintDocument document, ref bool ruled, int id, int value)
	{
		// Ids outside 0 to 22 and zero values are skipped; for example, 12 gives "+12%" in the
		// Good colour and -5 gives "-5%" in the Bad colour.
		if (id < 0 || id > 22 || value == 0)
			return;
		if (!ruled)
		{
			document.AddRule();
			ruled = true;
		}
		var color = value > 0 ? HintPalette.Good : HintPalette.Bad;
		string amount = value > 0 ? $"+{value}%" : $"{value}%";
		document.AddPair(FlowParamName(id), amount, color, 6f, false);
	}

	public void Refresh()
	{
		if (!IsNodeReady())
			return;
		// A count of 0 or 1 shows no label, while 3 shows "x 3".
		_count!.Text = _entry.Count <= 1 ? "" : $"x {_entry.Count}";
		_icon!.Texture = null;
		// With image id 0 or no image service, the icon stays empty and the spinner stays off.
		if (_entry.ImageId == 0 || !ImageService.TryGetInstance(out var images))
		{
			_loadingSpinner?.SetActive(false);
			return;
		}
		if (images.TryGetCachedTexture(ImageCategory.Flowers, _entry.ImageId,
			out var cachedTexture) && cachedTexture is not null)
		{
			_icon.Texture = cachedTexture;
			_loadingSpinner?.SetActive(false);
			return;
		}

		// The generation is captured before the request so the callback can tell whether the slot
		// was rebound meanwhile.
		uint generation = _bindGeneration;
		_loadingSpinner?.SetActive(true);
		images.RequestFlower(_entry.ImageId, _entry.LastTime, texture =>
		{
			// The callback may arrive after this node was freed or bound to another entry, and in
			// either case it is ignored.
			if (!GodotObject.IsInstanceValid(this) || generation != _bindGeneration)
				return;
			_loadingSpinner?.ApplyLoadResult(texture,
				images.IsPermanentlyMissing(ImageCategory.Flowers, _entry.ImageId));
			_icon!.Texture = texture;
		});
	}

	private static void SetSubtreeMousePass(Node root)
	{
		if (root is Control control)
			control.MouseFilter = MouseFilterEnum.Ignore;
		foreach (Node child in root.GetChildren())
			SetSubtreeMousePass(child);
	}

	private static string FlowParamName(int id)
	{
		string key = $"FLOW_PARAM_{id}";
		string name = GameLocale.Tr(key);
		// A translation equal to its own key counts as missing, so id 7 with no text shows "#7".
		return name != key ? name : $"#{id}";
	}

	/// Server strings are sometimes the literal word "null" - never show
	/// that to the player.
	private static bool IsNullLike(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return true;
		return text.Trim().Equals("null", System.StringComparison.OrdinalIgnoreCase);
	}
}
