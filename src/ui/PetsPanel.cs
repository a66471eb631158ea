/*
 * Shows the player's pets in a Godot control. One view has a detail column and a card grid; a
 * second view lets the player pick a new family for the selected pet. All state lives in the
 * shared PlayerPetBook, and every Changed event from it rebuilds the widgets through RefreshAll.
 * Most buttons send commands through ConnectDialog or UseMagic and change nothing locally, so the
 * panel waits for the book to report new state. The layout is rebuilt side by side or stacked
 * whenever orientation or width changes. While the book reports SwitchLocked, per-frame polling
 * re-enables the action buttons once the lock clears.
 */
using System;
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Scenes.Radial;

namespace BeldeVex.UI;

public partial class PetsPanel : Control, IUiResizeAware, IConsumesPanelClose
{
  private static readonly Color TextColor = new(0.93f, 0.9f, 0.82f);
  private static readonly Color MutedColor = new(0.78f, 0.74f, 0.64f);
  private static readonly Color ExpiredDateColor = new(0.92f, 0.28f, 0.24f);
  /// <summary>
  /// Magic ids passed to GameSession.UseMagic by the summon and dismiss buttons, always with 0 as
  /// the second argument.
  /// </summary>
  private const int SummonMagicId = 39;
  private const int DismissMagicId = 40;
  private const float PortraitFontScale = 1.45f;
  /// <summary>
  /// A known panel width below this many pixels puts the grid above the details even outside
  /// portrait layout.
  /// </summary>
  private const float StackBelowWidth = 640f;
  /// <summary>
  /// Minimum width of the grid column, used only in the side-by-side layout.
  /// </summary>
  private const float GridColumnMinWidth = 332f;
  private const int BodyFontSize = 15;
  private const int NameFontSize = 18;
  private const float FavoriteIconSize = 28f;
  private WorldState _world = null!;
  private PlayerPetBook _pets = null!;
  private Control _mainRoot = null!;
  private VBoxContainer _familyRoot = null!;
  private VBoxContainer _detailColumn = null!;
  private VBoxContainer _gridColumn = null!;
  /// <summary>
  /// Layout mode last built by ApplyOrientation, compared against the new mode so the column
  /// containers are rebuilt only when the mode flips.
  /// </summary>
  private bool _stacked;
  private Label _nameLabel = null!;
  private Label _levelLabel = null!;
  private Label _expLabel = null!;
  private Label _energyLabel = null!;
  private HBoxContainer _timeRow = null!;
  private Label _timePrefix = null!;
  private Label _timeDate = null!;
  private Label _descriptionLabel = null!;
  private StandardButton _activateButton = null!;
  private StandardButton _summonButton = null!;
  private StandardButton _dismissButton = null!;
  private StandardButton _renameButton = null!;
  private StandardButton _changeButton = null!;
  private StandardButton _favoriteButton = null!;
  private StandardButton _viewAllButton = null!;
  private StandardButton _viewFavButton = null!;
  private PetCardBoard _board = null!;
  private Label _familyTitle = null!;
  private Label _familyName = null!;
  private Label _familyPrice = null!;
  private Label _familyDescription = null!;
  private StandardButton _familyOkButton = null!;
  private StandardButton _familyCancelButton = null!;
  private PetCardBoard _familyBoard = null!;
  /// <summary>
  /// Set by RefreshAll from SwitchLocked; while true, _Process polls each frame for the lock to
  /// clear.
  /// </summary>
  private bool _watchingLock;
  /// <summary>
  /// Tick time in milliseconds of the last touch press on the name label, used to detect a double
  /// tap.
  /// </summary>
  private ulong _nameTapMs;

  /// <summary>
  /// The character binding runs before the widgets are built, and any open family offer is closed
  /// so the panel starts on the main view. Handlers are subscribed only after BuildUi because each
  /// one touches widgets.
  /// </summary>
  public override void _Ready()
  {
    _world = GameSession.Instance.World;
    _pets = _world.Pets;
    SetAnchorsPreset(LayoutPreset.FullRect);
    ClipContents = true;
    MouseFilter = MouseFilterEnum.Ignore;
    // Binds the pet book to the current account and player before anything reads its state.
    _pets.EnsureCharacter(_world.AccountLogin, _world.Player.ID);
    _pets.CloseFamilyOffer();
    BuildUi();
    _pets.Changed += OnPetsChanged;
    _world.PlayerChanged += OnPlayerChanged;
    if (GameLocale.Instance != null) GameLocale.Instance.LocaleChanged += OnLocaleChanged;
    RefreshAll();
  }

