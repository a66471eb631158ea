/*
 * Draws a horizontal quantity slider from three stacked texture layers (track, progress fill and
 * handle) and turns the pointer position into an unsigned integer between a minimum and a maximum.
 * A press arrives through _GuiInput and starts a drag. While the drag lasts, _Input follows mouse
 * motion and screen drags anywhere in the viewport, and it ends the drag on release. Each value
 * change goes through SetValue, which clamps the value, repositions the layers with ApplyLayout
 * and can raise ValueChanged. All sizes are design-pixel constants times a sprite scale: the
 * smaller of the popup scale and the width divided by 425.
 */
using Godot;
using System;

namespace BeldeVex.UI
{
    public partial class FormQuantitySlider : Control
    {
        /// <summary>
        /// These sizes are in unscaled design pixels; each rendered size is one of them multiplied
        /// by GetSpriteScale's result.
        /// </summary>
        private const float DesignTrackWidth = 425f;
        private const float DesignTrackHeight = 18f;
        private const float DesignHandlerWidth = 39f;
        private const float DesignHandlerHeight = 51f;
        private const float DesignProgressHeight = 2f;
        private const float DesignProgressLeftInset = 8f;

        private TextureRect _background;
        private TextureRect _progress;
        private TextureRect _handler;
        /// <summary>
        /// Every setter keeps the minimum at least 1 and the maximum at or above the minimum, so
        /// ClampValue never gets an inverted range.
        /// </summary>
        private uint _minValue = 1;
        private uint _maxValue = 1;
        private uint _value = 1;
        private bool _dragging;
        private bool _handlerHovered;

        /// <summary>
        /// This is static, so all sliders share it. It is set on press and cleared on release, or
        /// when a dragging slider leaves the tree.
        /// </summary>
        public static bool IsDragActive { get; private set; }

        public event Action<uint> ValueChanged;

        public uint MinValue
        {
            get => _minValue;
            set
            {
                // A minimum above the current maximum raises the maximum too: Min=10 with Max=5
                // gives 10..10. SetValue with emit false then re-clamps the value without raising
                // ValueChanged.
                _minValue = Math.Max(1, value);
                _maxValue = Math.Max(_minValue, _maxValue);
                SetValue(_value, false);
            }
        }

        public uint MaxValue
        {
            get => _maxValue;
            set
            {
                // A maximum below the minimum collapses to the minimum.
                _maxValue = Math.Max(_minValue, value);
                SetValue(_value, false);
            }
        }

        public uint Value => _value;

        public override void _Ready()
        {
            var popupScale = PortraitUi.PopupScale(this);
            ApplyMinimumHeight(popupScale);
            // Stop keeps presses on this control for _GuiInput instead of passing them to controls
            // behind it.
            MouseFilter = MouseFilterEnum.Stop;
            FocusMode = FocusModeEnum.None;
            MouseDefaultCursorShape = CursorShape.PointingHand;

            // Z indices 0, 1 and 2 stack the track, fill and handle. CreateLayer makes each layer
            // ignore the mouse, so input lands on the slider itself.
            _background = CreateLayer(SliderTextures.Background, 0);
            AddChild(_background);

            _progress = CreateLayer(SliderTextures.Progress, 1);
            AddChild(_progress);

            _handler = CreateLayer(SliderTextures.Handler, 2);
            AddChild(_handler);

            // Size may not be final during _Ready, so the first layout is deferred; Resized keeps
            // the layers in step after that.
            Resized += ApplyLayout;
            CallDeferred(MethodName.ApplyLayout);
        }

        public override void _ExitTree()
        {
            // Clearing the shared flag here stops a slider that leaves the tree mid-drag from
            // leaving IsDragActive set.
            if (!_dragging)
                return;

            _dragging = false;
            IsDragActive = false;
        }

        public override void _Input(InputEvent @event)
        {
            // _Input sees events before GUI routing, so a drag keeps tracking after the pointer
            // leaves the control's rectangle.
            if (!_dragging)
                return;

            switch (@event)
            {
                case InputEventMouseMotion motion:
                    // GlobalPosition of mouse motion is already in canvas space. A screen drag's
                    // Position is in viewport space and goes through the canvas transform first.
                    UpdateFromCanvasPoint(motion.GlobalPosition);
                    GetViewport().SetInputAsHandled();
                    break;
                case InputEventScreenDrag drag:
                    UpdateFromViewportPoint(drag.Position);
                    GetViewport().SetInputAsHandled();
                    break;
                // A left-button release or any touch release ends the drag; both cases share one
                // body.
                case InputEventMouseButton mouseButton when !mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.Left:
                case InputEventScreenTouch screenTouch when !screenTouch.Pressed:
                    _dragging = false;
                    IsDragActive = false;
                    // This relayout swaps the handle texture back to the normal one unless the
                    // slider is still hovered.
                    ApplyLayout();
                    GetViewport().SetInputAsHandled();
                    break;
            }
        }

