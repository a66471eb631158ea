using System.Collections.Generic;
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Manages standalone slide panels. With native desktop windows enabled each panel is its own
/// <see cref="Window" />; otherwise they fall back to an in-window overlay.
/// </summary>
public sealed class SlidePanelController
{
    private readonly MainScreenLayout _layout;
    private SlidePanelShell _shell;
    private string _openPanelId;
    private SlidePanelSize? _openSize;
    private OverlayRegion _openRegion;
    private Tween _hideTween;
    private bool _isHiding;
    private string _lastOpenedId;

    /// <summary>Fired whenever the open state changes (panel shown or hidden).</summary>
    public event System.Action OpenStateChanged;

    private readonly bool _native = DesktopNativeWindows.Enabled;
    private readonly Dictionary<string, DesktopSlideWindow> _windows = new(System.StringComparer.Ordinal);
    private readonly List<string> _openOrder = new();

    public SlidePanelController(MainScreenLayout layout)
    {
        _layout = layout;
    }

    /// <summary>True while any slide panel is open (native window or embedded overlay).</summary>
    public bool HasOpenPanel => _openPanelId != null || (_native && _windows.Count > 0);

    /// <summary>
    /// True when the embedded overlay panel occludes the game underneath. Callers use this to
    /// suppress input on the world below (e.g. ghost hover).
    /// </summary>
    public bool OccludesMainScreen => _openPanelId != null;

    /// <summary>Most recently opened panel id, whether native or embedded (null when none is open).</summary>
    public string OpenPanelId => _native ? _lastOpenedId : _openPanelId;

    public SlidePanelSize? OpenSize => _openSize;

    /// <summary>True when an open embedded panel occludes the top of the layout.</summary>
    public bool CoversTopBlock => OccludesMainScreen && _openSize is { } size && size.CoversTopBlock();

    /// <summary>True when the given panel is currently open (native window or embedded).</summary>
    public bool IsOpen(string panelId) =>
        _openPanelId == panelId || (_native && _windows.ContainsKey(panelId));

    /// <summary>The live shell hosting the given open panel, or null when it isn't open.</summary>
    public SlidePanelShell TryGetShell(string panelId)
    {
        if (_openPanelId == panelId)
        {
            return _shell;
        }

        return _native && _windows.TryGetValue(panelId, out var window) ? window.Shell : null;
    }

    /// <summary>
    /// Inventory and Skills embed full-screen over the main window on non-desktop platforms in
    /// landscape layout. Desktop PCs keep their regular presentation.
    /// </summary>
    private bool EmbedsAcrossMainScreen(string panelId)
    {
        var embed = !UiMetrics.IsDesktopPcPlatform()
            && _layout.CurrentMode == MainScreenLayoutMode.Landscape;
        if (embed)
        {
            embed = panelId is "panel.inventory" or "panel.skills";
        }

        return embed;
    }

    /// <summary>Toggles the given panel open or closed.</summary>
    public void Toggle(string panelId)
    {
        if (EmbedsAcrossMainScreen(panelId))
        {
            if (_isHiding)
            {
                return;
            }

            if (_openPanelId == panelId)
            {
                CloseEmbedded(immediate: false);
            }
            else
            {
                Show(SlidePanelCatalog.Get(panelId));
            }

            return;
        }

        if (_native)
        {
            if (IsOpen(panelId))
            {
                Hide(panelId);
            }
            else
            {
                Show(SlidePanelCatalog.Get(panelId));
            }

            return;
        }

        if (_isHiding)
        {
            return;
        }

        if (_openPanelId == panelId)
        {
            Hide(immediate: false);
        }
        else
        {
            Show(SlidePanelCatalog.Get(panelId));
        }
    }

    /// <summary>
    /// Shows an already-populated overlay panel (e.g. chat). Preserves scroll state across hide/show.
    /// </summary>
    public void ShowPrepared(string panelId, string title, SlidePanelSize size, Control content)
    {
        if (_native)
        {
            return; // Prepared panels target the embedded overlay; native panels own their content.
        }

        if (_openPanelId == panelId && _shell != null && GodotObject.IsInstanceValid(_shell)
            && ReferenceEquals(_shell.ContentControl, content))
        {
            _shell.SetTitle(title);
            return;
        }

        if (content.GetParent() is { } parent)
        {
            parent.RemoveChild(content);
        }

        if (_isHiding)
        {
            _hideTween?.Kill();
            _hideTween = null;
            _isHiding = false;
        }

        Hide(immediate: true, notifyStateChanged: false);

        _shell = CreateShell();
        _shell.CloseRequested += OnShellCloseRequested;
        _shell.SetTitle(title);
        _shell.SetContent(content);

        _openPanelId = panelId;
        _openSize = size;
        _openRegion = _layout.ResolveSlideOverlayRegion(size);
        OpenStateChanged?.Invoke();

        _layout.ShowOverlay(_openRegion, _shell);
        _shell.CallDeferred(SlidePanelShell.MethodName.PlayTransitionIn);
    }

