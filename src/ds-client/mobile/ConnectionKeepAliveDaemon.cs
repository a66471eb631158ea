/*
 * Keeps a mobile game session's network alive while the app is in the background, and raises
 * notifications for incoming private messages. A successful login on the bound GameSession starts
 * the session, but only on mobile platforms. While a session is active, pause or focus-out starts
 * the platform keep-alive and a worker thread that polls the connection every 250 ms. Resume or
 * focus-in stops both. The poller sends private chat from other players to NotifyPrivateMessage,
 * which notifies only while the app is in the background. A locked queue of shown message keys
 * suppresses one repeat of each shown message.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading;
using BeldeVex.Autoload;
using BeldeVex.Network;
using BeldeVex.Protocol;
using BeldeVex.UI;

namespace BeldeVex.Mobile;

/// <summary>
/// Мобильный демон активной игровой сессии: foreground service (Android) для фоновой сети и уведомлений.
/// </summary>
public partial class ConnectionKeepAliveDaemon : Node
{
    /// <summary>
    /// Assigned in _Ready, so it stays null until this node has entered the tree and become ready.
    /// </summary>
    public static ConnectionKeepAliveDaemon Instance { get; private set; }

    public bool IsSessionActive => _sessionActive;

    private bool _sessionActive;
    private bool _backgroundKeepAliveActive;
    /// <summary>
    /// Set by RequestWindowRestore from any thread and consumed by _Process on the main thread.
    /// </summary>
    private bool _pendingWindowRestore;
    /// <summary>
    /// Stays the null platform until _Ready picks a real one, so calls made before then do nothing
    /// on the platform side.
    /// </summary>
    private IConnectionDaemonPlatform _platform = NullConnectionDaemonPlatform.Instance;

    private string _notificationTitle = "";
    private string _notificationStatus = "";
    /// <summary>
    /// Holds keys of the form "sender\nmessage" in the order they were shown. The queue is read
    /// from both the poller thread and the main thread, so every access goes through
    /// _shownPrivateLock.
    /// </summary>
    private readonly Queue<string> _shownPrivateKeys = new();
    private readonly object _shownPrivateLock = new();
    /// <summary>
    /// Null means no poller is running. It is also the guard against starting a second thread.
    /// </summary>
    private Thread? _backgroundPoller;
    /// <summary>
    /// Volatile so the poller thread sees the stop request written by the main thread.
    /// </summary>
    private volatile bool _backgroundPollerRun;


    public override void _Ready()
    {
        Instance = this;
        // Always keeps _Process running while the tree is paused, so window restores and key
        // clearing still happen.
        ProcessMode = ProcessModeEnum.Always;
        _platform = CreatePlatform();

        if (OS.HasFeature("windows"))
        {
            WindowsToastNotifications.EnsureInitialized();
            Callable.From(WindowsNativeWindowActivator.CacheMainWindowHandle).CallDeferred();
        }

        if (GameSession.Instance != null)
        {
            BindGameSession(GameSession.Instance);
        }
    }

    public override void _Process(double _)
    {
        // Keys are dropped only when in the foreground and no poller exists, so keys remembered
        // during background polling survive until polling ends.
        if (!AppFocusTracker.IsInBackground && _backgroundPoller == null)
        {
            ClearShownPrivateKeys();
        }

        if (!_pendingWindowRestore)
        {
            return;
        }

        // The flag is cleared before restoring, so a request that arrives during the restore is
        // handled on the next frame.
        _pendingWindowRestore = false;
        RestoreWindowOnMainThread();
    }

    /// <summary>
    /// Отложенное восстановление окна (вызов из другого потока).
    /// </summary>
    public void RequestWindowRestore()
    {
        _pendingWindowRestore = true;
    }

    private void RestoreWindowOnMainThread()
    {
        AppFocusTracker.SetInBackground(false);
        WindowsNativeWindowActivator.CacheMainWindowHandle();
        WindowsNativeWindowActivator.TryActivateMainWindow();

        // A minimized window is switched to windowed first, then raised.
        if (DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        }

        DisplayServer.WindowMoveToForeground();
    }

    public override void _ExitTree()
    {
        if (GameSession.Instance != null)
        {
            UnbindGameSession(GameSession.Instance);
        }

        // StopSession also stops the poller thread and the platform keep-alive.
        StopSession();
    }

    public override void _Notification(int what)
    {
        switch ((long)what)
        {
            case NotificationApplicationPaused:
            case NotificationApplicationFocusOut:
                AppFocusTracker.SetInBackground(true);
                if (_sessionActive && UiMetrics.IsMobilePlatform())
                {
                    StartBackgroundKeepAlive();
                }

                break;

            case NotificationApplicationResumed:
            case NotificationApplicationFocusIn:
                AppFocusTracker.SetInBackground(false);
                if (_sessionActive && UiMetrics.IsMobilePlatform())
                {
                    StopBackgroundKeepAlive();
                }

                break;
        }
    }

public void BindGameSession(GameSession session)
    {
        // Removing the handler before adding it means repeated binding leaves exactly one
        // subscription.
        session.LoginCompleted -= OnLoginCompleted;
        session.LoginCompleted += OnLoginCompleted;
    }

    public void UnbindGameSession(GameSession session)
    {
        session.LoginCompleted -= OnLoginCompleted;
    }

    public void SetSessionActive(bool active)
    {
        if (active)
        {
            StartSession();
        }
        else
        {
            StopSession();
        }
    }

    public void UpdateStatus(string statusText = null)
    {
        if (!_sessionActive)
        {
            return;
        }

        // A null status falls back to the connected text. The text is stored even without
        // keep-alive, so the next StartBackgroundKeepAlive shows it.
        _notificationStatus = statusText ?? GameLocale.Tr("DAEMON_NOTIFICATION_CONNECTED");
        if (!_backgroundKeepAliveActive)
        {
            return;
        }

        _platform.UpdateStatus(_notificationTitle, _notificationStatus);
    }

    private void OnLoginCompleted(bool success, string _)
    {
        if (success)
        {
            StartSession();
        }
    }

    private void StartSession()
    {
        // On non-mobile platforms the session never becomes active, so no keep-alive or poller
        // ever starts there.
        if (!UiMetrics.IsMobilePlatform())
        {
            return;
        }

        if (_sessionActive)
        {
            return;
        }

        _sessionActive = true;
        _notificationTitle = GameLocale.Tr("DAEMON_NOTIFICATION_TITLE");
        _notificationStatus = GameLocale.Tr("DAEMON_NOTIFICATION_CONNECTED");

        // If login completes while already in the background, the pause notification has already
        // passed, so keep-alive starts here instead.
        if (AppFocusTracker.IsInBackground)
        {
            StartBackgroundKeepAlive();
        }
    }

    private void StopSession()
    {
        if (!_sessionActive)
        {
            return;
        }

        _sessionActive = false;
        StopBackgroundKeepAlive();
    }

    private void StartBackgroundKeepAlive()
    {
        if (_backgroundKeepAliveActive)
        {
            return;
        }

        _backgroundKeepAliveActive = true;
        _platform.StartBackgroundKeepAlive(_notificationTitle, _notificationStatus);
        StartBackgroundPoller();
    }

    private void StopBackgroundKeepAlive()
    {
        // The poller is stopped before the flag check, so a stray poller is still stopped even
        // when the flag is false.
        StopBackgroundPoller();

        if (!_backgroundKeepAliveActive)
        {
            return;
        }

        _backgroundKeepAliveActive = false;
        _platform.StopBackgroundKeepAlive();
    }

    public void NotifyPrivateMessage(string senderNick, string messageText)
    {
        if (!AppFocusTracker.IsInBackground)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(messageText))
        {
            return;
        }

        // Example: sender "Ann" and text "hi" give the key "Ann\nhi".
        string key = senderNick + "\n" + messageText;
        if (ConsumeShownPrivateKey(key))
        {
            return;
        }

        string title = string.IsNullOrWhiteSpace(senderNick)
            ? GameLocale.Tr("DAEMON_PM_UNKNOWN")
            : ServerChatMessageParser.FormatNickPrefixes(senderNick, "");

        if (UiMetrics.IsMobilePlatform())
        {
            // Without the Android plugin the message is skipped and its key is not remembered.
            if (_platform is NullConnectionDaemonPlatform)
            {
                GD.PrintErr("Private message notification skipped: Android plugin unavailable.");
                return;
            }

            RememberShownPrivateKey(key);
            _platform.ShowMessageNotification(title, messageText);
            return;
        }

        RememberShownPrivateKey(key);
        DesktopNotifications.Show(title, messageText);
    }

    private void RememberShownPrivateKey(string key)
    {
        lock (_shownPrivateLock)
        {
            _shownPrivateKeys.Enqueue(key);
        }
    }

    private bool ConsumeShownPrivateKey(string key)
    {
        lock (_shownPrivateLock)
        {
            // Only the head is compared. With ["A","B"] queued, key "B" returns false and is shown
            // again, and key "A" is consumed. A key is remembered once per showing, so only one
            // repeat is suppressed.
            if (_shownPrivateKeys.Count == 0 || _shownPrivateKeys.Peek() != key)
            {
                return false;
            }

            _shownPrivateKeys.Dequeue();
            return true;
        }
    }

    private void ClearShownPrivateKeys()
    {
        lock (_shownPrivateLock)
        {
            _shownPrivateKeys.Clear();
        }
    }

    private static IConnectionDaemonPlatform CreatePlatform()
    {
        if (OS.HasFeature("android"))
        {
            AndroidConnectionDaemonPlatform android = new();
            // Falls back to the null platform when the plugin is unavailable, and on every
            // non-Android platform.
            if (android.IsAvailable)
            {
                return android;
            }

        }

        return NullConnectionDaemonPlatform.Instance;
    }

    private void StartBackgroundPoller()
    {
        if (_backgroundPoller != null)
        {
            return;
        }

        _backgroundPollerRun = true;
        _backgroundPoller = new Thread(BackgroundPollLoop)
        {
            IsBackground = true,
            Name = "DsConnectionPoll"
        };
        _backgroundPoller.Start();
    }

    private void StopBackgroundPoller()
    {
        _backgroundPollerRun = false;
        Thread poller = _backgroundPoller;
        _backgroundPoller = null;
        // Joining the current thread would never return, so a stop requested from the poller
        // thread itself just clears the flag and lets the loop end.
        if (poller == null || poller == Thread.CurrentThread)
        {
            return;
        }

        // Waits up to three seconds. If the thread is still running after that, the reference is
        // already cleared and a later start may create a second thread.
        poller.Join(3000);
    }

    private void BackgroundPollLoop()
    {
        while (_backgroundPollerRun)
        {
            try
            {
                GameSession session = GameSession.Instance;
                // Polls only while logged in. Exceptions are logged and the loop keeps running.
                if (session != null && session.ConnectDialog.IsLoggedIn)
                {
                    session.ConnectDialog.PollWhileBackground(OnBackgroundPacket);
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr("Connection poll failed: " + ex.Message);
            }

            // Checked again so a stop request made during the poll exits without the 250 ms sleep.
            if (!_backgroundPollerRun)
            {
                break;
            }

            Thread.Sleep(250);
        }
    }

    private void OnBackgroundPacket(string[] parts)
    {
        string[] message = WireProtocol.NormalizeIncomingParts(parts);
        // Needs at least a command and a payload, and only "msg" packets are considered.
        if (message.Length < 2 || message[0] != "msg")
        {
            return;
        }

        if (!ServerChatMessageParser.TryParse(message[1], out ParsedServerChatMessage parsed))
        {
            return;
        }

        if (parsed.Kind != Domain.ChatMessageKind.Private)
        {
            return;
        }

        // Messages whose source nick matches the local player name, ignoring case, are not
        // notified.
        string playerName = GameSession.Instance?.World.Player.Name;
        if (!string.IsNullOrEmpty(playerName) &&
            string.Equals(parsed.SourceNick, playerName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Runs on the poller thread, which is why the shown-key queue is locked.
        NotifyPrivateMessage(parsed.SourceNick, parsed.Text);
    }
}
