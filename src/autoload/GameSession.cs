/*
 * Keeps one long-lived node that owns the network client, the world state and the command router,
 * and wires them together in _Ready. Incoming packets pass through RunCommandEx into the router,
 * whose handlers update World and ask for UI refreshes that are batched either by a short one-shot
 * timer or once per frame in _Process. Login and reconnect share one one-shot timer: BeginLogin
 * stores the credentials and starts it, and on timeout the client connects. After an unexpected
 * drop, the same timer drives retries with a doubling delay until HandleLoginCompleted reports
 * success. The node also tracks outstanding map info requests and walks planned routes one move at
 * a time, waiting for a location change before sending the next move.
 */
using Godot;
using System;
using System.Collections.Generic;
using BeldeVex.Domain;
using BeldeVex.Map;
using BeldeVex.Images;
using BeldeVex.Mobile;
using BeldeVex.Network;
using BeldeVex.Protocol;
using BeldeVex.UI;

namespace BeldeVex.Autoload;

/// <summary>Globální singleton herní relace.</summary>
public partial class GameSession : Node
{
	/// <summary>
	/// The base delay is used for the first retry and as the fixed wait before the initial connect
	/// in BeginLogin. The maximum caps the doubled retry delay.
	/// </summary>
	public const float ReconnectDelaySeconds = 2f;
	public const float MaxReconnectDelaySeconds = 30f;
	/// <summary>
	/// Each refresh request restarts this window, so a burst of requests spaced less than 0.05 s
	/// apart produces a single raise about 0.05 s after the last request.
	/// </summary>
	private const float UiCoalesceDelaySec = 0.05f;

	/// <summary>
	/// This is assigned in _Ready and stays null until this node is ready.
	/// </summary>
	public static GameSession Instance { get; private set; }

	/// <summary>
	/// The client is created in _Ready, so every member that dereferences it without a null check
	/// assumes _Ready has already run.
	/// </summary>
	public GameClient ConnectDialog { get; private set; }
	public WorldState World { get; } = new();
	public CommandRouter CommandRouter { get; } = new();

	/// <summary>
	/// BeginLogin stores these credentials and every reconnect attempt reuses them.
	/// StopReconnectFlow(true) wipes them, and it runs on every Disconnect.
	/// </summary>
	private string _pendingHost = "";
	private int _pendingPort;
	private string _pendingLogin = "";
	private string _pendingPasswordHash = "";
	/// <summary>
	/// This is true from BeginLogin until the first login result outside the reconnect flow. It
	/// makes the timer callback do the initial connect instead of a retry, and it lets auth
	/// progress through to the UI.
	/// </summary>
	private bool _isLoginPending;
	/// <summary>
	/// This is set only after a successful login or reconnect. While it is false,
	/// HandleUnexpectedDisconnect only logs the drop.
	/// </summary>
	private bool _autoReconnectEnabled;
	private bool _isReconnecting;
	private int _reconnectAttempt;
	private float _reconnectDelaySeconds = ReconnectDelaySeconds;
	private Timer _reconnectTimer;
	private Timer _uiCoalesceTimer;
	private GameCommandHandlers _commandHandlers;
	/// <summary>
	/// Inventory, ground, shop, inn and guild tree are flushed by the coalesce timer. Chat, player
	/// and entities are flushed on the next frame by _Process.
	/// </summary>
	private bool _coalesceInventoryUi;
	private bool _coalesceGroundUi;
	private bool _coalesceChatUi;
	private bool _coalescePlayerUi;
	private bool _coalesceEntitiesUi;
	private bool _coalesceShopUi;
	private bool _coalesceInnUi;
	private bool _coalesceGuildTreeUi;
	private bool _pendingBuildingEnter;
	private PrivateShopChoice[] _pendingPrivateShopChoices;
	/// <summary>
	/// A value of -1 means no single choice index is pending.
	/// </summary>
	private int _pendingPrivateShopSingleIndex = -1;

	public event Action<bool, string> LoginCompleted;
	public event Action<int, int, string> LoginProgressChanged;
	public event Action<bool, int, float, string> ReconnectingChanged;
	public event Action<string> DebugLogged;
	/// <summary>
	/// This holds location ids whose info has been requested but not yet answered. It keeps GetInfo
	/// from sending duplicate requests.
	/// </summary>
	private readonly HashSet<int> _pendingMapInfoRequests = new();
	private readonly SkillMacroRunner _skillMacroRunner = new();

	public SkillMacroRunner SkillMacroRunner => _skillMacroRunner;

	public bool IsReconnecting => _isReconnecting;
	public int ReconnectAttempt => _reconnectAttempt;
	/// <summary>
	/// This reports zero when the timer does not exist yet or is not counting down.
	/// </summary>
	public float ReconnectSecondsRemaining =>
		(_reconnectTimer == null || _reconnectTimer.IsStopped()) ? 0f : (float)_reconnectTimer.TimeLeft;

	public override void _EnterTree()
	{
		WindowsAppInstanceGuard.EnsureSingleInstance();
		DesktopNativeWindows.Enable();
	}

	public override void _ExitTree()
	{
		// Pending item persistence is written out synchronously before the node leaves the tree.
		World.Items.FlushPersistBlocking();
		WindowsAppInstanceGuard.Release();
	}

