/*
 * Builds and lays out the inventory bag footer: a weight plate, a discard-all button and a drop
 * zone, all parented under one scale host node. _Ready builds the nodes and lays them out. Later
 * resizes and calls to SetLayout or SetStackedUnderQuickAccess re-run LayoutContent, which does
 * nothing until the node is ready. In normal mode the host is scaled uniformly against a 99-pixel
 * design height. In stacked mode it stays unscaled and the footer sizes itself to its content. The
 * discard button opens a confirmation dialog before the session's connection is asked to discard
 * the inventory.
 */
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Bag footer holding the weight plate, the discard-all button and the drop zone.
/// </summary>
public partial class InventoryBagFooter : Control
{
	private InventoryBagFooterBackdrop _backdrop = null!;
	private Control _weightHost = null!;
	private TextureRect _weightBackground = null!;
	private Label _weightLabel = null!;
	private InventoryDiscardAllButton _discardAllButton = null!;
	private Control _dropZone = null!;
	private TextureRect _dropIcon = null!;
	private bool _dropHighlight;
	private float _layoutWidth;
	/// <summary>
	/// Design height of the footer; any stored height of 1 or less falls back to 99.
	/// </summary>
	private float _layoutHeight = 99f;
	/// <summary>
	/// Parent of every visible child, so a single Scale on it resizes the whole footer at once.
	/// </summary>
	private Control _scaleHost = null!;
	private bool _stackedUnderQuickAccess;
	/// <summary>
	/// Only replaced by values above 1, so a later call without a width keeps the last column
	/// width.
	/// </summary>
	private float _stackedColumnWidth;

	private static readonly Color WeightTextOverColor = new(1f, 0.65f, 0.65f, 1f);
	private static readonly Color DropHighlightModulate = new(1f, 1f, 0.82f, 1f);
	private const int WeightFontSize = 16;
	private const int DiscardAllButtonGap = 10;

	public Control DropZone => _dropZone;
	public Label WeightLabel => _weightLabel;

	public override void _Ready()
	{
		BuildUi();
		LayoutContent();
	}

	public override void _Notification(int what)
	{
		if (what == NotificationResized)
		{
			LayoutContent();
		}
	}

	/// <summary>
	/// Reports the stored layout size once one is set; before that it reports the current
	/// CustomMinimumSize width and the 99 design height.
	/// </summary>
	public override Vector2 _GetMinimumSize()
	{
		return new Vector2(
			_layoutWidth > 1f ? _layoutWidth : CustomMinimumSize.X,
			_layoutHeight > 1f ? _layoutHeight : 99f);
	}

	public void SetLayoutWidth(float width)
	{
		SetLayout(width, _layoutHeight);
	}

	/// <summary>Below compact quick-access: wider footer, weight plate on top, discard + drop beneath.</summary>
	public void SetStackedUnderQuickAccess(bool stacked, float columnWidth = 0f)
	{
		_stackedUnderQuickAccess = stacked;
		if (columnWidth > 1f)
		{
			_stackedColumnWidth = columnWidth;
		}

		// Stacked layout hides the backdrop, so leaving stacked mode shows it again immediately,
		// even before any layout pass runs.
		if (!stacked && IsInstanceValid(_backdrop))
		{
			_backdrop.Visible = true;
		}

		if (IsNodeReady())
		{
			LayoutContent();
		}
	}

	public void SetLayout(float width, float height)
	{
		// Widths of 1 or less are ignored outright, and the height passed with them is not stored
		// either.
		if (width <= 1f)
		{
			return;
		}

		_layoutWidth = width;
		_layoutHeight = height > 1f ? height : 99f;
		CustomMinimumSize = new Vector2(width, _layoutHeight);
		if (IsNodeReady())
		{
			LayoutContent();
		}
	}

	private void BuildUi()
	{
		MouseFilter = MouseFilterEnum.Stop;
		// Clipping cuts off content that the scale host or an off-centre stacked plate pushes past
		// the footer's bounds.
		ClipContents = true;
		CustomMinimumSize = new Vector2(0f, 99f);

		_scaleHost = new Control
		{
			MouseFilter = MouseFilterEnum.Ignore,
			PivotOffset = Vector2.Zero
		};
		AddChild(_scaleHost);

		_backdrop = new InventoryBagFooterBackdrop();
		_scaleHost.AddChild(_backdrop);

		_weightHost = new Control
		{
			CustomMinimumSize = InventoryLayout.WeightPlateSize,
			Size = InventoryLayout.WeightPlateSize,
			MouseFilter = MouseFilterEnum.Ignore
		};
		_scaleHost.AddChild(_weightHost);

		_weightBackground = new TextureRect
		{
			Texture = InventoryBagFooterTextures.Weight,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Keep,
			MouseFilter = MouseFilterEnum.Ignore
		};
		_weightBackground.SetAnchorsPreset(LayoutPreset.FullRect);
		_weightHost.AddChild(_weightBackground);

		_weightLabel = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.Off,
			ClipText = true,
			MouseFilter = MouseFilterEnum.Ignore
		};
		ConfigureWeightLabelStyle();
		_weightLabel.SetAnchorsPreset(LayoutPreset.FullRect);
		_weightHost.AddChild(_weightLabel);

