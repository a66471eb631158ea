/*
 * Shows a slide-puzzle captcha when the server asks for one, lets the player set the piece
 * position, and sends that position back encrypted. OpenFromServer lazily creates one shared
 * window under the tree root, and BeginPuzzle rebuilds the puzzle, uploads its pixels, and then
 * either shows the window or holds it back while combat lasts. A piece drag starts in the
 * picture's own GUI input, continues through the window-wide _Input so it keeps going off the
 * picture, and ends on release, when _Process sees the button is up, or on any close path. Every
 * move from the piece or the slider goes through MovePiece, which clamps, syncs the slider,
 * repaints and re-uploads the image. World and locale events hide, re-present or retext the
 * window.
 */
using Godot;
using BeldeVex.Autoload;
using BeldeVex.Domain;
using BeldeVex.Network;
using BeldeVex.UI;

namespace BeldeVex.UI;

// Drag-to-fit puzzle: the player moves the piece over the picture, or with the slider below it,
// and confirms; the chosen position is encrypted and sent to the server as the "capr" command.
public partial class SlideCaptchaWindow : Window
{
    private const int DialogWidth = 480;
    private const int DialogHeight = 520;
    private const int ContentPadding = 16;
    private const int SectionGap = 12;
    private const float ActionButtonHeight = 48;
    private const int ActionButtonFontSize = 15;
    private const int PromptFontSize = 16;
    private static readonly Color PromptColor = new(0.93f, 0.90f, 0.82f);

    /// <summary>
    /// Single window reused across server requests; cleared in _ExitTree only when this instance is
    /// the one leaving.
    /// </summary>
    private static SlideCaptchaWindow _instance;

    /// <summary>
    /// Handed to the puzzle on every rebuild and every repaint.
    /// </summary>
    private readonly System.Random _random = new();
    /// <summary>
    /// Source of the Ready flag, the current SlideX and the View pixel buffer that UploadView
    /// copies into _viewImage.
    /// </summary>
    private readonly SlideCaptchaPuzzle _puzzle = new();
    private WorldState _world;
    private PopupFrameShell _frameShell;
    private Label _prompt;
    private TextureRect _scene;
    private SlideCaptchaSlider _slider;
    private StandardButton _confirm;
    private Image _viewImage;
    private ImageTexture _texture;

    /// <summary>
    /// Last combat state seen, so OnCombatStateChanged reacts only to real transitions.
    /// </summary>
    private bool _inCombat;
    /// <summary>
    /// True while a puzzle waits to be shown; BeginPuzzle sets it, Submit, Dismiss and session
    /// reset clear it, and the end of combat presents the window only while it is set.
    /// </summary>
    private bool _waitShow;
    private bool _pieceDragging;
    /// <summary>
    /// Distance from the piece's left edge to the grab point, so the piece does not jump under the
    /// pointer: SlideX 100 grabbed at x 120 gives 20, and a later pointer at x 150 moves the piece
    /// to 130.
    /// </summary>
    private int _grabX;
    /// <summary>
    /// Set once any puzzle has been offered, so a locale change rewrites the prompt only when there
    /// is a puzzle to describe.
    /// </summary>
    private bool _offered;
    /// <summary>
    /// Set after a successful send or a session reset; blocks drags, slider moves and resubmits
    /// until the next BeginPuzzle clears it.
    /// </summary>
    private bool _sent;

    public static void OpenFromServer(int targetX)
    {
        // Does nothing when no window can be created.
        EnsureInstance()?.BeginPuzzle(targetX);
    }

    /// <summary>
    /// Returns the live instance or creates one under the tree root, returning null when the
    /// session or its tree is gone; adding the child to the live tree runs _Ready, which builds the
    /// controls that BeginPuzzle then uses.
    /// </summary>
    private static SlideCaptchaWindow EnsureInstance()
    {
        if (_instance != null && GodotObject.IsInstanceValid(_instance))
        {
            return _instance;
        }

        if (GameSession.Instance == null || !GodotObject.IsInstanceValid(GameSession.Instance))
        {
            return null;
        }

        Window parent = GameSession.Instance.GetTree()?.Root;
        if (parent == null)
        {
            return null;
        }

        SlideCaptchaWindow window = new();
        parent.AddChild(window);
        _instance = window;
        return window;
    }

