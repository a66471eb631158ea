/*
 * A modal window lets the player list an item from their bag in their shop, with a count and a
 * sale price, plus a purchase price and buy limit when the shop can buy from players. Show creates
 * the dialog, attaches it to the scene root and pops it up centered. The constructor builds the
 * controls at once but fills in their text in a deferred call, after the frame shell has refreshed
 * its layout. Confirm parses the fields, clamps the prices through ReadPrice, sends one
 * PutPrivateItem command over the session connection and closes. Escape, both close requests, the
 * cancel button and a successful confirm all end in Close, which hides the window and queues it
 * for freeing.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using Godot;

namespace BeldeVex.UI;

/// <summary>在商店中上架玩家背包中的物品。</summary>
public partial class ShopPutItemDialog : Window
{
	private const int DialogWidth = 500;
	private const int DialogHeight = 480;
	private const int ContentPadding = 12;
	private const int GridHGap = 10;
	private const int GridVGap = 6;
	private const int FieldRowGap = 6;
	private const int ButtonRowGap = 12;
	/// <summary>
	/// Derived from the grid gap: 10 * 4 = 40 pixels. Changing GridHGap also changes the field and
	/// label heights, the main box separation and the MaxLength of the price inputs.
	/// </summary>
	private const float FieldHeight = GridHGap * 4f;
	private const int FieldFontSize = 15;
	private const float ActionButtonHeight = 48f;
	private const int ActionButtonFontSize = 14;
	private const int LabelFontSize = 14;
	private const float PresetButtonHeight = 48f;
	private const float PresetButtonMinWidth = 48f;
	private const int PresetButtonFontSize = 15;
	private static readonly Color LabelColor = new(0.93f, 0.9f, 0.82f);
	/// <summary>
	/// Marks an item as not for sale. A catalog entry whose sale equals this value opens with the
	/// checkbox ticked, and a ticked checkbox makes ReadPrice return this value whatever the text
	/// says.
	/// </summary>
	private const long SellPriceDisabledValue = 999999;
	/// <summary>
	/// Upper clamp for both prices. It has 10 digits, the same as the MaxLength given to the price
	/// inputs in SetupFields.
	/// </summary>
	private const long MaxShopPrice = 9999999999;

	private PopupFrameShell _frameShell = null!;
	private FormTextInput _countInput = null!;
	private FormTextInput _saleInput = null!;
	/// <summary>
	/// Stays null when the shop cannot buy from players, because BuildUi skips these rows. Every
	/// use checks IsInstanceValid first.
	/// </summary>
	private FormTextInput _purchaseInput = null!;
	private FormTextInput _limitInput = null!;
	private FormCheckBox _notForSale = null!;

	private readonly ShopState _shop;
	private readonly ItemStack _stack;
	private readonly int _bagIndex;
	/// <summary>
	/// Sent as the slot index when it is not negative; otherwise _bagIndex is sent.
	/// </summary>
	private readonly int _visibleIndex;

	/// <summary>打开上架对话框。</summary>
	public static void Show(Control host, ShopState shop, ItemStack stack, int bagIndex, int visibleIndex)
	{
		var dialog = new ShopPutItemDialog(shop, stack, bagIndex, visibleIndex);
		// Parented to the tree root rather than to host, so the window must be in the tree before
		// it is popped up.
		host.GetTree().Root.AddChild(dialog);
		FramedPopupWindow.PopupCenteredClamped(dialog, DialogWidth, DialogHeight);
	}

	private ShopPutItemDialog(ShopState shop, ItemStack stack, int bagIndex, int visibleIndex)
	{
		_shop = shop;
		_stack = stack;
		_bagIndex = bagIndex;
		_visibleIndex = visibleIndex;

		BuildUi();
		// Both the native window close and the frame shell's close button go through the same
		// Close.
		CloseRequested += Close;
		_frameShell.CloseRequested += Close;

		Callable.From(() =>
		{
			_frameShell.RefreshLayout();
			// 须在 refresh 后写入输入框 Text：布局可能对子控件重排，过早写入会被覆盖呈空白。
			SetupFields();
		}).CallDeferred();
	}

	public override void _UnhandledKeyInput(InputEvent @event)
	{
		if (@event is InputEventKey keyEvent && keyEvent.Pressed && keyEvent.Keycode == Key.Escape)
		{
			Close();
			// Marks Escape as consumed so that no other unhandled-input handler also reacts to it.
			GetViewport().SetInputAsHandled();
		}
	}

	private void BuildUi()
	{
		Unresizable = true;
		FramedPopupWindow.ApplyModal(this);
		var dialogMin = new Vector2I(DialogWidth, DialogHeight);
		MinSize = dialogMin;
		Size = dialogMin;

		_frameShell = FramedPopupWindow.Mount(this, GameLocale.Tr("SHOP_PUT_ITEM_TITLE"));

		var contentMargin = new MarginContainer();
		contentMargin.AddThemeConstantOverride("margin_left", ContentPadding);
		contentMargin.AddThemeConstantOverride("margin_top", ContentPadding);
		contentMargin.AddThemeConstantOverride("margin_right", ContentPadding);
		contentMargin.AddThemeConstantOverride("margin_bottom", ContentPadding);
		_frameShell.SetContent(contentMargin);

		var mainBox = new VBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
		};
		mainBox.AddThemeConstantOverride("separation", GridHGap);
		contentMargin.AddChild(mainBox);

		// 内容区过低时表单区可滚动，避免标签与对勾被边框压住；按钮组保持贴底。
		var formScroll = new ScrollContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ExpandFill,
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
		};
		mainBox.AddChild(formScroll);

		var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		grid.AddThemeConstantOverride("h_separation", GridHGap);
		grid.AddThemeConstantOverride("v_separation", GridVGap);
		formScroll.AddChild(grid);

		// The count row gets a preset button that resets the count to the full stack size.
		AddFieldRow(grid, GameLocale.Tr("SHOP_FIELD_COUNT"), out _countInput, row =>
		{
			var maxButton = CreatePresetButton(GameLocale.Tr("SHOP_QUICK_MAX"), SetCountToBagStack);
			row.AddChild(maxButton);
		});
		AddFieldRow(grid, GameLocale.Tr("SHOP_FIELD_SALE"), out _saleInput);
		// An empty filler takes the label column of the two-column grid, so the checkbox lines up
		// under the inputs. The same trick is used for the hint label below.
		grid.AddChild(new Control());
		_notForSale = new FormCheckBox { Text = GameLocale.Tr("SHOP_NOT_FOR_SALE_CHECK"), FontSize = LabelFontSize };
		_notForSale.Toggled += OnNotForSaleToggled;
		grid.AddChild(_notForSale);

		// The purchase price and buy limit rows exist only for shops that buy from players.
		if (_shop.CanSellToShop)
		{
			AddFieldRow(grid, GameLocale.Tr("SHOP_FIELD_PURCHASE"), out _purchaseInput);
			AddFieldRow(grid, GameLocale.Tr("SHOP_FIELD_BUY_LIMIT"), out _limitInput);
			grid.AddChild(new Control());
			var ignoreHintLabel = CreateFieldLabel(GameLocale.Tr("SHOP_BUY_ENDLESS"));
			grid.AddChild(ignoreHintLabel);
		}

		var buttonRow = new HBoxContainer
		{
			Alignment = BoxContainer.AlignmentMode.Center,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			SizeFlagsVertical = Control.SizeFlags.ShrinkEnd,
		};
		buttonRow.AddThemeConstantOverride("separation", ButtonRowGap);
		mainBox.AddChild(buttonRow);

		var okButton = new StandardButton
		{
			Text = GameLocale.Tr("UI_OK"),
			Variant = StandardButtonVariant.Green,
			FontSize = ActionButtonFontSize,
			ButtonHeight = ActionButtonHeight,
		};
		okButton.Pressed += Confirm;
		buttonRow.AddChild(okButton);
		var cancelButton = new StandardButton
		{
			Text = GameLocale.Tr("SHOP_CANCEL"),
			Variant = StandardButtonVariant.Orange,
			FontSize = ActionButtonFontSize,
			ButtonHeight = ActionButtonHeight,
		};
		cancelButton.Pressed += Close;
		buttonRow.AddChild(cancelButton);
	}

	/// <summary>成对添加：前置表头文字 + 填入数字。</summary>
	/// <param name="configureRow">在输入框创建完成后回调；参数为所创建的容器，可用于追加水平预设按钮等。</param>
	private void AddFieldRow(GridContainer grid, string labelText, out FormTextInput input, System.Action<HBoxContainer>? configureRow = null)
	{
		grid.AddChild(CreateFieldLabel(labelText));
		var row = new HBoxContainer
		{
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		row.AddThemeConstantOverride("separation", FieldRowGap);
		grid.AddChild(row);
		input = new FormTextInput
		{
			DigitsOnly = true,
			FieldHeight = FieldHeight,
			FontSize = FieldFontSize,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
		};
		row.AddChild(input);
		configureRow?.Invoke(row);
	}

	private static Label CreateFieldLabel(string text)
	{
		var lbl = new Label
		{
			Text = text,
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			CustomMinimumSize = new Vector2(132f, FieldHeight),
			SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
		};
		lbl.AddThemeFontSizeOverride("font_size", LabelFontSize);
		lbl.AddThemeColorOverride("font_color", LabelColor);
		lbl.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.45f));
		lbl.AddThemeConstantOverride("shadow_offset_x", 1);
		lbl.AddThemeConstantOverride("shadow_offset_y", 1);
		return lbl;
	}

	private SmallTextButton CreatePresetButton(string text, System.Action onPressed)
	{
		var button = new SmallTextButton
		{
			Text = text,
			ButtonHeight = PresetButtonHeight,
			FontSize = PresetButtonFontSize,
		};
		button.Pressed += onPressed;
		// 在首帧布局后读取控件最小尺寸，再回填不小于下限的宽度。
		Callable.From(() =>
		{
			// The button may already have been freed if the dialog closed before the deferred call
			// ran.
			if (!GodotObject.IsInstanceValid(button))
			{
				return;
			}

			var cms = button.CustomMinimumSize;
			// Widens the button to at least 48 and fixes its height: a minimum width of 30 becomes
			// 48, while 60 stays 60.
			button.CustomMinimumSize = new Vector2(Mathf.Max(PresetButtonMinWidth, cms.X), PresetButtonHeight);
		}).CallDeferred();
		return button;
	}

	private void SetupFields()
	{
		// Defaults to the whole stack, and never less than 1 even when the stack count is 0.
		_countInput.Text = System.Math.Max(1, _stack.Count).ToString();

		long existingPrice = 0;
		long existingPurchase = 0;
		long existingLimit = 0;
		// An existing catalog entry with the same id, modif and durability pre-fills sale,
		// purchase and limit; otherwise all three stay 0.
		if (_shop.TryFindCatalogItem(_stack.Id, _stack.Modif, _stack.Durability, out var entry))
		{
			existingPrice = entry.Sale;
			existingPurchase = entry.Purchase;
			existingLimit = entry.Limit;
		}

		_saleInput.Text = existingPrice.ToString();
		// Caps typed prices at 10 characters.
		_saleInput.Input.MaxLength = GridHGap;
		if (GodotObject.IsInstanceValid(_purchaseInput))
		{
			_purchaseInput.Text = existingPurchase.ToString();
			_purchaseInput.Input.MaxLength = GridHGap;
		}

		if (GodotObject.IsInstanceValid(_limitInput))
		{
			_limitInput.Text = existingLimit.ToString();
		}

		// An existing not-for-sale listing opens with the box ticked and the sale field locked.
		if (existingPrice == SellPriceDisabledValue)
		{
			_notForSale.ButtonPressed = true;
			_saleInput.Editable = false;
		}
	}

	private void SetCountToBagStack()
	{
		if (!GodotObject.IsInstanceValid(_countInput))
		{
			return;
		}

		_countInput.Text = System.Math.Max(1, _stack.Count).ToString();
	}

	private void OnNotForSaleToggled(bool pressed)
	{
		if (!GodotObject.IsInstanceValid(_saleInput))
		{
			return;
		}

		if (pressed)
		{
			_saleInput.Text = SellPriceDisabledValue.ToString();
			_saleInput.Editable = false;
			return;
		}

		// Unticking only unlocks the field. The text still holds the disabled value until the
		// player edits it.
		_saleInput.Editable = true;
	}

	private void Confirm()
	{
		// A missing, non-numeric or non-positive count leaves the dialog open and sends nothing.
		if (!int.TryParse(_countInput.Text, out var count) || count <= 0)
		{
			return;
		}

		var sellingPrice = ReadPrice(_saleInput, _notForSale.ButtonPressed);
		// When the purchase row was never built, the null input makes ReadPrice return 0.
		var purchasePrice = ReadPrice(_purchaseInput, false);
		// A missing limit field or unparsable text both give a limit of 0.
		if (!long.TryParse(GodotObject.IsInstanceValid(_limitInput) ? _limitInput.Text : "0", out var limit))
		{
			limit = 0;
		}

		ShopCommands.PutPrivateItem(
			GameSession.Instance.ConnectDialog,
			_stack.Id,
			_stack.Modif,
			_stack.Durability,
			count,
			sellingPrice,
			purchasePrice,
			_shop.TypeFilter,
			_visibleIndex >= 0 ? _visibleIndex : _bagIndex,
			limit);
		Close();
	}

	private static long ReadPrice(FormTextInput? input, bool forcedNotForSale)
	{
		if (forcedNotForSale)
		{
			return SellPriceDisabledValue;
		}

		// Null, freed, unparsable or negative input all give 0.
		if (input is null || !GodotObject.IsInstanceValid(input) || !long.TryParse(input.Text, out var value) || value < 0)
		{
			return 0;
		}

		// For example, "12000000000" parses and is clamped to 9999999999.
		return value > MaxShopPrice ? MaxShopPrice : value;
	}

	private void Close()
	{
		// Returns at once if the window has already been freed.
		if (!GodotObject.IsInstanceValid(this))
		{
			return;
		}

		Hide();
		QueueFree();
	}
}