		_discardAllButton = new InventoryDiscardAllButton
		{
			TooltipText = GameLocale.Tr("INVENTORY_DISCARD_ALL")
		};
		_discardAllButton.Pressed += OnDiscardAllPressed;
		_scaleHost.AddChild(_discardAllButton);

		var dropSize = InventoryLayout.DropZoneSize;
		_dropZone = new Control
		{
			CustomMinimumSize = dropSize,
			Size = dropSize,
			MouseFilter = MouseFilterEnum.Stop,
			TooltipText = GameLocale.Tr("INVENTORY_DROP_SLOT")
		};
		_scaleHost.AddChild(_dropZone);

		_dropIcon = new TextureRect
		{
			Texture = InventoryBagFooterTextures.DropIcon,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Keep,
			MouseFilter = MouseFilterEnum.Ignore
		};
		_dropIcon.SetAnchorsPreset(LayoutPreset.FullRect);
		_dropZone.AddChild(_dropIcon);
	}

	private void LayoutContent()
	{
		// Layout can be requested through the setters before BuildUi has run; this guard turns
		// those calls into no-ops.
		if (!IsNodeReady() || _backdrop == null || _weightHost == null ||
			_discardAllButton == null || _dropZone == null)
		{
			return;
		}

		if (_stackedUnderQuickAccess)
		{
			LayoutStackedUnderQuickAccess();
			return;
		}

		_backdrop.Visible = true;

		var width = _layoutWidth > 1f ? _layoutWidth : Size.X;
		if (width <= 1f || _scaleHost == null)
		{
			return;
		}

		const float baseH = 99f;
		// Children are laid out in 99-high design units and then scaled. For example, height 66
		// gives scale 0.667, and width 400 becomes layoutW 600, which spans 400 pixels after
		// scaling.
		var scale = _layoutHeight > 1f ? _layoutHeight / baseH : 1f;
		if (scale < 0.05f)
		{
			scale = 1f;
		}

		var layoutW = width / scale;
		const float layoutH = baseH;

		// Scale from top-left so the plate stays seated on the bag’s bottom edge.
		_scaleHost.PivotOffset = Vector2.Zero;
		_scaleHost.Scale = new Vector2(scale, scale);
		_scaleHost.Position = Vector2.Zero;
		_scaleHost.Size = new Vector2(layoutW, layoutH);

		var panelWidth = layoutW;
		var footerHeight = layoutH;
		var drop = InventoryLayout.DropZoneSize;
		// Drop zone is right-aligned 10 units from the edge, and the discard button sits
		// DiscardAllButtonGap to its left. All three pieces are centred vertically.
		var dropX = panelWidth - 10f - drop.X;
		var dropY = Mathf.Round((footerHeight - drop.Y) * 0.5f);
		_dropZone.Position = new Vector2(dropX, dropY);
		_dropZone.Size = drop;

		const float discardSize = 54f;
		var discardY = Mathf.Round((footerHeight - discardSize) * 0.5f);
		var discardX = dropX - DiscardAllButtonGap - discardSize;
		_discardAllButton.Position = new Vector2(discardX, discardY);
		_discardAllButton.Size = new Vector2(discardSize, discardSize);

		var plate = InventoryLayout.WeightPlateSize;
		var weightY = Mathf.Round((footerHeight - plate.Y) * 0.5f);
		_weightHost.Position = new Vector2(10f, weightY);
		_weightHost.Size = plate;

		// The backdrop is sized in the same unscaled design units as the children, since it also
		// lives under the scale host.
		_backdrop.LayoutPlate(panelWidth, footerHeight);
	}

	private void LayoutStackedUnderQuickAccess()
	{
		var width = _stackedColumnWidth > 1f ? _stackedColumnWidth : Size.X;
		if (width <= 1f || _scaleHost == null)
		{
			return;
		}

		_backdrop.Visible = false;

		_scaleHost.PivotOffset = Vector2.Zero;
		_scaleHost.Scale = Vector2.One;
		_scaleHost.Position = Vector2.Zero;

		var plate = InventoryLayout.WeightPlateSize;
		// Centring is clamped at 0, so a column narrower than the plate keeps the plate at the
		// left edge and lets it run past the right edge.
		var weightX = Mathf.Max(0f, Mathf.Round((width - plate.X) * 0.5f));
		const float weightY = 0f;
		_weightHost.Position = new Vector2(weightX, weightY);
		_weightHost.Size = plate;

		var drop = InventoryLayout.DropZoneSize;
		var actionSize = 54f;
		var gap = 10f;
		var topGap = 8f;
		// The row is as tall as the taller of the button and the drop zone, and each of them is
		// centred vertically within it.
		var rowH = Mathf.Max(actionSize, drop.Y);
		var actionY = weightY + plate.Y + topGap;
		var rowW = actionSize + gap + drop.X;
		var rowX = Mathf.Max(0f, Mathf.Round((width - rowW) * 0.5f));

		_discardAllButton.Position = new Vector2(rowX, actionY + (rowH - actionSize) * 0.5f);
		_discardAllButton.Size = new Vector2(actionSize, actionSize);

		var dropX = rowX + actionSize + gap;
		var dropY = actionY + (rowH - drop.Y) * 0.5f;
		_dropZone.Position = new Vector2(dropX, dropY);
		_dropZone.Size = drop;

		// Total height is plate height plus 8 plus the row height. With a drop zone no taller than
		// 54, that is plate height plus 62.
		var height = weightY + plate.Y + topGap + rowH;
		_scaleHost.Size = new Vector2(width, height);
		// These stored values are overwritten here, so switching back to normal mode scales
		// against this height until SetLayout is called again.
		_layoutWidth = width;
		_layoutHeight = height;
		CustomMinimumSize = new Vector2(width, height);
		Size = CustomMinimumSize;
	}

	public void SetDropHighlight(bool active)
	{
		// Skips repeated calls with the same state, and calls made before the icon exists.
		if (_dropHighlight == active || _dropIcon == null)
		{
			return;
		}

		_dropHighlight = active;
		_dropIcon.Modulate = active ? DropHighlightModulate : Colors.White;
	}

	public void SetWeight(uint current, uint max)
	{
		if (_weightLabel == null)
		{
			return;
		}

		// The tinted colour is used only when current is strictly above max; a bag at exactly max
		// weight stays white.
		_weightLabel.Text = GameLocale.TrFormat("INVENTORY_WEIGHT", current, max);
		_weightLabel.AddThemeColorOverride("font_color",
			current > max ? WeightTextOverColor : Colors.White);
	}

	private void ConfigureWeightLabelStyle()
	{
		_weightLabel.AddThemeFontSizeOverride("font_size", WeightFontSize);
		_weightLabel.AddThemeColorOverride("font_color", Colors.White);
		_weightLabel.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.55f));
		_weightLabel.AddThemeConstantOverride("shadow_offset_x", 1);
		_weightLabel.AddThemeConstantOverride("shadow_offset_y", 1);
	}

	/// <summary>Asks for confirmation, then discards the whole inventory.</summary>
	public static void RequestDiscardAll(Node host)
	{
		// A node outside the scene tree has no root to host the dialog, so the request is dropped.
		if (host.GetTree() == null)
		{
			return;
		}

		// The confirm callback is ConfirmDiscardAll, and no cancel callback is given.
		FramedConfirmDialog.Show(
			host.GetTree().Root,
			GameLocale.Tr("INVENTORY_DISCARD_ALL"),
			GameLocale.Tr("INVENTORY_DISCARD_ALL_CONFIRM"),
			ConfirmDiscardAll,
			null,
			220);
	}

	private void OnDiscardAllPressed()
	{
		RequestDiscardAll(this);
	}

	/// <summary>
	/// Runs only after the player confirms in the dialog.
	/// </summary>
	private static void ConfirmDiscardAll()
	{
		// Without a logged-in connection the confirmation has no effect.
		if (!GameSession.Instance.ConnectDialog.IsLoggedIn)
		{
			return;
		}

		// The player and location IDs are synced into the connection before the discard request is
		// sent.
		GameSession.Instance.ConnectDialog.SyncSaltContext(
			GameSession.Instance.World.Player.ID,
			GameSession.Instance.World.Loc.ID);
		GameSession.Instance.ConnectDialog.DiscardAllInventory();
	}
}