    /// <summary>Hides only when the given panel is currently open.</summary>
    public void HideIfOpen(string panelId)
    {
        if (_openPanelId == panelId)
        {
            CloseEmbedded(immediate: false);
        }
        else if (_native && _windows.ContainsKey(panelId))
        {
            CloseNative(panelId);
        }
    }

    public void Show(SlidePanelDescriptor descriptor)
    {
        // Guild chat is PC-only — never open the chat window on mobile, from any toolbar or hotkey.
        if (descriptor.Id == "panel.chat" && !UiMetrics.IsDesktopPcPlatform())
        {
            return;
        }

        if (_native && !EmbedsAcrossMainScreen(descriptor.Id))
        {
            ShowNative(descriptor);
            return;
        }

        // A native window for the same panel must not stay open next to the embedded one.
        if (_native && _windows.ContainsKey(descriptor.Id))
        {
            CloseNative(descriptor.Id);
        }

        CloseEmbedded(immediate: true, notifyStateChanged: false);

        _shell = CreateShell();
        _shell.CloseRequested += OnShellCloseRequested;

        // Translate at open time (not in the static catalog) so it follows the current game language.
        _shell.SetTitle(Autoload.GameLocale.Tr(descriptor.TitleLocaleKey));
        _shell.SetContent(descriptor.InstantiateContent());

        _openPanelId = descriptor.Id;
        _lastOpenedId = descriptor.Id;
        if (EmbedsAcrossMainScreen(descriptor.Id))
        {
            _openSize = SlidePanelSize.FullScreen;
            _openRegion = OverlayRegion.FullScreen;
        }
        else
        {
            _openSize = descriptor.Size;
            _openRegion = _layout.ResolveSlideOverlayRegion(descriptor.Size);
        }
        OpenStateChanged?.Invoke();

        _layout.ShowOverlay(_openRegion, _shell);
        _shell.CallDeferred(SlidePanelShell.MethodName.PlayTransitionIn);
    }

    /// <summary>Re-parents the open panel shell if the HUD host changed (mobile vs embedded).</summary>
    public void SyncEmbeddedHost()
    {
        if (_openPanelId == null || _shell == null || !GodotObject.IsInstanceValid(_shell))
        {
            return;
        }

        OverlayRegion region;
        if (EmbedsAcrossMainScreen(_openPanelId))
        {
            region = OverlayRegion.FullScreen;
            _openSize = SlidePanelSize.FullScreen;
        }
        else if (_openSize is { } size)
        {
            region = _layout.ResolveSlideOverlayRegion(size);
        }
        else
        {
            return;
        }

        _openRegion = region;
        _layout.PlaceEmbeddedPanel(region, _shell);
    }

    public void Hide(bool immediate = false, bool notifyStateChanged = true)
    {
        // Tear down embedded overlay + native windows.
        if (_openPanelId != null)
        {
            CloseEmbedded(immediate, notifyStateChanged);
        }

        if (_native)
        {
            HideAllNative();
        }
    }

    /// <summary>Closes the embedded overlay panel.</summary>
    private void CloseEmbedded(bool immediate, bool notifyStateChanged = true)
    {
        if (_openPanelId == null || _shell == null)
        {
            return;
        }

        // Closing is already in progress (animating out): re-entrant close paths must not re-request it.
        if (_isHiding)
        {
            return;
        }

        var shell = _shell;
        var region = _openRegion;
        var closingId = _openPanelId;

        shell.CloseRequested -= OnShellCloseRequested;
        _shell = null;
        _openPanelId = null;
        _openSize = null;
        if (_lastOpenedId == closingId)
        {
            _lastOpenedId = _openOrder.Count > 0 ? _openOrder[^1] : null;
        }

        _hideTween?.Kill();

        if (immediate || !GodotObject.IsInstanceValid(shell))
        {
            FinishHide(shell, region, notifyStateChanged);
            return;
        }

        _isHiding = true;
        _hideTween = SlidePanelTransitions.PlayOut(shell, () =>
        {
            _isHiding = false;
            _hideTween = null;
            FinishHide(shell, region, notifyStateChanged: true);
        });
    }

    /// <summary>Closes the given panel if it is open (native window or embedded overlay).</summary>
    public void Hide(string panelId)
    {
        if (_openPanelId == panelId)
        {
            CloseEmbedded(immediate: false);
            return;
        }

        if (_native)
        {
            CloseNative(panelId);
        }
    }