	public override void _Ready()
	{
		Instance = this;
		// With Always, the node keeps polling the connection and flushing UI even while the scene
		// tree is paused.
		ProcessMode = ProcessModeEnum.Always;

		ConnectDialog = new GameClient();
		ConnectDialog.StatusChanged += msg => WriteDebugLog(msg);
		ConnectDialog.AuthProgressChanged += OnAuthProgress;
		// Every packet the client receives passes through RunCommandEx before the router sees it.
		ConnectDialog.PacketReceived += RunCommandEx;
		ConnectDialog.LoginCompleted += HandleLoginCompleted;
		ConnectDialog.Disconnected += HandleUnexpectedDisconnect;

		_commandHandlers = new GameCommandHandlers();
		// The handlers get callbacks instead of a reference to this node, so each refresh they
		// request passes through the coalescing methods below.
		_commandHandlers.Configure(World, CommandRouter,
			() => SendEnterWorldIfReady(),
			() => CoalesceInventoryUiRefresh(),
			() => CoalesceChatUiRefresh(),
			() => CoalescePlayerUiRefresh(),
			() => CoalesceEntitiesUiRefresh(),
			() => CoalesceShopUiRefresh(),
			() => CoalesceInnUiRefresh(),
			() => CoalesceGuildTreeUiRefresh());
		World.BindItemCatalogEvents();
		World.LocationGround.BindChangedHandler(() => CoalesceGroundUiRefresh());

		World.TickReceived += OnServerTickForSkillMacros;

		World.SlideCaptchaReceived += OnSlideCaptchaReceived;
		World.FishCaptchaReceived += OnFishCaptchaReceived;

		// Both binders run later in the frame instead of now. Each one returns without binding if
		// its singleton instance is still null at that point.
		CallDeferred(MethodName.BindImageServiceEvents);
		CallDeferred(MethodName.BindLocaleEvents);
		BindMapRouteHandlers();

		CommandRouter.DebugLine += line => WriteDebugLog(GameLocale.TrFormat("DEBUG_CMD_PREFIX", line));

		// This single one-shot timer serves both the initial login delay and each reconnect retry.
		// Its WaitTime is rewritten before every start.
		_reconnectTimer = new Timer { OneShot = true, WaitTime = ReconnectDelaySeconds };
		_reconnectTimer.Timeout += OnReconnectTimerElapsed;
		AddChild(_reconnectTimer);

		_uiCoalesceTimer = new Timer { OneShot = true, WaitTime = UiCoalesceDelaySec };
		_uiCoalesceTimer.Timeout += FlushCoalescedUiNotifications;
		AddChild(_uiCoalesceTimer);
	}

	private void OnSlideCaptchaReceived(int targetX)
	{
		SlideCaptchaWindow.OpenFromServer(targetX);
	}

	private void OnFishCaptchaReceived(int[] fishIds)
	{
		FishCaptchaWindow.OpenFromServer(fishIds);
	}

	private void InitializeWorldCaches()
	{
		// This runs after each successful login or reconnect, so the item, map and guild caches
		// are loaded for the locale that is current at that moment.
		string localeTag = GameLocale.Instance.CurrentLocale;
		World.Items.Initialize(localeTag);
		World.Map.LoadFromCache(localeTag);
		World.GuildTree.Initialize(localeTag);
	}

	private void OnLocaleChanged()
	{
		string localeTag = GameLocale.Instance.CurrentLocale;
		World.Map.OnLocaleChanged(localeTag);
		World.GuildTree.OnLocaleChanged(localeTag);
	}

	private void CoalesceInventoryUiRefresh()
	{
		_coalesceInventoryUi = true;
		QueueCoalescedUiFlush();
	}

	private void CoalesceGroundUiRefresh()
	{
		_coalesceGroundUi = true;
		QueueCoalescedUiFlush();
	}

	/// <summary>
	/// Chat, player and entity requests only set a flag. There is no timer restart, because
	/// _Process flushes these flags on every frame.
	/// </summary>
	private void CoalesceChatUiRefresh()
	{
		_coalesceChatUi = true;
	}

	private void CoalescePlayerUiRefresh()
	{
		_coalescePlayerUi = true;
	}

	private void CoalesceEntitiesUiRefresh()
	{
		_coalesceEntitiesUi = true;
	}

	private void CoalesceShopUiRefresh()
	{
		_coalesceShopUi = true;
		QueueCoalescedUiFlush();
	}

	private void CoalesceInnUiRefresh()
	{
		_coalesceInnUi = true;
		QueueCoalescedUiFlush();
	}

	private void CoalesceGuildTreeUiRefresh()
	{
		_coalesceGuildTreeUi = true;
		QueueCoalescedUiFlush();
	}

	/// <summary>Označí, že server poslal vstup do budovy.</summary>
	public void SetPendingBuildingEnter()
	{
		_pendingBuildingEnter = true;
	}

	/// <summary>GameHud čte příznak — true když server poslal entered_building.</summary>
	public bool ConsumePendingBuildingEnter()
	{
		// The flag is read and cleared in one step, so a building entry is handled by only one
		// caller.
		bool enter = _pendingBuildingEnter;
		_pendingBuildingEnter = false;
		return enter;
	}

