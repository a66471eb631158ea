/*
 * Draws the combat status strip: the player's combatant card on one side, the selected target's
 * card on the other, and an idle "wallet" of currency chips, EXP/religion bars and two dealer
 * buttons that shows only while no target is selected. Refreshes are event driven: world, clan,
 * currency, image-service and locale events call RefreshPlayer, RefreshTarget or RefreshAll, and
 * each of these ends in UpdateBackgrounds and a layout pass. Two layout modes share the same
 * nodes, chosen by _portraitDockLayout. In landscape the cards split the panel in halves and the
 * wallet is placed at fixed reference sizes scaled by height. In portrait the cards flank an image
 * span whose edges the parent supplies through SetPortraitFlankMetrics, and the wallet fills the
 * column to the right of it. Many position passes are run once immediately and once deferred,
 * because child sizes and anchors only settle after the container pass.
 */
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Images;
using BeldeVex.UI;
using Godot;

namespace BeldeVex.Scenes;

public partial class CombatStatusPanel : Control
{
	/// <summary>
	/// Duration in seconds of the tween that slides the target background in from the right.
	/// </summary>
	private const float TargetSlideDuration = 0.2f;
	private const float PanelSplitGap = 4f;
	private const int DealerButtonsSeparation = 4;
	private const int DealerButtonFontSize = 12;
	private const float DealerButtonsGap = 8f;
	private const float DealerButtonsTopInset = 6f;
	private const float DealerButtonsWidthFraction = 0.42f;
	/// <summary>
	/// Vertical padding the Run Away button keeps inside the slot reported by the player side; both
	/// gaps are taken off the slot height before fitting the button.
	/// </summary>
	private const float RunAwayGapBelowLevels = 2f;
	private const float RunAwayGapAboveBars = 2f;

	private UserPanelBackground _playerBg = null!;
	private UserPanelBackground _targetBg = null!;
	private CombatStatusSide _playerSide = null!;
	private CombatStatusSide _targetSide = null!;
	private VBoxContainer _expBarsBlock = null!;
	private StatTextureBar _expBar = null!;
	private StatTextureBar _religBar = null!;
	/// <summary>
	/// Last EXP value passed to the bar, used as the start of the next animation; -1 means nothing
	/// has been shown yet, so the bar's own current value is used instead.
	/// </summary>
	private long _lastExp = -1;
	private long _lastReligExp = -1;
	private TapHintPopup _expHintPopup = null!;
	private StatusCurrencyStrip _currencyStrip = null!;
	private VBoxContainer _dealerButtons = null!;
	private WalletActionButton _servicesButton = null!;
	private WalletActionButton _buyPalladiumButton = null!;
	private WalletDivider _walletDivider = null!;
	private UserPanelBackground _idleWalletBg = null!;
	private RunAwayButton _runAwayButton = null!;

	/// <summary>
	/// True while the target card had content on the last UpdateBackgrounds pass, so the slide-in
	/// plays only when the target changes from absent to present, not on every refresh.
	/// </summary>
	private bool _targetPanelActive;
	private Tween? _targetSlideTween;
	/// <summary>
	/// Guards for the C# event subscriptions below: _EnterTree and _Ready can both call the
	/// Subscribe/Bind methods, and the flags keep a handler from being added twice.
	/// </summary>
	private bool _worldEventsBound;
	private bool _imageEventsBound;
	private bool _localeBound;
	private bool _chromeEventsBound;

	/// <summary>
	/// Chooses portrait flank layout over the landscape half/half split; changed only through
	/// ApplyPortraitDockLayout.
	/// </summary>
	private bool _portraitDockLayout;
	/// <summary>
	/// Flank metrics pushed in by SetPortraitFlankMetrics: the horizontal image span the two cards
	/// must stay outside, and the top and height of the location-info strip that the bars match.
	/// </summary>
	private float _flankImageLeft;
	private float _flankImageRight;
	private float _flankLocInfoTop;
	private float _flankLocInfoHeight;

	/// <summary>
	/// Order matters here: ResolveExpBars creates the strip, dealer buttons, divider and Run Away
	/// button before BindTreeSignals and BindChromeEvents run, because both skip any node that is
	/// not yet a valid instance.
	/// </summary>
	public override void _Ready()
	{
		_playerBg = GetNode<UserPanelBackground>("%PlayerBg");
		_targetBg = GetNode<UserPanelBackground>("%TargetBg");
		_playerBg.Variant = UserPanelVariant.Player;
		_targetBg.Variant = UserPanelVariant.Enemy;

		_playerSide = GetNode<CombatStatusSide>("%PlayerSide");
		_targetSide = GetNode<CombatStatusSide>("%TargetSide");
		_playerSide.AlignRight = false;
		_targetSide.AlignRight = true;
		// Each side lays itself out again once AlignRight is set, so the target card mirrors the
		// player card.
		_playerSide.RefreshLayout();
		_targetSide.RefreshLayout();

		_playerBg.Visible = false;
		_targetBg.Visible = false;
		ResolveExpBars();
		MouseFilter = MouseFilterEnum.Ignore;

		BindTreeSignals();
		BindChromeEvents();
		SubscribeToWorld();
		SubscribeToImageService();
		BindLocale();
		RefreshAll();
		// Deferred so the wallet layout runs after the first container pass has given this control
		// a real Size.
		CallDeferred(MethodName.ApplyExpBarsLayout);
	}

	/// <summary>
	/// On first entry _EnterTree runs before _Ready and the nodes are not yet resolved, so it
	/// returns; on any later re-entry it restores the bindings that _ExitTree removed.
	/// </summary>
	public override void _EnterTree()
	{
		if (!IsNodeReady())
			return;
		BindTreeSignals();
		BindChromeEvents();
		SubscribeToWorld();
		SubscribeToImageService();
		BindLocale();
	}

	public override void _ExitTree()
	{
		// The slide tween is killed before leaving the tree so its Finished callback does not
		// touch the target background afterwards.
		StopTargetPanelSlide();
		UnbindTreeSignals();
		UnbindChromeEvents();
		UnbindLocale();
		UnsubscribeFromWorld();
		UnsubscribeFromImageService();
	}

