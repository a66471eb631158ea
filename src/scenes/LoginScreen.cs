/*
 * Runs the login scene: it finds the scene's nodes, adds extra decoration in code, lays the form
 * out for portrait or landscape, and drives the login request. _Ready restores the saved login and
 * password and subscribes to locale, session and input events. _ExitTree removes the autoload
 * subscriptions and puts the window's content scale back. Layout passes are deferred with
 * CallDeferred and move the news and login hosts between a horizontal and a vertical root.
 * Submitting validates the fields, hashes the password, may check for an update first, and then
 * locks the form through _isBusy until GameSession raises LoginCompleted. On mobile the text
 * fields never take focus, and a keyboard overlay edits them instead.
 */
using BeldeVex.Autoload;
using BeldeVex.UI;
using BeldeVex.Mobile;
using BeldeVex.Update;
using BeldeVex.Network;
using BeldeVex.Storage;
using Godot;
using System;
using System.Collections.Generic;

namespace BeldeVex.Scenes;

public partial class LoginScreen : Control
{
    /// <summary>
    /// Unique-name path to the form column, used by _Ready and again by PlayEntranceAnimation to
    /// collect the controls that fade in.
    /// </summary>
    private const string FormVBoxPath = "%LoginFormVBox";
    private const string FieldsPath = "%LoginFormVBox/Fields";
    /// <summary>
    /// Number of counted logo taps that reveal the server selector; the counter resets only when
    /// this number is reached.
    /// </summary>
    private const int ReleaseServerUnlockTaps = 5;
    /// <summary>
    /// A tap that comes less than this many milliseconds after the last counted tap is accepted but
    /// not counted, so one tap that arrives as two events counts once.
    /// </summary>
    private const ulong LogoTapDedupeMsec = 80;

    private Label _langLabel = null!;
    private Label _loginLabel = null!;
    private Label _passwordLabel = null!;
    private FormSelect _languageOption = null!;
    /// <summary>
    /// The server label and selector stay null until CreateServerSelector runs, so every use of
    /// them checks for null first.
    /// </summary>
    private Label? _serverLabel;
    private FormSelect? _serverOption;
    /// <summary>
    /// Raised while code changes the server selector, so OnServerSelected ignores any ItemSelected
    /// event that the change raises.
    /// </summary>
    private bool _suppressServerSelection;
    /// <summary>
    /// Port passed to BeginLogin: 7777 for the main server and 7778 for the test server, following
    /// the mapping in OnServerSelected and ApplySavedServerChoice.
    /// </summary>
    private int _serverPort = 7777;
    private int _logoServerTapCount;
    /// <summary>
    /// Tick time of the last counted logo tap; 0 means none yet, so the first tap always counts.
    /// </summary>
    private ulong _logoServerTapMsec;
    private FormComboInput _loginField = null!;
    private FormPasswordInput _passwordField = null!;
    private FormCheckBox _savePasswordCheck = null!;
    private LoginDesignButton _optionsButton = null!;
    private LoginDesignButton _submitButton = null!;
    private LoginDesignButton _registerButton = null!;
    private Label _statusLabel = null!;
    private LoginProgressBar _progressBar = null!;
    private LoginNewsWebView _newsView = null!;
    private Label _versionLabel = null!;
    private LoginKeyboardInputOverlay _keyboardOverlay = null!;

    private VBoxContainer _loginFormVBox = null!;
    private VBoxContainer _fields = null!;
    private HBoxContainer _rootHBox = null!;
    private VBoxContainer _rootVBox = null!;
    private Control _logoHeader = null!;
    private Control _newsHost = null!;
    private Control _loginHost = null!;
    private Control _formCenter = null!;
    private Control _leftArea = null!;
    private Control _loginSidePanel = null!;
    private Control _topSpacer = null!;
    private Control _logoGap = null!;
    private Control _fieldGap = null!;
    private Control _checkGap = null!;
    private Control _statusGap = null!;
    private Control _dividerGap = null!;
    private Control _versionGap = null!;
    private Control _bottomSpacer = null!;
    private Control _savePasswordSpacer = null!;
    private Control _secondaryRow = null!;
    private LoginChromeFrame _divider = null!;
    private TextureRect? _logoShadow;

    /// <summary>
    /// The root window's content scale before this screen changes it; _ExitTree restores it.
    /// </summary>
    private Vector2I _savedContentScaleSize;
    private bool _contentScaleSaved;
    /// <summary>
    /// Layout mode applied by the last full orientation pass; LayoutFormColumn, LayoutPortraitLogo
    /// and the status layout read it between passes.
    /// </summary>
    private bool _loginPortraitLayout;
    private bool _entrancePlayed;
    private TextureRect _logo = null!;

    /// <summary>
    /// True from LockLoginForm until HandleLoginCompleted; most input handlers return early while
    /// it is set.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Set once the language selector has been filled and its ItemSelected handler attached, so the
    /// handler is never attached twice.
    /// </summary>
    private bool _languageOptionReady;
    private bool _suppressLanguageSelection;
    private bool _suppressSavePasswordToggle;
    /// <summary>
    /// The user's save-password choice, loaded from the store and changed only by a user toggle; it
    /// decides whether a successful login stores the password.
    /// </summary>
    private bool _savePasswordUserWantsSave;
    /// <summary>
    /// Field that the keyboard overlay currently edits; OnKeyboardOverlayClosed sets it back to
    /// None.
    /// </summary>
    private MobileInputTarget _mobileInputTarget = MobileInputTarget.None;

    private enum MobileInputTarget
    {
        None,
        Login,
        Password,
    }

