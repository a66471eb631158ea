/*
 * Each frame, a singleton CanvasLayer decides whether the pointer counts as a mouse, finds the
 * window and Control under the desktop cursor, and walks up the hovered control's ancestors for
 * hint content, showing it on one shared HintCard. The card moves between the controller and a
 * per-window layer, and it is sent back here when that layer leaves the tree. _anchorId and
 * _signature record what is on screen, so later frames over the same content leave the card where
 * it is. Every hide path clears them.
 */
using Godot;

namespace BeldeVex.UI;

/// <summary>
/// Tooltip renderer. It keeps one detached card on CanvasLayer 120, visible
/// only while a hint resolves, and drives it from one polling point in order:
/// topmost window -> hovered Control -> nearest IHintSource ->
/// HintAnchors.TryBuild -> plain TooltipText.
/// </summary>
public partial class HintController : CanvasLayer
{
    public static HintController Instance { get; private set; }

    private HintCard _card;
    private ulong _anchorId;
    private string _signature = "";
    /// <summary>
    /// Static, so Push and Pop work without an instance. Calls nest: hints stay suppressed until
    /// every Push has a matching Pop.
    /// </summary>
    private static int _hoverSuppress;
    private bool _pointerIsMouse;
    /// <summary>
    /// Set by touch events and cleared in each _Process, so mouse motion that arrives after a touch
    /// in the same frame does not count as a mouse.
    /// </summary>
    private bool _sawTouch;

    public static bool HoverSuppressed => _hoverSuppress > 0;

    public static void PushHoverSuppress()
    {
        _hoverSuppress++;
        // Hides at once rather than waiting for the next _Process to notice the suppression.
        Instance?.HideCard();
    }

    public static void PopHoverSuppress()
    {
        if (_hoverSuppress > 0)
            _hoverSuppress--;
    }

    public override void _Ready()
    {
        Instance = this;
        Layer = 120;
        SetProcessInput(true);
        EnsureCard();
    }

    public override void _ExitTree()
    {
        // Clears only if this is still the registered instance, so it never wipes a newer
        // controller that already set Instance in its own _Ready.
        if (ReferenceEquals(Instance, this))
            Instance = null;
    }