    public override void _EnterTree()
    {
        // Starts hidden so the window appears only through Present.
        Visible = false;
    }

    public override void _Ready()
    {
        _world = GameSession.Instance.World;
        // Captured at creation so the first change event is compared against the real starting
        // state.
        _inCombat = _world.InCombat;
        _world.CombatStateChanged += OnCombatStateChanged;
        _world.SessionReset += OnSessionReset;
        if (GameLocale.Instance != null)
        {
            GameLocale.Instance.LocaleChanged += OnLocaleChanged;
        }

        BuildWindow();
        // Both the window's own close request and the frame's close button go to Dismiss, which
        // hides without sending.
        CloseRequested += Dismiss;
        _frameShell.CloseRequested += Dismiss;
    }

    public override void _ExitTree()
    {
        // Unhooks from the world and locale objects so they stop calling into a window that has
        // left the tree.
        if (_world != null)
        {
            _world.CombatStateChanged -= OnCombatStateChanged;
            _world.SessionReset -= OnSessionReset;
        }

        if (GameLocale.Instance != null)
        {
            GameLocale.Instance.LocaleChanged -= OnLocaleChanged;
        }

        if (_instance == this)
        {
            _instance = null;
        }

        base._ExitTree();
    }

    /// <summary>
    /// _Input sees events anywhere in the window, so once a drag has begun the piece follows the
    /// pointer even outside the picture; mouse motion arrives in global coordinates, screen drags
    /// in viewport coordinates, and each is converted to picture pixels.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey key)
        {
            HandleKey(key);
        }
        else if (_pieceDragging)
        {
            if (@event is InputEventMouseMotion motion)
            {
                DragPiece(PixelFromGlobal(motion.GlobalPosition));
                GetViewport().SetInputAsHandled();
            }
            else if (@event is InputEventMouseButton button && !button.Pressed && button.ButtonIndex == MouseButton.Left)
            {
                EndPieceDrag();
                GetViewport().SetInputAsHandled();
            }
            else if (@event is InputEventScreenDrag drag)
            {
                DragPiece(PixelFromViewport(drag.Position));
                GetViewport().SetInputAsHandled();
            }
            else if (@event is InputEventScreenTouch touch && !touch.Pressed)
            {
                EndPieceDrag();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public override void _Process(double delta)
    {
        // Backup for a release the window never received: on pc builds, a drag whose left button
        // is no longer held is ended here each frame.
        if (_pieceDragging && OS.HasFeature("pc") && !Godot.Input.IsMouseButtonPressed(MouseButton.Left))
        {
            EndPieceDrag();
        }
    }

    private void BeginPuzzle(int targetX)
    {
        // Drops any drag left from a previous puzzle before its state is replaced.
        EndPieceDrag();
        _sent = false;
        // When Rebuild reports failure, slider and confirm stay disabled and the prompt shows the
        // no-images text.
        bool ready = _puzzle.Rebuild(targetX, _random);
        UploadView();
        _slider.SetValue(_puzzle.SlideX, false);
        _slider.Enabled = ready;
        _confirm.Enabled = ready;
        _offered = true;
        ApplyPrompt(ready);
        // Marked pending even in combat, so OnCombatStateChanged can present it once combat ends.
        _waitShow = true;
        if (_world.InCombat)
        {
            Hide();
        }
        else
        {
            Present();
        }
    }

    private void BuildWindow()
    {
        Unresizable = true;
        FramedPopupWindow.ApplyModal(this);
        MinSize = new Vector2I(DialogWidth, DialogHeight);
        Size = MinSize;

        _frameShell = FramedPopupWindow.Mount(this, "BeldeVex");
        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", ContentPadding);
        margin.AddThemeConstantOverride("margin_top", ContentPadding);
        margin.AddThemeConstantOverride("margin_right", ContentPadding);
        margin.AddThemeConstantOverride("margin_bottom", ContentPadding);
        _frameShell.SetContent(margin);

        VBoxContainer column = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        column.AddThemeConstantOverride("separation", SectionGap);
        margin.AddChild(column);

        _prompt = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _prompt.AddThemeFontSizeOverride("font_size", PromptFontSize);
        _prompt.AddThemeColorOverride("font_color", PromptColor);
        _prompt.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.45f));
        _prompt.AddThemeConstantOverride("shadow_offset_x", 1);
        _prompt.AddThemeConstantOverride("shadow_offset_y", 1);
        column.AddChild(_prompt);

        // Buffer size must equal the 300x200 picture control, because PixelFromLocal treats local
        // control coordinates as image pixels.
        _viewImage = Image.CreateEmpty(
            300,
            200,
            false,
            Image.Format.Rgba8);
        _texture = ImageTexture.CreateFromImage(_viewImage);
        _scene = new TextureRect
        {
            Texture = _texture,
            CustomMinimumSize = new Vector2(300, 200),
            Size = new Vector2(300, 200),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Stop,
            MouseDefaultCursorShape = Control.CursorShape.Arrow,
        };
        _scene.GuiInput += OnSceneGuiInput;
        _scene.MouseExited += OnSceneMouseExited;
        column.AddChild(CenterFixed(_scene, 300, 200));

        _slider = new SlideCaptchaSlider
        {
            CustomMinimumSize = new Vector2(300, 51),
            Size = new Vector2(300, 51),
            Enabled = false,
        };
        _slider.ValueChanged += OnSliderChanged;
        column.AddChild(CenterFixed(_slider, 300, 51));

        _confirm = new StandardButton
        {
            Text = GameLocale.Tr("CAPTCHA_DONE"),
            Variant = StandardButtonVariant.Green,
            FontSize = ActionButtonFontSize,
            ButtonHeight = ActionButtonHeight,
        };
        _confirm.Pressed += Submit;
        HBoxContainer buttonRow = new()
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        buttonRow.AddChild(_confirm);
        column.AddChild(buttonRow);
        // Confirm stays off until BeginPuzzle finds a ready puzzle.
        _confirm.Enabled = false;
    }