    public override void _Ready()
    {
        _langLabel = GetNode<Label>($"{FieldsPath}/LangRow/LangLabel");
        _loginLabel = GetNode<Label>($"{FieldsPath}/LoginRow/LoginLabel");
        _passwordLabel = GetNode<Label>($"{FieldsPath}/PasswordRow/PasswordLabel");
        _languageOption = GetNode<FormSelect>("%LanguageOption");
        _loginField = GetNode<FormComboInput>("%LoginEdit");
        _passwordField = GetNode<FormPasswordInput>("%PasswordEdit");
        _savePasswordCheck = GetNode<FormCheckBox>("%SavePasswordCheck");
        _registerButton = GetNode<LoginDesignButton>("%RegisterButton");
        _optionsButton = GetNode<LoginDesignButton>("%OptionsButton");
        _submitButton = GetNode<LoginDesignButton>("%LoginButton");
        _statusLabel = GetNode<Label>("%ResultLabel");
        _progressBar = GetNode<LoginProgressBar>("%LoginProgress");
        _newsView = GetNode<LoginNewsWebView>("%LeftArea");
        _versionLabel = GetNode<Label>("%VersionLabel");
        _loginFormVBox = GetNode<VBoxContainer>(FormVBoxPath);
        _fields = GetNode<VBoxContainer>(FieldsPath);
        _rootHBox = GetNode<HBoxContainer>("Margin/RootHBox");
        _newsHost = GetNode<Control>("Margin/RootHBox/NewsHost");
        _loginHost = GetNode<Control>("Margin/RootHBox/LoginHost");
        _formCenter = GetNode<Control>("Margin/RootHBox/LoginHost/FormCenter");
        _topSpacer = GetNode<Control>("%LoginFormVBox/TopSpacer");
        _logoGap = GetNode<Control>("%LoginFormVBox/LogoGap");
        _fieldGap = GetNode<Control>("%LoginFormVBox/FieldGap");
        _checkGap = GetNode<Control>("%LoginFormVBox/CheckGap");
        _statusGap = GetNode<Control>("%LoginFormVBox/StatusGap");
        _dividerGap = GetNode<Control>("%LoginFormVBox/DividerGap");
        _versionGap = GetNode<Control>("%LoginFormVBox/VersionGap");
        _bottomSpacer = GetNode<Control>("%LoginFormVBox/BottomSpacer");
        _savePasswordSpacer = GetNode<Control>("%LoginFormVBox/SaveRow/SavePasswordSpacer");
        _secondaryRow = GetNode<Control>("%LoginFormVBox/SecondaryZone/SecondaryRow");
        _divider = GetNode<LoginChromeFrame>("%LoginFormVBox/Divider");
        // The news view also serves as the left area.
        _leftArea = _newsView;
        _loginSidePanel = GetNode<Control>("%LoginSidePanel");
        _logo = GetNode<TextureRect>("%LoginFormVBox/Logo");
        // Must run before any orientation pass, because ApplyContentScale overwrites the root
        // window's ContentScaleSize.
        RememberContentScale();
        ApplyLoginChrome();
        // IsDebugServerChoice returns false, so the logo tap handler is always attached here.
        if (!IsDebugServerChoice())
        {
            _logo.GuiInput += OnLogoGuiInput;
        }
        // Builds the hidden vertical root before the first orientation pass, which returns early
        // unless both roots are valid.
        EnsurePortraitRoot();
        _formCenter.Resized += LayoutFormColumn;
        Viewport? viewport = GetViewport();
        if (viewport != null)
        {
            viewport.SizeChanged += OnViewportSizeChanged;
        }
        // Deferred so the viewport has a real size; a pass that runs while the viewport is smaller
        // than 2×2 does nothing.
        CallDeferred(MethodName.RefreshLoginOrientationLayout);

        // The overlay is created in code and added as a child, so it is freed together with the
        // screen.
        _keyboardOverlay = new LoginKeyboardInputOverlay();
        AddChild(_keyboardOverlay);
        _keyboardOverlay.TextChanged += OnKeyboardOverlayTextChanged;
        _keyboardOverlay.TextSubmitted += OnKeyboardOverlayTextSubmitted;
        _keyboardOverlay.Closed += OnKeyboardOverlayClosed;

        // Starts empty; TryApplySavedPassword below fills it only when a password is stored for
        // the restored login.
        _passwordField.Text = "";
        _savePasswordUserWantsSave = LoginCredentialsStore.IsSavePasswordEnabled();
        ApplySavePasswordCheckVisual();
        // The login must be restored before TryApplySavedPassword, which looks the password up by
        // the login field's text.
        ApplySavedLoginField();
        TryApplySavedPassword();
        RefreshLoginHistoryMenu();
        // Besides setting the texts, this fills the language selector, sets the server port, and
        // clears any status message.
        RefreshLocalizedUi();
        // These three autoload subscriptions are removed in _ExitTree.
        GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        GameSession session = GameSession.Instance;
        session.LoginCompleted += HandleLoginCompleted;
        session.LoginProgressChanged += HandleLoginProgress;

        _loginField.Input.TextSubmitted += OnLoginFieldTextSubmitted;
        // Enter in the password field submits the form directly.
        _passwordField.Input.TextSubmitted += _ =>
        {
            HandleSubmitPressed();
        };
        // On mobile the fields open the keyboard overlay on tap; on desktop they use normal focus.
        if (UiMetrics.IsMobilePlatform())
        {
            ConfigureMobileInputFields();
        }
        else
        {
            _loginField.Input.FocusEntered += OnLoginFieldFocusEntered;
            _loginField.Input.FocusExited += OnLoginFieldFocusExited;
            _passwordField.Input.FocusEntered += OnPasswordFieldFocusEntered;
            _passwordField.Input.FocusExited += OnPasswordFieldFocusExited;
        }
        _registerButton.Pressed += OnRegisterPressed;
        _optionsButton.Pressed += OnOptionsPressed;
        _submitButton.Pressed += HandleSubmitPressed;
        _savePasswordCheck.UserToggled += OnSavePasswordUserToggled;
        _loginField.Input.TextChanged += OnLoginOrPasswordFieldTextChanged;
        _passwordField.Input.TextChanged += OnLoginOrPasswordFieldTextChanged;
        _loginField.DropdownItemSelected += OnLoginHistorySelected;
        // Hides the progress bar and sets its maximum to 5 until a login reports its own total.
        ResetProgressUi();
        RefreshLoginNews();
        CallDeferred(MethodName.RefreshVersionLabels);
        // Deferred like the layout pass; the animation keeps deferring itself until the viewport
        // has a size.
        CallDeferred(MethodName.PlayEntranceAnimation);
    }

    private void ConfigureMobileInputFields()
    {
        // With focus disabled the inputs never take focus themselves; taps are caught in GuiInput
        // and open the overlay instead.
        _loginField.Input.FocusMode = FocusModeEnum.None;
        _passwordField.Input.FocusMode = FocusModeEnum.None;

        _loginField.Input.GuiInput += OnMobileLoginFieldGuiInput;
        _passwordField.Input.GuiInput += OnMobilePasswordFieldGuiInput;
    }