    /// <summary>
    /// Closes the embedded overlay panel (if one is open). Native standalone panels are left
    /// untouched — use this for events tied to the main screen, like map transitions.
    /// </summary>
    public void HideIfOccluding()
    {
        if (_openPanelId == null)
        {
            return;
        }

        CloseEmbedded(immediate: false);
    }

    /// <summary>
    /// Back-button handler: closes one open panel. Prefers the embedded overlay, otherwise the most
    /// recently opened native window. Returns false when no panel is open, so the caller can pass
    /// the keystroke through.
    /// </summary>
    public bool TryHideOne()
    {
        if (_openPanelId != null && !_isHiding)
        {
            // The panel asked to stay open (e.g. an unsaved form was blocking) — Escape retries
            // its close request instead of tearing the panel down.
            if (TryConsumeClose(_shell))
            {
                return true;
            }

            CloseEmbedded(immediate: false);
            return true;
        }

        if (!_native)
        {
            return false;
        }

        if (_openOrder.Count == 0)
        {
            return false;
        }

        var id = _openOrder[^1];
        CloseNative(id);
        return true;
    }

    private static SlidePanelShell CreateShell()
    {
        var shell = new SlidePanelShell();
        return shell;
    }

    // ----- Native per-panel windows -----

    private void ShowNative(SlidePanelDescriptor descriptor)
    {
        if (_windows.TryGetValue(descriptor.Id, out var existing))
        {
            _openOrder.Remove(descriptor.Id);
            _openOrder.Add(descriptor.Id);
            _lastOpenedId = descriptor.Id;
            if (GodotObject.IsInstanceValid(existing))
            {
                existing.GrabFocus();
            }

            OpenStateChanged?.Invoke();
            return;
        }

        var title = Autoload.GameLocale.Tr(descriptor.TitleLocaleKey);
        var shell = CreateShell();
        shell.SetTitle(title);
        shell.SetContent(descriptor.InstantiateContent());

        var root = _layout.GetTree().Root;
        var placement = DesktopSlideWindow.ComputePlacement(
            descriptor.Id,
            descriptor.Size,
            _windows.Count,
            root);
        var window = new DesktopSlideWindow();
        window.Setup(shell, title, placement, descriptor.Id);
        var id = descriptor.Id;
        shell.CloseRequested += () => CloseNative(id);
        window.CloseRequested += () => CloseNative(id);

        root.AddChild(window);
        window.Open();

        _windows[id] = window;
        _openOrder.Add(id);
        _lastOpenedId = id;
        OpenStateChanged?.Invoke();
    }

    private void CloseNative(string panelId)
    {
        // The panel asked to stay open (unsaved guild edits, etc.): Escape / the X button goes
        // through the same request instead of tearing the window down under the player.
        if (_windows.TryGetValue(panelId, out var wanted) && TryConsumeClose(wanted.Shell))
        {
            return;
        }

        if (!_windows.Remove(panelId, out var window))
        {
            return;
        }

        _openOrder.Remove(panelId);
        if (_lastOpenedId == panelId)
        {
            _lastOpenedId = _openPanelId ?? (_openOrder.Count > 0 ? _openOrder[^1] : null);
        }

        if (GodotObject.IsInstanceValid(window))
        {
            window.QueueFree();
        }

        OpenStateChanged?.Invoke();
    }

    private void HideAllNative()
    {
        if (_windows.Count == 0)
        {
            return;
        }

        var windows = new DesktopSlideWindow[_windows.Count];
        _windows.Values.CopyTo(windows, 0);
        _windows.Clear();
        _openOrder.Clear();
        _lastOpenedId = null;

        foreach (var window in windows)
        {
            if (GodotObject.IsInstanceValid(window))
            {
                window.QueueFree();
            }
        }

        OpenStateChanged?.Invoke();
    }

    /// <summary>
    /// Asks the panel whether it consumes the close request: true means the panel kept itself
    /// open (e.g. unsaved guild edits), so the host must not close it.
    /// </summary>
    private static bool TryConsumeClose(SlidePanelShell shell)
    {
        return shell?.ContentControl is IConsumesPanelClose handler && handler.TryConsumeClose();
    }

    private void OnShellCloseRequested()
    {
        if (TryConsumeClose(_shell))
        {
            return;
        }

        CloseEmbedded(immediate: false);
    }

    private void FinishHide(SlidePanelShell shell, OverlayRegion region, bool notifyStateChanged)
    {
        if (GodotObject.IsInstanceValid(shell))
        {
            shell.QueueFree();
        }

        _layout.HideOverlay(region);

        if (notifyStateChanged)
        {
            OpenStateChanged?.Invoke();
        }
    }
}