	public void SetPendingPrivateShopChoices(PrivateShopChoice[] choices, int singleIndex)
	{
		_pendingPrivateShopChoices = choices;
		_pendingPrivateShopSingleIndex = singleIndex;
		// The shop refresh tells the UI, which then takes the stored choices through
		// TryConsumePendingPrivateShopChoices.
		CoalesceShopUiRefresh();
	}

	public bool TryConsumePendingPrivateShopChoices(out PrivateShopChoice[] choices, out int singleIndex)
	{
		// A null field becomes an empty array. The method returns false both when nothing is
		// pending and when an empty array was stored, and it clears the stored state in every
		// case.
		choices = _pendingPrivateShopChoices ?? Array.Empty<PrivateShopChoice>();
		singleIndex = _pendingPrivateShopSingleIndex;
		_pendingPrivateShopChoices = null;
		_pendingPrivateShopSingleIndex = -1;
		return choices.Length > 0;
	}

	public void ClearPendingPrivateShopChoices()
	{
		_pendingPrivateShopChoices = null;
		_pendingPrivateShopSingleIndex = -1;
	}

	private void QueueCoalescedUiFlush()
	{
		if (_uiCoalesceTimer == null)
			return;
		// Stopping and starting again restarts the countdown. For example, requests at 0, 0.03 and
		// 0.06 s lead to a single flush at about 0.11 s.
		_uiCoalesceTimer.Stop();
		_uiCoalesceTimer.Start();
	}

	private void BindLocaleEvents()
	{
		if (GameLocale.Instance == null)
			return;
		// The handler is removed before it is added, so repeated calls leave exactly one
		// subscription.
		GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
		GameLocale.Instance.LocaleChanged += OnLocaleChanged;
		World.GuildTree.Initialize(GameLocale.Instance.CurrentLocale);
	}

	private void BindImageServiceEvents()
	{
		if (ImageService.Instance == null)
			return;
		ImageService.Instance.TextureAvailable -= OnImageServiceTextureAvailable;
		ImageService.Instance.TextureAvailable += OnImageServiceTextureAvailable;
	}

	private void OnImageServiceTextureAvailable(ImageCategory category, uint imageId)
	{
		// An image id of zero is ignored for both categories.
		if (category == ImageCategory.Items && imageId > 0)
			World.RaiseItemTextureAvailable(imageId);
		if (category == ImageCategory.Affects && imageId > 0)
			World.RaiseAffectTextureAvailable(imageId);
	}

	/// <summary>
	/// Each flag is cleared before its event is raised, so a handler that asks for another refresh
	/// sets the flag again for a later flush instead of losing the request.
	/// </summary>
	private void FlushCoalescedUiNotifications()
	{
		if (_coalesceInventoryUi)
		{
			_coalesceInventoryUi = false;
			World.RaiseInventoryChanged();
		}

		if (_coalesceGroundUi)
		{
			_coalesceGroundUi = false;
			World.RaiseGroundChanged();
		}

		if (_coalesceShopUi)
		{
			_coalesceShopUi = false;
			World.RaiseShopChanged();
		}

		if (_coalesceInnUi)
		{
			_coalesceInnUi = false;
			World.RaiseInnChanged();
		}

		if (_coalesceGuildTreeUi)
		{
			_coalesceGuildTreeUi = false;
			World.RaiseGuildTreeChanged();
		}
	}

	private void FlushFrameCoalescedUi()
	{
		if (_coalescePlayerUi)
		{
			_coalescePlayerUi = false;
			World.RaisePlayerChanged();
		}

		if (_coalesceEntitiesUi)
		{
			_coalesceEntitiesUi = false;
			World.RaiseEntitiesChanged();
		}

		if (_coalesceChatUi)
		{
			_coalesceChatUi = false;
			World.RaiseChatChanged();
		}
	}

	public override void _Process(double delta)
	{
		// The client is polled only while it is active, and before the per-frame UI flush, so that
		// data received this frame reaches the UI in the same frame.
		if (ConnectDialog.IsActive)
			ConnectDialog.Poll();

		FlushFrameCoalescedUi();

		// The engine's millisecond tick is narrowed to uint and passed as the time base for item
		// info batching.
		if (ConnectDialog.IsLoggedIn)
			FlushItemInfoRequests((uint)Time.GetTicksMsec());
		World.Items.PumpPersist();
		WindowsClickerWindowGuard.Tick(delta, this);
		WindowsTaskbarGroup.Tick();
	}

	public override void _Notification(int what)
	{
		// A window close request tears down the session before the app quits.
		if (what == NotificationWMCloseRequest)
			Disconnect();
	}

	public void Disconnect()
	{
		// The reconnect flow is stopped and the credentials are wiped first. If the client's
		// disconnect then raises Disconnected, HandleUnexpectedDisconnect returns early because
		// auto reconnect is off and the login is empty.
		StopReconnectFlow(true);
		ConnectionKeepAliveDaemon.Instance?.SetSessionActive(false);
		_uiCoalesceTimer?.Stop();
		_coalesceInventoryUi = false;
		_coalesceGroundUi = false;
		_coalesceChatUi = false;
		_coalescePlayerUi = false;
		_coalesceEntitiesUi = false;
		_isLoginPending = false;
		_pendingMapInfoRequests.Clear();
		_travelTargetLocationId = 0;
		MapRouteWalker.StopWalking();
		MapRoute.Clear();
		ConnectDialog?.Disconnect();
		_skillMacroRunner.Reset();
		World.Reset();
	}

