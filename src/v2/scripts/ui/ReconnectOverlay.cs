/*
 * Shows a full-screen overlay while the session reconnects automatically. The owner calls
 * SetWaiting, SetConnecting and SetAttemptFailed as each attempt moves on. Waiting and failed
 * states start a countdown to a stored end time, and a one-second Timer rewrites the message until
 * it reaches zero. SetConnecting stops that countdown and shows the step progress instead. Cancel
 * passes the request on to GameSession. The whole UI is built in _Ready, so none of the setters
 * may run before the node enters the tree.
 */
using BeldeVex.Autoload;
using Godot;

namespace BeldeVex.UI;

public partial class ReconnectOverlay : Control
{
    private const float PanelMinWidth = 320f;
    private const float CancelButtonHeight = 44f;

    /// <summary>
    /// Mouse input is stopped here, so clicks do not reach the UI underneath while the overlay is
    /// up.
    /// </summary>
    private ColorRect _dimmer;
    private Label _titleLabel;
    private Label _messageLabel;
    private LoginProgressBar _progressBar;
    private StandardButton _cancelButton;

    /// <summary>
    /// The countdown fields are written together by BeginCountdown. While _countdownActive is true,
    /// UpdateCountdownMessage reads them on each tick and on each locale refresh.
    /// </summary>
    private bool _countdownActive;
    private double _countdownEndsAtSec;
    private int _countdownAttempt;
    private bool _countdownShowsError;
    private string _countdownErrorMessage = "";
    private Timer _countdownTimer;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);

        _dimmer = new ColorRect
        {
            Color = new Color(0.02f, 0.03f, 0.06f, 0.82f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        _dimmer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_dimmer);

        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        panel.AddThemeConstantOverride("separation", 14);
        panel.CustomMinimumSize = new Vector2(PanelMinWidth, 0f);
        panel.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        center.AddChild(panel);

        _titleLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 22);
        _titleLabel.AddThemeColorOverride("font_color", new Color(1f, 0.55f, 0.45f, 1f));
        panel.AddChild(_titleLabel);

        _messageLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _messageLabel.AddThemeFontSizeOverride("font_size", 16);
        _messageLabel.AddThemeColorOverride("font_color", new Color(0.92f, 0.94f, 0.98f, 1f));
        panel.AddChild(_messageLabel);

        _progressBar = new LoginProgressBar
        {
            CustomMinimumSize = new Vector2(PanelMinWidth, 52f),
            MaxValue = 5,
        };
        panel.AddChild(_progressBar);

        var buttonRow = new CenterContainer();
        panel.AddChild(buttonRow);

        _cancelButton = new StandardButton
        {
            Variant = StandardButtonVariant.Gray,
            Text = GameLocale.Tr("RECONNECT_CANCEL"),
            ButtonHeight = CancelButtonHeight,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        _cancelButton.Pressed += OnCancelPressed;
        buttonRow.AddChild(_cancelButton);

        RefreshLocalizedUi();
        SetProgress(0, GameLocale.Tr("RECONNECT_WAITING"));
    }

    public void RefreshLocalizedUi()
    {
        // This can be called before _Ready has built the labels. IsInstanceValid returns false for
        // the still-null field, so the call does nothing.
        if (!IsInstanceValid(_titleLabel))
        {
            return;
        }

        _titleLabel.Text = GameLocale.Tr("RECONNECT_TITLE");
        _cancelButton.Text = GameLocale.Tr("RECONNECT_CANCEL");

        // The countdown text is rebuilt from stored fields in the new language. Otherwise a stale
        // translation would stay until the next tick.
        if (_countdownActive)
        {
            UpdateCountdownMessage();
        }
    }

    public void SetWaiting(int attempt, float delaySeconds)
    {
        BeginCountdown(attempt, delaySeconds);
        SetProgress(0, GameLocale.Tr("RECONNECT_WAITING"));
    }

    public void SetConnecting(int attempt, int step, int total, string message)
    {
        StopCountdown();
        // The attempt number goes to the message label, and the step message goes to the progress
        // bar's status text.
        _messageLabel.Text = GameLocale.TrFormat("RECONNECT_ATTEMPT", attempt);
        SetProgress(step, message);
        _progressBar.MaxValue = total;
    }

    public void SetAttemptFailed(int attempt, string errorMessage, float delaySeconds)
    {
        BeginCountdown(attempt, delaySeconds, errorMessage);
        // The colour is cleared before the red one is set, and the bar value is left as the last
        // connecting step.
        _progressBar.ClearStatusColor();
        _progressBar.SetStatusColor(new Color(1f, 0.45f, 0.45f, 1f));
        _progressBar.StatusText = errorMessage;
    }

    private void BeginCountdown(int attempt, float delaySeconds, string? errorMessage = null)
    {
        _countdownAttempt = attempt;
        // An empty message counts as no error, so only the plain delay line is shown.
        _countdownShowsError = !string.IsNullOrEmpty(errorMessage);
        _countdownErrorMessage = errorMessage ?? "";
        // An absolute end time is stored rather than a decreasing counter, so ticks that arrive
        // late still show the true time left. A negative delay is treated as zero.
        _countdownEndsAtSec = Time.GetTicksMsec() / 1000.0 + Mathf.Max(delaySeconds, 0f);
        _countdownActive = true;

        EnsureCountdownTimer();
        _countdownTimer.Start();
        UpdateCountdownMessage();
    }

    private void EnsureCountdownTimer()
    {
        // The timer is created once, on the first countdown, and reused after that. As a child
        // node it is freed with the overlay.
        if (_countdownTimer is not null)
        {
            return;
        }

        _countdownTimer = new Timer
        {
            WaitTime = 1.0,
            Autostart = false,
        };
        _countdownTimer.Timeout += OnCountdownTick;
        AddChild(_countdownTimer);
    }

    private void OnCountdownTick()
    {
        // This ignores a Timeout that arrives after StopCountdown has cleared the flag.
        if (!_countdownActive)
        {
            return;
        }

        UpdateCountdownMessage();
        if (GetCountdownSecondsRemaining() <= 0)
        {
            StopCountdown();
        }
    }

    private void StopCountdown()
    {
        _countdownActive = false;
        // The timer may not exist yet if SetConnecting comes before any countdown, hence the
        // null-conditional.
        _countdownTimer?.Stop();
    }

    private int GetCountdownSecondsRemaining()
    {
        double remaining = _countdownEndsAtSec - Time.GetTicksMsec() / 1000.0;
        // The value is rounded up, so a partial second still counts. For example, an end time of
        // 105.0 s at 102.3 s gives 2.7, which shows as 3. Past the end it is clamped to 0, and the
        // tick then stops the countdown.
        return Mathf.Max(0, Mathf.CeilToInt((float)remaining));
    }

    private void UpdateCountdownMessage()
    {
        int seconds = GetCountdownSecondsRemaining();
        string countdownText = GameLocale.TrFormat(
            "RECONNECT_DELAY",
            seconds,
            _countdownAttempt);

        // After a failure, the error line comes first and the countdown line goes below it.
        _messageLabel.Text = _countdownShowsError
            ? GameLocale.TrFormat("RECONNECT_ATTEMPT_FAILED", _countdownErrorMessage)
                + "\n"
                + countdownText
            : countdownText;
    }

    private void SetProgress(int step, string message)
    {
        _progressBar.ClearStatusColor();
        _progressBar.Value = step;
        _progressBar.StatusText = message;
    }

    private void OnCancelPressed()
    {
        // The overlay does not hide itself here. It only asks the session to stop reconnecting.
        GameSession.Instance.CancelAutoReconnect();
    }
}