  /// <summary>
  /// The null checks cover the case where _Ready never assigned the fields.
  /// </summary>
  public override void _ExitTree()
  {
    if (_pets != null) _pets.Changed -= OnPetsChanged;
    if (_world != null) _world.PlayerChanged -= OnPlayerChanged;
    if (GameLocale.Instance != null) GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
  }

  public override void _Notification(int what)
  {
    if (what == NotificationResized)
      OnUiResize();
  }

  /// <summary>
  /// Runs only while processing is enabled by RefreshAll. It refreshes the details once when the
  /// lock clears, which re-enables the buttons, then turns itself off.
  /// </summary>
  public override void _Process(double delta)
  {
    if (!_watchingLock) return;
    if (_pets.SwitchLocked) return;
    _watchingLock = false;
    SetProcess(false);
    RefreshDetails();
  }

  /// <summary>
  /// Returns early while hidden or before BuildUi has created the boards. Orientation runs first
  /// because it may re-parent the columns, and the sizes, fonts, wrap widths and card layouts
  /// depend on where the columns sit.
  /// </summary>
  public void OnUiResize()
  {
    if (!IsVisibleInTree() || _board == null || _familyBoard == null) return;
    ApplyOrientation();
    ApplyStackedGridHeight();
    ApplyTextMetrics();
    FitWrappedText(_descriptionLabel);
    FitWrappedText(_familyDescription);
    _board.LayoutCards();
    _familyBoard.LayoutCards();
  }

  private static void Detach(Control control)
  {
    control.GetParent()?.RemoveChild(control);
  }

  /// <summary>
  /// Gives a word-wrapping label a fixed minimum width of its parent's width minus 8, so wrapping
  /// has a definite width to break at. For example, a 400-pixel parent gives 392. Parents narrower
  /// than 8 pixels, including ones not yet sized, are skipped.
  /// </summary>
  private static void FitWrappedText(Label label)
  {
    if (label.GetParent() is not Control parent || parent.Size.X < 8f)
      return;
    label.CustomMinimumSize = new Vector2(Mathf.Max(0f, parent.Size.X - 8f), 0f);
  }

  /// <summary>
  /// While the family offer is open, the close request goes to leaving that view and returns true.
  /// With no offer open it returns false.
  /// </summary>
  public bool TryConsumeClose()
  {
    if (!_pets.FamilyOfferOpen) return false;
    _pets.CloseFamilyOffer();
    return true;
  }

  private void OnPetsChanged() { RefreshAll(); }

  /// <summary>
  /// Rebinds the book to the possibly new player and syncs the summoned flag from the world's
  /// entities. Any widget refresh comes through the book's Changed event rather than from here.
  /// </summary>
  private void OnPlayerChanged()
  {
    _pets.EnsureCharacter(_world.AccountLogin, _world.Player.ID);
    _pets.SyncSummoned(_world.Entities, _world.Player.ID);
  }

  /// <summary>
  /// Button captions are fixed by ApplyTexts, and RefreshAll redoes the value texts that depend on
  /// the selected pet.
  /// </summary>
  private void OnLocaleChanged()
  {
    ApplyTexts();
    RefreshAll();
  }

  /// <summary>
  /// The detail and grid columns are created here but not parented. ApplyOrientation places them
  /// inside _mainRoot. _familyRoot is a sibling of _mainRoot, and RefreshAll shows exactly one of
  /// the two.
  /// </summary>
  private void BuildUi()
  {
    _mainRoot = new Control
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      MouseFilter = MouseFilterEnum.Stop,
    };
    _mainRoot.SetAnchorsPreset(LayoutPreset.FullRect);
    AddChild(_mainRoot);