    // Center-aligned container with a fixed size, since neither control knows its own outer box.
    private static CenterContainer CenterFixed(Control child, float width, float height)
    {
        CenterContainer box = new()
        {
            CustomMinimumSize = new Vector2(width, height),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        // The child keeps the same minimum size so the centering box cannot shrink it.
        child.CustomMinimumSize = new Vector2(width, height);
        box.AddChild(child);
        return box;
    }

    /// <summary>
    /// Drags start here, only on presses inside the picture; motion without a drag just updates the
    /// hover cursor, and screen drags count only once a drag is active.
    /// </summary>
    private void OnSceneGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton button when button.ButtonIndex == MouseButton.Left:
                if (button.Pressed)
                {
                    TryBeginPieceDrag(PixelFromLocal(button.Position));
                }
                else
                {
                    EndPieceDrag();
                }

                _scene.AcceptEvent();
                break;
            case InputEventMouseMotion motion:
                Vector2I pixel = PixelFromLocal(motion.Position);
                if (_pieceDragging)
                {
                    DragPiece(pixel);
                }
                else
                {
                    UpdateCursor(pixel);
                }

                break;
            case InputEventScreenTouch touch:
                Vector2I touchPixel = PixelFromLocal(touch.Position);
                if (touch.Pressed)
                {
                    TryBeginPieceDrag(touchPixel);
                }
                else
                {
                    EndPieceDrag();
                }

                _scene.AcceptEvent();
                break;
            case InputEventScreenDrag drag when _pieceDragging:
                DragPiece(PixelFromLocal(drag.Position));
                _scene.AcceptEvent();
                break;
        }
    }

    private void OnSceneMouseExited()
    {
        if (!_pieceDragging)
        {
            _scene.MouseDefaultCursorShape = Control.CursorShape.Arrow;
        }
    }

    /// <summary>
    /// Hit area is the 48-pixel-wide piece starting at SlideX, rows 68 through 131: with SlideX
    /// 100, x from 100 to 147 starts a drag and x 148 does not.
    /// </summary>
    private void TryBeginPieceDrag(Vector2I pixel)
    {
        if (!_puzzle.Ready || _sent || _pieceDragging)
        {
            return;
        }

        if (pixel.X < _puzzle.SlideX || pixel.X >= _puzzle.SlideX + 48)
        {
            return;
        }

        if (pixel.Y < 68 || pixel.Y >= 132)
        {
            return;
        }

        _pieceDragging = true;
        _grabX = pixel.X - _puzzle.SlideX;
        // The slider's own grab stays off for the whole gesture, so a drag onto it moves the piece
        // rather than starting a competing handle drag.
        _slider.InputSuspended = true;
        _scene.MouseDefaultCursorShape = Control.CursorShape.Hsize;
        if (OS.HasFeature("pc"))
        {
            DisplayServer.CursorSetShape(DisplayServer.CursorShape.Hsize);
        }
    }

    private void DragPiece(Vector2I pixel)
    {
        if (!_pieceDragging)
        {
            return;
        }

        MovePiece(pixel.X - _grabX);
    }

    /// <summary>
    /// Returns early when no drag is active, so every close and reset path can call it
    /// unconditionally.
    /// </summary>
    private void EndPieceDrag()
    {
        if (!_pieceDragging)
        {
            return;
        }

        _pieceDragging = false;
        _slider.InputSuspended = false;
        if (OS.HasFeature("pc"))
        {
            DisplayServer.CursorSetShape(DisplayServer.CursorShape.Arrow);
        }

        if (GodotObject.IsInstanceValid(_scene))
        {
            // Re-evaluates hover at the current mouse position, since the pointer may have been
            // released over or away from the piece.
            UpdateCursor(PixelFromGlobal(_scene.GetGlobalMousePosition()));
        }
    }

    private void UpdateCursor(Vector2I pixel)
    {
        if (!GodotObject.IsInstanceValid(_scene) || _pieceDragging)
        {
            return;
        }

        // Same rectangle as the drag hit test in TryBeginPieceDrag.
        bool overPiece = _puzzle.Ready
            && pixel.X >= _puzzle.SlideX
            && pixel.X < _puzzle.SlideX + 48
            && pixel.Y >= 68
            && pixel.Y < 132;
        _scene.MouseDefaultCursorShape = overPiece ? Control.CursorShape.Hsize : Control.CursorShape.Arrow;
    }

    private void OnSliderChanged(int value)
    {
        // Ignored during a piece drag, where the piece drives the slider rather than the reverse.
        if (_pieceDragging || !_puzzle.Ready || _sent)
        {
            return;
        }

        // fromSlider keeps MovePiece from writing the value back to the slider that produced it.
        MovePiece(value, fromSlider: true);
    }

    private void MovePiece(int x, bool fromSlider = false)
    {
        if (!_puzzle.Ready || _sent)
        {
            return;
        }

        // Every source of movement is clamped here, and an unchanged position skips the repaint.
        x = SlideCaptchaMath.ClampSlide(x);
        if (x == _puzzle.SlideX)
        {
            return;
        }

        // SlideX must be updated before Paint so the repainted view shows the new position.
        _puzzle.SlideX = x;
        if (!fromSlider)
        {
            _slider.SetValue(x, false);
        }

        _puzzle.Paint(_random);
        UploadView();
    }

    private void UploadView()
    {
        // Overwrites the existing image and updates the same texture object the TextureRect
        // already shows.
        _viewImage.SetData(
            300,
            200,
            false,
            Image.Format.Rgba8,
            _puzzle.View);
        _texture.Update(_viewImage);
    }

    private void Submit()
    {
        if (!_puzzle.Ready || _sent || !_confirm.Enabled)
        {
            return;
        }

        // Invariant culture keeps the number's text independent of the player's culture settings.
        string enc = PersIdCrypto.TryEncryptBase64(_puzzle.SlideX.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // An empty encryption result or a refused command leaves the puzzle open and unsent, so
        // the player can confirm again.
        if (string.IsNullOrEmpty(enc))
        {
            return;
        }

        if (!GameSession.Instance.ConnectDialog.AddCommand("capr", enc))
        {
            return;
        }

        // The puzzle locks only after the command is accepted.
        _sent = true;
        _waitShow = false;
        _confirm.Enabled = false;
        _slider.Enabled = false;
        EndPieceDrag();
        Hide();
    }

    private void Dismiss()
    {
        // Clearing _waitShow keeps the end of combat from reopening a dismissed puzzle; _sent
        // stays false, so a later BeginPuzzle is still the only way back.
        _waitShow = false;
        EndPieceDrag();
        Hide();
    }

    private void HandleKey(InputEventKey key)
    {
        if (!Visible || !key.Pressed)
        {
            return;
        }

        // Held-key repeats are swallowed so one long press cannot submit or dismiss twice.
        if (key.Echo)
        {
            GetViewport().SetInputAsHandled();
            return;
        }

        switch (key.Keycode)
        {
            case Key.Enter:
            case Key.KpEnter:
                if (_confirm.Enabled)
                {
                    Submit();
                }

                break;
            case Key.Escape:
                Dismiss();
                break;
        }

        // Every pressed key is consumed while the window is visible, not only Enter and Escape.
        GetViewport().SetInputAsHandled();
    }

    private void OnCombatStateChanged()
    {
        bool combat = _world.InCombat;
        // Duplicate notifications with an unchanged state are skipped.
        if (combat == _inCombat)
        {
            return;
        }

        _inCombat = combat;
        if (combat)
        {
            // Dragging is suspended for the transition. An open puzzle surfaces once combat ends.
            EndPieceDrag();
            if (Visible)
            {
                Hide();
            }
        }
        else if (_waitShow)
        {
            Present();
        }
    }

    private void OnSessionReset()
    {
        // Marking the puzzle sent stops any stale position from being moved or submitted after a
        // reset; clearing _offered stops locale updates.
        _waitShow = false;
        _offered = false;
        _sent = true;
        EndPieceDrag();
        Hide();
    }

    private void OnLocaleChanged()
    {
        if (_offered)
        {
            ApplyPrompt(_puzzle.Ready);
        }
    }

    private void ApplyPrompt(bool ready)
    {
        _prompt.Text = ready ? GameLocale.Tr("CAPTCHA_PROMPT") : GameLocale.Tr("CAPTCHA_NO_IMAGES");
        // The colour and button text are reapplied alongside the prompt so a locale change
        // refreshes all three.
        _prompt.AddThemeColorOverride("font_color", PromptColor);
        _confirm.Text = GameLocale.Tr("CAPTCHA_DONE");
    }

    private void Present()
    {
        // Popping up only when hidden keeps an already visible window where it is.
        if (!Visible)
        {
            FramedPopupWindow.PopupCenteredClamped(this, DialogWidth, DialogHeight);
        }

        // Layout refresh and focus wait for the deferred call, after the popup has been processed.
        Callable.From(FinishPresent).CallDeferred();
    }

    private void FinishPresent()
    {
        // The window may have been hidden or freed before the deferred call runs.
        if (!GodotObject.IsInstanceValid(this) || !Visible)
        {
            return;
        }

        if (GodotObject.IsInstanceValid(_frameShell))
        {
            _frameShell.RefreshLayout();
        }

        GrabFocus();
    }

    private static Vector2I PixelFromLocal(Vector2 local)
    {
        // Flooring rather than truncating maps -0.5 to -1, so a point just left of the picture
        // stays outside the piece's column range instead of landing on column 0.
        return new Vector2I(Mathf.FloorToInt(local.X), Mathf.FloorToInt(local.Y));
    }

    private Vector2I PixelFromGlobal(Vector2 global)
    {
        // Inverting the picture's canvas transform maps a global point into picture-local
        // coordinates.
        return PixelFromLocal(_scene.GetGlobalTransformWithCanvas().AffineInverse() * global);
    }

    private Vector2I PixelFromViewport(Vector2 viewportPosition)
    {
        // Viewport positions pass through the canvas transform first so they share the global
        // space PixelFromGlobal expects.
        Vector2 global = GetCanvasTransform() * viewportPosition;
        return PixelFromGlobal(global);
    }
}