	/// <summary>
	/// Godot signal connections go through ConnectIfMissing, so repeated calls from _Ready and
	/// _EnterTree leave one connection each. The panel and both sides relay Resized into
	/// OnPanelResized, and the bars block relays its GuiInput for the tap hint.
	/// </summary>
	private void BindTreeSignals()
	{
		GodotSignalUtil.ConnectIfMissing(this, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_playerSide))
			GodotSignalUtil.ConnectIfMissing(_playerSide, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_targetSide))
			GodotSignalUtil.ConnectIfMissing(_targetSide, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_expBarsBlock))
			GodotSignalUtil.ConnectIfMissing(_expBarsBlock, Control.SignalName.GuiInput, Callable.From<InputEvent>(OnExpBarsGuiInput));
	}

	private void UnbindTreeSignals()
	{
		GodotSignalUtil.DisconnectIfConnected(this, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_playerSide))
			GodotSignalUtil.DisconnectIfConnected(_playerSide, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_targetSide))
			GodotSignalUtil.DisconnectIfConnected(_targetSide, Control.SignalName.Resized, Callable.From(OnPanelResized));
		if (GodotObject.IsInstanceValid(_expBarsBlock))
			GodotSignalUtil.DisconnectIfConnected(_expBarsBlock, Control.SignalName.GuiInput,
				Callable.From<InputEvent>(OnExpBarsGuiInput));
	}

	/// <summary>
	/// Wires the currency strip and buttons to their handlers; opening a currency hint closes the
	/// EXP hint so at most one popup shows at a time.
	/// </summary>
	private void BindChromeEvents()
	{
		if (_chromeEventsBound)
			return;
		if (GodotObject.IsInstanceValid(_currencyStrip))
			_currencyStrip.HintOpened += HideExpHint;
		if (GodotObject.IsInstanceValid(_servicesButton))
			_servicesButton.Pressed += OnServicesShopPressed;
		if (GodotObject.IsInstanceValid(_buyPalladiumButton))
			_buyPalladiumButton.Pressed += OnBuyPalladiumPressed;
		if (GodotObject.IsInstanceValid(_runAwayButton))
			_runAwayButton.Pressed += OnRunAwayPressed;
		_chromeEventsBound = true;
	}

	private void UnbindChromeEvents()
	{
		if (!_chromeEventsBound)
			return;
		if (GodotObject.IsInstanceValid(_currencyStrip))
			_currencyStrip.HintOpened -= HideExpHint;
		if (GodotObject.IsInstanceValid(_servicesButton))
			_servicesButton.Pressed -= OnServicesShopPressed;
		if (GodotObject.IsInstanceValid(_buyPalladiumButton))
			_buyPalladiumButton.Pressed -= OnBuyPalladiumPressed;
		if (GodotObject.IsInstanceValid(_runAwayButton))
			_runAwayButton.Pressed -= OnRunAwayPressed;
		_chromeEventsBound = false;
	}

	private void BindLocale()
	{
		// If no GameLocale instance exists yet, the flag stays false and a later _EnterTree can
		// try again.
		if (_localeBound || GameLocale.Instance == null)
			return;
		GameLocale.Instance.LocaleChanged += RefreshAll;
		_localeBound = true;
	}

	private void UnbindLocale()
	{
		if (!_localeBound)
			return;
		if (GameLocale.Instance != null)
			GameLocale.Instance.LocaleChanged -= RefreshAll;
		_localeBound = false;
	}

	/// <summary>
	/// Portrait flank edges depend on Size, so they are recomputed before the shared chrome pass on
	/// every resize.
	/// </summary>
	private void OnPanelResized()
	{
		if (_portraitDockLayout)
			ApplyPortraitFlankLayout();

		ApplyExpBarsLayout();
	}

	/// <summary>
	/// Resolves the scene's EXP bar nodes and builds the remaining chrome in code. MoveChild puts
	/// the currency strip just before the bars block and the dealer column just before the strip in
	/// sibling order. The idle wallet background is moved to index 0 and given ZIndex 1, so it
	/// draws behind the chips and buttons, which get ZIndex 4 in portrait.
	/// </summary>
	private void ResolveExpBars()
	{
		_expBarsBlock = GetNode<VBoxContainer>("%ExpBarsBlock");
		_expBar = GetNode<StatTextureBar>("%ExpBar");
		_religBar = GetNode<StatTextureBar>("%ReligBar");
		_expBar.SetFillTexture(V6Ui.BarXp);
		_religBar.SetFillTexture(V6Ui.BarReligion);
		_expBar.SetValueFont(LoginDesign.SansBold);
		_religBar.SetValueFont(LoginDesign.SansBold);
		// Keeps a visible stub of fill even at zero or tiny progress; the 28 px minimum height is
		// the landscape default that RestoreLandscapeIdleChrome also returns to.
		_expBar.SetMinFillWidth(16f);
		_religBar.SetMinFillWidth(16f);
		_expBar.CustomMinimumSize = new Vector2(0f, 28f);
		_religBar.CustomMinimumSize = new Vector2(0f, 28f);
		_expBar.SetShowStatText(true);
		_religBar.SetShowStatText(true);
		// Stop makes the block receive clicks and taps for OnExpBarsGuiInput instead of passing
		// them to the world behind it.
		_expBarsBlock.MouseFilter = MouseFilterEnum.Stop;
		_expBarsBlock.MouseDefaultCursorShape = CursorShape.PointingHand;
		_expBarsBlock.Visible = false;
		_expHintPopup = new TapHintPopup();
		AddChild(_expHintPopup);
		_currencyStrip = new StatusCurrencyStrip
		{
			Visible = false,
			MouseFilter = MouseFilterEnum.Stop,
		};
		AddChild(_currencyStrip);
		MoveChild(_currencyStrip, _expBarsBlock.GetIndex());
		CreateDealerButtons();
		CreateRunAwayButton();
		_walletDivider = new WalletDivider
		{
			Visible = false,
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 2,
		};
		AddChild(_walletDivider);
		_idleWalletBg = new UserPanelBackground
		{
			Name = "IdleWalletBg",
			Variant = UserPanelVariant.Player,
			Visible = false,
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 1,
		};
		AddChild(_idleWalletBg);
		MoveChild(_idleWalletBg, 0);
	}

	private void CreateDealerButtons()
	{
		_dealerButtons = new VBoxContainer
		{
			Visible = false,
			MouseFilter = MouseFilterEnum.Stop,
			ClipContents = true,
		};
		_dealerButtons.AddThemeConstantOverride("separation", DealerButtonsSeparation);
		AddChild(_dealerButtons);
		MoveChild(_dealerButtons, _currencyStrip.GetIndex());

		// Both buttons are children of the VBoxContainer, so their vertical spacing comes from the
		// "separation" constant set on the column.
		_servicesButton = CreateDealerButton(WalletActionButton.Kind.Iron);
		_dealerButtons.AddChild(_servicesButton);
		_buyPalladiumButton = CreateDealerButton(WalletActionButton.Kind.Go);
		_dealerButtons.AddChild(_buyPalladiumButton);
		ApplyDealerButtonCaptions();
	}

	private static WalletActionButton CreateDealerButton(WalletActionButton.Kind kind)
	{
		return new WalletActionButton
		{
			Variant = kind,
			FontSize = 16,
			ButtonHeight = 48f,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			MouseFilter = MouseFilterEnum.Stop,
		};
	}

	/// <summary>
	/// Texts are read through GameLocale on each call, so RefreshAll (wired to LocaleChanged)
	/// re-applies them in the new language.
	/// </summary>
	private void ApplyDealerButtonCaptions()
	{
		if (!GodotObject.IsInstanceValid(_servicesButton) ||
			!GodotObject.IsInstanceValid(_buyPalladiumButton))
			return;
		_servicesButton.Text = GameLocale.Tr("STATUS_BTN_SERVICES");
		_buyPalladiumButton.Text = GameLocale.Tr("STATUS_BTN_BUY_PALLADIUM");
		ApplyRunAwayCaption();
	}

	private void CreateRunAwayButton()
	{
		_runAwayButton = new RunAwayButton
		{
			Visible = false,
			ZIndex = 8,
		};
		AddChild(_runAwayButton);
		ApplyRunAwayCaption();
	}

	private void ApplyRunAwayCaption()
	{
		if (!GodotObject.IsInstanceValid(_runAwayButton))
			return;
		_runAwayButton.Text = GameLocale.Tr("STATUS_BTN_RUN_AWAY");
	}

	/// <summary>
	/// Ignores presses outside combat; the button's visibility follows CombatStateChanged, but a
	/// press can still arrive after combat has ended.
	/// </summary>
	private void OnRunAwayPressed()
	{
		if (!GameSession.Instance.World.InCombat)
			return;
		GameSession.Instance.ConnectDialog.RunAway();
	}

	private void OnServicesShopPressed()
	{
	}

	private void OnBuyPalladiumPressed()
	{
	}

	/// <summary>
	/// When no ImageService instance exists, the flag stays false so a later _EnterTree subscribes.
	/// </summary>
	private void SubscribeToImageService()
	{
		if (_imageEventsBound)
			return;
		if (!ImageService.TryGetInstance(out var images))
			return;
		images.TextureAvailable += OnImageTextureAvailable;
		_imageEventsBound = true;
	}

	private void UnsubscribeFromImageService()
	{
		if (!_imageEventsBound)
			return;
		if (ImageService.TryGetInstance(out var images))
			images.TextureAvailable -= OnImageTextureAvailable;
		_imageEventsBound = false;
	}

	/// <summary>
	/// An imageId of 0 is ignored. Avatar and clan images are forwarded to both sides and each side
	/// decides whether the id is one it shows; currency and item images only affect the chips, so
	/// only the strip is rebuilt.
	/// </summary>
	private void OnImageTextureAvailable(ImageCategory category, uint imageId)
	{
		if (!GodotObject.IsInstanceValid(this) || imageId == 0)
			return;
		switch (category)
		{
			case ImageCategory.Avatars:
				_playerSide.NotifyAvatarTextureAvailable(imageId);
				_targetSide.NotifyAvatarTextureAvailable(imageId);
				break;
			case ImageCategory.Clans:
				_playerSide.NotifyClanTextureAvailable(imageId);
				_targetSide.NotifyClanTextureAvailable(imageId);
				break;
			case ImageCategory.Currency:
			case ImageCategory.Items:
				RefreshCurrencyStrip();
				break;
		}
	}

	/// <summary>
	/// Every handler added here is removed with the same delegate in UnsubscribeFromWorld; the two
	/// lists must stay in step or a freed panel keeps receiving world events.
	/// </summary>
	private void SubscribeToWorld()
	{
		if (_worldEventsBound)
			return;
		var w = GameSession.Instance.World;
		w.PlayerChanged += RefreshPlayer;
		w.EntitiesChanged += RefreshTarget;
		w.SelectedEntityChanged += RefreshTarget;
		w.AvatarMarksChanged += RefreshAvatarMarks;
		w.ActiveAffects.Changed += RefreshAvatarMarks;
		w.EntityAffects.Changed += RefreshAvatarMarks;
		w.Relations.Changed += RefreshAvatarMarks;
		w.Clans.Changed += RefreshAll;
		w.Clans.ClanImageChanged += OnClanImageChanged;
		w.OnlinePlayers.Changed += RefreshAll;
		w.CurrencyCatalog.Changed += OnCurrencyCatalogChanged;
		w.CombatStateChanged += RefreshRunAwayButton;
		_worldEventsBound = true;
	}

	private void UnsubscribeFromWorld()
	{
		if (!_worldEventsBound)
			return;
		var w = GameSession.Instance.World;
		w.PlayerChanged -= RefreshPlayer;
		w.EntitiesChanged -= RefreshTarget;
		w.SelectedEntityChanged -= RefreshTarget;
		w.AvatarMarksChanged -= RefreshAvatarMarks;
		w.ActiveAffects.Changed -= RefreshAvatarMarks;
		w.EntityAffects.Changed -= RefreshAvatarMarks;
		w.Relations.Changed -= RefreshAvatarMarks;
		w.Clans.Changed -= RefreshAll;
		w.Clans.ClanImageChanged -= OnClanImageChanged;
		w.OnlinePlayers.Changed -= RefreshAll;
		w.CurrencyCatalog.Changed -= OnCurrencyCatalogChanged;
		w.CombatStateChanged -= RefreshRunAwayButton;
		_worldEventsBound = false;
	}

	private void OnClanImageChanged(uint _)
	{
		RefreshAll();
	}

	private void OnCurrencyCatalogChanged()
	{
		RefreshCurrencyStrip();
	}

	private void RefreshAll()
	{
		ApplyDealerButtonCaptions();
		RefreshPlayer();
		RefreshTarget();
	}

	/// <summary>
	/// A player ID of 0 or less is treated as "not logged in": the player card and all wallet
	/// chrome are cleared and hidden. Otherwise the card is rebuilt from the player record, the
	/// matching entity on the location (if any) and the online-players entry, and TryFind leaves
	/// online at its default when the player is not listed.
	/// </summary>
	private void RefreshPlayer()
	{
		var w = GameSession.Instance.World;
		if (w.Player.ID <= 0)
		{
			_playerSide.ClearImmediate();
			ClearExpBars();
			HideCurrencyStrip();
			HideDealerButtons();
			HideRunAwayButton();
			UpdateBackgrounds();
			return;
		}

		var entity = FindSelfOnLocation(w);
		w.OnlinePlayers.TryFind((uint)w.Player.ID, out var online);
		_playerSide.Bind(CombatantView.FromPlayer(w.Player, entity, online));
		RefreshExpBars(w.Player);
		RefreshCurrencyStrip();
		ShowDealerButtons();
		// RefreshRunAwayButton runs after _playerSide.Bind because its visibility test reads
		// _playerSide.HasContent.
		RefreshRunAwayButton();
		UpdateBackgrounds();
	}

	private void RefreshAvatarMarks()
	{
		if (GodotObject.IsInstanceValid(_playerSide))
			_playerSide.RefreshAvatarMarks();
		if (GodotObject.IsInstanceValid(_targetSide))
			_targetSide.RefreshAvatarMarks();
	}

	/// <summary>
	/// The target comes from the world's selection among current entities; a selection that is no
	/// longer present yields null and clears the card.
	/// </summary>
	private void RefreshTarget()
	{
		var w = GameSession.Instance.World;
		var target = w.FindSelectedInEntities();
		if (target == null)
		{
			_targetSide.ClearImmediate();
			UpdateBackgrounds();
			return;
		}

		_targetSide.Bind(CombatantView.FromEntity(target));
		UpdateBackgrounds();
	}

	/// <summary>
	/// Landscape rules: the player background spans the full width alone, or the left half less 2
	/// px when a target is shown, and its right cap is drawn only when it is alone. The target
	/// background slides in only on an absent-to-present change; on later refreshes it is snapped
	/// to its resting offsets. A newly shown target closes both hint popups, because the wallet
	/// they belong to is about to be hidden.
	/// </summary>
	private void UpdateBackgrounds()
	{
		if (_portraitDockLayout)
		{
			UpdatePortraitBackgrounds();
			return;
		}

		bool hasPlayer = _playerSide.HasContent;
		bool hasTarget = _targetSide.HasContent;
		bool wasTargetActive = _targetPanelActive;

		_playerBg.Visible = hasPlayer;
		_playerBg.SetShowRightCap(hasPlayer && !hasTarget);
		ApplyPlayerBackgroundSpan(hasTarget);

		if (hasTarget)
		{
			_targetBg.Visible = true;
			if (!wasTargetActive)
				PlayTargetPanelSlideIn();
			else
				ResetTargetPanelSlideState();
		}
		else
		{
			StopTargetPanelSlide();
			ResetTargetPanelSlideState();
			_targetBg.Visible = false;
		}

		// Stored before ApplyExpBarsLayout, which hides or lays out the wallet based on the same
		// target state.
		_targetPanelActive = hasTarget;
		if (hasTarget)
		{
			HideExpHint();
			_currencyStrip?.HideHint();
		}

		ApplyExpBarsLayout();
	}

	/// <summary>
	/// Both bars animate from the previous value to the new one. In portrait the wallet pass
	/// decides bar visibility; in landscape the bars show only while no target is selected.
	/// </summary>
	private void RefreshExpBars(TPlayerInfo player)
	{
		BindExpBar(_expBar, ref _lastExp, player.Experience, PlayerLevelCosts.ExpForLevel(player.Level));
		BindExpBar(_religBar, ref _lastReligExp, player.ReligionExperience,
			PlayerLevelCosts.ExpForReligionLevel(player.ReligionLevel));
		if (_portraitDockLayout)
		{
			ApplyPortraitIdleChromeLayout();
			RefreshExpHintIfOpen();
			return;
		}

		_expBarsBlock.Visible = !_targetSide.HasContent;
		ApplyExpBarsLayout();
		RefreshExpHintIfOpen();
	}

	private void ClearExpBars()
	{
		HideExpHint();
		_expBarsBlock.Visible = false;
		_lastExp = -1;
		_lastReligExp = -1;
	}

	/// <summary>
	/// The maximum is forced to at least 1 so a level cost of 0 does not yield an empty range. The
	/// fill is clamped to 0..max while the text shows the raw value: current 150 with needed 100
	/// gives a full bar labelled 150/100. With lastValue -1 the animation starts from the bar's
	/// current Value; otherwise it starts from the clamped previous value.
	/// </summary>
	private void BindExpBar(StatTextureBar bar, ref long lastValue, long current, long needed)
	{
		long max = System.Math.Max(needed, 1L);
		bar.MaxValue = max;
		double target = System.Math.Clamp((double)current, 0, max);
		double from = lastValue >= 0
			? System.Math.Clamp((double)lastValue, 0, max)
			: bar.Value;
		UiAnimations.AnimateStatBar(bar, from, target, 0.35f);
		bar.SetStatText(current, max);
		lastValue = current;
	}

	/// <summary>
	/// Single entry point for wallet placement, reached from resize, refresh and deferred calls.
	/// Portrait goes to the idle-chrome pass; landscape hides the wallet when a target is shown or
	/// no player is logged in, otherwise lays it out. The Run Away button is placed after either
	/// branch.
	/// </summary>
	private void ApplyExpBarsLayout()
	{
		if (_portraitDockLayout)
		{
			ApplyPortraitIdleChromeLayout();
			return;
		}

		if (GodotObject.IsInstanceValid(_targetSide))
			_targetSide.RefreshBarsLayout();
		if (!GodotObject.IsInstanceValid(_expBarsBlock) || !GodotObject.IsInstanceValid(_playerSide))
			return;

		if (_targetSide.HasContent || GameSession.Instance?.World.Player.ID <= 0)
		{
			HideWalletChrome();
			ApplyRunAwayLayout();
			return;
		}

		LayoutLandscapeWallet();
		ApplyRunAwayLayout();
	}

	/// <summary>
	/// Religion level above 0 switches wallet layouts to two stacked bars with smaller chips.
	/// </summary>
	private bool PlayerHasReligion()
	{
		var player = GameSession.Instance?.World.Player;
		return player != null && player.ReligionLevel > 0;
	}

	private void HideWalletChrome()
	{
		if (GodotObject.IsInstanceValid(_expBarsBlock))
			_expBarsBlock.Visible = false;
		HideCurrencyStrip();
		HideDealerButtons();
		if (GodotObject.IsInstanceValid(_walletDivider))
			_walletDivider.Visible = false;
		if (GodotObject.IsInstanceValid(_idleWalletBg))
			_idleWalletBg.Visible = false;
	}

	/// <summary>
	/// Uses the player card's own bar font size so the wallet bars match the card; 16 is the
	/// fallback when the card is gone.
	/// </summary>
	private int WalletBarFontSize()
	{
		if (!GodotObject.IsInstanceValid(_playerSide))
			return 16;
		return _playerSide.ResolveBarFontSize();
	}

	/// <summary>
	/// Right-side wallet: divider, currency chips above the EXP bars, dealer buttons on the far right.
	/// </summary>
	private void LayoutLandscapeWallet()
	{
		// Sizes are designed for a 136 px tall panel and scaled by sy = Size.Y / 136; a panel not
		// yet sized (height 1 or less) uses scale 1.
		float sy = Size.Y > 1f ? Size.Y / 136f : 1f;
		bool hasRel = PlayerHasReligion();
		float chipH = (hasRel ? 36f : 44f) * sy;
		float chipGap = 8f;
		float walletWidth = 380f;
		float dealerWidth = 190f;
		float dealerHeight = 48f * sy;
		float sideInset = 7f;
		sideInset += SafeAreaHelper.RightOverlap(this);
		// The dealer column sits at the right edge, inset by 7 plus any safe-area overlap, with
		// the wallet 24 px to its left. If the wallet would cross Size.X/2 + 16 into the player
		// half, both widths shrink together, but never below 55 %. Example: Size.X 1000 with no
		// overlap gives walletLeft 399 against a minimum of 516, so shrink = 453/570 ≈ 0.795.
		// Dealer width becomes about 151 and wallet width about 302, which puts walletLeft back at
		// about 516.
		float dealerLeft = Size.X - sideInset - dealerWidth;
		float walletLeft = dealerLeft - 24f - walletWidth;
		float minWalletLeft = Size.X * 0.5f + 16f;
		if (walletLeft < minWalletLeft)
		{
			float shrink = Mathf.Clamp((Size.X - sideInset - minWalletLeft - 24f) / (walletWidth + dealerWidth), 0.55f, 1f);
			dealerWidth *= shrink;
			walletWidth *= shrink;
			dealerLeft = Size.X - sideInset - dealerWidth;
			walletLeft = dealerLeft - 24f - walletWidth;
		}

		// Four chips with three gaps fill the wallet width: width 380 gives (380 − 24) / 4 = 89 px
		// per chip.
		float chipW = (walletWidth - chipGap * 3f) / 4f;
		if (GodotObject.IsInstanceValid(_walletDivider))
		{
			_walletDivider.Visible = true;
			// The 2 px divider sits 22 px left of the wallet, inside the 24 px gap.
			_walletDivider.Position = new Vector2(walletLeft - 22f - 2f, 14f * sy);
			_walletDivider.Size = new Vector2(2f, 108f * sy);
			_walletDivider.QueueRedraw();
		}

		if (GodotObject.IsInstanceValid(_currencyStrip))
		{
			_currencyStrip.Visible = true;
			_currencyStrip.LayoutChips(4, chipW, chipH, chipGap, 0f,
				Mathf.RoundToInt((hasRel ? 18f : 20f) * sy));
			_currencyStrip.Position = new Vector2(walletLeft, 18f * sy);
			_currencyStrip.Size = _currencyStrip.CustomMinimumSize;
		}

		// Without religion the single EXP bar is taller (42 vs 26 at scale 1) and starts lower (80
		// vs 64) to fill the space below the chips.
		float expHeight = (hasRel ? 26f : 42f) * sy;
		float religHeight = 26f * sy;
		float barGap = 6f * sy;
		float barsTop = (hasRel ? 64f : 80f) * sy;
		float barsHeight = hasRel
			? expHeight + barGap + religHeight
			: expHeight;
		_religBar.Visible = hasRel;
		_expBarsBlock.Visible = true;
		_expBarsBlock.ZIndex = 4;
		_expBarsBlock.Position = new Vector2(walletLeft, barsTop);
		_expBarsBlock.Size = new Vector2(walletWidth, barsHeight);
		_expBarsBlock.AddThemeConstantOverride("separation", Mathf.RoundToInt(barGap));
		_expBar.CustomMinimumSize = new Vector2(walletWidth, expHeight);
		_religBar.CustomMinimumSize = new Vector2(walletWidth, religHeight);
		int statFont = WalletBarFontSize();
		_expBar.SetStatFontSize(statFont);
		_religBar.SetStatFontSize(statFont);

		if (GodotObject.IsInstanceValid(_dealerButtons))
		{
			_dealerButtons.Visible = true;
			_dealerButtons.SetAnchorsPreset(LayoutPreset.TopLeft);
			_dealerButtons.ZIndex = 4;
			_dealerButtons.AddThemeConstantOverride("separation", Mathf.RoundToInt(8f * sy));
			_dealerButtons.Position = new Vector2(dealerLeft, 18f * sy);
			// Two button heights plus one scaled 8 px gap, matching the separation set two lines
			// above.
			_dealerButtons.Size = new Vector2(dealerWidth, dealerHeight * 2f + 8f * sy);
			_dealerButtons.CustomMinimumSize = _dealerButtons.Size;
			int actionFont = Mathf.RoundToInt(16f * sy);
			_servicesButton.FontSize = actionFont;
			_buyPalladiumButton.FontSize = actionFont;
			_servicesButton.ButtonHeight = dealerHeight;
			_buyPalladiumButton.ButtonHeight = dealerHeight;
			_servicesButton.CustomMinimumSize = new Vector2(dealerWidth, dealerHeight);
			_buyPalladiumButton.CustomMinimumSize = new Vector2(dealerWidth, dealerHeight);
		}
	}

	/// <summary>
	/// Same visibility rule in both modes: chips show only for a logged-in player with no target.
	/// Refresh rebuilds the chip contents before the mode's layout pass positions them.
	/// </summary>
	private void RefreshCurrencyStrip()
	{
		if (!GodotObject.IsInstanceValid(_currencyStrip))
			return;
		if (_portraitDockLayout)
		{
			var world = GameSession.Instance.World;
			if (world.Player.ID <= 0 || _targetSide.HasContent)
			{
				HideCurrencyStrip();
				return;
			}

			_currencyStrip.Visible = true;
			_currencyStrip.Refresh();
			LayoutPortraitWallet();
			return;
		}

		if (GameSession.Instance.World.Player.ID <= 0 || _targetSide.HasContent)
		{
			HideCurrencyStrip();
			return;
		}

		_currencyStrip.Visible = true;
		_currencyStrip.Refresh();
		LayoutLandscapeWallet();
	}

	private void HideCurrencyStrip()
	{
		if (!GodotObject.IsInstanceValid(_currencyStrip))
			return;
		_currencyStrip.HideHint();
		_currencyStrip.Visible = false;
	}

	private void ApplyCurrencyStripLayout()
	{
		if (_portraitDockLayout || _targetSide.HasContent)
			return;
		LayoutLandscapeWallet();
	}

	/// <summary>
	/// Shows the column first, then in portrait hides it again if a target is active; landscape
	/// placement goes through ApplyDealerButtonsLayout, which does nothing when a target is shown.
	/// </summary>
	private void ShowDealerButtons()
	{
		if (!GodotObject.IsInstanceValid(_dealerButtons))
			return;
		_dealerButtons.Visible = true;
		if (_portraitDockLayout)
		{
			if (_targetSide.HasContent)
			{
				_dealerButtons.Visible = false;
				return;
			}

			LayoutPortraitWallet();
			return;
		}

		ApplyDealerButtonsLayout();
	}

	private void HideDealerButtons()
	{
		if (!GodotObject.IsInstanceValid(_dealerButtons))
			return;
		_dealerButtons.Visible = false;
	}

	private void ApplyDealerButtonsLayout()
	{
		if (_portraitDockLayout || !GodotObject.IsInstanceValid(_targetSide) || _targetSide.HasContent)
			return;
		LayoutLandscapeWallet();
	}

	/// <summary>
	/// Visible only in combat with a logged-in player whose card has content. The layout runs now
	/// and again deferred, because the slot rect from the player side can change once its
	/// containers resize.
	/// </summary>
	private void RefreshRunAwayButton()
	{
		if (!GodotObject.IsInstanceValid(_runAwayButton))
			return;
		var world = GameSession.Instance.World;
		bool visible = world.InCombat && world.Player.ID > 0 && _playerSide.HasContent;
		_runAwayButton.Visible = visible;
		if (visible)
		{
			ApplyRunAwayLayout();
			CallDeferred(MethodName.ApplyRunAwayLayout);
		}
	}

	private void HideRunAwayButton()
	{
		if (!GodotObject.IsInstanceValid(_runAwayButton))
			return;
		_runAwayButton.Visible = false;
	}

	/// <summary>
	/// Fits the button into the slot reported by the player side, less the gaps above and below.
	/// Slots of 1 px or less and fitted areas under 8 px are skipped, leaving the previous
	/// placement. Portrait pins the button to the slot top and landscape to the bottom: a 40 px
	/// slot gives h 36, and in landscape y = slot.Y + 38 − button height.
	/// </summary>
	private void ApplyRunAwayLayout()
	{
		if (!GodotObject.IsInstanceValid(_runAwayButton) || !_runAwayButton.Visible ||
			!GodotObject.IsInstanceValid(_playerSide))
			return;

		Rect2 slot = _playerSide.GetRunAwaySlotRectInParent();
		if (slot.Size.X <= 1f || slot.Size.Y <= 1f)
			return;

		float w = slot.Size.X;
		float h = slot.Size.Y - RunAwayGapBelowLevels - RunAwayGapAboveBars;
		if (w < 8f || h < 8f)
			return;

		_runAwayButton.FitTo(w, h);
		if (_portraitDockLayout)
		{
			_runAwayButton.Position = new Vector2(
				slot.Position.X,
				slot.Position.Y + RunAwayGapBelowLevels);
		}
		else
		{
			_runAwayButton.Position = new Vector2(
				slot.Position.X,
				slot.Position.Y + slot.Size.Y - RunAwayGapAboveBars - _runAwayButton.Size.Y);
		}
	}

	/// <summary>Tap reveals EXP/RELIG values above the bars (mobile has no hover).</summary>
	private void OnExpBarsGuiInput(InputEvent @event)
	{
		// Accepting the event stops it from reaching _UnhandledInput, which would otherwise close
		// the hint this press just opened.
		if (!_expBarsBlock.Visible)
			return;
		if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed)
		{
			ToggleExpHint();
			AcceptEvent();
		}
		else if (@event is InputEventScreenTouch st && st.Pressed && st.Index == 0)
		{
			ToggleExpHint();
			AcceptEvent();
		}
	}

	/// <summary>Dismiss the bar hint when the player taps the world (not the bars).</summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		// Only runs when an EXP or currency hint is open; any mouse press or touch that no control
		// consumed closes both.
		bool hintOpen = _expHintPopup is {IsHintVisible: true} ||
			(GodotObject.IsInstanceValid(_currencyStrip) && _currencyStrip.IsHintVisible);
		if (!hintOpen)
			return;
		if ((@event is InputEventMouseButton mb && mb.Pressed) ||
			(@event is InputEventScreenTouch st && st.Pressed))
		{
			HideExpHint();
			_currencyStrip?.HideHint();
		}
	}

	/// <summary>
	/// Showing the EXP hint closes the currency hint first, so the two popups never overlap.
	/// </summary>
	private void ToggleExpHint()
	{
		if (_expHintPopup.IsHintVisible)
		{
			HideExpHint();
			return;
		}

		string hint = BuildExpHintText();
		if (string.IsNullOrEmpty(hint))
			return;
		_currencyStrip?.HideHint();
		_expHintPopup.ShowAt(_expBarsBlock, hint, below: false);
	}

	/// <summary>
	/// Called after bar values change so an open hint shows fresh numbers, or closes when the
	/// player is gone.
	/// </summary>
	private void RefreshExpHintIfOpen()
	{
		if (_expHintPopup is not {IsHintVisible: true})
			return;
		string hint = BuildExpHintText();
		if (string.IsNullOrEmpty(hint))
		{
			HideExpHint();
			return;
		}

		_expHintPopup.ShowAt(_expBarsBlock, hint, below: false);
	}

	private void HideExpHint()
	{
		_expHintPopup?.HideHint();
	}

	/// <summary>
	/// Returns an empty string for no player or ID ≤ 0, which callers treat as "nothing to show".
	/// Needed values are floored at 1, matching the bar maximum in BindExpBar.
	/// </summary>
	private static string BuildExpHintText()
	{
		var player = GameSession.Instance?.World.Player;
		if (player == null || player.ID <= 0)
			return "";

		long expNeed = System.Math.Max(PlayerLevelCosts.ExpForLevel(player.Level), 1L);
		long religNeed = System.Math.Max(
			PlayerLevelCosts.ExpForReligionLevel(player.ReligionLevel), 1L);
		return $"{GameLocale.Tr("STATS_EXP")}: {player.Experience}/{expNeed}\n" +
			$"{GameLocale.Tr("STATS_RELIG_EXP")}: {player.ReligionExperience}/{religNeed}";
	}

	/// <summary>Target panel slides in from the right edge.</summary>
	private void PlayTargetPanelSlideIn()
	{
		// A width of 1 or less means the first layout pass has not happened, so the call is
		// retried next idle frame.
		if (Size.X <= 1f)
		{
			CallDeferred(MethodName.PlayTargetPanelSlideIn);
			return;
		}

		StopTargetPanelSlide();
		// Both offsets are pushed right by half the panel width, then tweened in parallel back to
		// their resting values 2 and 0. With Size.X 800, offset_left goes from 402 to 2 and
		// offset_right from 400 to 0.
		float half = Mathf.Max(1f, Size.X * 0.5f);
		float gap = 2f;
		_targetBg.OffsetLeft = half + gap;
		_targetBg.OffsetRight = half;
		_targetBg.Modulate = Colors.White;

		_targetSlideTween = CreateTween();
		_targetSlideTween.SetParallel();
		_targetSlideTween.SetEase(Tween.EaseType.Out);
		_targetSlideTween.SetTrans(Tween.TransitionType.Cubic);
		_targetSlideTween.TweenProperty(_targetBg, "offset_left", (float)gap, TargetSlideDuration);
		_targetSlideTween.TweenProperty(_targetBg, "offset_right", (float)0f, TargetSlideDuration);
		_targetSlideTween.Finished += OnTargetPanelSlideFinished;
	}

	/// <summary>
	/// Snaps to the exact resting offsets in case the tween stopped short of them.
	/// </summary>
	private void OnTargetPanelSlideFinished()
	{
		if (!GodotObject.IsInstanceValid(this))
			return;
		_targetSlideTween = null;
		_targetBg.OffsetLeft = 2f;
		_targetBg.OffsetRight = 0f;
	}

	private void StopTargetPanelSlide()
	{
		UiAnimations.KillTween(ref _targetSlideTween);
	}

	/// <summary>
	/// Resting state for the target background: a 2 px gap from the player half on its left, flush
	/// on the right, fully opaque.
	/// </summary>
	private void ResetTargetPanelSlideState()
	{
		StopTargetPanelSlide();
		_targetBg.OffsetLeft = 2f;
		_targetBg.OffsetRight = 0f;
		_targetBg.Modulate = Colors.White;
	}

	private void ApplyPlayerBackgroundSpan(bool split)
	{
		_playerBg.AnchorLeft = 0f;
		_playerBg.AnchorRight = split ? 0.5f : 1f;
		_playerBg.OffsetLeft = 0f;
		_playerBg.OffsetRight = split ? -2f : 0f;
	}

	/// <summary>
	/// Looks up the player's own entity on the location by persona ID first, then by a
	/// case-insensitive caption match with the player name. Returns null when neither key is usable
	/// or nothing matches.
	/// </summary>
	private static EntityBrief? FindSelfOnLocation(WorldState world)
	{
		int selfId = world.Player.ID;
		if (selfId <= 0 && string.IsNullOrEmpty(world.Player.Name))
			return null;
		foreach (var e in world.Entities)
		{
			if (selfId > 0 && e.PersId == selfId)
				return e;
		}

		if (!string.IsNullOrEmpty(world.Player.Name))
		{
			foreach (var e in world.Entities)
			{
				if (string.Equals(e.Caption, world.Player.Name, System.StringComparison.OrdinalIgnoreCase))
					return e;
			}
		}

		return null;
	}

	/// <summary>
	/// When the mode is unchanged, portrait still re-applies the flank layout because Size or
	/// metrics may have moved, and nothing else is redone. Switching to landscape restores the
	/// anchors and refreshes everything; both switches end in UpdateBackgrounds for the new mode.
	/// </summary>
	public void ApplyPortraitDockLayout(bool portrait)
	{
		if (_portraitDockLayout == portrait)
		{
			if (portrait)
			{
				_playerSide.SetPortraitDock(true);
				_targetSide.SetPortraitDock(true);
				ApplyPortraitFlankLayout();
			}

			return;
		}

		_portraitDockLayout = portrait;
		if (portrait)
		{
			StopTargetPanelSlide();
			_playerSide.SetPortraitDock(true);
			_targetSide.SetPortraitDock(true);
			ApplyPortraitFlankLayout();
		}
		else
		{
			_playerSide.SetPortraitDock(false);
			_targetSide.SetPortraitDock(false);
			RestoreLandscapeDockLayout();
			RefreshAll();
		}

		UpdateBackgrounds();
	}

	/// <summary>PanelU flank image span without side bleed (frame bleed is added separately).</summary>
	public void SetPortraitFlankMetrics(float imageLeft, float imageRight, float locInfoTop, float locInfoHeight)
	{
		// Stored even in landscape, so a later switch to portrait uses the latest metrics.
		_flankImageLeft = imageLeft;
		_flankImageRight = imageRight;
		_flankLocInfoTop = locInfoTop;
		_flankLocInfoHeight = locInfoHeight;
		if (_portraitDockLayout)
			ApplyPortraitFlankLayout();
	}

	/// <summary>
	/// In portrait the background panels are hidden and each card fills one flank: the player from
	/// 0 to the image's left edge and the target from the right edge to Size.X. Frame bleed widens
	/// the gap: 2 px, times Size.Y / 274 once the location-info height is known, floored at 2;
	/// Size.Y 548 gives a bleed of 4. Edges are clamped to stay at least 1 px inside the panel.
	/// </summary>
	private void ApplyPortraitFlankLayout()
	{
		if (!_portraitDockLayout || Size.X <= 0f)
			return;

		CustomMinimumSize = Vector2.Zero;
		_playerBg.Visible = false;
		_targetBg.Visible = false;
		_playerBg.MouseFilter = MouseFilterEnum.Ignore;
		_targetBg.MouseFilter = MouseFilterEnum.Ignore;

		// Bars match the LocInfo height.
		const float hi = 274f;
		float locInfoH = Mathf.Max(1f, _flankLocInfoHeight);
		_playerSide.SetPortraitLocInfoHeight(locInfoH);
		_targetSide.SetPortraitLocInfoHeight(locInfoH);

		float frameBleed = 2f * Mathf.Max(1f, _flankLocInfoHeight > 1f
			? Size.Y / hi
			: 1f);
		float leftEdge = Mathf.Max(1f, _flankImageLeft - frameBleed);
		float rightEdge = Mathf.Min(Size.X - 1f, _flankImageRight + frameBleed);
		LayoutPortraitFlank(_playerSide, 0f, leftEdge);
		LayoutPortraitFlank(_targetSide, rightEdge, Size.X);
		_playerSide.ZIndex = 3;
		_targetSide.ZIndex = 3;
		_playerSide.Visible = _playerSide.HasContent;
		_targetSide.Visible = _targetSide.HasContent;
		ApplyPortraitIdleChromeLayout();
		ApplyRunAwayLayout();
		// Repeated deferred because the anchor and offset changes above only show up in the sides'
		// sizes after the next layout pass.
		CallDeferred(MethodName.RefreshDockBars);
		CallDeferred(MethodName.ApplyPortraitIdleChromeLayout);
		CallDeferred(MethodName.ApplyRunAwayLayout);
	}

	/// <summary>Refreshes side headers and bars after anchors apply.</summary>
	private void RefreshDockBars()
	{
		if (GodotObject.IsInstanceValid(_playerSide))
		{
			_playerSide.RefreshPortraitHeader();
			_playerSide.RefreshBarsLayout();
		}

		if (GodotObject.IsInstanceValid(_targetSide))
		{
			_targetSide.RefreshPortraitHeader();
			_targetSide.RefreshBarsLayout();
		}
	}

	/// <summary>
	/// With left, top and right anchors at 0 and the bottom anchor at 1, OffsetLeft and OffsetRight
	/// act as absolute x positions and the node spans the full height.
	/// </summary>
	private static void LayoutPortraitFlank(Control node, float left, float right)
	{
		node.AnchorLeft = 0f;
		node.AnchorTop = 0f;
		node.AnchorRight = 0f;
		node.AnchorBottom = 1f;
		node.OffsetLeft = left;
		node.OffsetRight = right;
		node.OffsetTop = 0f;
		node.OffsetBottom = 0f;
	}

	/// <summary>Idle wallet chrome not overlapping avatar/name/level cards.</summary>
	private void ApplyPortraitIdleChromeLayout()
	{
		if (!_portraitDockLayout)
			return;

		bool targetActive = _targetSide.HasContent;
		bool hasPlayer = _playerSide.HasContent && GameSession.Instance?.World.Player.ID > 0;
		bool idleWallet = hasPlayer && !targetActive;

		if (GodotObject.IsInstanceValid(_expBarsBlock))
			_expBarsBlock.Visible = idleWallet;
		if (idleWallet)
		{
			ShowDealerButtons();
		}
		else
		{
			HideDealerButtons();
		}

		if (idleWallet)
			LayoutPortraitWallet();
		else
			HideWalletChrome();
	}

	/// <summary>Map-style wallet island: panel behind chips + dealer column on the right.</summary>
	private void LayoutPortraitWallet()
	{
		// Sizes are designed for a 190 × 274 column and scaled per axis; a column of 380 × 548
		// gives sx = sy = 2 and chips of 168 × 72. Columns under 8 px on either side are skipped,
		// leaving the previous placement.
		Rect2 column = PortraitEnemyColumn();
		if (column.Size.X < 8f || column.Size.Y < 8f)
			return;

		float sx = column.Size.X / 190f;
		float sy = column.Size.Y / 274f;
		bool hasRel = PlayerHasReligion();

		if (GodotObject.IsInstanceValid(_idleWalletBg))
		{
			_idleWalletBg.Visible = true;
			_idleWalletBg.ZIndex = 1;
			_idleWalletBg.Position = column.Position;
			_idleWalletBg.Size = column.Size;
		}

		if (GodotObject.IsInstanceValid(_walletDivider))
			_walletDivider.Visible = false;

		float x = column.Position.X + 8f * sx;
		float chipW = 84f * sx;
		float chipH = 36f * sy;
		if (GodotObject.IsInstanceValid(_currencyStrip))
		{
			_currencyStrip.Visible = true;
			_currencyStrip.ZIndex = 4;
			// Two chips per row, with fonts scaled by the smaller axis so text does not overflow a
			// narrow or short column.
			_currencyStrip.LayoutChips(2, chipW, chipH, 6f * sx, 6f * sy,
				Mathf.RoundToInt(17f * Mathf.Min(sx, sy)));
			_currencyStrip.Position = new Vector2(x, column.Position.Y + 24f * sy);
			_currencyStrip.Size = _currencyStrip.CustomMinimumSize;
		}

		const float dealerW = 174f;
		float dealerH = 48f * sy;
		int dealerFont = Mathf.RoundToInt(15f * Mathf.Min(sx, sy));
		if (GodotObject.IsInstanceValid(_dealerButtons))
		{
			_dealerButtons.Visible = true;
			_dealerButtons.ZIndex = 4;
			_dealerButtons.AddThemeConstantOverride("separation", Mathf.RoundToInt(8f * sy));
			_dealerButtons.Position = new Vector2(x, column.Position.Y + 112f * sy);
			_dealerButtons.Size = new Vector2(dealerW * sx, dealerH * 2f + 8f * sy);
			_servicesButton.FontSize = dealerFont;
			_buyPalladiumButton.FontSize = dealerFont;
			_servicesButton.ButtonHeight = dealerH;
			_buyPalladiumButton.ButtonHeight = dealerH;
			_servicesButton.CustomMinimumSize = new Vector2(dealerW * sx, dealerH);
			_buyPalladiumButton.CustomMinimumSize = new Vector2(dealerW * sx, dealerH);
		}

		// Bars use the dealer column's width and left edge so the wallet pieces line up
		// vertically.
		LayoutPortraitWalletBars(x, dealerW * sx, hasRel, sy);
	}

	/// <summary>
	/// Vertical placement follows the player card's bars block so both rows of bars line up; until
	/// that block has height, the flank location-info top and height (at least 20) are used. With
	/// religion, two equal rows share the height with a gap of 8 % (at least 2): h 60 gives a gap
	/// of 4.8 and rows of 27.6. Without religion, one bar of at most 32·sy is centred in the
	/// height.
	/// </summary>
	private void LayoutPortraitWalletBars(float left, float width, bool hasReligion, float sy)
	{
		if (!GodotObject.IsInstanceValid(_expBarsBlock))
			return;

		Rect2 expRect = _playerSide.GetBarsBlockRectInParent();
		float top = expRect.Size.Y > 1f ? expRect.Position.Y : _flankLocInfoTop;
		float h = expRect.Size.Y > 1f ? expRect.Size.Y : Mathf.Max(20f, _flankLocInfoHeight);

		_expBarsBlock.Visible = true;
		_expBarsBlock.ZIndex = 4;
		_religBar.Visible = hasReligion;

		if (hasReligion)
		{
			float separation = Mathf.Max(2f, h * 0.08f);
			float rowH = Mathf.Max(8f, (h - separation) * 0.5f);
			_expBarsBlock.AddThemeConstantOverride("separation", Mathf.RoundToInt(separation));
			_expBarsBlock.Position = new Vector2(left, top);
			_expBarsBlock.Size = new Vector2(width, h);
			_expBar.CustomMinimumSize = new Vector2(width, rowH);
			_religBar.CustomMinimumSize = new Vector2(width, rowH);
			int barFont = WalletBarFontSize();
			_expBar.SetStatFontSize(barFont);
			_religBar.SetStatFontSize(barFont);
		}
		else
		{
			float barH = Mathf.Min(h, 32f * sy);
			float topAdjust = top + (h - barH) * 0.5f;
			_expBarsBlock.Position = new Vector2(left, topAdjust);
			_expBarsBlock.Size = new Vector2(width, barH);
			_expBar.CustomMinimumSize = new Vector2(width, barH);
			_expBar.SetStatFontSize(WalletBarFontSize());
		}
	}

	/// <summary>
	/// The wallet column runs from 4 px right of the image frame to 4 px before the panel's right
	/// edge, over the full height, and is at least 1 px wide.
	/// </summary>
	private Rect2 PortraitEnemyColumn()
	{
		const float dockEnd = 4f;
		float left = ResolvePortraitChromeLeft();
		return new Rect2(left, 0f, Mathf.Max(1f, Size.X - left - dockEnd), Size.Y);
	}

	private void ApplyPortraitExpBarsLayout()
	{
		if (!GodotObject.IsInstanceValid(_expBarsBlock) || !_expBarsBlock.Visible)
			return;

		const float dockEnd = 4f;
		float left = ResolvePortraitChromeLeft();
		float width = Mathf.Max(1f, Size.X - left - dockEnd);
		Rect2 expRect = _playerSide.GetBarsBlockRectInParent();
		float top = expRect.Size.Y > 1f ? expRect.Position.Y : _flankLocInfoTop;
		float barsH = expRect.Size.Y > 1f ? expRect.Size.Y : Mathf.Max(1f, _flankLocInfoHeight);

		_expBarsBlock.ZIndex = 4;
		_expBarsBlock.Position = new Vector2(left, top);
		_expBarsBlock.Size = new Vector2(width, barsH);
		float barH = barsH > 1f ? Mathf.Max(8f, (barsH - 2f) * 0.5f) : 22f * PortraitMapHudLayout.Scale;
		float separation = Mathf.Max(2f, 2f * PortraitMapHudLayout.Scale);
		if (expRect.Size.Y > 1f)
			barH = Mathf.Max(8f, (expRect.Size.Y - separation) * 0.5f);
		_expBarsBlock.AddThemeConstantOverride("separation", Mathf.RoundToInt(separation));
		_expBar.CustomMinimumSize = new Vector2(0f, barH);
		_religBar.CustomMinimumSize = new Vector2(0f, barH);
		int barFont = WalletBarFontSize();
		_expBar.SetStatFontSize(barFont);
		_religBar.SetStatFontSize(barFont);
	}

	/// <summary>
	/// Fallbacks apply until metrics arrive: left becomes 35 % of the width when the stored left is
	/// 1 or less, and right becomes 65 % unless the stored right lies beyond left.
	/// </summary>
	private (float Left, float Right) ResolvePortraitImageEdges()
	{
		float left = _flankImageLeft > 1f ? _flankImageLeft : Size.X * 0.35f;
		float right = _flankImageRight > left ? _flankImageRight : Size.X * 0.65f;
		return (left, right);
	}

	/// <summary>Horizontal frame bleed: 5% of live body width, shared on both sides (not added to width).</summary>
	private float ResolvePortraitFrameBleed()
	{
		(float left, float right) = ResolvePortraitImageEdges();
		float bodyW = Mathf.Max(1f, right - left);
		return bodyW * 0.100000024f * 0.5f;
	}

	private float ResolvePortraitFrameLeft()
	{
		return ResolvePortraitImageEdges().Left - ResolvePortraitFrameBleed();
	}

	private float ResolvePortraitFrameRight()
	{
		return ResolvePortraitImageEdges().Right + ResolvePortraitFrameBleed();
	}

	private (float Left, float Right) ResolvePortraitFrameEdges()
	{
		return (ResolvePortraitFrameLeft(), ResolvePortraitFrameRight());
	}

	private float ResolvePortraitChromeLeft()
	{
		return ResolvePortraitFrameRight() + 4f;
	}

	private void ApplyPortraitCurrencyLayout()
	{
		if (!GodotObject.IsInstanceValid(_currencyStrip) || !_currencyStrip.Visible)
			return;

		const float dockEnd = 4f;
		float imageScale = PortraitMapHudLayout.Scale;
		float left = Mathf.Clamp(ResolvePortraitChromeLeft(), 0f, Mathf.Max(0f, Size.X - 1f));
		float width = Mathf.Max(1f, Size.X - left - dockEnd);
		float chipHeight = Mathf.Max(26f, Mathf.Round(24f * Mathf.Min(imageScale, 1.3f)));
		int fontSize = Mathf.Max(14, Mathf.RoundToInt(14f * Mathf.Min(imageScale, 1.3f)));
		_currencyStrip.SetAnchorsPreset(LayoutPreset.TopLeft, keepOffsets: false);
		_currencyStrip.GrowHorizontal = GrowDirection.End;
		_currencyStrip.GrowVertical = GrowDirection.End;
		_currencyStrip.ClipContents = true;
		_currencyStrip.FitMetricsToWidth(width, chipHeight, fontSize);
		_currencyStrip.AlignCompactLeft();
		float rowHeight = _currencyStrip.CurrentStripHeight;
		_currencyStrip.ZIndex = 4;
		_currencyStrip.CustomMinimumSize = new Vector2(0f, rowHeight);
		_currencyStrip.Position = new Vector2(left, dockEnd);
		_currencyStrip.Size = new Vector2(width, rowHeight);
	}

	private void ApplyPortraitDealerButtonsLayout()
	{
		if (!GodotObject.IsInstanceValid(_dealerButtons) || !_dealerButtons.Visible)
			return;

		const float dockEnd = 4f;
		float left = ResolvePortraitChromeLeft();
		float width = Mathf.Max(1f, Size.X - left - dockEnd);
		float imageScale = PortraitMapHudLayout.Scale;
		int dealerFontSide = Mathf.Max(13, Mathf.RoundToInt(13f * Mathf.Min(imageScale, 1.2f)));
		int dealerFontStack = Mathf.Max(22, Mathf.RoundToInt(12f * imageScale * 1.7f));
		int dealerFont = Mathf.RoundToInt((dealerFontSide + dealerFontStack) * 0.5f);
		float dealerHeight = Mathf.Max(56f, Mathf.Round(48f * Mathf.Max(imageScale, 1.25f)));
		_servicesButton.FontSize = dealerFont;
		_buyPalladiumButton.FontSize = dealerFont;
		_servicesButton.ButtonHeight = dealerHeight;
		_buyPalladiumButton.ButtonHeight = dealerHeight;
		float contentH = dealerHeight * 2f + 4f * imageScale;
		const float gapAboveExp = 4f;
		float expTop = GodotObject.IsInstanceValid(_expBarsBlock) && _expBarsBlock.Visible
			? _expBarsBlock.Position.Y
			: Size.Y;
		float gap = Mathf.Max(4f, gapAboveExp);
		float top = expTop - gap - contentH;
		if (GodotObject.IsInstanceValid(_currencyStrip) && _currencyStrip.Visible)
		{
			float stripBottom = _currencyStrip.Position.Y + _currencyStrip.Size.Y + gapAboveExp;
			if (top < stripBottom)
				top = stripBottom;
		}

		if (top < gapAboveExp)
			top = gapAboveExp;
		_dealerButtons.ZIndex = 4;
		_dealerButtons.Position = new Vector2(left, top);
		_dealerButtons.CustomMinimumSize = new Vector2(width, contentH);
		_dealerButtons.Size = new Vector2(width, contentH);
	}

	/// <summary>
	/// Puts every node back on landscape anchors: the player background full width, the player card
	/// on the left half, and the target background and card on the right half. Dealer buttons
	/// return to the default font and 48 px height, and the wallet is re-laid out deferred once the
	/// anchors take effect.
	/// </summary>
	private void RestoreLandscapeDockLayout()
	{
		CustomMinimumSize = Vector2.Zero;
		RestoreLandscapePlayerBackground(_playerBg);
		RestoreLandscapeSide(_playerSide, false);
		RestoreLandscapeSide(_targetBg, true);
		RestoreLandscapeSide(_targetSide, true);

		_playerSide.Visible = true;
		_targetSide.Visible = true;
		_playerBg.Visible = _playerSide.HasContent;
		_playerBg.MouseFilter = MouseFilterEnum.Ignore;
		_targetBg.MouseFilter = MouseFilterEnum.Ignore;

		RestoreLandscapeIdleChrome();
		if (GodotObject.IsInstanceValid(_servicesButton))
		{
			_servicesButton.FontSize = DealerButtonFontSize;
			_servicesButton.ButtonHeight = 48f;
		}

		if (GodotObject.IsInstanceValid(_buyPalladiumButton))
		{
			_buyPalladiumButton.FontSize = DealerButtonFontSize;
			_buyPalladiumButton.ButtonHeight = 48f;
		}

		CallDeferred(MethodName.ApplyExpBarsLayout);
	}

	/// <summary>
	/// Undoes the portrait-only metrics, z-order and minimum sizes so the landscape pass starts
	/// from its defaults; the landscape bar size of 28 px matches the one set in ResolveExpBars.
	/// </summary>
	private void RestoreLandscapeIdleChrome()
	{
		if (GodotObject.IsInstanceValid(_currencyStrip))
		{
			_currencyStrip.RestoreDefaultMetrics();
			_currencyStrip.ZIndex = 0;
		}

		if (GodotObject.IsInstanceValid(_idleWalletBg))
			_idleWalletBg.Visible = false;
		if (GodotObject.IsInstanceValid(_walletDivider))
			_walletDivider.Visible = false;
		if (GodotObject.IsInstanceValid(_expBar))
		{
			_expBar.SetStatFontSize(16);
			_expBar.CustomMinimumSize = new Vector2(0f, 28f);
			_expBar.ZIndex = 0;
		}

		if (GodotObject.IsInstanceValid(_religBar))
		{
			_religBar.SetStatFontSize(16);
			_religBar.CustomMinimumSize = new Vector2(0f, 28f);
			_religBar.ZIndex = 0;
		}

		if (GodotObject.IsInstanceValid(_expBarsBlock))
		{
			_expBarsBlock.ZIndex = 0;
			_expBarsBlock.CustomMinimumSize = Vector2.Zero;
		}

		if (GodotObject.IsInstanceValid(_dealerButtons))
		{
			_dealerButtons.ZIndex = 0;
			_dealerButtons.CustomMinimumSize = Vector2.Zero;
		}
	}

	/// <summary>Re-run the shared landscape chrome pass after the row layout is ready.</summary>
	public void QueueLandscapeChromeLayout()
	{
		if (_portraitDockLayout)
			return;
		CallDeferred(MethodName.ApplyExpBarsLayout);
	}

	private static void RestoreLandscapePlayerBackground(Control node)
	{
		node.ZIndex = 0;
		node.AnchorLeft = 0f;
		node.AnchorTop = 0f;
		node.AnchorRight = 1f;
		node.AnchorBottom = 1f;
		node.OffsetLeft = 0f;
		node.OffsetTop = 0f;
		node.OffsetRight = 0f;
		node.OffsetBottom = 0f;
	}

	private static void RestoreLandscapeSide(Control node, bool isTarget)
	{
		node.ZIndex = 0;
		node.AnchorTop = 0f;
		node.AnchorBottom = 1f;
		node.OffsetTop = 0f;
		node.OffsetBottom = 0f;
		if (isTarget)
		{
			node.AnchorLeft = 0.5f;
			node.AnchorRight = 1f;
			node.OffsetLeft = 0f;
			node.OffsetRight = 0f;
		}
		else
		{
			node.AnchorLeft = 0f;
			node.AnchorRight = 0.5f;
			node.OffsetLeft = 0f;
			node.OffsetRight = 0f;
		}
	}

	/// <summary>
	/// Backgrounds are never shown in portrait, but _targetPanelActive is still tracked. A switch
	/// back to landscape with a target already selected then snaps the panel into place instead of
	/// replaying the slide-in.
	/// </summary>
	private void UpdatePortraitBackgrounds()
	{
		bool hasTarget = _targetSide.HasContent;
		_playerBg.Visible = false;
		_targetBg.Visible = false;
		StopTargetPanelSlide();
		ResetTargetPanelSlideState();
		_targetPanelActive = hasTarget;
		_playerSide.Visible = _playerSide.HasContent;
		_targetSide.Visible = hasTarget;
		if (hasTarget)
		{
			HideExpHint();
			_currencyStrip?.HideHint();
		}

		ApplyPortraitFlankLayout();
	}
}