        /// <summary>
        /// Applies the same clamping as the MinValue and MaxValue setters to both bounds at once,
        /// then re-clamps the value once without raising ValueChanged.
        /// </summary>
        public void SetRange(uint minValue, uint maxValue)
        {
            _minValue = Math.Max(1, minValue);
            _maxValue = Math.Max(_minValue, maxValue);
            SetValue(_value, false);
        }

        public void SetValue(uint value, bool emit = true, bool animate = false)
        {
            var nextValue = ClampValue(value);
            // With emit false and no change, only the layout refreshes. With emit true,
            // ValueChanged fires even when the value did not change.
            if (nextValue == _value && !emit)
            {
                ApplyLayout();
                return;
            }

            _value = nextValue;
            ApplyLayout();
            if (emit)
                ValueChanged?.Invoke(_value);
        }

        public override void _GuiInput(InputEvent @event)
        {
            switch (@event)
            {
                case InputEventMouseButton mouseButton when mouseButton.ButtonIndex == MouseButton.Left:
                    HandlePress(mouseButton.Pressed, mouseButton.Position.X);
                    AcceptEvent();
                    break;
                case InputEventScreenTouch screenTouch:
                    HandlePress(screenTouch.Pressed, screenTouch.Position.X);
                    AcceptEvent();
                    break;
                case InputEventScreenDrag screenDrag when _dragging:
                    UpdateFromLocalX(screenDrag.Position.X);
                    AcceptEvent();
                    break;
            }
        }

        private void HandlePress(bool pressed, float localX)
        {
            // A press jumps the value straight to the pointer position before any motion.
            if (pressed)
            {
                _dragging = true;
                IsDragActive = true;
                UpdateFromLocalX(localX);
                return;
            }

            _dragging = false;
            IsDragActive = false;
            ApplyLayout();
        }

        private void UpdateFromCanvasPoint(Vector2 canvasPoint)
        {
            // The inverse of the control's canvas transform maps a canvas point into local
            // coordinates.
            var localPoint = GetGlobalTransformWithCanvas().AffineInverse() * canvasPoint;
            UpdateFromLocalX(localPoint.X);
        }

        private void UpdateFromViewportPoint(Vector2 viewportPoint)
        {
            var canvasPoint = GetViewport().GetCanvasTransform() * viewportPoint;
            UpdateFromCanvasPoint(canvasPoint);
        }

        private void UpdateFromLocalX(float localX)
        {
            // A range with a single value has nothing to pick, so pointer input is ignored.
            if (_maxValue <= _minValue)
                return;

            var track = GetTrackRect();
            if (track.Size.X <= 0)
                return;

            // Example: width 425 at popup scale 1 gives a 39-wide handle and a range of 0..386.
            // x=193 gives ratio 0.5, and for 1..9 that is 1+round(4)=5. At x=425 the ratio is
            // about 1.1, giving 10, which SetValue clamps to 9.
            var clampedX = Mathf.Clamp(localX, track.Position.X, track.End.X);
            var handlerRange = GetHandlerRectRange();
            var ratio = handlerRange.Size.X <= 0 ? 0f : (clampedX - handlerRange.Position.X) / handlerRange.Size.X;
            var range = _maxValue - _minValue;
            var nextValue = _minValue + (uint)Math.Round(ratio * range);
            SetValue(nextValue, true);
        }

        private uint ClampValue(uint value)
        {
            return Math.Clamp(value, _minValue, _maxValue);
        }