	public void CancelAutoReconnect()
	{
		// This does nothing when there is neither an active retry nor an enabled auto reconnect.
		if (!_isReconnecting && !_autoReconnectEnabled)
			return;
		ReturnToLogin();
	}

	public void ReturnToLogin()
	{
		Disconnect();
		// The scene change is deferred, so it runs after the current call stack unwinds.
		GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/login_screen.tscn");
	}

	public void BeginLogin(string host, int port, string login, string passwordHash)
	{
		// Disconnect wipes the stored credentials, so the new ones must be saved after it and not
		// before.
		Disconnect();
		GameLocale.Instance.Messages.PrepareForNewSession(GameLocale.Instance.CurrentLocale);
		_pendingHost = host;
		_pendingPort = port;
		_pendingLogin = login;
		_pendingPasswordHash = passwordHash;
		_isLoginPending = true;
		ReportLoginProgress(1, GameLocale.Tr("LOGIN_PROGRESS_PREPARE"));
		WriteDebugLog(GameLocale.TrFormat("LOG_RECONNECT_WAIT", (int)ReconnectDelaySeconds));
		// The wait time is reset because ScheduleReconnect may have left a longer one, for example
		// 16 s. Without the reset, the initial login would wait that long.
		if (_reconnectTimer != null)
			_reconnectTimer.WaitTime = ReconnectDelaySeconds;
		_reconnectTimer?.Start();
	}

	/// <summary>Ruční pohyb (šipky) — zastaví aktivní chůzi po mapě.</summary>
	public void MoveTo(MoveDirection direct)
	{
		if (!ConnectDialog.IsLoggedIn)
			return;
		// A manual move cancels any route walk. SendMove, which the walker uses, does not cancel
		// it.
		MapRouteWalker.StopWalking();
		SendMove(direct);
	}

	/// <summary>
	/// Interní pohyb krokem naplánované chůze — nezastavuje <see cref="MapRouteWalker"/>.
	/// </summary>
	internal void SendMove(MoveDirection direct)
	{
		if (!ConnectDialog.IsLoggedIn)
			return;
		// When the direction has a known exit, that id becomes the travel target and is dropped
		// from the pending set. An info reply for it is then ignored once by
		// ConsumePendingMapInfoRequest.
		int exitId = World.Loc.GetExitId(direct);
		if (exitId > 0)
		{
			_travelTargetLocationId = exitId;
			_pendingMapInfoRequests.Remove(exitId);
		}

		// The client's context is synced with the current player and location ids before every
		// outgoing action in this class.
		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		ConnectDialog.MoveTo(direct);
		World.SetGroupTargetId(0);
		// The group target is cleared and further movement is marked as blocked once the move has
		// been sent.
		World.SetMoveBlocked(true);
	}

	public void Say(string text) => SendChat(ChatChannel.General, text);

	public bool SendChat(ChatChannel channel, string text, out string errorMessage)
	{
		errorMessage = null;
		if (!ConnectDialog.IsLoggedIn)
			return false;

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		return ChatOutgoing.TrySend(ConnectDialog, World.Player, channel, text, out errorMessage);
	}

	public bool SendChat(ChatChannel channel, string text) => SendChat(channel, text, out _);

	public bool SendCompose(string text, out string errorMessage)
	{
		errorMessage = null;
		if (!ConnectDialog.IsLoggedIn)
			return false;

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		return ChatOutgoing.TrySendCompose(ConnectDialog, World.Player, World.Clans, World.Compose, text, out errorMessage);
	}

	/// <summary>Odeslání zprávy zvolenou cestou.</summary>
	public bool SendChat(ChatSendRoute route, string text, out string errorMessage)
	{
		errorMessage = null;
		if (!ConnectDialog.IsLoggedIn)
			return false;

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		return ChatOutgoing.TrySendRoute(ConnectDialog, World.Player, route, text, out errorMessage);
	}

	public void AttackEntity(EntityBrief entity)
	{
		// The attack target is recorded locally even when not logged in or when the entity has no
		// PersId.
		World.SetAttackTarget(entity);
		if (!ConnectDialog.IsLoggedIn)
			return;
		if (entity.PersId == 0)
		{
			WriteDebugLog(GameLocale.Tr("DEBUG_ATTACK_NO_TARGET"));
			return;
		}

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		if (!ConnectDialog.AttackTarget(entity.PersId))
			WriteDebugLog(GameLocale.Tr("DEBUG_ATTACK_SEND_FAIL"));
	}

	public void ExamineEntity(EntityBrief entity)
	{
		// Only a missing PersId is logged. Being logged out makes the call return silently.
		if (!ConnectDialog.IsLoggedIn || entity.PersId == 0)
		{
			if (entity.PersId == 0)
				WriteDebugLog(GameLocale.Tr("DEBUG_EXAMINE_NO_TARGET"));
			return;
		}

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		if (!ConnectDialog.ExamineTarget(entity.PersId))
			WriteDebugLog(GameLocale.Tr("DEBUG_EXAMINE_SEND_FAIL"));
	}

