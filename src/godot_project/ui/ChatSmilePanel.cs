/*
 * Shows a hidden, fixed-position panel of smile buttons and raises SmilePicked with the code of
 * the smile the user clicks. _Ready builds the bordered panel with a DragPanScroll holding an
 * HFlowContainer, so it must run before ShowPanel, which uses _flow. Cells are built lazily by
 * RebuildCellsIfNeeded on ShowPanel or RefreshScale, and rebuilt only when the smile scale has
 * changed. Each cell is a flat button sized from the smile's source size times that scale, showing
 * an animated sprite when frames exist and a static texture otherwise.
 */
using System;
using Godot;
using BeldeVex.Domain;

namespace BeldeVex.UI;

public partial class ChatSmilePanel : PanelContainer
{
    private static readonly Color PanelColor = new(0.8745098f, 0.8862745f, 0.7882353f, 1f);

    private DragPanScroll _scroll = null!;
    private HFlowContainer _flow = null!;
    private bool _cellsBuilt;
    /// <summary>
    /// Scale the current cells were built at; compared with the live scale to decide whether a
    /// rebuild is needed.
    /// </summary>
    private float _builtScale = -1f;

    public event Action<string>? SmilePicked;

    public override void _Ready()
    {
        Visible = false;
        // Stop makes the panel consume mouse events so clicks on it do not reach the controls
        // behind it.
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 20;

        var bg = new StyleBoxFlat
        {
            BgColor = PanelColor,
            BorderColor = new Color(0.45f, 0.5f, 0.48f, 1f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            ContentMarginLeft = 4,
            ContentMarginTop = 4,
            ContentMarginRight = 4,
            ContentMarginBottom = 4
        };
        AddThemeStyleboxOverride("panel", bg);

        _scroll = new DragPanScroll
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            PanOverChildContent = true,
            ShowScrollbar = true
        };
        AddChild(_scroll);

        _flow = new HFlowContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _flow.AddThemeConstantOverride("h_separation", 6);
        _flow.AddThemeConstantOverride("v_separation", 6);
        _scroll.AddChild(_flow);
    }

    public void ShowPanel()
    {
        RebuildCellsIfNeeded();
        Visible = true;
    }

    public void HidePanel() => Visible = false;

    public void RefreshScale()
    {
        // Can be called before _Ready has created _flow or after it was freed; in both cases
        // nothing is rebuilt.
        if (!IsNodeReady() || !GodotObject.IsInstanceValid(_flow))
            return;
        RebuildCellsIfNeeded();
    }

    /// <summary>Фиксированный прямоугольник панели относительно чата (без popup-позиционирования).</summary>
    public void SetPanelRect(Vector2 position, Vector2 size)
    {
        CustomMinimumSize = Vector2.Zero;
        Position = position;
        Size = size;
    }

    public void RefreshLocalizedCaptions()
    {
    }

    private void RebuildCellsIfNeeded()
    {
        float smileScale = CurrentSmileScale();
        // Example: portrait layout with content scale 1.2 gives 1.8; a second call at 1.8 returns
        // here and keeps the existing cells.
        if (_cellsBuilt && Mathf.IsEqualApprox(_builtScale, smileScale))
            return;

        // Free removes the old cells at once rather than at frame end, so they never sit in the
        // flow beside the new ones.
        foreach (Node old in _flow.GetChildren())
            old?.Free();

        _builtScale = smileScale;
        _cellsBuilt = true;
        _flow.AddThemeConstantOverride("h_separation", 6);
        _flow.AddThemeConstantOverride("v_separation", 6);

        for (int smileIndex = 0; smileIndex < SmileCatalog.VisibleOnPanelCount; smileIndex++)
            _flow.AddChild(CreateSmileCell(smileIndex));
    }

    private float CurrentSmileScale()
    {
        // Example: landscape gives 1.5, and portrait with content scale 2 gives 3.0.
        float ui = PortraitUi.IsPortraitLayout(this) ? PortraitUi.ContentScaleFor(this) : 1f;
        return 1.5f * ui;
    }

    private Control CreateSmileCell(int index)
    {
        SmileTextureCache.TryGet(index, out Texture2D? smileTexture);
        SpriteFrames? smileFrames = SmileTextureCache.GetSpriteFrames(index);
        Vector2 sourceSize = GetSmileSourceSize(smileFrames, smileTexture);
        float curScale = CurrentSmileScale();
        Vector2 displaySize = sourceSize * curScale;
        // A missing or empty source size falls back to an 18x18 base; at scale 1.5 that is 27x27,
        // giving a 35x35 button after the margins.
        if (displaySize.X < 1f || displaySize.Y < 1f)
            displaySize = new Vector2(18f, 18f) * curScale;

        float margin = 4f;
        Vector2 buttonSize = displaySize + new Vector2(margin * 2, margin * 2);
        var btn = new Button
        {
            Flat = true,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = buttonSize,
            TooltipText = SmileCatalog.Codes[index],
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        btn.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
        btn.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        btn.AddThemeStyleboxOverride("hover", CreateCellHoverStyle());
        btn.AddThemeStyleboxOverride("pressed", CreateCellHoverStyle());
        // The lambda captures this cell's index, so each button reports its own code.
        btn.Pressed += () => SmilePicked?.Invoke(SmileCatalog.Codes[index]);

        if (smileFrames != null)
        {
            var anim = new AnimatedSprite2D
            {
                SpriteFrames = smileFrames,
                Centered = true,
                Position = buttonSize * 0.5f,
                Scale = new Vector2(curScale, curScale)
            };
            anim.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            anim.Play("default");
            btn.AddChild(anim);
        }
        else if (smileTexture != null)
        {
            var tex = new TextureRect
            {
                Texture = smileTexture,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = MouseFilterEnum.Ignore
            };
            tex.TextureFilter = CanvasItem.TextureFilterEnum.Linear;
            // With IgnoreSize the rect takes the explicit size, placed inside the margin so it
            // matches displaySize.
            tex.Position = new Vector2(margin, margin);
            tex.Size = displaySize;
            btn.AddChild(tex);
        }
        return btn;
    }

    private static Vector2 GetSmileSourceSize(SpriteFrames? frames, Texture2D? texture)
    {
        // Uses the first frame of the "default" animation when there is one, otherwise the static
        // texture, and zero when neither exists.
        if (frames != null && frames.GetFrameCount("default") > 0)
        {
            Texture2D? frame = frames.GetFrameTexture("default", 0);
            if (frame != null)
                return frame.GetSize();
        }
        return texture?.GetSize() ?? Vector2.Zero;
    }

    /// <summary>
    /// Returns a new style box on each call, so the hover and pressed states of every button get
    /// their own instance.
    /// </summary>
    private static StyleBoxFlat CreateCellHoverStyle() =>
        new()
        {
            BgColor = new Color(1f, 1f, 1f, 0.28f),
            ContentMarginLeft = 0f,
            ContentMarginTop = 0f,
            ContentMarginRight = 0f,
            ContentMarginBottom = 0f
        };
}