        private void ApplyLayout()
        {
            // The layers exist only after _Ready, so an earlier call does nothing.
            if (!GodotObject.IsInstanceValid(_background))
                return;

            var popupScale = PortraitUi.PopupScale(this);
            ApplyMinimumHeight(popupScale);

            var size = Size;
            // Before the first layout pass Size can be zero, so the minimum size is used instead.
            if (size.X <= 0 || size.Y <= 0)
                size = CustomMinimumSize;
            if (size.X <= 0)
                return;

            // Example: width 212.5 at popup scale 1 gives sprite scale 0.5, a track 9 high and a
            // handle 19.5 by 25.5.
            var spriteScale = GetSpriteScale(size.X, popupScale);
            var trackHeight = DesignTrackHeight * spriteScale;
            var handlerWidth = DesignHandlerWidth * spriteScale;
            var handlerHeight = DesignHandlerHeight * spriteScale;
            // Held to at least 1 pixel so the fill line never disappears at small scales.
            var progressHeight = Mathf.Max(1f, DesignProgressHeight * spriteScale);

            var trackTop = (size.Y - trackHeight) * 0.5f;
            var handlerTop = (size.Y - handlerHeight) * 0.5f;

            _background.Position = new Vector2(0, trackTop);
            _background.Size = new Vector2(size.X, trackHeight);

            var handlerRect = GetHandlerRect(handlerWidth, handlerHeight, size.X, handlerTop);
            _handler.Position = handlerRect.Position;
            _handler.Size = handlerRect.Size;
            _handler.Texture = _handlerHovered || _dragging ? SliderTextures.HandlerHover : SliderTextures.Handler;

            var progressInset = DesignProgressLeftInset * spriteScale;
            // The fill runs from the inset to the handle's center; its width drops to zero when
            // that center is left of the inset.
            var progressCenterX = handlerRect.Position.X + handlerRect.Size.X * 0.5f;
            var progressWidth = Mathf.Max(0f, progressCenterX - progressInset);
            _progress.Position = new Vector2(progressInset, trackTop + (trackHeight - progressHeight) * 0.5f);
            _progress.Size = new Vector2(progressWidth, progressHeight);
        }

        private Rect2 GetHandlerRect(float handlerWidth, float handlerHeight, float trackWidth, float handlerTop)
        {
            var range = GetHandlerRectRange(handlerWidth, trackWidth);
            // Example: range 1..9 with value 5 gives ratio 0.5, so the handle's left edge is
            // halfway along its travel.
            var ratio = _maxValue <= _minValue ? 0f : (float)(_value - _minValue) / (_maxValue - _minValue);
            var x = range.Position.X + ratio * range.Size.X;
            return new Rect2(new Vector2(x, handlerTop), new Vector2(handlerWidth, handlerHeight));
        }

        private Rect2 GetHandlerRectRange(float handlerWidth, float trackWidth)
        {
            var minX = 0f;
            // The handle's left edge travels from 0 to trackWidth−handlerWidth, so the handle
            // stays over the track. If the handle is wider than the track, the travel is zero.
            var maxX = Mathf.Max(minX, trackWidth - handlerWidth);
            return new Rect2(minX, 0f, maxX - minX, 0f);
        }

        /// <summary>
        /// Repeats ApplyLayout's track geometry from the current size for pointer hit mapping.
        /// </summary>
        private Rect2 GetTrackRect()
        {
            var size = Size;
            if (size.X <= 0)
                size = CustomMinimumSize;
            var spriteScale = GetSpriteScale(size.X, PortraitUi.PopupScale(this));
            var trackHeight = DesignTrackHeight * spriteScale;
            var trackTop = (size.Y - trackHeight) * 0.5f;
            return new Rect2(0, trackTop, size.X, trackHeight);
        }

        private Rect2 GetHandlerRectRange()
        {
            var size = Size;
            if (size.X <= 0)
                size = CustomMinimumSize;
            var spriteScale = GetSpriteScale(size.X, PortraitUi.PopupScale(this));
            return GetHandlerRectRange(DesignHandlerWidth * spriteScale, size.X);
        }

        private void ApplyMinimumHeight(float popupScale)
        {
            // The width is kept, and the height is the handle's design height times the popup
            // scale.
            CustomMinimumSize = new Vector2(CustomMinimumSize.X, DesignHandlerHeight * popupScale);
        }

        private static float GetSpriteScale(float trackWidth, float maxScale)
        {
            // Shrinks the sprites when the control is narrower than the 425-pixel design, but
            // never above the popup scale. Example: width 850 at popup scale 1.5 gives 1.5.
            return Mathf.Min(maxScale, trackWidth / DesignTrackWidth);
        }

        public override void _Notification(int what)
        {
            // These notifications cover the whole control, not just the handle sprite. Exit is
            // ignored while dragging, so the hover texture stays on during a drag.
            if (what == (int)NotificationMouseEnter)
            {
                _handlerHovered = true;
                ApplyLayout();
            }
            else if (what == (int)NotificationMouseExit && !_dragging)
            {
                _handlerHovered = false;
                ApplyLayout();
            }
        }

        /// <summary>
        /// With IgnoreSize and Scale, each texture stretches to whatever Size ApplyLayout assigns.
        /// </summary>
        private static TextureRect CreateLayer(Texture2D texture, int zIndex)
        {
            return new TextureRect
            {
                Texture = texture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = MouseFilterEnum.Ignore,
                ZIndex = zIndex
            };
        }
    }
}