	/// <summary>
	/// Seslání kouzla: bez zadaného cíle se cíl určí z aktuálního výběru. <paramref name="fromMacroRunner"/> obchází
	/// cooldown-guard.
	/// </summary>
	public bool UseMagic(int magicId, int? targetPersId = null, bool fromMacroRunner = false)
	{
		if (!ConnectDialog.IsLoggedIn || magicId <= 0 || World.Player.ID <= 0)
			return false;
		// The cooldown check is skipped only for macro calls. A successful send still calls
		// MarkUsed in both cases.
		if (!fromMacroRunner && !MagicUse.CanUseNow())
			return false;

		// An explicit target, including zero, is used as given. A null target is resolved from the
		// current selection.
		int targetId = targetPersId ?? MagicUse.ResolveTargetPersId(World);
		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		if (!ConnectDialog.UseMagic(magicId, targetId))
			return false;

		MagicUse.MarkUsed();
		return true;
	}

	/// <summary>Zapne/vypne helpovací makro dané pozice; true = makro po kliknutí běží (drát při dalším serverovém tiku).</summary>
	public bool ToggleSkillMacro(int macroIndex)
	{
		if (macroIndex < 0)
			return false;
		IReadOnlyList<uint> spellIds = World.Magics.GetMacroSpellIds(macroIndex);
		// A macro slot with no spells stops whichever macro is running, not only the one at this
		// index, and reports that nothing is running.
		if (spellIds.Count == 0)
		{
			if (_skillMacroRunner.IsRunning)
				_skillMacroRunner.Stop();
			return false;
		}
		int targetPersId = MagicUse.ResolveTargetPersId(World);
		return _skillMacroRunner.ToggleMacro(macroIndex, targetPersId, spellIds.Count);
	}

	private void OnServerTickForSkillMacros(string _)
	{
		if (!ConnectDialog.IsLoggedIn)
			return;
		// A return value of zero means the runner has nothing to cast on this tick.
		uint magicId = _skillMacroRunner.Tick(World.Magics);
		if (magicId > 0)
			UseMagic((int)magicId, _skillMacroRunner.TargetPersId, fromMacroRunner: true);
	}

	public void ProtectEntity(EntityBrief entity)
	{
		if (!ConnectDialog.IsLoggedIn || entity.PersId <= 0)
		{
			// PersId values of zero or below are rejected, and only that case is logged.
			if (entity.PersId <= 0)
				WriteDebugLog(GameLocale.Tr("DEBUG_PROTECT_PLAYERS_ONLY"));
			return;
		}

		ConnectDialog.SyncSaltContext(World.Player.ID, World.Loc.ID);
		if (!ConnectDialog.ProtectTarget(entity.PersId))
			WriteDebugLog(GameLocale.Tr("DEBUG_PROTECT_SEND_FAIL"));
	}

	/// <summary>Vyžádá popis lokace ze serveru pokud není v <see cref="MapGrid"/> cache.</summary>
	public void GetInfo(int locationId)
	{
		if (locationId <= 0 || !ConnectDialog.IsLoggedIn)
			return;
		// A location already in the map cache needs no request. Add returns false if a request for
		// this id is already outstanding.
		if (World.Map.LocExists(locationId))
			return;
		if (!_pendingMapInfoRequests.Add(locationId))
			return;

		ConnectDialog.GetInfo(locationId);
	}

	/// <summary>Info pro cíl přesunu je volitelná — odpověď se ignoruje, neučí se z ní mapa.</summary>
	private int _travelTargetLocationId;

	/// <summary>Vrací true pokud tato lokace je ta o kterou jsme požádali (voláno při "info" zprávě).</summary>
	public bool ConsumePendingMapInfoRequest(int locationId)
	{
		// For example, moving through exit 42 sets the target to 42. The first info reply for 42
		// returns false and clears the target, and any later reply for 42 is checked against the
		// pending set.
		if (locationId > 0 && locationId == _travelTargetLocationId)
		{
			_travelTargetLocationId = 0;
			return false;
		}
		return _pendingMapInfoRequests.Remove(locationId);
	}

	public void AbandonPendingMapInfoRequest(int locationId)
	{
		if (locationId > 0)
			_pendingMapInfoRequests.Remove(locationId);
	}

	public void ClearPendingMapInfoRequests()
	{
		_pendingMapInfoRequests.Clear();
	}

	/// <summary>Po dokončení načítání scény pošle "lur".</summary>
	public void SendEnterWorldIfReady()
	{
		// The command is sent once per world entry, and only when the client is logged in and
		// loading has finished. HasEnteredWorld is set only after AddCommand succeeds, so a failed
		// send can be retried by a later call.
		if (World.HasEnteredWorld || !ConnectDialog.IsLoggedIn)
			return;
		if (!World.IsLoadFinished)
			return;
		if (!ConnectDialog.AddCommand("lur"))
		{
			WriteDebugLog(GameLocale.Tr("DEBUG_LUR_SEND_FAIL"));
			return;
		}

		World.HasEnteredWorld = true;
		WriteDebugLog(GameLocale.Tr("DEBUG_LUR_SENT"));
		// Inventář se po lur sám neposílá — vyžádá se tady.
		ConnectDialog.RequestInventory();
	}