    /// <summary>
    /// Only presses count as taps, either a left mouse button press or a screen touch press;
    /// releases and motion are ignored.
    /// </summary>
    private static bool IsMobileFieldTap(InputEvent @event) => @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } or InputEventScreenTouch { Pressed: true };

    private void OnMobileLoginFieldGuiInput(InputEvent @event)
    {
        if (!IsMobileFieldTap(@event))
        {
            return;
        }

        OpenKeyboardOverlay(MobileInputTarget.Login);
        // Accepting the event stops the tap from reaching other controls.
        _loginField.Input.AcceptEvent();
    }

    private void OnMobilePasswordFieldGuiInput(InputEvent @event)
    {
        if (!IsMobileFieldTap(@event))
        {
            return;
        }

        // The login handler has no busy check of its own and relies on the one in
        // OpenKeyboardOverlay; this one also skips filling the saved password while busy.
        if (_isBusy)
        {
            return;
        }

        // Runs before the overlay opens, so the overlay starts with the stored password when there
        // is one.
        TryApplySavedPassword();
        OpenKeyboardOverlay(MobileInputTarget.Password);
        _passwordField.Input.AcceptEvent();
    }

    private void OnLocaleChanged()
    {
        RefreshLocalizedUi();
        RefreshLoginNews();
    }

    private void RefreshLoginNews()
    {
        // Reloads the news page for the current locale; it runs on ready and on every locale
        // change.
        _newsView.NavigateToLocale(GameLocale.Instance.CurrentLocale);
    }

    private void PlayEntranceAnimation()
    {
        Viewport? viewport = GetViewport();
        Vector2 viewportSize = viewport?.GetVisibleRect().Size ?? Size;
        // Before the viewport has a size, the method defers itself again, so it retries on each
        // later idle pass.
        if (viewportSize.X < 2f || viewportSize.Y < 2f)
        {
            CallDeferred(MethodName.PlayEntranceAnimation);
            return;
        }

        // The size check comes first, so a deferred retry does not set this flag until the
        // animation can really play.
        if (_entrancePlayed)
        {
            return;
        }

        _entrancePlayed = true;

        VBoxContainer form = GetNode<VBoxContainer>(FormVBoxPath);
        // Only Control children of the form column are animated. RestoreLoginFormItemVisuals later
        // resets their modulate and scale if a layout switch happens mid-animation.
        System.Collections.Generic.List<Control> controls = new();
        foreach (Node child in form.GetChildren())
        {
            if (child is Control control)
            {
                controls.Add(control);
            }
        }

        // Each control starts 0.045 s after the previous one and fades in over 0.28 s.
        UiAnimations.PlayStaggerScaleFadeIn(controls, stagger: 0.045f, duration: 0.28f);
    }

    public override void _ExitTree()
    {
        Viewport? viewport = GetViewport();
        if (viewport != null)
        {
            viewport.SizeChanged -= OnViewportSizeChanged;
        }

        GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
        GameSession session = GameSession.Instance;
        session.LoginCompleted -= HandleLoginCompleted;
        session.LoginProgressChanged -= HandleLoginProgress;
        // Returns the window to the content scale it had before this screen changed it.
        RestoreContentScale();
    }

    private void EnsureLanguageSelector()
    {
        // After the first call, only the item texts and selection are refreshed, so locale changes
        // never add items or handlers again.
        if (_languageOptionReady)
        {
            RefreshLanguageSelectorLabels();
            return;
        }

        _languageOption.Clear();
        // Item ids 0–2 must match the indices that GetLocaleOptionIndex returns and that
        // SetLocaleByOptionIndex accepts.
        _languageOption.AddItem(GameLocale.Tr("LANG_RU"), 0);
        _languageOption.AddItem(GameLocale.Tr("LANG_EN"), 1);
        _languageOption.AddItem(GameLocale.Tr("LANG_UK"), 2);
        _languageOption.Selected = GameLocale.Instance.GetLocaleOptionIndex();
        _languageOption.ItemSelected += OnLanguageSelected;
        _languageOptionReady = true;
    }

    private void RefreshLanguageSelectorLabels()
    {
        // Suppression keeps the programmatic Selected change from calling SetLocaleByOptionIndex
        // again while a locale change is being handled.
        _suppressLanguageSelection = true;
        _languageOption.SetItemText(0, GameLocale.Tr("LANG_RU"));
        _languageOption.SetItemText(1, GameLocale.Tr("LANG_EN"));
        _languageOption.SetItemText(2, GameLocale.Tr("LANG_UK"));
        _languageOption.Selected = GameLocale.Instance.GetLocaleOptionIndex();
        _suppressLanguageSelection = false;
    }

    private void OnLanguageSelected(long index)
    {
        if (_suppressLanguageSelection)
        {
            return;
        }

        GameLocale.Instance.SetLocaleByOptionIndex((int)index);
    }

    private static bool IsDebugServerChoice()
    {
        // Always false, so the server selector appears only through the logo taps, and a server
        // choice is never loaded from or saved to the store.
        return false;
    }

    private void OnLogoGuiInput(InputEvent @event)
    {
        // Taps are ignored once the selector exists or while a login runs.
        if (IsDebugServerChoice() || _serverOption != null || _isBusy)
        {
            return;
        }

        if (@event is not (InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } or InputEventScreenTouch { Pressed: true }))
        {
            return;
        }

        ulong now = Time.GetTicksMsec();
        // Example: counted taps at 1000 ms and 1300 ms, then an event at 1340 ms; 1340 − 1300 = 40
        // < 80, so the third event is swallowed and the count stays 2.
        if (_logoServerTapMsec != 0 && now - _logoServerTapMsec < LogoTapDedupeMsec)
        {
            // A swallowed tap is still accepted so that it does not reach other controls.
            _logo.AcceptEvent();
            return;
        }

        _logoServerTapMsec = now;
        _logoServerTapCount++;
        _logo.AcceptEvent();

        if (_logoServerTapCount < ReleaseServerUnlockTaps)
        {
            return;
        }

        // Reset before the reveal; the selector's existence then blocks any further counting.
        _logoServerTapCount = 0;
        RevealReleaseServerSelector();
    }

    private void RevealReleaseServerSelector()
    {
        if (IsDebugServerChoice() || _serverOption != null)
        {
            return;
        }

        // The revealed selector starts on the main server and does not persist the choice.
        _serverPort = 7777;
        CreateServerSelector(useSavedChoice: false);
        // Deferred so the next pass gives the new server label the same width as the other field
        // labels.
        CallDeferred(MethodName.RefreshLoginOrientationLayout);
    }

    /// <summary>
    /// Called from RefreshLocalizedUi on every locale change: an existing selector only gets new
    /// texts; otherwise, with IsDebugServerChoice false, the port is pinned to 7777 and no selector
    /// is built.
    /// </summary>
    private void EnsureServerSelector()
    {
        if (_serverOption != null)
        {
            RefreshServerSelectorLabels();
            return;
        }

        if (!IsDebugServerChoice())
        {
            _serverPort = 7777;
            return;
        }

        CreateServerSelector(useSavedChoice: true);
    }

    private void CreateServerSelector(bool useSavedChoice)
    {
        // Builds a 48 px row shaped like the existing field rows, with a 116 px label and a
        // selector that fills the rest.
        HBoxContainer row = new()
        {
            Name = "ServerRow",
            CustomMinimumSize = new Vector2(0, 48),
        };
        row.AddThemeConstantOverride("separation", 12);

        _serverLabel = new Label
        {
            Name = "ServerLabel",
            Text = GameLocale.Tr("LOGIN_SERVER_LABEL"),
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(116, 48),
        };
        LoginDesign.StyleFieldLabel(_serverLabel, _isBusy);
        row.AddChild(_serverLabel);

        _serverOption = new FormSelect
        {
            Name = "ServerOption",
            FieldHeight = 48,
            FontSize = 22,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 48),
        };
        row.AddChild(_serverOption);
        _fields.AddChild(row);
        // Moved to index 0 so the server row sits above the language row.
        _fields.MoveChild(row, 0);
        _serverOption.UseLoginChrome();
        // Index 0 is the test server and index 1 the main server; OnServerSelected and the
        // selection helpers rely on this order.
        _serverOption.AddItem(GameLocale.Tr("LOGIN_SERVER_TEST"), 0);
        _serverOption.AddItem(GameLocale.Tr("LOGIN_SERVER_MAIN"), 1);
        if (useSavedChoice)
        {
            ApplySavedServerChoice();
        }
        else
        {
            SelectMainServerWithoutSaving();
        }
        // The handler is attached only after the initial selection, so setting up the selector
        // never changes the port through OnServerSelected.
        _serverOption.ItemSelected += OnServerSelected;
    }

    private void RefreshServerSelectorLabels()
    {
        if (_serverOption == null)
        {
            return;
        }

        // Only the texts change; the selection and the port stay as they are.
        _suppressServerSelection = true;
        _serverOption.SetItemText(0, GameLocale.Tr("LOGIN_SERVER_TEST"));
        _serverOption.SetItemText(1, GameLocale.Tr("LOGIN_SERVER_MAIN"));
        _suppressServerSelection = false;
    }

    private void ApplySavedServerChoice()
    {
        if (_serverOption == null)
        {
            return;
        }

        // Maps the stored flag to both the port and the item index, so the two always agree.
        bool useMain = LoginCredentialsStore.LoadUseMainServer();
        _serverPort = useMain ? 7777 : 7778;
        _suppressServerSelection = true;
        _serverOption.Selected = useMain ? 1 : 0;
        _suppressServerSelection = false;
    }

    private void SelectMainServerWithoutSaving()
    {
        if (_serverOption == null)
        {
            return;
        }

        _serverPort = 7777;
        _suppressServerSelection = true;
        _serverOption.Selected = 1;
        _suppressServerSelection = false;
    }

    private void OnServerSelected(long id)
    {
        if (_suppressServerSelection)
        {
            return;
        }

        // Any id other than 1 selects the test server on port 7778.
        bool useMain = id == 1;
        _serverPort = useMain ? 7777 : 7778;
        if (IsDebugServerChoice())
        {
            LoginCredentialsStore.SaveUseMainServer(useMain);
        }
    }

    private void SetServerSelectorDisabled(bool disabled)
    {
        // The selector may not exist, so lock and unlock are no-ops until it has been revealed.
        if (_serverOption != null)
        {
            _serverOption.Disabled = disabled;
        }
    }

    private void RefreshLocalizedUi()
    {
        _langLabel.Text = GameLocale.Tr("LOGIN_LANG_LABEL");
        if (_serverLabel != null)
        {
            _serverLabel.Text = GameLocale.Tr("LOGIN_SERVER_LABEL");
        }
        _loginLabel.Text = GameLocale.Tr("LOGIN_LABEL");
        _passwordLabel.Text = GameLocale.Tr("PASSWORD_LABEL");
        _registerButton.Text = GameLocale.Tr("LOGIN_REGISTER");
        _optionsButton.Text = GameLocale.Tr("OPTIONS_BUTTON");
        _submitButton.Text = GameLocale.Tr("LOGIN_BUTTON");
        _loginField.DropdownTooltipText = GameLocale.Tr("LOGIN_HISTORY_BUTTON");
        _savePasswordCheck.Text = GameLocale.Tr("LOGIN_SAVE_PASSWORD");
        RefreshVersionLabels();
        EnsureLanguageSelector();
        EnsureServerSelector();
        RefreshLoginHistoryMenu();
        // A status message is cleared only when idle, so an error shown in the old language goes
        // away, while the progress of a running login stays.
        if (!_isBusy)
        {
            ClearStatusLabel();
        }
    }

    private void RefreshVersionLabels()
    {
        _versionLabel.Text = ClientVersionInfo.DisplayText;
    }

    /// <summary>
    /// Called once from _Ready; each call adds new background, shadow and gem nodes.
    /// </summary>
    private void ApplyLoginChrome()
    {
        EnsureBackground();

        _submitButton.Configure(LoginDesignButton.Kind.Go);
        _optionsButton.Configure(LoginDesignButton.Kind.Iron);
        _registerButton.Configure(LoginDesignButton.Kind.Register);

        _languageOption.UseLoginChrome();

        _loginField.UseLoginChrome();
        _passwordField.UseLoginChrome();
        _savePasswordCheck.UseLoginChrome();

        _progressBar.UseDesignChrome();

        _divider.Texture = LoginDesign.Divider;
        _divider.MarginLeft = 24;
        _divider.MarginRight = 24;
        _divider.MarginTop = 0;
        _divider.MarginBottom = 0;
        _divider.Pad = 0;

        _logo.Texture = LoginDesign.Logo;
        _logo.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
        _logo.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
        _logo.MouseFilter = MouseFilterEnum.Stop;
        EnsureLogoShadow();

        StyleFieldLabels(disabled: false);
        LoginDesign.StyleValueLabel(_versionLabel, LoginDesign.SansBold, 17, LoginDesign.VersionColor);
        _statusLabel.AddThemeFontOverride("font", LoginDesign.SansMedium);

        PanelContainer newsPanel = GetNode<PanelContainer>("Margin/RootHBox/NewsHost/NewsPanel");
        newsPanel.AddThemeStyleboxOverride("panel", LoginDesign.PanelStyle(V6Ui.PanelDark));
        // The side panel is restyled only if the node is a PanelContainer.
        if (_loginSidePanel is PanelContainer loginPanel)
        {
            loginPanel.AddThemeStyleboxOverride("panel",
                LoginDesign.PanelStyle(V6Ui.PanelRed));
        }

        AddGem(_newsHost);
        AddGem(_loginHost);
    }

    /// <summary>v6 повторяющийся камень + виньетка.</summary>
    private void EnsureBackground()
    {
        // The tiled stone goes to child index 0 and the vignette to index 1, so both draw behind
        // the scene's own children; Ignore keeps them from taking input.
        TextureRect stone = new()
        {
            Name = "StoneBackground",
            Texture = V6Ui.StoneTile,
            StretchMode = TextureRect.StretchModeEnum.Tile,
            TextureRepeat = TextureRepeatEnum.Enabled,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        stone.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(stone);
        MoveChild(stone, 0);

        TextureRect vignette = new()
        {
            Name = "Vignette",
            Texture = V6Ui.Vignette,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        vignette.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(vignette);
        MoveChild(vignette, 1);
    }

    /// <summary>Тёмная тень логотипа позади него.</summary>
    private void EnsureLogoShadow()
    {
        // The shadow is the logo texture tinted black at 55% alpha. As a child with
        // ShowBehindParent it draws under the logo and moves with it when the logo is reparented.
        _logoShadow = new TextureRect
        {
            Texture = LoginDesign.Logo,
            Modulate = new Color(0f, 0f, 0f, 0.55f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            ShowBehindParent = true,
        };
        _logo.AddChild(_logoShadow);
        // Re-laid out on every logo resize, so the shadow always matches the logo's size, shifted
        // 4 px down.
        _logo.Resized += LayoutLogoShadow;
        LayoutLogoShadow();
    }

    private void LayoutLogoShadow()
    {
        if (_logoShadow == null)
        {
            return;
        }

        _logoShadow.Position = new Vector2(0, 4);
        _logoShadow.Size = _logo.Size;
    }

    /// <summary>v6 золотой камень-маркер над карточкой.</summary>
    private void AddGem(Control host)
    {
        // ZIndex 4 lifts the gem above neighbouring controls, since it sits partly outside its
        // host.
        TextureRect gem = new()
        {
            Texture = V6Ui.GemGold,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 4,
        };
        host.AddChild(gem);
        // Re-placed on every host resize, so the gem stays centred on the host's top edge.
        host.Resized += () => PlaceGem(host, gem);
        PlaceGem(host, gem);
    }

    private static void PlaceGem(Control host, TextureRect gem)
    {
        gem.Size = new Vector2(24, 24);
        // Example: a 563 px wide host gives x = (563 − 24) × 0.5 = 269.5. With y = −11, 11 px of
        // the gem sit above the host and 13 px inside it.
        gem.Position = new Vector2((host.Size.X - 24) * 0.5f, -11);
    }

    private void StyleFieldLabels(bool disabled)
    {
        LoginDesign.StyleFieldLabel(_langLabel, disabled);
        LoginDesign.StyleFieldLabel(_loginLabel, disabled);
        LoginDesign.StyleFieldLabel(_passwordLabel, disabled);
        if (_serverLabel != null)
        {
            LoginDesign.StyleFieldLabel(_serverLabel, disabled);
        }
    }

    private void RememberContentScale()
    {
        _savedContentScaleSize = GetTree().Root.ContentScaleSize;
        _contentScaleSaved = true;
    }

    private void RestoreContentScale()
    {
        // GetTree needs the node in the tree, and without a saved size there is nothing to
        // restore.
        if (!_contentScaleSaved || !IsInsideTree())
        {
            return;
        }

        GetTree().Root.ContentScaleSize = _savedContentScaleSize;
    }

    private bool ApplyContentScale(bool portrait)
    {
        Window window = GetTree().Root;
        // Fixed design resolutions: 720×1280 for portrait and 1281×722 for landscape, stretched as
        // canvas items and expanded to fill the window's aspect.
        Vector2I targetSize = portrait
            ? new Vector2I(720, 1280)
            : new Vector2I(1281, 722);
        // Returns false when the scale is already right, so the layout pass can go on; true means
        // the scale has just changed.
        if (window.ContentScaleSize == targetSize)
        {
            return false;
        }

        window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
        window.ContentScaleAspect = Window.ContentScaleAspectEnum.Expand;
        window.ContentScaleSize = targetSize;
        return true;
    }

    private void EnsurePortraitRoot()
    {
        MarginContainer margin = GetNode<MarginContainer>("Margin");
        // The header is a plain Control, not a container, so LayoutPortraitLogo positions the logo
        // inside it by hand.
        _logoHeader = new Control
        {
            Name = "LogoHeader",
            CustomMinimumSize = new Vector2(0, 144),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _logoHeader.Resized += LayoutPortraitLogo;

        // Hidden until the first portrait pass; it holds the logo header, the news host and the
        // login host, 8 px apart.
        _rootVBox = new VBoxContainer
        {
            Name = "RootVBox",
            Visible = false,
        };
        _rootVBox.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _rootVBox.AddThemeConstantOverride("separation", 8);
        _rootVBox.AddChild(_logoHeader);
        margin.AddChild(_rootVBox);
    }

    private void RefreshLoginOrientationLayout()
    {
        // The roots may be freed before a deferred call runs, so the pass checks them first.
        if (!GodotObject.IsInstanceValid(_rootHBox) || !GodotObject.IsInstanceValid(_rootVBox))
        {
            return;
        }

        Viewport? viewport = GetViewport();
        Vector2 viewportSize = viewport?.GetVisibleRect().Size ?? Size;
        if (viewportSize.X < 2f || viewportSize.Y < 2f)
        {
            return;
        }

        bool portrait = LoginScreenLayout.IsPortraitLayout(viewportSize);
        // After a scale change the pass stops; the viewport size change queues another pass
        // through OnViewportSizeChanged, which then runs with the new scale.
        if (ApplyContentScale(portrait))
        {
            return;
        }

        // Parses as (parent == _rootVBox) == portrait. It is true when the login host sits in the
        // vertical root in portrait, or outside it in landscape.
        bool treeShapeMatches = _loginHost.GetParent() == _rootVBox == portrait;
        // Any mismatch between the stored mode, the root visibility and the actual parent triggers
        // reparenting; size flags and metrics are applied on every pass regardless.
        bool modeChanged = portrait != _loginPortraitLayout
            || _rootVBox.Visible != portrait
            || !treeShapeMatches;

        _loginPortraitLayout = portrait;
        ApplyRootMargins(portrait);

        if (portrait)
        {
            ApplyPortraitTree(modeChanged);
        }
        else
        {
            ApplyLandscapeTree(modeChanged);
        }

        // The metrics come after the tree switch, and the column and logo layout come last, so
        // they see the final parents and label widths.
        ApplyFormMetrics(portrait);
        LayoutFormColumn();
        LayoutPortraitLogo();
    }

    private void ApplyPortraitTree(bool modeChanged)
    {
        // Nodes are reparented only when the mode changed; on later passes only the size flags
        // below are reapplied.
        if (modeChanged)
        {
            ReparentKeep(_newsHost, _rootVBox);
            ReparentKeep(_loginHost, _rootVBox);
            if (_logo.GetParent() != _logoHeader)
            {
                // In portrait the logo leaves the form column and moves into the header above the
                // news.
                _logo.Reparent(_logoHeader);
            }

            _rootVBox.MoveChild(_logoHeader, 0);
            _rootVBox.MoveChild(_newsHost, 1);
            _rootVBox.MoveChild(_loginHost, 2);
            _rootHBox.Visible = false;
            _rootVBox.Visible = true;
            // Clears any modulate or scale that the entrance animation left on the moved items.
            RestoreLoginFormItemVisuals();
        }

        _newsHost.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _newsHost.SizeFlagsVertical = SizeFlags.ExpandFill;
        _loginHost.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _loginHost.SizeFlagsVertical = SizeFlags.ShrinkEnd;
        // The login card keeps at least 568 px of height at the bottom; the news host fills the
        // space above it.
        _loginHost.CustomMinimumSize = new Vector2(0, 568);
    }

    private void ApplyLandscapeTree(bool modeChanged)
    {
        if (modeChanged)
        {
            ReparentKeep(_newsHost, _rootHBox);
            ReparentKeep(_loginHost, _rootHBox);
            if (_logo.GetParent() != _loginFormVBox)
            {
                _logo.Reparent(_loginFormVBox);
                // The logo goes back into the form right after TopSpacer, which is its place in
                // the landscape column.
                _loginFormVBox.MoveChild(_logo, _topSpacer.GetIndex() + 1);
            }

            _rootHBox.MoveChild(_newsHost, 0);
            _rootHBox.MoveChild(_loginHost, 1);
            _rootVBox.Visible = false;
            _rootHBox.Visible = true;
            RestoreLoginFormItemVisuals();
        }

        _newsHost.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _newsHost.SizeFlagsVertical = SizeFlags.ExpandFill;
        _loginHost.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _loginHost.SizeFlagsVertical = SizeFlags.ExpandFill;
        // In landscape the login card takes at least 563 px of width on the right, and the news
        // fills the rest.
        _loginHost.CustomMinimumSize = new Vector2(563, 0);
    }

    private static void ReparentKeep(Control node, Node parent)
    {
        // Skips Reparent when the node already has the target parent.
        if (node.GetParent() != parent)
        {
            node.Reparent(parent);
        }
    }

    private void RestoreLoginFormItemVisuals()
    {
        if (!GodotObject.IsInstanceValid(_loginFormVBox))
        {
            return;
        }

        foreach (Node child in _loginFormVBox.GetChildren())
        {
            if (child is Control control)
            {
                control.Modulate = Colors.White;
                control.Scale = Vector2.One;
            }
        }

        _logo.Modulate = Colors.White;
        _logo.Scale = Vector2.One;
    }

    private void ApplyRootMargins(bool portrait)
    {
        MarginContainer margin = GetNode<MarginContainer>("Margin");
        // Safe-area insets are added to every side; in portrait the top margin has no base padding
        // and is only the inset.
        SafeAreaHelper.Insets insets = SafeAreaHelper.GetInsets(this);
        if (portrait)
        {
            margin.AddThemeConstantOverride("margin_left", 8 + insets.Left);
            margin.AddThemeConstantOverride("margin_top", insets.Top);
            margin.AddThemeConstantOverride("margin_right", 8 + insets.Right);
            margin.AddThemeConstantOverride("margin_bottom", 10 + insets.Bottom);
            return;
        }

        margin.AddThemeConstantOverride("margin_left", 10 + insets.Left);
        margin.AddThemeConstantOverride("margin_top", 10 + insets.Top);
        margin.AddThemeConstantOverride("margin_right", 10 + insets.Right);
        margin.AddThemeConstantOverride("margin_bottom", 10 + insets.Bottom);
    }

    private void ApplyFormMetrics(bool portrait)
    {
        // The label column is 120 px in portrait and 116 px in landscape.
        int labelWidth = portrait
            ? 120
            : 116;
        SetFieldLabelWidth(_langLabel, labelWidth);
        SetFieldLabelWidth(_loginLabel, labelWidth);
        SetFieldLabelWidth(_passwordLabel, labelWidth);
        if (_serverLabel != null)
        {
            SetFieldLabelWidth(_serverLabel, labelWidth);
        }

        // Indents the save-password row by the label column plus 10 px.
        _savePasswordSpacer.CustomMinimumSize = new Vector2(labelWidth + 10, 48);
        _fields.AddThemeConstantOverride("separation", portrait ? 10 : 12);

        // The top spacer always expands. The bottom spacer expands only in landscape, where
        // together they centre the form vertically.
        SetGap(_topSpacer, portrait ? 22f : 12f, expand: true);
        SetGap(_fieldGap, 6f);
        SetGap(_checkGap, portrait ? 24f : 20f);
        LayoutStatusLabel(portrait);
        SetGap(_dividerGap, portrait ? 23f : 19f);
        SetGap(_versionGap, portrait ? 26f : 20f);
        SetGap(_bottomSpacer, portrait ? 14f : 22f, expand: !portrait);

        _logo.CustomMinimumSize = portrait
            ? new Vector2(227, 130)
            : new Vector2(240, 137);
        // In portrait the logo sits in the header, so the gap under its form slot is hidden.
        _logoGap.Visible = !portrait;
        if (!portrait)
        {
            _logoGap.CustomMinimumSize = new Vector2(0, 17);
        }

        _optionsButton.CustomMinimumSize = new Vector2(portrait ? 180 : 150, 48);
        // Restyles the labels for the current busy state, because this runs again whenever the
        // status message is hidden.
        StyleFieldLabels(disabled: _isBusy);
    }

    private static void SetFieldLabelWidth(Label label, int width)
    {
        label.CustomMinimumSize = new Vector2(width, 48);
    }

    private static void SetGap(Control gap, float height, bool expand = false)
    {
        gap.CustomMinimumSize = new Vector2(0, height);
        // Gaps that do not expand use ShrinkBegin and keep exactly their minimum height.
        gap.SizeFlagsVertical = expand ? SizeFlags.ExpandFill : SizeFlags.ShrinkBegin;
    }

    private void LayoutFormColumn()
    {
        // Also runs from the FormCenter Resized signal, before any layout pass, so it checks its
        // nodes and size first.
        if (!GodotObject.IsInstanceValid(_formCenter) || !GodotObject.IsInstanceValid(_loginFormVBox))
        {
            return;
        }

        Vector2 hostSize = _formCenter.Size;
        if (hostSize.X < 2f || hostSize.Y < 2f)
        {
            return;
        }

        float width = _loginPortraitLayout
            ? 600f
            : 464f;
        // Example: a landscape host 563 px wide gives width 464 and x = (563 − 464) × 0.5 = 49.5.
        // A host narrower than the cap gets the full width at x = 0.
        width = Mathf.Min(width, hostSize.X);
        _loginFormVBox.Position = new Vector2(Mathf.Max(0f, (hostSize.X - width) * 0.5f), 0f);
        _loginFormVBox.Size = new Vector2(width, hostSize.Y);

        if (_statusLabel.Visible)
        {
            // The column width may have changed, so the status label's wrapped height is measured
            // again.
            LayoutStatusLabel(_loginPortraitLayout);
        }
    }

    private void LayoutStatusLabel(bool portrait)
    {
        if (!_statusLabel.Visible)
        {
            // With no message, a fixed gap of 42 px in portrait or 32 px in landscape holds the
            // status area's place.
            SetGap(_statusGap, portrait ? 42f : 32f);
            return;
        }

        float layoutWidth = _loginFormVBox.Size.X;
        // Before the first column layout the form may have no width yet, so the column width is
        // assumed instead.
        if (layoutWidth < 2f)
        {
            layoutWidth = portrait
                ? 600f
                : 464f;
        }

        Font font = _statusLabel.GetThemeFont("font");
        int fontSize = _statusLabel.GetThemeFontSize("font_size");
        float textHeight = font.GetMultilineStringSize(
            _statusLabel.Text,
            HorizontalAlignment.Left,
            layoutWidth,
            fontSize,
            -1,
            TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound
        ).Y;
        // Even an empty or very short text reserves at least one font size of height.
        if (textHeight < fontSize)
        {
            textHeight = fontSize;
        }

        float statusTop = 22f;
        // Example: a 20 px font and a message that wraps to 56 px give a 22 + 56 + 4 = 82 px gap,
        // with the label spanning 22 to 78 px.
        SetGap(_statusGap, statusTop + textHeight + 4f);
        _statusGap.ZIndex = 2;
        _statusLabel.ClipText = false;
        _statusLabel.VerticalAlignment = VerticalAlignment.Top;
        // The label is placed by offsets from its parent's top-left corner, 22 px down and as wide
        // as the column.
        _statusLabel.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
        _statusLabel.OffsetLeft = 0f;
        _statusLabel.OffsetTop = statusTop;
        _statusLabel.OffsetRight = layoutWidth;
        _statusLabel.OffsetBottom = statusTop + textHeight;
    }

    private void LayoutPortraitLogo()
    {
        // Only places the logo while it sits in the portrait header; in landscape the form's
        // container places it.
        if (!_loginPortraitLayout || _logo.GetParent() != _logoHeader)
        {
            return;
        }

        // Example: a 720 px wide header gives x = (720 − 227) × 0.5 = 246.5, with the logo fixed
        // at 227×130 px and 10 px from the top.
        _logo.Position = new Vector2(Mathf.Max(0f, (_logoHeader.Size.X - 227f) * 0.5f), 10f);
        _logo.Size = new Vector2(227f, 130f);
    }

    private void OnViewportSizeChanged()
    {
        // Deferred so the layout pass runs after the resize has settled.
        CallDeferred(MethodName.RefreshLoginOrientationLayout);
    }

    /// <summary>Отложенно пересобрать адаптивную вёрстку.</summary>
    public void QueueRefreshOrientationLayout()
    {
        CallDeferred(MethodName.RefreshLoginOrientationLayout);
    }

    private void ClearStatusLabel()
    {
        SetStatusVisible(false);
        // While a login runs, the progress bar stays visible.
        if (!_isBusy)
        {
            SetProgressVisible(false);
        }
    }

    private void SetProgressVisible(bool visible)
    {
        _progressBar.Visible = visible;
        // The progress bar and the row of secondary buttons share one place; only one of them
        // shows at a time.
        _secondaryRow.Visible = !visible;
        _progressBar.Modulate = Colors.White;
        if (!visible)
        {
            _progressBar.Value = 0;
        }
    }

    private void SetStatusVisible(bool visible)
    {
        _statusLabel.Visible = visible;
        _statusLabel.Modulate = Colors.White;
        if (!visible)
        {
            _statusLabel.Text = "";
            _statusLabel.RemoveThemeColorOverride("font_color");
            // Re-applying the metrics sets the status gap back to its fixed height now that the
            // label is hidden.
            ApplyFormMetrics(_loginPortraitLayout);
        }
    }

    private void OnRegisterPressed()
    {
    }

    private void OnOptionsPressed()
    {
        if (_isBusy)
        {
            return;
        }

        CloseKeyboardOverlay();
        LoginOptionsDialog.Open(this);
    }

    private void OnSavePasswordUserToggled(bool pressed)
    {
        // Programmatic updates of the check are ignored; only a user toggle changes the stored
        // choice.
        if (_suppressSavePasswordToggle)
        {
            return;
        }

        _savePasswordUserWantsSave = pressed;
        LoginCredentialsStore.SetSavePasswordEnabled(pressed);
    }

    private void ApplySavePasswordCheckVisual()
    {
        _suppressSavePasswordToggle = true;
        // Forces the check back to the user's stored choice without raising UserToggled.
        _savePasswordCheck.SetPressedNoNotify(_savePasswordUserWantsSave);
        _suppressSavePasswordToggle = false;
    }

    private void OnLoginOrPasswordFieldTextChanged(string _)
    {
        // Every edit of the login or password re-syncs the check with the user's choice.
        ApplySavePasswordCheckVisual();
    }

    private void ApplySavedLoginField()
    {
        IReadOnlyList<string> history = LoginHistoryStore.Load();
        // The first history entry becomes the login; an empty history leaves the field blank.
        _loginField.Text = history.Count > 0 ? history[0] : "";
    }

    private void TryApplySavedPassword()
    {
        string login = _loginField.Text.Trim();
        // Without a login, or without a stored password for it, the password field is left as it
        // is, so a typed password is not wiped.
        if (string.IsNullOrEmpty(login))
        {
            return;
        }

        string? saved = LoginCredentialsStore.TryGetPassword(login);
        if (saved == null)
        {
            return;
        }

        _passwordField.Text = saved;
    }

    private void RefreshLoginHistoryMenu()
    {
        PopupMenu popup = _loginField.Popup;
        popup.Clear();
        IReadOnlyList<string> history = LoginHistoryStore.Load();
        // The dropdown is disabled when the history is empty; this also re-enables it after a
        // login, since HandleLoginCompleted does not.
        _loginField.DropdownDisabled = history.Count == 0;
        for (int i = 0; i < history.Count; i++)
        {
            // Item ids equal the history indices, which OnLoginHistorySelected uses as item
            // indices.
            popup.AddItem(history[i], i);
        }
    }

    private void OnLoginHistorySelected(long id)
    {
        PopupMenu popup = _loginField.Popup;
        // Ids outside the popup's items are ignored.
        if (id < 0 || id >= popup.ItemCount)
        {
            return;
        }

        _loginField.Text = popup.GetItemText((int)id);
        TryApplySavedPassword();
        if (UiMetrics.IsMobilePlatform())
        {
            // Deferred on mobile so the password overlay opens after the dropdown selection has
            // been handled.
            CallDeferred(MethodName.OpenPasswordKeyboardOverlay);
            return;
        }

        _passwordField.GrabFocus();
    }

    private void OnLoginFieldFocusEntered()
    {
    }

    private void OnLoginFieldFocusExited()
    {
        _passwordField.HasInputFocus();
    }

    private void OnPasswordFieldFocusEntered()
    {
        if (_isBusy)
        {
            return;
        }

        // Fills in the stored password whenever the password field gains focus while idle.
        TryApplySavedPassword();
    }

    private void OnPasswordFieldFocusExited()
    {
        _loginField.HasInputFocus();
    }

    private void OpenLoginKeyboardOverlay()
    {
        OpenKeyboardOverlay(MobileInputTarget.Login);
    }

    private void OpenPasswordKeyboardOverlay()
    {
        OpenKeyboardOverlay(MobileInputTarget.Password);
    }

    private void OpenKeyboardOverlay(MobileInputTarget target)
    {
        if (_isBusy)
        {
            return;
        }

        // Reopening the same target is a no-op; switching targets reopens the overlay with the
        // other field's text.
        if (_keyboardOverlay.IsOpen && _mobileInputTarget == target)
        {
            return;
        }

        _mobileInputTarget = target;
        // The overlay's title is the field's label, and its initial text is the field's current
        // text; secure masks the input for the password.
        string title = target == MobileInputTarget.Login ? _loginLabel.Text : _passwordLabel.Text;
        string value = target == MobileInputTarget.Login ? _loginField.Text : _passwordField.Text;
        bool secure = target == MobileInputTarget.Password;
        _keyboardOverlay.Open(title, value, secure);
    }

    private void CloseKeyboardOverlay()
    {
        if (_keyboardOverlay.IsOpen)
        {
            _keyboardOverlay.Close();
        }
    }

    private void OnKeyboardOverlayTextChanged(string text)
    {
        // Live edits in the overlay are copied into the field it targets; with no target they are
        // dropped.
        switch (_mobileInputTarget)
        {
            case MobileInputTarget.Login:
                _loginField.Text = text;
                break;
            case MobileInputTarget.Password:
                _passwordField.Text = text;
                break;
        }
    }

    private void OnKeyboardOverlayClosed()
    {
        _mobileInputTarget = MobileInputTarget.None;
        // Both inputs release focus, since either may hold it once the overlay is gone.
        _loginField.Input.ReleaseFocus();
        _passwordField.Input.ReleaseFocus();
    }

    private void OnLoginFieldTextSubmitted(string _)
    {
        // Enter in the login field moves to the password only when the login is not blank;
        // otherwise an error is shown.
        if (_isBusy || !CanAdvanceFromLoginToPassword())
        {
            return;
        }

        TryApplySavedPassword();
        _passwordField.GrabFocus();
    }

    private void OnKeyboardOverlayTextSubmitted(string text)
    {
        // Submitting from the password target, or from no target, submits the whole form.
        if (_mobileInputTarget != MobileInputTarget.Login)
        {
            HandleSubmitPressed();
            return;
        }

        // Example: typing "name" and submitting sets the login, fills any stored password for it,
        // and reopens the overlay as a masked password entry.
        _loginField.Text = text;
        if (_isBusy || !CanAdvanceFromLoginToPassword())
        {
            return;
        }

        TryApplySavedPassword();
        OpenKeyboardOverlay(MobileInputTarget.Password);
    }

    private bool CanAdvanceFromLoginToPassword()
    {
        if (!string.IsNullOrEmpty(_loginField.Text.Trim()))
        {
            return true;
        }

        // Shown through the red status label, the same as a submit with an empty login.
        ShowStatus(false, GameLocale.Tr("VALIDATION_LOGIN_EMPTY"));
        return false;
    }

    private void HandleSubmitPressed()
    {
        if (_isBusy)
        {
            return;
        }

        CloseKeyboardOverlay();

        // The login is trimmed, but the password is used exactly as typed.
        string login = _loginField.Text.Trim();
        string password = _passwordField.Text;

        if (string.IsNullOrEmpty(login))
        {
            ShowStatus(false, GameLocale.Tr("VALIDATION_LOGIN_EMPTY"));
            return;
        }

        if (string.IsNullOrEmpty(password))
        {
            ShowStatus(false, GameLocale.Tr("VALIDATION_PASSWORD_EMPTY"));
            return;
        }

        // Only the hash is passed on to the login request; the plain password stays in the field
        // until a successful login may store it.
        string passwordHash = WireProtocol.HashPassword(password);
        if (ClientUpdateInstaller.ShouldCheck())
        {
            // The form is locked during the update check, so a second submit is ignored while it
            // runs.
            LockLoginForm(GameLocale.Tr("UPDATE_CHECKING"));
            string locale = GameLocale.Instance.CurrentLocale;
            CheckForUpdateThenLogin(login, passwordHash, locale);
            return;
        }

        LockLoginForm(GameLocale.Tr("STATUS_CONNECTING"));
        BeginLoginRequest(login, passwordHash);
    }

    /// <summary>
    /// An async void method: a failed update check is printed and treated as no update. After each
    /// await it stops if the screen has been freed or is no longer busy.
    /// </summary>
    private async void CheckForUpdateThenLogin(string login, string passwordHash, string locale)
    {
        ClientUpdatePackage? package = null;
        try
        {
            package = await ClientUpdateChecker.TryFindNewerAsync(
                ClientUpdateUrls.Manifest(locale),
                ClientUpdateInstaller.PlatformKey(),
                83886086);
        }
        catch (Exception ex)
        {
            GD.Print($"Проверка обновления пропущена: {ex.Message}");
        }

        if (!GodotObject.IsInstanceValid(this) || !_isBusy)
        {
            return;
        }

        // Without a newer package, or without write access to the install folder, the login starts
        // at once.
        if (package == null || !ClientUpdateInstaller.CanWriteInstallDirectory())
        {
            BeginLoginRequest(login, passwordHash);
            return;
        }

        string changeListBody = await ClientUpdateChecker.TryDownloadChangeListAsync(
            ClientUpdateUrls.ChangeList(locale));
        if (!GodotObject.IsInstanceValid(this) || !_isBusy)
        {
            return;
        }

        // The form stays locked while the update dialog shows; the login starts only when the
        // dialog calls this callback and the screen still exists.
        ClientUpdateDialog.Show(this, package, locale, changeListBody, () =>
        {
            if (GodotObject.IsInstanceValid(this))
            {
                BeginLoginRequest(login, passwordHash);
            }
        });
    }

    private void LockLoginForm(string progressText)
    {
        _isBusy = true;
        _optionsButton.Disabled = true;
        _submitButton.Disabled = true;
        _loginField.Editable = false;
        _passwordField.Editable = false;
        _loginField.SetDisabled(true);
        _passwordField.SetDisabled(true);
        // Every input is disabled; HandleLoginCompleted re-enables all of them except the
        // dropdown, which RefreshLoginHistoryMenu restores.
        _loginField.DropdownDisabled = true;
        _savePasswordCheck.Disabled = true;
        _languageOption.Disabled = true;
        SetServerSelectorDisabled(true);
        StyleFieldLabels(disabled: true);
        SetProgressVisible(true);
        _progressBar.Value = 0;
        _progressBar.ClearStatusColor();
        _progressBar.StatusText = progressText;
        // Hiding the status also re-applies the metrics with the field labels in their disabled
        // style.
        SetStatusVisible(false);
    }

    private void BeginLoginRequest(string login, string passwordHash)
    {
        // Reset here as well, because after the update path the bar still shows the update-check
        // text.
        _progressBar.Value = 0;
        _progressBar.ClearStatusColor();
        _progressBar.StatusText = GameLocale.Tr("STATUS_CONNECTING");
        SetStatusVisible(false);
        // Connects to a fixed host on the selected port; progress and the result come back through
        // the GameSession events.
        GameSession.Instance.BeginLogin("203.0.113.10", _serverPort, login, passwordHash);
    }

    private void HandleLoginProgress(int step, int total, string message)
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        // Progress that arrives while the form is not locked is ignored.
        if (!_isBusy)
        {
            return;
        }

        // The session supplies both the step and the total, so the bar's range follows each
        // report.
        _progressBar.MaxValue = total;
        _progressBar.Value = step;
        _progressBar.ClearStatusColor();
        _progressBar.StatusText = message;
        SetStatusVisible(false);
    }

    private void HandleLoginCompleted(bool success, string message)
    {
        if (!GodotObject.IsInstanceValid(this))
        {
            return;
        }

        _isBusy = false;
        _optionsButton.Disabled = false;
        _submitButton.Disabled = false;
        _loginField.Editable = true;
        _passwordField.Editable = true;
        _loginField.SetDisabled(false);
        _passwordField.SetDisabled(false);
        _savePasswordCheck.Disabled = false;
        _languageOption.Disabled = false;
        SetServerSelectorDisabled(false);
        StyleFieldLabels(disabled: false);

        // On success the login goes into the history, and the password is stored only if the user
        // chose to save it; the bar fills and turns green.
        if (success)
        {
            string login = _loginField.Text.Trim();
            LoginHistoryStore.RecordSuccessfulLogin(login);
            if (_savePasswordUserWantsSave)
            {
                LoginCredentialsStore.SaveCredential(login, _passwordField.Text);
            }

            RefreshLoginHistoryMenu();
            _progressBar.Value = _progressBar.MaxValue;
            _progressBar.StatusText = message;
            _progressBar.SetStatusColor(new Color(0.45f, 0.95f, 0.55f));
            SetStatusVisible(false);
        }
        else
        {
            // On failure the bar is hidden and the message shows in red in the status label.
            ResetProgressUi();
            ShowStatus(false, message);
            RefreshLoginHistoryMenu();
        }
    }

    private void ShowStatus(bool success, string message)
    {
        SetStatusVisible(true);
        _statusLabel.Text = message;
        _statusLabel.AddThemeColorOverride(
            "font_color",
            success ? new Color(0.45f, 0.95f, 0.55f) : new Color(1f, 0.45f, 0.45f));
        // Lays the label out again at once, because its height depends on the new text.
        LayoutStatusLabel(_loginPortraitLayout);
    }

    private void ResetProgressUi()
    {
        SetProgressVisible(false);
        // Restores the maximum of 5 that the bar uses until a login reports its own total.
        _progressBar.MaxValue = 5;
        _progressBar.StatusText = "";
        _progressBar.ClearStatusColor();
        // A status message is cleared only when idle, so an error shown after a failed login
        // stays.
        if (!_isBusy)
        {
            ClearStatusLabel();
        }
    }
}
