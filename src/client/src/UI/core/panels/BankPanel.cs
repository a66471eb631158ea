/*
 * Shows the player's bank and carried gold balances and moves gold between them through an amount
 * field, two proportional sliders and withdraw/deposit buttons. Other visible currencies are
 * listed in a grid below. The UI is built once in _Ready. Wiring of the text and slider handlers
 * is deferred and retried until the child controls are ready. After that, RefreshBalances drives
 * each redraw: captions, the other-currency grid, whether transfer controls show, slider ranges
 * and button states. The field, sliders and buttons share the cached balances and a _syncing flag
 * that stops their handlers feeding back into each other. Tapping a caption or currency row
 * toggles a hint popup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.Network;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Bank balance and transfer controls.
/// </summary>
public partial class BankPanel : Control
{
    /// <summary>
    /// Location type compared against _world.Loc.LocType; only there are the input row and buttons
    /// shown and transfers sent.
    /// </summary>
    private const int BankLocType = 13;
    /// <summary>
    /// Currency id whose catalog value is the carried (cash) balance; it is also the only id with a
    /// bundled icon fallback when missing from the catalog.
    /// </summary>
    private const uint GoldCurrencyId = 0;
    /// <summary>
    /// Sorted ahead of every other extra currency and given a localized fallback name.
    /// </summary>
    private const uint PlatinumCurrencyId = 1;
    /// <summary>
    /// Currency id whose catalog value is the bank balance; it and gold are excluded from the
    /// other-currencies grid.
    /// </summary>
    private const uint BankCurrencyId = 4;
    /// <summary>
    /// Lowest slider position; a disabled slider is pinned here with its range collapsed to 1..1.
    /// </summary>
    private const uint SliderMinValue = 1;
    private const int SectionGap = 12;
    private const int RowGap = 8;
    private const int ButtonRowGap = 24;
    private const float ActionButtonHeight = 44f;
    private const int ActionButtonFontSize = 15;
    private const int LabelFontSize = 16;
    private const int ValueFontSize = 18;
    private const float AmountFieldHeight = 40f;
    private const int AmountFieldFontSize = 17;
    private const float AmountFieldWidth = 160f;
    private const float SliderMinWidth = 96f;
    private const float SliderRowHeight = 51f;
    private const float CurrencyIconSize = 20f;
    private const int CurrencyIconGap = 4;
    private const int OtherCurrenciesColumnGap = 12;
    private const int OtherCurrenciesRowGap = 6;
    private const float OtherCurrencyRowHeight = 24f;
    private const int OtherCurrencyNameFontSize = 14;
    private const int OtherCurrencyValueFontSize = 15;
    private static readonly Color LabelColor = new Color(0.92f, 0.88f, 0.78f, 1f);
    private static readonly Color ValueColor = new Color(0.98f, 0.94f, 0.86f, 1f);
    /// <summary>
    /// Dims a slider whose row is disabled (outside the bank or zero balance), while MouseFilter
    /// Ignore blocks its input.
    /// </summary>
    private static readonly Color DisabledSliderModulate = new Color(1f, 1f, 1f, 0.45f);

    private WorldState _world = null!;
    private VBoxContainer _rootColumn = null!;
    private HBoxContainer _balanceRowsHost = null!;
    private VBoxContainer _balanceCaptionColumn = null!;
    private VBoxContainer _balanceSliderColumn = null!;
    private VBoxContainer _balanceValueColumn = null!;
    private TextureRect _bankCaptionIcon = null!;
    private TextureRect _cashCaptionIcon = null!;
    private Label _bankCaptionLabel = null!;
    private Label _cashCaptionLabel = null!;
    private Label _cashValueLabel = null!;
    private Label _bankValueLabel = null!;
    private FormQuantitySlider _bankSlider = null!;
    private FormQuantitySlider _cashSlider = null!;
    private HBoxContainer _inputRow = null!;
    private HBoxContainer _buttonRow = null!;
    private Label _outsideBankNoticeLabel = null!;
    private FormTextInput _amountInput = null!;
    private StandardButton _withdrawButton = null!;
    private StandardButton _depositButton = null!;
    private VBoxContainer _otherCurrenciesSection = null!;
    private TextureRect _topBorderStrip = null!;
    private GridContainer _otherCurrenciesGrid = null!;
    private DragPanScroll _contentScroll = null!;
    private TapHintPopup _currencyHintPopup = null!;
    /// <summary>
    /// Currency whose hint is currently open, used to toggle the hint off on a second tap; reset to
    /// uint.MaxValue whenever the hint is hidden.
    /// </summary>
    private uint _lastHintCurrencyId;
    /// <summary>
    /// Cached balances read from the catalog in RefreshBalances; slider ranges, slider-to-amount
    /// mapping and button enabling all use these copies.
    /// </summary>
    private long _cashAmount;
    private long _bankAmount;
    /// <summary>
    /// Set after a transfer is sent and cleared only in RefreshBalances, so both buttons stay
    /// disabled until a gold, bank or catalog-wide currency update arrives.
    /// </summary>
    private bool _waitResponse;
    /// <summary>
    /// Ensures the text and slider handlers are attached once, although TryWireControls runs on
    /// every show.
    /// </summary>
    private bool _controlsWired;
    /// <summary>
    /// True while this class writes the amount text or slider values itself; the text and slider
    /// handlers return early so one update does not bounce between controls.
    /// </summary>
    private bool _syncing;

    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        SetAnchorsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        // The UI is built before subscribing, so handlers that fire afterwards find their labels
        // and grid in place.
        BuildUi();
        _world.CurrencyCatalog.Changed += OnCurrencyChanged;
        _world.CurrencyCatalog.CurrencyChanged += OnCurrencyValueChanged;
        _world.LocationChanged += OnLocationChanged;
        if (ImageService.TryGetInstance(out ImageService imageService))
        {
            imageService.TextureAvailable += OnImageTextureAvailable;
        }

        // Deferred because the FormTextInput and sliders just added may not be ready yet;
        // InitializePanel retries until they are.
        Callable.From(InitializePanel).CallDeferred();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationVisibilityChanged)
        {
            // Hiding the panel closes any open hint. Showing it reruns InitializePanel so balances
            // and bank mode are current, since OnLocationChanged ignores changes while hidden.
            if (!IsVisibleInTree())
            {
                HideCurrencyHint();
            }

            if (IsVisibleInTree())
            {
                Callable.From(InitializePanel).CallDeferred();
            }
        }
    }

    public override void _ExitTree()
    {
        HideCurrencyHint();
        // Unsubscribes every handler attached in _Ready so the world and image service stop
        // calling into this panel after it leaves the tree.
        if (_world != null)
        {
            _world.CurrencyCatalog.Changed -= OnCurrencyChanged;
            _world.CurrencyCatalog.CurrencyChanged -= OnCurrencyValueChanged;
            _world.LocationChanged -= OnLocationChanged;
        }

        if (ImageService.TryGetInstance(out ImageService imageService))
        {
            imageService.TextureAvailable -= OnImageTextureAvailable;
        }
    }

    private void OnCurrencyChanged()
    {
        RefreshBalances();
    }

    private void OnLocationChanged()
    {
        if (IsVisibleInTree())
        {
            RefreshOperationsMode();
        }
    }

    private void OnCurrencyValueChanged(uint currencyId)
    {
        // Only gold and bank values feed the balance rows, sliders and buttons, so only they
        // trigger the full refresh; any other id only rebuilds the grid.
        if (currencyId == GoldCurrencyId || currencyId == BankCurrencyId)
        {
            RefreshBalances();
            return;
        }

        RefreshOtherCurrencies();
    }

    private void OnImageTextureAvailable(ImageCategory category, uint imageId)
    {
        // Any arrival of a currency or item image refreshes all icons, because the event's image
        // id is not matched against the shown ones; RefreshCurrencyIcon then finds the texture in
        // the cache.
        if (!IsVisibleInTree() || (category != ImageCategory.Currency && category != ImageCategory.Items))
        {
            return;
        }

        RefreshCurrencyIcon(BankCurrencyId, _bankCaptionIcon);
        RefreshCurrencyIcon(GoldCurrencyId, _cashCaptionIcon);
        RefreshOtherCurrencyIcons();
    }

    /// <summary>
    /// Builds the control tree once: a scroll container with a margin holding the root column. Top
    /// to bottom it contains the balance rows, amount field, button row, outside-bank notice and
    /// other-currencies section. The hint popup is a direct child of the panel rather than of the
    /// scrolled content.
    /// </summary>
    private void BuildUi()
    {
        _contentScroll = new DragPanScroll
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true,
        };
        _contentScroll.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_contentScroll);

        MarginContainer contentMargin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        contentMargin.AddThemeConstantOverride("margin_left", 12);
        contentMargin.AddThemeConstantOverride("margin_top", 4);
        contentMargin.AddThemeConstantOverride("margin_right", 12);
        contentMargin.AddThemeConstantOverride("margin_bottom", 8);
        _contentScroll.AddChild(contentMargin);

        _currencyHintPopup = new TapHintPopup();
        AddChild(_currencyHintPopup);

        _rootColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _rootColumn.AddThemeConstantOverride("separation", SectionGap);
        contentMargin.AddChild(_rootColumn);

        _rootColumn.AddChild(BuildBalanceRowsLayout());

        _inputRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(0f, AmountFieldHeight),
        };
        _rootColumn.AddChild(_inputRow);

        _amountInput = new FormTextInput
        {
            FieldHeight = AmountFieldHeight,
            FontSize = AmountFieldFontSize,
            CustomMinimumSize = new Vector2(AmountFieldWidth, AmountFieldHeight),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _inputRow.AddChild(_amountInput);

        _buttonRow = new HBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(0f, ActionButtonHeight),
        };
        _buttonRow.AddThemeConstantOverride("separation", ButtonRowGap);
        _rootColumn.AddChild(_buttonRow);

        _withdrawButton = CreateActionButton(
            GameLocale.Tr("BANK_WITHDRAW"),
            StandardButtonVariant.Orange,
            OnWithdrawPressed);
        _buttonRow.AddChild(_withdrawButton);

        _depositButton = CreateActionButton(
            GameLocale.Tr("BANK_DEPOSIT"),
            StandardButtonVariant.Green,
            OnDepositPressed);
        _buttonRow.AddChild(_depositButton);

        // Shown instead of the input and button rows when the player is not in the bank;
        // RefreshOperationsMode toggles the three together.
        _outsideBankNoticeLabel = new Label
        {
            Visible = false,
            Text = GameLocale.Tr("BANK_OPERATIONS_REQUIRE_BANK"),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _outsideBankNoticeLabel.AddThemeFontSizeOverride("font_size", LabelFontSize);
        _outsideBankNoticeLabel.AddThemeColorOverride("font_color", LabelColor);
        _rootColumn.AddChild(_outsideBankNoticeLabel);

        BuildOtherCurrenciesSection();
    }

    private void BuildOtherCurrenciesSection()
    {
        // Stays hidden until RefreshOtherCurrencies finds at least one currency to list.
        _otherCurrenciesSection = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
            Visible = false,
        };
        _otherCurrenciesSection.AddThemeConstantOverride("separation", SectionGap);
        _rootColumn.AddChild(_otherCurrenciesSection);

        _topBorderStrip = new TextureRect
        {
            Texture = ChatTextures.TopBorder,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, ChatMetrics.TabBorderDisplayHeight),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _otherCurrenciesSection.AddChild(_topBorderStrip);

        // Two columns, so the currency rows fill the grid two per line in the sorted order.
        _otherCurrenciesGrid = new GridContainer
        {
            Columns = 2,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _otherCurrenciesGrid.AddThemeConstantOverride("h_separation", OtherCurrenciesColumnGap);
        _otherCurrenciesGrid.AddThemeConstantOverride("v_separation", OtherCurrenciesRowGap);
        _otherCurrenciesSection.AddChild(_otherCurrenciesGrid);
    }

    /// <summary>
    /// Runs deferred from _Ready and each time the panel becomes visible. It stops if the panel has
    /// left the tree. If the controls are not ready it re-queues itself instead of refreshing with
    /// half-built controls.
    /// </summary>
    private void InitializePanel()
    {
        if (!IsInsideTree())
        {
            return;
        }

        if (!TryWireControls())
        {
            Callable.From(InitializePanel).CallDeferred();
            return;
        }

        RefreshBalances();
    }

    private bool IsPlayerInBank()
    {
        // Read on every call, not cached, so each check reflects the current location.
        return _world.Loc.LocType == BankLocType;
    }

    /// <summary>
    /// Switches between transfer mode and notice mode. Outside the bank it also clears the amount.
    /// It then recomputes slider ranges, which disables both sliders there, and button states.
    /// </summary>
    private void RefreshOperationsMode()
    {
        bool inBank = IsPlayerInBank();
        if (GodotObject.IsInstanceValid(_inputRow))
        {
            _inputRow.Visible = inBank;
        }

        if (GodotObject.IsInstanceValid(_buttonRow))
        {
            _buttonRow.Visible = inBank;
        }

        if (GodotObject.IsInstanceValid(_outsideBankNoticeLabel))
        {
            _outsideBankNoticeLabel.Visible = !inBank;
            // The translated notice text is re-read on every refresh, not only at build time.
            _outsideBankNoticeLabel.Text = GameLocale.Tr("BANK_OPERATIONS_REQUIRE_BANK");
        }

        if (!inBank && GodotObject.IsInstanceValid(_amountInput))
        {
            _amountInput.Text = "";
        }

        RefreshSliderRanges();
        UpdateButtonStates();
    }

    /// <summary>
    /// Returns false until the amount field, its inner Input and both sliders are in the tree and
    /// ready. Size and placeholder are reapplied on every successful call. The handlers are
    /// attached only on the first, guarded by _controlsWired.
    /// </summary>
    private bool TryWireControls()
    {
        if (!GodotObject.IsInstanceValid(_amountInput)
            || !_amountInput.IsInsideTree()
            || !_amountInput.IsNodeReady()
            || !GodotObject.IsInstanceValid(_amountInput.Input))
        {
            return false;
        }

        if (!AreSlidersReady())
        {
            return false;
        }

        _amountInput.CustomMinimumSize = new Vector2(AmountFieldWidth, AmountFieldHeight);
        _amountInput.Input.PlaceholderText = "0";

        if (_controlsWired)
        {
            return true;
        }

        _controlsWired = true;
        _amountInput.Input.TextChanged += _ => OnAmountTextChanged();
        _bankSlider.ValueChanged += OnBankSliderChanged;
        _cashSlider.ValueChanged += OnCashSliderChanged;
        return true;
    }

    private bool AreSlidersReady()
    {
        return GodotObject.IsInstanceValid(_bankSlider)
            && _bankSlider.IsInsideTree()
            && _bankSlider.IsNodeReady()
            && GodotObject.IsInstanceValid(_cashSlider)
            && _cashSlider.IsInsideTree()
            && _cashSlider.IsNodeReady();
    }

    /// <summary>
    /// Lays the two balance rows out as three columns (captions, sliders, values). Each column
    /// holds the bank entry first and gold second. ApplyBalanceRowHeight gives every cell the same
    /// height so entries line up across columns.
    /// </summary>
    private Control BuildBalanceRowsLayout()
    {
        _balanceRowsHost = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _balanceRowsHost.AddThemeConstantOverride("separation", 8);

        _balanceCaptionColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _balanceCaptionColumn.AddThemeConstantOverride("separation", SectionGap);
        _balanceCaptionColumn.AddChild(
            BuildCurrencyCaption(
                BankCurrencyId,
                "BANK_CURRENCY_BANK",
                out _bankCaptionIcon,
                out _bankCaptionLabel));
        _balanceCaptionColumn.AddChild(
            BuildCurrencyCaption(
                GoldCurrencyId,
                "SHOP_CURRENCY_GOLD",
                out _cashCaptionIcon,
                out _cashCaptionLabel));

        _balanceSliderColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _balanceSliderColumn.AddThemeConstantOverride("separation", SectionGap);
        _bankSlider = CreateBalanceSlider();
        _cashSlider = CreateBalanceSlider();
        _balanceSliderColumn.AddChild(_bankSlider);
        _balanceSliderColumn.AddChild(_cashSlider);

        _balanceValueColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        _balanceValueColumn.AddThemeConstantOverride("separation", SectionGap);
        _bankValueLabel = CreateValueLabel(OnBankAmountTapped);
        _cashValueLabel = CreateValueLabel(OnCashAmountTapped);
        _balanceValueColumn.AddChild(_bankValueLabel);
        _balanceValueColumn.AddChild(_cashValueLabel);

        _balanceRowsHost.AddChild(_balanceCaptionColumn);
        _balanceRowsHost.AddChild(_balanceSliderColumn);
        _balanceRowsHost.AddChild(_balanceValueColumn);
        return _balanceRowsHost;
    }

    private static FormQuantitySlider CreateBalanceSlider()
    {
        FormQuantitySlider slider = new FormQuantitySlider
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            CustomMinimumSize = new Vector2(SliderMinWidth, SliderRowHeight),
        };
        ApplyBalanceRowHeight(slider);
        return slider;
    }

    /// <summary>
    /// Forces a minimum height of SliderRowHeight while keeping the existing minimum width, so
    /// cells in separate columns share one row height.
    /// </summary>
    private static void ApplyBalanceRowHeight(Control rowControl)
    {
        rowControl.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        rowControl.CustomMinimumSize = new Vector2(
            rowControl.CustomMinimumSize.X,
            SliderRowHeight);
    }

    private static Label CreateCaptionLabel(string text)
    {
        Label label = new Label
        {
            Text = text,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        label.AddThemeFontSizeOverride("font_size", LabelFontSize);
        label.AddThemeColorOverride("font_color", LabelColor);
        return label;
    }

    /// <summary>
    /// Builds an icon-plus-name caption row. The icon starts hidden until RefreshCurrencyIcon finds
    /// a texture, and the whole row is the tap target for the currency hint. The out parameters
    /// hand back icon and label so later refreshes can update them.
    /// </summary>
    private Control BuildCurrencyCaption(
        uint currencyId,
        string fallbackLocaleKey,
        out TextureRect icon,
        out Label label)
    {
        HBoxContainer row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        row.AddThemeConstantOverride("separation", CurrencyIconGap);

        icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(CurrencyIconSize, CurrencyIconSize),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            Visible = false,
        };
        row.AddChild(icon);

        // The name comes from the catalog when present, else the locale fallback key;
        // RefreshCurrencyCaptions repeats this once the catalog has entries.
        label = CreateCaptionLabel(ResolveCurrencyName(currencyId, fallbackLocaleKey));
        row.AddChild(label);

        ApplyBalanceRowHeight(row);
        WireCurrencyHintTarget(row, currencyId);
        return row;
    }

    private void WireCurrencyHintTarget(Control target, uint currencyId)
    {
        // Stop lets the row itself receive GuiInput and consume the tap.
        target.MouseFilter = MouseFilterEnum.Stop;
        target.MouseDefaultCursorShape = CursorShape.PointingHand;
        // The lambda captures currencyId and target, so each caption row opens the hint for its
        // own currency, anchored to itself.
        target.GuiInput += @event => OnCurrencyHintInput(@event, currencyId, target);
    }

    private static bool IsCurrencyHintTap(InputEvent @event)
    {
        // A tap is a left-button press or a touch press; releases and other buttons are ignored,
        // so one click acts once.
        return @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            || @event is InputEventScreenTouch { Pressed: true };
    }

    private void OnCurrencyHintInput(InputEvent @event, uint currencyId, Control anchor)
    {
        if (!IsCurrencyHintTap(@event))
        {
            return;
        }

        ShowCurrencyHint(anchor, currencyId);
        // Marks the input handled so it is not passed on to other controls.
        anchor.AcceptEvent();
    }

    /// <summary>
    /// Toggles: a tap on the currency already shown hides the hint, and a tap on another currency
    /// replaces it. Nothing is shown when the popup is not ready or the currency is unknown, which
    /// yields an empty document.
    /// </summary>
    private void ShowCurrencyHint(Control anchor, uint currencyId)
    {
        if (!GodotObject.IsInstanceValid(_currencyHintPopup) || !_currencyHintPopup.IsNodeReady())
        {
            return;
        }

        if (_currencyHintPopup.IsHintVisible && _lastHintCurrencyId == currencyId)
        {
            HideCurrencyHint();
            return;
        }

        HintDocument document = BuildCurrencyHintDocument(currencyId, anchor);
        if (document.Pieces.Count == 0)
        {
            return;
        }

        _lastHintCurrencyId = currencyId;
        _currencyHintPopup.ShowDocument(anchor, document);
    }

    private void HideCurrencyHint()
    {
        // uint.MaxValue marks "no hint", so after the hint closes elsewhere a tap on the previous
        // currency opens it again instead of toggling.
        _lastHintCurrencyId = uint.MaxValue;
        if (GodotObject.IsInstanceValid(_currencyHintPopup))
        {
            _currencyHintPopup.HideHint();
        }
    }

    /// <summary>
    /// Returns an empty document when the currency is not in the catalog. Otherwise the body is the
    /// description, a blank line and the formatted amount, or just the amount line when the
    /// description is blank. The icon is taken from the tapped anchor.
    /// </summary>
    private HintDocument BuildCurrencyHintDocument(uint currencyId, Control anchor)
    {
        CurrencyInfo? info = _world.CurrencyCatalog.Find(currencyId);
        if (info == null)
        {
            return new HintDocument();
        }

        string name = ResolveCurrencyDisplayName(info);
        string amountLine = GameLocale.TrFormat(
            "BANK_CURRENCY_HINT_AMOUNT",
            ShopMoneyFormat.FormatAmount(info.Value));
        string body = string.IsNullOrWhiteSpace(info.Description)
            ? amountLine
            : info.Description + "\n\n" + amountLine;
        return HintText.Currency(name, body, FindCurrencyIcon(anchor));
    }

    /// <summary>
    /// Checks the anchor and then its direct children only; caption rows and OtherCurrencyRowView
    /// both keep their icon as a direct child. Returns null while no texture has loaded.
    /// </summary>
    private static Texture2D? FindCurrencyIcon(Control anchor)
    {
        if (anchor is TextureRect rect && rect.Texture != null)
        {
            return rect.Texture;
        }

        foreach (Node child in anchor.GetChildren())
        {
            if (child is TextureRect childRect && childRect.Texture != null)
            {
                return childRect.Texture;
            }
        }

        return null;
    }

    /// <summary>
    /// Gold and bank use the same catalog-name-or-locale rule as their captions, so the hint title
    /// matches the row; all others use the other-currency naming chain.
    /// </summary>
    private string ResolveCurrencyDisplayName(CurrencyInfo info)
    {
        return info.Id switch
        {
            GoldCurrencyId => ResolveCurrencyName(
                GoldCurrencyId,
                "SHOP_CURRENCY_GOLD"),
            BankCurrencyId => ResolveCurrencyName(
                BankCurrencyId,
                "BANK_CURRENCY_BANK"),
            _ => ResolveOtherCurrencyName(info),
        };
    }

    private string ResolveCurrencyName(uint currencyId, string fallbackLocaleKey)
    {
        string? name = _world.CurrencyCatalog.Find(currencyId)?.Name;
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return GameLocale.Tr(fallbackLocaleKey);
    }

    /// <summary>
    /// Called from RefreshBalances so captions pick up catalog names and icons once currencies are
    /// known.
    /// </summary>
    private void RefreshCurrencyCaptions()
    {
        if (GodotObject.IsInstanceValid(_bankCaptionLabel))
        {
            _bankCaptionLabel.Text = ResolveCurrencyName(
                BankCurrencyId,
                "BANK_CURRENCY_BANK");
            RefreshCurrencyIcon(BankCurrencyId, _bankCaptionIcon);
        }

        if (GodotObject.IsInstanceValid(_cashCaptionLabel))
        {
            _cashCaptionLabel.Text = ResolveCurrencyName(
                GoldCurrencyId,
                "SHOP_CURRENCY_GOLD");
            RefreshCurrencyIcon(GoldCurrencyId, _cashCaptionIcon);
        }
    }

    /// <summary>
    /// Picks the texture source in order. With no catalog entry, only gold can fall back to a
    /// bundled icon; any other id is hidden. An item-image currency goes through its item record;
    /// otherwise the currency's own image id is used. A cached texture is applied at once;
    /// otherwise a request is sent and its callback applies the result, hiding the icon if the
    /// texture is null.
    /// </summary>
    private void RefreshCurrencyIcon(uint currencyId, TextureRect icon)
    {
        // Without an image service the icon is left as it is.
        if (!GodotObject.IsInstanceValid(icon) || !ImageService.TryGetInstance(out ImageService imageService))
        {
            return;
        }

        CurrencyInfo? info = _world.CurrencyCatalog.Find(currencyId);
        if (info == null)
        {
            if (currencyId == GoldCurrencyId && ApplyBundledGoldIcon(icon))
            {
                return;
            }

            icon.Visible = false;
            return;
        }

        if (info.UsesItemImage)
        {
            ItemInfo item = _world.Items.GetOrRequest(info.ItemId);
            // An empty item record or one without an image hides the icon; a later image arrival
            // or currency refresh calls this method again.
            if (item.IsEmpty || item.ImageId == 0)
            {
                icon.Visible = false;
                return;
            }

            if (imageService.TryGetCachedTexture(ImageCategory.Items, item.ImageId, out Texture2D? items)
                && items != null)
            {
                icon.Texture = items;
                icon.Visible = true;
                return;
            }

            // The callback can run after RefreshOtherCurrencies freed the row or while the panel
            // is hidden, so it checks both before touching the icon.
            imageService.RequestItem(item.ImageId, item.LastTime, tex =>
            {
                if (!GodotObject.IsInstanceValid(icon) || !IsVisibleInTree())
                {
                    return;
                }

                icon.Texture = tex;
                icon.Visible = tex != null;
            });
            return;
        }

        uint imageId = info.ResolveImageId();
        if (imageService.TryGetCachedTexture(ImageCategory.Currency, imageId, out Texture2D? texture)
            && texture != null)
        {
            icon.Texture = texture;
            icon.Visible = true;
            return;
        }

        imageService.RequestCurrency(imageId, info.ImageTime, tex =>
        {
            if (!GodotObject.IsInstanceValid(icon) || !IsVisibleInTree())
            {
                return;
            }

            icon.Texture = tex;
            icon.Visible = tex != null;
        });
    }

    private static bool ApplyBundledGoldIcon(TextureRect icon)
    {
        Texture2D? texture = BundledCurrencyIcons.GetGold();
        if (texture == null)
        {
            return false;
        }

        icon.Texture = texture;
        icon.Visible = true;
        return true;
    }

    /// <summary>
    /// Value labels are clickable: a tap calls onAmountTapped, which fills the amount field with
    /// that whole balance.
    /// </summary>
    private Label CreateValueLabel(Action onAmountTapped)
    {
        Label label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Stop,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        label.AddThemeFontSizeOverride("font_size", ValueFontSize);
        label.AddThemeColorOverride("font_color", ValueColor);
        label.GuiInput += e => OnAmountLabelInput(e, onAmountTapped);
        ApplyBalanceRowHeight(label);
        return label;
    }

    private StandardButton CreateActionButton(
        string text,
        StandardButtonVariant variant,
        Action onPressed)
    {
        StandardButton button = new StandardButton
        {
            Text = text,
            Variant = variant,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            SizeFlagsVertical = SizeFlags.ShrinkBegin,
        };
        button.Pressed += onPressed;
        return button;
    }

    /// <summary>
    /// Uses the same press test as IsCurrencyHintTap but does not accept the event.
    /// </summary>
    private static void OnAmountLabelInput(InputEvent @event, Action onAmountTapped)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } ||
            @event is InputEventScreenTouch { Pressed: true })
        {
            onAmountTapped();
        }
    }

    private void OnCashAmountTapped()
    {
        SetAmount(_cashAmount);
    }

    private void OnBankAmountTapped()
    {
        SetAmount(_bankAmount);
    }

    /// <summary>
    /// Ignored outside the bank, for a zero balance, or before the controls are wired. Otherwise it
    /// writes the full balance into the field, moves both sliders to match and focuses the field.
    /// </summary>
    private void SetAmount(long amount)
    {
        if (!IsPlayerInBank() || !GodotObject.IsInstanceValid(_amountInput) || amount <= 0)
        {
            return;
        }

        if (!TryWireControls())
        {
            return;
        }

        SetAmountFromSlider(amount, grabFocus: true);
    }

    /// <summary>
    /// The central refresh after any currency change or panel show. It clears _waitResponse, so a
    /// currency update counts as the reply to a sent transfer, and reloads both cached balances.
    /// RefreshOperationsMode comes last because slider ranges and buttons read the new cached
    /// amounts.
    /// </summary>
    private void RefreshBalances()
    {
        if (!GodotObject.IsInstanceValid(_cashValueLabel) || !GodotObject.IsInstanceValid(_bankValueLabel))
        {
            return;
        }

        _waitResponse = false;
        _cashAmount = GetMyGold();
        _bankAmount = GetBankGold();
        _cashValueLabel.Text = ShopMoneyFormat.FormatAmount(_cashAmount);
        _bankValueLabel.Text = ShopMoneyFormat.FormatAmount(_bankAmount);
        RefreshCurrencyCaptions();
        RefreshOtherCurrencies();
        RefreshOperationsMode();
    }

    /// <summary>
    /// Converts the bank slider position into an amount of the bank balance and writes it to the
    /// field; SetAmountFromSlider then moves the cash slider to that same amount. Ignored during
    /// internal syncing, outside the bank or with an empty balance.
    /// </summary>
    private void OnBankSliderChanged(uint value)
    {
        if (_syncing || !IsPlayerInBank() || _bankAmount <= 0)
        {
            return;
        }

        SetAmountFromSlider(SliderToAmount(value, _bankAmount));
    }

    private void OnCashSliderChanged(uint value)
    {
        if (_syncing || !IsPlayerInBank() || _cashAmount <= 0)
        {
            return;
        }

        SetAmountFromSlider(SliderToAmount(value, _cashAmount));
    }

    /// <summary>
    /// Writes the amount as invariant digits with the caret at the end and realigns both sliders
    /// inside _syncing, so any text or slider events this raises return early. Button states are
    /// updated after the flag is cleared.
    /// </summary>
    private void SetAmountFromSlider(long amount, bool grabFocus = false)
    {
        if (!GodotObject.IsInstanceValid(_amountInput) || amount <= 0 || !GodotObject.IsInstanceValid(_amountInput.Input))
        {
            return;
        }

        _syncing = true;
        _amountInput.Text = amount.ToString(CultureInfo.InvariantCulture);
        _amountInput.Input.CaretColumn = _amountInput.Text.Length;
        SyncSlidersToAmount(amount);
        _syncing = false;

        if (grabFocus)
        {
            _amountInput.GrabFocus();
        }

        UpdateButtonStates();
    }

    /// <summary>
    /// Maps one shared amount onto both sliders, each relative to its own balance. Example: bank
    /// 1,000,000, cash 40, amount 30 puts the bank slider at round(30/1,000,000*10,000)=0, clamped
    /// to 1, and the cash slider at 30. A slider with zero balance stays at its disabled position.
    /// </summary>
    private void SyncSlidersToAmount(long amount)
    {
        if (!AreSlidersReady())
        {
            return;
        }

        if (_bankAmount > 0)
        {
            _bankSlider.SetValue(AmountToSlider(amount, _bankAmount), animate: false);
        }

        if (_cashAmount > 0)
        {
            _cashSlider.SetValue(AmountToSlider(amount, _cashAmount), animate: false);
        }
    }

    /// <summary>
    /// Moves the sliders to match typed text. Empty text, text starting with '#', or text parsing
    /// to zero or less resets both sliders to the minimum.
    /// </summary>
    private void SyncSlidersFromInput()
    {
        if (_syncing || !GodotObject.IsInstanceValid(_amountInput))
        {
            return;
        }

        string text = _amountInput.Text;
        if (string.IsNullOrEmpty(text) || text.StartsWith("#", StringComparison.Ordinal))
        {
            ResetSliders();
            return;
        }

        long amount = ParseAmount(text);
        if (amount <= 0)
        {
            ResetSliders();
            return;
        }

        _syncing = true;
        SyncSlidersToAmount(amount);
        _syncing = false;
    }

    private void ResetSliders()
    {
        if (!AreSlidersReady())
        {
            return;
        }

        _syncing = true;
        _bankSlider.SetValue(SliderMinValue, animate: false);
        _cashSlider.SetValue(SliderMinValue, animate: false);
        _syncing = false;
    }

    /// <summary>
    /// Rebuilds the grid from scratch on each call. The hint is closed first because it may be
    /// anchored to a row about to be freed. QueueFree removes old rows at the end of the frame, and
    /// the section hides when nothing is left to list.
    /// </summary>
    private void RefreshOtherCurrencies()
    {
        if (!GodotObject.IsInstanceValid(_otherCurrenciesSection) || !GodotObject.IsInstanceValid(_otherCurrenciesGrid))
        {
            return;
        }

        HideCurrencyHint();
        foreach (Node child in _otherCurrenciesGrid.GetChildren())
        {
            child?.QueueFree();
        }

        List<CurrencyInfo> otherCurrencies = CollectOtherCurrencies();
        _otherCurrenciesSection.Visible = otherCurrencies.Count > 0;
        if (otherCurrencies.Count == 0)
        {
            return;
        }

        foreach (CurrencyInfo info in otherCurrencies)
        {
            OtherCurrencyRowView row = new OtherCurrencyRowView();
            _otherCurrenciesGrid.AddChild(row);
            // Bind hands the row the panel's naming, formatting, icon and hint methods, so the row
            // itself holds no reference to the world.
            row.Bind(
                info,
                ResolveOtherCurrencyName,
                FormatCurrencyAmount,
                RefreshCurrencyIcon,
                ShowOtherCurrencyHint);
        }

        // Recomputes the root column's minimum size so the scroll range follows the new row count.
        _rootColumn.UpdateMinimumSize();
    }

    /// <summary>
    /// Updates icons and names of existing rows in place without a rebuild. The name is recomputed
    /// because an item-based name changes once the item record is filled. Rows whose currency is no
    /// longer in the catalog keep their old name.
    /// </summary>
    private void RefreshOtherCurrencyIcons()
    {
        if (!GodotObject.IsInstanceValid(_otherCurrenciesGrid))
        {
            return;
        }

        foreach (Node child in _otherCurrenciesGrid.GetChildren())
        {
            if (child is not OtherCurrencyRowView row)
            {
                continue;
            }

            row.RefreshIcon(RefreshCurrencyIcon);
            CurrencyInfo? info = _world.CurrencyCatalog.Find(row.CurrencyId);
            if (info != null)
            {
                row.RefreshCaption(info);
            }
        }
    }

    /// <summary>
    /// Lists every catalog entry except hidden ones, gold and bank.
    /// </summary>
    private List<CurrencyInfo> CollectOtherCurrencies()
    {
        List<CurrencyInfo> currencies = new List<CurrencyInfo>();
        foreach (KeyValuePair<uint, CurrencyInfo> entry in _world.CurrencyCatalog.All)
        {
            CurrencyInfo info = entry.Value;
            if (info.Hidden || info.Id == GoldCurrencyId || info.Id == BankCurrencyId)
            {
                continue;
            }

            currencies.Add(info);
        }

        currencies.Sort(CompareOtherCurrency);
        return currencies;
    }

    /// <summary>
    /// Platinum sorts first; the rest go by name, ignoring case, under the current culture.
    /// Example: platinum, then "amber", then "Zinc".
    /// </summary>
    private static int CompareOtherCurrency(CurrencyInfo left, CurrencyInfo right)
    {
        int leftPlatinum = left.Id == PlatinumCurrencyId ? 0 : 1;
        int rightPlatinum = right.Id == PlatinumCurrencyId ? 0 : 1;
        if (leftPlatinum != rightPlatinum)
        {
            return leftPlatinum.CompareTo(rightPlatinum);
        }

        return string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
    }

    private static string FormatCurrencyAmount(CurrencyInfo info)
    {
        return ShopMoneyFormat.FormatAmount(info.Value);
    }

    private void ShowOtherCurrencyHint(OtherCurrencyRowView row, uint currencyId)
    {
        ShowCurrencyHint(row, currencyId);
    }

    /// <summary>
    /// Falls back in order: catalog name, the linked item's caption for item-image currencies, the
    /// localized platinum name for platinum, and finally the numeric id, so a row always has some
    /// text.
    /// </summary>
    private string ResolveOtherCurrencyName(CurrencyInfo info)
    {
        if (!string.IsNullOrWhiteSpace(info.Name))
        {
            return info.Name;
        }

        if (info.UsesItemImage)
        {
            ItemInfo item = _world.Items.GetOrRequest(info.ItemId);
            if (!item.IsEmpty && !string.IsNullOrWhiteSpace(item.Caption))
            {
                return item.Caption;
            }
        }

        return info.Id == PlatinumCurrencyId
            ? GameLocale.Tr("SHOP_CURRENCY_PLATINUM")
            : info.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies ranges from the cached balances, then re-syncs from the field text so the thumbs sit
    /// on the typed amount under the new scale.
    /// </summary>
    private void RefreshSliderRanges()
    {
        if (!AreSlidersReady())
        {
            return;
        }

        bool inBank = IsPlayerInBank();
        UpdateSliderRange(_bankSlider, _bankAmount, inBank);
        UpdateSliderRange(_cashSlider, _cashAmount, inBank);
        SyncSlidersFromInput();
    }

    /// <summary>
    /// Outside the bank or with no balance, a slider is disabled: its range collapses to 1..1, it
    /// is dimmed and mouse input is ignored. Otherwise full colour and input return, with range
    /// 1..ComputeSliderMax.
    /// </summary>
    private static void UpdateSliderRange(FormQuantitySlider slider, long balance, bool operationsEnabled)
    {
        if (!operationsEnabled || balance <= 0)
        {
            slider.SetRange(SliderMinValue, SliderMinValue);
            slider.SetValue(SliderMinValue, animate: false);
            slider.Modulate = DisabledSliderModulate;
            slider.MouseFilter = MouseFilterEnum.Ignore;
            return;
        }

        slider.Modulate = Colors.White;
        slider.MouseFilter = MouseFilterEnum.Stop;
        slider.SetRange(SliderMinValue, ComputeSliderMax(balance));
    }

    /// <summary>
    /// Caps slider resolution at 10,000 steps and floors it at 1: balance 250 gives 250, balance
    /// 3,000,000 gives 10,000, and balance 0 gives 1.
    /// </summary>
    private static uint ComputeSliderMax(long balance)
    {
        return (uint)Math.Min(10000L, Math.Max(1L, balance));
    }

    /// <summary>
    /// Up to a 10,000 balance, one slider step equals one unit. Above that the position is scaled:
    /// balance 3,000,000 with slider 2,500 gives round(2,500/10,000*3,000,000)=750,000. The result
    /// is at least 1, and slider 10,000 returns the whole balance.
    /// </summary>
    private static long SliderToAmount(uint sliderValue, long balance)
    {
        if (balance <= 0)
        {
            return 0;
        }

        uint max = ComputeSliderMax(balance);
        if (balance <= max)
        {
            return sliderValue;
        }

        return Math.Max(1L, (long)Math.Round(sliderValue / (double)max * balance));
    }

    /// <summary>
    /// Inverse of SliderToAmount, clamped to 1..max so amounts above the balance pin the thumb at
    /// the end. Balance 3,000,000 with amount 750,000 gives 2,500, and amount 5,000,000 gives
    /// 10,000. Balance 250 with amount 400 gives 250.
    /// </summary>
    private static uint AmountToSlider(long amount, long balance)
    {
        if (balance <= 0 || amount <= 0)
        {
            return SliderMinValue;
        }

        uint max = ComputeSliderMax(balance);
        if (balance <= max)
        {
            return (uint)Math.Clamp(amount, SliderMinValue, max);
        }

        return (uint)Math.Clamp(
            (long)Math.Round(amount / (double)balance * max),
            SliderMinValue,
            max);
    }

    /// <summary>
    /// Keeps the field to plain digits or a text starting with '#'. Empty text resets the sliders.
    /// A leading '#' leaves the text as typed, sliders reset, and UpdateButtonStates enables both
    /// buttons for it. Any other text has its non-digits stripped and then drives the sliders.
    /// </summary>
    private void OnAmountTextChanged()
    {
        if (!GodotObject.IsInstanceValid(_amountInput)
            || _syncing
            || !GodotObject.IsInstanceValid(_amountInput.Input))
        {
            return;
        }

        string raw = _amountInput.Text;
        if (raw.Length == 0)
        {
            ResetSliders();
            UpdateButtonStates();
            return;
        }

        if (raw.StartsWith("#", StringComparison.Ordinal))
        {
            // A second '#' anywhere collapses the text: "#12#" becomes "#" with the caret after
            // it.
            if (raw.Length > 1 && raw.Substring(1).Contains('#'))
            {
                _amountInput.Text = "#";
                _amountInput.Input.CaretColumn = 1;
            }

            ResetSliders();
            UpdateButtonStates();
            return;
        }

        string filtered = FilterDigits(raw);
        // Example: "1a2" becomes "12"; the caret keeps its column unless that is now past the end.
        // _syncing stops the rewrite from re-entering this handler.
        if (filtered != raw)
        {
            int caret = _amountInput.Input.CaretColumn;
            _syncing = true;
            _amountInput.Text = filtered;
            _amountInput.Input.CaretColumn = Mathf.Min(caret, filtered.Length);
            _syncing = false;
        }

        SyncSlidersFromInput();
        UpdateButtonStates();
    }

    /// <summary>
    /// Keeps ASCII '0'-'9' only, so signs and other characters never reach ParseAmount; an
    /// all-non-digit input becomes empty.
    /// </summary>
    private static string FilterDigits(string text)
    {
        char[] chars = new char[text.Length];
        int count = 0;
        foreach (char character in text)
        {
            if (character >= '0' && character <= '9')
            {
                chars[count++] = character;
            }
        }

        return count > 0 ? new string(chars, 0, count) : "";
    }

    /// <summary>
    /// Disables both buttons outside the bank or while a transfer awaits its update. An empty field
    /// enables each button whose source balance is positive, and a '#' text enables both. Otherwise
    /// the amount must be positive and within the source balance: bank for withdraw, cash for
    /// deposit. Example: bank 500, cash 80, amount 100 enables withdraw only.
    /// </summary>
    private void UpdateButtonStates()
    {
        if (!GodotObject.IsInstanceValid(_withdrawButton) || !GodotObject.IsInstanceValid(_depositButton))
        {
            return;
        }

        if (!IsPlayerInBank())
        {
            _withdrawButton.Disabled = true;
            _depositButton.Disabled = true;
            return;
        }

        if (_waitResponse)
        {
            _withdrawButton.Disabled = true;
            _depositButton.Disabled = true;
            return;
        }

        string text = GodotObject.IsInstanceValid(_amountInput) ? _amountInput.Text : string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            _withdrawButton.Disabled = _bankAmount <= 0;
            _depositButton.Disabled = _cashAmount <= 0;
            return;
        }

        if (text.StartsWith("#", StringComparison.Ordinal))
        {
            _withdrawButton.Disabled = false;
            _depositButton.Disabled = false;
            return;
        }

        long amount = ParseAmount(text);
        _withdrawButton.Disabled = amount <= 0 || amount > _bankAmount;
        _depositButton.Disabled = amount <= 0 || amount > _cashAmount;
    }

    private long GetMyGold()
    {
        // A missing catalog entry counts as a zero balance.
        return _world.CurrencyCatalog.Find(GoldCurrencyId)?.Value ?? 0;
    }

    private long GetBankGold()
    {
        return _world.CurrencyCatalog.Find(BankCurrencyId)?.Value ?? 0;
    }

    /// <summary>
    /// Returns 0 for text that does not parse, including digit strings too long for a long, and for
    /// negatives; callers treat 0 as no valid amount.
    /// </summary>
    private static long ParseAmount(string text)
    {
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
        {
            return 0;
        }

        return Math.Max(0, parsed);
    }

    private void OnWithdrawPressed()
    {
        ApplyTransfer(withdraw: true);
    }

    private void OnDepositPressed()
    {
        ApplyTransfer(withdraw: false);
    }

    /// <summary>
    /// Rechecks the button's Disabled state, so a press arriving after the buttons were disabled
    /// sends nothing.
    /// </summary>
    private void ApplyTransfer(bool withdraw)
    {
        if (withdraw && !_withdrawButton.Disabled)
        {
            // The raw field text is sent, so a '#' text, or an empty field when its button is
            // enabled, reaches the command unchanged.
            SendTransfer(_amountInput.Text, true);
        }
        else if (!withdraw && !_depositButton.Disabled)
        {
            SendTransfer(_amountInput.Text, false);
        }
    }

    /// <summary>
    /// Sends the command through the session's client, then locks the buttons via _waitResponse and
    /// clears the field and sliders. The balances are not changed here; they update only when the
    /// currency events arrive.
    /// </summary>
    private void SendTransfer(string amount, bool withdraw)
    {
        if (!IsPlayerInBank())
        {
            return;
        }

        GameClient client = GameSession.Instance.ConnectDialog;
        if (withdraw)
        {
            BankCommands.Withdraw(client, amount);
        }
        else
        {
            BankCommands.Deposit(client, amount);
        }

        _waitResponse = true;
        _amountInput.Text = "";
        ResetSliders();
        UpdateButtonStates();
    }

    private sealed partial class OtherCurrencyRowView : HBoxContainer
    {
        private readonly TextureRect _icon;
        private readonly Label _nameLabel;
        private readonly Label _valueLabel;
        private uint _currencyId;
        private Func<CurrencyInfo, string>? _resolveName;
        private Action<OtherCurrencyRowView, uint>? _onRowTapped;

        /// <summary>
        /// Builds one tappable row with an icon, a name label that trims with an ellipsis, and a
        /// right-aligned value label. The row handles taps itself, and ignores them until Bind
        /// supplies the callback.
        /// </summary>
        public OtherCurrencyRowView()
        {
            CustomMinimumSize = new Vector2(0f, OtherCurrencyRowHeight);
            SizeFlagsHorizontal = SizeFlags.ExpandFill;
            SizeFlagsVertical = SizeFlags.ShrinkBegin;
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            AddThemeConstantOverride("separation", CurrencyIconGap);
            GuiInput += OnRowGuiInput;

            _icon = new TextureRect
            {
                CustomMinimumSize = new Vector2(CurrencyIconSize, CurrencyIconSize),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                Visible = false,
            };
            AddChild(_icon);

            _nameLabel = new Label
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                ClipText = true,
            };
            _nameLabel.AddThemeFontSizeOverride("font_size", OtherCurrencyNameFontSize);
            _nameLabel.AddThemeColorOverride("font_color", LabelColor);
            AddChild(_nameLabel);

            _valueLabel = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            _valueLabel.AddThemeFontSizeOverride("font_size", OtherCurrencyValueFontSize);
            _valueLabel.AddThemeColorOverride("font_color", ValueColor);
            AddChild(_valueLabel);
        }

        /// <summary>
        /// Stores the id and callbacks for later taps and RefreshCaption, then fills both labels
        /// and requests the icon through the panel's methods.
        /// </summary>
        public void Bind(
            CurrencyInfo info,
            Func<CurrencyInfo, string> resolveName,
            Func<CurrencyInfo, string> formatAmount,
            Action<uint, TextureRect> requestIcon,
            Action<OtherCurrencyRowView, uint> onRowTapped)
        {
            _currencyId = info.Id;
            _resolveName = resolveName;
            _onRowTapped = onRowTapped;
            _nameLabel.Text = resolveName(info);
            _nameLabel.TooltipText = "";
            _valueLabel.Text = formatAmount(info);
            requestIcon(info.Id, _icon);
        }

        /// <summary>
        /// Passes itself as the anchor, so the hint points at this row and finds its icon among the
        /// row's children.
        /// </summary>
        private void OnRowGuiInput(InputEvent @event)
        {
            if (_onRowTapped == null || !IsCurrencyHintTap(@event))
            {
                return;
            }

            _onRowTapped(this, _currencyId);
            AcceptEvent();
        }

        public void RefreshIcon(Action<uint, TextureRect> requestIcon)
        {
            requestIcon(_currencyId, _icon);
        }

        public uint CurrencyId => _currencyId;

        /// <summary>
        /// Does nothing before Bind, since the name resolver is only set there.
        /// </summary>
        public void RefreshCaption(CurrencyInfo info)
        {
            if (_resolveName == null)
            {
                return;
            }

            _nameLabel.Text = _resolveName(info);
        }
    }
}