	public void FlushItemInfoRequests(uint tick)
	{
		if (!ConnectDialog.IsLoggedIn)
			return;
		// The callback's result tells the item store whether the batch was sent. False is returned
		// when the client rejects the request.
		World.Items.TryFlushRequests(
			(ids, modifs) =>
			{
				if (!ConnectDialog.RequestItemInfos(ids, modifs))
					return false;
				return true;
			},
			tick);
	}

	private void OnReconnectTimerElapsed()
	{
		if (_isLoginPending)
		{
			// The initial login path resets the world before connecting, so nothing from a
			// previous session remains.
			World.Reset();
			WriteDebugLog(GameLocale.Tr("DEBUG_CONNECTING"));
			ConnectDialog.ConnectAndLogin(_pendingHost, _pendingPort, _pendingLogin, _pendingPasswordHash, GameLocale.Instance.GetServerLanguageCode());
		}
		else if (_isReconnecting)
			StartReconnectAttempt();
	}

	private void HandleUnexpectedDisconnect(string reason)
	{
		ConnectionKeepAliveDaemon.Instance?.SetSessionActive(false);
		WriteDebugLog(GameLocale.TrFormat("LOG_DISCONNECTED", reason));
		// A drop before the first successful login, or after the credentials were wiped, is only
		// logged.
		if (!_autoReconnectEnabled || string.IsNullOrEmpty(_pendingLogin))
			return;
		// A drop during a running retry schedules the next attempt with a longer delay. The first
		// drop starts the flow with attempt one.
		if (_isReconnecting)
		{
			ConnectDialog.Disconnect();
			ScheduleReconnect(reason);
		}
		else
			BeginAutoReconnect(reason);
	}

	private void BeginAutoReconnect(string reason)
	{
		_isReconnecting = true;
		_reconnectAttempt = 0;
		// Route state and map requests are cleared, the client is closed and the world is reset
		// before the first retry is timed.
		ClearGameplaySessionState();
		ConnectDialog.Disconnect();
		World.Reset();
		ScheduleReconnect(reason);
	}

	private void ScheduleReconnect(string lastError = null)
	{
		_reconnectAttempt++;
		// The delay is base times 2 to the power of (attempt minus 1). Attempts 1 to 4 wait 2, 4,
		// 8 and 16 s, and attempt 5 would be 32 s, so it is capped at 30.
		_reconnectDelaySeconds = Mathf.Min(ReconnectDelaySeconds * Mathf.Pow(2f, _reconnectAttempt - 1), MaxReconnectDelaySeconds);
		// Any running countdown is stopped so that the new WaitTime takes effect from now.
		_reconnectTimer?.Stop();
		_reconnectTimer.WaitTime = _reconnectDelaySeconds;
		_reconnectTimer.Start();
		ReconnectingChanged?.Invoke(true, _reconnectAttempt, _reconnectDelaySeconds, lastError);
		WriteDebugLog(GameLocale.TrFormat("LOG_RECONNECT_SCHEDULED", _reconnectAttempt, (int)_reconnectDelaySeconds));
	}

	private void StartReconnectAttempt()
	{
		if (!_isReconnecting || string.IsNullOrEmpty(_pendingLogin))
			return;
		// Each attempt starts from an empty world, so partial state from a failed attempt is
		// discarded.
		World.Reset();
		WriteDebugLog(GameLocale.TrFormat("LOG_RECONNECT_TRY", _reconnectAttempt));
		ReportLoginProgress(1, GameLocale.Tr("RECONNECT_PROGRESS"));
		ConnectDialog.ConnectAndLogin(_pendingHost, _pendingPort, _pendingLogin, _pendingPasswordHash, GameLocale.Instance.GetServerLanguageCode());
	}

	private void StopReconnectFlow(bool clearCredentials)
	{
		_autoReconnectEnabled = false;
		_isReconnecting = false;
		_reconnectAttempt = 0;
		_reconnectDelaySeconds = ReconnectDelaySeconds;
		_reconnectTimer?.Stop();
		if (clearCredentials)
		{
			_pendingHost = "";
			_pendingPort = 0;
			_pendingLogin = "";
			_pendingPasswordHash = "";
		}
		// The "not reconnecting" event is raised on every call, even when no reconnect was
		// running.
		ReconnectingChanged?.Invoke(false, 0, 0f, null);
	}

	/// <summary>Čistí stav relace po výpadku spojení — trasa mapy, vyžádané info lokací.</summary>
	private void ClearGameplaySessionState()
	{
		_pendingMapInfoRequests.Clear();
		_travelTargetLocationId = 0;
		MapRouteWalker.StopWalking();
		MapRoute.Clear();
	}

	private void RunCommandEx(string[] buffer)
	{
		if (buffer.Length == 0 || !ConnectDialog.IsLoggedIn)
			return;
		// The incoming parts are normalized before the first part is read as the command name.
		string[] raw = WireProtocol.NormalizeIncomingParts(buffer);
		switch (raw[0])
		{
			// The tick, player id and location id commands update the client's context before the
			// router dispatches the same parts, so handlers run with the new values already in
			// place.
			case "t":
				if (raw.Length > 1 && int.TryParse(raw[1], out int tick))
					ConnectDialog.SetServerTick(tick);
				break;
			case "sti":
				if (raw.Length > 1 && int.TryParse(raw[1], out int pid))
					ConnectDialog.SetPlayerId(pid);
				break;
			case "loc":
				if (raw.Length > 1 && int.TryParse(raw[1], out int lid))
					ConnectDialog.SetLocationId(lid);
				break;
		}
		CommandRouter.Dispatch(raw);
	}

