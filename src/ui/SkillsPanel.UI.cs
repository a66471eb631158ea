/*
 * Builds the panel's control tree once and places it on each layout pass. BuildUi creates four
 * inset-framed sections (all spells, sequence, quick access, macros), a hint label, and a drag
 * ghost on a CanvasLayer at layer 90. The sequence section also carries overlay controls, hidden
 * by default, that the drag code shows: the drop frame, insert line, autoscroll bands and arrows.
 * ApplyLayout asks SkillsLayout for rectangles from the panel size, orientation and whether a
 * macro is open, then lays out each section's own children.
 */
using BeldeVex.Autoload;
using BeldeVex.Scenes;
using Godot;

namespace BeldeVex.UI;

public partial class SkillsPanel
{
    private void BuildUi()
    {
        _allSection = CreateSection();
        _sequenceSection = CreateSection();
        _quickSection = CreateSection();
        _macroSection = CreateSection();
        AddChild(_allSection);
        AddChild(_sequenceSection);
        AddChild(_quickSection);
        AddChild(_macroSection);

        _allTitle = CreateSectionTitle(GameLocale.Tr("SKILLS_ALL_SPELLS"));
        _allSection.AddChild(_allTitle);
        _spellScroll = CreateScroll();
        _allSection.AddChild(_spellScroll);
        _spellContent = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _spellContent.AddThemeConstantOverride("separation", 0);
        _spellScroll.AddChild(_spellContent);

        _sequenceTitle = CreateSectionTitle("");
        _sequenceSection.AddChild(_sequenceTitle);
        _sequenceScroll = CreateScroll();
        _sequenceSection.AddChild(_sequenceScroll);
        // A plain Control rather than a container, because LayoutSequenceCards positions the cards
        // itself.
        _sequenceContent = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _sequenceScroll.AddChild(_sequenceContent);
        _insertLine = new NinePatchRect
        {
            Texture = SpellsUi.InsertLine,
            PatchMarginLeft = 16,
            PatchMarginRight = 16,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 4,
        };
        _sequenceContent.AddChild(_insertLine);

        _sequenceDrop = new NinePatchRect
        {
            Texture = SpellsUi.SeqDrop,
            PatchMarginLeft = 26,
            PatchMarginTop = 26,
            PatchMarginRight = 26,
            PatchMarginBottom = 26,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.TileFit,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.TileFit,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 3,
        };
        _sequenceSection.AddChild(_sequenceDrop);

        _bandBottom = CreateAutoscrollBand(false);
        _bandTop = CreateAutoscrollBand(true);
        _arrowBottom = CreateAutoscrollArrow(SpellsUi.ArrowDown);
        _arrowTop = CreateAutoscrollArrow(SpellsUi.ArrowUp);
        _sequenceSection.AddChild(_bandBottom);
        _sequenceSection.AddChild(_bandTop);
        _sequenceSection.AddChild(_arrowBottom);
        _sequenceSection.AddChild(_arrowTop);

        _createMacroButton = new Button
        {
            Text = GameLocale.Tr("SKILLS_CREATE_MACRO"),
            Alignment = HorizontalAlignment.Center,
            FocusMode = FocusModeEnum.None,
        };
        SpellsUi.ApplyIronButton(_createMacroButton);
        _macroSection.AddChild(_createMacroButton);
        _navScroll = CreateScroll();
        _macroSection.AddChild(_navScroll);
        _navContent = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _navContent.AddThemeConstantOverride("separation", 4);
        _navScroll.AddChild(_navContent);
        _allSpellsNavRow = CreateNavRow();
        _navContent.AddChild(_allSpellsNavRow);

        _quickHost = new Control { MouseFilter = MouseFilterEnum.Pass };
        _quickHost.SetAnchorsPreset(LayoutPreset.FullRect);
        _quickSection.AddChild(_quickHost);
        BuildQuickAccessMirror();

        _dragHint = new Label
        {
            Text = GameLocale.Tr("SKILLS_MACRO_DRAG_HINT"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _dragHint.AddThemeFontOverride("font", LoginDesign.SansMedium);
        _dragHint.AddThemeFontSizeOverride("font_size", 16);
        _dragHint.AddThemeColorOverride("font_color", SpellsUi.HintColor);
        AddChild(_dragHint);

        _dragLayer = new CanvasLayer { Layer = 90 };
        AddChild(_dragLayer);
        // The 40-pixel pivot is half of DragGhostSize, and the ghost is tilted by −5 degrees. The
        // 92-pixel glow at offset −6 frames the 80-pixel icon with a 6-pixel margin.
        _dragGhost = new Control
        {
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore,
            PivotOffset = new Vector2(40f, 40f),
            Rotation = Mathf.DegToRad(-5f),
        };
        var glow = new Panel
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = new Vector2(-6f, -6f),
            Size = new Vector2(92f, 92f),
        };
        glow.AddThemeStyleboxOverride(
            "panel",
            new StyleBoxFlat
            {
                BgColor = new Color(0f, 0f, 0f, 0f),
                BorderColor = new Color("ffe0a0"),
                BorderWidthLeft = 2,
                BorderWidthTop = 2,
                BorderWidthRight = 2,
                BorderWidthBottom = 2,
                CornerRadiusTopLeft = 8,
                CornerRadiusTopRight = 8,
                CornerRadiusBottomRight = 8,
                CornerRadiusBottomLeft = 8,
                ShadowColor = new Color(1f, 0.78431374f, 0.43137255f, 0.65f),
                ShadowSize = 22,
            }
        );
        _dragGhost.AddChild(glow);
        _dragIcon = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _dragIcon.SetAnchorsPreset(LayoutPreset.FullRect);
        _dragGhost.AddChild(_dragIcon);
        _dragLayer.AddChild(_dragGhost);
    }

    /// <summary>
    /// Creates the mirror only once, and only after the game screen exposes its quick-access bar.
    /// ApplyLayout calls this again, so a missing bar is retried later.
    /// </summary>
    private void BuildQuickAccessMirror()
    {
        if (_quickMirror is not null)
        {
            return;
        }

        var hud = GameScreen.Instance?.QuickAccess;
        if (hud is null)
        {
            return;
        }

        _quickMirror = new QuickAccessPanel
        {
            MouseFilter = MouseFilterEnum.Stop,
        };
        _quickMirror.Follow(hud);
        _quickHost!.AddChild(_quickMirror);
    }

    private static Control CreateSection()
    {
        var root = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ClipContents = false,
        };
        var frame = new NinePatchRect
        {
            Texture = WindowUi.Inset,
            PatchMarginLeft = 12,
            PatchMarginTop = 12,
            PatchMarginRight = 12,
            PatchMarginBottom = 12,
            AxisStretchHorizontal = NinePatchRect.AxisStretchMode.Stretch,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        frame.SetAnchorsPreset(LayoutPreset.FullRect);
        root.AddChild(frame);
        return root;
    }

    private static Label CreateSectionTitle(string text)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        label.AddThemeFontOverride("font", LoginDesign.ScBold);
        label.AddThemeFontSizeOverride("font_size", 19);
        label.AddThemeColorOverride("font_color", SpellsUi.SectionTitleColor);
        return label;
    }