    _detailColumn = new VBoxContainer
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
    };
    _detailColumn.AddThemeConstantOverride("separation", 6);
    BuildDetails(_detailColumn);
    _gridColumn = new VBoxContainer
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
    };
    _gridColumn.AddThemeConstantOverride("separation", 8);
    BuildGrid(_gridColumn);

    _familyRoot = new VBoxContainer
    {
      Visible = false,
      MouseFilter = MouseFilterEnum.Stop,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
    };
    _familyRoot.SetAnchorsPreset(LayoutPreset.FullRect);
    _familyRoot.AddThemeConstantOverride("separation", 8);
    AddChild(_familyRoot);
    BuildFamily(_familyRoot);
    ApplyOrientation();
    ApplyTexts();
    ApplyTextMetrics();
  }

  private void BuildDetails(VBoxContainer column)
  {
    _nameLabel = CreateLabel(NameFontSize, TextColor);
    // The name label must stop mouse input to receive the GuiInput events that open rename on a
    // double click or double tap.
    _nameLabel.MouseFilter = MouseFilterEnum.Stop;
    _nameLabel.MouseDefaultCursorShape = CursorShape.PointingHand;
    _nameLabel.GuiInput += OnNameGuiInput;
    column.AddChild(_nameLabel);
    _levelLabel = CreateLabel(BodyFontSize, TextColor);
    column.AddChild(_levelLabel);
    _expLabel = CreateLabel(BodyFontSize, TextColor);
    column.AddChild(_expLabel);
    _energyLabel = CreateLabel(BodyFontSize, TextColor);
    column.AddChild(_energyLabel);
    // Prefix and date are separate unwrapped labels so RefreshDetails can color the date alone.
    _timeRow = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    _timeRow.AddThemeConstantOverride("separation", 4);
    _timePrefix = CreateLabel(BodyFontSize, MutedColor);
    _timePrefix.AutowrapMode = TextServer.AutowrapMode.Off;
    _timePrefix.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    _timeDate = CreateLabel(BodyFontSize, MutedColor);
    _timeDate.AutowrapMode = TextServer.AutowrapMode.Off;
    _timeDate.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    _timeRow.AddChild(_timePrefix);
    _timeRow.AddChild(_timeDate);
    column.AddChild(_timeRow);
    var descriptionScroll = new DragPanScroll
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      PanOverChildContent = true,
      ShowScrollbar = true,
    };
    column.AddChild(descriptionScroll);
    _descriptionLabel = CreateLabel(BodyFontSize, TextColor);
    _descriptionLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    _descriptionLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    descriptionScroll.AddChild(_descriptionLabel);
    // A flow container wraps the action buttons onto new rows when the column is too narrow.
    var actions = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    actions.AddThemeConstantOverride("h_separation", 8);
    actions.AddThemeConstantOverride("v_separation", 8);
    column.AddChild(actions);
    _activateButton = CreateAction(StandardButtonVariant.Green, OnActivatePressed);
    _summonButton = CreateAction(StandardButtonVariant.Green, OnSummonPressed);
    _dismissButton = CreateAction(StandardButtonVariant.Orange, OnDismissPressed);
    _renameButton = CreateAction(StandardButtonVariant.Gray, OnRenamePressed);
    _changeButton = CreateAction(StandardButtonVariant.Gray, OnChangePressed);
    _favoriteButton = CreateAction(StandardButtonVariant.Gray, OnFavoriteButtonPressed);
    // The icon is optional; without it the favorite button shows text only.
    var favIcon = RadialMenuIconCatalog.TryGet("favorite");
    if (favIcon != null) _favoriteButton.SetLeadingIcon(favIcon, FavoriteIconSize);
    actions.AddChild(_activateButton);
    actions.AddChild(_summonButton);
    actions.AddChild(_dismissButton);
    actions.AddChild(_renameButton);
    actions.AddChild(_changeButton);
    actions.AddChild(_favoriteButton);
  }

  private void BuildGrid(VBoxContainer column)
  {
    var filters = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    filters.AddThemeConstantOverride("separation", 16);
    column.AddChild(filters);
    _viewAllButton = CreateFilter(OnViewAllPressed);
    _viewFavButton = CreateFilter(OnViewFavPressed);
    filters.AddChild(_viewAllButton);
    filters.AddChild(_viewFavButton);
    var boardScroll = new DragPanScroll
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      PanOverChildContent = true,
      ShowScrollbar = true,
    };
    column.AddChild(boardScroll);
    _board = new PetCardBoard();
    boardScroll.AddChild(_board);
  }

  /// <summary>
  /// Same pattern as the main view: a scrolled card board at least 108 pixels tall, the chosen
  /// family's name, price and scrolled description, then OK and cancel buttons sharing the row.
  /// </summary>
  private void BuildFamily(VBoxContainer column)
  {
    _familyTitle = CreateLabel(NameFontSize, TextColor);
    column.AddChild(_familyTitle);
    var boardScroll = new DragPanScroll
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      CustomMinimumSize = new Vector2(0f, 108f),
      SizeFlagsVertical = SizeFlags.ExpandFill,
      PanOverChildContent = true,
      ShowScrollbar = true,
    };
    column.AddChild(boardScroll);
    _familyBoard = new PetCardBoard();
    boardScroll.AddChild(_familyBoard);
    _familyName = CreateLabel(NameFontSize, TextColor);
    column.AddChild(_familyName);
    _familyPrice = CreateLabel(BodyFontSize, TextColor);
    column.AddChild(_familyPrice);
    var familyScroll = new DragPanScroll
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
      PanOverChildContent = true,
      ShowScrollbar = true,
    };
    column.AddChild(familyScroll);
    _familyDescription = CreateLabel(BodyFontSize, TextColor);
    _familyDescription.AutowrapMode = TextServer.AutowrapMode.WordSmart;
    _familyDescription.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    familyScroll.AddChild(_familyDescription);
    var buttons = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
    buttons.AddThemeConstantOverride("separation", 8);
    column.AddChild(buttons);
    _familyOkButton = CreateAction(StandardButtonVariant.Green, OnFamilyOkPressed);
    _familyCancelButton = CreateAction(StandardButtonVariant.Orange, OnFamilyCancelPressed);
    _familyOkButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    _familyCancelButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    buttons.AddChild(_familyOkButton);
    buttons.AddChild(_familyCancelButton);
  }

  /// <summary>
  /// Stacked when in portrait, or when the width is known and under StackBelowWidth. For example, a
  /// width of 600 stacks, while a width of 0 (not sized yet) stays side by side unless in portrait.
  /// The first call always builds, because _mainRoot has no children yet.
  /// </summary>
  private void ApplyOrientation()
  {
    var stacked = PortraitUi.IsPortraitLayout(this) || (Size.X > 0f && Size.X < StackBelowWidth);
    if (stacked == _stacked && _mainRoot.GetChildCount() > 0)
      return;
    _stacked = stacked;
    // The columns are detached before the old container is queued for freeing, so they are kept
    // and reused instead of freed with it.
    Detach(_detailColumn);
    Detach(_gridColumn);
    foreach (Node child in _mainRoot.GetChildren())
    {
      _mainRoot.RemoveChild(child);
      child.QueueFree();
    }

    // In stacked mode the grid sits on top with a fixed or computed height, and the details take
    // the remaining space.
    if (stacked)
    {
      var vbox = new VBoxContainer
      {
        SizeFlagsHorizontal = SizeFlags.ExpandFill,
        SizeFlagsVertical = SizeFlags.ExpandFill,
      };
      vbox.SetAnchorsPreset(LayoutPreset.FullRect);
      vbox.AddThemeConstantOverride("separation", 10);
      _mainRoot.AddChild(vbox);
      _gridColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
      ApplyStackedGridHeight();
      vbox.AddChild(_gridColumn);
      _detailColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
      vbox.AddChild(_detailColumn);
      return;
    }

    var hbox = new HBoxContainer
    {
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
      SizeFlagsVertical = SizeFlags.ExpandFill,
    };
    hbox.SetAnchorsPreset(LayoutPreset.FullRect);
    hbox.AddThemeConstantOverride("separation", 12);
    _mainRoot.AddChild(hbox);
    _detailColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
    hbox.AddChild(_detailColumn);
    _gridColumn.CustomMinimumSize = new Vector2(GridColumnMinWidth, 0f);
    _gridColumn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
    _gridColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
    hbox.AddChild(_gridColumn);
  }

  /// <summary>
  /// Acts only in stacked mode. In a narrow landscape panel the grid gets a fixed 220-pixel height.
  /// In portrait it gets half the panel height (a 1200-pixel panel gives 600), or 0 while the
  /// height is still unknown.
  /// </summary>
  private void ApplyStackedGridHeight()
  {
    if (!_stacked || _gridColumn == null)
      return;
    if (!PortraitUi.IsPortraitLayout(this))
    {
      _gridColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
      _gridColumn.CustomMinimumSize = new Vector2(0f, 220f);
      return;
    }
    var gridHeight = Size.Y > 1f ? Size.Y * 0.5f : 0f;
    _gridColumn.SizeFlagsVertical = SizeFlags.ShrinkBegin;
    _gridColumn.SizeFlagsStretchRatio = 0f;
    _gridColumn.CustomMinimumSize = new Vector2(0f, gridHeight);
    _detailColumn.SizeFlagsVertical = SizeFlags.ExpandFill;
    _detailColumn.SizeFlagsStretchRatio = 1f;
  }

  private void ApplyTexts()
  {
    _activateButton.Text = GameLocale.Tr("PETS_ACTIVATE");
    _summonButton.Text = GameLocale.Tr("PETS_SUMMON");
    _dismissButton.Text = GameLocale.Tr("PETS_DISMISS");
    _renameButton.Text = GameLocale.Tr("PETS_RENAME");
    _changeButton.Text = GameLocale.Tr("PETS_CHANGE");
    _favoriteButton.Text = GameLocale.Tr("PETS_FAV_ADD");
    _viewAllButton.Text = GameLocale.Tr("PETS_VIEW_ALL");
    _viewFavButton.Text = GameLocale.Tr("PETS_VIEW_FAV");
    _familyTitle.Text = GameLocale.Tr("PETS_CHANGE_TITLE");
    _familyOkButton.Text = GameLocale.Tr("PETS_CHANGE");
    _familyCancelButton.Text = GameLocale.Tr("PETS_CHANGE_CANCEL");
  }

  /// <summary>
  /// Portrait scales all fonts by 1.45, rounded. Body text goes from 15 to 22, names from 18 to 26,
  /// action text from 20 to 29 and filter text from 15 to 22. Button heights grow by 1.15 in
  /// portrait, so action buttons become 55.2 and filter buttons 36.8.
  /// </summary>
  private void ApplyTextMetrics()
  {
    var scale = PortraitUi.IsPortraitLayout(this) ? PortraitFontScale : 1f;
    SetFont(_nameLabel, NameFontSize, scale);
    SetFont(_levelLabel, BodyFontSize, scale);
    SetFont(_expLabel, BodyFontSize, scale);
    SetFont(_energyLabel, BodyFontSize, scale);
    SetFont(_timePrefix, BodyFontSize, scale);
    SetFont(_timeDate, BodyFontSize, scale);
    SetFont(_descriptionLabel, BodyFontSize, scale);
    SetFont(_familyTitle, NameFontSize, scale);
    SetFont(_familyName, NameFontSize, scale);
    SetFont(_familyPrice, BodyFontSize, scale);
    SetFont(_familyDescription, BodyFontSize, scale);

    var actionFontSize = Mathf.RoundToInt(20f * scale);
    var actionHeightScale = scale > 1f ? 1.15f : 1f;
    var actionHeight = 48f * actionHeightScale;
    ApplyButton(_activateButton, actionFontSize, actionHeight);
    ApplyButton(_summonButton, actionFontSize, actionHeight);
    ApplyButton(_dismissButton, actionFontSize, actionHeight);
    ApplyButton(_renameButton, actionFontSize, actionHeight);
    ApplyButton(_changeButton, actionFontSize, actionHeight);
    ApplyButton(_favoriteButton, actionFontSize, actionHeight);

    var filterFontSize = Mathf.RoundToInt(15f * scale);
    var filterHeight = 32f * actionHeightScale;
    ApplyButton(_viewAllButton, filterFontSize, filterHeight);
    ApplyButton(_viewFavButton, filterFontSize, filterHeight);
    ApplyButton(_familyOkButton, actionFontSize, actionHeight);
    ApplyButton(_familyCancelButton, actionFontSize, actionHeight);
  }

  /// <summary>
  /// Returns early if this node has been freed. Otherwise it shows either the family view or the
  /// main view, refreshes only the visible one, and turns lock polling on or off to match
  /// SwitchLocked.
  /// </summary>
  private void RefreshAll()
  {
    if (!IsInstanceValid(this))
      return;
    var familyOpen = _pets.FamilyOfferOpen;
    _mainRoot.Visible = !familyOpen;
    _familyRoot.Visible = familyOpen;
    if (familyOpen)
      RefreshFamily();
    else
    {
      RefreshGrid();
      RefreshDetails();
    }
    _watchingLock = _pets.SwitchLocked;
    SetProcess(_watchingLock);
  }

  private void RefreshGrid()
  {
    // Both toggles are set from the book every refresh, so the pair behaves like a radio group
    // whichever one was clicked.
    _viewAllButton.ButtonPressed = !_pets.FavoritesOnly;
    _viewFavButton.ButtonPressed = _pets.FavoritesOnly;
    SyncBoard(_board, _pets.VisiblePets, _pets.SelectedPetId, true);
  }

  /// <summary>
  /// With no selection, all texts are cleared, activate, summon and dismiss are hidden, and the
  /// remaining buttons are disabled. With a selection, activate shows only for an inactive pet,
  /// summon for an active pet not yet summoned, and dismiss for an active summoned pet. All three
  /// stay disabled while switching is locked.
  /// </summary>
  private void RefreshDetails()
  {
    var pet = _pets.SelectedPet;
    var locked = _pets.SwitchLocked;
    if (pet == null)
    {
      _nameLabel.Text = "";
      _levelLabel.Text = "";
      _expLabel.Text = "";
      _energyLabel.Text = "";
      _timePrefix.Text = "";
      _timeDate.Text = "";
      _timeDate.AddThemeColorOverride("font_color", MutedColor);
      _descriptionLabel.Text = "";
      _activateButton.Visible = false;
      _summonButton.Visible = false;
      _dismissButton.Visible = false;
      _renameButton.Disabled = true;
      _changeButton.Disabled = true;
      _favoriteButton.Disabled = true;
      _favoriteButton.Text = GameLocale.Tr("PETS_FAV_ADD");
      return;
    }

    _nameLabel.Text = pet.Caption;
    _levelLabel.Text = GameLocale.TrFormat("PETS_LEVEL_VALUE", GameLocale.Tr("PETS_LEVEL"), pet.CombatLevel, pet.GuildLevel);
    // Pets that do not gain experience show an empty experience line.
    _expLabel.Text = pet.GainsExp ? GameLocale.TrFormat("PETS_PREFIX_VALUE", GameLocale.Tr("PETS_EXP"), pet.ExpText) : "";
    _energyLabel.Text = GameLocale.TrFormat("PETS_PREFIX_VALUE", GameLocale.Tr("PETS_ENERGY"), pet.EnergyText);
    // Only aging pets show an expiry date. It turns red when the date falls before today's local
    // date.
    if (pet.Aging)
    {
      _timePrefix.Text = GameLocale.Tr("PETS_ACTIVE_UNTIL");
      _timeDate.Text = FormatExpire(pet.ExpireUnix);
      _timeDate.AddThemeColorOverride("font_color",
        IsExpireBeforeToday(pet.ExpireUnix) ? ExpiredDateColor : MutedColor);
    }
    else
    {
      _timePrefix.Text = "";
      _timeDate.Text = "";
      _timeDate.AddThemeColorOverride("font_color", MutedColor);
    }
    _descriptionLabel.Text = pet.Description;

    var canActivate = !pet.Active;
    _activateButton.Visible = canActivate;
    _activateButton.Disabled = locked;
    _summonButton.Visible = pet.Active && !_pets.Summoned;
    _summonButton.Disabled = locked;
    _dismissButton.Visible = pet.Active && _pets.Summoned;
    _dismissButton.Disabled = locked;
    _renameButton.Disabled = false;
    // The change button needs a positive family id.
    _changeButton.Disabled = pet.FamilyId <= 0;
    _favoriteButton.Disabled = false;
    _favoriteButton.Text = GameLocale.Tr(pet.Favorite ? "PETS_FAV_REMOVE" : "PETS_FAV_ADD");
  }

  /// <summary>
  /// The family board hides favorite markers. OK is enabled only when both a family and a pet are
  /// selected.
  /// </summary>
  private void RefreshFamily()
  {
    SyncBoard(_familyBoard, _pets.FamilyOptions, _pets.SelectedFamilyId, false);
    var family = _pets.SelectedFamily;
    _familyName.Text = family?.TypeName ?? "";
    _familyPrice.Text = family == null
      ? ""
      : GameLocale.TrFormat("PETS_PRICE_VALUE", GameLocale.Tr("PETS_PRICE"), family.CostText);
    _familyDescription.Text = family?.Description ?? "";
    _familyOkButton.Disabled = family == null || _pets.SelectedPet == null;
  }

  /// <summary>
  /// Cards are reused when the board has exactly one card per pet with the same ids in the same
  /// order; then each card is only rebound. For example, cards [5,7] against pets [5,7] are
  /// rebound, while [7,5] or a different count rebuilds every card. The board's layout is redone in
  /// both cases.
  /// </summary>
  private void SyncBoard(
    PetCardBoard board,
    System.Collections.Generic.IReadOnlyList<PlayerPet> pets,
    int selectedId,
    bool showFavorite)
  {
    var sameOrder = board.GetChildCount() == pets.Count;
    if (sameOrder)
    {
      var index = 0;
      foreach (Node child in board.GetChildren())
      {
        if (child is not PetCardView card || card.PetId != pets[index].Id)
        {
          sameOrder = false;
          break;
        }
        index++;
      }
    }

    if (!sameOrder)
    {
      foreach (Node child in board.GetChildren())
      {
        board.RemoveChild(child);
        child.QueueFree();
      }
      for (var i = 0; i < pets.Count; i++)
      {
        var pet = pets[i];
        var card = new PetCardView();
        // The lambdas capture this pet's id, so each card's events keep referring to its own pet
        // after later rebuilds.
        var id = pet.Id;
        card.Pressed += () => OnCardPressed(board, id);
        card.FavoritePressed += () => OnFavoritePressed(id);
        card.Activated += () => OnCardActivated(id);
        board.AddChild(card);
        card.Bind(pet, pet.Id == selectedId, showFavorite);
      }
    }
    else
    {
      var index = 0;
      foreach (Node child in board.GetChildren())
      {
        if (child is PetCardView card)
          card.Bind(pets[index], pets[index].Id == selectedId, showFavorite);
        index++;
      }
    }
    board.LayoutCards();
  }

  /// <summary>
  /// One handler serves both boards and decides by which board raised the press.
  /// </summary>
  private void OnCardPressed(PetCardBoard board, int petId)
  {
    if (board == _familyBoard)
      _pets.SelectFamily(petId);
    else
      _pets.Select(petId);
  }

  /// <summary>
  /// The favorite marker on a card also selects that pet before toggling.
  /// </summary>
  private void OnFavoritePressed(int petId)
  {
    _pets.Select(petId);
    _pets.ToggleFavorite(petId);
  }

  private void OnFavoriteButtonPressed()
  {
    var pet = _pets.SelectedPet;
    if (pet == null) return;
    _pets.ToggleFavorite(pet.Id);
  }

  /// <summary>
  /// Ignored while the family view is open. After selecting, it activates only when the activate
  /// button is shown and enabled, so it follows the same pet and lock rules as the button.
  /// </summary>
  private void OnCardActivated(int petId)
  {
    if (_pets.FamilyOfferOpen) return;
    _pets.Select(petId);
    if (_activateButton.Visible && !_activateButton.Disabled)
      OnActivatePressed();
  }

  /// <summary>
  /// Rename opens on a left double click, or on two touch presses at most 320 ms apart. For
  /// example, taps at 1000 and 1250 ms differ by 250 and open it. The stored time updates on every
  /// press, so a third quick tap opens it again.
  /// </summary>
  private void OnNameGuiInput(InputEvent @event)
  {
    if (_renameButton.Disabled) return;
    if (@event is InputEventMouseButton mb && mb.Pressed && mb.DoubleClick && mb.ButtonIndex == MouseButton.Left)
    {
      OnRenamePressed();
      return;
    }
    if (@event is InputEventScreenTouch st && st.Pressed)
    {
      var now = Time.GetTicksMsec();
      if (now - _nameTapMs <= 320)
        OnRenamePressed();
      _nameTapMs = now;
    }
  }

  /// <summary>
  /// Pressing the already active filter would untoggle it, so it is pressed back and nothing else
  /// happens. Switching sets the filter in the book and sends a line through ConnectDialog.Say.
  /// </summary>
  private void OnViewAllPressed()
  {
    if (!_pets.FavoritesOnly)
    {
      _viewAllButton.ButtonPressed = true;
      return;
    }
    _pets.SetFavoritesOnly(false);
    GameSession.Instance.ConnectDialog.Say("\\gpu");
  }

  private void OnViewFavPressed()
  {
    if (_pets.FavoritesOnly)
    {
      _viewFavButton.ButtonPressed = true;
      return;
    }
    _pets.SetFavoritesOnly(true);
    GameSession.Instance.ConnectDialog.Say("\\gpu");
  }

  /// <summary>
  /// Sends the activate command with the pet id. The pet becomes active only when the book is
  /// updated later.
  /// </summary>
  private void OnActivatePressed()
  {
    var pet = _pets.SelectedPet;
    if (pet == null || pet.Active || _pets.SwitchLocked) return;
    GameSession.Instance.ConnectDialog.AddCommand("swf", pet.Id.ToString());
  }

  private void OnSummonPressed()
  {
    if (_pets.SwitchLocked) return;
    GameSession.Instance.UseMagic(SummonMagicId, 0);
  }

  private void OnDismissPressed()
  {
    if (_pets.SwitchLocked) return;
    GameSession.Instance.UseMagic(DismissMagicId, 0);
  }

  /// <summary>
  /// Sends the change request for the selected pet. The family view appears only once the book
  /// reports FamilyOfferOpen.
  /// </summary>
  private void OnChangePressed()
  {
    var pet = _pets.SelectedPet;
    if (pet == null || pet.FamilyId <= 0) return;
    GameSession.Instance.ConnectDialog.AddCommand("shf", pet.Id.ToString());
  }

  private void OnFamilyCancelPressed() { _pets.CloseFamilyOffer(); }

  /// <summary>
  /// Sends the pet id and the chosen family id, then leaves the family view locally without waiting
  /// for a reply.
  /// </summary>
  private void OnFamilyOkPressed()
  {
    var pet = _pets.SelectedPet;
    var family = _pets.SelectedFamily;
    if (pet == null || family == null) return;
    GameSession.Instance.ConnectDialog.AddCommand("chf",
      pet.Id.ToString(), family.Id.ToString());
    _pets.CloseFamilyOffer();
  }

  /// <summary>
  /// Dialogs are attached to the tree root. A pet already renamed first goes through a confirm
  /// dialog with the PETS_RENAME_PAY text before the name prompt. Otherwise the prompt opens
  /// directly.
  /// </summary>
  private void OnRenamePressed()
  {
    var pet = _pets.SelectedPet;
    if (pet == null || _renameButton.Disabled) return;
    var host = GetTree()?.Root;
    if (host == null) return;
    if (pet.Renamed)
    {
      FramedConfirmDialog.Show(host, GameLocale.Tr("PETS_TITLE"), GameLocale.Tr("PETS_RENAME_PAY"),
        () => AskNewName(host, pet), null, 220);
      return;
    }
    AskNewName(host, pet);
  }

  /// <summary>
  /// The prompt is prefilled with the current name, or with the type name when the pet has no name.
  /// </summary>
  private void AskNewName(Node host, PlayerPet pet)
  {
    PetTextPromptDialog.Show(host, GameLocale.Tr("PETS_RENAME"), GameLocale.Tr("PETS_NAME_PROMPT"),
      string.IsNullOrEmpty(pet.Name) ? pet.TypeName : pet.Name, name => ValidateAndConfirmName(host, pet, name));
  }

  /// <summary>
  /// A name that fails validation shows the localized message for the key the validator returned,
  /// and nothing is sent. A valid name that matches the type name gets an extra warning before the
  /// confirm text. The rename command is sent only when the player confirms.
  /// </summary>
  private void ValidateAndConfirmName(Node host, PlayerPet pet, string name)
  {
    if (!PetNameRules.TryValidate(name, out var key))
    {
      FramedConfirmDialog.ShowInfo(host, GameLocale.Tr("PETS_TITLE"), GameLocale.Tr(key), 220);
      return;
    }
    var message = PetNameRules.SameAsType(name, pet.TypeName)
      ? GameLocale.Tr("PETS_NAME_SAME_TYPE") + " " + GameLocale.TrFormat("PETS_NAME_CONFIRM", name)
      : GameLocale.TrFormat("PETS_NAME_CONFIRM", name);
    FramedConfirmDialog.Show(host, GameLocale.Tr("PETS_TITLE"), message, () =>
      GameSession.Instance.ConnectDialog.AddCommand("prn", pet.Id.ToString(), name),
      null, 220);
  }

  /// <summary>
  /// Returns an empty string when there is no usable date; otherwise the current culture's short
  /// date of the local expiry time.
  /// </summary>
  private static string FormatExpire(long unixSeconds)
  {
    return TryExpireDate(unixSeconds, out var d) ? d.ToShortDateString() : "";
  }

  /// <summary>
  /// Compares date parts only, so a pet expiring later today is not shown as expired.
  /// </summary>
  private static bool IsExpireBeforeToday(long unixSeconds)
  {
    return TryExpireDate(unixSeconds, out var expire) && expire.Date < DateTime.Now.Date;
  }

  /// <summary>
  /// Zero or negative seconds mean no date. Values outside the range DateTimeOffset accepts throw
  /// ArgumentOutOfRangeException, which is turned into false.
  /// </summary>
  private static bool TryExpireDate(long unixSeconds, out DateTime date)
  {
    date = default;
    if (unixSeconds <= 0)
      return false;
    try
    {
      date = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
      return true;
    }
    catch (ArgumentOutOfRangeException)
    {
      return false;
    }
  }

  /// <summary>
  /// Labels default to word wrap and horizontal expansion. The time-row labels switch wrapping off
  /// after creation.
  /// </summary>
  private static Label CreateLabel(int fontSize, Color color)
  {
    var label = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
    label.AddThemeFontSizeOverride("font_size", fontSize);
    label.AddThemeColorOverride("font_color", color);
    return label;
  }

  private static void SetFont(Label label, int fontSize, float scale)
  {
    label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(fontSize * scale));
  }

  /// <summary>
  /// The 48-pixel height is only a starting value; ApplyTextMetrics later sets the final font size
  /// and height.
  /// </summary>
  private static StandardButton CreateAction(StandardButtonVariant variant, Action onPressed)
  {
    var button = new StandardButton { Variant = variant, ButtonHeight = 48f };
    button.Pressed += onPressed;
    return button;
  }

  /// <summary>
  /// Filter buttons are toggle buttons that expand to share the filter row equally.
  /// </summary>
  private static StandardButton CreateFilter(Action onPressed)
  {
    var button = new StandardButton
    {
      Variant = StandardButtonVariant.Gray,
      ToggleMode = true,
      Small = true,
      SelectedUsesActive = true,
      ButtonHeight = 32f,
      SizeFlagsHorizontal = SizeFlags.ExpandFill,
    };
    button.Pressed += onPressed;
    return button;
  }

  private static void ApplyButton(StandardButton button, int fontSize, float height)
  {
    button.FontSize = fontSize;
    button.ButtonHeight = height;
  }
}