	private void HandleLoginCompleted(bool success, string message)
	{
		// A reconnect result never changes the scene. Success restores the session in the current
		// scene, and failure closes the client and times the next retry.
		if (_isReconnecting)
		{
			if (success)
			{
				_reconnectAttempt = 0;
				_reconnectDelaySeconds = ReconnectDelaySeconds;
				_isReconnecting = false;
				_autoReconnectEnabled = true;
				ReconnectingChanged?.Invoke(false, 0, 0f, null);
				World.AccountLogin = _pendingLogin;
				InitializeWorldCaches();
				ConnectionKeepAliveDaemon.Instance?.SetSessionActive(true);
				WriteDebugLog(GameLocale.Tr("LOG_RECONNECTED"));
				LoginCompleted?.Invoke(true, message);
			}
			else
			{
				ConnectDialog.Disconnect();
				ScheduleReconnect(message);
			}
			return;
		}
		// For the initial login, LoginCompleted is raised for both outcomes. Only success enables
		// auto reconnect, loads the caches and switches to the game scene.
		_isLoginPending = false;
		LoginCompleted?.Invoke(success, message);
		if (!success)
			return;
		_autoReconnectEnabled = true;
		World.AccountLogin = _pendingLogin;
		InitializeWorldCaches();
		GetTree().CallDeferred(SceneTree.MethodName.ChangeSceneToFile, "res://scenes/game_screen.tscn");
	}

	private void OnAuthProgress(int step, int total, string message)
	{
		if (!_isLoginPending && !_isReconnecting)
			return;
		// The step is shifted by one because step 1 is already used for the prepare message. For
		// example, auth step 0 shows as 1, step 3 as 4, and step 7 is capped at 5.
		int mapped = 1 + step;
		if (mapped > LoginProgressTotalSteps)
			mapped = LoginProgressTotalSteps;
		ReportLoginProgress(mapped, message);
	}

	public const int LoginProgressTotalSteps = 5;

	private void ReportLoginProgress(int step, string message)
	{
		LoginProgressChanged?.Invoke(step, LoginProgressTotalSteps, message);
	}

	private void WriteDebugLog(string line) => DebugLogged?.Invoke(line);

	private readonly MapRouteOverlay _mapRoute = new();
	private readonly MapRouteWalker _mapRouteWalker = new();
	private bool _mapRouteHandlersBound;
	private int _walkOriginLocationId;
	/// <summary>
	/// While a route step is outstanding, the walk stores the location it left and waits until
	/// World reports a different one.
	/// </summary>
	private bool _walkAwaitingLocation;

	/// <summary>Překryv plánu cesty na mapě.</summary>
	public MapRouteOverlay MapRoute => _mapRoute;

	public MapRouteWalker MapRouteWalker => _mapRouteWalker;

	private void BindMapRouteHandlers()
	{
		// Binding is idempotent, so both _Ready and TryStartMapRouteWalk can call it.
		if (_mapRouteHandlersBound)
			return;
		_mapRouteHandlersBound = true;
		World.LocationChanged += OnMapRouteLocationChanged;
	}

	private void OnMapRouteLocationChanged()
	{
		// The handler reacts only while a walk is running and one of its moves is awaiting a
		// location.
		if (!_mapRouteWalker.IsWalking || !_walkAwaitingLocation)
			return;
		int newLocation = World.Loc.ID;
		// A location id of zero or below ends the walk.
		if (newLocation <= 0)
		{
			StopMapRouteWalk();
			return;
		}
		// The same location means the move has not landed yet, so the walk keeps waiting.
		if (newLocation == _walkOriginLocationId)
			return;

		// The step is confirmed before the checks. Reaching the goal finishes the walk, running
		// out of steps stops it, and otherwise the next step is queued.
		_walkAwaitingLocation = false;
		_mapRouteWalker.ConfirmStep();
		if (newLocation == _mapRoute.GoalLocationId)
		{
			FinishMapRouteWalk();
			return;
		}
		if (!_mapRouteWalker.HasPendingSteps)
		{
			StopMapRouteWalk();
			return;
		}

		// The next move is deferred, so it is sent after the current location-change handlers have
		// finished.
		Callable.From(TryAdvanceMapRouteWalk).CallDeferred();
	}

	/// <summary>Server mi odmítl poslední krok — nelze pokračovat dál, končím trasu.</summary>
	public void NotifyMapRouteMoveRejected()
	{
		// A rejection counts only while a route move is outstanding. Manual moves do not affect
		// the walk.
		if (!_mapRouteWalker.IsWalking || !_walkAwaitingLocation)
			return;
		StopMapRouteWalk();
		WriteDebugLog(GameLocale.Tr("MAP_ROUTE_MOVE_FAILED"));
	}