    public override void _Input(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventScreenTouch or InputEventScreenDrag:
                _sawTouch = true;
                _pointerIsMouse = false;
                HideCard();
                break;
            case InputEventMouseMotion when !_sawTouch:
                _pointerIsMouse = true;
                break;
        }
    }

    public override void _Process(double delta)
    {
        // A touch since the last frame wins, even over mouse motion that arrived before it in that
        // frame.
        if (_sawTouch)
            _pointerIsMouse = false;
        _sawTouch = false;
        // On desktop platforms a mouse pointer is assumed even without a motion event.
        if (UiMetrics.IsDesktopPcPlatform() && !_pointerIsMouse)
            _pointerIsMouse = true;
        if (!IsInsideTree() || HoverSuppressed || !_pointerIsMouse)
        {
            HideCard();
            return;
        }
        EnsureCard();
        var tree = GetTree();
        if (tree == null)
        {
            HideCard();
            return;
        }

        var desktopMouse = DisplayServer.MouseGetPosition();
        // Falls back to the main window when no child window is found under the cursor.
        var window = CrossWindowDrag.TopWindowAt(tree.Root, desktopMouse) ?? tree.Root;
        if (!CrossWindowDrag.TryMouseCanvas(window, out var canvas))
        {
            HideCard();
            return;
        }

        var hovered = window.GuiGetHoveredControl();
        if (hovered == null || !ShowFor(hovered, canvas, window))
            HideCard();
    }

    /// <summary>Direct document display in the main window.</summary>
    public void ShowDocument(HintDocument document, Vector2 viewportPosition)
    {
        var window = GetTree()?.Root;
        if (window == null)
            return;
        // Anchor id 0 never matches in Present, so each call places the card at the given position
        // again.
        Present(document, 0, viewportPosition, window);
    }

    private bool ShowFor(Control hovered, Vector2 canvas, Window window)
    {
        for (Node node = hovered; node != null; node = node.GetParent())
        {
            // The nearest IHintSource ends the walk. If it builds nothing, the result is false and
            // no ancestor above it, nor its own TooltipText, is tried.
            if (node is IHintSource source && node is Control sourceControl)
            {
                if (source.TryBuildHint(sourceControl.GetLocalMousePosition(), out var document)
                    && document.Pieces.Count > 0)
                {
                    Present(document, sourceControl.GetInstanceId(), canvas, window);
                    return true;
                }
                return false;
            }
            if (node is not Control control)
                continue;
            if (HintAnchors.TryBuild(control, out var built))
            {
                Present(built, control.GetInstanceId(), canvas, window);
                return true;
            }
            if (!string.IsNullOrWhiteSpace(control.TooltipText))
            {
                // The optional ds_hint_nick meta flag defaults to false when absent.
                var nick = control.HasMeta("ds_hint_nick") && control.GetMeta("ds_hint_nick").AsBool();
                var plain = HintText.Plain(control.TooltipText, nick);
                if (plain.Pieces.Count > 0)
                {
                    Present(plain, control.GetInstanceId(), canvas, window);
                    return true;
                }
            }
        }
        return false;
    }

    private void Present(HintDocument document, ulong anchorId, Vector2 anchor, Window window)
    {
        if (document.Pieces.Count == 0)
        {
            HideCard();
            return;
        }
        HostCard(window);
        // For example, hovering the same control with unchanged text keeps the card still on later
        // frames. If the text changes, the signature differs and the card jumps to the cursor
        // again.
        var keepPosition = anchorId != 0 && anchorId == _anchorId
            && document.Signature == _signature && GodotObject.IsInstanceValid(_card)
            && _card.Visible;
        // Place below reads _card.Size only after Apply has received the new document.
        _card.Apply(document);
        _card.Visible = true;
        _anchorId = anchorId;
        _signature = document.Signature;
        if (!keepPosition)
            _card.Position = Place(window, anchor, _card.Size);
    }

    private void EnsureCard()
    {
        if (GodotObject.IsInstanceValid(_card))
            return;
        _card = new HintCard { Visible = false };
        AddChild(_card);
        // A fresh card shows nothing, so the stale anchor and signature must not let Present keep
        // a position.
        _anchorId = 0;
        _signature = "";
    }

    /// <summary>
    /// The main window's card lives on HintController's own layer, while any
    /// child window hosts the card in its own local layer.
    /// </summary>
    private void HostCard(Window window)
    {
        EnsureCard();
        if (!GodotObject.IsInstanceValid(window))
            return;
        var layer = ReferenceEquals(window, GetTree()?.Root) ? (CanvasLayer)this : WindowHintLayer(window);
        if (!GodotObject.IsInstanceValid(layer) || ReferenceEquals(_card.GetParent(), layer))
            return;
        // The meta flag makes ReturnCardHome subscribe only once per layer, however often the card
        // visits it.
        if (!ReferenceEquals(layer, this) && !layer.HasMeta("ds_hint_home"))
        {
            layer.SetMeta("ds_hint_home", true);
            layer.TreeExiting += ReturnCardHome;
        }
        _card.Reparent(layer);
        CrossWindowDrag.Reveal(_card);
    }

    /// <summary>
    /// A child window's hint layer is leaving the tree while the card may still
    /// be hosted there: re-home the card to the controller, hidden, so the next
    /// hover over the main window shows a hint again.
    /// </summary>
    private void ReturnCardHome()
    {
        // Skipped while the controller itself is leaving the tree.
        if (!GodotObject.IsInstanceValid(_card) || !IsInsideTree())
            return;
        if (ReferenceEquals(_card.GetParent(), this))
            return;
        _card.Reparent(this);
        _card.Visible = false;
        _anchorId = 0;
        _signature = "";
    }

    private static CanvasLayer WindowHintLayer(Window window)
    {
        // Looked up by name, so each window gets at most one hint layer.
        var existing = window.GetNodeOrNull<CanvasLayer>("WindowHintLayer");
        if (existing != null)
            return existing;
        var layer = new CanvasLayer
        {
            Name = "WindowHintLayer",
            Layer = 120
        };
        window.AddChild(layer);
        return layer;
    }

    private void HideCard()
    {
        if (!GodotObject.IsInstanceValid(_card))
        {
            _anchorId = 0;
            _signature = "";
            return;
        }
        if (!_card.Visible)
            return;
        _card.Visible = false;
        _anchorId = 0;
        _signature = "";
    }

    private static Vector2 Place(Window window, Vector2 anchor, Vector2 size)
    {
        var viewport = window.GetVisibleRect().Size;
        var point = anchor + new Vector2(16, 16);
        // Example: viewport 800x600, anchor (700,100), card 200x80. The point starts at (716,116).
        // 916 exceeds 796, so X flips to 492. Y stays at 116 because 196 fits. The clamps leave
        // (492,116).
        if (point.X + size.X > viewport.X - 4)
            point.X = anchor.X - size.X - 8;
        if (point.Y + size.Y > viewport.Y - 4)
            point.Y = anchor.Y - size.Y - 8;
        // Max(4, …) keeps the upper bound from falling below the lower one, so a card wider or
        // taller than the viewport is pinned at 4.
        point.X = Mathf.Clamp(point.X, 4, Mathf.Max(4, viewport.X - size.X - 4));
        point.Y = Mathf.Clamp(point.Y, 4, Mathf.Max(4, viewport.Y - size.Y - 4));
        return point;
    }
}