    private static DragPanScroll CreateScroll() => new()
    {
        FitParentWidth = true,
        ShowScrollbar = true,
        PanOverChildContent = true,
        MouseFilter = MouseFilterEnum.Stop,
    };

    /// <summary>
    /// flip mirrors the band vertically with a y scale of −1.
    /// </summary>
    private static NinePatchRect CreateAutoscrollBand(bool flip)
    {
        return new NinePatchRect
        {
            Texture = SpellsUi.AutoscrollBand,
            PatchMarginLeft = 8,
            PatchMarginRight = 8,
            PatchMarginBottom = 8,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 6,
            Scale = flip ? new Vector2(1f, -1f) : Vector2.One,
        };
    }

    private static TextureRect CreateAutoscrollArrow(Texture2D texture)
    {
        return new TextureRect
        {
            Texture = texture,
            MouseFilter = MouseFilterEnum.Ignore,
            Visible = false,
            ZIndex = 7,
            CustomMinimumSize = new Vector2(32f, 32f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
    }

    /// <summary>
    /// Runs only inside the tree after BuildUi. Scrollbar styling is applied once.
    /// </summary>
    private void ApplyLayout()
    {
        if (!IsInsideTree() || _allSection is null || !GodotObject.IsInstanceValid(_allSection))
        {
            return;
        }

        if (!_scrollStyled)
        {
            SpellsUi.ApplyScrollbar(_spellScroll!);
            SpellsUi.ApplyScrollbar(_sequenceScroll!);
            SpellsUi.ApplyScrollbar(_navScroll!);
            _scrollStyled = true;
        }

        BuildQuickAccessMirror();
        var portrait = PortraitUi.IsPortraitLayout(this);
        var macroOpen = _magics is { IsAllSpellsSelected: false };
        var layout = SkillsLayout.Compute(Size, portrait, macroOpen);
        Place(_allSection, layout.AllSpells);
        Place(_sequenceSection, layout.Sequence);
        Place(_macroSection, layout.Macros);
        Place(_dragHint, layout.Hint);
        // The sequence section is shown only while a macro is open and its rect has height.
        _sequenceSection.Visible = layout.MacroOpen && layout.Sequence.Size.Y > 1f;
        LayoutAllSection(layout.AllSpells);
        LayoutSequenceSection(layout.Sequence);
        LayoutMacroSection(layout.Macros);

        // The quick-access mirror appears only in landscape and when the layout gives it width.
        var showQuick = !portrait && layout.Quick.Size.X > 1f;
        _quickSection.Visible = showQuick;
        if (showQuick)
        {
            Place(_quickSection, layout.Quick);
            _quickMirror?.ApplyInventoryChrome(layout.Quick.Size.X, layout.Quick.Size.Y);
        }

        ApplyNavTextMetrics(portrait);
        ApplySpellTextMetrics(portrait);
        SyncListWidths();
    }

    private static void Place(Control node, Rect2 rect)
    {
        node.Position = rect.Position;
        node.Size = rect.Size;
    }

    /// <summary>
    /// The scroll view starts below the 30-pixel title at y 38 and loses 44 pixels of height. For
    /// example, a 400-pixel section gives a 356-pixel list.
    /// </summary>
    private void LayoutAllSection(Rect2 rect)
    {
        const float titleHeight = 30f;
        const float titleMargin = 14f;
        const float gap = 2f;
        const float bottomGap = 6f;
        _allTitle!.Position = new Vector2(titleMargin, 6f);
        _allTitle.Size = new Vector2(Mathf.Max(0f, rect.Size.X - titleMargin * 2f), titleHeight);
        _spellScroll!.Position = new Vector2(6f, titleHeight + gap + bottomGap);
        _spellScroll.Size = new Vector2(
            Mathf.Max(0f, rect.Size.X - 6f * 2f),
            Mathf.Max(0f, rect.Size.Y - (titleHeight + gap + bottomGap * 2f)));
    }

    private void LayoutSequenceSection(Rect2 rect)
    {
        const float titleHeight = 32f;
        const float titleMargin = 14f;
        const float gap = 2f;
        const float bottomGap = 6f;
        _sequenceTitle!.Position = new Vector2(titleMargin, 6f);
        _sequenceTitle.Size = new Vector2(Mathf.Max(0f, rect.Size.X - titleMargin * 2f), titleHeight);
        _sequenceScroll!.Position = new Vector2(6f, titleHeight + gap + bottomGap);
        _sequenceScroll.Size = new Vector2(
            Mathf.Max(0f, rect.Size.X - 6f * 2f),
            Mathf.Max(0f, rect.Size.Y - (titleHeight + gap + bottomGap * 2f)));
        // The drop frame extends 14 pixels beyond the section on every side.
        _sequenceDrop!.Position = new Vector2(-14f, -14f);
        _sequenceDrop.Size = rect.Size + new Vector2(28f, 28f);
        LayoutAutoscrollChrome();
    }

    /// <summary>
    /// Bands are AutoscrollZone tall and match the zones that UpdateAutoscroll tests. The top band
    /// has a y scale of −1 around its top-left corner, so placing it at basePos.Y + 72 makes it
    /// cover basePos.Y to basePos.Y + 72. The bottom band starts 72 pixels above the scroll view's
    /// bottom, or at its top if the view is shorter. Arrows are centred horizontally, 20 pixels
    /// into each band.
    /// </summary>
    private void LayoutAutoscrollChrome()
    {
        var basePos = _sequenceScroll!.Position;
        var baseSize = _sequenceScroll.Size;
        var bandWidth = Mathf.Max(0f, baseSize.X);

        _bandBottom!.Position = new Vector2(
            basePos.X,
            basePos.Y + Mathf.Max(0f, baseSize.Y - AutoscrollZone)
        );
        _bandBottom.Size = new Vector2(bandWidth, AutoscrollZone);

        _bandTop!.Position = new Vector2(basePos.X, basePos.Y + AutoscrollZone);
        _bandTop.Size = new Vector2(bandWidth, AutoscrollZone);
        _bandTop.PivotOffset = Vector2.Zero;
        _bandTop.Scale = new Vector2(1f, -1f);

        var arrowX = basePos.X + Mathf.Max(0f, (bandWidth - 32f) * 0.5f);
        _arrowBottom!.Position = new Vector2(arrowX, _bandBottom.Position.Y + 20f);
        _arrowBottom.Size = new Vector2(32f, 32f);
        _arrowTop!.Position = new Vector2(arrowX, basePos.Y + 20f);
        _arrowTop.Size = new Vector2(32f, 32f);
    }

    /// <summary>
    /// The nav list starts at y 68, below the 48-pixel button at y 10 plus a 10-pixel gap.
    /// </summary>
    private void LayoutMacroSection(Rect2 rect)
    {
        _createMacroButton!.Position = new Vector2(10f, 10f);
        _createMacroButton.Size = new Vector2(Mathf.Max(48f, rect.Size.X - 20f), 48f);
        _createMacroButton.AddThemeFontSizeOverride("font_size", 20);
        _navScroll!.Position = new Vector2(6f, 68f);
        _navScroll.Size = new Vector2(Mathf.Max(0f, rect.Size.X - 12f), Mathf.Max(0f, rect.Size.Y - 74f));
    }

    private void ApplyNavTextMetrics(bool portrait)
    {
        _allSpellsNavRow!.ApplyTextMetrics(portrait);
        foreach (var row in _macroNavRows)
        {
            row.ApplyTextMetrics(portrait);
        }
    }

    private void ApplySpellTextMetrics(bool portrait)
    {
        foreach (var row in _spellRows)
        {
            row.ApplyTextMetrics(portrait);
        }
    }
}