	private void SendMoveFromRoute(MoveDirection direct)
	{
		if (!_mapRouteWalker.IsWalking)
			return;
		// The origin is stored and the await flag is set before sending, so a location change that
		// arrives at once is matched to this step.
		_walkOriginLocationId = World.Loc.ID;
		_walkAwaitingLocation = true;
		SendMove(direct); // server vrací "loc" jen při úspěchu — chyba jen do chatu ("Tam se nedalo dostat")
	}

	private void TryAdvanceMapRouteWalk()
	{
		if (!_mapRouteWalker.IsWalking || _walkAwaitingLocation)
			return;
		// A blocking quest is checked before every step and ends the walk mid-route.
		if (IsAutoMoveBlockedByQuest())
		{
			StopMapRouteWalk();
			return;
		}
		_mapRouteWalker.TrySendNext(false, SendMoveFromRoute);
	}

	private void FinishMapRouteWalk()
	{
		// Finishing keeps the route overlay visible. Only CancelMapRoute clears it.
		_walkAwaitingLocation = false;
		_mapRouteWalker.StopWalking();
	}

	/// <summary>Vyhledá trasu na dosud známé mapě. Nezná-li cíl, doptá se na něj (<c>info</c>).</summary>
	public bool TryShowMapRouteTo(int targetLocationId, bool notifyIfBlocked = true)
	{
		// The quest check runs first, so its dialog can appear even when not logged in.
		if (IsAutoMoveBlockedByQuest(notifyIfBlocked))
			return false;
		if (!ConnectDialog.IsLoggedIn || targetLocationId <= 0)
			return false;
		int startLocationId = World.Loc.ID;
		if (startLocationId <= 0)
			return false;
		// Asking for the current location clears the overlay and succeeds, unless a walk is
		// running.
		if (targetLocationId == startLocationId)
		{
			if (_mapRouteWalker.IsWalking)
				return false;
			_mapRoute.Clear();
			return true;
		}
		// An unknown target triggers an info request and fails for now. The caller can try again
		// once the reply has added the location to the map.
		if (!World.Map.LocExists(targetLocationId))
		{
			GetInfo(targetLocationId);
			WriteDebugLog(GameLocale.Tr("MAP_PATH_UNKNOWN_TARGET"));
			return false;
		}
		List<int> meeples;
		if (!MapPathfinder.TryFindLocationPath(World.Map, startLocationId, targetLocationId, out meeples))
		{
			// While walking, a failed search leaves the active route overlay in place.
			if (!_mapRouteWalker.IsWalking)
				_mapRoute.Clear();
			WriteDebugLog(GameLocale.Tr("MAP_PATH_NOT_FOUND"));
			return false;
		}

		// A found path stops any running walk and replaces the overlay. The count minus one is the
		// number of steps, so [10, 11, 12] is logged as 2.
		StopMapRouteWalk();
		_mapRoute.SetRoute(meeples);
		WriteDebugLog(GameLocale.TrFormat("MAP_PATH_SHOWN", meeples.Count - 1));
		return true;
	}

	/// <summary>Předvolba plánu cesty — začne chodit po hranách z aktuálního bodu.</summary>
	public bool TryStartMapRouteWalk()
	{
		if (IsAutoMoveBlockedByQuest())
			return false;
		BindMapRouteHandlers();
		if (!ConnectDialog.IsLoggedIn || !_mapRoute.HasRoute)
			return false;
		// Starting at the goal is refused, because there are no steps to send.
		if (World.Loc.ID == _mapRoute.GoalLocationId)
			return false;
		List<MoveDirection> moves;
		// The location path is turned into move directions. If any step cannot be built, the walk
		// does not start.
		if (!MapPathSteps.TryBuildMoveDirections(World.Map, _mapRoute.OrderedPath, out moves))
		{
			WriteDebugLog(GameLocale.Tr("MAP_PATH_NOT_FOUND"));
			return false;
		}
		if (!_mapRouteWalker.TryStart(moves))
			return false;
		// The await flag is cleared so that TryAdvanceMapRouteWalk sends the first move right
		// away.
		_walkAwaitingLocation = false;
		TryAdvanceMapRouteWalk();
		return true;
	}

	public void StopMapRouteWalk()
	{
		_walkAwaitingLocation = false;
		_mapRouteWalker.StopWalking();
	}

	public void CancelMapRoute()
	{
		// Cancelling stops the walk and also clears the overlay, unlike StopMapRouteWalk.
		StopMapRouteWalk();
		_mapRoute.Clear();
	}

	/// <summary>
	/// Blokuje automatický pohyb běžící quest? Volitelně zobrazí hlášku.
	/// </summary>
	public bool IsAutoMoveBlockedByQuest(bool showMessage = true)
	{
		// The dialog is shown only when a quest blocks auto movement and showMessage is true. The
		// result is returned either way.
		if (!World.Quests.HasRunningAutoMoveBlockingQuest())
			return false;
		if (showMessage)
			ShowAutoMoveBlockedByQuestDialog();
		return true;
	}

	private void ShowAutoMoveBlockedByQuestDialog()
	{
		Window host = GetTree()?.Root;
		// Without a root window, the dialog is skipped silently.
		if (host == null)
			return;
		FramedConfirmDialog.ShowInfo(host, GameLocale.Tr("UI_ERROR_TITLE"), GameLocale.Tr("MAP_ROUTE_BLOCKED_BY_QUEST"), 260);
	}
}
